/*
 * Carries today's date, the current time and per-account limit entries.
 */
using System;
using System.Collections.Generic;

namespace TokensUsage.Contracts;

public sealed record LimitsResponse(
    DateOnly Today,
    DateTimeOffset Now,
    IReadOnlyList<AccountLimits> Accounts);
