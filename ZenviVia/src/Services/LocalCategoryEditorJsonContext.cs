namespace ZenviVia.Services;

[global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase, UnmappedMemberHandling = global::System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow)]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::ZenviVia.Services.LocalCategoryCreateCommand))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::ZenviVia.Services.LocalCategoryRemoveCommand))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::ZenviVia.Services.LocalCategoryEditorView))]
public sealed partial class LocalCategoryEditorJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
{
}
