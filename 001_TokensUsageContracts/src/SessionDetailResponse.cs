/*
 * Immutable record pairing a session summary with the list of its requests.
 */
namespace TokensUsage.Contracts;

using System.Collections.Generic;

using System.Text.Json;
using System.Text.Json.Serialization;

public sealed record SessionDetailResponse(
    SessionSummary Session,
    IReadOnlyList<RequestItem> Requests);
