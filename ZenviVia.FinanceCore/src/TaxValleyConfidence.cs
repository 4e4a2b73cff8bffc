using System.Collections.Generic;

namespace ZenviVia.FinanceCore;

/// <summary>Confidence rung for the Tax Valley tool's own results: a level, the inputs that are
/// already strong, the ones worth improving and the assumptions the result rests on.</summary>
public sealed record TaxValleyConfidence(
    string Level,
    IReadOnlyList<string> Strong,
    IReadOnlyList<string> ToImprove,
    IReadOnlyList<string> Assumptions) : IResultConfidence
{
    /// <summary>
    /// Any other Level, including null, gets the rough-estimate text.
    /// </summary>
    public string Headline => Level switch
    {
        "planning-grade" => "Planning-grade — the inputs that shape the low-bracket window are all set.",
        "better" => "Better than a rough estimate — a couple of inputs would sharpen the window.",
        _ => "Rough estimate — the window is running on placeholder figures until you set a plan.",
    };
}
