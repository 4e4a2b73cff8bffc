namespace ZenviVia.Services;

using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;
using ZenviVia.Core;

// Case-insensitive JSON options for the read paths.
[JsonSerializable(typeof(List<ScheduleCContractorOrganizer>))]
[JsonSerializable(typeof(List<ScheduleCVehicleOrganizer>))]
[JsonSerializable(typeof(List<ScheduleCAssetOrganizer>))]
[JsonSerializable(typeof(ScheduleCHomeOfficeOrganizer))]
[JsonSerializable(typeof(ScheduleCCogsOrganizer))]
[JsonSerializable(typeof(ScheduleCAccrualOrganizer))]
[JsonSerializable(typeof(ScheduleCReturnHandoff))]
[JsonSerializable(typeof(List<MoneyStateImportEvent>))]
[JsonSerializable(typeof(List<PayeeHeuristicJson>))]
[JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true)]
internal sealed partial class DataServiceCaseInsensitiveJsonContext : JsonSerializerContext { }
