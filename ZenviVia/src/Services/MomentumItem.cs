namespace ZenviVia.Services;

/// <summary>
/// One card on the momentum strip: a win, a milestone or a next step. Kind is "win",
/// "milestone" or "next"; Badge is the short label; Priority orders the cards (higher first);
/// Amount is the money the card is about, when it has one; SourceKey ("goal:7", "account:3")
/// names the record behind it; Topic marks cards that need their own handling
/// ("goal-no-target").
/// </summary>
public class MomentumItem
{
    public string Kind { get; set; } = "";
    public string Badge { get; set; } = "";
    public string Title { get; set; } = "";
    public string Detail { get; set; } = "";
    public string Href { get; set; } = "";
    public int Priority { get; set; }
    public decimal? Amount { get; set; }
    public string SourceKey { get; set; } = "";
    public string Topic { get; set; } = "";
}
