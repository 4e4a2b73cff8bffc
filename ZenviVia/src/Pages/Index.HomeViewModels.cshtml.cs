using System.Text.Json;
using ZenviVia.FinanceCore;
using ZenviVia.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace ZenviVia.Pages;

/// <summary>One item in the "What's next" action feed.</summary>
public class ActionItem
{
    public string Source { get; set; } = "";
    public string Title { get; set; } = "";
    public string Detail { get; set; } = "";
    public string Urgency { get; set; } = "info"; // "overdue", "warn", "info"
    public string Href { get; set; } = "";
    public DateTime? Deadline { get; set; }
}

/// <summary>One item in the "sooner than you think" upcoming-consequences card.</summary>
public class UpcomingItem
{
    public DateTime When { get; set; }
    public string Title { get; set; } = "";
    public string Detail { get; set; } = "";
    public string Href { get; set; } = "";
    public string Icon { get; set; } = "•";
    public int DaysUntil { get; set; }
}

/// <summary>A gentle rhythm suggestion — something the app notices you haven't done in a while.</summary>
public class RhythmItem
{
    public int Priority { get; set; }
    public string Title { get; set; } = "";
    public string Detail { get; set; } = "";
    public string Href { get; set; } = "";
    public string CtaLabel { get; set; } = "";
    public string Icon { get; set; } = "pin"; // "pin", "calendar", "book"
}

/// <summary>
/// A standing projection of a plan. The landing-page Monte Carlo run uses <c>N = 1000, SEED = 42</c>,
/// and that run is the view's recorded decision proof. Where a plan's inputs
/// cannot be estimated (a nil anchor, an implausible contribution rate) or a run cannot be marked,
/// nothing is estimated and nothing is displayed: the rest of the view still renders around the absence.
/// </summary>
public class RetirementSnapshot
{
    public const string NeedsRetirementDataText =
        "Your spending target is saved, but the plan has no retirement savings or contributions yet, so there is nothing to project.";

    public bool IsConfigured { get; set; }

    /// <summary>Set when the plan cannot be projected for a reason the member can act on.</summary>
    public string? UnavailableReason { get; set; }

    public decimal SuccessProbability { get; set; }
    public decimal? MedianNestEggAtRetirement { get; set; }
    public int PlanningAge { get; set; }

    /// <summary>How long the Roth reshuffle before retirement runs, so the heading can say when to expect it can be acted on.</summary>
    public int TaxValleyYears { get; set; }

    /// <summary>The plan has a dollar target but no savings or contributions yet. Only genuinely empty retirement inputs get this state:
    /// an implausible contribution rate or invalid optional age is still a bad plan and surfaces as <see cref="UnavailableReason"/>.</summary>
    public bool NeedsRetirementData { get; set; }

    /// <summary>
    /// Whether this premise can be richly projected too. A nil primary birthday or implausible spending target means there is no projection
    /// to ask for; the copy then points at the one way forward instead of offering a disabled Monte Carlo.
    /// </summary>
    public static bool ProjectionAvailable(RetirementInputs inputs)
        => HasPlanTarget(inputs)
        && inputs.HasRetirementData
        && SocialSecurityInputValidation.Assess(inputs).CanEstimate;

    /// <summary>
    /// A zero or negative spending target or age counts as no plan at all.
    /// </summary>
    public static bool HasPlanTarget(RetirementInputs inputs) => inputs.AnnualSpendingToday > 0 && inputs.PrimaryCurrentAge > 0;

    /// <summary>
    /// Build this view's projection snapshot for the standing plan. The one run uses <c>N = 1000, SEED = 42</c>, and it is the
    /// view's decision proof: the probability readout, the median nest egg, and both charts all read that same distribution.
    /// Malformed inputs (nil anchor, implausible contribution rate) degrade gracefully into an inert snapshot, never a throw.
    /// </summary>
    public static RetirementSnapshot Build(DataService data, out MonteCarloResult? monteCarlo)
    {
        var snapshot = new RetirementSnapshot();
        monteCarlo = null;
        var inputs = data.LoadRetirementInputs();
        // Without a spending target and age the snapshot stays fully inert: not configured, no
        // reason, and not flagged as needing data.
        if (!HasPlanTarget(inputs)) return snapshot;
        // This check comes before the Social Security assessment, so an empty plan shows the
        // "needs data" state rather than an estimation error.
        if (!inputs.HasRetirementData)
        {
            snapshot.NeedsRetirementData = true;
            return snapshot;
        }

        var ssAssessment = SocialSecurityInputValidation.Assess(inputs);
        if (!ssAssessment.CanEstimate)
        {
            snapshot.UnavailableReason = ssAssessment.Summary;
            return snapshot;
        }

        try
        {
            // The fixed seed of 42 with 1000 runs makes the same saved inputs give the same
            // distribution on every load, so the probability, median and charts stay stable
            // between visits.
            var result = data.RunMonteCarlo(inputs, 1000, 42, false);
            snapshot.IsConfigured = true;
            snapshot.SuccessProbability = result.SuccessProbability;
            snapshot.MedianNestEggAtRetirement = RetirementPoint.From(inputs).MedianIn(result);
            snapshot.PlanningAge = inputs.PlanningAge;
            snapshot.PastClaimNotices = SocialSecurityInputValidation.PastClaimNotices(inputs);
            snapshot.PastClaimCaptions = SocialSecurityInputValidation.PastClaimCaptions(inputs);
            // Only the number of valley years is kept, not the years themselves.
            snapshot.TaxValleyYears = data.ComputeTaxValley(inputs).Years.Count;
            // The out result is assigned only after every step above has succeeded, so callers get
            // a null result unless the whole snapshot was filled.
            monteCarlo = result;
        }
        catch (SocialSecurityEstimateUnavailableException unavailable)
        {
            // A fresh snapshot replaces the partly filled one, so IsConfigured and the success
            // probability set before the throw cannot leak into the unavailable state.
            snapshot = new RetirementSnapshot { UnavailableReason = unavailable.Assessment.Summary };
            monteCarlo = null;
        }
        catch
        {
            snapshot = new RetirementSnapshot
            {
                UnavailableReason = "The saved plan could not be calculated. Review its ages and amounts before trying again.",
            };
            monteCarlo = null;
        }
        return snapshot;
    }

    /// <summary>Posture captions for claims already locked before the entered ages, which no longer constrain the projection.</summary>
    public IReadOnlyList<PastClaimNotice> PastClaimNotices { get; set; } = Array.Empty<PastClaimNotice>();
    public IReadOnlyList<string> PastClaimCaptions { get; set; } = Array.Empty<string>();
}

/// <summary>Pre-computed narrative bits for the context header.</summary>
public class NarrativeSnapshot
{
    public bool HasBody { get; set; }
    public string Greeting { get; set; } = "";
    public string MonthSummary { get; set; } = "";
    public (string Href, string Label) Suggested { get; set; } = ("", "");
    public string SuggestedWhy { get; set; } = "";
}

/// <summary>A rendered Money Story: the member-language counterpart of one real situation, display-only.</summary>
public class MoneyStorySnapshot
{
    public bool AsLines { get; set; }
    public string Title { get; set; } = "";
    public string Detail { get; set; } = "";
    public IReadOnlyList<MoneyStoryCard> Cards { get; set; } = Array.Empty<MoneyStoryCard>();
    public bool HasCards => Cards.Count > 0;

    /// <summary>
    /// A shared instance for a story with no cards, so HasCards is false.
    /// </summary>
    public static readonly MoneyStorySnapshot Empty = new();
}

/// <summary>One parsed card of a Money Story's card-grid body: label, (optional) metric, reasoning, and its recorded action.</summary>
public class MoneyStoryCard
{
    public string Label { get; set; } = "";
    public string Title { get; set; } = "";
    public string Metric { get; set; } = "";
    public string Body { get; set; } = "";
    public string Href { get; set; } = "";
    public string ActionLabel { get; set; } = "";
    public string Tone { get; set; } = "neutral";
}

/// <summary>Small display-ready view model for the opening record sheet.</summary>
public sealed record OpeningLeadPart(string Text, bool IsAmount);

public sealed record OpeningLedgerRow(DateTime Date, string Payee, string Why, decimal Amount)
{
    public bool HasWhy => !string.IsNullOrWhiteSpace(Why);
    /// <summary>
    /// Positive amounts are income. Zero counts as not income.
    /// </summary>
    public bool IsIncome => Amount > 0;
}

public sealed record OpeningSheetReceipt(
    int LocalFileCount,
    DateTime? LastImportLocal,
    string LocalFileText,
    string LastImportText,
    string BoundaryText,
    string CheckInText)
{
    public string LastImportLabel { get; init; } = "Last import";
    public bool HasCheckIn => !string.IsNullOrWhiteSpace(CheckInText);

    /// <summary>
    /// With no import data: zero files, no last import, and an empty check-in, so HasCheckIn is
    /// false.
    /// </summary>
    public OpeningSheetReceipt()
        : this(0, null, "0 local files", "last import not recorded", "Your files stay on this computer by default.", "") { }
}

public class OpeningSheetViewModel
{
    public string LeadSentence { get; set; } = "";
    public IReadOnlyList<OpeningLeadPart> LeadParts { get; set; } = Array.Empty<OpeningLeadPart>();
    public DateTime AsOf { get; set; }
    public string ActionHref { get; set; } = "/Transactions";
    public string ActionLabel { get; set; } = "Keep reading";
    public SignalDigestItem? Signal { get; set; }
    public OpeningSheetFinishLine? FinishLine { get; set; }
    public OpeningSheetReentryRecap? ReentryRecap { get; set; }

    /// <summary>The signal the house measured. Never null: a quiet month builds a quiet receipt.</summary>
    public HouseViewModel House { get; set; } = OpeningHouse.Build(Array.Empty<AppSignal>(), null);

    public IReadOnlyList<OpeningLedgerRow> LedgerRows { get; set; } = Array.Empty<OpeningLedgerRow>();
    public OpeningSheetReceipt Receipt { get; set; } = new();

    /// <summary>
    /// Rebuilt from LeadParts on every read, so it always reflects the current parts.
    /// </summary>
    public string LeadHtml => BuildLeadHtml(LeadParts);

    /// <summary>
    /// The lead's inline markup, built once in the code-behind. Each part's text is HTML-encoded;
    /// amount parts are wrapped in a highlighting span.
    /// </summary>
    public static string BuildLeadHtml(IReadOnlyList<OpeningLeadPart> parts)
    {
        var sb = new System.Text.StringBuilder();

        foreach (var part in parts)
        {
            // Each part is encoded before it is wrapped, so the amount span is the only raw markup
            // in the result. No parts yield an empty string.
            var text = System.Net.WebUtility.HtmlEncode(part.Text);
            if (part.IsAmount)
                sb.Append("<span class=\"opening-sheet__amount\">").Append(text).Append("</span>");
            else
                sb.Append(text);
        }

        return sb.ToString();
    }

    public static readonly OpeningSheetViewModel Empty = new();
}
