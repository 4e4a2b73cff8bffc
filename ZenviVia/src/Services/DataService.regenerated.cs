/*
 * Declares a System.Text.Json source-generation context whose attributes make the compiler
 * generate serialization metadata for the listed types, so JSON reads and writes through it need
 * no runtime reflection. The class body is empty and partial because the generator supplies the
 * implementation. Registered roots are an invoice store, an EncMarker record, plain strings, and
 * read-only collections of finance, investment, business and invoice records.
 */
using System.Collections.Generic;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZenviVia.Core;
using ZenviVia.FinanceCore;
using Konscious.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace ZenviVia.Services;

// Each attribute registers one root type; types those roots reach through their properties get
// metadata too. Lookups are keyed by the exact declared type, so a caller serializing a
// List<Account> or an array instead of IReadOnlyCollection<Account> finds no metadata here, and
// the call fails until that type gets its own entry.
[JsonSerializable(typeof(ZenviVia.Core.InvoiceStore))]
[JsonSerializable(typeof(DataService.EncMarker))]
[JsonSerializable(typeof(string))]
[JsonSerializable(typeof(IReadOnlyCollection<EquitySale>))]
[JsonSerializable(typeof(IReadOnlyCollection<EquityVest>))]
[JsonSerializable(typeof(IReadOnlyCollection<EquityGrant>))]
[JsonSerializable(typeof(IReadOnlyCollection<PersonalKeyValueRow>))]
[JsonSerializable(typeof(IReadOnlyCollection<SecurityPrice>))]
[JsonSerializable(typeof(IReadOnlyCollection<HoldingLot>))]
[JsonSerializable(typeof(IReadOnlyCollection<Holding>))]
[JsonSerializable(typeof(IReadOnlyCollection<Loan>))]
[JsonSerializable(typeof(IReadOnlyCollection<TransactionOverride>))]
[JsonSerializable(typeof(IReadOnlyCollection<TransactionSplit>))]
[JsonSerializable(typeof(IReadOnlyCollection<LedgerTransaction>))]
[JsonSerializable(typeof(IReadOnlyCollection<Category>))]
[JsonSerializable(typeof(IReadOnlyCollection<AccountBalance>))]
[JsonSerializable(typeof(IReadOnlyCollection<Account>))]
[JsonSerializable(typeof(IReadOnlyCollection<ScheduleCMappingDto>))]
[JsonSerializable(typeof(IReadOnlyCollection<BusinessSettingDto>))]
[JsonSerializable(typeof(IReadOnlyCollection<BusinessMonthlyDto>))]
[JsonSerializable(typeof(IReadOnlyCollection<BusinessMileageTripDto>))]
[JsonSerializable(typeof(IReadOnlyCollection<BusinessAssetDto>))]
[JsonSerializable(typeof(IReadOnlyCollection<Business1099PaymentDto>))]
[JsonSerializable(typeof(IReadOnlyCollection<ZenviVia.Core.RecurringInvoiceTemplate>))]
[JsonSerializable(typeof(IReadOnlyCollection<ZenviVia.Core.InvoiceAttachment>))]
[JsonSerializable(typeof(IReadOnlyCollection<ZenviVia.Core.InvoiceCredit>))]
[JsonSerializable(typeof(IReadOnlyCollection<ZenviVia.Core.InvoicePayment>))]
[JsonSerializable(typeof(IReadOnlyCollection<ZenviVia.Core.InvoiceLine>))]
[JsonSerializable(typeof(IReadOnlyCollection<ZenviVia.Core.Invoice>))]
[JsonSerializable(typeof(IReadOnlyCollection<ZenviVia.Core.InvoiceClient>))]
[JsonSerializable(typeof(IReadOnlyCollection<DataService.InvoiceProfileParityDto>))]
internal sealed partial class DataServiceDefaultJsonContext : JsonSerializerContext
{
}
