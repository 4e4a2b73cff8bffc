using System.Text.Json.Serialization;
using ZenviVia.Core;
namespace ZenviVia.Services;
public sealed record PersonalKeyValueRow(string Id, string? ValueJson);
public sealed record Business1099PaymentDto(int Id, int Year, string PayerName, string? PayerTin, decimal Amount, DateTime? DatePaid, string? Notes);
public sealed record BusinessAssetDto(int Id, string AssetName, string Category, DateTime PurchaseDate, decimal PurchaseCost, decimal SalvageValue, int UsefulLifeMonths, string? UsefulLifeYears, decimal BusinessUsePercent, DateTime? DisposalDate, decimal? DisposalProceeds, string? Notes);
public sealed record BusinessMileageTripDto(int Id, DateTime TripDate, string FromLocation, string ToLocation, decimal DistanceMiles, decimal IrsRatePerMile, string? Notes);
public sealed record BusinessMonthlyDto(int Year, int Month, decimal BusinessIncome, decimal BusinessExpenses);
public sealed record BusinessSettingDto(int Id);
public sealed record ScheduleCMappingDto(int Id, int CategoryId, string CategoryName, int ScheduleLine, decimal Percent);
public sealed record AccountBalance(int AccountId, string AccountName, string? AccountType, string? AccountSubtype, string? Owner, decimal Balance);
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
[JsonSerializable(typeof(IReadOnlyCollection<Business1099PaymentDto>))]
[JsonSerializable(typeof(IReadOnlyCollection<BusinessAssetDto>))]
[JsonSerializable(typeof(IReadOnlyCollection<BusinessMileageTripDto>))]
[JsonSerializable(typeof(IReadOnlyCollection<BusinessMonthlyDto>))]
[JsonSerializable(typeof(IReadOnlyCollection<BusinessSettingDto>))]
[JsonSerializable(typeof(IReadOnlyCollection<ScheduleCMappingDto>))]
[JsonSerializable(typeof(IReadOnlyCollection<DataService.InvoiceProfileParityDto>))]
[JsonSerializable(typeof(IReadOnlyCollection<InvoiceClient>))]
[JsonSerializable(typeof(IReadOnlyCollection<Invoice>))]
[JsonSerializable(typeof(IReadOnlyCollection<InvoiceLine>))]
[JsonSerializable(typeof(IReadOnlyCollection<InvoicePayment>))]
[JsonSerializable(typeof(IReadOnlyCollection<InvoiceCredit>))]
[JsonSerializable(typeof(IReadOnlyCollection<InvoiceAttachment>))]
[JsonSerializable(typeof(IReadOnlyCollection<RecurringInvoiceTemplate>))]
[JsonSerializable(typeof(InvoiceStore))]
[JsonSerializable(typeof(DataService.EncMarker))]
[JsonSerializable(typeof(string))]
internal sealed partial class DataServiceDefaultJsonContext : JsonSerializerContext
{
}
