using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace TokensUsage.Contracts
{
    [JsonSourceGenerationOptions(JsonSerializerDefaults.Web, UseStringEnumConverter = true)]
    [JsonSerializable(typeof(global::TokensUsage.Contracts.HealthResponse))]
    [JsonSerializable(typeof(global::TokensUsage.Contracts.SummaryResponse))]
    [JsonSerializable(typeof(global::TokensUsage.Contracts.TimeSeriesResponse))]
    [JsonSerializable(typeof(global::TokensUsage.Contracts.BreakdownResponse))]
    [JsonSerializable(typeof(global::TokensUsage.Contracts.ProjectListResponse))]
    [JsonSerializable(typeof(global::TokensUsage.Contracts.SessionListResponse))]
    [JsonSerializable(typeof(global::TokensUsage.Contracts.SessionDetailResponse))]
    [JsonSerializable(typeof(global::TokensUsage.Contracts.ExpensiveRequestsResponse))]
    [JsonSerializable(typeof(global::TokensUsage.Contracts.BudgetListResponse))]
    [JsonSerializable(typeof(global::TokensUsage.Contracts.BudgetItem))]
    [JsonSerializable(typeof(global::TokensUsage.Contracts.BudgetUpsertRequest))]
    [JsonSerializable(typeof(global::TokensUsage.Contracts.PricingResponse))]
    [JsonSerializable(typeof(global::TokensUsage.Contracts.CollectionStatusResponse))]
    [JsonSerializable(typeof(global::TokensUsage.Contracts.CollectionScanRequest))]
    [JsonSerializable(typeof(global::TokensUsage.Contracts.IgnoredErrorRequest))]
    [JsonSerializable(typeof(global::TokensUsage.Contracts.SourceCollectionStatus))]
    [JsonSerializable(typeof(global::TokensUsage.Contracts.BackupStatus))]
    [JsonSerializable(typeof(global::TokensUsage.Contracts.DowntimeNotice))]
    [JsonSerializable(typeof(global::TokensUsage.Contracts.DataSourceItem))]
    [JsonSerializable(typeof(global::TokensUsage.Contracts.DataSourceListResponse))]
    [JsonSerializable(typeof(global::TokensUsage.Contracts.DataSourceCreateRequest))]
    [JsonSerializable(typeof(global::TokensUsage.Contracts.DataSourceUpdateRequest))]
    [JsonSerializable(typeof(global::TokensUsage.Contracts.LimitsResponse))]
    [JsonSerializable(typeof(global::TokensUsage.Contracts.AccountItem))]
    [JsonSerializable(typeof(global::TokensUsage.Contracts.AccountListResponse))]
    [JsonSerializable(typeof(global::TokensUsage.Contracts.AccountUpdateRequest))]
    [JsonSerializable(typeof(global::TokensUsage.Contracts.ProviderListResponse))]
    [GeneratedCode("System.Text.Json.SourceGeneration", "11.0.15.3018")]
    public sealed partial class ContractsJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        private static JsonPropertyInfo[] FileErrorPropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] properties = new JsonPropertyInfo[6];

            JsonPropertyInfoValues<string> info0 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::TokensUsage.Contracts.FileError),
                Converter = null,
                Getter = static obj => ((global::TokensUsage.Contracts.FileError)obj).Path,
                Setter = static (obj, value) => __set_FileError_Path((global::TokensUsage.Contracts.FileError)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Path",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::TokensUsage.Contracts.FileError).GetProperty("Path", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            JsonPropertyInfoValues<long?> info1 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::TokensUsage.Contracts.FileError),
                Converter = null,
                Getter = static obj => ((global::TokensUsage.Contracts.FileError)obj).Line,
                Setter = static (obj, value) => __set_FileError_Line((global::TokensUsage.Contracts.FileError)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Line",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::TokensUsage.Contracts.FileError).GetProperty("Line", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(long?), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);

            JsonPropertyInfoValues<string> info2 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::TokensUsage.Contracts.FileError),
                Converter = null,
                Getter = static obj => ((global::TokensUsage.Contracts.FileError)obj).Code,
                Setter = static (obj, value) => __set_FileError_Code((global::TokensUsage.Contracts.FileError)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Code",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::TokensUsage.Contracts.FileError).GetProperty("Code", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;

            JsonPropertyInfoValues<int> info3 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::TokensUsage.Contracts.FileError),
                Converter = null,
                Getter = static obj => ((global::TokensUsage.Contracts.FileError)obj).MalformedLines,
                Setter = static (obj, value) => __set_FileError_MalformedLines((global::TokensUsage.Contracts.FileError)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MalformedLines",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::TokensUsage.Contracts.FileError).GetProperty("MalformedLines", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);

            JsonPropertyInfoValues<global::System.DateTimeOffset> info4 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::TokensUsage.Contracts.FileError),
                Converter = null,
                Getter = static obj => ((global::TokensUsage.Contracts.FileError)obj).LastSeenAt,
                Setter = static (obj, value) => __set_FileError_LastSeenAt((global::TokensUsage.Contracts.FileError)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "LastSeenAt",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::TokensUsage.Contracts.FileError).GetProperty("LastSeenAt", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.DateTimeOffset), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[4] = JsonMetadataServices.CreatePropertyInfo(options, info4);

            JsonPropertyInfoValues<bool> info5 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::TokensUsage.Contracts.FileError),
                Converter = null,
                Getter = static obj => ((global::TokensUsage.Contracts.FileError)obj).Ignored,
                Setter = static (obj, value) => __set_FileError_Ignored((global::TokensUsage.Contracts.FileError)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Ignored",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::TokensUsage.Contracts.FileError).GetProperty("Ignored", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[5] = JsonMetadataServices.CreatePropertyInfo(options, info5);

            return properties;
        }

        private void FileErrorSerializeHandler(Utf8JsonWriter writer, global::TokensUsage.Contracts.FileError? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_path, value.Path);
            writer.WritePropertyName(PropName_line);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Line, NullableInt64);
            writer.WriteString(PropName_code, value.Code);
            writer.WriteNumber(PropName_malformedLines, value.MalformedLines);
            writer.WriteString(PropName_lastSeenAt, value.LastSeenAt);
            writer.WriteBoolean(PropName_ignored, value.Ignored);
            writer.WriteEndObject();
        }

        private static JsonParameterInfoValues[] FileErrorCtorParamInit() => new JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Path",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new()
            {
                Name = "Line",
                ParameterType = typeof(long?),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true
            },
            new()
            {
                Name = "Code",
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new()
            {
                Name = "MalformedLines",
                ParameterType = typeof(int),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new()
            {
                Name = "LastSeenAt",
                ParameterType = typeof(global::System.DateTimeOffset),
                Position = 4,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new()
            {
                Name = "Ignored",
                ParameterType = typeof(bool),
                Position = 5,
                HasDefaultValue = true,
                DefaultValue = false,
                IsNullable = false
            }
        };

        public JsonTypeInfo<global::TokensUsage.Contracts.FiveHourBlockEstimate> FiveHourBlockEstimate
        {
            get => _FiveHourBlockEstimate ??= (JsonTypeInfo<global::TokensUsage.Contracts.FiveHourBlockEstimate>)Options.GetTypeInfo(typeof(global::TokensUsage.Contracts.FiveHourBlockEstimate));
        }

        private JsonTypeInfo<global::TokensUsage.Contracts.FiveHourBlockEstimate> Create_FiveHourBlockEstimate(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::TokensUsage.Contracts.FiveHourBlockEstimate>(options, out JsonTypeInfo<global::TokensUsage.Contracts.FiveHourBlockEstimate> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::TokensUsage.Contracts.FiveHourBlockEstimate> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::TokensUsage.Contracts.FiveHourBlockEstimate((global::System.DateTimeOffset)args[0], (global::System.DateTimeOffset)args[1], (global::TokensUsage.Contracts.UsageTotals)args[2], (decimal)args[3], (long)args[4], (int)args[5]),
                    PropertyMetadataInitializer = _ => FiveHourBlockEstimatePropInit(options),
                    ConstructorParameterMetadataInitializer = FiveHourBlockEstimateCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::TokensUsage.Contracts.FiveHourBlockEstimate).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, new[] { typeof(global::System.DateTimeOffset), typeof(global::System.DateTimeOffset), typeof(global::TokensUsage.Contracts.UsageTotals), typeof(decimal), typeof(long), typeof(int) }, null),
                    SerializeHandler = FiveHourBlockEstimateSerializeHandler,
                    PolymorphismOptions = new JsonPolymorphismOptions(),
                    TypeClassifierFactory = null
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static JsonPropertyInfo[] FiveHourBlockEstimatePropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] properties = new JsonPropertyInfo[6];

            JsonPropertyInfoValues<global::System.DateTimeOffset> info0 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::TokensUsage.Contracts.FiveHourBlockEstimate),
                Converter = null,
                Getter = static obj => ((global::TokensUsage.Contracts.FiveHourBlockEstimate)obj).Start,
                Setter = static (obj, value) => __set_FiveHourBlockEstimate_Start((global::TokensUsage.Contracts.FiveHourBlockEstimate)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Start",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::TokensUsage.Contracts.FiveHourBlockEstimate).GetProperty("Start", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.DateTimeOffset), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);

            JsonPropertyInfoValues<global::System.DateTimeOffset> info1 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::TokensUsage.Contracts.FiveHourBlockEstimate),
                Converter = null,
                Getter = static obj => ((global::TokensUsage.Contracts.FiveHourBlockEstimate)obj).End,
                Setter = static (obj, value) => __set_FiveHourBlockEstimate_End((global::TokensUsage.Contracts.FiveHourBlockEstimate)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "End",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::TokensUsage.Contracts.FiveHourBlockEstimate).GetProperty("End", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.DateTimeOffset), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);

            JsonPropertyInfoValues<global::TokensUsage.Contracts.UsageTotals> info2 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::TokensUsage.Contracts.FiveHourBlockEstimate),
                Converter = null,
                Getter = static obj => ((global::TokensUsage.Contracts.FiveHourBlockEstimate)obj).Totals,
                Setter = static (obj, value) => __set_FiveHourBlockEstimate_Totals((global::TokensUsage.Contracts.FiveHourBlockEstimate)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Totals",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::TokensUsage.Contracts.FiveHourBlockEstimate).GetProperty("Totals", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::TokensUsage.Contracts.UsageTotals), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;

            JsonPropertyInfoValues<decimal> info3 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::TokensUsage.Contracts.FiveHourBlockEstimate),
                Converter = null,
                Getter = static obj => ((global::TokensUsage.Contracts.FiveHourBlockEstimate)obj).CostPerHourUsd,
                Setter = static (obj, value) => __set_FiveHourBlockEstimate_CostPerHourUsd((global::TokensUsage.Contracts.FiveHourBlockEstimate)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CostPerHourUsd",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::TokensUsage.Contracts.FiveHourBlockEstimate).GetProperty("CostPerHourUsd", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(decimal), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);

            JsonPropertyInfoValues<long> info4 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::TokensUsage.Contracts.FiveHourBlockEstimate),
                Converter = null,
                Getter = static obj => ((global::TokensUsage.Contracts.FiveHourBlockEstimate)obj).TokensPerHour,
                Setter = static (obj, value) => __set_FiveHourBlockEstimate_TokensPerHour((global::TokensUsage.Contracts.FiveHourBlockEstimate)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "TokensPerHour",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::TokensUsage.Contracts.FiveHourBlockEstimate).GetProperty("TokensPerHour", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(long), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[4] = JsonMetadataServices.CreatePropertyInfo(options, info4);

            JsonPropertyInfoValues<int> info5 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::TokensUsage.Contracts.FiveHourBlockEstimate),
                Converter = null,
                Getter = static obj => ((global::TokensUsage.Contracts.FiveHourBlockEstimate)obj).RemainingMinutes,
                Setter = static (obj, value) => __set_FiveHourBlockEstimate_RemainingMinutes((global::TokensUsage.Contracts.FiveHourBlockEstimate)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "RemainingMinutes",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::TokensUsage.Contracts.FiveHourBlockEstimate).GetProperty("RemainingMinutes", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[5] = JsonMetadataServices.CreatePropertyInfo(options, info5);

            return properties;
        }

        private void FiveHourBlockEstimateSerializeHandler(Utf8JsonWriter writer, global::TokensUsage.Contracts.FiveHourBlockEstimate? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_start, value.Start);
            writer.WriteString(PropName_end, value.End);
            writer.WritePropertyName(PropName_totals);
            this.UsageTotalsSerializeHandler(writer, value.Totals);
            writer.WriteNumber(PropName_costPerHourUsd, value.CostPerHourUsd);
            writer.WriteNumber(PropName_tokensPerHour, value.TokensPerHour);
            writer.WriteNumber(PropName_remainingMinutes, value.RemainingMinutes);
            writer.WriteEndObject();
        }

        private static JsonParameterInfoValues[] FiveHourBlockEstimateCtorParamInit() => new JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Start",
                ParameterType = typeof(global::System.DateTimeOffset),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new()
            {
                Name = "End",
                ParameterType = typeof(global::System.DateTimeOffset),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new()
            {
                Name = "Totals",
                ParameterType = typeof(global::TokensUsage.Contracts.UsageTotals),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new()
            {
                Name = "CostPerHourUsd",
                ParameterType = typeof(decimal),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new()
            {
                Name = "TokensPerHour",
                ParameterType = typeof(long),
                Position = 4,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new()
            {
                Name = "RemainingMinutes",
                ParameterType = typeof(int),
                Position = 5,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            }
        };

        public JsonTypeInfo<global::TokensUsage.Contracts.FlagSummary> FlagSummary
        {
            get => _FlagSummary ??= (JsonTypeInfo<global::TokensUsage.Contracts.FlagSummary>)Options.GetTypeInfo(typeof(global::TokensUsage.Contracts.FlagSummary));
        }
    }
}
