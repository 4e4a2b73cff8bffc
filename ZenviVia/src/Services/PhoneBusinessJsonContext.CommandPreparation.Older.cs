namespace ZenviVia.Services;

using ZenviVia.Core;
using System.Text.Json;
using System.Text.Json.Serialization;

[JsonSerializable(typeof(PhoneBusinessCommand))]
[JsonSerializable(typeof(PhoneBusinessPreparation))]
[JsonSourceGenerationOptions(
    UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
public sealed partial class PhoneBusinessJsonContext : JsonSerializerContext
{
}
