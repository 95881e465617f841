/*
 * Defines the record shapes sent and received over the HTTP API, along with a System.Text.Json
 * source-generated context that serializes them. The areas covered are health, usage summaries,
 * time series, breakdowns, sessions, budgets, pricing, collection control, data sources and
 * account labels. Responses nest one another: for example, a SummaryResponse holds ModelRate rows,
 * and each row may hold a LimitsResponse. Serializing a top-level type therefore walks its whole
 * tree through the context's generated metadata. The context uses web defaults, so property names
 * are written in camelCase and matched case-insensitively when request bodies are read.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TokensUsage.Contracts;

/// <summary>
/// ClaudeCode, OpenCode and Backup are nullable, so a health reply can carry null for a source or
/// backup block and still serialize. Downtime is never null; a zero DowntimeSeconds inside it means
/// there is no notice. LastSuccessfulScanAt is a plain string, so its format is whatever the
/// producer writes.
/// </summary>
public sealed record HealthResponse(
    bool DatabaseExists,
    bool Collecting,
    SourceCollectionStatus? ClaudeCode,
    SourceCollectionStatus? OpenCode,
    BackupStatus? Backup,
    string? LastSuccessfulScanAt,
    DowntimeNotice Downtime,
    IReadOnlyList<FileError> RecentErrors);

/// <summary>
/// The activity-log fields default to null, so a status can be built from Status, Path and
/// PathExists alone. Under the web defaults these nulls are still written out as null values rather
/// than dropped.
/// </summary>
public sealed record SourceCollectionStatus(
    string Status,
    string Path,
    bool PathExists,
    string? ActivityLogPath = null,
    bool? ActivityLogExists = null);

/// <summary>Backup 状态。Available=false 表示无可用备份（如新装机首次）。</summary>
public sealed record BackupStatus(
    bool Available,
    bool Stale,
    string? At,
    string? Path);

/// <summary>停机提示：上次关闭距今超过阈值时由 daemon 启动时计算，0 表示无提示。</summary>
public sealed record DowntimeNotice(int DowntimeSeconds);

/// <summary>
/// Line, Fingerprint and IgnoredAt are nullable. IgnoredErrorRequest below takes a Fingerprint
/// string as its only field.
/// </summary>
public sealed record FileError(
    string Path,
    string File,
    int? Line,
    string Message,
    string RelevantText,
    string? Fingerprint,
    string? IgnoredAt);

/// <summary>
/// Token totals are long so that counts summed over 30 days can pass the int range without
/// overflow.
/// </summary>
public sealed record SummaryResponse(
    long TodayTokens,
    long Week7dTokens,
    long Month30dTokens,
    string TopModel,
    long RequestCount,
    IReadOnlyList<ModelRate> ModelRates);

/// <summary>
/// TokensPerSecond is nullable while the per-minute and per-hour rates are not. Limits defaults to
/// null, so rows built without a limits snapshot serialize it as null.
/// </summary>
public sealed record ModelRate(
    string Model,
    long RequestCount,
    long TotalTokens,
    double TokensPerMinute,
    double TokensPerHour,
    double? TokensPerSecond,
    double P5RequestsPerMinute,
    double P95RequestsPerMinute,
    string RateSource,
    LimitsResponse? Limits = null);

/// <summary>
/// Details is typed object, so its JSON shape is set by whatever runtime value is stored there, not
/// by this contract. Stale is a string, not a flag.
/// </summary>
public sealed record LimitsResponse(
    bool Available,
    string Source,
    DateTimeOffset? CapturedAt,
    string? Stale,
    object? Details = null);

public sealed record TimeSeriesResponse(
    IReadOnlyList<TimeSeriesPoint> Points);

/// <summary>
/// TsBucket is the bucket label as a string. Each point pairs token counts with both a per-second
/// token rate and a per-minute request rate.
/// </summary>
public sealed record TimeSeriesPoint(
    string TsBucket,
    long TotalTokens,
    long InputTokens,
    long OutputTokens,
    double TokensPerSecond,
    double RequestsPerMinute);

/// <summary>
/// DiscountWindows reuses PricingPeakWindow, the same type PricingProvider lists.
/// EffectiveAccountId and MergeApplied are nullable, so replies that have no account context can
/// leave them null.
/// </summary>
public sealed record BreakdownResponse(
    IReadOnlyList<BreakdownRow> Rows,
    IReadOnlyList<PricingPeakWindow> DiscountWindows,
    string? EffectiveAccountId,
    bool? MergeApplied);

/// <summary>
/// CostUsd is decimal, unlike the double rates elsewhere, so money totals keep exact decimal digits
/// when summed.
/// </summary>
public sealed record BreakdownRow(
    string DimKey,
    string DimValue,
    long TotalTokens,
    long InputTokens,
    long OutputTokens,
    long CacheRead,
    long CacheWrite,
    long RequestCount,
    decimal CostUsd);

/// <summary>v0.3.2：当拆分维度为 peak 时，返回该账号的全部优惠时段 (供图表 markLine 使用)。</summary>
public sealed record PricingPeakWindow(
    string Label,
    int WindowStartMin,
    int WindowEndMin,
    IReadOnlyList<int> Weekdays,
    string Timezone,
    decimal? DiscountPercent = null);

public sealed record ProjectListResponse(
    IReadOnlyList<ProjectItem> Rows);

public sealed record ProjectItem(
    string ProjectPath,
    string ProjectLabel,
    long TotalTokens,
    long RequestCount,
    decimal CostUsd);

/// <summary>
/// The camelCase policy only lowercases the first letter, so Page_Size is written as "page_Size",
/// while the other fields become "rows", "total" and "page".
/// </summary>
public sealed record SessionListResponse(
    IReadOnlyList<SessionSummary> Rows,
    int Total,
    int Page,
    int Page_Size);

/// <summary>
/// StartedAt and LastActiveAt are DateTimeOffset, so they serialize as ISO 8601 text with an
/// offset. Status is a free string.
/// </summary>
public sealed record SessionSummary(
    string SessionId,
    string? Title,
    string? ProjectPath,
    DateTimeOffset StartedAt,
    DateTimeOffset LastActiveAt,
    string Model,
    long TotalTokens,
    decimal CostUsd,
    string Status);

// ── Session 右侧详情面板 (M7) ──────────────────────────────────────────────

/// <summary>单 session 详情面板数据：头部汇总 + 请求列表。</summary>
public sealed record SessionDetailResponse(
    SessionDetailHeader Header,
    IReadOnlyList<RequestItem> Requests);

/// <summary>面板顶部头部：基础字段 + 平均速率 + 平台 5h/7d 限额快照。</summary>
public sealed record SessionDetailHeader(
    string SessionId,
    string? Title,
    string? ProjectPath,
    string Source,
    DateTimeOffset StartedAt,
    DateTimeOffset LastActiveAt,
    long ActiveSeconds,
    double TotalTokensPerSecond,
    long TotalTokens,
    long InputTokens,
    long OutputTokens,
    long CacheReadTokens,
    long CacheWriteTokens,
    long RequestCount,
    decimal CostUsd,
    double? P5TokensPerSecond,
    double? P95TokensPerSecond,
    LimitsResponse? Limits,
    string RateSource);

public sealed record SessionDetailAttribution(
    long TokensDelta,
    int Tier1Delta,
    int Tier2SilverDelta,
    double RatioToWindow);

/// <summary>
/// Each ExpensiveRequest carries its SessionId, so a row can be traced back to its session.
/// </summary>
public sealed record ExpensiveRequestsResponse(
    IReadOnlyList<ExpensiveRequest> Requests);

public sealed record ExpensiveRequest(
    string RequestId,
    string SessionId,
    DateTimeOffset ReceivedAt,
    string Model,
    long InputTokens,
    long OutputTokens,
    long CacheReadTokens,
    long CacheWriteTokens,
    long TotalTokens,
    decimal CostUsd,
    double? TokensPerSecond,
    string RateSource);

public sealed record BudgetListResponse(
    IReadOnlyList<BudgetItem> Rows);

/// <summary>
/// The JsonPropertyName attribute overrides the naming policy. CharityProject is therefore written
/// as "charity_project", while WarnAt still becomes "warnAt".
/// </summary>
public sealed record BudgetItem(
    long Id,
    string ScopeType,
    string ScopeValue,
    int Year,
    int Month,
    decimal? MonthlyLimitTokens,
    decimal? MonthlyLimitUsd,
    int WarnAt,
    [property: System.Text.Json.Serialization.JsonPropertyName("charity_project")]
    bool CharityProject);

/// <summary>
/// CharityProject defaults to false, so a body without "charity_project" binds as false. It uses
/// the same JSON name as BudgetItem, so a fetched item's flag maps straight back when it is sent
/// again.
/// </summary>
public sealed record BudgetUpsertRequest(
    string ScopeType,
    string ScopeValue,
    int Year,
    int Month,
    decimal? MonthlyLimitTokens,
    decimal? MonthlyLimitUsd,
    int WarnAt,
    [property: System.Text.Json.Serialization.JsonPropertyName("charity_project")]
    bool CharityProject = false);

public sealed record PricingResponse(
    IReadOnlyList<PricingProvider> Providers);

public sealed record PricingProvider(
    string Provider,
    string DisplayName,
    IReadOnlyList<PricingPeakWindow> PeakWindows);

public sealed record CollectionStatusResponse(
    bool Collecting,
    SourceCollectionStatus? ClaudeCode,
    SourceCollectionStatus? OpenCode);

/// <summary>
/// Sources is a list, so one scan request can name several sources at once.
/// </summary>
public sealed record CollectionScanRequest(
    IReadOnlyList<string> Sources);

public sealed record IgnoredErrorRequest(
    string Fingerprint);

/// <summary>
/// No ApiKey field is present, so a key given in DataSourceCreateRequest or DataSourceUpdateRequest
/// is not echoed back in list rows.
/// </summary>
public sealed record DataSourceItem(
    long Id,
    string Name,
    string Kind,
    string? BaseUrl,
    string Status,
    DateTimeOffset CreatedAt,
    string? LastError,
    DataSourceLimits? Limits = null);

/// <summary>v0.4 数据源 5h/7d 限额配额。NULL = 该窗口不限。</summary>
public sealed record DataSourceLimits(
    decimal? LimitUsd5h,
    long? LimitRequests5h,
    decimal? LimitUsd7d,
    long? LimitRequests7d,
    DateTimeOffset? UpdatedAt = null);

/// <summary>
/// ActiveCount is carried on its own, separate from the length of Rows.
/// </summary>
public sealed record DataSourceListResponse(
    IReadOnlyList<DataSourceItem> Rows,
    int ActiveCount);

/// <summary>
/// AuthHeaderName and Limits are optional parameters, so a create body can omit them and they bind
/// as null.
/// </summary>
public sealed record DataSourceCreateRequest(
    string Name,
    string Kind,
    string? BaseUrl,
    string? ApiKey,
    string? AuthHeaderName = null,
    DataSourceLimits? Limits = null);

/// <summary>
/// Every field defaults to null, so a body that names only some fields still binds. Each field that
/// is left out arrives as null.
/// </summary>
public sealed record DataSourceUpdateRequest(
    string? Name = null,
    string? BaseUrl = null,
    string? ApiKey = null,
    string? Status = null);

// ── v0.3.5 账号标签 ─────────────────────────────────────────────────────────

public sealed record AccountItem(
    string AccountId,
    string? Label,
    string? SourceTool);

/// <summary>
/// The list here is named Items rather than Rows, so its JSON key is "items", unlike the other list
/// responses.
/// </summary>
public sealed record AccountListResponse(IReadOnlyList<AccountItem> Items);

/// <summary>
/// AccountId travels in the body next to the new Label and SourceTool, both of which may be null.
/// </summary>
public sealed record AccountUpdateRequest(
    string AccountId,
    string? Label,
    string? SourceTool);

/// <summary>v0.4.1 近期使用过的所有 source 工具名，供账号 source_tool 下拉用。</summary>
public sealed record ProviderListResponse(IReadOnlyList<ProviderItem> Items);

/// <summary>落库的 source 名 + 友好展示名 + 颜色。</summary>
public sealed record ProviderItem(string Source, string DisplayName, string Color);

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
