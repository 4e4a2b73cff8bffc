namespace ZenviVia.Services
{
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptions(UnmappedMemberHandling = global::System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow)]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::ZenviVia.Services.ExpenseReceiptStore))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::ZenviVia.Services.ExpenseReceiptIntent))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Collections.Generic.IReadOnlyCollection<global::ZenviVia.Services.ExpenseReceipt>))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Collections.Generic.IReadOnlyCollection<global::ZenviVia.Services.ExpenseReceiptBinding>))]
    public sealed partial class ExpenseReceiptJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
