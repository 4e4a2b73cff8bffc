namespace ZenviVia.Services;

/// <summary>Source-generated JSON metadata for every type the
/// invoice storage and DataService backup serialize.</summary>
// The storage format: the InvoiceStore plus the DataService encryption-envelope
// marker and every type the backup format carries.
[System.Text.Json.Serialization.JsonSerializable(typeof(ZenviVia.Core.InvoiceStore))]
[System.Text.Json.Serialization.JsonSerializable(typeof(DataService.EncMarker))]
[System.Text.Json.Serialization.JsonSerializable(typeof(string))]
[System.Text.Json.Serialization.JsonSerializable(typeof(IReadOnlyCollection<DataService.InvoiceProfileParityDto>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(IReadOnlyCollection<ZenviVia.Core.InvoiceClient>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(IReadOnlyCollection<ZenviVia.Core.Invoice>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(IReadOnlyCollection<ZenviVia.Core.InvoiceLine>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(IReadOnlyCollection<ZenviVia.Core.InvoicePayment>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(IReadOnlyCollection<ZenviVia.Core.InvoiceCredit>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(IReadOnlyCollection<ZenviVia.Core.InvoiceAttachment>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(IReadOnlyCollection<ZenviVia.Core.RecurringInvoiceTemplate>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(IReadOnlyCollection<Business1099PaymentDto>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(IReadOnlyCollection<BusinessAssetDto>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(IReadOnlyCollection<BusinessMileageTripDto>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(IReadOnlyCollection<BusinessMonthlyDto>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(IReadOnlyCollection<BusinessSettingDto>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(IReadOnlyCollection<ScheduleCMappingDto>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(IReadOnlyCollection<Account>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(IReadOnlyCollection<AccountBalance>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(IReadOnlyCollection<Category>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(IReadOnlyCollection<LedgerTransaction>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(IReadOnlyCollection<TransactionSplit>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(IReadOnlyCollection<TransactionOverride>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(IReadOnlyCollection<Loan>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(IReadOnlyCollection<Holding>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(IReadOnlyCollection<HoldingLot>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(IReadOnlyCollection<SecurityPrice>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(IReadOnlyCollection<PersonalKeyValueRow>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(IReadOnlyCollection<EquityGrant>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(IReadOnlyCollection<EquityVest>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(IReadOnlyCollection<EquitySale>))]
internal sealed partial class DataServiceDefaultJsonContext : System.Text.Json.Serialization.JsonSerializerContext;
