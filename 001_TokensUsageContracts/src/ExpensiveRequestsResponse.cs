/*
 * Immutable records for two responses: a date-bounded list of ranked costly requests with three
 * flagged-cost summaries, and a date-bounded list of session summaries.
 */
namespace TokensUsage.Contracts;

/// <summary>
/// BaselineUsd is nullable, so a summary can carry cost and request count with no baseline.
/// </summary>
public sealed record FlagSummary(
    decimal CostUsd,
    int Requests,
    decimal? BaselineUsd);

public sealed record ExpensiveRequest(
    int Rank,
    RequestItem Request,
    CostDetail Detail);

public sealed record ExpensiveRequestsResponse(
    DateOnly From,
    DateOnly To,
    ExpensiveFilter Filter,
    FlagSummary CacheWrite1h,
    FlagSummary FastMode,
    FlagSummary HaikuOver100k,
    IReadOnlyList<ExpensiveRequest> Items);

/// <summary>
/// The last three subagent fields default to zero, so callers can omit them.
/// </summary>
public sealed record SessionSummary(
    string SessionId,
    string ProjectPath,
    string ProjectName,
    string GitBranch,
    DateTimeOffset StartedAt,
    DateTimeOffset EndedAt,
    string PredominantModel,
    UsageTotals Totals,
    int SubagentRequests,
    int SubagentCount = 0,
    decimal SubagentCostUsd = 0m,
    int SubagentUnpricedRequests = 0);

public sealed record SessionListResponse(
    DateOnly From,
    DateOnly To,
    int Total,
    IReadOnlyList<SessionSummary> Items);
