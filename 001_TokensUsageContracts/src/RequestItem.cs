/*
 * Defines immutable records that carry one request's token usage and attributes, plus a cost
 * breakdown built from priced components.
 */
namespace TokensUsage.Contracts;

/// <summary>
/// Cache writes are split into three separate counts, and CostUsd may be null while CostStatus is
/// always present; record equality compares Flags by list reference, not by its contents.
/// </summary>
public sealed record RequestItem(
    string Source,
    string EventKey,
    DateTimeOffset Timestamp,
    string SessionId,
    string ProjectPath,
    string ProjectName,
    string? GitBranch,
    string? Model,
    string? Speed,
    string? Effort,
    bool IsSidechain,
    string? AgentId,
    string? AttributionAgent,
    long InputTokens,
    long OutputTokens,
    long CacheReadTokens,
    long CacheWrite5mTokens,
    long CacheWrite1hTokens,
    long CacheWriteUnspecifiedTokens,
    int WebSearchRequests,
    decimal? CostUsd,
    CostStatus CostStatus,
    IReadOnlyList<RequestFlag> Flags
);

/// <summary>
/// Nothing here enforces that AmountUsd equals Quantity times UnitPriceUsd.
/// </summary>
public sealed record CostComponent(string Component, long Quantity, decimal UnitPriceUsd, decimal AmountUsd);

public sealed record CostDetail(
    IReadOnlyList<CostComponent> Components,
    decimal? TotalUsd,
    CostStatus Status,
    decimal Multiplier,
    string? RateKey,
    IReadOnlyList<string> Reasons,
    string? PricingVersion
);
