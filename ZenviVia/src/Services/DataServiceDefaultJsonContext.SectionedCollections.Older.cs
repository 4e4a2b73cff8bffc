using System.Collections.Generic;
using System.Text.Json.Serialization;
using ZenviVia.Core;

namespace ZenviVia.Services;

// Source-generated System.Text.Json metadata for the values persisted by this service,
// so reading, writing and removing them never reaches the reflection fallback on an
// AOT/trimmed build. Decrypted JSON blobs round-trip as a raw `string`, and the
// encrypted/plain per-profile markers are written as `DataService.EncMarker`.
[JsonSerializable(typeof(ZenviVia.Core.InvoiceStore))]
[JsonSerializable(typeof(DataService.EncMarker))]
[JsonSerializable(typeof(string))]
// Invoicing: the invoice-profile backup/export shape and every invoicing collection,
// including the recurring-invoice templates.
[JsonSerializable(typeof(IReadOnlyCollection<DataService.InvoiceProfileParityDto>))]
[JsonSerializable(typeof(IReadOnlyCollection<ZenviVia.Core.InvoiceClient>))]
[JsonSerializable(typeof(IReadOnlyCollection<ZenviVia.Core.Invoice>))]
[JsonSerializable(typeof(IReadOnlyCollection<ZenviVia.Core.InvoiceLine>))]
[JsonSerializable(typeof(IReadOnlyCollection<ZenviVia.Core.InvoicePayment>))]
[JsonSerializable(typeof(IReadOnlyCollection<ZenviVia.Core.InvoiceCredit>))]
[JsonSerializable(typeof(IReadOnlyCollection<ZenviVia.Core.InvoiceAttachment>))]
[JsonSerializable(typeof(IReadOnlyCollection<ZenviVia.Core.RecurringInvoiceTemplate>))]
// Business collections, stored through the same plaintext-table protocol as the
// invoicing collections above.
[JsonSerializable(typeof(IReadOnlyCollection<Business1099PaymentDto>))]
[JsonSerializable(typeof(IReadOnlyCollection<BusinessAssetDto>))]
[JsonSerializable(typeof(IReadOnlyCollection<BusinessMileageTripDto>))]
[JsonSerializable(typeof(IReadOnlyCollection<BusinessMonthlyDto>))]
[JsonSerializable(typeof(IReadOnlyCollection<BusinessSettingDto>))]
[JsonSerializable(typeof(IReadOnlyCollection<ScheduleCMappingDto>))]
// Accounts, categories and ledger collections.
[JsonSerializable(typeof(IReadOnlyCollection<Account>))]
[JsonSerializable(typeof(IReadOnlyCollection<AccountBalance>))]
[JsonSerializable(typeof(IReadOnlyCollection<Category>))]
[JsonSerializable(typeof(IReadOnlyCollection<LedgerTransaction>))]
[JsonSerializable(typeof(IReadOnlyCollection<TransactionSplit>))]
[JsonSerializable(typeof(IReadOnlyCollection<TransactionOverride>))]
// Loans, holdings, prices and personal key/value rows.
[JsonSerializable(typeof(IReadOnlyCollection<Loan>))]
[JsonSerializable(typeof(IReadOnlyCollection<Holding>))]
[JsonSerializable(typeof(IReadOnlyCollection<HoldingLot>))]
[JsonSerializable(typeof(IReadOnlyCollection<SecurityPrice>))]
[JsonSerializable(typeof(IReadOnlyCollection<PersonalKeyValueRow>))]
// Equity grants, vests and sales.
[JsonSerializable(typeof(IReadOnlyCollection<EquityGrant>))]
[JsonSerializable(typeof(IReadOnlyCollection<EquityVest>))]
[JsonSerializable(typeof(IReadOnlyCollection<EquitySale>))]
internal sealed partial class DataServiceDefaultJsonContext : JsonSerializerContext {
}
