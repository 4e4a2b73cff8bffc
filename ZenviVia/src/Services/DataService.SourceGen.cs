/*
 * Supplies System.Text.Json metadata and writers for EquityVest and Holding so they can be
 * serialized without reflecting over their members at run time. EquityVestPropInit describes each
 * EquityVest property with typed getters and setters. EquityVestSerializeHandler writes an
 * EquityVest straight to a Utf8JsonWriter using the PropName_ names and the NullableDecimal type
 * info. The Holding property resolves Holding metadata through Options once and caches it;
 * Create_Holding builds that metadata unless a converter registered in the options takes over.
 */
using System;
using ZenviVia.Core;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace ZenviVia.Services;

/// <summary>
/// Source-generated JSON context for DataService.
/// </summary>
internal sealed partial class DataServiceDefaultJsonContext : JsonSerializerContext
{
    /// <summary>
    /// Builds the nine EquityVest property descriptors, each bound to the given options. The array
    /// slot order follows declaration order, so adding or removing a property means resizing the
    /// array and renumbering the later slots.
    /// </summary>
    private static JsonPropertyInfo[] EquityVestPropInit(JsonSerializerOptions options)
    {
        // The length must equal the number of descriptors filled in below; a mismatch leaves a
        // null slot or throws IndexOutOfRangeException.
        JsonPropertyInfo[] properties = new JsonPropertyInfo[9];

        // Converter is null here and on every descriptor below, so the converter comes from the
        // options for the property's type. AttributeProviderFactory finds the property by name and
        // exact type through reflection only when its attributes are asked for.
        JsonPropertyInfoValues<int> info = new JsonPropertyInfoValues<int>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(EquityVest),
            Converter = null,
            Getter = static obj => ((EquityVest)obj).VestId,
            Setter = static (obj, value) => ((EquityVest)obj).VestId = value,
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "VestId",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(EquityVest).GetProperty("VestId", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(int), System.Array.Empty<Type>(), null),
        };
        // CreatePropertyInfo turns the plain descriptor values into a JsonPropertyInfo tied to
        // these options.
        properties[0] = JsonMetadataServices.CreatePropertyInfo<int>(options, info);
        JsonPropertyInfoValues<int> info1 = new JsonPropertyInfoValues<int>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(EquityVest),
            Converter = null,
            Getter = static obj => ((EquityVest)obj).GrantId,
            Setter = static (obj, value) => ((EquityVest)obj).GrantId = value,
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "GrantId",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(EquityVest).GetProperty("GrantId", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(int), System.Array.Empty<Type>(), null),
        };
        properties[1] = JsonMetadataServices.CreatePropertyInfo<int>(options, info1);
        JsonPropertyInfoValues<DateTime> info2 = new JsonPropertyInfoValues<DateTime>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(EquityVest),
            Converter = null,
            Getter = static obj => ((EquityVest)obj).VestDate,
            Setter = static (obj, value) => ((EquityVest)obj).VestDate = value,
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "VestDate",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(EquityVest).GetProperty("VestDate", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(DateTime), System.Array.Empty<Type>(), null),
        };
        properties[2] = JsonMetadataServices.CreatePropertyInfo<DateTime>(options, info2);
        JsonPropertyInfoValues<decimal> info3 = new JsonPropertyInfoValues<decimal>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(EquityVest),
            Converter = null,
            Getter = static obj => ((EquityVest)obj).Shares,
            Setter = static (obj, value) => ((EquityVest)obj).Shares = value,
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "Shares",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(EquityVest).GetProperty("Shares", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(decimal), System.Array.Empty<Type>(), null),
        };
        properties[3] = JsonMetadataServices.CreatePropertyInfo<decimal>(options, info3);
        // FmvAtVest is decimal?, so a missing fair market value round-trips as JSON null rather
        // than zero.
        JsonPropertyInfoValues<decimal?> info4 = new JsonPropertyInfoValues<decimal?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(EquityVest),
            Converter = null,
            Getter = static obj => ((EquityVest)obj).FmvAtVest,
            Setter = static (obj, value) => ((EquityVest)obj).FmvAtVest = value,
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "FmvAtVest",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(EquityVest).GetProperty("FmvAtVest", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(decimal?), System.Array.Empty<Type>(), null),
        };
        properties[4] = JsonMetadataServices.CreatePropertyInfo<decimal?>(options, info4);
        JsonPropertyInfoValues<decimal> info5 = new JsonPropertyInfoValues<decimal>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(EquityVest),
            Converter = null,
            Getter = static obj => ((EquityVest)obj).SharesWithheld,
            Setter = static (obj, value) => ((EquityVest)obj).SharesWithheld = value,
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "SharesWithheld",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(EquityVest).GetProperty("SharesWithheld", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(decimal), System.Array.Empty<Type>(), null),
        };
        properties[5] = JsonMetadataServices.CreatePropertyInfo<decimal>(options, info5);
        JsonPropertyInfoValues<string> info6 = new JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(EquityVest),
            Converter = null,
            Getter = static obj => ((EquityVest)obj).Notes,
            Setter = static (obj, value) => ((EquityVest)obj).Notes = value,
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "Notes",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(EquityVest).GetProperty("Notes", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(string), System.Array.Empty<Type>(), null),
        };
        // Notes is a plain string, unlike the two nullable decimals, so it gets the extra
        // nullability flags that follow.
        properties[6] = JsonMetadataServices.CreatePropertyInfo<string>(options, info6);
        // Both flags mark Notes as non-nullable, so when the options respect nullable annotations
        // a null Notes is rejected on write and on read; with that option off they have no effect.
        properties[6].IsGetNullable = false;
        properties[6].IsSetNullable = false;
        // NetShares has a getter and no setter, so it appears in written JSON but reading JSON
        // cannot assign it.
        JsonPropertyInfoValues<decimal> info7 = new JsonPropertyInfoValues<decimal>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(EquityVest),
            Converter = null,
            Getter = static obj => ((EquityVest)obj).NetShares,
            Setter = null,
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "NetShares",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(EquityVest).GetProperty("NetShares", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(decimal), System.Array.Empty<Type>(), null),
        };
        properties[7] = JsonMetadataServices.CreatePropertyInfo<decimal>(options, info7);
        // OrdinaryIncome is likewise read-only and nullable: it is written, possibly as null, and
        // never set from input.
        JsonPropertyInfoValues<decimal?> info8 = new JsonPropertyInfoValues<decimal?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(EquityVest),
            Converter = null,
            Getter = static obj => ((EquityVest)obj).OrdinaryIncome,
            Setter = null,
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "OrdinaryIncome",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(EquityVest).GetProperty("OrdinaryIncome", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(decimal?), System.Array.Empty<Type>(), null),
        };
        properties[8] = JsonMetadataServices.CreatePropertyInfo<decimal?>(options, info8);
        return properties;
    }
    /// <summary>
    /// Writes an EquityVest as one JSON object with its properties in a fixed order, without going
    /// through the property descriptors above.
    /// </summary>
    private void EquityVestSerializeHandler(Utf8JsonWriter writer, EquityVest? value)
    {
        // A null vest becomes the JSON literal null rather than an empty object.
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }
        writer.WriteStartObject();
        writer.WriteNumber(PropName_VestId, value.VestId);
        writer.WriteNumber(PropName_GrantId, value.GrantId);
        // WriteString with a DateTime emits an ISO 8601 string, for example "2024-03-15T00:00:00".
        writer.WriteString(PropName_VestDate, value.VestDate);
        writer.WriteNumber(PropName_Shares, value.Shares);
        // Utf8JsonWriter has no WriteNumber overload for decimal?, so the name is written first
        // and the value goes through the NullableDecimal type info, which writes either a number
        // or null.
        writer.WritePropertyName(PropName_FmvAtVest);
        JsonSerializer.Serialize(writer, value.FmvAtVest, NullableDecimal);
        writer.WriteNumber(PropName_SharesWithheld, value.SharesWithheld);
        // Passing a null Notes to WriteString writes the literal null, even though the descriptor
        // marks Notes as non-nullable.
        writer.WriteString(PropName_Notes, value.Notes);
        // The computed NetShares value is written on every call, though EquityVestPropInit gives
        // it no setter.
        writer.WriteNumber(PropName_NetShares, value.NetShares);
        // Same two-step pattern as FmvAtVest, for the nullable OrdinaryIncome.
        writer.WritePropertyName(PropName_OrdinaryIncome);
        JsonSerializer.Serialize(writer, value.OrdinaryIncome, NullableDecimal);
        writer.WriteEndObject();
    }
    /// <summary>
    /// ??= resolves the Holding metadata through Options on first access and reuses the cached
    /// _Holding on later calls.
    /// </summary>
    public JsonTypeInfo<Holding> Holding => _Holding ??= (JsonTypeInfo<Holding>)Options.GetTypeInfo(typeof(Holding));
    /// <summary>
    /// Returns the metadata for Holding bound to the given options.
    /// </summary>
    private JsonTypeInfo<Holding> Create_Holding(JsonSerializerOptions options)
    {
        // When the options carry a runtime custom converter for Holding,
        // TryGetTypeInfoForRuntimeCustomConverter returns metadata built on it, and the object
        // metadata below is skipped.
        if (!TryGetTypeInfoForRuntimeCustomConverter<Holding>(options, out JsonTypeInfo<Holding> jsonTypeInfo))
        {
            // Holding is built through its parameterless constructor, and no constructor
            // parameters are described.
            JsonObjectInfoValues<Holding> info = new()
            {
                 ObjectCreator = () => new Holding(),
                 ObjectWithParameterizedConstructorCreator = null,
                 PropertyMetadataInitializer = _ => HoldingPropInit(options),
                 ConstructorParameterMetadataInitializer = null,
                 ConstructorAttributeProviderFactory = static () => typeof(Holding).GetConstructor(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, System.Array.Empty<Type>(), null),
                 SerializeHandler = HoldingSerializeHandler
            };
            // HoldingSerializeHandler is passed as the direct writer, the same approach
            // EquityVestSerializeHandler takes for EquityVest.
            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<Holding>(options, info);
            // Null means Holding sets no number handling of its own.
            jsonTypeInfo.NumberHandling = null;
        }
        // Runs on both branches, so whether the metadata came from a custom converter or was built
        // here, this context is recorded as the resolver that produced it.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
}
