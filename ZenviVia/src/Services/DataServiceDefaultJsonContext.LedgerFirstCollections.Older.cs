/*
 * Declares a System.Text.Json source-generated serializer context. At compile time the generator
 * reads the JsonSerializable attributes and emits metadata for each listed type, so JsonSerializer
 * calls given this context can read and write these ledger, investment, equity, invoice and
 * business collections without runtime reflection. The class body stays empty because the
 * generator supplies the members in its own partial part.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using ZenviVia.FinanceCore;
using Konscious.Security.Cryptography;
using Microsoft.Data.Sqlite;
using ZenviVia.Core;

namespace ZenviVia.Services;

// Each attribute makes the generator emit a typed property on the context, named from the type,
// whose JsonTypeInfo can be passed to JsonSerializer. Element types such as Account get metadata
// too, since the generator walks each collection's element type. A type absent from the context's
// attributes has no metadata, so serializing it through this context throws.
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
[JsonSerializable(typeof(ZenviVia.Core.InvoiceStore))]
[JsonSerializable(typeof(DataService.EncMarker))]
[JsonSerializable(typeof(string))]
internal sealed partial class DataServiceDefaultJsonContext : JsonSerializerContext
{
}
