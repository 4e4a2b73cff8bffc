using System.Text.Json;
using System.Text.Json.Serialization;
using ZenviVia.Core;

namespace ZenviVia.Services;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow)]
[JsonSerializable(typeof(PhoneBusinessCommand))]
[JsonSerializable(typeof(PhoneBusinessPreparation))]
public sealed partial class PhoneBusinessJsonContext : JsonSerializerContext;
