/*
 * Runs SELECT queries over the usage_events table in SQLite through Dapper and returns provider
 * lists, existence checks, counts, totals, daily series, groupings, session summaries and
 * individual events. Each query method opens its own connection and builds SQL from shared
 * fragments: the unpriced and estimated conditions, the totals column list, and the time, project
 * and source WHERE text. It binds values through anonymous objects whose property names match the
 * @-placeholders in that text. The pricing table is read only to build the predicate for
 * expensive-event candidates.
 */
using Dapper;
using TokensUsage.Contracts;
using TokensUsage.Core.Pricing;
using TokensUsage.Probe.Storage;

namespace TokensUsage.Probe.Features.Common;

internal sealed class UsageQueries
{
    private readonly SqliteDatabase _database;
    private readonly PricingTable _pricing;

    /// <summary>
    /// A row counts as unpriced when it has no cost, or its status is 'unpriced' in any letter
    /// case. COALESCE turns a NULL status into '', so the comparison yields false rather than NULL.
    /// </summary>
    internal const string UnpricedCondition = "(cost_nanos IS NULL OR COALESCE(cost_status, '') = 'unpriced' COLLATE NOCASE)";
    /// <summary>
    /// Estimated means a cost is present and the status is neither exact nor unpriced in any case.
    /// A NULL status is coalesced to '' and so counts as estimated; for example, cost 500 with a
    /// NULL status is estimated.
    /// </summary>
    internal const string EstimatedCondition = "(cost_nanos IS NOT NULL AND COALESCE(cost_status, '') COLLATE NOCASE NOT IN ('exact', 'unpriced'))";
    /// <summary>
    /// CostNanos sums costs only from rows outside the unpriced test, which is repeated inline
    /// here. SUM over no rows gives NULL, so each total is wrapped in COALESCE to return 0. The
    /// aliases must match the property names of the row types Dapper maps them into. In SQL, a row
    /// with any NULL cache-write column makes the three-way sum NULL, and SUM skips that row.
    /// </summary>
    internal const string TotalsSelect =
        "COALESCE(SUM(CASE WHEN NOT (cost_nanos IS NULL OR COALESCE(cost_status, '') = 'unpriced' COLLATE NOCASE) THEN cost_nanos END), 0) AS CostNanos,\r\n" +
        "COALESCE(SUM(input_tokens), 0) AS InputTokens,\r\n" +
        "COALESCE(SUM(output_tokens), 0) AS OutputTokens,\r\n" +
        "COALESCE(SUM(cache_read_tokens), 0) AS CacheReadTokens,\r\n" +
        "COALESCE(SUM(cache_write_5m_tokens + cache_write_1h_tokens + cache_write_unspecified_tokens), 0) AS CacheWriteTokens,\r\n" +
        "COUNT(*) AS Requests,\r\n" +
        $"COALESCE(SUM(CASE WHEN {EstimatedCondition} THEN 1 ELSE 0 END), 0) AS EstimatedRequests,\r\n" +
        $"COALESCE(SUM(CASE WHEN {UnpricedCondition} THEN 1 ELSE 0 END), 0) AS UnpricedRequests";

    /// <summary>
    /// The smallest 64-bit integer. As a fallback threshold, `cost_nanos &gt;=` holds for every
    /// non-null cost.
    /// </summary>
    private const string MinCostLiteral = "-9223372036854775808";

    private const string ProjectCondition =
        "(project_path = @Project OR rtrim(project_path, '/\\') = @Project)";

    /// <summary>
    /// The aliases map columns onto EventRow properties. GetTopEventsAsync and
    /// ExpensiveCandidatesSql append their own WHERE and ORDER BY to this text.
    /// </summary>
    internal const string EventSelect =
        "SELECT source AS Source, event_key AS EventKey, timestamp_utc AS TimestampUtc, session_id AS SessionId,\r\n" +
        "       model AS Model, input_tokens AS InputTokens, output_tokens AS OutputTokens,\r\n" +
        "       cache_read_tokens AS CacheReadTokens, cache_write_5m_tokens AS CacheWrite5mTokens,\r\n" +
        "       cache_write_1h_tokens AS CacheWrite1hTokens, cache_write_unspecified_tokens AS CacheWriteUnspecifiedTokens,\r\n" +
        "       speed AS Speed, service_tier AS ServiceTier, inference_geo AS InferenceGeo,\r\n" +
        "       web_search_requests AS WebSearchRequests, effort AS Effort, project_path AS ProjectPath,\r\n" +
        "       git_branch AS GitBranch, is_sidechain AS IsSidechain, agent_id AS AgentId,\r\n" +
        "       attribution_agent AS AttributionAgent, cost_nanos AS CostNanos, cost_status AS CostStatus,\r\n" +
        "       provider AS Provider, pricing_version AS PricingVersion\r\n" +
        "FROM usage_events";

    public UsageQueries(SqliteDatabase database, PricingTable table)
    {
        _database = database;
        _pricing = table;
    }

    public async Task<IReadOnlyList<ProviderItem>> GetProvidersAsync(
        SourceFilter source,
        CancellationToken ct)
    {
        await using var connection = await _database.OpenAsync(ct);
        // Counts rows per provider under the source filter, most frequent first, with ties ordered
        // by provider name.
        var rows = await connection.QueryAsync<(string Provider, long Count)>(new CommandDefinition(
            "SELECT provider, COUNT(*) FROM usage_events WHERE " +
            source.Condition("usage_events", false) +
            "\r\nGROUP BY provider ORDER BY COUNT(*) DESC, provider",
            source.Parameters,
            cancellationToken: ct));
        return rows.Select(r => new ProviderItem(r.Provider, r.Count)).ToList();
    }

    public async Task<bool> HasDataAsync(SourceFilter source, CancellationToken ct)
    {
        // An empty source adds no WHERE clause, so the query only asks whether the table has any
        // row at all.
        var sourceFilter = source.IsEmpty ? "" : " WHERE " + source.Condition("usage_events", false);
        await using var connection = await _database.OpenAsync(ct);
        // EXISTS yields 0 or 1, which Dapper converts to a bool.
        return await connection.ExecuteScalarAsync<bool>(new CommandDefinition(
            "SELECT EXISTS (SELECT 1 FROM usage_events" + sourceFilter + ")",
            source.Parameters,
            cancellationToken: ct));
    }

    public async Task<(int Sessions, int Messages)> GetCountsAsync(CancellationToken ct)
    {
        // Neither count is filtered by range or source. COUNT(*) over the DISTINCT set counts a
        // NULL session_id as one more session.
        const string sql =
            "SELECT (SELECT COUNT(*) FROM (SELECT DISTINCT session_id FROM usage_events)),\r\n" +
            "       (SELECT COUNT(*) FROM usage_events)";
        await using var c = await _database.OpenAsync(ct);
        var row = await c.QuerySingleAsync<(long Sessions, long Messages)>(new CommandDefinition(
            sql,
            cancellationToken: ct));
        // checked casts throw OverflowException if either count exceeds int.MaxValue, rather than
        // wrapping to a negative number.
        return (checked((int)row.Sessions), checked((int)row.Messages));
    }

    public async Task<UsageTotals> GetTotalsAsync(
        PeriodRange range,
        string? project,
        SourceFilter source,
        CancellationToken ct)
    {
        // Where always restricts to [@Start, @End) and adds the project and source conditions;
        // Params supplies the matching values.
        var where = Where(project, source);
        var sql = $"SELECT {TotalsSelect} FROM usage_events WHERE {where}";
        await using var c = await _database.OpenAsync(ct);
        var row = await c.QuerySingleAsync<TotalsRow>(new CommandDefinition(
            sql,
            Params(range, project, source),
            cancellationToken: ct));
        return row.ToTotals();
    }

    public async Task<IReadOnlyList<DailyPoint>> GetDailyAsync(
        PeriodRange range,
        string? project,
        SourceFilter source,
        CancellationToken ct)
    {
        // Builds one VALUES tuple per day as (index, start ms, end ms), formatted with the
        // invariant culture so the numbers carry no group separators. For example, two days give
        // "(0,s0,e0),(1,s1,e1)".
        var values = new System.Text.StringBuilder();
        for (int i = 0; i < range.Days.Count; i++)
        {
            var day = range.Days[i];
            values.Append(i == 0 ? "" : ",").Append(System.Globalization.CultureInfo.InvariantCulture,
                $"({i},{day.StartMs},{day.EndMs})");
        }
        var projectFilter = project is null ? "" :
            " AND " + ProjectCondition;
        // The project and source predicates are appended to the JOIN's ON clause, so they filter
        // events inside the join. A day with no matching events produces no row at all.
        var projectPredicate = projectFilter + source.AndCondition("usage_events", true);
        var sql = $"WITH days(idx, s, e) AS (VALUES {values})\r\n" +
                  $"SELECT days.idx AS Idx, {TotalsSelect}\r\n" +
                  $"FROM days JOIN usage_events ON timestamp_utc >= days.s AND timestamp_utc < days.e{projectPredicate}\r\n" +
                  "GROUP BY days.idx";
        // Start and End are absent because the day bounds are inlined as literals in the VALUES
        // list.
        var parameters = new
        {
            Project = project,
            DataSourceId = source.DataSourceId,
            AccountId = source.AccountId,
            Tool = source.Tool,
            Provider = source.Provider
        };

        await using var c = await _database.OpenAsync(ct);
        var rows = (await c.QueryAsync<DayRow>(new CommandDefinition(
            sql,
            parameters,
            cancellationToken: ct))).ToDictionary(r => r.Idx);
        // Results are keyed by day index. Days missing from the query get UsageTotals.Empty, so
        // the output has exactly one point per day, in range order.
        return range.Days.Select((day, i) => new DailyPoint(
            day.Date,
            rows.TryGetValue(i, out var row) ? row.ToTotals() : UsageTotals.Empty)).ToList();
    }

    public async Task<IReadOnlyList<GroupRow>> GetGroupsAsync(
        PeriodRange range,
        string keyExpression,
        string? key2Expression,
        SourceFilter source,
        CancellationToken ct)
    {
        // keyExpression and key2Expression are inserted verbatim into the SELECT. GROUP BY refers
        // to them by position: only column 1 when there is no second key, in which case Key2 is
        // the literal NULL.
        var key2 = key2Expression ?? "NULL";
        var groupBy = key2Expression is null ? "1" : "1, 2";
        var sql = $"SELECT {keyExpression} AS Key1, {key2} AS Key2, {TotalsSelect}\r\n" +
                  $"FROM usage_events WHERE {Where(null, source)}\r\nGROUP BY {groupBy}";

        await using var c = await _database.OpenAsync(ct);
        var rows = await c.QueryAsync<GroupRow>(new CommandDefinition(
            sql,
            Params(range, null, source),
            cancellationToken: ct));
        return rows.ToList();
    }

    public async Task<IReadOnlyList<(string Path, DateTimeOffset LastSeenUtc)>> GetProjectsAsync(
        SourceFilter source,
        CancellationToken ct)
    {
        // The "{0}" placeholder receives the source condition through string.Format, and rows with
        // a NULL or empty path are excluded. In SQLite the unary + before project_path stops that
        // term from using an index without changing its value.
        const string sql =
            "SELECT project_path, MAX(timestamp_utc)\r\n" +
            "FROM usage_events WHERE project_path IS NOT NULL AND project_path <> ''" +
            "{0}" +
            "\r\nGROUP BY +project_path ORDER BY MAX(timestamp_utc) DESC, project_path";
        await using var c = await _database.OpenAsync(ct);
        var rows = await c.QueryAsync<(string Path, long LastMs)>(new CommandDefinition(
            string.Format(sql, source.AndCondition("usage_events", false)),
            source.Parameters,
            cancellationToken: ct));
        // MAX(timestamp_utc) is read as Unix milliseconds and converted into a UTC DateTimeOffset.
        return rows.Select(r => (r.Path, DateTimeOffset.FromUnixTimeMilliseconds(r.LastMs))).ToList();
    }

    /// <summary>
    /// Lists each unpriced model and provider pair with its row count and latest timestamp, most
    /// recently seen first.
    /// </summary>
    internal static string UnpricedModelsSql(SourceFilter source)
    => "SELECT model, provider, COUNT(*), MAX(timestamp_utc)\r\n" +
       $"FROM usage_events WHERE {UnpricedCondition}" + source.AndCondition("usage_events", false) + "\r\n" +
       "GROUP BY model, provider ORDER BY MAX(timestamp_utc) DESC, model, provider";

    public async Task<IReadOnlyList<UnpricedModel>> GetUnpricedModelsAsync(
        SourceFilter source,
        CancellationToken ct)
    {
        await using var c = await _database.OpenAsync(ct);
        var rows = await c.QueryAsync<(string Model, string Provider, long Count, long LastMs)>(
            new CommandDefinition(UnpricedModelsSql(source), source.Parameters, cancellationToken: ct));
        // The count is cast with checked, so a count above int.MaxValue throws instead of
        // wrapping.
        return rows.Select(r => new UnpricedModel(
            r.Model,
            checked((int)r.Count),
            DateTimeOffset.FromUnixTimeMilliseconds(r.LastMs),
            r.Provider)).ToList();
    }

    public async Task<IReadOnlyList<SessionGroupRow>> GetSessionGroupsAsync(
        PeriodRange? range,
        string? project,
        string? sessionId,
        SourceFilter source,
        CancellationToken ct)
    {
        // A null range, project or sessionId drops that condition; with all of them null and an
        // empty source, there is no WHERE clause at all.
        var clause = SessionWhere(range, project, sessionId, source);
        // Groups by session, project, branch and model, so one session can produce several rows.
        // Subagents sums is_sidechain directly. The subagent cost includes only priced sidechain
        // rows, and the unpriced counter covers the remaining sidechain rows.
        var sql =
            "SELECT session_id AS SessionId, project_path AS ProjectPath, git_branch AS GitBranch, model AS Model,\r\n" +
            "       COALESCE(SUM(is_sidechain), 0) AS Subagents,\r\n" +
            $"       COALESCE(SUM(CASE WHEN is_sidechain != 0 AND NOT {UnpricedCondition} THEN cost_nanos END), 0) AS SubagentCostNanos,\r\n" +
            $"       COALESCE(SUM(CASE WHEN is_sidechain != 0 AND {UnpricedCondition} THEN 1 ELSE 0 END), 0) AS SubagentUnpricedRequests,\r\n" +
            "       MIN(timestamp_utc) AS FirstMs,\r\n" +
            $"       MAX(timestamp_utc) AS LastMs, {TotalsSelect}\r\n" +
            $"FROM usage_events {clause}\r\n" +
            "GROUP BY session_id, project_path, git_branch, model";

        await using var c = await _database.OpenAsync(ct);
        var rows = await c.QueryAsync<SessionGroupRow>(new CommandDefinition(
            sql,
            SessionParameters(range, project, sessionId, source),
            cancellationToken: ct));
        return rows.ToList();
    }

    public async Task<IReadOnlyDictionary<string, int>> GetSessionSubagentCountsAsync(
        PeriodRange? range,
        string? project,
        string? sessionId,
        SourceFilter source,
        CancellationToken ct)
    {
        // The extra condition limits rows to sidechain events. COALESCE collapses every NULL
        // agent_id into '', so all agent-less rows in a session count as a single subagent.
        var clause = SessionWhere(range, project, sessionId, source, "is_sidechain != 0");
        var sql = "SELECT session_id, COUNT(DISTINCT COALESCE(agent_id, ''))\r\n" +
                  "FROM usage_events " + clause + "\r\n" +
                  "GROUP BY session_id";

        await using var c = await _database.OpenAsync(ct);
        var rows = await c.QueryAsync<(string Session, long Count)>(new CommandDefinition(
            sql,
            SessionParameters(range, project, sessionId, source),
            cancellationToken: ct));
        // Sessions without sidechain rows are absent from the dictionary. Keys compare ordinally,
        // so ids that differ only by case stay separate.
        return rows.ToDictionary(r => r.Session, r => checked((int)r.Count), StringComparer.Ordinal);
    }

    /// <summary>
    /// Here the project condition is an exact match, unlike ProjectCondition in Where, so a stored
    /// path with a trailing slash does not match. Whether a range applies is passed on to
    /// source.Condition.
    /// </summary>
    private static string SessionWhere(
        PeriodRange? range,
        string? project,
        string? sessionId,
        SourceFilter source,
        string? extra = null)
    {
        var parts = new List<string>();
        if (range is not null) parts.Add("timestamp_utc >= @Start AND timestamp_utc < @End");
        if (project is not null) parts.Add("project_path = @Project");
        if (sessionId is not null) parts.Add("session_id = @SessionId");
        if (extra is not null) parts.Add(extra);
        if (!source.IsEmpty) parts.Add(source.Condition("usage_events", range is not null));
        return parts.Count == 0 ? "" : "WHERE " + string.Join(" AND ", parts);
    }

    /// <summary>
    /// With a null range, Start and End are null, and SessionWhere then emits no placeholders for
    /// them.
    /// </summary>
    private static object SessionParameters(
        PeriodRange? range,
        string? project,
        string? sessionId,
        SourceFilter source) => new
    {
        Start = range?.StartMs,
        End = range?.EndMs,
        Project = project,
        SessionId = sessionId,
        DataSourceId = source.DataSourceId,
        AccountId = source.AccountId,
        Tool = source.Tool,
        Provider = source.Provider
    };

    public async Task<IReadOnlyList<EventRow>> GetSessionEventsAsync(
        string sessionId,
        SourceFilter source,
        CancellationToken ct)
    {
        // Repeats the EventSelect columns. Ordering by time, then source and event_key, gives a
        // stable order when timestamps tie.
        var sql =
            "SELECT source AS Source, event_key AS EventKey, timestamp_utc AS TimestampUtc, session_id AS SessionId,\r\n" +
            "       model AS Model, input_tokens AS InputTokens, output_tokens AS OutputTokens,\r\n" +
            "       cache_read_tokens AS CacheReadTokens, cache_write_5m_tokens AS CacheWrite5mTokens,\r\n" +
            "       cache_write_1h_tokens AS CacheWrite1hTokens, cache_write_unspecified_tokens AS CacheWriteUnspecifiedTokens,\r\n" +
            "       speed AS Speed, service_tier AS ServiceTier, inference_geo AS InferenceGeo,\r\n" +
            "       web_search_requests AS WebSearchRequests, effort AS Effort, project_path AS ProjectPath,\r\n" +
            "       git_branch AS GitBranch, is_sidechain AS IsSidechain, agent_id AS AgentId,\r\n" +
            "       attribution_agent AS AttributionAgent, cost_nanos AS CostNanos, cost_status AS CostStatus,\r\n" +
            "       provider AS Provider, pricing_version AS PricingVersion\r\n" +
            "FROM usage_events WHERE session_id = @SessionId" + source.AndCondition("usage_events", false) +
            " ORDER BY timestamp_utc, source, event_key";

        await using var c = await _database.OpenAsync(ct);
        return (await c.QueryAsync<EventRow>(new CommandDefinition(
            sql,
            new
            {
                SessionId = sessionId,
                DataSourceId = source.DataSourceId,
                AccountId = source.AccountId,
                Tool = source.Tool,
                Provider = source.Provider
            },
            cancellationToken: ct))).ToList();
    }

    public async Task<IReadOnlyList<EventRow>> GetTopEventsAsync(
        PeriodRange range,
        int limit,
        SourceFilter source,
        CancellationToken ct)
    {
        // With fewer priced rows than @Limit the OFFSET lookup yields NULL and
        // the minimal sentinel keeps every priced row as a candidate.
        var sql = EventSelect + " WHERE rowid IN (\r\n" +
                  "    SELECT rowid FROM usage_events\r\n" +
                  "    WHERE " + Where(null, source) + $" AND NOT {UnpricedCondition}\r\n" +
                  "      AND cost_nanos >= COALESCE((\r\n          SELECT cost_nanos FROM usage_events\r\n" +
                  "          WHERE " + Where(null, source) + $" AND NOT {UnpricedCondition}\r\n" +
                  "          ORDER BY cost_nanos DESC LIMIT 1 OFFSET @Limit - 1), " + MinCostLiteral + "))\r\n" +
                  "ORDER BY cost_nanos DESC, timestamp_utc DESC, source, event_key LIMIT @Limit";
        await using var c = await _database.OpenAsync(ct);
        return (await c.QueryAsync<EventRow>(new CommandDefinition(
            sql,
            new
            {
                Start = range.StartMs,
                End = range.EndMs,
                Limit = limit,
                DataSourceId = source.DataSourceId,
                AccountId = source.AccountId,
                Tool = source.Tool,
                Provider = source.Provider
            },
            cancellationToken: ct))).ToList();
    }

    /// <summary>
    /// The connection stays open until enumeration completes or the enumerator is disposed, since
    /// rows are read unbuffered.
    /// </summary>
    public async IAsyncEnumerable<EventRow> StreamExpensiveCandidatesAsync(
        PeriodRange range,
        SourceFilter source,
        [System.Runtime.CompilerServices.EnumeratorCancellation]
        CancellationToken ct)
    {
        await using var c = await _database.OpenAsync(ct);
        await foreach (var row in c.QueryUnbufferedAsync<EventRow>(
            ExpensiveCandidatesSql(source),
            Params(range, null, source)))
        {
            // The unbuffered query is given no token, so cancellation takes effect between rows
            // through this check.
            ct.ThrowIfCancellationRequested();
            yield return row;
        }
    }

    internal string ExpensiveCandidatesSql(SourceFilter source)
    {
        // A row is a candidate if it has any 1h cache writes, fast speed in any case, or, for a
        // tiered model, input-side tokens above the first tier's threshold.
        var predicates = new List<string>
        {
            "cache_write_1h_tokens > 0",
            "COALESCE(speed, '') = 'fast' COLLATE NOCASE",
        };
        var thresholdModels = _pricing.Providers
            .SelectMany(p => p.Models)
            .Where(m => m.Tiers.Count > 0);
        foreach (var model in thresholdModels)
        {
            // Doubling single quotes keeps the id a valid SQL string literal. For example, a model
            // "m" with a threshold of 200000 yields ((model = 'm' OR model LIKE 'm-%') AND … >
            // 200000).
            var id = model.Id.Replace("'", "''", StringComparison.Ordinal);
            // Also matches suffixed aliases of the model id.
            var predicate =
                $"((model = '{id}' OR model LIKE '{id}-%') AND input_tokens + cache_read_tokens + " +
                $"cache_write_5m_tokens + cache_write_1h_tokens + cache_write_unspecified_tokens > " +
                $"{model.Tiers[0].ThresholdTokens.ToString(System.Globalization.CultureInfo.InvariantCulture)})";
            // Identical predicate strings from models that appear under several providers are
            // added only once.
            if (!predicates.Contains(predicate)) predicates.Add(predicate);
        }
        // In SQLite, NULL sorts lowest, so candidates without a cost come last under cost_nanos
        // DESC.
        return EventSelect + " WHERE rowid IN (\r\n" +
               "    SELECT rowid FROM usage_events\r\n" +
               "    WHERE " + Where(null, source) + " AND (" + string.Join(" OR ", predicates) + "))\r\n" +
               "ORDER BY cost_nanos DESC, timestamp_utc DESC, source, event_key";
    }

    internal static string Where(string? project, SourceFilter source)
    {
        var range = "timestamp_utc >= @Start AND timestamp_utc < @End";
        var p = project is null ? "" :
                " AND " + ProjectCondition;
        return range + p + source.AndCondition("usage_events", true);
    }

    private static object Params(PeriodRange range, string? project, SourceFilter source) => new
    {
        Start = range.StartMs,
        End = range.EndMs,
        Project = project,
        DataSourceId = source.DataSourceId,
        AccountId = source.AccountId,
        Tool = source.Tool,
        Provider = source.Provider
    };
}
