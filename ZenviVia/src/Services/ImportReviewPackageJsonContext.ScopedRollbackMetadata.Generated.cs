/*
 * Supplies System.Text.Json source-generated metadata and fast-path writers for the scoped
 * rollback intent, its envelope and the rollback result, as one part of a partial serializer
 * context. The public typed properties fetch metadata from the context's Options and cache it. The
 * Create_ methods build that metadata: they use a converter registered on the options when one
 * exists, and otherwise describe the creators, properties and attribute lookups. The
 * SerializeHandler methods write JSON directly and call one another for nested values, so the
 * envelope writes its intent inline and the intent writes its completed result inline. Null
 * optional members are left out of the output rather than written as JSON null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace ZenviVia.Services;

internal sealed partial class ImportReviewPackageJsonContext : JsonSerializerContext
{
    /// <summary>
    /// On first read, resolves the envelope metadata through Options and stores it in the backing
    /// field with ??=, so later reads skip the lookup. The cast holds because GetTypeInfo is asked
    /// for exactly this type.
    /// </summary>
    public JsonTypeInfo<ImportReviewScopedRollbackIntentEnvelope> ImportReviewScopedRollbackIntentEnvelope
        => _ImportReviewScopedRollbackIntentEnvelope ??= (JsonTypeInfo<ImportReviewScopedRollbackIntentEnvelope>)Options
            .GetTypeInfo(typeof(ImportReviewScopedRollbackIntentEnvelope));

    /// <summary>
    /// Writes one intent as a JSON object, and the envelope writer calls it directly for its nested
    /// intent. Members go out in a fixed order: the four WriteString members, then each id list
    /// followed by its matching identity list, then binding removals, account reservations and
    /// unreversible records, and last the two optional members. Collections are handed to the
    /// context's per-element-type list writers.
    /// </summary>
    private void ImportReviewScopedRollbackIntentSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::ZenviVia.Services.ImportReviewScopedRollbackIntent? value)
    {
        // A null intent becomes the JSON literal null, so the envelope still emits its Intent
        // member with a null value instead of skipping it.
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        // The fast path takes its member names from the PropName_ members, while the metadata path
        // uses the PropertyName strings and any naming policy, so a rename must keep both
        // agreeing.
        writer.WriteStartObject();
        writer.WriteString(PropName_PackageId, value.PackageId);
        writer.WriteString(PropName_ReceiptHash, value.ReceiptHash);
        writer.WriteString(PropName_PlanHash, value.PlanHash);
        writer.WriteString(PropName_PreparedAtUtc, value.PreparedAtUtc);
        // Each list member is written as a bare property name followed by a value from a separate
        // list writer. These members are written even when the list is null, unlike the two
        // optional members below.
        writer.WritePropertyName(PropName_TransactionIds);
        ListInt32SerializeHandler(writer, value.TransactionIds);
        writer.WritePropertyName(PropName_TransactionIdentities);
        ListImportReviewRollbackTransactionIdentitySerializeHandler(writer, value.TransactionIdentities);
        writer.WritePropertyName(PropName_BalanceIds);
        ListInt32SerializeHandler(writer, value.BalanceIds);
        writer.WritePropertyName(PropName_BalanceIdentities);
        ListImportReviewRollbackBalanceIdentitySerializeHandler(writer, value.BalanceIdentities);
        writer.WritePropertyName(PropName_BindingRemovals);
        ListImportReviewRollbackBindingSerializeHandler(writer, value.BindingRemovals);
        writer.WritePropertyName(PropName_AccountIds);
        ListInt32SerializeHandler(writer, value.AccountIds);
        writer.WritePropertyName(PropName_AccountIdentities);
        ListImportReviewRollbackAccountIdentitySerializeHandler(writer, value.AccountIdentities);
        writer.WritePropertyName(PropName_AccountReservations);
        ListImportReviewRollbackAccountReservationSerializeHandler(writer, value.AccountReservations);
        writer.WritePropertyName(PropName_UnreversibleRecords);
        ListImportReviewRollbackRecordSerializeHandler(writer, value.UnreversibleRecords);
        // Reads the getter once into a local, so the null check and the write see the same list.
        // When the list is null the property name is not written at all, and readers see a missing
        // member rather than null.
        System.Collections.Generic.List<global::ZenviVia.Services.ImportReviewChangedTransaction>? valueChangedTransactions = value.ChangedTransactions;
        if (valueChangedTransactions is not null)
        {
            writer.WritePropertyName(PropName_ChangedTransactions);
            ListImportReviewChangedTransactionSerializeHandler(writer, valueChangedTransactions);
        }
        // The same pattern applies to the nested result. It is written inline by the result writer
        // in this class, and the member is omitted when there is no result.
        global::ZenviVia.Services.ImportReviewScopedRollbackResult? valueCompletedResult = value.CompletedResult;
        if (valueCompletedResult is not null)
        {
            writer.WritePropertyName(PropName_CompletedResult);
            ImportReviewScopedRollbackResultSerializeHandler(writer, valueCompletedResult);
        }
        writer.WriteEndObject();
    }

    /// <summary>
    /// The same lazy, cached lookup as the envelope property, here for the rollback result
    /// metadata.
    /// </summary>
    public JsonTypeInfo<ImportReviewScopedRollbackResult> ImportReviewScopedRollbackResult
        => _ImportReviewScopedRollbackResult ??= (JsonTypeInfo<ImportReviewScopedRollbackResult>)Options
            .GetTypeInfo(typeof(ImportReviewScopedRollbackResult));

    /// <summary>
    /// Builds the envelope metadata for the given options. A converter registered on the options at
    /// runtime takes precedence. Only when none applies is object metadata assembled here, with a
    /// parameterless creator, a lazily built property list and the fast-path writer.
    /// </summary>
    private JsonTypeInfo<ImportReviewScopedRollbackIntentEnvelope> Create_ImportReviewScopedRollbackIntentEnvelope(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::ZenviVia.Services.ImportReviewScopedRollbackIntentEnvelope>(options, out JsonTypeInfo<global::ZenviVia.Services.ImportReviewScopedRollbackIntentEnvelope> jsonTypeInfo))
        {
            var objectInfo = new JsonObjectInfoValues<global::ZenviVia.Services.ImportReviewScopedRollbackIntentEnvelope>
            {
                ObjectCreator = static () => new global::ZenviVia.Services.ImportReviewScopedRollbackIntentEnvelope(),
                ObjectWithParameterizedConstructorCreator = null,
                PropertyMetadataInitializer = _ => ImportReviewScopedRollbackIntentEnvelopePropInit(options),
                ConstructorParameterMetadataInitializer = null,
                ConstructorAttributeProviderFactory = static () => typeof(global::ZenviVia.Services.ImportReviewScopedRollbackIntentEnvelope).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                SerializeHandler = ImportReviewScopedRollbackIntentEnvelopeSerializeHandler
            };

            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
            // Null leaves number handling to the options instead of forcing a mode at the type
            // level.
            jsonTypeInfo.NumberHandling = null;
        }

        // Set on both branches, so the returned metadata, including a converter-backed one, names
        // this context as its resolver.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Describes the envelope's two properties. Each has typed getter and setter delegates that
    /// cast the boxed instance, so no reflection is needed to read or assign them.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ImportReviewScopedRollbackIntentEnvelopePropInit(JsonSerializerOptions options)
    {
        // Fixed size of two. The length must equal the number of entries filled below.
        var propertyInfos = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];

        var info0 = new JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::ZenviVia.Services.ImportReviewScopedRollbackIntentEnvelope),
            Converter = null,
            Getter = static obj => ((global::ZenviVia.Services.ImportReviewScopedRollbackIntentEnvelope)obj).IntentHash,
            Setter = static (obj, value) => ((global::ZenviVia.Services.ImportReviewScopedRollbackIntentEnvelope)obj).IntentHash = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "IntentHash",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::ZenviVia.Services.ImportReviewScopedRollbackIntentEnvelope).GetProperty("IntentHash", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };

        propertyInfos[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
        // IntentHash is marked non-nullable for both reading and writing. Under
        // RespectNullableAnnotations, a null hash is therefore rejected on serialize and on
        // deserialize.
        propertyInfos[0].IsGetNullable = false;
        propertyInfos[0].IsSetNullable = false;

        var info1 = new JsonPropertyInfoValues<global::ZenviVia.Services.ImportReviewScopedRollbackIntent>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::ZenviVia.Services.ImportReviewScopedRollbackIntentEnvelope),
            Converter = null,
            Getter = static obj => ((global::ZenviVia.Services.ImportReviewScopedRollbackIntentEnvelope)obj).Intent!,
            Setter = static (obj, value) => ((global::ZenviVia.Services.ImportReviewScopedRollbackIntentEnvelope)obj).Intent = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Intent",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::ZenviVia.Services.ImportReviewScopedRollbackIntentEnvelope).GetProperty("Intent", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::ZenviVia.Services.ImportReviewScopedRollbackIntent), global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };

        // Created without nullability overrides, unlike index 0, so Intent keeps whatever flags
        // CreatePropertyInfo assigns.
        propertyInfos[1] = JsonMetadataServices.CreatePropertyInfo<global::ZenviVia.Services.ImportReviewScopedRollbackIntent>(options, info1);

        return propertyInfos;
    }

    /// <summary>
    /// Writes the envelope as an object with the hash first and the intent nested inline. It calls
    /// the intent writer directly, so the inner object is produced in the same pass.
    /// </summary>
    private void ImportReviewScopedRollbackIntentEnvelopeSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::ZenviVia.Services.ImportReviewScopedRollbackIntentEnvelope? value)
    {
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        writer.WriteString(PropName_IntentHash, value.IntentHash);
        writer.WritePropertyName(PropName_Intent);
        // The property name is written even for a null intent. The intent writer then emits the
        // null literal, so this member is never dropped.
        ImportReviewScopedRollbackIntentSerializeHandler(writer, value.Intent);
        writer.WriteEndObject();
    }

    /// <summary>
    /// Builds the result metadata. The result has no parameterless creator, so deserialization
    /// collects every value into an args array first and constructs the object once at the end.
    /// </summary>
    private JsonTypeInfo<ImportReviewScopedRollbackResult> Create_ImportReviewScopedRollbackResult(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::ZenviVia.Services.ImportReviewScopedRollbackResult>(options, out JsonTypeInfo<global::ZenviVia.Services.ImportReviewScopedRollbackResult> jsonTypeInfo))
        {
            var objectInfo = new JsonObjectInfoValues<global::ZenviVia.Services.ImportReviewScopedRollbackResult>
            {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new global::ZenviVia.Services.ImportReviewScopedRollbackResult((global::System.Int32)args[0], (global::System.Int32)args[1], (global::System.Int32)args[2], (global::System.Int32)args[3], (global::System.Collections.Generic.IReadOnlyList<global::ZenviVia.Services.ImportReviewRollbackRecord>)args[4]) { RemovedChangedTransactions = (global::System.Collections.Generic.IReadOnlyList<global::ZenviVia.Services.ImportReviewChangedTransaction>?)args[5] },
                PropertyMetadataInitializer = _ => ImportReviewScopedRollbackResultPropInit(options),
                ConstructorParameterMetadataInitializer = ImportReviewScopedRollbackResultCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(global::ZenviVia.Services.ImportReviewScopedRollbackResult).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, new global::System.Type[] { typeof(global::System.Int32), typeof(global::System.Int32), typeof(global::System.Int32), typeof(global::System.Int32), typeof(global::System.Collections.Generic.IReadOnlyList<global::ZenviVia.Services.ImportReviewRollbackRecord>) }, modifiers: null),
                SerializeHandler = ImportReviewScopedRollbackResultSerializeHandler
            };

            // CreateObjectInfo combines the creator, the property and constructor-parameter
            // initializers, and the options into one typed JsonTypeInfo.
            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Lists the result's six properties. Reading goes through typed getters, but every setter
    /// throws because the members are init-only. Deserialized values reach the object only through
    /// the creator's args, so anything that assigns through these setters gets
    /// InvalidOperationException.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ImportReviewScopedRollbackResultPropInit(JsonSerializerOptions options)
    {
        // Six entries, filled at indices 0 to 5. The length must match the number assigned below.
        var propertyInfos = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[6];

        var info0 = new JsonPropertyInfoValues<global::System.Int32>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::ZenviVia.Services.ImportReviewScopedRollbackResult),
            Converter = null,
            Getter = static obj => ((global::ZenviVia.Services.ImportReviewScopedRollbackResult)obj).RemovedTransactionCount,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "RemovedTransactionCount",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::ZenviVia.Services.ImportReviewScopedRollbackResult).GetProperty("RemovedTransactionCount", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Int32), global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };

        propertyInfos[0] = JsonMetadataServices.CreatePropertyInfo<global::System.Int32>(options, info0);

        var info1 = new JsonPropertyInfoValues<global::System.Int32>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::ZenviVia.Services.ImportReviewScopedRollbackResult),
            Converter = null,
            Getter = static obj => ((global::ZenviVia.Services.ImportReviewScopedRollbackResult)obj).RemovedBalanceCount,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "RemovedBalanceCount",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::ZenviVia.Services.ImportReviewScopedRollbackResult).GetProperty("RemovedBalanceCount", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Int32), global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };

        propertyInfos[1] = JsonMetadataServices.CreatePropertyInfo<global::System.Int32>(options, info1);

        var info2 = new JsonPropertyInfoValues<global::System.Int32>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::ZenviVia.Services.ImportReviewScopedRollbackResult),
            Converter = null,
            Getter = static obj => ((global::ZenviVia.Services.ImportReviewScopedRollbackResult)obj).RemovedBindingCount,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "RemovedBindingCount",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::ZenviVia.Services.ImportReviewScopedRollbackResult).GetProperty("RemovedBindingCount", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Int32), global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };

        propertyInfos[2] = JsonMetadataServices.CreatePropertyInfo<global::System.Int32>(options, info2);

        var info3 = new JsonPropertyInfoValues<global::System.Int32>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::ZenviVia.Services.ImportReviewScopedRollbackResult),
            Converter = null,
            Getter = static obj => ((global::ZenviVia.Services.ImportReviewScopedRollbackResult)obj).RemovedAccountCount,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "RemovedAccountCount",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::ZenviVia.Services.ImportReviewScopedRollbackResult).GetProperty("RemovedAccountCount", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Int32), global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };

        propertyInfos[3] = JsonMetadataServices.CreatePropertyInfo<global::System.Int32>(options, info3);

        var info4 = new JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::ZenviVia.Services.ImportReviewRollbackRecord>>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::ZenviVia.Services.ImportReviewScopedRollbackResult),
            Converter = null,
            Getter = static obj => ((global::ZenviVia.Services.ImportReviewScopedRollbackResult)obj).UnreversibleRecords!,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "UnreversibleRecords",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::ZenviVia.Services.ImportReviewScopedRollbackResult).GetProperty("UnreversibleRecords", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Collections.Generic.IReadOnlyList<global::ZenviVia.Services.ImportReviewRollbackRecord>), global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };

        propertyInfos[4] = JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyList<global::ZenviVia.Services.ImportReviewRollbackRecord>>(options, info4);
        // Like IntentHash on the envelope, the record list is flagged non-nullable in both
        // directions, so RespectNullableAnnotations turns a null list into an error.
        propertyInfos[4].IsGetNullable = false;
        propertyInfos[4].IsSetNullable = false;

        // RemovedChangedTransactions is the only property here declared nullable. WhenWritingNull
        // drops it from metadata-driven output when null, which mirrors the explicit null check in
        // the result writer.
        var info5 = new JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::ZenviVia.Services.ImportReviewChangedTransaction>?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::ZenviVia.Services.ImportReviewScopedRollbackResult),
            Converter = null,
            Getter = static obj => ((global::ZenviVia.Services.ImportReviewScopedRollbackResult)obj).RemovedChangedTransactions,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "RemovedChangedTransactions",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::ZenviVia.Services.ImportReviewScopedRollbackResult).GetProperty("RemovedChangedTransactions", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Collections.Generic.IReadOnlyList<global::ZenviVia.Services.ImportReviewChangedTransaction>), global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };

        propertyInfos[5] = JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyList<global::ZenviVia.Services.ImportReviewChangedTransaction>?>(options, info5);

        return propertyInfos;
    }

    /// <summary>
    /// Writes the result object: the four counts as JSON numbers, then the record list, then the
    /// changed-transaction list only when present. It serves as the registered fast-path writer and
    /// is also called directly by the intent writer for CompletedResult.
    /// </summary>
    private void ImportReviewScopedRollbackResultSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::ZenviVia.Services.ImportReviewScopedRollbackResult? value)
    {
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        writer.WriteNumber(PropName_RemovedTransactionCount, value.RemovedTransactionCount);
        writer.WriteNumber(PropName_RemovedBalanceCount, value.RemovedBalanceCount);
        writer.WriteNumber(PropName_RemovedBindingCount, value.RemovedBindingCount);
        writer.WriteNumber(PropName_RemovedAccountCount, value.RemovedAccountCount);
        writer.WritePropertyName(PropName_UnreversibleRecords);
        IReadOnlyListImportReviewRollbackRecordSerializeHandler(writer, value.UnreversibleRecords);
        // Hoisted into a local so the getter runs once. A null list leaves the member out,
        // matching the WhenWritingNull setting in the metadata.
        global::System.Collections.Generic.IReadOnlyList<global::ZenviVia.Services.ImportReviewChangedTransaction>? valueRemovedChangedTransactions = value.RemovedChangedTransactions;
        if (valueRemovedChangedTransactions is not null)
        {
            writer.WritePropertyName(PropName_RemovedChangedTransactions);
            IReadOnlyListImportReviewChangedTransactionSerializeHandler(writer, valueRemovedChangedTransactions);
        }
        writer.WriteEndObject();
    }

    /// <summary>
    /// The Position values here index the args array that the creator reads, so reordering or
    /// inserting a parameter must be mirrored in the creator's casts. The last entry is marked
    /// nullable and a member initializer, so the serializer knows it is set after construction
    /// rather than passed to the constructor.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] ImportReviewScopedRollbackResultCtorParamInit()
    {
        return new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                // Each Name matches a property of the same name, which is how the serializer ties
                // a JSON member to its args slot.
                Name = "RemovedTransactionCount",
                ParameterType = typeof(global::System.Int32),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "RemovedBalanceCount",
                ParameterType = typeof(global::System.Int32),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "RemovedBindingCount",
                ParameterType = typeof(global::System.Int32),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "RemovedAccountCount",
                ParameterType = typeof(global::System.Int32),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "UnreversibleRecords",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<global::ZenviVia.Services.ImportReviewRollbackRecord>),
                Position = 4,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "RemovedChangedTransactions",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<global::ZenviVia.Services.ImportReviewChangedTransaction>),
                Position = 5,
                IsNullable = true,
                IsMemberInitializer = true,
            },
        };
    }

    /// <summary>
    /// The same lazy, cached lookup, here for the source account type.
    /// </summary>
    public JsonTypeInfo<ImportReviewSourceAccount> ImportReviewSourceAccount
        => _ImportReviewSourceAccount ??= (JsonTypeInfo<ImportReviewSourceAccount>)Options
            .GetTypeInfo(typeof(ImportReviewSourceAccount));
}
