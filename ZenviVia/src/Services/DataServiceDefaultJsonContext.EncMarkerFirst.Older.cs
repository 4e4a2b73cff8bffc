/*
 * Declares a System.Text.Json source-generated serializer context, whose serialization metadata
 * the generator emits into the other half of this partial class at compile time. Each
 * JsonSerializable attribute registers one root type, so this context can serialize or deserialize
 * only the listed types and the types reachable from them. Most entity rows are registered as
 * IReadOnlyCollection of each type, while the encryption marker, plain strings and the invoice
 * store are registered as single values.
 */
using System.Text.Json.Serialization;

namespace ZenviVia.Services;

// A persisted type must be added here as its own attribute, because this context holds no metadata
// for an unlisted type and the serializer cannot use it.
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
[JsonSerializable(typeof(ZenviVia.Core.InvoiceStore))]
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
