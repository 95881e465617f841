/*
 * Stores token-usage events, per-file read checkpoints and spending budgets in SQLite through
 * Dapper, converting between rows and the domain records. Each method that inserts, updates or
 * deletes rows first awaits the database's write gate and holds it until its statement or
 * transaction ends, while the read methods only open a connection. Event ingestion and repricing
 * work as a cycle: UpsertEventsAsync stores events with optional costs, the two paged queries find
 * events whose stored pricing is stale or missing, and UpdateCostsAsync writes recomputed costs
 * back. Stored times are Unix milliseconds, with write times taken from the injected TimeProvider.
 */
using System.Globalization;
using Dapper;
using TokensUsage.Core.Ingestion;
using TokensUsage.Contracts;

namespace TokensUsage.Probe.Storage;

public sealed class UsageRepository
{
    /// <summary>
    /// Supplies every connection and the write gate that serialises this class's writes.
    /// </summary>
    private SqliteDatabase database;
    /// <summary>
    /// Source of the write timestamps (first_seen_utc, updated_utc, created_utc), read once per
    /// call so that all rows written by one call share the same value.
    /// </summary>
    private TimeProvider clock;
    private const string RecalculationColumns = "SELECT data_source_id AS DataSourceId, source AS Source, event_key AS EventKey, revision AS Revision,\r\n       timestamp_utc AS TimestampUtc,\r\n       session_id AS SessionId, request_id AS RequestId, model AS Model,\r\n       input_tokens AS InputTokens, output_tokens AS OutputTokens, cache_read_tokens AS CacheReadTokens,\r\n       cache_write_5m_tokens AS CacheWrite5mTokens, cache_write_1h_tokens AS CacheWrite1hTokens,\r\n       cache_write_unspecified_tokens AS CacheWriteUnspecifiedTokens, thinking_tokens AS ThinkingTokens,\r\n       speed AS Speed, service_tier AS ServiceTier, inference_geo AS InferenceGeo,\r\n       web_search_requests AS WebSearchRequests, effort AS Effort, project_path AS ProjectPath,\r\n       git_branch AS GitBranch, is_sidechain AS IsSidechain, agent_id AS AgentId,\r\n       attribution_agent AS AttributionAgent, client_version AS ClientVersion,\r\n       reported_cost_usd AS ReportedCostUsd, provider AS Provider";

    /// <summary>
    /// Insert-or-update keyed on (data_source_id, source, event_key). On conflict the row is
    /// overwritten only when the incoming revision is strictly greater, so replaying an older or
    /// equal revision leaves it untouched. first_seen_utc is set only on insert and is absent from
    /// the update list, so it keeps the time the event was first stored, while updated_utc moves
    /// forward on each accepted revision.
    /// </summary>
    internal const string UpsertEventSql = "INSERT INTO usage_events (\r\n    data_source_id, source, event_key, revision, timestamp_utc, session_id, request_id, model,\r\n    input_tokens, output_tokens, cache_read_tokens, cache_write_5m_tokens, cache_write_1h_tokens,\r\n    cache_write_unspecified_tokens, thinking_tokens,\r\n    speed, service_tier, inference_geo, web_search_requests, effort, project_path, git_branch,\r\n    is_sidechain, agent_id, attribution_agent, client_version,\r\n    reported_cost_usd, cost_nanos, cost_status, pricing_version, first_seen_utc, updated_utc, provider)\r\nVALUES (\r\n    @DataSourceId, @Source, @EventKey, @Revision, @TimestampUtc, @SessionId, @RequestId, @Model,\r\n    @InputTokens, @OutputTokens, @CacheReadTokens, @CacheWrite5mTokens, @CacheWrite1hTokens,\r\n    @CacheWriteUnspecifiedTokens, @ThinkingTokens,\r\n    @Speed, @ServiceTier, @InferenceGeo, @WebSearchRequests, @Effort, @ProjectPath, @GitBranch,\r\n    @IsSidechain, @AgentId, @AttributionAgent, @ClientVersion,\r\n    @ReportedCostUsd, @CostNanos, @CostStatus, @PricingVersion, @Now, @Now, @Provider)\r\nON CONFLICT (data_source_id, source, event_key) DO UPDATE SET\r\n    revision = excluded.revision,\r\n    timestamp_utc = excluded.timestamp_utc,\r\n    session_id = excluded.session_id,\r\n    request_id = excluded.request_id,\r\n    model = excluded.model,\r\n    input_tokens = excluded.input_tokens,\r\n    output_tokens = excluded.output_tokens,\r\n    cache_read_tokens = excluded.cache_read_tokens,\r\n    cache_write_5m_tokens = excluded.cache_write_5m_tokens,\r\n    cache_write_1h_tokens = excluded.cache_write_1h_tokens,\r\n    cache_write_unspecified_tokens = excluded.cache_write_unspecified_tokens,\r\n    thinking_tokens = excluded.thinking_tokens,\r\n    speed = excluded.speed,\r\n    service_tier = excluded.service_tier,\r\n    inference_geo = excluded.inference_geo,\r\n    web_search_requests = excluded.web_search_requests,\r\n    effort = excluded.effort,\r\n    project_path = excluded.project_path,\r\n    git_branch = excluded.git_branch,\r\n    is_sidechain = excluded.is_sidechain,\r\n    agent_id = excluded.agent_id,\r\n    attribution_agent = excluded.attribution_agent,\r\n    client_version = excluded.client_version,\r\n    reported_cost_usd = excluded.reported_cost_usd,\r\n    cost_nanos = excluded.cost_nanos,\r\n    cost_status = excluded.cost_status,\r\n    pricing_version = excluded.pricing_version,\r\n    provider = excluded.provider,\r\n    updated_utc = excluded.updated_utc\r\nWHERE excluded.revision > usage_events.revision";

    private const string CheckpointSelect = "SELECT data_source_id AS DataSourceId, source AS Source, path AS Path, length AS Length, last_write_utc AS LastWriteUtc,\r\n       \"offset\" AS \"Offset\", prefix_hash AS PrefixHash, lines_read AS LinesRead,\r\n       lines_ignored AS LinesIgnored, lines_malformed AS LinesMalformed, last_error_code AS LastErrorCode\r\nFROM file_checkpoints";
    private const string BudgetSelect = "SELECT id AS Id, scope AS Scope, project_path AS ProjectPath, period AS Period, limit_nanos AS LimitNanos,\r\n       created_utc AS CreatedUtc, updated_utc AS UpdatedUtc\r\nFROM budgets";

    public UsageRepository(SqliteDatabase database, TimeProvider clock)
    {
        this.database = database;
        this.clock = clock;
    }

    /// <summary>
    /// Writes a batch in one transaction and returns counts of inserted, updated, unchanged and
    /// duplicate events. An event's (source, event_key) may already belong to another data source;
    /// in that case the stored row keeps its owner and only a newer revision replaces it. costFor
    /// runs only for events that are actually written, and a null costFor stores null cost fields.
    /// An empty batch returns all zeros without taking the write gate.
    /// </summary>
    public async Task<UpsertResult> UpsertEventsAsync(long dataSourceId, IReadOnlyCollection<UsageEvent> events, Func<UsageEvent, StoredCost>? costFor = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(events);

        if (events.Count == 0)
        {
            return new UpsertResult(0, 0, 0, 0);
        }

        // A single timestamp for the batch, so every row inserted or updated here gets the same
        // first_seen_utc or updated_utc.
        long now = this.clock.GetUtcNow().ToUnixTimeMilliseconds();
        int inserted = 0;
        int updated = 0;
        int unchanged = 0;
        int duplicates = 0;

        using (await this.database.EnterWriteAsync(cancellationToken))
        {
            await using System.Data.Common.DbConnection connection = await this.database.OpenAsync(cancellationToken);
            // If anything throws before CommitAsync, the transaction is disposed without being
            // committed and none of the batch is kept.
            await using System.Data.Common.DbTransaction transaction = connection.BeginTransaction();
            foreach (UsageEvent e in events)
            {
                // The lookup ignores data_source_id on purpose, so it finds the same event even
                // when another data source stored it.
                string lookupSql = "SELECT data_source_id, revision FROM usage_events WHERE source = @Source AND event_key = @EventKey";
                List<(long DataSourceId, long Revision)> rows = (await connection.QueryAsync<(long DataSourceId, long Revision)>(new CommandDefinition(lookupSql, new { e.Source, e.EventKey }, transaction, null, null, CommandFlags.Buffered, cancellationToken))).ToList();
                // The row owned by the calling data source wins when there is one; rows under
                // other data sources are then ignored.
                long? existing = rows.Where(o => o.DataSourceId == dataSourceId).Select(o => (long?)o.Revision).FirstOrDefault();
                long targetDataSourceId = dataSourceId;
                // No row for this data source but some for others. The highest revision decides,
                // with ties going to the lowest data source id. Example: stored (ds 1, rev 3) and
                // (ds 2, rev 5); an incoming rev 4 from ds 3 is counted as a duplicate, while rev
                // 6 overwrites the ds 2 row and counts as updated.
                if (!existing.HasValue && rows.Count > 0)
                {
                    (long DataSourceId, long Revision) latest = rows.OrderByDescending(o => o.Revision).ThenBy(o => o.DataSourceId).First();
                    if (e.Revision <= latest.Revision)
                    {
                        duplicates++;
                        continue;
                    }
                    // Redirecting the write to the existing owner makes the conflict clause hit
                    // that row instead of inserting a second copy under this data source.
                    targetDataSourceId = latest.DataSourceId;
                    existing = latest.Revision;
                }

                // Checking the revision here skips the cost callback and the write, and gives an
                // accurate count. The SQL WHERE clause enforces the same rule again inside the
                // statement.
                if (existing.HasValue && e.Revision <= existing.GetValueOrDefault())
                {
                    unchanged++;
                }
                else
                {
                    // Called lazily, so pricing work is done only for rows that really change.
                    StoredCost? storedCost = costFor?.Invoke(e);
                    await connection.ExecuteAsync(new CommandDefinition(UpsertEventSql, new
                    {
                        DataSourceId = targetDataSourceId,
                        Source = e.Source,
                        EventKey = e.EventKey,
                        Revision = e.Revision,
                        TimestampUtc = e.Timestamp.ToUnixTimeMilliseconds(),
                        SessionId = e.SessionId,
                        RequestId = e.RequestId,
                        Model = e.Model,
                        InputTokens = e.Tokens.Input,
                        OutputTokens = e.Tokens.Output,
                        CacheReadTokens = e.Tokens.CacheRead,
                        CacheWrite5mTokens = e.Tokens.CacheWrite5m,
                        CacheWrite1hTokens = e.Tokens.CacheWrite1h,
                        CacheWriteUnspecifiedTokens = e.Tokens.CacheWriteUnspecified,
                        ThinkingTokens = e.Tokens.Thinking,
                        Speed = e.Speed,
                        ServiceTier = e.ServiceTier,
                        InferenceGeo = e.InferenceGeo,
                        WebSearchRequests = e.WebSearchRequests,
                        Effort = e.Effort,
                        ProjectPath = e.ProjectPath,
                        GitBranch = e.GitBranch,
                        IsSidechain = e.IsSidechain,
                        AgentId = e.AgentId,
                        AttributionAgent = e.AttributionAgent,
                        ClientVersion = e.ClientVersion,
                        ReportedCostUsd = e.ReportedCostUsd?.ToString(CultureInfo.InvariantCulture),
                        CostNanos = storedCost?.CostNanos,
                        CostStatus = storedCost?.Status,
                        PricingVersion = storedCost?.PricingVersion,
                        Provider = e.Provider,
                        Now = now
                    }, transaction, null, null, CommandFlags.Buffered, cancellationToken));
                    // existing stays empty only when no row for this key existed under any data
                    // source, so redirected writes count as updates.
                    if (!existing.HasValue)
                    {
                        inserted++;
                    }
                    else
                    {
                        updated++;
                    }
                }
            }

            // Reached only after every event is processed; the counts returned match what was
            // committed.
            await transaction.CommitAsync(cancellationToken);
            return new UpsertResult(inserted, updated, unchanged, duplicates);
        }
    }

    /// <summary>
    /// Writes recomputed costs and returns how many rows actually changed. A null Cost on an update
    /// clears all three cost columns. An empty list returns 0 without taking the write gate.
    /// </summary>
    public async Task<int> UpdateCostsAsync(IReadOnlyCollection<EventCostUpdate> updates, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(updates);

        if (updates.Count == 0)
        {
            return 0;
        }

        long now = this.clock.GetUtcNow().ToUnixTimeMilliseconds();
        int affected = 0;
        using (await this.database.EnterWriteAsync(cancellationToken))
        {
            await using System.Data.Common.DbConnection connection = await this.database.OpenAsync(cancellationToken);
            await using System.Data.Common.DbTransaction transaction = connection.BeginTransaction();
            foreach (EventCostUpdate update in updates)
            {
                // IS NOT is SQLite's null-safe inequality, so NULL compared with NULL counts as
                // equal. A row whose cost, status and pricing version already match is skipped,
                // updated_utc stays as it was and the row does not add to the count. Example:
                // repeating an identical update yields 0.
                affected += await connection.ExecuteAsync(new CommandDefinition("UPDATE usage_events\r\nSET cost_nanos = @CostNanos, cost_status = @CostStatus, pricing_version = @PricingVersion,\r\n    updated_utc = @Now\r\nWHERE data_source_id = @DataSourceId AND source = @Source AND event_key = @EventKey\r\n  AND (cost_nanos IS NOT @CostNanos OR cost_status IS NOT @CostStatus\r\n       OR pricing_version IS NOT @PricingVersion)", new
                {
                    DataSourceId = update.DataSourceId,
                    Source = update.Source,
                    EventKey = update.EventKey,
                    CostNanos = update.Cost?.CostNanos,
                    CostStatus = update.Cost?.Status,
                    PricingVersion = update.Cost?.PricingVersion,
                    Now = now
                }, transaction, null, null, CommandFlags.Buffered, cancellationToken));
            }

            await transaction.CommitAsync(cancellationToken);
            return affected;
        }
    }

    /// <summary>
    /// Returns one page of a provider's events whose cost should be recomputed against
    /// pricingVersion, ordered by (data_source_id, source, event_key). Pass the last item of the
    /// previous page as after to continue from there; null starts from the beginning. The returned
    /// events carry no stored pricing version. limit must be at least 1.
    /// </summary>
    public async Task<IReadOnlyList<SourcedEvent>> GetEventsWithPricingVersionOtherThanAsync(string provider, string pricingVersion, int limit, SourcedEvent? after = null, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(provider);
        ArgumentException.ThrowIfNullOrEmpty(pricingVersion);
        ArgumentOutOfRangeException.ThrowIfLessThan(limit, 1);

        // Versions written for this provider are recognised by this prefix, for example
        // "anthropic@" when provider is "anthropic".
        string prefix = provider + "@";
        // Only the "anthropic" provider also claims rows with a NULL pricing version or a version
        // without any '@', so such rows are never picked up for other providers.
        bool includeLegacy = provider == "anthropic";
        await using System.Data.Common.DbConnection connection = await this.database.OpenAsync(cancellationToken);
        // A row is selected in three cases. First, its pricing version is NULL, for "anthropic"
        // only. Second, it differs from the current version and either has this provider's prefix
        // or, for "anthropic", contains no '@'. Third, it has the current version, a reported
        // cost, and a cost that is missing or 'unpriced' (case-insensitive). Example with provider
        // "anthropic" and current "anthropic@v2": "anthropic@v1", "v1" and NULL match; "litellm@x"
        // and "anthropic@v2" with a valid cost do not. The row-value comparison gives keyset
        // paging in the same order as ORDER BY.
        IEnumerable<EventRow> rows = await connection.QueryAsync<EventRow>(new CommandDefinition("SELECT data_source_id AS DataSourceId, source AS Source, event_key AS EventKey, revision AS Revision,\r\n       timestamp_utc AS TimestampUtc,\r\n       session_id AS SessionId, request_id AS RequestId, model AS Model,\r\n       input_tokens AS InputTokens, output_tokens AS OutputTokens, cache_read_tokens AS CacheReadTokens,\r\n       cache_write_5m_tokens AS CacheWrite5mTokens, cache_write_1h_tokens AS CacheWrite1hTokens,\r\n       cache_write_unspecified_tokens AS CacheWriteUnspecifiedTokens, thinking_tokens AS ThinkingTokens,\r\n       speed AS Speed, service_tier AS ServiceTier, inference_geo AS InferenceGeo,\r\n       web_search_requests AS WebSearchRequests, effort AS Effort, project_path AS ProjectPath,\r\n       git_branch AS GitBranch, is_sidechain AS IsSidechain, agent_id AS AgentId,\r\n       attribution_agent AS AttributionAgent, client_version AS ClientVersion,\r\n       reported_cost_usd AS ReportedCostUsd, provider AS Provider\r\nFROM usage_events\r\nWHERE (@hasCursor = 0 OR (data_source_id, source, event_key) > (@cursorSource, @cursorOrigin, @cursorKey))\r\n  AND provider = @provider\r\n  AND ((pricing_version IS NULL AND @includeLegacy = 1)\r\n       OR (pricing_version <> @pricingVersion\r\n           AND (substr(pricing_version, 1, length(@prefix)) = @prefix\r\n                OR (@includeLegacy = 1 AND instr(pricing_version, '@') = 0)))\r\n       OR (pricing_version = @pricingVersion AND reported_cost_usd IS NOT NULL\r\n           AND (cost_nanos IS NULL OR cost_status = 'unpriced' COLLATE NOCASE)))\r\nORDER BY data_source_id, source, event_key\r\nLIMIT @limit", new
        {
            provider,
            pricingVersion,
            prefix,
            includeLegacy = includeLegacy ? 1 : 0,
            limit,
            hasCursor = (after != null) ? 1 : 0,
            cursorSource = after?.DataSourceId ?? 0L,
            cursorOrigin = after?.Event.Source ?? "",
            cursorKey = after?.Event.EventKey ?? ""
        }, null, null, null, CommandFlags.Buffered, cancellationToken));
        // The third SourcedEvent argument is null because this query does not select
        // pricing_version.
        return rows.Select((EventRow r) => new SourcedEvent(r.DataSourceId, r.ToModel(), null)).ToList();
    }

    /// <summary>
    /// Pages through events of every provider whose pricing version starts with "litellm@", or
    /// whose cost is missing or marked 'unpriced' (case-insensitive). Paging works as in
    /// GetEventsWithPricingVersionOtherThanAsync, keyed on (data_source_id, source, event_key).
    /// Each returned event carries its stored pricing version, which may be null, so the caller can
    /// tell the cases apart. limit must be at least 1.
    /// </summary>
    public async Task<IReadOnlyList<SourcedEvent>> GetEventsForReferenceRecalculationAsync(int limit, SourcedEvent? after = null, CancellationToken cancellationToken = default)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(limit, 1);

        await using System.Data.Common.DbConnection connection = await this.database.OpenAsync(cancellationToken);
        IEnumerable<EventRow> rows = await connection.QueryAsync<EventRow>(new CommandDefinition("SELECT data_source_id AS DataSourceId, source AS Source, event_key AS EventKey, revision AS Revision,\r\n       timestamp_utc AS TimestampUtc,\r\n       session_id AS SessionId, request_id AS RequestId, model AS Model,\r\n       input_tokens AS InputTokens, output_tokens AS OutputTokens, cache_read_tokens AS CacheReadTokens,\r\n       cache_write_5m_tokens AS CacheWrite5mTokens, cache_write_1h_tokens AS CacheWrite1hTokens,\r\n       cache_write_unspecified_tokens AS CacheWriteUnspecifiedTokens, thinking_tokens AS ThinkingTokens,\r\n       speed AS Speed, service_tier AS ServiceTier, inference_geo AS InferenceGeo,\r\n       web_search_requests AS WebSearchRequests, effort AS Effort, project_path AS ProjectPath,\r\n       git_branch AS GitBranch, is_sidechain AS IsSidechain, agent_id AS AgentId,\r\n       attribution_agent AS AttributionAgent, client_version AS ClientVersion,\r\n       reported_cost_usd AS ReportedCostUsd, provider AS Provider, pricing_version AS StoredPricingVersion\r\nFROM usage_events\r\nWHERE (@hasCursor = 0 OR (data_source_id, source, event_key) > (@cursorSource, @cursorOrigin, @cursorKey))\r\n  AND (substr(pricing_version, 1, length(@referencePrefix)) = @referencePrefix\r\n       OR cost_nanos IS NULL OR cost_status = 'unpriced' COLLATE NOCASE)\r\nORDER BY data_source_id, source, event_key\r\nLIMIT @limit", new
        {
            referencePrefix = "litellm@",
            limit,
            hasCursor = (after != null) ? 1 : 0,
            cursorSource = after?.DataSourceId ?? 0L,
            cursorOrigin = after?.Event.Source ?? "",
            cursorKey = after?.Event.EventKey ?? ""
        }, null, null, null, CommandFlags.Buffered, cancellationToken));
        // StoredPricingVersion is filled only here, through the pricing_version alias in this
        // query.
        return rows.Select((EventRow r) => new SourcedEvent(r.DataSourceId, r.ToModel(), r.StoredPricingVersion)).ToList();
    }

    public async Task<bool> CheckpointWalAsync(CancellationToken cancellationToken = default)
    {
        await using System.Data.Common.DbConnection connection = await this.database.OpenAsync(cancellationToken);
        long busy = await connection.ExecuteScalarAsync<long>(new CommandDefinition("PRAGMA wal_checkpoint(TRUNCATE)", null, null, null, null, CommandFlags.Buffered, cancellationToken));
        return busy == 0;
    }

    public async Task<long> CountEventsAsync(CancellationToken cancellationToken = default)
    {
        await using System.Data.Common.DbConnection connection = await this.database.OpenAsync(cancellationToken);
        // Counts every stored event, across all data sources and providers.
        return await connection.ExecuteScalarAsync<long>(new CommandDefinition("SELECT COUNT(*) FROM usage_events", null, null, null, null, CommandFlags.Buffered, cancellationToken));
    }

    public async Task<UsageTotals> GetTotalsAsync(CancellationToken cancellationToken = default)
    {
        await using System.Data.Common.DbConnection connection = await this.database.OpenAsync(cancellationToken);
        // COALESCE turns the NULL that SUM returns over an empty table into 0, so an empty
        // database gives a row of zeros rather than failing. Rows with a NULL cost_nanos add
        // nothing to CostNanos.
        return await connection.QuerySingleAsync<UsageTotals>(new CommandDefinition("SELECT COUNT(*) AS Events,\r\n       COALESCE(SUM(input_tokens), 0) AS InputTokens,\r\n       COALESCE(SUM(output_tokens), 0) AS OutputTokens,\r\n       COALESCE(SUM(cache_read_tokens), 0) AS CacheReadTokens,\r\n       COALESCE(SUM(cache_write_5m_tokens), 0) AS CacheWrite5mTokens,\r\n       COALESCE(SUM(cache_write_1h_tokens), 0) AS CacheWrite1hTokens,\r\n       COALESCE(SUM(cache_write_unspecified_tokens), 0) AS CacheWriteUnspecifiedTokens,\r\n       COALESCE(SUM(cost_nanos), 0) AS CostNanos\r\nFROM usage_events", null, null, null, null, CommandFlags.Buffered, cancellationToken));
    }

    /// <summary>
    /// Returns the checkpoint for one file of one data source and source, or null when none is
    /// saved. QuerySingleOrDefault throws if more than one row matches.
    /// </summary>
    public async Task<FileCheckpoint?> GetCheckpointAsync(long dataSourceId, string source, string path, CancellationToken cancellationToken = default)
    {
        await using System.Data.Common.DbConnection connection = await this.database.OpenAsync(cancellationToken);
        // The trailing ?. keeps a missing row as null instead of mapping it.
        return (await connection.QuerySingleOrDefaultAsync<CheckpointRow>(new CommandDefinition("SELECT data_source_id AS DataSourceId, source AS Source, path AS Path, length AS Length, last_write_utc AS LastWriteUtc,\r\n       \"offset\" AS \"Offset\", prefix_hash AS PrefixHash, lines_read AS LinesRead,\r\n       lines_ignored AS LinesIgnored, lines_malformed AS LinesMalformed, last_error_code AS LastErrorCode\r\nFROM file_checkpoints WHERE data_source_id = @dataSourceId AND source = @source AND path = @path", new
        {
            dataSourceId,
            source,
            path
        }, null, null, null, CommandFlags.Buffered, cancellationToken)))?.ToModel();
    }

    /// <summary>
    /// Returns every checkpoint, ordered by data source, source and then path.
    /// </summary>
    public async Task<IReadOnlyList<FileCheckpoint>> GetCheckpointsAsync(CancellationToken cancellationToken = default)
    {
        await using System.Data.Common.DbConnection connection = await this.database.OpenAsync(cancellationToken);
        IEnumerable<CheckpointRow> rows = await connection.QueryAsync<CheckpointRow>(new CommandDefinition("SELECT data_source_id AS DataSourceId, source AS Source, path AS Path, length AS Length, last_write_utc AS LastWriteUtc,\r\n       \"offset\" AS \"Offset\", prefix_hash AS PrefixHash, lines_read AS LinesRead,\r\n       lines_ignored AS LinesIgnored, lines_malformed AS LinesMalformed, last_error_code AS LastErrorCode\r\nFROM file_checkpoints ORDER BY data_source_id, source, path", null, null, null, null, CommandFlags.Buffered, cancellationToken));
        return rows.Select((CheckpointRow r) => r.ToModel()).ToList();
    }

    /// <summary>
    /// Returns the checkpoints of one data source and source, ordered by path.
    /// </summary>
    public async Task<IReadOnlyList<FileCheckpoint>> GetCheckpointsAsync(long dataSourceId, string source, CancellationToken cancellationToken = default)
    {
        await using System.Data.Common.DbConnection connection = await this.database.OpenAsync(cancellationToken);
        IEnumerable<CheckpointRow> rows = await connection.QueryAsync<CheckpointRow>(new CommandDefinition("SELECT data_source_id AS DataSourceId, source AS Source, path AS Path, length AS Length, last_write_utc AS LastWriteUtc,\r\n       \"offset\" AS \"Offset\", prefix_hash AS PrefixHash, lines_read AS LinesRead,\r\n       lines_ignored AS LinesIgnored, lines_malformed AS LinesMalformed, last_error_code AS LastErrorCode\r\nFROM file_checkpoints WHERE data_source_id = @dataSourceId AND source = @source ORDER BY path", new
        {
            dataSourceId,
            source
        }, null, null, null, CommandFlags.Buffered, cancellationToken));
        return rows.Select((CheckpointRow r) => r.ToModel()).ToList();
    }

    /// <summary>
    /// Saves a checkpoint, inserting it or fully replacing the stored values for the same
    /// (data_source_id, source, path). A single statement needs no explicit transaction but still
    /// runs under the write gate.
    /// </summary>
    public async Task SaveCheckpointAsync(FileCheckpoint checkpoint, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(checkpoint);

        using (await this.database.EnterWriteAsync(cancellationToken))
        {
            await using System.Data.Common.DbConnection connection = await this.database.OpenAsync(cancellationToken);
            // On conflict every value is replaced, including the offset and line counters, so
            // saving an older checkpoint moves the stored position back.
            await connection.ExecuteAsync(new CommandDefinition("INSERT INTO file_checkpoints (\r\n    data_source_id, source, path, length, last_write_utc, \"offset\", prefix_hash,\r\n    lines_read, lines_ignored, lines_malformed, last_error_code, updated_utc)\r\nVALUES (\r\n    @DataSourceId, @Source, @Path, @Length, @LastWriteUtc, @Offset, @PrefixHash,\r\n    @LinesRead, @LinesIgnored, @LinesMalformed, @LastErrorCode, @Now)\r\nON CONFLICT (data_source_id, source, path) DO UPDATE SET\r\n    length = excluded.length,\r\n    last_write_utc = excluded.last_write_utc,\r\n    \"offset\" = excluded.\"offset\",\r\n    prefix_hash = excluded.prefix_hash,\r\n    lines_read = excluded.lines_read,\r\n    lines_ignored = excluded.lines_ignored,\r\n    lines_malformed = excluded.lines_malformed,\r\n    last_error_code = excluded.last_error_code,\r\n    updated_utc = excluded.updated_utc", new
            {
                DataSourceId = checkpoint.DataSourceId,
                Source = checkpoint.Source,
                Path = checkpoint.Path,
                Length = checkpoint.Length,
                LastWriteUtc = checkpoint.LastWriteUtc.ToUnixTimeMilliseconds(),
                Offset = checkpoint.Offset,
                PrefixHash = checkpoint.PrefixHash,
                LinesRead = checkpoint.LinesRead,
                LinesIgnored = checkpoint.LinesIgnored,
                LinesMalformed = checkpoint.LinesMalformed,
                LastErrorCode = checkpoint.LastErrorCode,
                Now = this.clock.GetUtcNow().ToUnixTimeMilliseconds()
            }, null, null, null, CommandFlags.Buffered, cancellationToken));
        }
    }

    /// <summary>
    /// Returns all budgets in id order.
    /// </summary>
    public async Task<IReadOnlyList<Budget>> GetBudgetsAsync(CancellationToken cancellationToken = default)
    {
        await using System.Data.Common.DbConnection connection = await this.database.OpenAsync(cancellationToken);
        IEnumerable<BudgetRow> rows = await connection.QueryAsync<BudgetRow>(new CommandDefinition("SELECT id AS Id, scope AS Scope, project_path AS ProjectPath, period AS Period, limit_nanos AS LimitNanos,\r\n       created_utc AS CreatedUtc, updated_utc AS UpdatedUtc\r\nFROM budgets ORDER BY id", null, null, null, null, CommandFlags.Buffered, cancellationToken));
        return rows.Select((BudgetRow r) => r.ToModel()).ToList();
    }

    /// <summary>
    /// Creates a budget or changes the limit of the existing one for the same scope, project path
    /// and period, and returns the stored row.
    /// </summary>
    public async Task<Budget> UpsertBudgetAsync(string scope, string? projectPath, string period, long limitNanos, CancellationToken cancellationToken = default)
    {
        using (await this.database.EnterWriteAsync(cancellationToken))
        {
            await using System.Data.Common.DbConnection connection = await this.database.OpenAsync(cancellationToken);
            long now = this.clock.GetUtcNow().ToUnixTimeMilliseconds();
            // The conflict target uses COALESCE(project_path, '') because NULLs never match each
            // other in a unique key; this way two budgets with no project path and the same scope
            // and period count as one. On conflict only limit_nanos and updated_utc change, so id
            // and created_utc survive. RETURNING gives back the final row in both cases.
            BudgetRow row = await connection.QuerySingleAsync<BudgetRow>(new CommandDefinition("INSERT INTO budgets (scope, project_path, period, limit_nanos, created_utc, updated_utc)\r\nVALUES (@scope, @projectPath, @period, @limitNanos, @now, @now)\r\nON CONFLICT (scope, COALESCE(project_path, ''), period) DO UPDATE SET\r\n    limit_nanos = excluded.limit_nanos,\r\n    updated_utc = excluded.updated_utc\r\nRETURNING id AS Id, scope AS Scope, project_path AS ProjectPath, period AS Period,\r\n          limit_nanos AS LimitNanos, created_utc AS CreatedUtc, updated_utc AS UpdatedUtc", new
            {
                scope,
                projectPath,
                period,
                limitNanos,
                now
            }, null, null, null, CommandFlags.Buffered, cancellationToken));
            return row.ToModel();
        }
    }

    public async Task<bool> DeleteBudgetAsync(long id, CancellationToken cancellationToken = default)
    {
        using (await this.database.EnterWriteAsync(cancellationToken))
        {
            await using System.Data.Common.DbConnection connection = await this.database.OpenAsync(cancellationToken);
            // True only when a row with this id was deleted; an unknown id returns false.
            return await connection.ExecuteAsync(new CommandDefinition("DELETE FROM budgets WHERE id = @id", new { id }, null, null, null, CommandFlags.Buffered, cancellationToken)) > 0;
        }
    }

    /// <summary>
    /// Dapper target for file_checkpoints rows; the property names match the column aliases in the
    /// queries.
    /// </summary>
    private sealed class CheckpointRow
    {
        public long DataSourceId { get; set; }
        public string Source { get; set; } = "";
        public string Path { get; set; } = "";
        public long Length { get; set; }
        public long LastWriteUtc { get; set; }
        public long Offset { get; set; }
        public string PrefixHash { get; set; } = "";
        public long LinesRead { get; set; }
        public long LinesIgnored { get; set; }
        public long LinesMalformed { get; set; }
        public string? LastErrorCode { get; set; }

        /// <summary>
        /// Turns the stored Unix milliseconds back into a DateTimeOffset in UTC.
        /// </summary>
        public FileCheckpoint ToModel()
        {
            return new FileCheckpoint(this.DataSourceId, this.Source, this.Path, this.Length, DateTimeOffset.FromUnixTimeMilliseconds(this.LastWriteUtc), this.Offset, this.PrefixHash, this.LinesRead, this.LinesIgnored, this.LinesMalformed, this.LastErrorCode);
        }
    }

    /// <summary>
    /// Dapper target for usage_events rows. The integer IsSidechain column and the text
    /// ReportedCostUsd are converted to the model's types in ToModel.
    /// </summary>
    private sealed class EventRow
    {
        public long DataSourceId { get; set; }
        /// <summary>
        /// Filled only by GetEventsForReferenceRecalculationAsync and stays null for the other
        /// query.
        /// </summary>
        public string? StoredPricingVersion { get; set; }
        public string Source { get; set; } = "";
        public string EventKey { get; set; } = "";
        public long Revision { get; set; }
        public long TimestampUtc { get; set; }
        public string SessionId { get; set; } = "";
        public string? RequestId { get; set; }
        public string Model { get; set; } = "";
        public long InputTokens { get; set; }
        public long OutputTokens { get; set; }
        public long CacheReadTokens { get; set; }
        public long CacheWrite5mTokens { get; set; }
        public long CacheWrite1hTokens { get; set; }
        public long CacheWriteUnspecifiedTokens { get; set; }
        public long? ThinkingTokens { get; set; }
        public string? Speed { get; set; }
        public string? ServiceTier { get; set; }
        public string? InferenceGeo { get; set; }
        public int WebSearchRequests { get; set; }
        public string? Effort { get; set; }
        public string? ProjectPath { get; set; }
        public string? GitBranch { get; set; }
        public long IsSidechain { get; set; }
        public string? AgentId { get; set; }
        public string? AttributionAgent { get; set; }
        public string? ClientVersion { get; set; }
        /// <summary>
        /// Kept as text, written with the invariant culture, so a decimal such as 0.0125 is stored
        /// and read back exactly.
        /// </summary>
        public string? ReportedCostUsd { get; set; }
        public string Provider { get; set; } = "anthropic";

        /// <summary>
        /// Rebuilds the UsageEvent. A reported cost that cannot be parsed becomes null instead of
        /// throwing, and any non-zero IsSidechain value counts as true.
        /// </summary>
        public UsageEvent ToModel()
        {
            decimal? reportedCost = this.ReportedCostUsd != null && decimal.TryParse(this.ReportedCostUsd, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal parsed)
                ? parsed
                : null;
            TokenCounts tokens = new TokenCounts(this.InputTokens, this.OutputTokens, this.CacheReadTokens, this.CacheWrite5mTokens, this.CacheWrite1hTokens, this.CacheWriteUnspecifiedTokens, this.ThinkingTokens);
            return new UsageEvent(this.Source, this.EventKey, this.Revision, DateTimeOffset.FromUnixTimeMilliseconds(this.TimestampUtc), this.SessionId, this.RequestId, this.Model, tokens, this.Speed, this.ServiceTier, this.InferenceGeo, this.WebSearchRequests, this.Effort, this.ProjectPath, this.GitBranch, this.IsSidechain != 0, this.AgentId, this.AttributionAgent, this.ClientVersion, reportedCost, this.Provider);
        }
    }

    /// <summary>
    /// Dapper target for budgets rows, including those returned by the RETURNING clause in
    /// UpsertBudgetAsync.
    /// </summary>
    private sealed class BudgetRow
    {
        public long Id { get; set; }
        public string Scope { get; set; } = "";
        public string? ProjectPath { get; set; }
        public string Period { get; set; } = "";
        public long LimitNanos { get; set; }
        public long CreatedUtc { get; set; }
        public long UpdatedUtc { get; set; }

        /// <summary>
        /// Converts both stored Unix millisecond times back into DateTimeOffset values.
        /// </summary>
        public Budget ToModel()
        {
            return new Budget(this.Id, this.Scope, this.ProjectPath, this.Period, this.LimitNanos, DateTimeOffset.FromUnixTimeMilliseconds(this.CreatedUtc), DateTimeOffset.FromUnixTimeMilliseconds(this.UpdatedUtc));
        }
    }
}
