/*
 * Supplies System.Text.Json metadata for three import-review types, a state registry, a stored
 * transaction row and a statement coverage range. For each type, a Create_ method builds the
 * JsonTypeInfo the serializer consults, a property initializer describes every member with getter,
 * setter and nullability, and a handler writes an instance straight to a Utf8JsonWriter in a fixed
 * member order. Each Create_ method first yields to any converter registered in the runtime
 * options and only otherwise assembles object metadata. Either way it marks this context as the
 * originating resolver. Public typed properties resolve that metadata once through
 * Options.GetTypeInfo and cache it.
 */
#pragma warning disable

namespace ZenviVia.Services
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;

    internal sealed partial class ImportReviewPackageJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// Returns the registry's type info, which is either converter-backed or object metadata
        /// built from the parameterless constructor, the two-member property initializer and the
        /// direct-write handler below.
        /// </summary>
        private JsonTypeInfo<global::ZenviVia.Services.AccountSourceTransactionStateRegistry>? Create_AccountSourceTransactionStateRegistry(JsonSerializerOptions options)
        {
            // When the options carry a converter for this type, the library wraps that converter
            // and every setting in the block below is skipped, including the direct-write handler,
            // so the converter alone decides the JSON shape.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::ZenviVia.Services.AccountSourceTransactionStateRegistry>(options, out JsonTypeInfo<global::ZenviVia.Services.AccountSourceTransactionStateRegistry> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::ZenviVia.Services.AccountSourceTransactionStateRegistry> objectInfo = new JsonObjectInfoValues<global::ZenviVia.Services.AccountSourceTransactionStateRegistry>
                {
                    // Deserialization starts from an empty registry made by the parameterless
                    // constructor and then fills SchemaVersion and Bindings through their setters,
                    // so any defaults the constructor sets survive for members missing from the
                    // input.
                    ObjectCreator = () => new global::ZenviVia.Services.AccountSourceTransactionStateRegistry(),
                    PropertyMetadataInitializer = _ => AccountSourceTransactionStateRegistryPropInit(options),
                    ConstructorAttributeProviderFactory = () => typeof(global::ZenviVia.Services.AccountSourceTransactionStateRegistry).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = AccountSourceTransactionStateRegistrySerializeHandler
                };

                // CreateObjectInfo combines the creator, the lazy property initializer and the
                // handler into one type info bound to these options.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                // A null here sets no type-level number handling, so numeric members follow
                // whatever the options specify.
                jsonTypeInfo.NumberHandling = null;
            }

            // Assigned on both branches, so a converter-backed type info also reports this context
            // as its source.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Builds the registry's member list in array order, SchemaVersion at index 0 and Bindings
        /// at index 1. Metadata-driven serialization follows this order, and it matches the order
        /// the direct-write handler uses.
        /// </summary>
        private static JsonPropertyInfo[] AccountSourceTransactionStateRegistryPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[2];

            // SchemaVersion is an int, a value type, so unlike Bindings it gets no nullability
            // flags.
            var info0 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVia.Services.AccountSourceTransactionStateRegistry),
                Converter = null,
                Getter = static (obj) => ((global::ZenviVia.Services.AccountSourceTransactionStateRegistry)obj).SchemaVersion,
                Setter = static (obj, value) => ((global::ZenviVia.Services.AccountSourceTransactionStateRegistry)obj).SchemaVersion = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "SchemaVersion",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(global::ZenviVia.Services.AccountSourceTransactionStateRegistry).GetProperty("SchemaVersion", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo<int>(options, info0);

            // Bindings holds the list of binding states. Its element metadata comes from the list
            // and element type infos that the options resolve.
            var info1 = new JsonPropertyInfoValues<global::System.Collections.Generic.List<global::ZenviVia.Services.AccountSourceTransactionBindingState>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVia.Services.AccountSourceTransactionStateRegistry),
                Converter = null,
                Getter = static (obj) => ((global::ZenviVia.Services.AccountSourceTransactionStateRegistry)obj).Bindings,
                Setter = static (obj, value) => ((global::ZenviVia.Services.AccountSourceTransactionStateRegistry)obj).Bindings = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Bindings",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(global::ZenviVia.Services.AccountSourceTransactionStateRegistry).GetProperty("Bindings", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.List<global::ZenviVia.Services.AccountSourceTransactionBindingState>), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.List<global::ZenviVia.Services.AccountSourceTransactionBindingState>>(options, info1);
            // Marks Bindings as non-nullable for reading, so when the options enforce nullable
            // annotations a null list in the object is rejected instead of being written.
            properties[1].IsGetNullable = false;
            // Likewise, reading a JSON null for Bindings is rejected under that setting, which
            // keeps a deserialized registry from holding a null list.
            properties[1].IsSetNullable = false;

            return properties;
        }

        /// <summary>
        /// Fast path that writes a registry without going through per-property metadata. Any member
        /// added to the registry must be added both here and in the property initializer.
        /// </summary>
        private void AccountSourceTransactionStateRegistrySerializeHandler(Utf8JsonWriter writer, global::ZenviVia.Services.AccountSourceTransactionStateRegistry? value)
        {
            // A null registry becomes a single JSON null value instead of an object, and nothing
            // else is written.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // SchemaVersion is written as a plain JSON integer under the name held in
            // PropName_SchemaVersion.
            writer.WriteNumber(PropName_SchemaVersion, value.SchemaVersion);
            // The property name is written on its own because the list value comes from a separate
            // handler. That handler must write exactly one JSON value, or the writer is left
            // inside an unfinished property.
            writer.WritePropertyName(PropName_Bindings);
            // The Bindings list, which may be null on the object, is passed as is, so how a null
            // or empty list appears is decided by
            // ListAccountSourceTransactionBindingStateSerializeHandler.
            ListAccountSourceTransactionBindingStateSerializeHandler(writer, value.Bindings);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Typed entry point for serializing or deserializing a stored row with this context.
        /// </summary>
        public JsonTypeInfo<global::ZenviVia.Services.AccountSourceTransactionStoredRow> AccountSourceTransactionStoredRow
        {
            // The first read asks the options for the row's type info, which reaches
            // Create_AccountSourceTransactionStoredRow through this context, and caches the cast
            // result. Later reads return the cached instance without another lookup.
            get => _AccountSourceTransactionStoredRow ??= (JsonTypeInfo<global::ZenviVia.Services.AccountSourceTransactionStoredRow>)Options.GetTypeInfo(typeof(global::ZenviVia.Services.AccountSourceTransactionStoredRow));
        }

        /// <summary>
        /// Same pattern as the registry: a runtime converter wins, and otherwise the row is
        /// described by a parameterless constructor, nine members and a direct-write handler.
        /// </summary>
        private JsonTypeInfo<global::ZenviVia.Services.AccountSourceTransactionStoredRow>? Create_AccountSourceTransactionStoredRow(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::ZenviVia.Services.AccountSourceTransactionStoredRow>(options, out JsonTypeInfo<global::ZenviVia.Services.AccountSourceTransactionStoredRow> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::ZenviVia.Services.AccountSourceTransactionStoredRow> objectInfo = new JsonObjectInfoValues<global::ZenviVia.Services.AccountSourceTransactionStoredRow>
                {
                    // Rows are created empty and every member is then assigned through a setter,
                    // so members missing from the JSON keep the constructor's values.
                    ObjectCreator = () => new global::ZenviVia.Services.AccountSourceTransactionStoredRow(),
                    PropertyMetadataInitializer = _ => AccountSourceTransactionStoredRowPropInit(options),
                    ConstructorAttributeProviderFactory = () => typeof(global::ZenviVia.Services.AccountSourceTransactionStoredRow).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = AccountSourceTransactionStoredRowSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                // As with the registry, no type-level number handling is set, so AmountMinorUnits
                // and LastSequence follow the options.
                jsonTypeInfo.NumberHandling = null;
            }

            // Set whether or not a custom converter took over, so the type info always points back
            // to this context.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Describes the row's nine members. The array index order runs SourceTransactionKey,
        /// Status, Date, AmountMinorUnits, Description, CurrencyCode,
        /// ReplacedBySourceTransactionKey, LastEventId, LastSequence, the same order the handler
        /// writes them.
        /// </summary>
        private static JsonPropertyInfo[] AccountSourceTransactionStoredRowPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[9];

            var info0 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVia.Services.AccountSourceTransactionStoredRow),
                Converter = null,
                Getter = static (obj) => ((global::ZenviVia.Services.AccountSourceTransactionStoredRow)obj).SourceTransactionKey,
                Setter = static (obj, value) => ((global::ZenviVia.Services.AccountSourceTransactionStoredRow)obj).SourceTransactionKey = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "SourceTransactionKey",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(global::ZenviVia.Services.AccountSourceTransactionStoredRow).GetProperty("SourceTransactionKey", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            // String members use the inferred generic overload. The nullability flags follow right
            // after creation because they are properties of the created info, not of the values
            // record.
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
            // SourceTransactionKey is declared non-nullable both ways, so under enforced nullable
            // annotations a null key fails serialization and a JSON null key fails
            // deserialization.
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVia.Services.AccountSourceTransactionStoredRow),
                Converter = null,
                Getter = static (obj) => ((global::ZenviVia.Services.AccountSourceTransactionStoredRow)obj).Status,
                Setter = static (obj, value) => ((global::ZenviVia.Services.AccountSourceTransactionStoredRow)obj).Status = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Status",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(global::ZenviVia.Services.AccountSourceTransactionStoredRow).GetProperty("Status", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Status carries the same non-nullable rule as the key.
            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            // Date is a DateTime value type, so no nullability flags are set for it, and a missing
            // Date in the input leaves the constructor's value in place.
            var info2 = new JsonPropertyInfoValues<global::System.DateTime>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVia.Services.AccountSourceTransactionStoredRow),
                Converter = null,
                Getter = static (obj) => ((global::ZenviVia.Services.AccountSourceTransactionStoredRow)obj).Date,
                Setter = static (obj, value) => ((global::ZenviVia.Services.AccountSourceTransactionStoredRow)obj).Date = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Date",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(global::ZenviVia.Services.AccountSourceTransactionStoredRow).GetProperty("Date", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.DateTime), global::System.Array.Empty<global::System.Type>(), null),
            };
            // The DateTime converter comes from the options, and Converter is null, so no
            // member-level converter overrides it.
            properties[2] = JsonMetadataServices.CreatePropertyInfo<global::System.DateTime>(options, info2);

            // AmountMinorUnits holds the amount as a whole number of minor units. For example, a
            // value of 1234 stays the integer 1234 in JSON, so no fractional rounding enters
            // serialization.
            var info3 = new JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVia.Services.AccountSourceTransactionStoredRow),
                Converter = null,
                Getter = static (obj) => ((global::ZenviVia.Services.AccountSourceTransactionStoredRow)obj).AmountMinorUnits,
                Setter = static (obj, value) => ((global::ZenviVia.Services.AccountSourceTransactionStoredRow)obj).AmountMinorUnits = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "AmountMinorUnits",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(global::ZenviVia.Services.AccountSourceTransactionStoredRow).GetProperty("AmountMinorUnits", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(long), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo<long>(options, info3);

            var info4 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVia.Services.AccountSourceTransactionStoredRow),
                Converter = null,
                Getter = static (obj) => ((global::ZenviVia.Services.AccountSourceTransactionStoredRow)obj).Description,
                Setter = static (obj, value) => ((global::ZenviVia.Services.AccountSourceTransactionStoredRow)obj).Description = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Description",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(global::ZenviVia.Services.AccountSourceTransactionStoredRow).GetProperty("Description", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Description is non-nullable in both directions, like the other required strings.
            properties[4] = JsonMetadataServices.CreatePropertyInfo(options, info4);
            properties[4].IsGetNullable = false;
            properties[4].IsSetNullable = false;

            var info5 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVia.Services.AccountSourceTransactionStoredRow),
                Converter = null,
                Getter = static (obj) => ((global::ZenviVia.Services.AccountSourceTransactionStoredRow)obj).CurrencyCode,
                Setter = static (obj, value) => ((global::ZenviVia.Services.AccountSourceTransactionStoredRow)obj).CurrencyCode = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CurrencyCode",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(global::ZenviVia.Services.AccountSourceTransactionStoredRow).GetProperty("CurrencyCode", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            // CurrencyCode gets the same non-nullable marks.
            properties[5] = JsonMetadataServices.CreatePropertyInfo(options, info5);
            properties[5].IsGetNullable = false;
            properties[5].IsSetNullable = false;

            var info6 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVia.Services.AccountSourceTransactionStoredRow),
                Converter = null,
                Getter = static (obj) => ((global::ZenviVia.Services.AccountSourceTransactionStoredRow)obj).ReplacedBySourceTransactionKey,
                Setter = static (obj, value) => ((global::ZenviVia.Services.AccountSourceTransactionStoredRow)obj).ReplacedBySourceTransactionKey = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ReplacedBySourceTransactionKey",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(global::ZenviVia.Services.AccountSourceTransactionStoredRow).GetProperty("ReplacedBySourceTransactionKey", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            // ReplacedBySourceTransactionKey is also marked non-nullable, so under enforced
            // annotations it must hold a string on both read and write.
            properties[6] = JsonMetadataServices.CreatePropertyInfo(options, info6);
            properties[6].IsGetNullable = false;
            properties[6].IsSetNullable = false;

            var info7 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVia.Services.AccountSourceTransactionStoredRow),
                Converter = null,
                Getter = static (obj) => ((global::ZenviVia.Services.AccountSourceTransactionStoredRow)obj).LastEventId,
                Setter = static (obj, value) => ((global::ZenviVia.Services.AccountSourceTransactionStoredRow)obj).LastEventId = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "LastEventId",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(global::ZenviVia.Services.AccountSourceTransactionStoredRow).GetProperty("LastEventId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            // LastEventId follows the same non-nullable rule.
            properties[7] = JsonMetadataServices.CreatePropertyInfo(options, info7);
            properties[7].IsGetNullable = false;
            properties[7].IsSetNullable = false;

            // LastSequence is a long value type and gets no nullability flags.
            var info8 = new JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVia.Services.AccountSourceTransactionStoredRow),
                Converter = null,
                Getter = static (obj) => ((global::ZenviVia.Services.AccountSourceTransactionStoredRow)obj).LastSequence,
                Setter = static (obj, value) => ((global::ZenviVia.Services.AccountSourceTransactionStoredRow)obj).LastSequence = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "LastSequence",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(global::ZenviVia.Services.AccountSourceTransactionStoredRow).GetProperty("LastSequence", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(long), global::System.Array.Empty<global::System.Type>(), null),
            };
            // The array is now full: nine entries at indexes 0 through 8, matching the length
            // allocated at the top.
            properties[8] = JsonMetadataServices.CreatePropertyInfo<long>(options, info8);

            return properties;
        }

        /// <summary>
        /// Writes a row directly in the same member order as the property array. A new member must
        /// be added here and in the initializer, or the two paths produce different JSON.
        /// </summary>
        private void AccountSourceTransactionStoredRowSerializeHandler(Utf8JsonWriter writer, global::ZenviVia.Services.AccountSourceTransactionStoredRow? value)
        {
            // A null row is written as JSON null with no object wrapper.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_SourceTransactionKey, value.SourceTransactionKey);
            writer.WriteString(PropName_Status, value.Status);
            // Utf8JsonWriter writes a DateTime as an ISO 8601 round-trip string, so the value
            // keeps its fractional seconds and any offset its Kind implies.
            writer.WriteString(PropName_Date, value.Date);
            // The amount is written as a JSON integer, never as a string or decimal. For example,
            // 1234 minor units appears as 1234.
            writer.WriteNumber(PropName_AmountMinorUnits, value.AmountMinorUnits);
            writer.WriteString(PropName_Description, value.Description);
            writer.WriteString(PropName_CurrencyCode, value.CurrencyCode);
            // These string members are written with WriteString even though several could be
            // empty. The handler itself does not check for empty or null values.
            writer.WriteString(PropName_ReplacedBySourceTransactionKey, value.ReplacedBySourceTransactionKey);
            writer.WriteString(PropName_LastEventId, value.LastEventId);
            // LastSequence closes the object as an integer, after which WriteEndObject balances
            // the WriteStartObject above.
            writer.WriteNumber(PropName_LastSequence, value.LastSequence);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Typed entry point for the coverage range. It caches the resolved type info in the same
        /// lazy way as the stored-row property.
        /// </summary>
        public JsonTypeInfo<global::ZenviVia.Services.AccountStatementCoverageRange> AccountStatementCoverageRange
        {
            get => _AccountStatementCoverageRange ??= (JsonTypeInfo<global::ZenviVia.Services.AccountStatementCoverageRange>)Options.GetTypeInfo(typeof(global::ZenviVia.Services.AccountStatementCoverageRange));
        }

        /// <summary>
        /// Unlike the other two types, the coverage range is built through a two-argument
        /// constructor, so deserialization collects values first and constructs the object last.
        /// </summary>
        private JsonTypeInfo<global::ZenviVia.Services.AccountStatementCoverageRange>? Create_AccountStatementCoverageRange(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::ZenviVia.Services.AccountStatementCoverageRange>(options, out JsonTypeInfo<global::ZenviVia.Services.AccountStatementCoverageRange> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::ZenviVia.Services.AccountStatementCoverageRange> objectInfo = new JsonObjectInfoValues<global::ZenviVia.Services.AccountStatementCoverageRange>
                {
                    // The creator reads args[0] and args[1] as the two DateTime arguments in
                    // constructor parameter order. Their positions must match what
                    // AccountStatementCoverageRangeCtorParamInit declares, or the two dates are
                    // swapped or the casts fail.
                    ObjectWithParameterizedConstructorCreator = static args => new global::ZenviVia.Services.AccountStatementCoverageRange((global::System.DateTime)args[0], (global::System.DateTime)args[1]),
                    PropertyMetadataInitializer = _ => AccountStatementCoverageRangePropInit(options),
                    ConstructorParameterMetadataInitializer = AccountStatementCoverageRangeCtorParamInit,
                    ConstructorAttributeProviderFactory = () => typeof(global::ZenviVia.Services.AccountStatementCoverageRange).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, new global::System.Type[] {typeof(global::System.DateTime), typeof(global::System.DateTime)}, null),
                    SerializeHandler = AccountStatementCoverageRangeSerializeHandler
                };

                // With a parameterized creator and no parameterless ObjectCreator, the resulting
                // type info reads constructor arguments from the JSON before it creates an
                // instance.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                // No type-level number handling is set here either, so the options decide how
                // numbers are treated.
                jsonTypeInfo.NumberHandling = null;
            }

            // As in the other Create_ methods, the context is recorded as the source on both
            // branches before the type info is returned.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
