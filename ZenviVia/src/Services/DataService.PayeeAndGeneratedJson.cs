using System.Text.Json.Serialization;
namespace ZenviVia.Services;

[JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true)]
[JsonSerializable(typeof(System.Collections.Generic.List<ZenviVia.Core.ScheduleCContractorOrganizer>))]
[JsonSerializable(typeof(System.Collections.Generic.List<ZenviVia.Core.ScheduleCVehicleOrganizer>))]
[JsonSerializable(typeof(System.Collections.Generic.List<ZenviVia.Core.ScheduleCAssetOrganizer>))]
[JsonSerializable(typeof(ZenviVia.Core.ScheduleCHomeOfficeOrganizer))]
[JsonSerializable(typeof(ZenviVia.Core.ScheduleCCogsOrganizer))]
[JsonSerializable(typeof(ZenviVia.Core.ScheduleCAccrualOrganizer))]
[JsonSerializable(typeof(ZenviVia.Core.ScheduleCReturnHandoff))]
[JsonSerializable(typeof(System.Collections.Generic.List<ZenviVia.Core.MoneyStateImportEvent>))]
[JsonSerializable(typeof(System.Collections.Generic.List<PayeeHeuristicJson>))]
internal sealed partial class DataServiceCaseInsensitiveJsonContext : JsonSerializerContext{}
