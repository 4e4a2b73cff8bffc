using System.Collections.Generic;
using System.Text.Json.Serialization;
using ZenviVia.Core;

namespace ZenviVia.Services;

// Source-generated JSON context for the shapes DataService serializes, so they
// don't drag in the reflection-based serializer under IL trimming. Only the
// exact shapes this service uses are registered. A registered context THROWS
// (doesn't fall back to reflection) on any type it doesn't know.
[JsonSerializable(typeof(ZenviVia.Core.InvoiceStore))]
[JsonSerializable(typeof(DataService.EncMarker))]
[JsonSerializable(typeof(string))]
[JsonSerializable(typeof(IReadOnlyCollection<DataService.InvoiceProfileParityDto>))]
[JsonSerializable(typeof(IReadOnlyCollection<ZenviVia.Core.InvoiceClient>))]
[JsonSerializable(typeof(IReadOnlyCollection<ZenviVia.Core.Invoice>))]
[JsonSerializable(typeof(IReadOnlyCollection<ZenviVia.Core.InvoiceLine>))]
[JsonSerializable(typeof(IReadOnlyCollection<ZenviVia.Core.InvoicePayment>))]
[JsonSerializable(typeof(IReadOnlyCollection<ZenviVia.Core.InvoiceCredit>))]
[JsonSerializable(typeof(IReadOnlyCollection<ZenviVia.Core.InvoiceAttachment>))]
[JsonSerializable(typeof(IReadOnlyCollection<ZenviVia.Core.RecurringInvoiceTemplate>))]
[JsonSerializable(typeof(IReadOnlyCollection<Business1099PaymentDto>))]
[JsonSerializable(typeof(IReadOnlyCollection<BusinessAssetDto>))]
[JsonSerializable(typeof(IReadOnlyCollection<BusinessMileageTripDto>))]
[JsonSerializable(typeof(IReadOnlyCollection<BusinessMonthlyDto>))]
[JsonSerializable(typeof(IReadOnlyCollection<BusinessSettingDto>))]
[JsonSerializable(typeof(IReadOnlyCollection<ScheduleCMappingDto>))]
[JsonSerializable(typeof(IReadOnlyCollection<ZenviVia.Core.Account>))]
[JsonSerializable(typeof(IReadOnlyCollection<ZenviVia.Core.AccountBalance>))]
[JsonSerializable(typeof(IReadOnlyCollection<ZenviVia.Core.Category>))]
[JsonSerializable(typeof(IReadOnlyCollection<ZenviVia.Core.LedgerTransaction>))]
[JsonSerializable(typeof(IReadOnlyCollection<ZenviVia.Core.TransactionSplit>))]
[JsonSerializable(typeof(IReadOnlyCollection<ZenviVia.Core.TransactionOverride>))]
[JsonSerializable(typeof(IReadOnlyCollection<ZenviVia.Core.Loan>))]
[JsonSerializable(typeof(IReadOnlyCollection<ZenviVia.Core.Holding>))]
[JsonSerializable(typeof(IReadOnlyCollection<ZenviVia.Core.HoldingLot>))]
[JsonSerializable(typeof(IReadOnlyCollection<ZenviVia.Core.SecurityPrice>))]
[JsonSerializable(typeof(IReadOnlyCollection<PersonalKeyValueRow>))]
[JsonSerializable(typeof(IReadOnlyCollection<ZenviVia.Core.EquityGrant>))]
[JsonSerializable(typeof(IReadOnlyCollection<ZenviVia.Core.EquityVest>))]
[JsonSerializable(typeof(IReadOnlyCollection<ZenviVia.Core.EquitySale>))]
internal sealed partial class DataServiceDefaultJsonContext : JsonSerializerContext
{
}
