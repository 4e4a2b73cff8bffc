/*
 * Declares a System.Text.Json source-generation context for the data service. Each
 * JsonSerializable attribute asks the compile-time generator to emit serialization metadata for
 * that type. Callers can pass that metadata to JsonSerializer instead of relying on reflection.
 * The class body stays empty because the generator supplies the rest of the partial class.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ZenviVia.Services
{
    // Registering a root type here also generates metadata for the types it reaches through
    // properties and elements, so each collection entry covers its element type too. Collections
    // are declared as IReadOnlyCollection<T>, which System.Text.Json writes as JSON arrays and
    // reads back into a list it creates.
    [JsonSerializable(typeof(ZenviVia.Core.InvoiceStore))]
    [JsonSerializable(typeof(DataService.EncMarker))]
    [JsonSerializable(typeof(string))]
    [JsonSerializable(typeof(IReadOnlyCollection<DataService.InvoiceProfileParityDto>))]
    [JsonSerializable(typeof(IReadOnlyCollection<ZenviVia.Core.InvoiceClient>))]
    [JsonSerializable(typeof(IReadOnlyCollection<ZenviVia.Core.Invoice>))]
    [JsonSerializable(typeof(IReadOnlyCollection<ZenviVia.Core.InvoiceLine>))]
    [JsonSerializable(typeof(IReadOnlyCollection<ZenviVia.Core.InvoicePayment>))]
    [JsonSerializable(typeof(IReadOnlyCollection<ZenviVia.Core.InvoiceCredit>))]
    [JsonSerializable(typeof(IReadOnlyCollection<ZenviVia.Core.InvoiceAttachment>))]
    [JsonSerializable(typeof(IReadOnlyCollection<ZenviVia.Core.RecurringInvoiceTemplate>))]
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
    internal sealed partial class DataServiceDefaultJsonContext : JsonSerializerContext
    {
    }
}
