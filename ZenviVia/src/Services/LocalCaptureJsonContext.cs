using System.Text.Json.Serialization;

namespace ZenviVia.Services;

/// <summary>
/// Source-generated <see cref="JsonSerializerContext"/> for the local-capture view types
/// (notes, mileage trips and receipts, each with its item array). Property names are
/// written in camelCase.
/// </summary>
[JsonSerializable(typeof(LocalNotesView))]
[JsonSerializable(typeof(LocalMileageTripsView))]
[JsonSerializable(typeof(LocalReceiptsView))]
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
public sealed partial class LocalCaptureJsonContext : JsonSerializerContext
{
}
