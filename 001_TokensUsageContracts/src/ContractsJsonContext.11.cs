/*
 * Supplies source-generated System.Text.Json metadata and fast-path writers for OfficialLimits,
 * OfficialWindow and OtlpStatus. For each type, a property initializer builds getter and setter
 * metadata and a constructor-parameter initializer lists the constructor arguments by position. A
 * Create_ method joins these into a JsonTypeInfo, unless a runtime custom converter already covers
 * the type. Serialize handlers write JSON straight to a Utf8JsonWriter using the PropName_ fields,
 * and OfficialLimits writes its nested windows by calling the OfficialWindow handler. Public
 * type-info properties cache the result of Options.GetTypeInfo on first access.
 */
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using TokensUsage.Contracts;

namespace TokensUsage.Contracts
{
    public sealed partial class ContractsJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// Builds the property metadata for OfficialLimits: two OfficialWindow-typed entries,
        /// FiveHour at index 0 and SevenDay at index 1, each reading through a cast getter and
        /// writing through the matching __set_ accessor.
        /// </summary>
        private static JsonPropertyInfo[] OfficialLimitsPropInit(JsonSerializerOptions options)
        {
            // Sized to exactly the two properties filled below, so adding a property to the type
            // means growing this array and adding another slot.
            JsonPropertyInfo[] properties = new JsonPropertyInfo[2];

            // AttributeProviderFactory looks the property up by reflection only when attributes
            // are requested. The empty Type array restricts the match to a non-indexed property
            // returning OfficialWindow.
            var info0 = new JsonPropertyInfoValues<OfficialWindow>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(OfficialLimits),
                Converter = null,
                Getter = static obj => ((OfficialLimits)obj).FiveHour,
                Setter = static (obj, value) => __set_OfficialLimits_FiveHour((OfficialLimits)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "FiveHour",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(OfficialLimits).GetProperty("FiveHour", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, typeof(OfficialWindow), System.Array.Empty<Type>(), null),
            };

            // JsonPropertyName is null, so the serialized name is derived from PropertyName by the
            // options rather than fixed here.
            properties[0] = JsonMetadataServices.CreatePropertyInfo<OfficialWindow>(options, info0);

            // Same shape as FiveHour; only the getter, the setter accessor and the property name
            // differ.
            var info1 = new JsonPropertyInfoValues<OfficialWindow>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(OfficialLimits),
                Converter = null,
                Getter = static obj => ((OfficialLimits)obj).SevenDay,
                Setter = static (obj, value) => __set_OfficialLimits_SevenDay((OfficialLimits)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "SevenDay",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(OfficialLimits).GetProperty("SevenDay", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, typeof(OfficialWindow), System.Array.Empty<Type>(), null),
            };

            properties[1] = JsonMetadataServices.CreatePropertyInfo<OfficialWindow>(options, info1);

            // Slot order follows the order the entries were created in, FiveHour before SevenDay.
            return properties;
        }

        /// <summary>
        /// Fast-path writer for OfficialLimits, used instead of the property metadata when the
        /// serializer can write directly; the emitted names come from the PropName_ fields.
        /// </summary>
        private void OfficialLimitsSerializeHandler(Utf8JsonWriter writer, OfficialLimits? value)
        {
            // A null instance becomes a bare JSON null, with no object braces written.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WritePropertyName(PropName_fiveHour);
            // Delegates to the OfficialWindow handler, so a null FiveHour produces a JSON null
            // value under its property name rather than omitting the property.
            OfficialWindowSerializeHandler(writer, value.FiveHour);
            writer.WritePropertyName(PropName_sevenDay);
            OfficialWindowSerializeHandler(writer, value.SevenDay);

            // Must pair with WriteStartObject above; if it were skipped, the writer would be left
            // inside an open object.
            writer.WriteEndObject();
        }

        /// <summary>
        /// Constructor-parameter metadata: JSON properties are matched to these names, and Position
        /// gives the argument index in the constructor call. Both windows are marked nullable, so a
        /// JSON null for either is passed through as null.
        /// </summary>
        private static JsonParameterInfoValues[] OfficialLimitsCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                Name = "FiveHour",
                ParameterType = typeof(OfficialWindow),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new JsonParameterInfoValues
            {
                Name = "SevenDay",
                ParameterType = typeof(OfficialWindow),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
        };

        /// <summary>
        /// The ??= caches the first result, so Options.GetTypeInfo runs only once per context
        /// instance. The cast holds because the type requested is OfficialWindow itself.
        /// </summary>
        public JsonTypeInfo<OfficialWindow> OfficialWindow => _OfficialWindow ??= (JsonTypeInfo<OfficialWindow>)Options.GetTypeInfo(typeof(OfficialWindow));

        /// <summary>
        /// If a custom converter for OfficialWindow is registered at runtime, its type info is used
        /// as is; otherwise object metadata is built from the initializers in this file.
        /// </summary>
        private JsonTypeInfo<OfficialWindow> Create_OfficialWindow(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<OfficialWindow>(options, out JsonTypeInfo<OfficialWindow> jsonTypeInfo))
            {
                // ObjectCreator is null, so there is no parameterless path, and deserialization
                // goes through the three-argument constructor. args[0], [1] and [2] are cast to
                // double, DateTimeOffset? and DateTimeOffset, matching Positions 0 to 2 in
                // OfficialWindowCtorParamInit.
                var objectInfo = new JsonObjectInfoValues<OfficialWindow>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new OfficialWindow((double)args[0], (System.DateTimeOffset?)args[1], (System.DateTimeOffset)args[2]),
                    PropertyMetadataInitializer = _ => OfficialWindowPropInit(options),
                    ConstructorParameterMetadataInitializer = OfficialWindowCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(OfficialWindow).GetConstructor(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, new Type[]
                    {
                        typeof(double),
                        typeof(System.DateTimeOffset?),
                        typeof(System.DateTimeOffset),
                    }, null),
                    SerializeHandler = OfficialWindowSerializeHandler,
                    PolymorphismOptions = new JsonPolymorphismOptions(),
                    TypeClassifierFactory = null,
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<OfficialWindow>(options, objectInfo);
                // A null NumberHandling leaves number handling to the options-wide setting.
                jsonTypeInfo.NumberHandling = null;
            }

            // Set on both branches, so even converter-backed metadata records this context as its
            // resolver.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Three entries, in this order: UsedPercentage (double), ResetsAt (nullable
        /// DateTimeOffset) and ObservedAt (DateTimeOffset).
        /// </summary>
        private static JsonPropertyInfo[] OfficialWindowPropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] properties = new JsonPropertyInfo[3];

            var info0 = new JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(OfficialWindow),
                Converter = null,
                Getter = static obj => ((OfficialWindow)obj).UsedPercentage,
                Setter = static (obj, value) => __set_OfficialWindow_UsedPercentage((OfficialWindow)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "UsedPercentage",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(OfficialWindow).GetProperty("UsedPercentage", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, typeof(double), System.Array.Empty<Type>(), null),
            };

            properties[0] = JsonMetadataServices.CreatePropertyInfo<double>(options, info0);

            // Typed as DateTimeOffset? so that a missing reset time is represented as null rather
            // than a default date.
            var info1 = new JsonPropertyInfoValues<System.DateTimeOffset?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(OfficialWindow),
                Converter = null,
                Getter = static obj => ((OfficialWindow)obj).ResetsAt,
                Setter = static (obj, value) => __set_OfficialWindow_ResetsAt((OfficialWindow)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ResetsAt",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(OfficialWindow).GetProperty("ResetsAt", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, typeof(System.DateTimeOffset?), System.Array.Empty<Type>(), null),
            };

            properties[1] = JsonMetadataServices.CreatePropertyInfo<System.DateTimeOffset?>(options, info1);

            var info2 = new JsonPropertyInfoValues<System.DateTimeOffset>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(OfficialWindow),
                Converter = null,
                Getter = static obj => ((OfficialWindow)obj).ObservedAt,
                Setter = static (obj, value) => __set_OfficialWindow_ObservedAt((OfficialWindow)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ObservedAt",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(OfficialWindow).GetProperty("ObservedAt", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, typeof(System.DateTimeOffset), System.Array.Empty<Type>(), null),
            };

            properties[2] = JsonMetadataServices.CreatePropertyInfo<System.DateTimeOffset>(options, info2);

            return properties;
        }

        /// <summary>
        /// Writes an OfficialWindow as one JSON object with three members, or JSON null for a null
        /// instance.
        /// </summary>
        private void OfficialWindowSerializeHandler(Utf8JsonWriter writer, OfficialWindow? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // The double is written as a JSON number.
            writer.WriteNumber(PropName_usedPercentage, value.UsedPercentage);
            writer.WritePropertyName(PropName_resetsAt);
            // ResetsAt goes through the NullableDateTimeOffset metadata, which writes JSON null
            // when the value has none and a date string otherwise.
            JsonSerializer.Serialize(writer, value.ResetsAt, NullableDateTimeOffset);
            // Utf8JsonWriter formats a DateTimeOffset as an ISO 8601 string.
            writer.WriteString(PropName_observedAt, value.ObservedAt);

            writer.WriteEndObject();
        }

        /// <summary>
        /// UsedPercentage and ObservedAt are value types and so are marked non-nullable; only
        /// ResetsAt accepts null.
        /// </summary>
        private static JsonParameterInfoValues[] OfficialWindowCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                Name = "UsedPercentage",
                ParameterType = typeof(double),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new JsonParameterInfoValues
            {
                Name = "ResetsAt",
                ParameterType = typeof(System.DateTimeOffset?),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new JsonParameterInfoValues
            {
                Name = "ObservedAt",
                ParameterType = typeof(System.DateTimeOffset),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
        };

        /// <summary>
        /// Metadata for type <see cref="OtlpStatus"/>.
        /// </summary>
        public JsonTypeInfo<OtlpStatus> OtlpStatus => _OtlpStatus ??= (JsonTypeInfo<OtlpStatus>)Options.GetTypeInfo(typeof(OtlpStatus));

        /// <summary>
        /// Follows the same pattern as Create_OfficialWindow, but with a seven-argument
        /// constructor. args are unboxed in the order bool, string, DateTimeOffset?, int, int,
        /// decimal, decimal, which has to match the positions given by OtlpStatusCtorParamInit.
        /// </summary>
        private JsonTypeInfo<OtlpStatus> Create_OtlpStatus(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<OtlpStatus>(options, out JsonTypeInfo<OtlpStatus> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<OtlpStatus>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new OtlpStatus((bool)args[0], (string)args[1], (System.DateTimeOffset?)args[2], (int)args[3], (int)args[4], (decimal)args[5], (decimal)args[6]),
                    PropertyMetadataInitializer = _ => OtlpStatusPropInit(options),
                    ConstructorParameterMetadataInitializer = OtlpStatusCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(OtlpStatus).GetConstructor(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, new Type[]
                    {
                        typeof(bool),
                        typeof(string),
                        typeof(System.DateTimeOffset?),
                        typeof(int),
                        typeof(int),
                        typeof(decimal),
                        typeof(decimal),
                    }, null),
                    SerializeHandler = OtlpStatusSerializeHandler,
                    PolymorphismOptions = new JsonPolymorphismOptions(),
                    TypeClassifierFactory = null,
                };

                // Binds the assembled values to the options passed in, so the type info is tied to
                // this options instance.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<OtlpStatus>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            // Marks this context as the source of the metadata, as in Create_OfficialWindow.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
