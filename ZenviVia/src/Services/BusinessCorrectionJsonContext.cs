namespace ZenviVia.Services
{
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::ZenviVia.Services.BusinessRecordCorrection))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::ZenviVia.Services.BusinessCorrectionReceipt))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::ZenviVia.Services.BusinessCorrectionIntent))]
    internal partial class BusinessCorrectionJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
