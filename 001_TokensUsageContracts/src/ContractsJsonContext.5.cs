using System.Text.Json;
using System.Text.Json.Serialization;

namespace TokensUsage.Contracts;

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
