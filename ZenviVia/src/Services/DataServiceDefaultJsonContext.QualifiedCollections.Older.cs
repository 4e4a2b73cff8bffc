#pragma warning disable CS0618

namespace ZenviVia.Services;

// Three types are registered directly: InvoiceStore, EncMarker and string. Every other entry is
// registered as an IReadOnlyCollection<T>. The generator also produces metadata for each element
// type T that a collection entry reaches. On deserialization, System.Text.Json fills an
// IReadOnlyCollection<T> target with a concrete List<T>, so callers must not expect any other
// collection class back. The declared type passed at serialization time has to match one of these
// entries exactly. For example, a List<Account> value is serialized as
// IReadOnlyCollection<Account> only when that interface type is the one given.
[System.Text.Json.Serialization.JsonSerializable(typeof(ZenviVia.Core.InvoiceStore))]
[System.Text.Json.Serialization.JsonSerializable(typeof(DataService.EncMarker))]
[System.Text.Json.Serialization.JsonSerializable(typeof(string))]
[System.Text.Json.Serialization.JsonSerializable(typeof(System.Collections.Generic.IReadOnlyCollection<DataService.InvoiceProfileParityDto>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(System.Collections.Generic.IReadOnlyCollection<ZenviVia.Core.InvoiceClient>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(System.Collections.Generic.IReadOnlyCollection<ZenviVia.Core.Invoice>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(System.Collections.Generic.IReadOnlyCollection<ZenviVia.Core.InvoiceLine>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(System.Collections.Generic.IReadOnlyCollection<ZenviVia.Core.InvoicePayment>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(System.Collections.Generic.IReadOnlyCollection<ZenviVia.Core.InvoiceCredit>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(System.Collections.Generic.IReadOnlyCollection<ZenviVia.Core.InvoiceAttachment>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(System.Collections.Generic.IReadOnlyCollection<ZenviVia.Core.RecurringInvoiceTemplate>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(System.Collections.Generic.IReadOnlyCollection<Business1099PaymentDto>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(System.Collections.Generic.IReadOnlyCollection<BusinessAssetDto>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(System.Collections.Generic.IReadOnlyCollection<BusinessMileageTripDto>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(System.Collections.Generic.IReadOnlyCollection<BusinessMonthlyDto>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(System.Collections.Generic.IReadOnlyCollection<BusinessSettingDto>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(System.Collections.Generic.IReadOnlyCollection<ScheduleCMappingDto>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(System.Collections.Generic.IReadOnlyCollection<Account>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(System.Collections.Generic.IReadOnlyCollection<AccountBalance>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(System.Collections.Generic.IReadOnlyCollection<Category>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(System.Collections.Generic.IReadOnlyCollection<LedgerTransaction>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(System.Collections.Generic.IReadOnlyCollection<TransactionSplit>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(System.Collections.Generic.IReadOnlyCollection<TransactionOverride>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(System.Collections.Generic.IReadOnlyCollection<Loan>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(System.Collections.Generic.IReadOnlyCollection<Holding>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(System.Collections.Generic.IReadOnlyCollection<HoldingLot>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(System.Collections.Generic.IReadOnlyCollection<SecurityPrice>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(System.Collections.Generic.IReadOnlyCollection<PersonalKeyValueRow>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(System.Collections.Generic.IReadOnlyCollection<EquityGrant>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(System.Collections.Generic.IReadOnlyCollection<EquityVest>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(System.Collections.Generic.IReadOnlyCollection<EquitySale>))]
internal sealed partial class DataServiceDefaultJsonContext : System.Text.Json.Serialization.JsonSerializerContext
{
}
