/*
 * One payee rule as read from JSON, each property bound to a camelCase key; missing strings stay
 * empty and missing sign flags stay false.
 */
using System.Text.Json.Serialization;

public sealed class PayeeHeuristicJson
{
    [JsonPropertyName("pattern")]
    public string Pattern { get; set; } = string.Empty;

    [JsonPropertyName("categoryHint")]
    public string CategoryHint { get; set; } = string.Empty;

    [JsonPropertyName("confidence")]
    public string Confidence { get; set; } = string.Empty;

    [JsonPropertyName("requiresPositive")]
    public bool RequiresPositive { get; set; }

    [JsonPropertyName("requiresNegative")]
    public bool RequiresNegative { get; set; }
}
