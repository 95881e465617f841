/*
 * Supplies compile-time System.Text.Json metadata for the API's request and response contracts.
 * The source generator fills in the partial class, so these types can be serialized and
 * deserialized without runtime reflection. Each type named in an attribute gets its own entry, and
 * types it reaches through its properties are generated with it.
 */
namespace TokensUsage.Contracts;

// Web defaults write camelCase property names, match names case-insensitively when reading, and
// allow numbers quoted as strings. UseStringEnumConverter writes enums as their names rather than
// integers. A new top-level contract type needs its own attribute here; otherwise this context has
// no metadata for it.
[System.Text.Json.Serialization.JsonSourceGenerationOptions(
    System.Text.Json.JsonSerializerDefaults.Web,
    UseStringEnumConverter = true)]
[System.Text.Json.Serialization.JsonSerializable(typeof(HealthResponse))]
[System.Text.Json.Serialization.JsonSerializable(typeof(SummaryResponse))]
[System.Text.Json.Serialization.JsonSerializable(typeof(TimeSeriesResponse))]
[System.Text.Json.Serialization.JsonSerializable(typeof(BreakdownResponse))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ProjectListResponse))]
[System.Text.Json.Serialization.JsonSerializable(typeof(SessionListResponse))]
[System.Text.Json.Serialization.JsonSerializable(typeof(SessionDetailResponse))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ExpensiveRequestsResponse))]
[System.Text.Json.Serialization.JsonSerializable(typeof(BudgetListResponse))]
[System.Text.Json.Serialization.JsonSerializable(typeof(BudgetItem))]
[System.Text.Json.Serialization.JsonSerializable(typeof(BudgetUpsertRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(PricingResponse))]
[System.Text.Json.Serialization.JsonSerializable(typeof(CollectionStatusResponse))]
[System.Text.Json.Serialization.JsonSerializable(typeof(CollectionScanRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(IgnoredErrorRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(SourceCollectionStatus))]
[System.Text.Json.Serialization.JsonSerializable(typeof(BackupStatus))]
[System.Text.Json.Serialization.JsonSerializable(typeof(DowntimeNotice))]
[System.Text.Json.Serialization.JsonSerializable(typeof(DataSourceItem))]
[System.Text.Json.Serialization.JsonSerializable(typeof(DataSourceListResponse))]
[System.Text.Json.Serialization.JsonSerializable(typeof(DataSourceCreateRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(DataSourceUpdateRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(LimitsResponse))]
[System.Text.Json.Serialization.JsonSerializable(typeof(AccountItem))]
[System.Text.Json.Serialization.JsonSerializable(typeof(AccountListResponse))]
[System.Text.Json.Serialization.JsonSerializable(typeof(AccountUpdateRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ProviderListResponse))]
public sealed partial class ContractsJsonContext : System.Text.Json.Serialization.JsonSerializerContext
{
}
