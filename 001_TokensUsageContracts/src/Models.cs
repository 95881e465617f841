/*
 * Defines the JSON contracts of a token-usage API as immutable records: response bodies for usage,
 * sessions, pricing, collection runs, data sources, limits and accounts, and the request bodies
 * that create or change them. Most properties carry explicit snake_case names through
 * JsonPropertyName. Properties without that attribute fall back to the camelCase policy of the Web
 * defaults, so some payloads mix camelCase outer keys with snake_case inner rows. All
 * serialization goes through the source-generated ContractsJsonContext at the end, which lists the
 * top-level types; nested rows and items are reached through their parents' properties. Nulls are
 * written as null, because the Web defaults do not skip them.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TokensUsage.Contracts;

/// <summary>
/// No JsonPropertyName attributes, so these fields go on the wire as ok, dataDir, sourcesDiscovered
/// and apiVersion.
/// </summary>
public sealed record HealthResponse(bool Ok, string DataDir, int SourcesDiscovered, string ApiVersion);

/// <summary>
/// Top-level keys are camelCase (sessions, projects, currencies), but each Sources entry reuses
/// BreakdownResponse.Row, so keys inside that array are snake_case such as cache_read. Each row
/// carries its own currency string next to its cost, and Currencies is listed separately at the top
/// level.
/// </summary>
public sealed record SummaryResponse(
    Totals Totals,
    Period? Period,
    int Sessions,
    int Projects,
    IReadOnlyList<BreakdownResponse.Row> Sources,
    IReadOnlyList<string> Currencies);

/// <summary>
/// From and To are nullable, and an unset bound is written as null rather than left out. GroupBy is
/// a free string, and these records do not limit its values.
/// </summary>
public sealed record TimeSeriesResponse(DateTimeOffset? From, DateTimeOffset? To, string GroupBy, IReadOnlyList<TimeSeriesRow> Rows);

/// <summary>
/// Has the same shape and JSON names as BreakdownResponse.Row and SessionDetailResponse.Row, but it
/// is a separate type. A field change here does not carry over to them, and values must be copied
/// to move between them. Token counts are long so large totals do not overflow an int, and cost is
/// decimal so money keeps exact digits.
/// </summary>
public sealed record TimeSeriesRow(
    [property: JsonPropertyName("key")] string Key,
    [property: JsonPropertyName("cost")] decimal Cost,
    [property: JsonPropertyName("currency")] string Currency,
    [property: JsonPropertyName("input")] long Input,
    [property: JsonPropertyName("output")] long Output,
    [property: JsonPropertyName("cache_read")] long CacheRead,
    [property: JsonPropertyName("cache_write")] long CacheWrite,
    [property: JsonPropertyName("reasoning")] long Reasoning);

/// <summary>
/// GroupBy and Rows come out as camelCase groupBy and rows, while the fields inside each Row are
/// snake_case.
/// </summary>
public sealed record BreakdownResponse(string GroupBy, IReadOnlyList<BreakdownResponse.Row> Rows)
{
    /// <summary>
    /// Also the element type of SummaryResponse.Sources, so renaming a JSON name here changes both
    /// payloads.
    /// </summary>
    public sealed record Row(
        [property: JsonPropertyName("key")] string Key,
        [property: JsonPropertyName("cost")] decimal Cost,
        [property: JsonPropertyName("currency")] string Currency,
        [property: JsonPropertyName("input")] long Input,
        [property: JsonPropertyName("output")] long Output,
        [property: JsonPropertyName("cache_read")] long CacheRead,
        [property: JsonPropertyName("cache_write")] long CacheWrite,
        [property: JsonPropertyName("reasoning")] long Reasoning);
}

/// <summary>
/// Wraps the list so the body is an object with a projects key instead of a bare array.
/// </summary>
public sealed record ProjectListResponse(IReadOnlyList<ProjectItem> Projects);
/// <summary>
/// Title is nullable; Key is the non-nullable field.
/// </summary>
public sealed record ProjectItem(
    [property: JsonPropertyName("key")] string Key,
    [property: JsonPropertyName("title")] string? Title,
    [property: JsonPropertyName("cost")] decimal Cost,
    [property: JsonPropertyName("currency")] string Currency,
    [property: JsonPropertyName("sessions")] int Sessions);

/// <summary>
/// Wraps the list under a sessions key.
/// </summary>
public sealed record SessionListResponse(IReadOnlyList<SessionItem> Sessions);
/// <summary>
/// Timestamps are DateTimeOffset, serialized as ISO 8601 strings with an offset, and either may be
/// null. Status is a plain string, not an enum.
/// </summary>
public sealed record SessionItem(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("source")] string Source,
    [property: JsonPropertyName("project")] string? Project,
    [property: JsonPropertyName("title")] string? Title,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("started_at")] DateTimeOffset? StartedAt,
    [property: JsonPropertyName("last_activity_at")] DateTimeOffset? LastActivityAt,
    [property: JsonPropertyName("cost")] decimal Cost,
    [property: JsonPropertyName("currency")] string Currency);

/// <summary>
/// Repeats the SessionItem fields and adds artist, the session Totals, two breakdowns that share
/// the nested Row shape, the loops and the per-message timeline. There is no top-level cost field
/// here; the figures sit in Totals.
/// </summary>
public sealed record SessionDetailResponse(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("source")] string Source,
    [property: JsonPropertyName("project")] string? Project,
    [property: JsonPropertyName("artist")] string? Artist,
    [property: JsonPropertyName("title")] string? Title,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("started_at")] DateTimeOffset? StartedAt,
    [property: JsonPropertyName("last_activity_at")] DateTimeOffset? LastActivityAt,
    [property: JsonPropertyName("totals")] Totals Totals,
    [property: JsonPropertyName("by_model")] IReadOnlyList<SessionDetailResponse.Row> ByModel,
    [property: JsonPropertyName("by_kind")] IReadOnlyList<SessionDetailResponse.Row> ByKind,
    [property: JsonPropertyName("loops")] IReadOnlyList<LoopItem> Loops,
    [property: JsonPropertyName("timeline")] IReadOnlyList<MessageItem> Timeline)
{
    /// <summary>
    /// The same row type serves both by_model and by_kind, so a change to it affects both lists.
    /// </summary>
    public sealed record Row(
        [property: JsonPropertyName("key")] string Key,
        [property: JsonPropertyName("cost")] decimal Cost,
        [property: JsonPropertyName("currency")] string Currency,
        [property: JsonPropertyName("input")] long Input,
        [property: JsonPropertyName("output")] long Output,
        [property: JsonPropertyName("cache_read")] long CacheRead,
        [property: JsonPropertyName("cache_write")] long CacheWrite,
        [property: JsonPropertyName("reasoning")] long Reasoning);
}

/// <summary>
/// Unlike on messages, StartedAt and EndedAt are non-nullable here, so a loop always serializes
/// both bounds. Tools is a list of plain strings.
/// </summary>
public sealed record LoopItem(
    [property: JsonPropertyName("index")] int Index,
    [property: JsonPropertyName("started_at")] DateTimeOffset StartedAt,
    [property: JsonPropertyName("ended_at")] DateTimeOffset EndedAt,
    [property: JsonPropertyName("cost")] decimal Cost,
    [property: JsonPropertyName("currency")] string Currency,
    [property: JsonPropertyName("input")] long Input,
    [property: JsonPropertyName("output")] long Output,
    [property: JsonPropertyName("cache_read")] long CacheRead,
    [property: JsonPropertyName("cache_write")] long CacheWrite,
    [property: JsonPropertyName("reasoning")] long Reasoning,
    [property: JsonPropertyName("tools")] IReadOnlyList<string> Tools,
    [property: JsonPropertyName("preview")] string? Preview);

/// <summary>
/// LoopIndex is an int?, so a message with no loop index serializes loop_index as null. Model and
/// CreatedAt may be null too.
/// </summary>
public sealed record MessageItem(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("role")] string Role,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("model")] string? Model,
    [property: JsonPropertyName("created_at")] DateTimeOffset? CreatedAt,
    [property: JsonPropertyName("cost")] decimal Cost,
    [property: JsonPropertyName("currency")] string Currency,
    [property: JsonPropertyName("input")] long Input,
    [property: JsonPropertyName("output")] long Output,
    [property: JsonPropertyName("cache_read")] long CacheRead,
    [property: JsonPropertyName("cache_write")] long CacheWrite,
    [property: JsonPropertyName("reasoning")] long Reasoning,
    [property: JsonPropertyName("tools")] IReadOnlyList<string> Tools,
    [property: JsonPropertyName("loop_index")] int? LoopIndex);

/// <summary>
/// Wraps the list under a requests key.
/// </summary>
public sealed record ExpensiveRequestsResponse(IReadOnlyList<ExpensiveRequestItem> Requests);
/// <summary>
/// Carries both session_id and message_id, so one entry points at a single message within a
/// session. IsPlan is a plain bool, and Preview may be null.
/// </summary>
public sealed record ExpensiveRequestItem(
    [property: JsonPropertyName("session_id")] string SessionId,
    [property: JsonPropertyName("message_id")] string MessageId,
    [property: JsonPropertyName("source")] string Source,
    [property: JsonPropertyName("project")] string? Project,
    [property: JsonPropertyName("model")] string? Model,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("is_plan")] bool IsPlan,
    [property: JsonPropertyName("created_at")] DateTimeOffset? CreatedAt,
    [property: JsonPropertyName("input")] long Input,
    [property: JsonPropertyName("output")] long Output,
    [property: JsonPropertyName("cache_read")] long CacheRead,
    [property: JsonPropertyName("cache_write")] long CacheWrite,
    [property: JsonPropertyName("reasoning")] long Reasoning,
    [property: JsonPropertyName("cost")] decimal Cost,
    [property: JsonPropertyName("currency")] string Currency,
    [property: JsonPropertyName("preview")] string? Preview);

/// <summary>
/// No attributes, so the keys are budgets, sourceCount and collectedModelCount, while each
/// BudgetItem inside uses snake_case.
/// </summary>
public sealed record BudgetListResponse(IReadOnlyList<BudgetItem> Budgets, int SourceCount, int CollectedModelCount);

/// <summary>
/// Cache writes have two separate rates, 5m and 1h, plus a CacheWritePriced flag. ValidFrom is a
/// DateOnly, written as a yyyy-MM-dd string or null.
/// </summary>
public sealed record BudgetItem(
    [property: JsonPropertyName("model")] string Model,
    [property: JsonPropertyName("variant")] string? Variant,
    [property: JsonPropertyName("input_per_mtok")] decimal InputPerMTok,
    [property: JsonPropertyName("output_per_mtok")] decimal OutputPerMTok,
    [property: JsonPropertyName("cache_read_per_mtok")] decimal CacheReadPerMTok,
    [property: JsonPropertyName("cache_write_5m_per_mtok")] decimal CacheWrite5mPerMTok,
    [property: JsonPropertyName("cache_write_1h_per_mtok")] decimal CacheWrite1hPerMTok,
    [property: JsonPropertyName("aliases")] IReadOnlyList<string>? Aliases,
    [property: JsonPropertyName("note")] string? Note,
    [property: JsonPropertyName("cache_write_priced")] bool CacheWritePriced,
    [property: JsonPropertyName("valid_from")] DateOnly? ValidFrom,
    [property: JsonPropertyName("needs_verification")] bool NeedsVerification);

/// <summary>
/// Has the same fields as BudgetItem, but the last three have defaults. When a body omits
/// cache_write_priced, valid_from or needs_verification, System.Text.Json binds the constructor
/// defaults true, null and false. The earlier parameters have no defaults, so a missing rate binds
/// as 0 and a missing model as null rather than failing.
/// </summary>
public sealed record BudgetUpsertRequest(
    [property: JsonPropertyName("model")] string Model,
    [property: JsonPropertyName("variant")] string? Variant,
    [property: JsonPropertyName("input_per_mtok")] decimal InputPerMTok,
    [property: JsonPropertyName("output_per_mtok")] decimal OutputPerMTok,
    [property: JsonPropertyName("cache_read_per_mtok")] decimal CacheReadPerMTok,
    [property: JsonPropertyName("cache_write_5m_per_mtok")] decimal CacheWrite5mPerMTok,
    [property: JsonPropertyName("cache_write_1h_per_mtok")] decimal CacheWrite1hPerMTok,
    [property: JsonPropertyName("aliases")] IReadOnlyList<string>? Aliases,
    [property: JsonPropertyName("note")] string? Note,
    [property: JsonPropertyName("cache_write_priced")] bool CacheWritePriced = true,
    [property: JsonPropertyName("valid_from")] DateOnly? ValidFrom = null,
    [property: JsonPropertyName("needs_verification")] bool NeedsVerification = false);

/// <summary>
/// The explicit names cover only this wrapper. ModelRate has none, so each models entry uses
/// camelCase keys, unlike the snake_case BudgetItem that holds the same rates. LastVerified is a
/// non-nullable DateOnly.
/// </summary>
public sealed record PricingResponse(
    [property: JsonPropertyName("source_version")] string SourceVersion,
    [property: JsonPropertyName("last_verified")] DateOnly LastVerified,
    [property: JsonPropertyName("models")] IReadOnlyList<ModelRate> Models);

/// <summary>
/// Variant is non-nullable here but nullable on BudgetItem. The optional parameters let code build
/// a rate from the first seven values alone, and deserialization falls back to the same defaults.
/// </summary>
public sealed record ModelRate(
    string Model,
    string Variant,
    decimal InputPerMTok,
    decimal OutputPerMTok,
    decimal CacheReadPerMTok,
    decimal CacheWrite5mPerMTok,
    decimal CacheWrite1hPerMTok,
    IReadOnlyList<string>? Aliases = null,
    string? Note = null,
    bool CacheWritePriced = true,
    DateOnly? ValidFrom = null,
    bool NeedsVerification = false);

/// <summary>
/// Reports one collection run. FinishedAt is nullable, and so are the default_source and last_error
/// groups, so any of them can be null in a given response. SourcesDetail and IgnoredErrors both
/// hold SourceCollectionStatus entries. Backup and Downtime default to null, so constructor calls
/// may leave them out, and they then serialize as null.
/// </summary>
public sealed record CollectionStatusResponse(
    [property: JsonPropertyName("collection_id")] string CollectionId,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("started_at")] DateTimeOffset StartedAt,
    [property: JsonPropertyName("finished_at")] DateTimeOffset? FinishedAt,
    [property: JsonPropertyName("force_rescan")] bool ForceRescan,
    [property: JsonPropertyName("sources")] int Sources,
    [property: JsonPropertyName("rows_upserted")] int RowsUpserted,
    [property: JsonPropertyName("rows_deleted")] int RowsDeleted,
    [property: JsonPropertyName("error_code")] string? ErrorCode,
    [property: JsonPropertyName("error_message")] string? ErrorMessage,
    [property: JsonPropertyName("default_source_db_path")] string? DefaultSourceDbPath,
    [property: JsonPropertyName("default_source_exists")] bool? DefaultSourceExists,
    [property: JsonPropertyName("default_source_readable")] bool? DefaultSourceReadable,
    [property: JsonPropertyName("last_error_source_id")] string? LastErrorSourceId,
    [property: JsonPropertyName("last_error_path")] string? LastErrorPath,
    [property: JsonPropertyName("last_error_message")] string? LastErrorMessage,
    [property: JsonPropertyName("last_error_occurred_at")] DateTimeOffset? LastErrorOccurredAt,
    [property: JsonPropertyName("sources_detail")] IReadOnlyList<SourceCollectionStatus>? SourcesDetail,
    [property: JsonPropertyName("ignored_errors")] IReadOnlyList<SourceCollectionStatus>? IgnoredErrors,
    [property: JsonPropertyName("backup")] BackupStatus? Backup = null,
    [property: JsonPropertyName("downtime")] DowntimeNotice? Downtime = null);

/// <summary>
/// Both parameters are optional, so an empty JSON object is a valid body: force_rescan becomes
/// false and include_codex_history_jsonl null. The nullable bool keeps an omitted flag distinct
/// from an explicit false.
/// </summary>
public sealed record CollectionScanRequest(
    [property: JsonPropertyName("force_rescan")] bool ForceRescan = false,
    [property: JsonPropertyName("include_codex_history_jsonl")] bool? IncludeCodexHistoryJsonl = null);

/// <summary>
/// Its fields match source_id, path, error_kind and message_preview on SourceCollectionStatus, but
/// error_kind is non-nullable here.
/// </summary>
public sealed record IgnoredErrorRequest(
    [property: JsonPropertyName("source_id")] string SourceId,
    [property: JsonPropertyName("path")] string? Path,
    [property: JsonPropertyName("error_kind")] string ErrorKind,
    [property: JsonPropertyName("message_preview")] string? MessagePreview);

/// <summary>
/// The error fields and OccurredAt are nullable, while DiscoveredFileCount is a non-nullable int.
/// </summary>
public sealed record SourceCollectionStatus(
    [property: JsonPropertyName("source_id")] string SourceId,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("discovered_file_count")] int DiscoveredFileCount,
    [property: JsonPropertyName("path")] string? Path,
    [property: JsonPropertyName("error_kind")] string? ErrorKind,
    [property: JsonPropertyName("message_preview")] string? MessagePreview,
    [property: JsonPropertyName("occurred_at")] DateTimeOffset? OccurredAt);

/// <summary>
/// Enabled is the only non-nullable field; the path, last status, time and the last error's code,
/// kind and message may all be null.
/// </summary>
public sealed record BackupStatus(
    [property: JsonPropertyName("enabled")] bool Enabled,
    [property: JsonPropertyName("path")] string? Path,
    [property: JsonPropertyName("last_status")] string? LastStatus,
    [property: JsonPropertyName("last_processed_at")] DateTimeOffset? LastProcessedAt,
    [property: JsonPropertyName("last_error_code")] string? LastErrorCode,
    [property: JsonPropertyName("last_error_kind")] string? LastErrorKind,
    [property: JsonPropertyName("last_error_message")] string? LastErrorMessage);

/// <summary>
/// Seconds is stored as its own int next to both timestamps, and the record does not check it
/// against EndedAt minus StartedAt.
/// </summary>
public sealed record DowntimeNotice(
    [property: JsonPropertyName("started_at")] DateTimeOffset StartedAt,
    [property: JsonPropertyName("ended_at")] DateTimeOffset EndedAt,
    [property: JsonPropertyName("seconds")] int Seconds);

/// <summary>
/// Id is a long here, while the other records use string ids. HasCredentials only reports whether
/// credentials exist; this item has no field for the credentials string that the create and update
/// requests take. Config maps strings to nullable strings.
/// </summary>
public sealed record DataSourceItem(
    [property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("config")] IReadOnlyDictionary<string, string?> Config,
    [property: JsonPropertyName("enabled")] bool Enabled,
    [property: JsonPropertyName("has_credentials")] bool HasCredentials);

/// <summary>
/// Wraps the list under a dataSources key.
/// </summary>
public sealed record DataSourceListResponse(IReadOnlyList<DataSourceItem> DataSources);

/// <summary>
/// Kind and Name have no defaults, and Config may be null. When left out of the JSON, Enabled binds
/// as true and Credentials as null.
/// </summary>
public sealed record DataSourceCreateRequest(
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("config")] IReadOnlyDictionary<string, string?>? Config,
    [property: JsonPropertyName("enabled")] bool Enabled = true,
    [property: JsonPropertyName("credentials")] string? Credentials = null);

/// <summary>
/// Every field is nullable and none has a default, so a body can send only the fields it changes,
/// and the rest bind as null. Because Enabled is a bool?, a flag that was not sent stays distinct
/// from false.
/// </summary>
public sealed record DataSourceUpdateRequest(
    [property: JsonPropertyName("kind")] string? Kind,
    [property: JsonPropertyName("name")] string? Name,
    [property: JsonPropertyName("config")] IReadOnlyDictionary<string, string?>? Config,
    [property: JsonPropertyName("enabled")] bool? Enabled,
    [property: JsonPropertyName("credentials")] string? Credentials);

/// <summary>
/// Claude and Codex are each nullable, and so is each window inside them, so partial limits
/// serialize with null at whichever level is absent.
/// </summary>
public sealed record LimitsResponse(
    [property: JsonPropertyName("claude")] LimitsResponse.OfficialLimits? Claude,
    [property: JsonPropertyName("codex")] LimitsResponse.OfficialLimits? Codex)
{
    /// <summary>
    /// Holds two windows, five_hour and weekly, that share the OfficialWindow shape.
    /// </summary>
    public sealed record OfficialLimits(
        [property: JsonPropertyName("five_hour")] OfficialLimits.OfficialWindow? FiveHour,
        [property: JsonPropertyName("weekly")] OfficialLimits.OfficialWindow? Weekly)
    {
        /// <summary>
        /// UsedPercentage is a decimal, ResetsAt may be null, and WindowMinutes is a long.
        /// </summary>
        public sealed record OfficialWindow(
            [property: JsonPropertyName("used_percentage")] decimal UsedPercentage,
            [property: JsonPropertyName("resets_at")] DateTimeOffset? ResetsAt,
            [property: JsonPropertyName("window_minutes")] long WindowMinutes);
    }
}

/// <summary>
/// Usage defaults to null, so an item can be built without usage figures, and its JSON then carries
/// usage as null. Matched is a plain bool, and DetectionState is a free string.
/// </summary>
public sealed record AccountItem(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("provider")] string Provider,
    [property: JsonPropertyName("display_identifier")] string DisplayIdentifier,
    [property: JsonPropertyName("alias")] string? Alias,
    [property: JsonPropertyName("detection_state")] string DetectionState,
    [property: JsonPropertyName("matched")] bool Matched,
    [property: JsonPropertyName("linked_source_ids")] IReadOnlyList<string> LinkedSourceIds,
    [property: JsonPropertyName("usage")] AccountItem.AccountUsage? Usage = null)
{
    /// <summary>
    /// TotalCost comes with one currency, and each by_source row repeats its own currency string.
    /// </summary>
    public sealed record AccountUsage(
        [property: JsonPropertyName("total_cost")] decimal TotalCost,
        [property: JsonPropertyName("currency")] string Currency,
        [property: JsonPropertyName("by_source")] IReadOnlyList<AccountItem.AccountUsage.AccountUsageRow> BySource)
    {
        /// <summary>
        /// Each row pairs a source id with a cost and its own currency.
        /// </summary>
        public sealed record AccountUsageRow(
            [property: JsonPropertyName("source_id")] string SourceId,
            [property: JsonPropertyName("cost")] decimal Cost,
            [property: JsonPropertyName("currency")] string Currency);
    }
}

/// <summary>
/// Names its key explicitly, unlike the other list wrappers; camelCase would also give accounts.
/// </summary>
public sealed record AccountListResponse(
    [property: JsonPropertyName("accounts")] IReadOnlyList<AccountItem> Accounts);

/// <summary>
/// Alias is the only field. A body that omits alias and one that sends null both bind as null, and
/// this record cannot tell them apart.
/// </summary>
public sealed record AccountUpdateRequest(
    [property: JsonPropertyName("alias")] string? Alias);

/// <summary>
/// Providers is a list of plain strings.
/// </summary>
public sealed record ProviderListResponse(
    [property: JsonPropertyName("providers")] IReadOnlyList<string> Providers);

[JsonSourceGenerationOptions(JsonSerializerDefaults.Web, UseStringEnumConverter = true)]
[JsonSerializable(typeof(HealthResponse))]
[JsonSerializable(typeof(SummaryResponse))]
[JsonSerializable(typeof(TimeSeriesResponse))]
[JsonSerializable(typeof(BreakdownResponse))]
[JsonSerializable(typeof(ProjectListResponse))]
[JsonSerializable(typeof(SessionListResponse))]
[JsonSerializable(typeof(SessionDetailResponse))]
[JsonSerializable(typeof(ExpensiveRequestsResponse))]
[JsonSerializable(typeof(BudgetListResponse))]
[JsonSerializable(typeof(BudgetItem))]
[JsonSerializable(typeof(BudgetUpsertRequest))]
[JsonSerializable(typeof(PricingResponse))]
[JsonSerializable(typeof(CollectionStatusResponse))]
[JsonSerializable(typeof(CollectionScanRequest))]
[JsonSerializable(typeof(IgnoredErrorRequest))]
[JsonSerializable(typeof(SourceCollectionStatus))]
[JsonSerializable(typeof(BackupStatus))]
[JsonSerializable(typeof(DowntimeNotice))]
[JsonSerializable(typeof(DataSourceItem))]
[JsonSerializable(typeof(DataSourceListResponse))]
[JsonSerializable(typeof(DataSourceCreateRequest))]
[JsonSerializable(typeof(DataSourceUpdateRequest))]
[JsonSerializable(typeof(LimitsResponse))]
[JsonSerializable(typeof(AccountItem))]
[JsonSerializable(typeof(AccountListResponse))]
[JsonSerializable(typeof(AccountUpdateRequest))]
[JsonSerializable(typeof(ProviderListResponse))]
public sealed partial class ContractsJsonContext : JsonSerializerContext;
