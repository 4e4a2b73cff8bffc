using System.Text.Json;
using System.Text.Json.Serialization;
using ZenviVia.Core;

namespace ZenviVia.Services;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(LocalScheduleCReadinessView))]
public sealed partial class LocalScheduleCReadinessJsonContext : JsonSerializerContext;
