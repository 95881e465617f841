/*
 * Describes CostComponent and CostDetail to System.Text.Json so they can be read and written
 * without reflection-based member discovery. Each Create_ method either defers to a converter
 * registered on the options at run time or builds a JsonTypeInfo from three parts. The parts are a
 * property list with getters and setters, a constructor parameter table whose positions index the
 * args array of the constructor delegate, and a handler that writes the object directly. Reading
 * goes through the constructor; writing uses the handler or, failing that, the property list. The
 * handlers share the PropName_ fields, and CostDetail delegates nested members to other type infos
 * and handlers on this context.
 */
#pragma warning disable

namespace TokensUsage.Contracts
{
    public sealed partial class ContractsJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Builds the CostComponent metadata against the options being configured, so every
        /// property info and the returned info are bound to those options.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TokensUsage.Contracts.CostComponent> Create_CostComponent(global::System.Text.Json.JsonSerializerOptions options)
        {
            // When the options carry a converter for CostComponent added at run time, that
            // converter's type info is returned and none of the object description below is built.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::TokensUsage.Contracts.CostComponent>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TokensUsage.Contracts.CostComponent> jsonTypeInfo))
            {
                // ObjectCreator is null, so deserialization creates instances only through the
                // four-argument constructor delegate. Example: reading Component "input", Quantity
                // 1200, UnitPriceUsd 0.000002 and AmountUsd 0.0024 fills args[0] to args[3] in
                // that order. The delegate then casts each slot back to string, long, decimal and
                // decimal.
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::TokensUsage.Contracts.CostComponent> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::TokensUsage.Contracts.CostComponent((string)args[0], (long)args[1], (decimal)args[2], (decimal)args[3]),
                    PropertyMetadataInitializer = _ => CostComponentPropInit(options),
                    ConstructorParameterMetadataInitializer = CostComponentCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::TokensUsage.Contracts.CostComponent).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, [typeof(string), typeof(long), typeof(decimal), typeof(decimal)], null),
                    SerializeHandler = CostComponentSerializeHandler,
                    PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions(),
                    TypeClassifierFactory = null
                };

                // CreateObjectInfo wires the creator, initializers and handler into one
                // JsonTypeInfo bound to options; the serializer calls the property and parameter
                // callbacks when it configures this info.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::TokensUsage.Contracts.CostComponent>(options, objectInfo);
                // A null type-level NumberHandling leaves number handling for this type to the
                // options.
                jsonTypeInfo.NumberHandling = null;
            }

            // This is set on both branches, so even an info taken from a run-time converter
            // reports this context as the resolver that produced it.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Returns one JsonPropertyInfo per public property, in the order the handler also writes
        /// them; the serializer uses this list whenever it reads or writes through metadata instead
        /// of the handler. Setters go through the __set_CostComponent_ helpers, so values can be
        /// assigned after construction.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] CostComponentPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // The array size of 4 must match the number of blocks filled below; any slot left
            // unfilled would stay null in the returned array.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[4];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                // These flags describe the member as a public, non-virtual property;
                // AttributeProviderFactory finds that same member by name and type whenever its
                // attributes are requested.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::TokensUsage.Contracts.CostComponent),
                Converter = null,
                Getter = static obj => ((global::TokensUsage.Contracts.CostComponent)obj).Component,
                Setter = static (obj, value) => __set_CostComponent_Component((global::TokensUsage.Contracts.CostComponent)obj, value!),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Component",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::TokensUsage.Contracts.CostComponent).GetProperty("Component", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), [], null),
            };
            // Converter is null, so CreatePropertyInfo picks the string converter from the
            // options.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            // Component is marked non-nullable for both reading and writing, so when the options
            // enforce nullable annotations, a null in either direction is rejected.
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::TokensUsage.Contracts.CostComponent),
                Converter = null,
                Getter = static obj => ((global::TokensUsage.Contracts.CostComponent)obj).Quantity,
                Setter = static (obj, value) => __set_CostComponent_Quantity((global::TokensUsage.Contracts.CostComponent)obj, value!),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Quantity",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::TokensUsage.Contracts.CostComponent).GetProperty("Quantity", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(long), [], null),
            };
            // Quantity is a long, so the default converter accepts only integral JSON numbers in
            // range unless the options allow otherwise: 1200 reads, while 12.5 fails.
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<long>(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<decimal>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::TokensUsage.Contracts.CostComponent),
                Converter = null,
                Getter = static obj => ((global::TokensUsage.Contracts.CostComponent)obj).UnitPriceUsd,
                Setter = static (obj, value) => __set_CostComponent_UnitPriceUsd((global::TokensUsage.Contracts.CostComponent)obj, value!),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "UnitPriceUsd",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::TokensUsage.Contracts.CostComponent).GetProperty("UnitPriceUsd", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(decimal), [], null),
            };
            // UnitPriceUsd uses the decimal converter, so a value such as 0.000002 stays exact
            // instead of passing through double.
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<decimal>(options, info2);

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<decimal>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::TokensUsage.Contracts.CostComponent),
                Converter = null,
                Getter = static obj => ((global::TokensUsage.Contracts.CostComponent)obj).AmountUsd,
                Setter = static (obj, value) => __set_CostComponent_AmountUsd((global::TokensUsage.Contracts.CostComponent)obj, value!),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "AmountUsd",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::TokensUsage.Contracts.CostComponent).GetProperty("AmountUsd", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(decimal), [], null),
            };
            // AmountUsd fills the last slot. Its getter and setter, and constructor position 3,
            // must stay in step with the constructor's argument order.
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<decimal>(options, info3);

            return properties;
        }
        /// <summary>
        /// Writes a CostComponent straight to the writer using the PropName_ fields, not the
        /// property list. A JSON member name therefore lives in two places, and both must agree
        /// when one changes.
        /// </summary>
        private void CostComponentSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::TokensUsage.Contracts.CostComponent? value)
        {
            // A null instance becomes the JSON literal null rather than an empty object.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            // Example: Component "input", Quantity 1200, UnitPriceUsd 0.000002 and AmountUsd
            // 0.0024 produce one object with those four members in exactly this order.
            writer.WriteStartObject();
            // When Component is null, WriteString writes a JSON null for the member instead of
            // throwing.
            writer.WriteString(PropName_component, value.Component);
            writer.WriteNumber(PropName_quantity, value.Quantity);
            // UnitPriceUsd and AmountUsd are written as bare JSON numbers from their decimal
            // values, never as quoted strings.
            writer.WriteNumber(PropName_unitPriceUsd, value.UnitPriceUsd);
            writer.WriteNumber(PropName_amountUsd, value.AmountUsd);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Describes the constructor parameters used on read. Position is the index into args that
        /// the constructor delegate casts, and Name links each parameter to the JSON property it is
        /// filled from. The four entries must keep the constructor's signature order.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] CostComponentCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                // With HasDefaultValue false and no default supplied, a parameter missing from the
                // JSON receives its type's default: null for Component, 0 for Quantity and for
                // both decimals.
                Name = "Component",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new()
            {
                Name = "Quantity",
                ParameterType = typeof(long),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new()
            {
                Name = "UnitPriceUsd",
                ParameterType = typeof(decimal),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new()
            {
                Name = "AmountUsd",
                ParameterType = typeof(decimal),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            }
        };
    }
    public sealed partial class ContractsJsonContext
    {
        /// <summary>
        /// Gets the <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo{T}"/> for <see cref="global::TokensUsage.Contracts.CostDetail"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TokensUsage.Contracts.CostDetail> CostDetail
        {
            // The first read asks Options.GetTypeInfo for the CostDetail metadata, casts it to the
            // typed form and caches it in _CostDetail, and later reads return the cached value.
            // Two threads reading first may both resolve it, and the last assignment stays.
            get => _CostDetail ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TokensUsage.Contracts.CostDetail>)Options.GetTypeInfo(typeof(global::TokensUsage.Contracts.CostDetail));
        }

        /// <summary>
        /// This mirrors the CostComponent construction, but over seven constructor arguments: two
        /// lists, two nullable strings, a nullable decimal, an enum and a decimal.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TokensUsage.Contracts.CostDetail> Create_CostDetail(global::System.Text.Json.JsonSerializerOptions options)
        {
            // A converter for CostDetail registered on the options at run time takes over, and the
            // object description below is skipped.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::TokensUsage.Contracts.CostDetail>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TokensUsage.Contracts.CostDetail> jsonTypeInfo))
            {
                // On read, args[0] holds the component list, args[1] TotalUsd or null, args[2] the
                // CostStatus and args[3] Multiplier, followed by RateKey, Reasons and
                // PricingVersion. Each slot is cast back before the constructor runs, so this
                // order must follow the constructor signature.
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::TokensUsage.Contracts.CostDetail> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::TokensUsage.Contracts.CostDetail((global::System.Collections.Generic.IReadOnlyList<global::TokensUsage.Contracts.CostComponent>)args[0], (decimal?)args[1], (global::TokensUsage.Contracts.CostStatus)args[2], (decimal)args[3], (string?)args[4], (global::System.Collections.Generic.IReadOnlyList<string>?)args[5], (string?)args[6]),
                    PropertyMetadataInitializer = _ => CostDetailPropInit(options),
                    ConstructorParameterMetadataInitializer = CostDetailCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::TokensUsage.Contracts.CostDetail).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, [typeof(global::System.Collections.Generic.IReadOnlyList<global::TokensUsage.Contracts.CostComponent>), typeof(decimal?), typeof(global::TokensUsage.Contracts.CostStatus), typeof(decimal), typeof(string), typeof(global::System.Collections.Generic.IReadOnlyList<string>), typeof(string)], null),
                    SerializeHandler = CostDetailSerializeHandler,
                    PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions(),
                    TypeClassifierFactory = null
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::TokensUsage.Contracts.CostDetail>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Lists the seven CostDetail properties in the same order the handler writes them:
        /// Components, TotalUsd, Status, Multiplier, RateKey, Reasons, PricingVersion.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] CostDetailPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // The array size of 7 must equal the number of blocks filled below.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[7];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::TokensUsage.Contracts.CostComponent>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::TokensUsage.Contracts.CostDetail),
                Converter = null,
                Getter = static obj => ((global::TokensUsage.Contracts.CostDetail)obj).Components,
                Setter = static (obj, value) => __set_CostDetail_Components((global::TokensUsage.Contracts.CostDetail)obj, value!),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Components",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::TokensUsage.Contracts.CostDetail).GetProperty("Components", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.IReadOnlyList<global::TokensUsage.Contracts.CostComponent>), [], null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyList<global::TokensUsage.Contracts.CostComponent>>(options, info0);
            // The Components list is marked non-nullable for reading and writing, so under
            // nullable-annotation enforcement a null list is refused.
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<decimal?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::TokensUsage.Contracts.CostDetail),
                Converter = null,
                Getter = static obj => ((global::TokensUsage.Contracts.CostDetail)obj).TotalUsd,
                Setter = static (obj, value) => __set_CostDetail_TotalUsd((global::TokensUsage.Contracts.CostDetail)obj, value!),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "TotalUsd",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::TokensUsage.Contracts.CostDetail).GetProperty("TotalUsd", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(decimal?), [], null),
            };
            // TotalUsd is a decimal?, so a missing amount round-trips as JSON null and a present
            // one as a number such as 0.0024.
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<decimal?>(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::TokensUsage.Contracts.CostStatus>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::TokensUsage.Contracts.CostDetail),
                Converter = null,
                Getter = static obj => ((global::TokensUsage.Contracts.CostDetail)obj).Status,
                Setter = static (obj, value) => __set_CostDetail_Status((global::TokensUsage.Contracts.CostDetail)obj, value!),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Status",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::TokensUsage.Contracts.CostDetail).GetProperty("Status", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::TokensUsage.Contracts.CostStatus), [], null),
            };
            // Converter is null, so Status uses whatever converter the options supply for
            // CostStatus; that converter decides whether the enum appears as a number or a name.
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::TokensUsage.Contracts.CostStatus>(options, info2);

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<decimal>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::TokensUsage.Contracts.CostDetail),
                Converter = null,
                Getter = static obj => ((global::TokensUsage.Contracts.CostDetail)obj).Multiplier,
                Setter = static (obj, value) => __set_CostDetail_Multiplier((global::TokensUsage.Contracts.CostDetail)obj, value!),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Multiplier",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::TokensUsage.Contracts.CostDetail).GetProperty("Multiplier", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(decimal), [], null),
            };
            // Multiplier is a non-nullable decimal, so a JSON null for it fails to convert instead
            // of becoming 0.
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<decimal>(options, info3);

            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::TokensUsage.Contracts.CostDetail),
                Converter = null,
                Getter = static obj => ((global::TokensUsage.Contracts.CostDetail)obj).RateKey,
                Setter = static (obj, value) => __set_CostDetail_RateKey((global::TokensUsage.Contracts.CostDetail)obj, value!),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "RateKey",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::TokensUsage.Contracts.CostDetail).GetProperty("RateKey", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), [], null),
            };
            // RateKey keeps the default nullability flags, so null is accepted in both directions.
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info4);

            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<string>?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::TokensUsage.Contracts.CostDetail),
                Converter = null,
                Getter = static obj => ((global::TokensUsage.Contracts.CostDetail)obj).Reasons,
                Setter = static (obj, value) => __set_CostDetail_Reasons((global::TokensUsage.Contracts.CostDetail)obj, value!),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Reasons",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::TokensUsage.Contracts.CostDetail).GetProperty("Reasons", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.IReadOnlyList<string>), [], null),
            };
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyList<string>?>(options, info5);
            // Reasons is typed as a nullable list but marked non-nullable for both reading and
            // writing, so under nullable-annotation enforcement a null list is rejected.
            properties[5].IsGetNullable = false;
            properties[5].IsSetNullable = false;

            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::TokensUsage.Contracts.CostDetail),
                Converter = null,
                Getter = static obj => ((global::TokensUsage.Contracts.CostDetail)obj).PricingVersion,
                Setter = static (obj, value) => __set_CostDetail_PricingVersion((global::TokensUsage.Contracts.CostDetail)obj, value!),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "PricingVersion",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::TokensUsage.Contracts.CostDetail).GetProperty("PricingVersion", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), [], null),
            };
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info6);
            // PricingVersion carries the same non-nullable marking despite its string? type, with
            // the same effect when annotations are enforced.
            properties[6].IsGetNullable = false;
            properties[6].IsSetNullable = false;

            return properties;
        }
        /// <summary>
        /// Writes a CostDetail in the same member order as the property list. Scalar members are
        /// written inline, while the lists, the nullable total and the enum are passed to other
        /// handlers and type infos on this context, so their shape follows those.
        /// </summary>
        private void CostDetailSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::TokensUsage.Contracts.CostDetail? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // The member name is written first, and the list handler then writes the array as its
            // value, so that handler must emit exactly one JSON value.
            writer.WritePropertyName(PropName_components);
            IReadOnlyListCostComponentSerializeHandler(writer, value.Components);
            writer.WritePropertyName(PropName_totalUsd);
            // Going through NullableDecimal writes JSON null when TotalUsd has no value, and the
            // number, such as 0.0024, when it has one.
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.TotalUsd, NullableDecimal);
            writer.WritePropertyName(PropName_status);
            // Routing the enum through the CostStatus type info lets any converter configured for
            // it decide its shape here as well.
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Status, CostStatus);
            // Multiplier is always written as a number, for example 1.5.
            writer.WriteNumber(PropName_multiplier, value.Multiplier);
            // A null RateKey is written as a member with a JSON null value rather than being left
            // out.
            writer.WriteString(PropName_rateKey, value.RateKey);
            writer.WritePropertyName(PropName_reasons);
            // Reasons is written by the string-list handler, which follows the member name already
            // written.
            IReadOnlyListStringSerializeHandler(writer, value.Reasons);
            // PricingVersion, like RateKey, is written as null when it has no value, and the
            // object is closed after it.
            writer.WriteString(PropName_pricingVersion, value.PricingVersion);
            writer.WriteEndObject();
        }
    }
}
