/*
 * Declares a source-generated System.Text.Json context, so the JSON metadata for each listed type
 * is built at compile time rather than found by reflection at run time. The class is partial with
 * an empty body because the generator supplies its members. It covers read-only collections of
 * ledger, investment, equity, invoice and business records, plus InvoiceStore,
 * DataService.EncMarker and string.
 */
using ZenviVia.Core;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ZenviVia.Services;

// Metadata is looked up by the exact declared type, so a value serialized as List<Account> rather
// than IReadOnlyCollection<Account> needs its own entry here, or the serializer throws. Element
// and member types are generated along with each listed type.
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
[JsonSerializable(typeof(IReadOnlyCollection<InvoiceClient>))]
[JsonSerializable(typeof(IReadOnlyCollection<Invoice>))]
[JsonSerializable(typeof(IReadOnlyCollection<InvoiceLine>))]
[JsonSerializable(typeof(IReadOnlyCollection<InvoicePayment>))]
[JsonSerializable(typeof(IReadOnlyCollection<InvoiceCredit>))]
[JsonSerializable(typeof(IReadOnlyCollection<InvoiceAttachment>))]
[JsonSerializable(typeof(IReadOnlyCollection<RecurringInvoiceTemplate>))]
[JsonSerializable(typeof(IReadOnlyCollection<BusinessMonthlyDto>))]
[JsonSerializable(typeof(IReadOnlyCollection<BusinessSettingDto>))]
[JsonSerializable(typeof(IReadOnlyCollection<Business1099PaymentDto>))]
[JsonSerializable(typeof(IReadOnlyCollection<BusinessAssetDto>))]
[JsonSerializable(typeof(IReadOnlyCollection<BusinessMileageTripDto>))]
[JsonSerializable(typeof(IReadOnlyCollection<ScheduleCMappingDto>))]
[JsonSerializable(typeof(IReadOnlyCollection<DataService.InvoiceProfileParityDto>))]
[JsonSerializable(typeof(InvoiceStore))]
[JsonSerializable(typeof(DataService.EncMarker))]
[JsonSerializable(typeof(string))]
internal sealed partial class DataServiceDefaultJsonContext : JsonSerializerContext;
