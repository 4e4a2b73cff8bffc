using ZenviVia.Core;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;
using System.Security.Cryptography;

namespace ZenviVia.Services;

#pragma warning disable SEII001 // Third-party data DTOs intentionally retain current public surface while API bindings are canonicalized.

[JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true)]
[JsonSerializable(typeof(List<ScheduleCContractorOrganizer>))]
[JsonSerializable(typeof(List<ScheduleCVehicleOrganizer>)), JsonSerializable(typeof(List<ScheduleCAssetOrganizer>))]
[JsonSerializable(typeof(ScheduleCHomeOfficeOrganizer)), JsonSerializable(typeof(ScheduleCCogsOrganizer)), JsonSerializable(typeof(ScheduleCAccrualOrganizer))]
[JsonSerializable(typeof(ScheduleCReturnHandoff))]
[JsonSerializable(typeof(List<MoneyStateImportEvent>))]
[JsonSerializable(typeof(List<PayeeHeuristicJson>))]
internal sealed partial class DataServiceCaseInsensitiveJsonContext : JsonSerializerContext { }
