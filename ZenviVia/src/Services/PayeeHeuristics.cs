using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZenviVia.Services;

/// <summary>
/// A declarative switchboard that maps a payee/description pattern to a spend-category hint
/// plus an optional sign requirement. Used to auto-categorize transactions without AI.
/// </summary>
/// <param name="Pattern">
/// Regex pattern string (not compiled here).
/// Written as <c>(?i)</c> inline flag + escaped pipe-separated alternatives,
/// e.g. <c>(?i)\bVANGUARD GROUP\b</c>.
/// </param>
/// <param name="CategoryHint">
/// <see cref="Category"/> enum member name, e.g. <c>"Transfer"</c>, <c>"Groceries"</c>.
/// Resolved by caller — helpers never apply anything.
/// </param>
/// <param name="Confidence">
/// One of <c>"strong"</c>, <c>"medium"</c>, or <c>"weak"</c>.
/// </param>
/// <param name="RequiresPositive">True when the heuristic only fires for income/credit (amount > 0).</param>
/// <param name="RequiresNegative">True when the heuristic only fires for spending/debit (amount &lt; 0).</param>
public record PayeeHeuristic(
    string Pattern,
    string CategoryHint,
    string Confidence,
    bool   RequiresPositive = false,
    bool   RequiresNegative = false
);

/// <summary>JSON shape that mirrors <see cref="PayeeHeuristic"/> for deserialisation.</summary>
public class PayeeHeuristicJson
{
    /// <summary>
    /// A missing "pattern" or "categoryHint" key deserialises to an empty string, not null.
    /// </summary>
    [JsonPropertyName("pattern")]        public string Pattern        { get; set; } = "";
    [JsonPropertyName("categoryHint")]   public string CategoryHint   { get; set; } = "";
    /// <summary>
    /// Omitting "confidence" yields "medium", unlike the empty defaults on the other strings.
    /// </summary>
    [JsonPropertyName("confidence")]     public string Confidence     { get; set; } = "medium";
    /// <summary>
    /// Missing sign flags deserialise as false, so by default the rule fires for either sign of
    /// amount.
    /// </summary>
    [JsonPropertyName("requiresPositive")] public bool RequiresPositive { get; set; }
    [JsonPropertyName("requiresNegative")] public bool RequiresNegative { get; set; }
}

/// <summary>
/// A single heuristic evaluation result. Category is <c>null</c> when no heuristic fired.
/// </summary>
/// <param name="CategoryId"><c>0</c> when no category resolved by the caller.</param>
/// <param name="CategoryName"><c>null</c> when no category resolved.</param>
/// <param name="Confidence"><c>"strong"</c>, <c>"medium"</c>, or <c>"weak"</c>.</param>
/// <param name="Pattern">Pattern that produced the hint.</param>
public record HeuristicMatch(
    int    CategoryId,
    string? CategoryName,
    string Confidence,
    string Pattern
);

/// <summary>
/// A persisted payee-name display override. The mapping is intentionally inert:
/// callers may resolve a normalized payee into <see cref="DisplayName"/> only
/// after their existing truth/category logic is finished.
/// </summary>
public class PayeeRename
{
    /// <summary>
    /// Pattern and DisplayName default to empty rather than null.
    /// </summary>
    public string Pattern { get; set; } = "";
    public string DisplayName { get; set; } = "";
    /// <summary>
    /// Until set, UsageCount is 0 and both timestamps are DateTime.MinValue.
    /// </summary>
    public int UsageCount { get; set; }
    public DateTime LastSeen { get; set; }
    public DateTime CreatedAt { get; set; }
}
