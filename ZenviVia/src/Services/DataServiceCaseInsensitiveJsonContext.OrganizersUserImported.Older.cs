using System.Buffers;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZenviVia.Core;
using Microsoft.Data.Sqlite;

namespace ZenviVia.Services;

// Configures case-insensitive deserialization (data is user-imported) and
// generates source-code deserializers.
[JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true)]
[JsonSerializable(typeof(List<ScheduleCContractorOrganizer>))]
[JsonSerializable(typeof(List<ScheduleCVehicleOrganizer>))]
[JsonSerializable(typeof(List<ScheduleCAssetOrganizer>))]
[JsonSerializable(typeof(ScheduleCHomeOfficeOrganizer))]
[JsonSerializable(typeof(ScheduleCCogsOrganizer))]
[JsonSerializable(typeof(ScheduleCAccrualOrganizer))]
[JsonSerializable(typeof(ScheduleCReturnHandoff))]
[JsonSerializable(typeof(List<MoneyStateImportEvent>))]
[JsonSerializable(typeof(List<PayeeHeuristicJson>))]
internal sealed partial class DataServiceCaseInsensitiveJsonContext : JsonSerializerContext { }
