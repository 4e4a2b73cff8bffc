/*
 * Describes to System.Text.Json how to read and write a Holding without reflecting over its
 * members at serialization time. HoldingPropInit builds one JsonPropertyInfo per Holding property.
 * It fills a JsonPropertyInfoValues record with a typed getter, an optional setter and
 * per-property settings, then passes it with the caller's JsonSerializerOptions to
 * JsonMetadataServices.CreatePropertyInfo. The first thirteen entries have setters and round-trip;
 * the last seven are getter-only, so they are written but never assigned on read. Non-nullable
 * reference-typed properties get nullability flags after creation. The attribute list on the class
 * names the root types this context serves.
 */
#pragma warning disable CS0618 // Type or member is obsolete

namespace ZenviVia.Services
{
    using System;
    using System.Buffers;
    using System.Collections.Generic;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Metadata;
    using ZenviVia.Core;

    // The JsonSerializable list names the root types this context provides metadata for:
    // InvoiceStore, EncMarker, string, and read-only collections of invoice, business, account,
    // ledger, holding and equity records. Holding is reached here through
    // IReadOnlyCollection<Holding>. A type dropped from this list gets no metadata from this
    // context.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.15.3008")]
    [JsonSerializable(typeof(global::ZenviVia.Core.InvoiceStore))]
    [JsonSerializable(typeof(global::DataService.EncMarker))]
    [JsonSerializable(typeof(string))]
    [JsonSerializable(typeof(global::System.Collections.Generic.IReadOnlyCollection<global::DataService.InvoiceProfileParityDto>))]
    [JsonSerializable(typeof(global::System.Collections.Generic.IReadOnlyCollection<global::ZenviVia.Core.InvoiceClient>))]
    [JsonSerializable(typeof(global::System.Collections.Generic.IReadOnlyCollection<global::ZenviVia.Core.Invoice>))]
    [JsonSerializable(typeof(global::System.Collections.Generic.IReadOnlyCollection<global::ZenviVia.Core.InvoiceLine>))]
    [JsonSerializable(typeof(global::System.Collections.Generic.IReadOnlyCollection<global::ZenviVia.Core.InvoicePayment>))]
    [JsonSerializable(typeof(global::System.Collections.Generic.IReadOnlyCollection<global::ZenviVia.Core.InvoiceCredit>))]
    [JsonSerializable(typeof(global::System.Collections.Generic.IReadOnlyCollection<global::ZenviVia.Core.InvoiceAttachment>))]
    [JsonSerializable(typeof(global::System.Collections.Generic.IReadOnlyCollection<global::ZenviVia.Core.RecurringInvoiceTemplate>))]
    [JsonSerializable(typeof(global::System.Collections.Generic.IReadOnlyCollection<global::Business1099PaymentDto>))]
    [JsonSerializable(typeof(global::System.Collections.Generic.IReadOnlyCollection<global::BusinessAssetDto>))]
    [JsonSerializable(typeof(global::System.Collections.Generic.IReadOnlyCollection<global::BusinessMileageTripDto>))]
    [JsonSerializable(typeof(global::System.Collections.Generic.IReadOnlyCollection<global::BusinessMonthlyDto>))]
    [JsonSerializable(typeof(global::System.Collections.Generic.IReadOnlyCollection<global::BusinessSettingDto>))]
    [JsonSerializable(typeof(global::System.Collections.Generic.IReadOnlyCollection<global::ScheduleCMappingDto>))]
    [JsonSerializable(typeof(global::System.Collections.Generic.IReadOnlyCollection<global::ZenviVia.Core.Account>))]
    [JsonSerializable(typeof(global::System.Collections.Generic.IReadOnlyCollection<global::ZenviVia.Core.AccountBalance>))]
    [JsonSerializable(typeof(global::System.Collections.Generic.IReadOnlyCollection<global::ZenviVia.Core.Category>))]
    [JsonSerializable(typeof(global::System.Collections.Generic.IReadOnlyCollection<global::ZenviVia.Core.LedgerTransaction>))]
    [JsonSerializable(typeof(global::System.Collections.Generic.IReadOnlyCollection<global::ZenviVia.Core.TransactionSplit>))]
    [JsonSerializable(typeof(global::System.Collections.Generic.IReadOnlyCollection<global::ZenviVia.Core.TransactionOverride>))]
    [JsonSerializable(typeof(global::System.Collections.Generic.IReadOnlyCollection<global::ZenviVia.Core.Loan>))]
    [JsonSerializable(typeof(global::System.Collections.Generic.IReadOnlyCollection<global::ZenviVia.Core.Holding>))]
    [JsonSerializable(typeof(global::System.Collections.Generic.IReadOnlyCollection<global::ZenviVia.Core.HoldingLot>))]
    [JsonSerializable(typeof(global::System.Collections.Generic.IReadOnlyCollection<global::ZenviVia.Core.SecurityPrice>))]
    [JsonSerializable(typeof(global::System.Collections.Generic.IReadOnlyCollection<global::ZenviVia.Core.PersonalKeyValueRow>))]
    [JsonSerializable(typeof(global::System.Collections.Generic.IReadOnlyCollection<global::ZenviVia.Core.EquityGrant>))]
    [JsonSerializable(typeof(global::System.Collections.Generic.IReadOnlyCollection<global::ZenviVia.Core.EquityVest>))]
    [JsonSerializable(typeof(global::System.Collections.Generic.IReadOnlyCollection<global::ZenviVia.Core.EquitySale>))]
    internal sealed partial class DataServiceDefaultJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {

#pragma warning disable IL2026, IL3050
        private static JsonPropertyInfo[] HoldingPropInit(JsonSerializerOptions options)
        {
            // The length 20 must match the number of slots filled below. Adding a Holding property
            // without growing the array throws IndexOutOfRangeException, and a slot left unfilled
            // stays null.
            var properties = new JsonPropertyInfo[20];
            // HoldingId is a writable int. Its converter comes from the options because Converter
            // is null. NumberHandling null defers to the options, so with AllowReadingFromString a
            // JSON "42" would read as 42.
            var info0 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVia.Core.Holding),
                Converter = null,
                Getter = static obj => ((global::ZenviVia.Core.Holding)obj).HoldingId,
                Setter = static (obj, value) => ((global::ZenviVia.Core.Holding)obj).HoldingId = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "HoldingId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZenviVia.Core.Holding).GetProperty("HoldingId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            };
            // The JSON key is PropertyName because JsonPropertyName is null, then passed through
            // options.PropertyNamingPolicy; for example, a camelCase policy turns "HoldingId" into
            // "holdingId".
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
            // AttributeProviderFactory finds the property by name, public or non-public instance
            // binding, exact property type and no index parameters. Renaming or retyping AccountId
            // on Holding without changing this string makes the lookup return null.
            var info1 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVia.Core.Holding),
                Converter = null,
                Getter = static obj => ((global::ZenviVia.Core.Holding)obj).AccountId,
                Setter = static (obj, value) => ((global::ZenviVia.Core.Holding)obj).AccountId = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "AccountId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZenviVia.Core.Holding).GetProperty("AccountId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 1 places AccountId second in written output, directly after HoldingId.
            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);
            // Every getter and setter casts the object to Holding, so passing any other type
            // throws InvalidCastException. Symbol is a writable string.
            var info2 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVia.Core.Holding),
                Converter = null,
                Getter = static obj => ((global::ZenviVia.Core.Holding)obj).Symbol,
                Setter = static (obj, value) => ((global::ZenviVia.Core.Holding)obj).Symbol = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Symbol",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZenviVia.Core.Holding).GetProperty("Symbol", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            // The nullability flags are set after creation because JsonPropertyInfoValues has no
            // field for them.
            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);
            // With options.RespectNullableAnnotations on, serializing a Holding whose Symbol is
            // null throws JsonException. With it off, this flag has no effect.
            properties[2].IsGetNullable = false;
            // With enforcement on, reading "Symbol": null throws instead of storing null. A
            // missing Symbol key is not checked and leaves the value the object was created with.
            properties[2].IsSetNullable = false;
            // Name has the same shape as Symbol: a writable string marked non-nullable after
            // creation.
            var info3 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVia.Core.Holding),
                Converter = null,
                Getter = static obj => ((global::ZenviVia.Core.Holding)obj).Name,
                Setter = static (obj, value) => ((global::ZenviVia.Core.Holding)obj).Name = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Name",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZenviVia.Core.Holding).GetProperty("Name", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 3 keeps Name written right after Symbol.
            properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);
            // Like Symbol, a null Name blocks serialization only when RespectNullableAnnotations
            // is on.
            properties[3].IsGetNullable = false;
            // A JSON null for Name is rejected on read under the same option.
            properties[3].IsSetNullable = false;
            // Quantity is a writable decimal read from a JSON number. A number outside decimal's
            // range fails to convert and the read fails.
            var info4 = new JsonPropertyInfoValues<decimal>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVia.Core.Holding),
                Converter = null,
                Getter = static obj => ((global::ZenviVia.Core.Holding)obj).Quantity,
                Setter = static (obj, value) => ((global::ZenviVia.Core.Holding)obj).Quantity = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Quantity",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZenviVia.Core.Holding).GetProperty("Quantity", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(decimal), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 4.
            properties[4] = JsonMetadataServices.CreatePropertyInfo(options, info4);
            // CostBasisTotal is another writable decimal. On read, only writable entries such as
            // this one take values from JSON; the getter-only entries further down are not
            // restored.
            var info5 = new JsonPropertyInfoValues<decimal>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVia.Core.Holding),
                Converter = null,
                Getter = static obj => ((global::ZenviVia.Core.Holding)obj).CostBasisTotal,
                Setter = static (obj, value) => ((global::ZenviVia.Core.Holding)obj).CostBasisTotal = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CostBasisTotal",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZenviVia.Core.Holding).GetProperty("CostBasisTotal", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(decimal), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 5.
            properties[5] = JsonMetadataServices.CreatePropertyInfo(options, info5);
            // AsOfDate uses the default DateTime converter, which reads and writes ISO 8601
            // strings; a string in another format fails to read.
            var info6 = new JsonPropertyInfoValues<global::System.DateTime>
            {
                // Because DateTime is a non-nullable value type, no nullability flags are set, and
                // a JSON null for AsOfDate fails to convert rather than storing a default.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVia.Core.Holding),
                Converter = null,
                Getter = static obj => ((global::ZenviVia.Core.Holding)obj).AsOfDate,
                Setter = static (obj, value) => ((global::ZenviVia.Core.Holding)obj).AsOfDate = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "AsOfDate",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZenviVia.Core.Holding).GetProperty("AsOfDate", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.DateTime), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 6.
            properties[6] = JsonMetadataServices.CreatePropertyInfo(options, info6);
            // Notes is a writable string, marked non-nullable below like Symbol and Name.
            var info7 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVia.Core.Holding),
                Converter = null,
                Getter = static obj => ((global::ZenviVia.Core.Holding)obj).Notes,
                Setter = static (obj, value) => ((global::ZenviVia.Core.Holding)obj).Notes = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Notes",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZenviVia.Core.Holding).GetProperty("Notes", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 7.
            properties[7] = JsonMetadataServices.CreatePropertyInfo(options, info7);
            // With RespectNullableAnnotations on, a Holding whose Notes is null cannot be
            // serialized.
            properties[7].IsGetNullable = false;
            // Under the same option, "Notes": null in input throws on read.
            properties[7].IsSetNullable = false;
            // AssetClass is a writable string with the same non-null flags.
            var info8 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVia.Core.Holding),
                Converter = null,
                Getter = static obj => ((global::ZenviVia.Core.Holding)obj).AssetClass,
                Setter = static (obj, value) => ((global::ZenviVia.Core.Holding)obj).AssetClass = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "AssetClass",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZenviVia.Core.Holding).GetProperty("AssetClass", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 8.
            properties[8] = JsonMetadataServices.CreatePropertyInfo(options, info8);
            // Null AssetClass blocks writing only when annotations are enforced.
            properties[8].IsGetNullable = false;
            // A JSON null AssetClass is rejected on read under the same option.
            properties[8].IsSetNullable = false;
            // Lots is a List<HoldingLot>. Its elements are read and written through the options'
            // metadata for List<HoldingLot> and HoldingLot. Under the default Replace
            // object-creation handling, the setter swaps in a newly built list rather than adding
            // to the existing one.
            var info9 = new JsonPropertyInfoValues<global::System.Collections.Generic.List<global::ZenviVia.Core.HoldingLot>>
            {
                // An empty JSON array yields an empty list. With annotation enforcement on,
                // "Lots": null fails by the flags set below.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVia.Core.Holding),
                Converter = null,
                Getter = static obj => ((global::ZenviVia.Core.Holding)obj).Lots,
                Setter = static (obj, value) => ((global::ZenviVia.Core.Holding)obj).Lots = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Lots",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZenviVia.Core.Holding).GetProperty("Lots", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.List<global::ZenviVia.Core.HoldingLot>), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 9.
            properties[9] = JsonMetadataServices.CreatePropertyInfo(options, info9);
            // With RespectNullableAnnotations on, a null Lots list blocks serialization.
            properties[9].IsGetNullable = false;
            // Under the same option, a JSON null for Lots is rejected instead of clearing the
            // list.
            properties[9].IsSetNullable = false;
            // CurrentPrice is a writable decimal and the last plain numeric input before the
            // pricing metadata.
            var info10 = new JsonPropertyInfoValues<decimal>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVia.Core.Holding),
                Converter = null,
                Getter = static obj => ((global::ZenviVia.Core.Holding)obj).CurrentPrice,
                Setter = static (obj, value) => ((global::ZenviVia.Core.Holding)obj).CurrentPrice = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CurrentPrice",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZenviVia.Core.Holding).GetProperty("CurrentPrice", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(decimal), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 10.
            properties[10] = JsonMetadataServices.CreatePropertyInfo(options, info10);
            // PriceAsOf is a DateTime?, so JSON null stores null. A null value is written as
            // "PriceAsOf": null unless options.DefaultIgnoreCondition drops nulls.
            var info11 = new JsonPropertyInfoValues<global::System.DateTime?>
            {
                // As a nullable value type, PriceAsOf has no nullability flags; null is valid in
                // both directions.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVia.Core.Holding),
                Converter = null,
                Getter = static obj => ((global::ZenviVia.Core.Holding)obj).PriceAsOf,
                Setter = static (obj, value) => ((global::ZenviVia.Core.Holding)obj).PriceAsOf = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "PriceAsOf",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZenviVia.Core.Holding).GetProperty("PriceAsOf", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.DateTime?), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 11.
            properties[11] = JsonMetadataServices.CreatePropertyInfo(options, info11);
            // PriceSource is a writable string, marked non-nullable below.
            var info12 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVia.Core.Holding),
                Converter = null,
                Getter = static obj => ((global::ZenviVia.Core.Holding)obj).PriceSource,
                Setter = static (obj, value) => ((global::ZenviVia.Core.Holding)obj).PriceSource = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "PriceSource",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZenviVia.Core.Holding).GetProperty("PriceSource", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 12 is the last entry with a setter.
            properties[12] = JsonMetadataServices.CreatePropertyInfo(options, info12);
            // With annotation enforcement on, a null PriceSource blocks serialization.
            properties[12].IsGetNullable = false;
            // Under the same option, a JSON null PriceSource throws on read.
            properties[12].IsSetNullable = false;
            // MarketValue has a null Setter, so it is serialize-only. On read, a "MarketValue" key
            // in the input is skipped and its number discarded.
            var info13 = new JsonPropertyInfoValues<decimal>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVia.Core.Holding),
                Converter = null,
                Getter = static obj => ((global::ZenviVia.Core.Holding)obj).MarketValue,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MarketValue",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZenviVia.Core.Holding).GetProperty("MarketValue", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(decimal), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slots 13 to 19 all have null setters, so a serialize-then-deserialize round trip
            // carries data only through slots 0 to 12.
            properties[13] = JsonMetadataServices.CreatePropertyInfo(options, info13);
            // IsBasisUnconfirmed is a getter-only bool with WhenWritingDefault, so it is omitted
            // when false. When true, it is written as "IsBasisUnconfirmed": true.
            var info14 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVia.Core.Holding),
                Converter = null,
                Getter = static obj => ((global::ZenviVia.Core.Holding)obj).IsBasisUnconfirmed,
                Setter = null,
                IgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "IsBasisUnconfirmed",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZenviVia.Core.Holding).GetProperty("IsBasisUnconfirmed", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Because false produces no key, consumers of this JSON should read a missing
            // IsBasisUnconfirmed as false.
            properties[14] = JsonMetadataServices.CreatePropertyInfo(options, info14);
            // UnrealizedGainLoss is a getter-only decimal?, written as a number or as null. It has
            // no IgnoreCondition, so null appears in output unless the options ignore nulls.
            var info15 = new JsonPropertyInfoValues<decimal?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVia.Core.Holding),
                Converter = null,
                Getter = static obj => ((global::ZenviVia.Core.Holding)obj).UnrealizedGainLoss,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "UnrealizedGainLoss",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZenviVia.Core.Holding).GetProperty("UnrealizedGainLoss", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(decimal?), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 15.
            properties[15] = JsonMetadataServices.CreatePropertyInfo(options, info15);
            // UnrealizedGainLossPct follows the same getter-only decimal? pattern, written as a
            // number or null.
            var info16 = new JsonPropertyInfoValues<decimal?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVia.Core.Holding),
                Converter = null,
                Getter = static obj => ((global::ZenviVia.Core.Holding)obj).UnrealizedGainLossPct,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "UnrealizedGainLossPct",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZenviVia.Core.Holding).GetProperty("UnrealizedGainLossPct", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(decimal?), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 16.
            properties[16] = JsonMetadataServices.CreatePropertyInfo(options, info16);
            // AvgCostPerShare is another getter-only decimal?; any value for it in input JSON is
            // ignored.
            var info17 = new JsonPropertyInfoValues<decimal?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVia.Core.Holding),
                Converter = null,
                Getter = static obj => ((global::ZenviVia.Core.Holding)obj).AvgCostPerShare,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "AvgCostPerShare",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZenviVia.Core.Holding).GetProperty("AvgCostPerShare", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(decimal?), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 17.
            properties[17] = JsonMetadataServices.CreatePropertyInfo(options, info17);
            // HasPrice is a getter-only bool. Unlike IsBasisUnconfirmed, it has no
            // IgnoreCondition, so false is still written.
            var info18 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVia.Core.Holding),
                Converter = null,
                Getter = static obj => ((global::ZenviVia.Core.Holding)obj).HasPrice,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "HasPrice",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZenviVia.Core.Holding).GetProperty("HasPrice", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 18.
            properties[18] = JsonMetadataServices.CreatePropertyInfo(options, info18);
            // HasMultipleLots is a getter-only bool, written whether true or false.
            var info19 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZenviVia.Core.Holding),
                Converter = null,
                Getter = static obj => ((global::ZenviVia.Core.Holding)obj).HasMultipleLots,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "HasMultipleLots",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZenviVia.Core.Holding).GetProperty("HasMultipleLots", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Index 19 fills the last slot of the 20-element array, so no entry stays null before
            // the array is returned.
            properties[19] = JsonMetadataServices.CreatePropertyInfo(options, info19);
            return properties;
        }
#pragma warning restore IL2026, IL3050

    }
}
