/*
 * Defines the JSON request and response shapes of the token-usage API as immutable positional
 * records, plus a source-generated System.Text.Json context that holds serialization metadata for
 * them. The context uses web defaults, so property names are camelCase and reading matches names
 * case-insensitively, and enum-typed members are written and read as their names rather than
 * numbers. The generator also covers types nested inside the listed records, such as the row and
 * point types, because they are reachable from them, so only top-level shapes need an attribute.
 * Passing the context's type info to the serializer lets it work without runtime reflection.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TokensUsage.Contracts;

public record HealthResponse(string Version, DateTimeOffset? LastIngestedAt, int SchemaVersion);

public record SummaryResponse(SummaryTotals Totals, string Unit);

public record TimeSeriesResponse(IReadOnlyList<TimeSeriesPoint> Points, string Bucket);

public record BreakdownResponse(IReadOnlyList<BreakdownRow> Rows);

public record ProjectListResponse(IReadOnlyList<ProjectListItem> Projects);

/// <summary>
/// Total is carried separately from Sessions rather than computed from it, so it can differ from
/// the number of items in the list.
/// </summary>
public record SessionListResponse(IReadOnlyList<SessionListItem> Sessions, int Total);

/// <summary>
/// Session is nullable, so a response can carry null in place of a session.
/// </summary>
public record SessionDetailResponse(SessionDetail? Session);

public record ExpensiveRequestsResponse(IReadOnlyList<ExpensiveRequest> Requests);

public record BudgetListResponse(IReadOnlyList<BudgetItem> Budgets);

/// <summary>
/// Negative JsonPropertyOrder values sort before the default order of zero, so Id then Period lead
/// the JSON object and the other properties follow in declaration order.
/// </summary>
public record BudgetItem(
    [property: JsonPropertyOrder(-2)] long Id,
    [property: JsonPropertyOrder(-1)] string Period,
    long TokenLimit,
    string? Label,
    int ThresholdPct,
    DateTimeOffset? UpdatedAt);

/// <summary>
/// Unlike BudgetItem, ThresholdPct is nullable here, so a request that omits it deserializes with
/// null instead of failing.
/// </summary>
public record BudgetUpsertRequest(string Period, long TokenLimit, string? Label, int? ThresholdPct);

public record PricingResponse(IReadOnlyList<PricingItem> Prices);

public record CollectionStatusResponse(
    bool Configured,
    IReadOnlyList<SourceCollectionStatus> Sources,
    BackupStatus Backup,
    IReadOnlyList<DowntimeNotice> Downtime);

/// <summary>
/// A missing sinceSeconds property leaves SinceSeconds null, because the deserializer supplies
/// default values for absent constructor parameters.
/// </summary>
public record CollectionScanRequest(long? SinceSeconds);

public record IgnoredErrorRequest(string Fingerprint, bool? Ignored);

public record SourceCollectionStatus(
    string Source,
    int Attempts,
    int Successes,
    DateTimeOffset? LastSuccessAt,
    DateTimeOffset? LastAttemptAt,
    string? LastError,
    DateTimeOffset? LastErrorAt,
    IReadOnlyList<AgentErrorSummary> ActiveErrors);

public record BackupStatus(
    bool Enabled,
    string State,
    string Location,
    DateTimeOffset? LastSuccessAt,
    DateTimeOffset? LastAttemptAt,
    string? LastError,
    long SizeBytes,
    string CurrentBackupDate,
    string? LastBackupDate);

public record DowntimeNotice(
    int Id,
    DateTimeOffset From,
    DateTimeOffset? To,
    string Reason,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt);

public record DataSourceItem(
    [property: JsonPropertyOrder(-2)] long Id,
    [property: JsonPropertyOrder(-1)] string Name,
    Generation Generation,
    CostModel CostModel);

public record DataSourceListResponse(IReadOnlyList<DataSourceItem> DataSources);

/// <summary>
/// Every field is nullable, so even an empty JSON object binds to this record.
/// </summary>
public record DataSourceCreateRequest(string? Name, Generation? Generation, CostModel? CostModel);

public record DataSourceUpdateRequest(string? Name, CostModel? CostModel);

public record LimitsResponse(IReadOnlyList<AccountLimits> Accounts);

/// <summary>
/// Orders -3, -2 and -1 put Id, Label and Plan first, in that order. The two weekly reset fields
/// default to null, so code can build the record without them, and JSON that lacks them reads as
/// null.
/// </summary>
public record AccountItem(
    [property: JsonPropertyOrder(-3)] long Id,
    [property: JsonPropertyOrder(-2)] string Label,
    [property: JsonPropertyOrder(-1)] AccountPlan Plan,
    bool? HasFiveHourLimit,
    IReadOnlyList<long> DataSourceIds,
    int? WeeklyResetDay = null,
    int? WeeklyResetMinute = null);

public record AccountListResponse(IReadOnlyList<AccountItem> Accounts);

/// <summary>
/// DataSourceIds is nullable here, unlike in AccountItem, so an absent list reads as null and stays
/// distinct from an empty list.
/// </summary>
public record AccountUpdateRequest(
    string? Label,
    AccountPlan? Plan,
    bool? HasFiveHourLimit,
    IReadOnlyList<long>? DataSourceIds,
    int? WeeklyResetDay = null,
    int? WeeklyResetMinute = null);

public record ProviderListResponse(IReadOnlyList<string> Providers);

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
