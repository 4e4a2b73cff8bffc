#nullable disable
namespace ZenviVia.Services
{
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(global::System.Text.Json.JsonSerializerDefaults.Web, WriteIndented = true)]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::ZenviVia.Services.SavedReportStore))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Collections.Generic.List<global::ZenviVia.Services.SignalDismissalRecord>))]
    internal sealed partial class DataServiceWebIndentedJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
