using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Converters;
using System.Text.Json.Serialization.Metadata;

namespace TokensUsage.Contracts
{
    public sealed partial class ContractsJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        private void ExpensiveRequestSerializeHandler(Utf8JsonWriter writer, global::TokensUsage.Contracts.ExpensiveRequest? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteNumber(PropName_rank, value.Rank);
            writer.WritePropertyName(PropName_request);
            this.RequestItemSerializeHandler(writer, value.Request);
            writer.WritePropertyName(PropName_detail);
            this.CostDetailSerializeHandler(writer, value.Detail);
            writer.WriteEndObject();
        }

        private static JsonParameterInfoValues[] ExpensiveRequestCtorParamInit() => new JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Rank",
                ParameterType = typeof(int),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Request",
                ParameterType = typeof(global::TokensUsage.Contracts.RequestItem),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Detail",
                ParameterType = typeof(global::TokensUsage.Contracts.CostDetail),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
        };

        /// <summary>
        /// The JsonTypeInfo for <see cref="global::TokensUsage.Contracts.ExpensiveRequestsResponse"/>.
        /// </summary>
        public JsonTypeInfo<global::TokensUsage.Contracts.ExpensiveRequestsResponse> ExpensiveRequestsResponse
        {
            get => _ExpensiveRequestsResponse ??= (JsonTypeInfo<global::TokensUsage.Contracts.ExpensiveRequestsResponse>)Options.GetTypeInfo(typeof(global::TokensUsage.Contracts.ExpensiveRequestsResponse));
        }

        private JsonTypeInfo<global::TokensUsage.Contracts.ExpensiveRequestsResponse> Create_ExpensiveRequestsResponse(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::TokensUsage.Contracts.ExpensiveRequestsResponse>(options, out JsonTypeInfo<global::TokensUsage.Contracts.ExpensiveRequestsResponse> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::TokensUsage.Contracts.ExpensiveRequestsResponse>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::TokensUsage.Contracts.ExpensiveRequestsResponse(((global::System.DateOnly)args[0]), ((global::System.DateOnly)args[1]), ((global::TokensUsage.Contracts.ExpensiveFilter)args[2]), ((global::TokensUsage.Contracts.FlagSummary)args[3]), ((global::TokensUsage.Contracts.FlagSummary)args[4]), ((global::TokensUsage.Contracts.FlagSummary)args[5]), ((global::System.Collections.Generic.IReadOnlyList<global::TokensUsage.Contracts.ExpensiveRequest>)args[6])),
                    PropertyMetadataInitializer = _ => ContractsJsonContext.ExpensiveRequestsResponsePropInit(options),
                    ConstructorParameterMetadataInitializer = ExpensiveRequestsResponseCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::TokensUsage.Contracts.ExpensiveRequestsResponse).GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, [typeof(global::System.DateOnly), typeof(global::System.DateOnly), typeof(global::TokensUsage.Contracts.ExpensiveFilter), typeof(global::TokensUsage.Contracts.FlagSummary), typeof(global::TokensUsage.Contracts.FlagSummary), typeof(global::TokensUsage.Contracts.FlagSummary), typeof(global::System.Collections.Generic.IReadOnlyList<global::TokensUsage.Contracts.ExpensiveRequest>)], null),
                    SerializeHandler = this.ExpensiveRequestsResponseSerializeHandler,
                    PolymorphismOptions = new JsonPolymorphismOptions(),
                    TypeClassifierFactory = null,
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static JsonPropertyInfo[] ExpensiveRequestsResponsePropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[7];

            var info0 = new JsonPropertyInfoValues<global::System.DateOnly>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::TokensUsage.Contracts.ExpensiveRequestsResponse),
                Converter = null,
                Getter = static obj => ((global::TokensUsage.Contracts.ExpensiveRequestsResponse)obj).From,
                Setter = static (obj, value) => __set_ExpensiveRequestsResponse_From(((global::TokensUsage.Contracts.ExpensiveRequestsResponse)obj), value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "From",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::TokensUsage.Contracts.ExpensiveRequestsResponse).GetProperty("From", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(global::System.DateOnly), global::System.Array.Empty<Type>(), null),
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);

            var info1 = new JsonPropertyInfoValues<global::System.DateOnly>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::TokensUsage.Contracts.ExpensiveRequestsResponse),
                Converter = null,
                Getter = static obj => ((global::TokensUsage.Contracts.ExpensiveRequestsResponse)obj).To,
                Setter = static (obj, value) => __set_ExpensiveRequestsResponse_To(((global::TokensUsage.Contracts.ExpensiveRequestsResponse)obj), value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "To",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::TokensUsage.Contracts.ExpensiveRequestsResponse).GetProperty("To", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(global::System.DateOnly), global::System.Array.Empty<Type>(), null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);

            var info2 = new JsonPropertyInfoValues<global::TokensUsage.Contracts.ExpensiveFilter>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::TokensUsage.Contracts.ExpensiveRequestsResponse),
                Converter = null,
                Getter = static obj => ((global::TokensUsage.Contracts.ExpensiveRequestsResponse)obj).Filter,
                Setter = static (obj, value) => __set_ExpensiveRequestsResponse_Filter(((global::TokensUsage.Contracts.ExpensiveRequestsResponse)obj), value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Filter",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::TokensUsage.Contracts.ExpensiveRequestsResponse).GetProperty("Filter", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(global::TokensUsage.Contracts.ExpensiveFilter), global::System.Array.Empty<Type>(), null),
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);

            var info3 = new JsonPropertyInfoValues<global::TokensUsage.Contracts.FlagSummary>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::TokensUsage.Contracts.ExpensiveRequestsResponse),
                Converter = null,
                Getter = static obj => ((global::TokensUsage.Contracts.ExpensiveRequestsResponse)obj).CacheWrite1h,
                Setter = static (obj, value) => __set_ExpensiveRequestsResponse_CacheWrite1h(((global::TokensUsage.Contracts.ExpensiveRequestsResponse)obj), value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CacheWrite1h",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::TokensUsage.Contracts.ExpensiveRequestsResponse).GetProperty("CacheWrite1h", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(global::TokensUsage.Contracts.FlagSummary), global::System.Array.Empty<Type>(), null),
            };
            var property3 = JsonMetadataServices.CreatePropertyInfo(options, info3);
            property3.IsGetNullable = false;
            property3.IsSetNullable = false;

            properties[3] = property3;

            var info4 = new JsonPropertyInfoValues<global::TokensUsage.Contracts.FlagSummary>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::TokensUsage.Contracts.ExpensiveRequestsResponse),
                Converter = null,
                Getter = static obj => ((global::TokensUsage.Contracts.ExpensiveRequestsResponse)obj).FastMode,
                Setter = static (obj, value) => __set_ExpensiveRequestsResponse_FastMode(((global::TokensUsage.Contracts.ExpensiveRequestsResponse)obj), value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "FastMode",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::TokensUsage.Contracts.ExpensiveRequestsResponse).GetProperty("FastMode", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(global::TokensUsage.Contracts.FlagSummary), global::System.Array.Empty<Type>(), null),
            };
            var property4 = JsonMetadataServices.CreatePropertyInfo(options, info4);
            property4.IsGetNullable = false;
            property4.IsSetNullable = false;

            properties[4] = property4;

            var info5 = new JsonPropertyInfoValues<global::TokensUsage.Contracts.FlagSummary>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::TokensUsage.Contracts.ExpensiveRequestsResponse),
                Converter = null,
                Getter = static obj => ((global::TokensUsage.Contracts.ExpensiveRequestsResponse)obj).HaikuOver100k,
                Setter = static (obj, value) => __set_ExpensiveRequestsResponse_HaikuOver100k(((global::TokensUsage.Contracts.ExpensiveRequestsResponse)obj), value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "HaikuOver100k",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::TokensUsage.Contracts.ExpensiveRequestsResponse).GetProperty("HaikuOver100k", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(global::TokensUsage.Contracts.FlagSummary), global::System.Array.Empty<Type>(), null),
            };
            var property5 = JsonMetadataServices.CreatePropertyInfo(options, info5);
            property5.IsGetNullable = false;
            property5.IsSetNullable = false;

            properties[5] = property5;

            var info6 = new JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::TokensUsage.Contracts.ExpensiveRequest>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::TokensUsage.Contracts.ExpensiveRequestsResponse),
                Converter = null,
                Getter = static obj => ((global::TokensUsage.Contracts.ExpensiveRequestsResponse)obj).Items,
                Setter = static (obj, value) => __set_ExpensiveRequestsResponse_Items(((global::TokensUsage.Contracts.ExpensiveRequestsResponse)obj), value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Items",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::TokensUsage.Contracts.ExpensiveRequestsResponse).GetProperty("Items", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(global::System.Collections.Generic.IReadOnlyList<global::TokensUsage.Contracts.ExpensiveRequest>), global::System.Array.Empty<Type>(), null),
            };
            var property6 = JsonMetadataServices.CreatePropertyInfo(options, info6);
            property6.IsGetNullable = false;
            property6.IsSetNullable = false;

            properties[6] = property6;

            return properties;
        }

        private void ExpensiveRequestsResponseSerializeHandler(Utf8JsonWriter writer, global::TokensUsage.Contracts.ExpensiveRequestsResponse? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WritePropertyName(PropName_from);
            JsonSerializer.Serialize(writer, value.From, this.DateOnly);
            writer.WritePropertyName(PropName_to);
            JsonSerializer.Serialize(writer, value.To, this.DateOnly);
            writer.WritePropertyName(PropName_filter);
            JsonSerializer.Serialize(writer, value.Filter, this.ExpensiveFilter);
            writer.WritePropertyName(PropName_cacheWrite1h);
            this.FlagSummarySerializeHandler(writer, value.CacheWrite1h);
            writer.WritePropertyName(PropName_fastMode);
            this.FlagSummarySerializeHandler(writer, value.FastMode);
            writer.WritePropertyName(PropName_haikuOver100k);
            this.FlagSummarySerializeHandler(writer, value.HaikuOver100k);
            writer.WritePropertyName(PropName_items);
            this.IReadOnlyListExpensiveRequestSerializeHandler(writer, value.Items);
            writer.WriteEndObject();
        }

        private static JsonParameterInfoValues[] ExpensiveRequestsResponseCtorParamInit() => new JsonParameterInfoValues[]
        {
            new()
            {
                Name = "From",
                ParameterType = typeof(global::System.DateOnly),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "To",
                ParameterType = typeof(global::System.DateOnly),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Filter",
                ParameterType = typeof(global::TokensUsage.Contracts.ExpensiveFilter),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "CacheWrite1h",
                ParameterType = typeof(global::TokensUsage.Contracts.FlagSummary),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "FastMode",
                ParameterType = typeof(global::TokensUsage.Contracts.FlagSummary),
                Position = 4,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "HaikuOver100k",
                ParameterType = typeof(global::TokensUsage.Contracts.FlagSummary),
                Position = 5,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Items",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<global::TokensUsage.Contracts.ExpensiveRequest>),
                Position = 6,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
        };

        /// <summary>
        /// The JsonTypeInfo for <see cref="global::TokensUsage.Contracts.FileError"/>.
        /// </summary>
        public JsonTypeInfo<global::TokensUsage.Contracts.FileError> FileError
        {
            get => _FileError ??= (JsonTypeInfo<global::TokensUsage.Contracts.FileError>)Options.GetTypeInfo(typeof(global::TokensUsage.Contracts.FileError));
        }

        private JsonTypeInfo<global::TokensUsage.Contracts.FileError> Create_FileError(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::TokensUsage.Contracts.FileError>(options, out JsonTypeInfo<global::TokensUsage.Contracts.FileError> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::TokensUsage.Contracts.FileError>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::TokensUsage.Contracts.FileError(((string)args[0]), ((long?)args[1]), ((string)args[2]), ((int)args[3]), ((global::System.DateTimeOffset)args[4]), ((bool)args[5])),
                    PropertyMetadataInitializer = _ => ContractsJsonContext.FileErrorPropInit(options),
                    ConstructorParameterMetadataInitializer = FileErrorCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::TokensUsage.Contracts.FileError).GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, [typeof(string), typeof(long?), typeof(string), typeof(int), typeof(global::System.DateTimeOffset), typeof(bool)], null),
                    SerializeHandler = FileErrorSerializeHandler,
                    PolymorphismOptions = new JsonPolymorphismOptions(),
                    TypeClassifierFactory = null,
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
