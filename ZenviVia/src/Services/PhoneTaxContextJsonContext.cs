using System.Text.Json.Serialization;

namespace ZenviVia.Services;

// Source-generated JSON metadata for the phone tax-context command the DataService pieces read.
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(PhoneTaxContextCommand))]
internal sealed partial class PhoneTaxContextJsonContext : JsonSerializerContext
{
}
