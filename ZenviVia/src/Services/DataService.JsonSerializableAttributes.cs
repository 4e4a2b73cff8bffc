/*
 * Declares a System.Text.Json serializer context whose source generator emits metadata for
 * InvoiceStore, DataService.EncMarker, strings and read-only collections of invoice, business,
 * ledger, loan, holding and equity records. JsonSerializer can then read and write these types
 * through this context without runtime reflection.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using ZenviVia.Core;

namespace ZenviVia.Services;

// Each attribute registers one type, and the class is partial because the generator writes its
// body. Collections are registered as IReadOnlyCollection<T>, so calls must use that declared type
// to find metadata. List<T> or arrays of the same elements are separate types that are not listed
// here. A newly persisted type needs its own attribute line.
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
internal sealed partial class DataServiceDefaultJsonContext : JsonSerializerContext;
