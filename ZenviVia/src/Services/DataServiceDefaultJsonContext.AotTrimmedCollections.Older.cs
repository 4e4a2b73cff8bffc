using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using ZenviVia.Core;
using Microsoft.Data.Sqlite;

namespace ZenviVia.Services;


// ── JSON serializer context (required for AOT / trimmed builds) ────────────────
// Without a context the serializer falls back to reflection, which NativeAOT
// disables. Nested element types are pulled in by the serializer's transitive
// member walk, so every type reachable from a root listed here belongs.
[JsonSerializable(typeof(ZenviVia.Core.InvoiceStore))]
[JsonSerializable(typeof(DataService.EncMarker))]
[JsonSerializable(typeof(string))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyCollection<DataService.InvoiceProfileParityDto>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyCollection<ZenviVia.Core.InvoiceClient>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyCollection<ZenviVia.Core.Invoice>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyCollection<ZenviVia.Core.InvoiceLine>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyCollection<ZenviVia.Core.InvoicePayment>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyCollection<ZenviVia.Core.InvoiceCredit>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyCollection<ZenviVia.Core.InvoiceAttachment>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyCollection<ZenviVia.Core.RecurringInvoiceTemplate>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyCollection<Business1099PaymentDto>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyCollection<BusinessAssetDto>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyCollection<BusinessMileageTripDto>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyCollection<BusinessMonthlyDto>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyCollection<BusinessSettingDto>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyCollection<ScheduleCMappingDto>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyCollection<Account>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyCollection<AccountBalance>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyCollection<Category>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyCollection<LedgerTransaction>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyCollection<TransactionSplit>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyCollection<TransactionOverride>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyCollection<Loan>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyCollection<Holding>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyCollection<HoldingLot>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyCollection<SecurityPrice>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyCollection<PersonalKeyValueRow>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyCollection<EquityGrant>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyCollection<EquityVest>))]
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyCollection<EquitySale>))]
internal sealed partial class DataServiceDefaultJsonContext : JsonSerializerContext;
