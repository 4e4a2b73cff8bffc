using System;
using System.Linq;
using ZenviVia.FinanceCore;
using ZenviVia.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace ZenviVia.Pages;

public class HsaModel : PageModel
{
    private readonly DataService _data;

    [BindProperty(SupportsGet = true)]
    public string Coverage { get; set; } = "self";

    [BindProperty(SupportsGet = true)]
    public int Age { get; set; } = 45;

    [BindProperty(SupportsGet = true)]
    public decimal AlreadyContributed { get; set; }

    [BindProperty(SupportsGet = true)]
    public int Years { get; set; } = 20;

    [BindProperty(SupportsGet = true)]
    public decimal GrowthPct { get; set; } = 6m;

    // The loaded federal tax-year rules; the year's §223 limits come from here.
    public ZenviVia.Services.TaxRulesVersion TaxRules { get; private set; } = new();

    // The per-request filing-status gap line for this page.
    public ZenviVia.Services.FilingStatusNotice FilingNotice { get; private set; } =
        new(false, true, false, "/");

    public HsaModel(DataService data)
    {
        _data = data;
    }

    public int TaxYear { get; private set; }
    public bool IsFamily { get; private set; }
    public bool IncomeKnown { get; private set; }
    public decimal? MarginalRatePct { get; private set; }
    public SegmentRate? RateBreakdown { get; private set; }
    public ZenviVia.FinanceCore.StateTaxData.Estimate StateEstimate { get; private set; }
    public HsaPlanningResult Result { get; private set; }
    // True when the active state does not conform to the HSA's federal
    // exclusion (CA, NJ — HSA contributions are taxable state income
    // there), so the state part of the marginal rate is not saved.
    public bool StateExcludedFromSaving { get; private set; }

    // Typed over-limit detection (total contributed vs. the limit); the
    // renderer shows it for every actor.
    public ZenviVia.Services.ContributionLimitAlert? OverLimitAlert =>
        Result.AlreadyContributed > Result.MaxContribution
            ? new ZenviVia.Services.ContributionLimitAlert(
                TaxYear,
                IsFamily ? "HSA limit for family coverage" : "HSA limit for self-only coverage",
                Result.MaxContribution,
                Result.CatchUp > 0 ? " (incl. the 55+ catch-up)" : "",
                $"The {(Result.AlreadyContributed - Result.MaxContribution):C0} over it is an excess contribution: that amount owes a 6% excise tax (a penalty tax on the excess) for each year it stays in the HSA (Form 5329), unless it and its earnings are withdrawn by your tax-filing deadline. Room left below is $0.")
            : null;

    // Modeled provenance badge with the tax year, law version and demo/active
    // mode; the line-by-line receipt lives on this page's own CPA cards.
    public ProvenanceInfo? Receipt { get; private set; }

    /// <summary>
    /// Trimmed and upper-cased, so " ca " matches; null matches nothing.
    /// </summary>
    private static bool HsaNonConformingState(string? code)
    {
        var c = code?.Trim().ToUpperInvariant();
        return c is "CA" or "NJ";
    }

    public void OnGet()
    {
        TaxYear = DateTime.Today.Year;
        TaxRules = _data.LoadTaxRulesVersion();
        Receipt = ProvenanceBadge.ForModeled(
            "Your HSA contribution room, modeled against the year's IRC §223 limits: the self/family limit plus the 55+ catch-up, federal above-the-line (California and New Jersey do not conform).",
            TaxRules.Year.ToString(),
            CalcResult.LawVersionFor(TaxRules.Year),
            _data.IsDemoData(),
            "The CPA receipt cards below carry the full line-by-line trail.",
            new[]
            {
                "full-year eligibility is assumed (the last-month rule is not applied)",
                "the federal deduction is shown at your marginal rate",
                "Form 8889 line treatment stays with your return"
            });
        IsFamily = string.Equals(Coverage, "family", StringComparison.OrdinalIgnoreCase);
        // Query inputs are clamped before use: age 0–120, years 0–60, growth 0–20%.
        if (Age < 0) Age = 0;
        if (Age > 120) Age = 120;
        Years = Math.Clamp(Years, 0, 60);
        if (GrowthPct < 0) GrowthPct = 0;
        if (GrowthPct > 20) GrowthPct = 20;

        var taxContext = _data.LoadAccountantTaxContext();
        StateEstimate = StateTaxData.ForIncomePlanning(taxContext.StateCode, TaxYear);
        var status = taxContext.Filing;
        // Honest disclosure of any filing-status gap in the next-dollar
        // rate quote.
        FilingNotice = ZenviVia.Services.FilingStatusNotice.For(
            taxContext, !_data.IsRequestScopedToPartner, HttpContext?.Request, "results");

        // Context-derived marginal guidance: the federal stack plus the
        // active state's own income tax (named in the breakdown).
        IncomeKnown = taxContext.AnnualHouseholdIncome > 0;
        // Stays 0 when income is unknown, so no tax saving is modeled rather than guessing a rate.
        decimal rate = 0m;
        if (IncomeKnown)
        {
            // Income is passed as both total and the current stack position, asking for the rate
            // on the next ordinary dollar.
            var segment = MarginalStackMath.RateForNextDollar(
                MarginalIncomeType.OrdinaryPassive,
                taxContext.AnnualHouseholdIncome,
                taxContext.AnnualHouseholdIncome,
                0m, 0m, 0m,
                status,
                taxContext.StateCode,
                TaxYear,
                0m);
            RateBreakdown = segment;
            // The state share is found by its component label; if the label differs, the sum is 0
            // and nothing is subtracted.
            var stateRatePct = segment.Components
                .Where(c => c.Label == "State income tax")
                .Sum(c => c.RatePct);
            // CA and NJ do not conform to the HSA's federal exclusion:
            // contributions are not deductible on the state return, so the
            // state rate is not reached by saving in an HSA.
            if (HsaNonConformingState(taxContext.StateCode) && stateRatePct > 0)
            {
                // Example: a 34% total with 9.3% state in CA gives 24.7% saved.
                rate = segment.TotalRatePct - stateRatePct;
                StateExcludedFromSaving = true;
            }
            else
            {
                rate = segment.TotalRatePct;
            }
            MarginalRatePct = rate;
        }

        // A negative contributed amount is floored at 0 before planning.
        Result = HsaPlanningMath.Compute(
            IsFamily ? HsaCoverage.Family : HsaCoverage.SelfOnly,
            Age,
            TaxYear,
            Math.Max(0m, AlreadyContributed),
            rate,
            Years,
            GrowthPct);
    }
}
