using System.IO.Compression;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using ZenviVia.Core;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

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
internal sealed partial class DataServiceCaseInsensitiveJsonContext : JsonSerializerContext
{
}
