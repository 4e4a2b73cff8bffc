namespace ZenviVia.Services
{
    using global::System.Text.Json.Serialization;

    [JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
    [JsonSerializable(typeof(LocalCategoryOptionsView))]
    public sealed partial class LocalCategoryOptionsJsonContext : JsonSerializerContext
    {
    }
}
