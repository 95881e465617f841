/*
 * Defines the shapes a token usage and cost API exchanges: enums for cost, budget, breakdown and
 * collection states, and immutable positional records for requests and responses. The records hold
 * no logic. They nest one another, so a response such as SummaryResponse is built from
 * UsageTotals, DailyPoint, BreakdownRow, RequestItem and BudgetItem values rather than flat
 * fields. ContractsJsonContext registers the top-level records for source-generated
 * System.Text.Json serialization with web defaults and string enums. Property names therefore
 * become camelCase JSON names, enum members are written as strings, and renaming either changes
 * the wire format.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TokensUsage.Contracts;

/// <summary>
/// The status travels apart from the amount: RequestItem pairs it with a nullable CostUsd and
/// CostDetail with a nullable TotalUsd, so the amount alone does not say how it was obtained.
/// </summary>
public enum CostStatus
{
    Actual,
    Estimated,
    Unpriced,
}

public enum BudgetScope
{
    Global,
    Project,
}

public enum BudgetPeriod
{
    Month,
}

/// <summary>
/// Members take underlying values 0 to 3 in declaration order, so reordering them changes those
/// integers even though JSON carries the names.
/// </summary>
public enum BudgetLevel
{
    Normal,
    Ok,
    Warning,
    Exceeded,
}

/// <summary>
/// The chosen dimension is echoed back in BreakdownResponse.Dimension together with its From and To
/// dates.
/// </summary>
public enum BreakdownDimension
{
    Model,
    Project,
    Session,
    Day,
    Provider,
    Hour,
    Weekday,
}

public enum CollectionState
{
    Pending,
    Running,
    Done,
    Failed,
}

public enum DataSourceTool
{
    ClaudeCode,
    Copilot,
}

public enum DataSourceOrigin
{
    Default,
    Manual,
}

public sealed record HealthResponse(string Status, string Version, string DeviceName, DateTimeOffset StartedAt);
public sealed record AccountItem(long Id, string Label, AccountPlan Plan, bool? HasFiveHourLimit,
    IReadOnlyList<long> DataSourceIds, int? WeeklyResetDay, int? WeeklyResetMinute);
public sealed record AccountListResponse(IReadOnlyList<AccountItem> Items);
/// <summary>
/// Every field except ClearWeeklyReset is nullable, and ClearWeeklyReset defaults to false. A
/// request body that leaves it out deserializes with false, and a null reset day or minute stays a
/// different input from an explicit clear.
/// </summary>
public sealed record AccountUpdateRequest(string? Label, AccountPlan? Plan,
    int? WeeklyResetDay, int? WeeklyResetMinute, bool ClearWeeklyReset = false);

public sealed record FiveHourBlockEstimate(DateTimeOffset Start, DateTimeOffset End, UsageTotals Totals,
    decimal CostPerHourUsd, long TokensPerHour, int RemainingMinutes);

public sealed record LimitsResponse(DateOnly Today, DateTimeOffset Now, IReadOnlyList<AccountLimits> Accounts);

/// <summary>
/// The daily rates are required, while the projections are nullable, so a meter can report a rate
/// without a projection.
/// </summary>
public sealed record WeekMeter(UsageTotals Totals, decimal DailyCostUsd, long DailyTokens,
    decimal? ProjectedCostUsd, long? ProjectedTokens);

/// <summary>
/// Holds two meters of the same shape, AllModels and FableOnly, over one week window. NextReset may
/// be null, and ResetInformed is reported as its own flag.
/// </summary>
public sealed record WeekEstimate(DateTimeOffset Start, DateTimeOffset? NextReset, bool ResetInformed, WeekMeter AllModels, WeekMeter FableOnly);

/// <summary>
/// Today anchors the relative periods named by the other totals. HasData and the nullable
/// MonthlyGlobalBudget are the only members that mark absence, and the totals and lists are
/// non-null by annotation.
/// </summary>
public sealed record SummaryResponse(
    DateOnly Today,
    UsageTotals TodayTotals,
    UsageTotals YesterdayTotals,
    UsageTotals Last7Days,
    UsageTotals Previous7Days,
    UsageTotals MonthToDate,
    IReadOnlyList<DailyPoint> Last30Days,
    IReadOnlyList<BreakdownRow> ModelsThisMonth,
    IReadOnlyList<BreakdownRow> TopProjectsThisMonth,
    IReadOnlyList<RequestItem> Attention,
    BudgetItem? MonthlyGlobalBudget,
    bool HasData);

public sealed record DailyPoint(DateOnly Date, UsageTotals Totals);
public sealed record BreakdownResponse(BreakdownDimension Dimension, DateOnly From, DateOnly To,
    UsageTotals Totals, IReadOnlyList<BreakdownRow> Rows);
/// <summary>
/// Children is a list of this same record, so rows form a tree of any depth. Key and Label are
/// separate strings that need not match.
/// </summary>
public sealed record BreakdownRow(string Key, string Label, UsageTotals Totals, decimal Share,
    IReadOnlyList<BreakdownRow> Children);
public sealed record TimeSeriesResponse(DateOnly From, DateOnly To, IReadOnlyList<DailyPoint> Points);

public sealed record ProjectItem(string Path, string? Name, DateTimeOffset LastSeenAt);
public sealed record ProjectListResponse(IReadOnlyList<ProjectItem> Items);

public sealed record ProviderItem(string Provider, long Requests);
public sealed record ProviderListResponse(IReadOnlyList<ProviderItem> Items);

/// <summary>
/// Subagent request counts, cost and unpriced requests sit beside the session Totals as their own
/// fields.
/// </summary>
public sealed record SessionSummary(string SessionId, string? ProjectPath, string? ProjectName, string? GitBranch,
    DateTimeOffset StartedAt, DateTimeOffset EndedAt, string? PredominantModel, UsageTotals Totals,
    int SubagentRequests, int SubagentCount, decimal SubagentCostUsd, int SubagentUnpricedRequests);
public sealed record SessionListResponse(DateOnly From, DateOnly To, int Total, IReadOnlyList<SessionSummary> Items);
public sealed record SessionDetailResponse(SessionSummary Session, IReadOnlyList<RequestItem> Requests);

/// <summary>
/// Token counts are split by kind, and cache writes come in three separate buckets: 5m, 1h and
/// unspecified. CostUsd is nullable and is read together with CostStatus and Flags.
/// </summary>
public sealed record RequestItem(
    string Source,
    string EventKey,
    DateTimeOffset Timestamp,
    string SessionId,
    string? ProjectPath,
    string? ProjectName,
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
    IReadOnlyList<RequestFlag> Flags);

/// <summary>
/// The type names its own converter, RequestFlagJsonConverter. Each member carries a
/// JsonStringEnumMemberName giving a kebab-case name, which System.Text.Json's string enum
/// converter writes in place of the member name.
/// </summary>
[JsonConverter(typeof(RequestFlagJsonConverter))]
public enum RequestFlag
{
    [JsonStringEnumMemberName("opus-fast-mode")]
    OpusFastMode,

    [JsonStringEnumMemberName("haiku-large-context")]
    HaikuLargeContext,

    [JsonStringEnumMemberName("cache-write-1h")]
    CacheWrite1h,

    [JsonStringEnumMemberName("unpriced")]
    Unpriced,

    [JsonStringEnumMemberName("cost-estimated")]
    CostEstimated,
}

/// <summary>
/// ExpensiveRequestsResponse uses this record three times, once per highlighted case, and
/// BaselineUsd is its only nullable figure.
/// </summary>
public sealed record FlagSummary(decimal CostUsd, int Requests, decimal? BaselineUsd);

public sealed record ExpensiveRequestsResponse(
    DateOnly From,
    DateOnly To,
    ExpensiveFilter Filter,
    FlagSummary CacheWrite1h,
    FlagSummary FastMode,
    FlagSummary HaikuOver100k,
    IReadOnlyList<ExpensiveRequest> Items);

public sealed record ExpensiveFilter(bool IncludeSidechains, bool IncludeEstimated);

/// <summary>
/// Rank is an explicit field rather than list position, and Detail is nullable, so an item may
/// carry no cost breakdown.
/// </summary>
public sealed record ExpensiveRequest(int Rank, RequestItem Request, CostDetail? Detail);

public sealed record CostDetail(
    IReadOnlyList<CostComponent> Components,
    decimal? TotalUsd,
    CostStatus Status,
    decimal Multiplier,
    string? RateKey,
    IReadOnlyList<string> Reasons,
    string PricingVersion);

public sealed record CostComponent(string Component, long Quantity, decimal UnitPriceUsd, decimal AmountUsd);

/// <summary>
/// Ratio and Level travel as fields beside LimitUsd and SpentUsd, so a client reads them instead of
/// recomputing. ExceededOn is null unless the producer sets a date.
/// </summary>
public sealed record BudgetItem(
    long Id,
    BudgetScope Scope,
    string? ProjectPath,
    string? ProjectName,
    BudgetPeriod Period,
    decimal LimitUsd,
    decimal SpentUsd,
    decimal Ratio,
    BudgetLevel Level,
    DateOnly PeriodStart,
    DateOnly PeriodEnd,
    DateOnly? ExceededOn);

public sealed record BudgetListResponse(IReadOnlyList<BudgetItem> Items);

public sealed record BudgetUpsertRequest(BudgetScope Scope, string? ProjectPath, BudgetPeriod Period,
    decimal LimitUsd);

public sealed record PricingResponse(
    string Version,
    DateOnly CheckedOn,
    string SourceUrl,
    DateOnly ValidFrom,
    IReadOnlyList<ModelRate> Models,
    decimal InferenceGeoUsMultiplier,
    decimal WebSearchPer1000Usd,
    IReadOnlyList<UnpricedModel> UnpricedModels,
    IReadOnlyList<PricingProvider> Providers,
    PricingReferenceInfo? Reference);

public sealed record PricingReferenceInfo(
    string Name,
    string Version,
    string Sha,
    DateOnly SnapshotDate,
    string SourceUrl,
    string License,
    int ModelCount);

/// <summary>
/// The rates line up with RequestItem's token fields: input, output, cache read, and cache writes
/// at 5m and 1h. RequestItem's unspecified cache-write bucket has no matching rate here.
/// </summary>
public sealed record ModelRate(
    string Model,
    string? Variant,
    decimal InputPerMTok,
    decimal OutputPerMTok,
    decimal CacheReadPerMTok,
    decimal CacheWrite5mPerMTok,
    decimal CacheWrite1hPerMTok,
    IReadOnlyList<string> Aliases,
    string? Note,
    bool CacheWritePriced,
    DateOnly? ValidFrom,
    bool NeedsVerification);

public sealed record UnpricedModel(string Model, int Requests, DateTimeOffset LastSeenAt, string Provider);

/// <summary>
/// Models and Scheduled are separate lists of the same ModelRate shape. Each provider carries its
/// own version, check date and peak schedule.
/// </summary>
public sealed record PricingProvider(
    string Provider,
    string Version,
    DateOnly CheckedOn,
    string SourceUrl,
    IReadOnlyList<ModelRate> Models,
    IReadOnlyList<ModelRate> Scheduled,
    PricingPeak Peak);

public sealed record PricingPeak(IReadOnlyList<string> Days, IReadOnlyList<PricingPeakWindow> WindowsUtc);

/// <summary>
/// From and To are plain strings rather than time types, so their format is whatever the producer
/// writes.
/// </summary>
public sealed record PricingPeakWindow(string From, string To);

/// <summary>
/// Combines the Sources list with the backup, OTLP and statusline sub-statuses, and LastDowntime is
/// the only nullable part among them.
/// </summary>
public sealed record CollectionStatusResponse(
    string ProbeVersion,
    string DeviceName,
    string Address,
    DateTimeOffset StartedAt,
    int Sessions,
    int Requests,
    IReadOnlyList<SourceCollectionStatus> Sources,
    BackupStatus Backup,
    DowntimeNotice? LastDowntime,
    OtlpStatus Otlp,
    StatuslineStatus Statusline);

public sealed record CollectionScanRequest(long? DataSourceId, string? Path);

public sealed record IgnoredErrorRequest(long DataSourceId, string Path, string Code, long? Line);

/// <summary>
/// FilesTotal, FilesProcessed and FilesWithErrors are separate counters. Ignored files and ignored
/// lines are counted apart from them, and Errors holds the FileError entries behind the error
/// count.
/// </summary>
public sealed record SourceCollectionStatus(
    long DataSourceId,
    string Label,
    DataSourceTool Tool,
    string RootPath,
    DataSourceOrigin Origin,
    bool Enabled,
    CollectionState State,
    DateTimeOffset? LastScanAt,
    long? LastScanDurationMs,
    int LastScanNewFiles,
    int LastScanNewRequests,
    DateTimeOffset? InitialImportCompletedAt,
    int FilesTotal,
    int FilesProcessed,
    int FilesWithErrors,
    IReadOnlyList<FileError> Errors,
    string? LastErrorCode,
    int? CleanupPeriodDays,
    int FilesIgnored,
    long LinesIgnored);

public sealed record BackupStatus(DateTimeOffset? LastBackupAt, string? LastBackupFile, int Kept, string? LastErrorCode);

public sealed record DowntimeNotice(DateTimeOffset StoppedAt, DateTimeOffset ResumedAt, bool HistoryMayBeLost);

/// <summary>
/// OfficialCostUsd and CalculatedCostUsd sit side by side with ReceivedRequests and
/// MatchedRequests, so a client can compare the two cost figures over the matched requests.
/// </summary>
public sealed record OtlpStatus(
    bool Enabled,
    string Endpoint,
    DateTimeOffset? LastReceivedAt,
    int ReceivedRequests,
    int MatchedRequests,
    decimal OfficialCostUsd,
    decimal CalculatedCostUsd);

public sealed record StatuslineStatus(
    string Command,
    string ConfigPath,
    bool ScriptInstalled,
    DateTimeOffset? LastReceivedAt);
