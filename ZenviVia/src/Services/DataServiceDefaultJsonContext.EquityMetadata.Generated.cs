using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using ZenviVia.Core;

namespace ZenviVia.Services;

#nullable disable annotations

[JsonSerializable(typeof(InvoiceStore))]
[JsonSerializable(typeof(DataService.EncMarker))]
[JsonSerializable(typeof(string))]
[JsonSerializable(typeof(IReadOnlyCollection<DataService.InvoiceProfileParityDto>))]
[JsonSerializable(typeof(IReadOnlyCollection<InvoiceClient>))]
[JsonSerializable(typeof(IReadOnlyCollection<Invoice>))]
[JsonSerializable(typeof(IReadOnlyCollection<InvoiceLine>))]
[JsonSerializable(typeof(IReadOnlyCollection<InvoicePayment>))]
[JsonSerializable(typeof(IReadOnlyCollection<InvoiceCredit>))]
[JsonSerializable(typeof(IReadOnlyCollection<InvoiceAttachment>))]
[JsonSerializable(typeof(IReadOnlyCollection<RecurringInvoiceTemplate>))]
[JsonSerializable(typeof(IReadOnlyCollection<Business1099PaymentDto>))]
[JsonSerializable(typeof(IReadOnlyCollection<BusinessAssetDto>))]
[JsonSerializable(typeof(IReadOnlyCollection<BusinessMileageTripDto>))]
[JsonSerializable(typeof(IReadOnlyCollection<BusinessMonthlyDto>))]
[JsonSerializable(typeof(IReadOnlyCollection<BusinessSettingDto>))]
[JsonSerializable(typeof(IReadOnlyCollection<ScheduleCMappingDto>))]
[JsonSerializable(typeof(IReadOnlyCollection<Account>))]
[JsonSerializable(typeof(IReadOnlyCollection<AccountBalance>))]
[JsonSerializable(typeof(IReadOnlyCollection<Category>))]
[JsonSerializable(typeof(IReadOnlyCollection<LedgerTransaction>))]
[JsonSerializable(typeof(IReadOnlyCollection<TransactionSplit>))]
[JsonSerializable(typeof(IReadOnlyCollection<TransactionOverride>))]
[JsonSerializable(typeof(IReadOnlyCollection<Loan>))]
[JsonSerializable(typeof(IReadOnlyCollection<Holding>))]
[JsonSerializable(typeof(IReadOnlyCollection<HoldingLot>))]
[JsonSerializable(typeof(IReadOnlyCollection<SecurityPrice>))]
[JsonSerializable(typeof(IReadOnlyCollection<PersonalKeyValueRow>))]
[JsonSerializable(typeof(IReadOnlyCollection<EquityGrant>))]
[JsonSerializable(typeof(IReadOnlyCollection<EquityVest>))]
[JsonSerializable(typeof(IReadOnlyCollection<EquitySale>))]
[GeneratedCode("System.Text.Json.SourceGeneration", "10.0.15.3008")]
internal sealed partial class DataServiceDefaultJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
{
#region EquityVest
    public JsonTypeInfo<EquityVest> EquityVest
    {
        get => _EquityVest ??= (JsonTypeInfo<EquityVest>)Options.GetTypeInfo(typeof(EquityVest));
    }

    private JsonTypeInfo<EquityVest> Create_EquityVest(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<EquityVest>(options, out JsonTypeInfo<EquityVest> jsonTypeInfo))
        {
            JsonObjectInfoValues<EquityVest> objectInfo = new()
            {
                ObjectCreator = static () => new EquityVest(),
                ObjectWithParameterizedConstructorCreator = null,
                PropertyMetadataInitializer = _ => EquityVestPropInit(options),
                ConstructorParameterMetadataInitializer = null,
                ConstructorAttributeProviderFactory = static () => typeof(EquityVest).GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, global::System.Array.Empty<global::System.Type>(), null),
                SerializeHandler = EquityVestSerializeHandler
            };

            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<EquityVest>(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
#endregion

#region EquitySale
    private JsonTypeInfo<EquitySale> Create_EquitySale(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<EquitySale>(options, out JsonTypeInfo<EquitySale> jsonTypeInfo))
        {
            JsonObjectInfoValues<EquitySale> objectInfo = new()
            {
                ObjectCreator = static () => new EquitySale(),
                ObjectWithParameterizedConstructorCreator = null,
                PropertyMetadataInitializer = _ => EquitySalePropInit(options),
                ConstructorParameterMetadataInitializer = null,
                ConstructorAttributeProviderFactory = static () => typeof(EquitySale).GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, global::System.Array.Empty<global::System.Type>(), null),
                SerializeHandler = EquitySaleSerializeHandler
            };

            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<EquitySale>(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    private static JsonPropertyInfo[] EquitySalePropInit(JsonSerializerOptions options)
    {
        JsonPropertyInfo[] properties = new JsonPropertyInfo[8];

        JsonPropertyInfoValues<int> info0 = new()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(EquitySale),
            Converter = null,
            Getter = static obj => ((EquitySale)obj).SaleId,
            Setter = static (obj, value) => ((EquitySale)obj).SaleId = value,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "SaleId",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(EquitySale).GetProperty("SaleId", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null)
        };
        properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);

        JsonPropertyInfoValues<int> info1 = new()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(EquitySale),
            Converter = null,
            Getter = static obj => ((EquitySale)obj).GrantId,
            Setter = static (obj, value) => ((EquitySale)obj).GrantId = value,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "GrantId",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(EquitySale).GetProperty("GrantId", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null)
        };
        properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);

        JsonPropertyInfoValues<string> info2 = new()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(EquitySale),
            Converter = null,
            Getter = static obj => ((EquitySale)obj).Ticker,
            Setter = static (obj, value) => ((EquitySale)obj).Ticker = value,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Ticker",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(EquitySale).GetProperty("Ticker", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
        };
        properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);
        properties[2].IsGetNullable = false;
        properties[2].IsSetNullable = false;

        JsonPropertyInfoValues<global::System.DateTime> info3 = new()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(EquitySale),
            Converter = null,
            Getter = static obj => ((EquitySale)obj).SaleDate,
            Setter = static (obj, value) => ((EquitySale)obj).SaleDate = value,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "SaleDate",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(EquitySale).GetProperty("SaleDate", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(global::System.DateTime), global::System.Array.Empty<global::System.Type>(), null)
        };
        properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);

        JsonPropertyInfoValues<decimal> info4 = new()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(EquitySale),
            Converter = null,
            Getter = static obj => ((EquitySale)obj).Shares,
            Setter = static (obj, value) => ((EquitySale)obj).Shares = value,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Shares",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(EquitySale).GetProperty("Shares", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(decimal), global::System.Array.Empty<global::System.Type>(), null)
        };
        properties[4] = JsonMetadataServices.CreatePropertyInfo(options, info4);

        JsonPropertyInfoValues<decimal> info5 = new()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(EquitySale),
            Converter = null,
            Getter = static obj => ((EquitySale)obj).PricePerShare,
            Setter = static (obj, value) => ((EquitySale)obj).PricePerShare = value,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "PricePerShare",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(EquitySale).GetProperty("PricePerShare", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(decimal), global::System.Array.Empty<global::System.Type>(), null)
        };
        properties[5] = JsonMetadataServices.CreatePropertyInfo(options, info5);

        JsonPropertyInfoValues<string> info6 = new()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(EquitySale),
            Converter = null,
            Getter = static obj => ((EquitySale)obj).Notes,
            Setter = static (obj, value) => ((EquitySale)obj).Notes = value,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Notes",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(EquitySale).GetProperty("Notes", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
        };
        properties[6] = JsonMetadataServices.CreatePropertyInfo(options, info6);
        properties[6].IsGetNullable = false;
        properties[6].IsSetNullable = false;

        JsonPropertyInfoValues<decimal> info7 = new()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(EquitySale),
            Converter = null,
            Getter = static obj => ((EquitySale)obj).Proceeds,
            Setter = null,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Proceeds",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(EquitySale).GetProperty("Proceeds", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(decimal), global::System.Array.Empty<global::System.Type>(), null)
        };
        properties[7] = JsonMetadataServices.CreatePropertyInfo(options, info7);

        return properties;
    }

    private void EquitySaleSerializeHandler(Utf8JsonWriter writer, EquitySale value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        writer.WriteNumber(PropName_SaleId, value.SaleId);
        writer.WriteNumber(PropName_GrantId, value.GrantId);
        writer.WriteString(PropName_Ticker, value.Ticker);
        writer.WriteString(PropName_SaleDate, value.SaleDate);
        writer.WriteNumber(PropName_Shares, value.Shares);
        writer.WriteNumber(PropName_PricePerShare, value.PricePerShare);
        writer.WriteString(PropName_Notes, value.Notes);
        writer.WriteNumber(PropName_Proceeds, value.Proceeds);
        writer.WriteEndObject();
    }
#endregion
}
