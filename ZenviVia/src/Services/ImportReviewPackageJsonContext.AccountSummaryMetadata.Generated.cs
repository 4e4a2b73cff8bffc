/*
 * Supplies the System.Text.Json source-generation metadata and the fast-path writer for
 * ImportReviewAccountSummary, as one part of the partial ImportReviewPackageJsonContext.
 * ImportReviewAccountSummaryPropInit builds a 16-entry property table that binds each serialized
 * property's name and CLR type to compiled getter and setter lambdas, so the serializer can read
 * and write the object without reflection over its members.
 * ImportReviewAccountSummarySerializeHandler writes the same properties directly to a
 * Utf8JsonWriter in the same order, using property-name members and the NullableDateTime type info
 * defined elsewhere in the context. The metadata table and the handler must agree: both write
 * every property except the last three counts, which are left out when they are zero. The file
 * ends with a lazily cached type-info accessor for ImportReviewChangedTransaction, which resolves
 * through the context's Options.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace ZenviVia.Services;

internal sealed partial class ImportReviewPackageJsonContext : JsonSerializerContext
{
    /// <summary>
    /// Builds the property table that the serializer's metadata-driven path uses for
    /// ImportReviewAccountSummary, both for reading and when the fast-path handler is not used.
    /// Each entry is built by CreatePropertyInfo with the property's own CLR type, so numbers,
    /// strings, nullable dates and decimals each get the built-in converter for their type
    /// (Converter is null everywhere). The entries also record the names used in JSON;
    /// JsonPropertyName is null, so the JSON name is the CLR PropertyName as written, subject to
    /// any naming policy in the options. AttributeProviderFactory is only a lambda, so reflection
    /// runs only if something asks for attributes.
    /// </summary>
    private static JsonPropertyInfo[] ImportReviewAccountSummaryPropInit(JsonSerializerOptions options)
    {
        // The size 16 must equal the number of initializer entries or the array expression does
        // not compile, so adding or removing a property means updating this number. Entry order
        // matters beyond that: the nullability settings below refer to entries by index, and
        // keeping the order identical to the handler keeps both paths writing the same JSON
        // layout.
        var info = new JsonPropertyInfo[16]
        {
            JsonMetadataServices.CreatePropertyInfo<string>(options, new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ImportReviewAccountSummary),
                Converter = null,
                Getter = static obj => ((ImportReviewAccountSummary)obj).SourceAccountRef,
                Setter = static (obj, value) => ((ImportReviewAccountSummary)obj).SourceAccountRef = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "SourceAccountRef",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ImportReviewAccountSummary).GetProperty("SourceAccountRef", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), Array.Empty<global::System.Type>(), null),
            }),
            JsonMetadataServices.CreatePropertyInfo<string>(options, new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ImportReviewAccountSummary),
                Converter = null,
                Getter = static obj => ((ImportReviewAccountSummary)obj).DestinationKey,
                Setter = static (obj, value) => ((ImportReviewAccountSummary)obj).DestinationKey = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "DestinationKey",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ImportReviewAccountSummary).GetProperty("DestinationKey", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), Array.Empty<global::System.Type>(), null),
            }),
            JsonMetadataServices.CreatePropertyInfo<int>(options, new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ImportReviewAccountSummary),
                Converter = null,
                Getter = static obj => ((ImportReviewAccountSummary)obj).ReviewedRowCount,
                Setter = static (obj, value) => ((ImportReviewAccountSummary)obj).ReviewedRowCount = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "ReviewedRowCount",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ImportReviewAccountSummary).GetProperty("ReviewedRowCount", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), Array.Empty<global::System.Type>(), null),
            }),
            JsonMetadataServices.CreatePropertyInfo<int>(options, new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ImportReviewAccountSummary),
                Converter = null,
                Getter = static obj => ((ImportReviewAccountSummary)obj).AcceptedRowCount,
                Setter = static (obj, value) => ((ImportReviewAccountSummary)obj).AcceptedRowCount = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "AcceptedRowCount",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ImportReviewAccountSummary).GetProperty("AcceptedRowCount", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), Array.Empty<global::System.Type>(), null),
            }),
            JsonMetadataServices.CreatePropertyInfo<int>(options, new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ImportReviewAccountSummary),
                Converter = null,
                Getter = static obj => ((ImportReviewAccountSummary)obj).IgnoredRowCount,
                Setter = static (obj, value) => ((ImportReviewAccountSummary)obj).IgnoredRowCount = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "IgnoredRowCount",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ImportReviewAccountSummary).GetProperty("IgnoredRowCount", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), Array.Empty<global::System.Type>(), null),
            }),
            JsonMetadataServices.CreatePropertyInfo<int>(options, new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ImportReviewAccountSummary),
                Converter = null,
                Getter = static obj => ((ImportReviewAccountSummary)obj).UnreadableRowCount,
                Setter = static (obj, value) => ((ImportReviewAccountSummary)obj).UnreadableRowCount = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "UnreadableRowCount",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ImportReviewAccountSummary).GetProperty("UnreadableRowCount", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), Array.Empty<global::System.Type>(), null),
            }),
            JsonMetadataServices.CreatePropertyInfo<int>(options, new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ImportReviewAccountSummary),
                Converter = null,
                Getter = static obj => ((ImportReviewAccountSummary)obj).ExactDuplicateCount,
                Setter = static (obj, value) => ((ImportReviewAccountSummary)obj).ExactDuplicateCount = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "ExactDuplicateCount",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ImportReviewAccountSummary).GetProperty("ExactDuplicateCount", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), Array.Empty<global::System.Type>(), null),
            }),
            JsonMetadataServices.CreatePropertyInfo<int>(options, new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ImportReviewAccountSummary),
                Converter = null,
                Getter = static obj => ((ImportReviewAccountSummary)obj).PossibleOverlapCount,
                Setter = static (obj, value) => ((ImportReviewAccountSummary)obj).PossibleOverlapCount = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "PossibleOverlapCount",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ImportReviewAccountSummary).GetProperty("PossibleOverlapCount", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), Array.Empty<global::System.Type>(), null),
            }),
            JsonMetadataServices.CreatePropertyInfo<DateTime?>(options, new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ImportReviewAccountSummary),
                Converter = null,
                Getter = static obj => ((ImportReviewAccountSummary)obj).EarliestDate,
                Setter = static (obj, value) => ((ImportReviewAccountSummary)obj).EarliestDate = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "EarliestDate",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ImportReviewAccountSummary).GetProperty("EarliestDate", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(DateTime?), Array.Empty<global::System.Type>(), null),
            }),
            JsonMetadataServices.CreatePropertyInfo<DateTime?>(options, new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ImportReviewAccountSummary),
                Converter = null,
                Getter = static obj => ((ImportReviewAccountSummary)obj).LatestDate,
                Setter = static (obj, value) => ((ImportReviewAccountSummary)obj).LatestDate = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "LatestDate",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ImportReviewAccountSummary).GetProperty("LatestDate", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(DateTime?), Array.Empty<global::System.Type>(), null),
            }),
            JsonMetadataServices.CreatePropertyInfo<decimal>(options, new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ImportReviewAccountSummary),
                Converter = null,
                Getter = static obj => ((ImportReviewAccountSummary)obj).Inflow,
                Setter = static (obj, value) => ((ImportReviewAccountSummary)obj).Inflow = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Inflow",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ImportReviewAccountSummary).GetProperty("Inflow", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(decimal), Array.Empty<global::System.Type>(), null),
            }),
            JsonMetadataServices.CreatePropertyInfo<decimal>(options, new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ImportReviewAccountSummary),
                Converter = null,
                Getter = static obj => ((ImportReviewAccountSummary)obj).Outflow,
                Setter = static (obj, value) => ((ImportReviewAccountSummary)obj).Outflow = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Outflow",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ImportReviewAccountSummary).GetProperty("Outflow", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(decimal), Array.Empty<global::System.Type>(), null),
            }),
            JsonMetadataServices.CreatePropertyInfo<decimal>(options, new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ImportReviewAccountSummary),
                Converter = null,
                Getter = static obj => ((ImportReviewAccountSummary)obj).SignedNet,
                Setter = static (obj, value) => ((ImportReviewAccountSummary)obj).SignedNet = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "SignedNet",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ImportReviewAccountSummary).GetProperty("SignedNet", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(decimal), Array.Empty<global::System.Type>(), null),
            }),
            JsonMetadataServices.CreatePropertyInfo<int>(options, new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ImportReviewAccountSummary),
                Converter = null,
                Getter = static obj => ((ImportReviewAccountSummary)obj).UnresolvedCategoryCount,
                Setter = static (obj, value) => ((ImportReviewAccountSummary)obj).UnresolvedCategoryCount = value,
                IgnoreCondition = JsonIgnoreCondition.WhenWritingDefault,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "UnresolvedCategoryCount",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ImportReviewAccountSummary).GetProperty("UnresolvedCategoryCount", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), Array.Empty<global::System.Type>(), null),
            }),
            JsonMetadataServices.CreatePropertyInfo<int>(options, new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ImportReviewAccountSummary),
                Converter = null,
                Getter = static obj => ((ImportReviewAccountSummary)obj).TransferAttentionCount,
                Setter = static (obj, value) => ((ImportReviewAccountSummary)obj).TransferAttentionCount = value,
                IgnoreCondition = JsonIgnoreCondition.WhenWritingDefault,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "TransferAttentionCount",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ImportReviewAccountSummary).GetProperty("TransferAttentionCount", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), Array.Empty<global::System.Type>(), null),
            }),
            JsonMetadataServices.CreatePropertyInfo<int>(options, new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ImportReviewAccountSummary),
                Converter = null,
                Getter = static obj => ((ImportReviewAccountSummary)obj).PairedTransferCount,
                Setter = static (obj, value) => ((ImportReviewAccountSummary)obj).PairedTransferCount = value,
                IgnoreCondition = JsonIgnoreCondition.WhenWritingDefault,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "PairedTransferCount",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ImportReviewAccountSummary).GetProperty("PairedTransferCount", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), Array.Empty<global::System.Type>(), null),
            }),
        };

        // Indices 0 and 1 are SourceAccountRef and DestinationKey, the only string entries, and
        // these flags mark them as non-nullable for both reading and writing. With options that
        // respect nullable annotations, the serializer can then refuse a null for either one.
        // Moving either entry in the array without changing these indices would move the flags
        // onto a different property.
        info[0].IsGetNullable = false;
        info[0].IsSetNullable = false;
        info[1].IsGetNullable = false;
        info[1].IsSetNullable = false;

        // The caller receives the array with the two nullability adjustments already applied; the
        // remaining entries keep the defaults from CreatePropertyInfo.
        return info;
    }

    /// <summary>
    /// Fast-path writer that emits the summary straight to the writer, without going through the
    /// per-property table above. It must stay in step with that table: a property added there but
    /// not here would appear in metadata-driven output and be missing from fast-path output. The
    /// property names come from pre-encoded members, so each name is not encoded again on every
    /// write.
    /// </summary>
    private void ImportReviewAccountSummarySerializeHandler(Utf8JsonWriter writer, ImportReviewAccountSummary? value)
    {
        // A null summary becomes the JSON literal null rather than an empty object, so a reader
        // can tell no summary apart from a summary with all counts at zero.
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }
        writer.WriteStartObject();
        // The two string properties are always written; if either holds null at runtime,
        // WriteString emits a JSON null value for it rather than dropping the property.
        writer.WriteString(PropName_SourceAccountRef, value.SourceAccountRef);
        writer.WriteString(PropName_DestinationKey, value.DestinationKey);
        // These six counts are always written, including zero, since their metadata entries use
        // the default ignore condition; a summary with nothing reviewed still carries
        // "ReviewedRowCount":0 and the five counts after it.
        writer.WriteNumber(PropName_ReviewedRowCount, value.ReviewedRowCount);
        writer.WriteNumber(PropName_AcceptedRowCount, value.AcceptedRowCount);
        writer.WriteNumber(PropName_IgnoredRowCount, value.IgnoredRowCount);
        writer.WriteNumber(PropName_UnreadableRowCount, value.UnreadableRowCount);
        writer.WriteNumber(PropName_ExactDuplicateCount, value.ExactDuplicateCount);
        writer.WriteNumber(PropName_PossibleOverlapCount, value.PossibleOverlapCount);
        // Utf8JsonWriter has no overload for a nullable DateTime, so the name is written first and
        // the value is handed to JsonSerializer with the context's NullableDateTime type info. A
        // date that has no value comes out as "EarliestDate":null; the property is never left out.
        writer.WritePropertyName(PropName_EarliestDate);
        JsonSerializer.Serialize(writer, value.EarliestDate, NullableDateTime);
        writer.WritePropertyName(PropName_LatestDate);
        // LatestDate follows the same two-step pattern as EarliestDate, so both date bounds always
        // appear, each either as a date value or as null.
        JsonSerializer.Serialize(writer, value.LatestDate, NullableDateTime);
        // Decimals go out as JSON numbers through WriteNumber, not as quoted strings, since no
        // number handling is set; a negative SignedNet such as -12.50 is written as a plain
        // negative number.
        writer.WriteNumber(PropName_Inflow, value.Inflow);
        writer.WriteNumber(PropName_Outflow, value.Outflow);
        writer.WriteNumber(PropName_SignedNet, value.SignedNet);
        {
            // Each braced block gives its own scope, so the same local name __value can be
            // declared again in the next two blocks. The comparison with default(int) puts the
            // WhenWritingDefault rule from the metadata into effect here: a value of 3 writes
            // "UnresolvedCategoryCount":3, while 0 writes nothing at all.
            var __value = value.UnresolvedCategoryCount;
            if (!EqualityComparer<int>.Default.Equals(default, __value))
            {
                writer.WriteNumber(PropName_UnresolvedCategoryCount, __value);
            }
        }
        {
            // Same rule as the block above: TransferAttentionCount is written only when it is
            // non-zero. Negative values are not the default and are therefore written.
            var __value = value.TransferAttentionCount;
            if (!EqualityComparer<int>.Default.Equals(default, __value))
            {
                writer.WriteNumber(PropName_TransferAttentionCount, __value);
            }
        }
        {
            // PairedTransferCount is also left out at zero. On reading, a missing property means
            // its setter is never called, so the object keeps whatever value it had after
            // construction.
            var __value = value.PairedTransferCount;
            if (!EqualityComparer<int>.Default.Equals(default, __value))
            {
                writer.WriteNumber(PropName_PairedTransferCount, __value);
            }
        }
        // Closes the object opened above; every path past the null check reaches this call, so the
        // output is always a complete JSON object.
        writer.WriteEndObject();
    }

    /// <summary>
    /// Gives callers a typed JsonTypeInfo for ImportReviewChangedTransaction, to pass to
    /// JsonSerializer calls that take type info.
    /// </summary>
    public JsonTypeInfo<ImportReviewChangedTransaction> ImportReviewChangedTransaction
    {
        // The first read asks Options.GetTypeInfo for the metadata and stores it in the backing
        // field; later reads return the stored instance through ??= without resolving again. The
        // cast to the generic JsonTypeInfo throws if the options resolve metadata of another kind
        // for this type.
        get => _ImportReviewChangedTransaction ??= (JsonTypeInfo<ImportReviewChangedTransaction>)Options.GetTypeInfo(typeof(ImportReviewChangedTransaction));
    }
}
