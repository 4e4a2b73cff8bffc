/*
 * Holds one ranked route suggestion with its text, evidence and threshold. When they are not set,
 * the link defaults to "/" and the action label to "Review".
 */
namespace ZenviVia.Core;

public sealed class HouseholdBasicsQuietRoute
{
    public int Rank { get; set; }
    public string Key { get; set; } = string.Empty;
    public string Room { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Summary { get; set; } = string.Empty;
    public string Evidence { get; set; } = string.Empty;
    public string Href { get; set; } = "/";
    public string ActionLabel { get; set; } = "Review";
    public string Threshold { get; set; } = string.Empty;
}
