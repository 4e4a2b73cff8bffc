/*
 * Holds the view models the cash-flow page renders for normal-range bands, a retirement ripple
 * scenario and map segments, plus two page models that only redirect. Readouts start with waiting
 * defaults, and their static factories fill them in. FromSimulation takes the difference between
 * two paired success rates, applies it to a headline rate, and chooses a tone by a two-point
 * threshold. The redirect models pass scope and months through to /CashFlow with a fixed view.
 */
using System.Globalization;
using ZenviVia.Services;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc;

namespace ZenviVia.Pages;

public class CashFlowBandReadout
{
    public string Tone { get; set; } = "neutral";
    public string Title { get; set; } = "Normal ranges waiting";
    public string Detail { get; set; } = "";
    public string WindowLabel { get; set; } = "recent imported months";
    public string ActionHref { get; set; } = "/CashFlow?view=actual";
    public string ActionLabel { get; set; } = "Open actuals";
    public List<CashFlowBandRow> Rows { get; set; } = new();
    public bool HasRows => Rows.Count > 0;

    /// <summary>
    /// Used when too little history exists; only the detail text varies between calls.
    /// </summary>
    public static CashFlowBandReadout StillLearning(string detail) => new()
    {
        Tone = "neutral",
        Title = "Still learning normal ranges",
        Detail = detail,
        WindowLabel = "needs at least six prior active months",
        ActionHref = "/CashFlow?view=actual",
        ActionLabel = "Open actuals",
    };
}

public class CashFlowBandRow
{
    public string Label { get; set; } = "";
    public string Kind { get; set; } = "";
    public decimal Current { get; set; }
    public decimal Baseline { get; set; }
    public decimal Delta { get; set; }
    public string Detail { get; set; } = "";
    public string Tone { get; set; } = "review";
    /// <summary>
    /// "C0" formats as currency in the current culture with no decimal places.
    /// </summary>
    public string CurrentLabel => Current.ToString("C0", CultureInfo.CurrentCulture);
    public string BaselineLabel => Baseline.ToString("C0", CultureInfo.CurrentCulture);
    public string DeltaLabel => Delta.ToString("C0", CultureInfo.CurrentCulture);
}

public class CashFlowRippleReadout
{
    public string Tone { get; set; } = "neutral";
    public string Title { get; set; } = "Decision-time ripple waiting";
    public string Detail { get; set; } = "";
    public string ActionHref { get; set; } = "/Retirement";
    public string ActionLabel { get; set; } = "Open Retirement";
    public decimal MonthlyAmount { get; set; }
    public decimal AnnualAmount { get; set; }
    public decimal BaseSuccess { get; set; }
    public decimal NewSuccess { get; set; }
    public decimal Delta { get; set; }
    /// <summary>
    /// A ripple counts as modeled only when both the monthly amount and the annual amount are
    /// positive.
    /// </summary>
    public bool HasModeledRipple => MonthlyAmount > 0m && AnnualAmount > 0m;
    /// <summary>
    /// Math.Round defaults to banker's rounding here, so a delta of 0.025 gives 2.5 and rounds to
    /// 2, while 0.034 gives 3.
    /// </summary>
    public int DeltaPoints => (int)Math.Round(Delta * 100m);
    public string BasePercentLabel => $"{Math.Round(BaseSuccess * 100m, MidpointRounding.AwayFromZero):0}%";
    public string NewPercentLabel => $"{Math.Round(NewSuccess * 100m, MidpointRounding.AwayFromZero):0}%";
    /// <summary>
    /// A zero or negative point change is shown as noise and never as a negative number.
    /// </summary>
    public string DeltaLabel => DeltaPoints <= 0 ? "inside noise" : $"+{DeltaPoints} pts";
    public IReadOnlyList<string> PastClaimCaptions { get; set; } = Array.Empty<string>();

    public static CashFlowRippleReadout FromSimulation(decimal monthlyAmount, decimal headlineSuccess, decimal crnBaseSuccess, decimal crnAltSuccess)
    {
        // The delta comes from the paired runs and is then added to the headline rate, so
        // NewSuccess is not simply crnAltSuccess.
        var delta = crnAltSuccess - crnBaseSuccess;
        var readout = new CashFlowRippleReadout
        {
            MonthlyAmount = monthlyAmount,
            AnnualAmount = monthlyAmount * 12m,
            BaseSuccess = headlineSuccess,
            NewSuccess = Math.Clamp(headlineSuccess + delta, 0m, 1m),
            Delta = delta,
        };

        // The cutoff is two percentage points. A delta of 0.019 stays neutral even though
        // DeltaPoints would display as 2.
        if (delta < 0.02m)
        {
            readout.Tone = "neutral";
            readout.Title = "Ripple is inside the model's noise band";
            readout.Detail = $"A {monthlyAmount:C0}/mo long-term transfer is still concrete, but this retirement model does not move enough to headline it. Keep this as a scenario, not a verdict.";
            return readout;
        }

        readout.Tone = "good";
        readout.Title = "This commitment has a visible long-range ripple";
        readout.Detail = $"If {monthlyAmount:C0}/mo is directed to long-term investing, the retirement model moves from {readout.BasePercentLabel} to {readout.NewPercentLabel} on-track. This is a scenario read, not advice.";
        return readout;
    }

    public static CashFlowRippleReadout Waiting(string detail) => new()
    {
        Detail = detail,
    };
}

public class CashFlowMapSegment
{
    public string Key { get; set; } = "";
    public string Label { get; set; } = "";
    public decimal Amount { get; set; }
    public decimal SharePercent { get; set; }
    public string Detail { get; set; } = "";
    public string Href { get; set; } = "#";
    public string Tone { get; set; } = "";
    /// <summary>
    /// Invariant culture keeps a dot as the decimal separator in the style value, so 33.333 becomes
    /// "33.33%".
    /// </summary>
    public string ShareStyle => $"{SharePercent.ToString("0.##", CultureInfo.InvariantCulture)}%";
    /// <summary>
    /// A blank tone adds no modifier class.
    /// </summary>
    public string ToneClass => string.IsNullOrWhiteSpace(Tone) ? "" : $"money-map-segment--{Tone}";
}

public class Cashflow2Model : PageModel
{
    [BindProperty(SupportsGet = true)]
    public string? Scope { get; set; }
    [BindProperty(SupportsGet = true)]
    public int? Months { get; set; }

    public IActionResult OnGet()
    {
        // The scope and months values from the query are passed through unchanged, with the view
        // fixed to actuals.
        return RedirectToPage("/CashFlow", new { view = "actual", scope = Scope, months = Months });
    }
}

public class CashflowGapModel : PageModel
{
    [BindProperty(SupportsGet = true)]
    public string? Scope { get; set; }
    [BindProperty(SupportsGet = true)]
    public int? Months { get; set; }

    public IActionResult OnGet()
    {
        // This matches the actuals redirect except that the view is fixed to gap.
        return RedirectToPage("/CashFlow", new { view = "gap", scope = Scope, months = Months });
    }
}
