/*
 * Reads the usage events of one time window, each joined with its data source, as a forward-only
 * stream of ExportRow values. Dapper fills each row by matching the column aliases to property
 * names. BuildSql inserts the filter's condition between the fixed query and a fixed sort.
 * StreamAsync opens a connection that stays open for as long as the caller keeps enumerating.
 */
using Dapper;
using TokensUsage.Probe.Features.Common;
using TokensUsage.Probe.Storage;

namespace TokensUsage.Probe.Features.Export;

/// <summary>Acesso às colunas da consulta de exportação (tipagem).</summary>
internal class ExportQueries(SqliteDatabase database)
{
    /// <summary>
    /// The window is half-open: with Start 1000 and End 2000, an event at 1000 is included and one
    /// at 2000 is not.
    /// </summary>
    private const string Select = """
        SELECT e.timestamp_utc AS TimestampUtc, s.label AS DataSource, e.session_id AS SessionId, e.model AS Model,
               e.project_path AS Project, e.git_branch AS GitBranch, e.input_tokens AS InputTokens,
               e.output_tokens AS OutputTokens, e.cache_read_tokens AS CacheReadTokens,
               e.cache_write_5m_tokens AS CacheWrite5mTokens, e.cache_write_1h_tokens AS CacheWrite1hTokens,
               e.cache_write_unspecified_tokens AS CacheWriteUnspecifiedTokens,
               e.cost_nanos AS CostNanos, e.cost_status AS CostStatus, s.tool AS Tool, e.provider AS Provider
        FROM usage_events e JOIN data_sources s ON s.id = e.data_source_id
        WHERE e.timestamp_utc >= @Start AND e.timestamp_utc < @End
        """;

    // Ordem determinística: reprodutível e estável entre runtimes do SQLite.
    private const string OrderBy = " ORDER BY e.timestamp_utc, e.data_source_id, e.source, e.event_key";

    internal static string BuildSql(SourceFilter filter)
        => Select + filter.AndCondition("e") + OrderBy;

    public virtual async IAsyncEnumerable<ExportRow> StreamAsync(
        PeriodRange range, SourceFilter filter,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        // The connection is disposed when the enumeration ends or the consumer disposes the
        // enumerator early.
        await using var connection = await database.OpenAsync(ct);
        var parameters = new
        {
            Start = range.StartMs,
            End = range.EndMs,
            filter.DataSourceId,
            filter.AccountId,
            filter.Tool,
            filter.Provider,
        };
        // The token is not passed to the query, so cancellation is checked once per row below
        // instead of inside the read.
        await foreach (var row in connection.QueryUnbufferedAsync<ExportRow>(BuildSql(filter), parameters))
        {
            ct.ThrowIfCancellationRequested(); // o cancelamento não aborta silenciosamente
            yield return row;
        }
    }
}
