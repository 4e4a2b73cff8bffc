using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ZenviVia.Services;

/// <summary>
/// AOT-safe System.Text.Json metadata for the typed DataService envelope
/// (the invoice DTOs etc.).
/// </summary>
[JsonSerializable(typeof(ZenviVia.Core.InvoiceStore))]
[JsonSerializable(typeof(DataService.EncMarker))]
[JsonSerializable(typeof(string))]
// Invoice types.
[JsonSerializable(typeof(IReadOnlyCollection<DataService.InvoiceProfileParityDto>))]
[JsonSerializable(typeof(IReadOnlyCollection<ZenviVia.Core.InvoiceClient>))]
[JsonSerializable(typeof(IReadOnlyCollection<ZenviVia.Core.Invoice>))]
[JsonSerializable(typeof(IReadOnlyCollection<ZenviVia.Core.InvoiceLine>))]
[JsonSerializable(typeof(IReadOnlyCollection<ZenviVia.Core.InvoicePayment>))]
[JsonSerializable(typeof(IReadOnlyCollection<ZenviVia.Core.InvoiceCredit>))]
[JsonSerializable(typeof(IReadOnlyCollection<ZenviVia.Core.InvoiceAttachment>))]
[JsonSerializable(typeof(IReadOnlyCollection<ZenviVia.Core.RecurringInvoiceTemplate>))]
// Business/Schedule C types.
[JsonSerializable(typeof(IReadOnlyCollection<Business1099PaymentDto>))]
[JsonSerializable(typeof(IReadOnlyCollection<BusinessAssetDto>))]
[JsonSerializable(typeof(IReadOnlyCollection<BusinessMileageTripDto>))]
[JsonSerializable(typeof(IReadOnlyCollection<BusinessMonthlyDto>))]
[JsonSerializable(typeof(IReadOnlyCollection<BusinessSettingDto>))]
[JsonSerializable(typeof(IReadOnlyCollection<ScheduleCMappingDto>))]
// Ledger types.
[JsonSerializable(typeof(IReadOnlyCollection<Account>))]
[JsonSerializable(typeof(IReadOnlyCollection<AccountBalance>))]
[JsonSerializable(typeof(IReadOnlyCollection<Category>))]
[JsonSerializable(typeof(IReadOnlyCollection<LedgerTransaction>))]
[JsonSerializable(typeof(IReadOnlyCollection<TransactionSplit>))]
[JsonSerializable(typeof(IReadOnlyCollection<TransactionOverride>))]
[JsonSerializable(typeof(IReadOnlyCollection<Loan>))]
// Investment types.
[JsonSerializable(typeof(IReadOnlyCollection<Holding>))]
[JsonSerializable(typeof(IReadOnlyCollection<HoldingLot>))]
// Personal key/value and equity types.
[JsonSerializable(typeof(IReadOnlyCollection<PersonalKeyValueRow>))]
[JsonSerializable(typeof(IReadOnlyCollection<EquityGrant>))]
[JsonSerializable(typeof(IReadOnlyCollection<EquityVest>))]
[JsonSerializable(typeof(IReadOnlyCollection<EquitySale>))]
[JsonSerializable(typeof(IReadOnlyCollection<SecurityPrice>))]
internal sealed partial class DataServiceDefaultJsonContext : JsonSerializerContext { }
