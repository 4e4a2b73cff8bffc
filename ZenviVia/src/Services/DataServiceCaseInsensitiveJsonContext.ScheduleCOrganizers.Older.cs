using System.Collections.Generic;
using System.Text.Json.Serialization;
using ZenviVia.Core;

namespace ZenviVia.Services;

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
internal sealed partial class DataServiceCaseInsensitiveJsonContext : JsonSerializerContext;
