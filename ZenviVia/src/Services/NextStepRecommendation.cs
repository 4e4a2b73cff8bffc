namespace ZenviVia.Services;

/// <summary>
/// The one next step the overview recommends (IndexModel.BuildNextStepRecommendation). None() is
/// the empty read: HasRecommendation false, so no attention line or link is shown.
/// </summary>
public sealed class NextStepRecommendation
{
    public bool HasRecommendation { get; init; }
    public string Kicker { get; init; } = "";
    public string Title { get; init; } = "";
    public string Body { get; init; } = "";
    public string Href { get; init; } = "";
    public string CtaLabel { get; init; } = "";
    public string Tone { get; init; } = "";
    public string Lead { get; init; } = "";
    public string Room { get; init; } = "";

    public static NextStepRecommendation None() => new();
}
