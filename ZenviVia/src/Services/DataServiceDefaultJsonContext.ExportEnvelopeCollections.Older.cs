using System.Collections.Generic;
using System.Text.Json.Serialization;
using ZenviVia.Core;

namespace ZenviVia.Services;

/// <summary>
/// System.Text.Json source-generated context for the payloads the
/// export/import envelopes serialize, so the generator emits specialized
/// serializer methods instead of relying on reflection.
/// </summary>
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
