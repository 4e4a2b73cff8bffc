using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZenviVia.Services;

/// <summary>
/// Native AOT / trim-safe System.Text.Json context for the local-budget
/// planning wire contract.
/// </summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(LocalBudgetPlanView))]
public sealed partial class LocalBudgetJsonContext : JsonSerializerContext
{
}
