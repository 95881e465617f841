#nullable disable

namespace TokensUsage.Contracts
{
    public sealed partial class ContractsJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long?> Create_NullableInt64(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<long?>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long?> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.JsonConverter<long?> numberHandlingConverter0 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<long>(options);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<long?>(options, numberHandlingConverter0);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string> String
            => _String ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string>)Options.GetTypeInfo(typeof(string));
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string> Create_String(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<string>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<string>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.StringConverter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        protected override global::System.Text.Json.JsonSerializerOptions GeneratedSerializerOptions { get; } = s_defaultOptions;

        public ContractsJsonContext() : this(null)
        {
        }

        public ContractsJsonContext(global::System.Text.Json.JsonSerializerOptions options) : base(options)
        {
        }

        private static bool TryGetTypeInfoForRuntimeCustomConverter<TJsonMetadataType>(global::System.Text.Json.JsonSerializerOptions options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<TJsonMetadataType> jsonTypeInfo)
        {
            global::System.Text.Json.Serialization.JsonConverter? converter = GetRuntimeConverterForType(typeof(TJsonMetadataType), options);
            if (converter != null)
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<TJsonMetadataType>(options, converter);
                return true;
            }

            jsonTypeInfo = null;
            return false;
        }

        private static global::System.Text.Json.Serialization.JsonConverter? GetRuntimeConverterForType(global::System.Type type, global::System.Text.Json.JsonSerializerOptions options)
        {
            for (int i = 0; i < options.Converters.Count; i++)
            {
                global::System.Text.Json.Serialization.JsonConverter? converter = options.Converters[i];
                if (converter?.CanConvert(type) == true)
                {
                    return ExpandConverter(type, converter, options, validateCanConvert: false);
                }
            }

            return null;
        }

        private static global::System.Text.Json.Serialization.JsonConverter ExpandConverter(global::System.Type type, global::System.Text.Json.Serialization.JsonConverter converter, global::System.Text.Json.JsonSerializerOptions options, bool validateCanConvert = true)
        {
            if (validateCanConvert && !converter.CanConvert(type))
            {
                throw new global::System.InvalidOperationException($"The converter '{converter.GetType()}' is not compatible with the type '{type}'.");
            }

            if (converter is global::System.Text.Json.Serialization.JsonConverterFactory factory)
            {
                converter = factory.CreateConverter(type, options);
                if (converter is null || converter is global::System.Text.Json.Serialization.JsonConverterFactory)
                {
                    throw new global::System.InvalidOperationException($"The converter '{factory.GetType()}' cannot return null or a JsonConverterFactory instance.");
                }
            }

            return converter;
        }

        /// <inheritdoc/>
        public override global::System.Text.Json.Serialization.Metadata.JsonTypeInfo? GetTypeInfo(global::System.Type type)
        {
            Options.TryGetTypeInfo(type, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo? typeInfo);
            return typeInfo;
        }

        global::System.Text.Json.Serialization.Metadata.JsonTypeInfo? global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver.GetTypeInfo(global::System.Type type, global::System.Text.Json.JsonSerializerOptions options)
        {
            if (type == typeof(bool))
            {
                return Create_Boolean(options);
            }
            if (type == typeof(bool?))
            {
                return Create_NullableBoolean(options);
            }
            if (type == typeof(decimal))
            {
                return Create_Decimal(options);
            }
            if (type == typeof(decimal?))
            {
                return Create_NullableDecimal(options);
            }
            if (type == typeof(double))
            {
                return Create_Double(options);
            }
            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::TokensUsage.Contracts.AccountItem>))
            {
                return Create_IReadOnlyListAccountItem(options);
            }
            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::TokensUsage.Contracts.AccountLimits>))
            {
                return Create_IReadOnlyListAccountLimits(options);
            }
            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::TokensUsage.Contracts.BreakdownRow>))
            {
                return Create_IReadOnlyListBreakdownRow(options);
            }
            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::TokensUsage.Contracts.BudgetItem>))
            {
                return Create_IReadOnlyListBudgetItem(options);
            }
            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::TokensUsage.Contracts.CostComponent>))
            {
                return Create_IReadOnlyListCostComponent(options);
            }
            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::TokensUsage.Contracts.DailyPoint>))
            {
                return Create_IReadOnlyListDailyPoint(options);
            }
            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::TokensUsage.Contracts.DataSourceItem>))
            {
                return Create_IReadOnlyListDataSourceItem(options);
            }
            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::TokensUsage.Contracts.ExpensiveRequest>))
            {
                return Create_IReadOnlyListExpensiveRequest(options);
            }
            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::TokensUsage.Contracts.FileError>))
            {
                return Create_IReadOnlyListFileError(options);
            }
            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::TokensUsage.Contracts.ModelRate>))
            {
                return Create_IReadOnlyListModelRate(options);
            }
            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::TokensUsage.Contracts.PricingPeakWindow>))
            {
                return Create_IReadOnlyListPricingPeakWindow(options);
            }
            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::TokensUsage.Contracts.PricingProvider>))
            {
                return Create_IReadOnlyListPricingProvider(options);
            }
            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::TokensUsage.Contracts.ProjectItem>))
            {
                return Create_IReadOnlyListProjectItem(options);
            }
            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::TokensUsage.Contracts.ProviderItem>))
            {
                return Create_IReadOnlyListProviderItem(options);
            }
            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::TokensUsage.Contracts.RequestFlag>))
            {
                return Create_IReadOnlyListRequestFlag(options);
            }
            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::TokensUsage.Contracts.RequestItem>))
            {
                return Create_IReadOnlyListRequestItem(options);
            }
            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::TokensUsage.Contracts.SessionSummary>))
            {
                return Create_IReadOnlyListSessionSummary(options);
            }
            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::TokensUsage.Contracts.SourceCollectionStatus>))
            {
                return Create_IReadOnlyListSourceCollectionStatus(options);
            }
            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::TokensUsage.Contracts.UnpricedModel>))
            {
                return Create_IReadOnlyListUnpricedModel(options);
            }
            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<long>))
            {
                return Create_IReadOnlyListInt64(options);
            }
            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<string>))
            {
                return Create_IReadOnlyListString(options);
            }
            if (type == typeof(global::System.DateOnly))
            {
                return Create_DateOnly(options);
            }
            if (type == typeof(global::System.DateOnly?))
            {
                return Create_NullableDateOnly(options);
            }
            if (type == typeof(global::System.DateTimeOffset))
            {
                return Create_DateTimeOffset(options);
            }
            if (type == typeof(global::System.DateTimeOffset?))
            {
                return Create_NullableDateTimeOffset(options);
            }
            if (type == typeof(global::TokensUsage.Contracts.AccountItem))
            {
                return Create_AccountItem(options);
            }
            if (type == typeof(global::TokensUsage.Contracts.AccountLimits))
            {
                return Create_AccountLimits(options);
            }
            if (type == typeof(global::TokensUsage.Contracts.AccountListResponse))
            {
                return Create_AccountListResponse(options);
            }
            if (type == typeof(global::TokensUsage.Contracts.AccountPlan))
            {
                return Create_AccountPlan(options);
            }
            if (type == typeof(global::TokensUsage.Contracts.AccountPlan?))
            {
                return Create_NullableAccountPlan(options);
            }
            if (type == typeof(global::TokensUsage.Contracts.AccountUpdateRequest))
            {
                return Create_AccountUpdateRequest(options);
            }
            if (type == typeof(global::TokensUsage.Contracts.BackupStatus))
            {
                return Create_BackupStatus(options);
            }
            if (type == typeof(global::TokensUsage.Contracts.BreakdownDimension))
            {
                return Create_BreakdownDimension(options);
            }
            if (type == typeof(global::TokensUsage.Contracts.BreakdownResponse))
            {
                return Create_BreakdownResponse(options);
            }
            if (type == typeof(global::TokensUsage.Contracts.BreakdownRow))
            {
                return Create_BreakdownRow(options);
            }
            if (type == typeof(global::TokensUsage.Contracts.BudgetItem))
            {
                return Create_BudgetItem(options);
            }
            if (type == typeof(global::TokensUsage.Contracts.BudgetLevel))
            {
                return Create_BudgetLevel(options);
            }
            if (type == typeof(global::TokensUsage.Contracts.BudgetListResponse))
            {
                return Create_BudgetListResponse(options);
            }
            if (type == typeof(global::TokensUsage.Contracts.BudgetPeriod))
            {
                return Create_BudgetPeriod(options);
            }
            if (type == typeof(global::TokensUsage.Contracts.BudgetScope))
            {
                return Create_BudgetScope(options);
            }
            if (type == typeof(global::TokensUsage.Contracts.BudgetUpsertRequest))
            {
                return Create_BudgetUpsertRequest(options);
            }
            if (type == typeof(global::TokensUsage.Contracts.CollectionScanRequest))
            {
                return Create_CollectionScanRequest(options);
            }
            if (type == typeof(global::TokensUsage.Contracts.CollectionState))
            {
                return Create_CollectionState(options);
            }
            if (type == typeof(global::TokensUsage.Contracts.CollectionStatusResponse))
            {
                return Create_CollectionStatusResponse(options);
            }
            if (type == typeof(global::TokensUsage.Contracts.CostComponent))
            {
                return Create_CostComponent(options);
            }
            if (type == typeof(global::TokensUsage.Contracts.CostDetail))
            {
                return Create_CostDetail(options);
            }
            if (type == typeof(global::TokensUsage.Contracts.CostStatus))
            {
                return Create_CostStatus(options);
            }
            if (type == typeof(global::TokensUsage.Contracts.DailyPoint))
            {
                return Create_DailyPoint(options);
            }
            if (type == typeof(global::TokensUsage.Contracts.DataSourceCreateRequest))
            {
                return Create_DataSourceCreateRequest(options);
            }
            if (type == typeof(global::TokensUsage.Contracts.DataSourceItem))
            {
                return Create_DataSourceItem(options);
            }
            if (type == typeof(global::TokensUsage.Contracts.DataSourceListResponse))
            {
                return Create_DataSourceListResponse(options);
            }
            if (type == typeof(global::TokensUsage.Contracts.DataSourceOrigin))
            {
                return Create_DataSourceOrigin(options);
            }
            if (type == typeof(global::TokensUsage.Contracts.DataSourceTool))
            {
                return Create_DataSourceTool(options);
            }
            if (type == typeof(global::TokensUsage.Contracts.DataSourceUpdateRequest))
            {
                return Create_DataSourceUpdateRequest(options);
            }
            if (type == typeof(global::TokensUsage.Contracts.DowntimeNotice))
            {
                return Create_DowntimeNotice(options);
            }
            if (type == typeof(global::TokensUsage.Contracts.ExpensiveFilter))
            {
                return Create_ExpensiveFilter(options);
            }
            if (type == typeof(global::TokensUsage.Contracts.ExpensiveRequest))
            {
                return Create_ExpensiveRequest(options);
            }
            if (type == typeof(global::TokensUsage.Contracts.ExpensiveRequestsResponse))
            {
                return Create_ExpensiveRequestsResponse(options);
            }
            if (type == typeof(global::TokensUsage.Contracts.FileError))
            {
                return Create_FileError(options);
            }
            if (type == typeof(global::TokensUsage.Contracts.FiveHourBlockEstimate))
            {
                return Create_FiveHourBlockEstimate(options);
            }
            if (type == typeof(global::TokensUsage.Contracts.FlagSummary))
            {
                return Create_FlagSummary(options);
            }
            if (type == typeof(global::TokensUsage.Contracts.HealthResponse))
            {
                return Create_HealthResponse(options);
            }
            if (type == typeof(global::TokensUsage.Contracts.IgnoredErrorRequest))
            {
                return Create_IgnoredErrorRequest(options);
            }
            if (type == typeof(global::TokensUsage.Contracts.LimitsResponse))
            {
                return Create_LimitsResponse(options);
            }
            if (type == typeof(global::TokensUsage.Contracts.ModelRate))
            {
                return Create_ModelRate(options);
            }
            if (type == typeof(global::TokensUsage.Contracts.OfficialLimits))
            {
                return Create_OfficialLimits(options);
            }
            if (type == typeof(global::TokensUsage.Contracts.OfficialWindow))
            {
                return Create_OfficialWindow(options);
            }
            if (type == typeof(global::TokensUsage.Contracts.OtlpStatus))
            {
                return Create_OtlpStatus(options);
            }
            if (type == typeof(global::TokensUsage.Contracts.PricingPeak))
            {
                return Create_PricingPeak(options);
            }
            if (type == typeof(global::TokensUsage.Contracts.PricingPeakWindow))
            {
                return Create_PricingPeakWindow(options);
            }
            if (type == typeof(global::TokensUsage.Contracts.PricingProvider))
            {
                return Create_PricingProvider(options);
            }
            if (type == typeof(global::TokensUsage.Contracts.PricingReferenceInfo))
            {
                return Create_PricingReferenceInfo(options);
            }
            if (type == typeof(global::TokensUsage.Contracts.PricingResponse))
            {
                return Create_PricingResponse(options);
            }
            if (type == typeof(global::TokensUsage.Contracts.ProjectItem))
            {
                return Create_ProjectItem(options);
            }
            if (type == typeof(global::TokensUsage.Contracts.ProjectListResponse))
            {
                return Create_ProjectListResponse(options);
            }
            if (type == typeof(global::TokensUsage.Contracts.ProviderItem))
            {
                return Create_ProviderItem(options);
            }
            if (type == typeof(global::TokensUsage.Contracts.ProviderListResponse))
            {
                return Create_ProviderListResponse(options);
            }
            if (type == typeof(global::TokensUsage.Contracts.RequestFlag))
            {
                return Create_RequestFlag(options);
            }
            if (type == typeof(global::TokensUsage.Contracts.RequestItem))
            {
                return Create_RequestItem(options);
            }
            if (type == typeof(global::TokensUsage.Contracts.SessionDetailResponse))
            {
                return Create_SessionDetailResponse(options);
            }
            if (type == typeof(global::TokensUsage.Contracts.SessionListResponse))
            {
                return Create_SessionListResponse(options);
            }
            if (type == typeof(global::TokensUsage.Contracts.SessionSummary))
            {
                return Create_SessionSummary(options);
            }
            if (type == typeof(global::TokensUsage.Contracts.SourceCollectionStatus))
            {
                return Create_SourceCollectionStatus(options);
            }
            if (type == typeof(global::TokensUsage.Contracts.StatuslineStatus))
            {
                return Create_StatuslineStatus(options);
            }
            if (type == typeof(global::TokensUsage.Contracts.SummaryResponse))
            {
                return Create_SummaryResponse(options);
            }
            if (type == typeof(global::TokensUsage.Contracts.TimeSeriesResponse))
            {
                return Create_TimeSeriesResponse(options);
            }
            if (type == typeof(global::TokensUsage.Contracts.UnpricedModel))
            {
                return Create_UnpricedModel(options);
            }
            if (type == typeof(global::TokensUsage.Contracts.UsageTotals))
            {
                return Create_UsageTotals(options);
            }
            if (type == typeof(global::TokensUsage.Contracts.WeekEstimate))
            {
                return Create_WeekEstimate(options);
            }
            if (type == typeof(global::TokensUsage.Contracts.WeekMeter))
            {
                return Create_WeekMeter(options);
            }
            if (type == typeof(int))
            {
                return Create_Int32(options);
            }
            if (type == typeof(int?))
            {
                return Create_NullableInt32(options);
            }
            if (type == typeof(long))
            {
                return Create_Int64(options);
            }
            if (type == typeof(long?))
            {
                return Create_NullableInt64(options);
            }
            if (type == typeof(string))
            {
                return Create_String(options);
            }
            return null;
        }
    }
}
