using System.Text.Json.Serialization;

namespace ZenviVia.Services;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(LocalRecordsView))]
[JsonSerializable(typeof(LocalOverviewView))]
public sealed partial class LocalRecordsJsonContext : JsonSerializerContext
{
}
