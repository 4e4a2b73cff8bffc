#nullable enable
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZenviVia.Services;

[JsonSourceGenerationOptions(
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(PhoneCapacityView))]
[JsonSerializable(typeof(PhoneSetAsidePreview))]
public sealed partial class PhoneCapacityJsonContext : JsonSerializerContext;
