/*
 * Wraps a read-only list of account records as one response payload.
 */
using System.Collections.Generic;

namespace TokensUsage.Contracts;

public sealed record AccountListResponse(IReadOnlyList<AccountItem> Items);
