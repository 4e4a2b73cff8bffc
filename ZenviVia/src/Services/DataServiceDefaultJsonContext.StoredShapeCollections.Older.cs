/*
 * Registers types with the System.Text.Json source generator, so that serialization through this
 * context uses metadata built at compile time instead of runtime reflection. Each attribute adds
 * generated type information for one type, and the generator also covers the types reachable
 * through that type's properties.
 */
using System.Text.Json.Serialization;
using ZenviVia.Core;

namespace ZenviVia.Services;

// Collections are registered as IReadOnlyCollection<T>, so a value must be serialized under that
// declared type to use this metadata, and deserializing one yields a List<T> behind the interface.
// A type missing from this list has no metadata in the context, so a call through the context for
// it fails at runtime rather than at build time. The class must stay partial because the generator
// supplies its body.
[JsonSerializable(typeof(InvoiceStore))]
[JsonSerializable(typeof(DataService.EncMarker))]
[JsonSerializable(typeof(string))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyCollection<DataService.InvoiceProfileParityDto>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyCollection<InvoiceClient>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyCollection<Invoice>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyCollection<InvoiceLine>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyCollection<InvoicePayment>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyCollection<InvoiceCredit>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyCollection<InvoiceAttachment>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyCollection<RecurringInvoiceTemplate>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyCollection<Business1099PaymentDto>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyCollection<BusinessAssetDto>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyCollection<BusinessMileageTripDto>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyCollection<BusinessMonthlyDto>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyCollection<BusinessSettingDto>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyCollection<ScheduleCMappingDto>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyCollection<Account>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyCollection<AccountBalance>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyCollection<Category>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyCollection<LedgerTransaction>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyCollection<TransactionSplit>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyCollection<TransactionOverride>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyCollection<Loan>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyCollection<Holding>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyCollection<HoldingLot>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyCollection<SecurityPrice>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyCollection<PersonalKeyValueRow>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyCollection<EquityGrant>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyCollection<EquityVest>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyCollection<EquitySale>))]
internal sealed partial class DataServiceDefaultJsonContext : JsonSerializerContext
{
}
