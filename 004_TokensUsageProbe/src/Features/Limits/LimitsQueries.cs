/*
 * Runs read-only SQL against usage_events through Dapper, and each method opens and disposes its
 * own connection. Every query appends the source filter's SQL condition and binds the same
 * anonymous parameter object, so the filter's values are bound whether or not its condition uses
 * them. Totals come back as one aggregated row, while the timestamp queries return raw millisecond
 * instants.
 */
using Dapper;
using TokensUsage.Contracts;
using TokensUsage.Probe.Features.Common;
using TokensUsage.Probe.Storage;

namespace TokensUsage.Probe.Features.Limits;

/// <summary>
/// Read-only queries behind the rolling limits meters. Every range is half-open:
/// <c>timestamp_utc &gt;= @Start AND timestamp_utc &lt; @End</c>.
/// </summary>
internal sealed class LimitsQueries(SqliteDatabase database)
{
    /// <summary>
    /// With a wildcard on both sides, this matches "fable" anywhere in the model name, and SQLite's
    /// LIKE ignores ASCII case by default.
    /// </summary>
    private const string FableCondition = "model LIKE '%fable%'";

    /// <summary>
    /// Half-open totals over a window: unpriced spend excluded from the cost, token classes
    /// summed regardless. <paramref name="fableOnly"/> narrows to models whose name contains
    /// <c>fable</c>.
    /// </summary>
    public async Task<UsageTotals> GetTotalsAsync(long startMs, long endMs, SourceFilter filter, bool fableOnly, CancellationToken ct)
    {
        await using var connection = await database.OpenAsync(ct);
        // Cost sums only rows that have a cost and a status other than unpriced (compared
        // case-insensitively), and those excluded rows count toward UnpricedRequests.
        // EstimatedRequests counts priced rows whose status is neither exact nor unpriced,
        // including a null status, which COALESCE turns into ''. For example, rows (100, 'exact'),
        // (200, 'estimated') and (null, 'exact') give CostNanos 300, Requests 3, EstimatedRequests
        // 1 and UnpricedRequests 1. The outer COALESCE keeps an empty window at zeros instead of
        // nulls.
        var row = await connection.QuerySingleAsync<TotalsRow>(new CommandDefinition(
            $"""
            SELECT COALESCE(SUM(CASE WHEN NOT (cost_nanos IS NULL OR COALESCE(cost_status, '') = 'unpriced' COLLATE NOCASE) THEN cost_nanos END), 0) AS CostNanos,
            COALESCE(SUM(input_tokens), 0) AS InputTokens,
            COALESCE(SUM(output_tokens), 0) AS OutputTokens,
            COALESCE(SUM(cache_read_tokens), 0) AS CacheReadTokens,
            COALESCE(SUM(cache_write_5m_tokens + cache_write_1h_tokens + cache_write_unspecified_tokens), 0) AS CacheWriteTokens,
            COUNT(*) AS Requests,
            COALESCE(SUM(CASE WHEN (cost_nanos IS NOT NULL AND COALESCE(cost_status, '') COLLATE NOCASE NOT IN ('exact', 'unpriced')) THEN 1 ELSE 0 END), 0) AS EstimatedRequests,
            COALESCE(SUM(CASE WHEN (cost_nanos IS NULL OR COALESCE(cost_status, '') = 'unpriced' COLLATE NOCASE) THEN 1 ELSE 0 END), 0) AS UnpricedRequests FROM usage_events
            WHERE timestamp_utc >= @Start AND timestamp_utc < @End AND {filter.Condition("usage_events", false)}
              {(fableOnly ? $"AND {FableCondition}" : "")}
            """,
            Parameters(startMs, endMs, filter), flags: CommandFlags.Buffered, cancellationToken: ct));
        return row.ToTotals();
    }

    /// <summary>Event instants in the given range, ascending.</summary>
    public async Task<IReadOnlyList<long>> GetTimestampsAsync(long startMs, long endMs, SourceFilter filter, CancellationToken ct)
    {
        await using var connection = await database.OpenAsync(ct);
        // ORDER BY returns the instants in ascending order, and ToList materializes the buffered
        // result.
        var rows = await connection.QueryAsync<long>(new CommandDefinition(
            $"""
            SELECT timestamp_utc FROM usage_events
            WHERE timestamp_utc >= @Start AND timestamp_utc < @End AND {filter.Condition("usage_events", false)}
            ORDER BY timestamp_utc
            """,
            Parameters(startMs, endMs, filter), flags: CommandFlags.Buffered, cancellationToken: ct));
        return rows.ToList();
    }

    /// <summary>
    /// The newest event strictly before <paramref name="beforeMs"/>, or null when there is none.
    /// </summary>
    public async Task<long?> GetPreviousTimestampAsync(long beforeMs, SourceFilter filter, CancellationToken ct)
    {
        await using var connection = await database.OpenAsync(ct);
        // MAX over no matching rows yields NULL, which maps to a null long?. The Start value of 0
        // is bound but this WHERE never references it.
        return await connection.ExecuteScalarAsync<long?>(new CommandDefinition(
            $"""
            SELECT MAX(timestamp_utc) FROM usage_events
            WHERE timestamp_utc < @End AND {filter.Condition("usage_events", false)}
            """,
            Parameters(0, beforeMs, filter),
            flags: CommandFlags.Buffered, cancellationToken: ct));
    }

    private static object Parameters(long startMs, long endMs, SourceFilter filter)
        => new { Start = startMs, End = endMs, filter.DataSourceId, filter.AccountId, filter.Tool, filter.Provider };
}
