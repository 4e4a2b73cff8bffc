using System.Text.Json.Serialization;

namespace ZenviVia.Services
{
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase, UnmappedMemberHandling = global::System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow)]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::ZenviVia.Services.ContinuityInboxState))]
    internal sealed partial class ContinuityInboxJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
