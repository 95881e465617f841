/*
 * Defines small request and notice contracts and a source-generated JSON context that pre-builds
 * serializers for the API's request and response types. The context applies web defaults, so
 * properties use camelCase names and are read case-insensitively, and enums are written as their
 * member names rather than numbers. Any type serialized through the context must be listed in its
 * attributes.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TokensUsage.Contracts;

/// <summary>
/// Both properties are nullable, so a JSON body may omit either one; an omitted property
/// deserializes as null.
/// </summary>
public sealed record DataSourceUpdateRequest(string? Label, bool? Enabled);

public sealed record DowntimeNotice(DateTimeOffset StoppedAt, DateTimeOffset ResumedAt, bool HistoryMayBeLost);

/// <summary>
/// Through the context, these values travel as names such as "LargestInput" instead of 1.
/// </summary>
public enum ExpensiveFilter { Cost, LargestInput, LargestOutput, Oldest }

/// <summary>
/// Request and Detail serialize as nested objects.
/// </summary>
public sealed record ExpensiveRequest(int Rank, RequestItem Request, CostDetail Detail);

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
