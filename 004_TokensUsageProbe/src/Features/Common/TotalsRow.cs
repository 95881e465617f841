namespace TokensUsage.Probe.Features.Common;

using System.Linq;
using TokensUsage.Contracts;
using TokensUsage.Core.Ingestion;
using TokensUsage.Core.Pricing;

/// <summary>
/// A raw SQL aggregate row as Dapper hands it to us. Kept deliberately flat (no nested
/// types) and primitive-typed so every query that computes the shared UsageTotals shape can
/// reuse it unchanged.
/// </summary>
internal class TotalsRow
{
    /// <summary>
    /// Property names must match the SQL column aliases, since Dapper binds by name.
    /// </summary>
    public long CostNanos { get; set; }
    public long InputTokens { get; set; }
    public long OutputTokens { get; set; }
    public long CacheReadTokens { get; set; }
    public long CacheWriteTokens { get; set; }
    public long Requests { get; set; }
    public long EstimatedRequests { get; set; }
    public long UnpricedRequests { get; set; }

    /// <summary>
    /// Request counters are narrowed with checked casts, so a count beyond int range throws instead
    /// of wrapping.
    /// </summary>
    public UsageTotals ToTotals() => new(
        Money.FromNanos(CostNanos),
        InputTokens,
        OutputTokens,
        CacheReadTokens,
        CacheWriteTokens,
        checked((int)Requests),
        checked((int)EstimatedRequests),
        checked((int)UnpricedRequests));
}

/// <summary>
/// One breakdown bucket (model, source, or a provider+model composite) before percentages
/// are attached. Key1/Key2 are the GROUP BY columns: Key2 is only populated by queries that
/// group on more than one column.
/// </summary>
internal sealed class GroupRow : TotalsRow
{
    public string? Key1 { get; set; }
    public string? Key2 { get; set; }
}

/// <summary>
/// One bucket of a fixed-width series (calendar day, month, anchored week or year). Idx is
/// days since the Unix epoch for daily buckets and a caller-agreed index otherwise
/// (floor(msSinceEpoch / (N * 86_400_000)) for N-day weeks) — integer keys keep the query
/// free of timezone formatting, so callers bucket by arithmetic rather than strings.
/// </summary>
internal sealed class DayRow : TotalsRow
{
    /// <summary>
    /// Example: 1 January 1970 is day 0, so 2 January is 1; with 7-day weeks, ms 604,800,000 falls
    /// in index 1.
    /// </summary>
    public long Idx { get; set; }
}

/// <summary>
/// One session's aggregate row: its totals plus the project, branch and model it ran under,
/// its subagent share and the times of its first and last events.
/// </summary>
internal sealed class SessionGroupRow : TotalsRow
{
    public string? ProjectPath { get; set; }
    public string? GitBranch { get; set; }
    public long Subagents { get; set; }
    public long SubagentCostNanos { get; set; }
    public long SubagentUnpricedRequests { get; set; }
    public long FirstMs { get; set; }
    public long LastMs { get; set; }
    public string SessionId { get; set; } = "";
    public string Model { get; set; } = "";
}

/// <summary>
/// One event's inputs to client-side pricing. Raw columns are returned rather than a
/// SQL-side sum so request+subagent session totals use the same CostCalculator as the
/// request table.
/// </summary>
internal sealed class EventRow
{
    public string Source { get; set; } = "";
    public string EventKey { get; set; } = "";
    public long TimestampUtc { get; set; }
    public string SessionId { get; set; } = "";
    public string Model { get; set; } = "";
    /// <summary>
    /// Defaults to "anthropic" when the query supplies no provider column.
    /// </summary>
    public string Provider { get; set; } = "anthropic";
    public long InputTokens { get; set; }
    public long OutputTokens { get; set; }
    public long CacheReadTokens { get; set; }
    public long CacheWrite5mTokens { get; set; }
    public long CacheWrite1hTokens { get; set; }
    public long CacheWriteUnspecifiedTokens { get; set; }
    public string? Speed { get; set; }
    public string? ServiceTier { get; set; }
    public string? InferenceGeo { get; set; }
    public long WebSearchRequests { get; set; }
    public string? Effort { get; set; }
    public string? ProjectPath { get; set; }
    public string? GitBranch { get; set; }
    /// <summary>
    /// Stored as an integer; any non-zero value is read as true.
    /// </summary>
    public long IsSidechain { get; set; }
    public string? AgentId { get; set; }
    public string? AttributionAgent { get; set; }

    // The stored figures from ingest: cost_status and pricing_version are what the price
    // columns display.
    public long? CostNanos { get; set; }
    public string? CostStatus { get; set; }
    public string? PricingVersion { get; set; }

    /// <summary>
    /// TimestampUtc holds milliseconds since the Unix epoch, so the result has a zero offset.
    /// </summary>
    public DateTimeOffset Timestamp => DateTimeOffset.FromUnixTimeMilliseconds(TimestampUtc);

    /// <summary>
    /// Stored cost fields are not carried over; the event is priced afresh from its token counts.
    /// </summary>
    public UsageEvent ToUsageEvent() => new(
        Source,
        EventKey,
        0,
        Timestamp,
        SessionId,
        RequestId: null,
        Model,
        new TokenCounts(
            InputTokens,
            OutputTokens,
            CacheReadTokens,
            CacheWrite5mTokens,
            CacheWrite1hTokens,
            CacheWriteUnspecifiedTokens,
            null),
        Speed,
        ServiceTier,
        InferenceGeo,
        checked((int)WebSearchRequests),
        Effort,
        ProjectPath,
        GitBranch,
        IsSidechain != 0,
        AgentId,
        AttributionAgent,
        null,
        null,
        Provider);
}
