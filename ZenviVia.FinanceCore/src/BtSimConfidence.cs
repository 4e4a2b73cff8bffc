using System.Collections.Generic;

namespace ZenviVia.FinanceCore;

/// <summary>Confidence layer for the BT promo-cliff compare: which inputs are solid (Strong), which would sharpen the
/// answer (ToImprove), and the assumptions behind it.</summary>
public sealed record BtSimConfidence(
    string Level,                       // "planning-grade" | "better" | "estimate"
    IReadOnlyList<string> Strong,
    IReadOnlyList<string> ToImprove,
    IReadOnlyList<string> Assumptions) : IResultConfidence
{
    /// <summary>
    /// Matching is exact and case-sensitive; any unrecognised Level falls through to the
    /// rough-estimate headline.
    /// </summary>
    public string Headline => Level switch
    {
        "planning-grade" => "Planning-grade — the retirement plan behind this comparison has the inputs that move the answer.",
        "better" => "Better than a rough estimate — a few retirement inputs would sharpen it.",
        _ => "Rough estimate — this comparison uses a retirement plan that is still on placeholder figures.",
    };
}
