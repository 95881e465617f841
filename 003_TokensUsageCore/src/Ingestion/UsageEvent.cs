/*
 * Immutable records describe one usage event and its token breakdown, and TokenCounts derives its
 * cache-write and grand totals from the stored parts.
 */
namespace TokensUsage.Core.Ingestion;

public sealed record TokenCounts(
    long Input,
    long Output,
    long CacheRead,
    long CacheWrite5m,
    long CacheWrite1h,
    long CacheWriteUnspecified,
    long? Thinking)
{
    public long CacheWrite => CacheWrite5m + CacheWrite1h + CacheWriteUnspecified;

    /// <summary>
    /// Thinking is left out, so 100 input, 20 output, 50 cache read and writes of 10, 5 and 0 give
    /// CacheWrite 15 and Total 185.
    /// </summary>
    public long Total => Input + Output + CacheRead + CacheWrite;
}

public sealed record UsageEvent(
    string Source,
    string EventKey,
    long Revision,
    DateTimeOffset Timestamp,
    string SessionId,
    string RequestId,
    string Model,
    TokenCounts Tokens,
    string Speed,
    string ServiceTier,
    string InferenceGeo,
    int WebSearchRequests,
    string Effort,
    string ProjectPath,
    string GitBranch,
    bool IsSidechain,
    string AgentId,
    string AttributionAgent,
    string ClientVersion,
    decimal? ReportedCostUsd,
    string Provider = "anthropic")
{
    /// <summary>
    /// The property is redeclared with init and seeded from the constructor parameter, so omitting
    /// the argument yields "anthropic" and with-expressions can override it.
    /// </summary>
    public string Provider { get; init; } = Provider;
}
