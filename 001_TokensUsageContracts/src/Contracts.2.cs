/*
 * Defines the HTTP route strings and the request and response record shapes exchanged by a
 * token-usage and cost API: summaries, time series, breakdowns, sessions, budgets, pricing,
 * collection status, data sources, limits and accounts. Each route in ApiPaths is built by
 * concatenating onto one version prefix. The records are immutable positional records with no
 * logic, so any derived field (such as a ratio or a status) must be filled in consistently by
 * whatever constructs it. ContractsJsonContext, at the end, uses source-generated System.Text.Json
 * with web defaults (camelCase names) and enums written as strings, so a new top-level type sent
 * through it needs its own JsonSerializable attribute there.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TokensUsage.Contracts;

public static class ApiPaths
{
    /// <summary>
    /// Every other path concatenates this prefix, and because all of them are const the results are
    /// compile-time constants, so changing V1 moves every route at once.
    /// </summary>
    public const string V1 = "/api/v1";
    public const string Health = V1 + "/health";
    public const string Summary = V1 + "/usage/summary";
    public const string TimeSeries = V1 + "/usage/time-series";
    public const string Breakdown = V1 + "/usage/breakdown";
    public const string Projects = V1 + "/projects";
    public const string Sessions = V1 + "/sessions";
    /// <summary>
    /// The braces are literal text in the string; {sessionId} only becomes a value when whatever
    /// maps these paths binds or substitutes it.
    /// </summary>
    public const string SessionDetail = V1 + "/sessions/{sessionId}";
    public const string ExpensiveRequests = V1 + "/expensive-requests";
    public const string Budgets = V1 + "/budgets";
    public const string Pricing = V1 + "/pricing";
    public const string PricingProviders = V1 + "/pricing/providers";
    public const string CollectionStatus = V1 + "/collection/status";
    public const string CollectionScan = V1 + "/collection/scan";
    public const string CollectionIgnoredErrors = V1 + "/collection/ignored-errors";
    public const string DataSources = V1 + "/data-sources";
    public const string DataSourceTest = V1 + "/data-sources/test";
    /// <summary>
    /// Shares the data-sources prefix with DataSourceTest, so a literal "test" segment and an {id}
    /// segment sit at the same depth.
    /// </summary>
    public const string DataSourceById = V1 + "/data-sources/{id}";
    public const string AdminLimits = V1 + "/admin/limits";
    public const string Accounts = V1 + "/accounts";
    public const string AccountById = V1 + "/accounts/{account}";
}

public sealed record HealthResponse(string Status, string DatabaseDir, string Storage, long Available);

/// <summary>
/// No field here is computed from another, so CostPerRequest, CostPerMillionTokens and the
/// ActiveHour and PeakMinute values must be derived by the producer, and FirstEvent and LastEvent
/// may be null.
/// </summary>
public sealed record SummaryResponse(
    decimal Cost,
    long Input,
    long Output,
    long Reasoning,
    long CacheRead,
    long CacheWrite,
    long TotalTokens,
    int Requests,
    decimal CostPerRequest,
    decimal CostPerMillionTokens,
    double RequestsPerMinute,
    decimal ActiveHourCost,
    decimal ActiveHourTokens,
    int ActiveHourRequests,
    double PeakMinuteRequestsPerMinute,
    DateTimeOffset? FirstEvent,
    DateTimeOffset? LastEvent);

/// <summary>
/// From and To are plain strings rather than DateTimeOffset, so their format is whatever the
/// producer writes and clients must parse it themselves.
/// </summary>
public sealed record TimeSeriesResponse(string From, string To, string Granularity, IReadOnlyList<UsageBucket> Series);

public sealed record BreakdownResponse(string From, string To, string By, IReadOnlyList<DimensionUsage> Items);

public sealed record ProjectListResponse(IReadOnlyList<ProjectUsage> Items, string From, string To);
/// <summary>
/// Cursor is nullable and written as JSON null when absent.
/// </summary>
public sealed record SessionListResponse(IReadOnlyList<SessionUsage> Items, string? Cursor);
public sealed record SessionDetailResponse(string From, string To, string Granularity, SessionUsage Summary, IReadOnlyList<UsageBucket> Series, IReadOnlyList<UsageEvent> Recent);
public sealed record ExpensiveRequestsResponse(IReadOnlyList<UsageEvent> Items, string Sort);
public sealed record BudgetListResponse(IReadOnlyList<BudgetItem> Items);
public sealed record BudgetItem(string Provider, string Unit, DateTimeOffset CutoffDate, decimal Limit, string Currency, decimal Used, string Status);
/// <summary>
/// Unlike BudgetItem, this request carries no Used or Status and Currency is optional, so those
/// values in the list response come from whatever stores and evaluates the budget.
/// </summary>
public sealed record BudgetUpsertRequest(string Provider, string Unit, DateTimeOffset CutoffDate, decimal Limit, string? Currency);

public sealed record PricingResponse(string FileDir, string DefaultFile, PricingReferenceInfo Reference, IReadOnlyList<PricingProvider> Active);

public sealed record PricingReferenceInfo(
    string Mode, string Provider, string SourceUrl, DateOnly CheckedOn, string Reason, string Detail, int EntryCount);

/// <summary>
/// A provider carries two rate lists, Models and Scheduled, plus an optional Peak that serializes
/// as null when missing.
/// </summary>
public sealed record PricingProvider(
    string Provider,
    string Version,
    DateOnly CheckedOn,
    string SourceUrl,
    IReadOnlyList<ModelRate> Models,
    IReadOnlyList<ModelRate> Scheduled,
    PricingPeak? Peak);

public sealed record CollectionStatusResponse(
    string Status,
    DateTimeOffset CheckedAt,
    DateTimeOffset? LastScanStartedAt,
    DateTimeOffset? LastScanCompletedAt,
    int SourcesScanned,
    int EventsCollected,
    IReadOnlyList<SourceCollectionStatus> Sources,
    BackupStatus Backup,
    DowntimeNotice? DowntimeNotice);

/// <summary>
/// If "force" is absent from the request body, System.Text.Json uses the constructor default, so
/// the scan request is non-forced.
/// </summary>
public sealed record CollectionScanRequest(bool Force = false);
public sealed record IgnoredErrorRequest(string Source, string ErrorType);

/// <summary>
/// The ingestion counters are long and the timestamp range ends are nullable, so a source with no
/// events can still be reported.
/// </summary>
public sealed record SourceCollectionStatus(
    string Path,
    string Status,
    string? ErrorType,
    DateTimeOffset? LastSuccessfulIngestion,
    long InputEventsLastScan,
    long DuplicateDropped,
    long Inserted,
    DateTimeOffset? EventTimestampRangeStart,
    DateTimeOffset? EventTimestampRangeEnd,
    double DurationSeconds,
    IReadOnlyList<string> Warnings);

/// <summary>
/// Elements are typed object, so this contract fixes no shape for them; what appears in the JSON
/// depends on the runtime values placed in the list.
/// </summary>
public sealed record BackupStatus(IReadOnlyList<object> Sources);

public sealed record DowntimeNotice(DateTimeOffset DetectedFrom, DateTimeOffset DetectedTo);

// A scan-tuning entry. Root is the configured session path; Available marks
// the static defaults, persisted entries of the same Root override them.
// Last*/ TotalSizeBytes come from database/usage.sqlite catalogue (present
// only for entries the live worker actually saw) and feed the per-source
// progress bars in the UI.
public sealed record DataSourceItem(
    string Id,
    string Root,
    bool Available,
    int MaxDepth,
    int MaxObjects,
    int ParallelCatalog,
    int EventBatchSize,
    long MaxFileSizeBytes,
    DateTimeOffset? LastScanStartedAt,
    DateTimeOffset? LastScanCompleteAt,
    bool? LastTruncated,
    DateTimeOffset? LastAttemptAt,
    string? LastErrorType,
    long? LastFileCount,
    long? LastEventCount,
    long? LastDurationMs,
    long? TotalSizeBytes,
    string? LastMissingRelative,
    long MissingFolderCount);

/// <summary>
/// Wraps the items so the JSON top level is an object with an items array rather than a bare array.
/// </summary>
public sealed record DataSourceListResponse(IReadOnlyList<DataSourceItem> Items);
/// <summary>
/// Create takes Root but no Id, so the Id seen in DataSourceItem is assigned by whatever persists
/// the entry.
/// </summary>
public sealed record DataSourceCreateRequest(string Root, int MaxDepth, int MaxObjects, int ParallelCatalog, int EventBatchSize, long MaxFileSizeBytes);
/// <summary>
/// Update omits Root, so the entry being changed must be identified by the {id} in DataSourceById
/// rather than by the body.
/// </summary>
public sealed record DataSourceUpdateRequest(int MaxDepth, int MaxObjects, int ParallelCatalog, int EventBatchSize, long MaxFileSizeBytes);

// Read-only: of the seven upper bounds dashboard reads care about, which ones
// the live worker still runs with the shipped value versus an env override.
// Drilldown/export caps are read by dashboard/operator SQL directly, never
// passed to Get*, so they stay operator-fixed.
public sealed record LimitsResponse(IReadOnlyList<LimitEntry> Limits);

/// <summary>
/// Label, Raw, Email, Display and DisplayLabel are separate strings, and LabelIsCustom is a plain
/// flag; the record does not tie them together, so the producer decides which one holds the chosen
/// name.
/// </summary>
public sealed record AccountItem(
    string Label,
    string Raw,
    string Email,
    string Display,
    string DisplayLabel,
    bool LabelIsCustom,
    long Events,
    DateTimeOffset? FirstEvent,
    DateTimeOffset? LastEvent);
public sealed record AccountListResponse(IReadOnlyList<AccountItem> Items);
/// <summary>
/// Display is nullable, so a request may send null or omit it; what that does to the stored value
/// is decided by the handler, not by this record.
/// </summary>
public sealed record AccountUpdateRequest(string? Display);

/// <summary>
/// Just provider names as strings, with no rates attached; full pricing detail travels in
/// PricingResponse.
/// </summary>
public sealed record ProviderListResponse(IReadOnlyList<string> Items);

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
