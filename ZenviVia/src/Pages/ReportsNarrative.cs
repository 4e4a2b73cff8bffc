/*
 * Declares immutable records for one highlighted figure and one change item. It also declares a
 * mutable ReportNarrative holder with headline text, evidence and privacy lines, an evidence flag,
 * a next step and a list of items.
 */
using ZenviVia.Services;
using ZenviVia.FinanceCore.Ledger;

namespace ZenviVia.Pages;

/// <summary>
/// A single highlighted datum.
/// </summary>
public sealed record ReportInsightDatum(string Label, decimal Amount, string Tone);

/// <summary>
/// An item in the "What changed" leading list.
/// </summary>
public sealed record ReportChangeLeadItem(string Label, string Value, string Detail, string Tone);

public class ReportNarrative
{
    public bool          HasEvidence   { get; set; }
    public string        Kicker        { get; set; } = "";
    public string        Title         { get; set; } = "";
    public string        Lead          { get; set; } = "";
    public string        EvidenceLine  { get; set; } = "";
    public string        PrivacyLine   { get; set; } = "";
    /// <summary>
    /// NextStep and Items start as new instances, so readers get empty values rather than null
    /// before they are filled.
    /// </summary>
    public ReportNarrativeNextStep             NextStep     { get; set; } = new();
    public List<ReportNarrativeItem>           Items        { get; set; } = new();
}
