using ZenviVia.FinanceCore;
using ZenviVia.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using System.ComponentModel.DataAnnotations;

namespace ZenviVia.Pages;

/// <summary>
/// Backdoor-Roth pro-rata worksheet. Preferred inputs are the year's nondeductible contribution,
/// carryforward basis, and the full December 31 IRA value, including remaining basis; the estimate
/// needs no personal information.
/// </summary>
public class BackdoorRothModel(DataService data) : PageModel
{
    public TaxRulesVersion TaxRules { get; private set; } = new();
    /// <summary>
    /// This default stays in place when OnGet returns on an input error before
    /// FilingStatusNotice.For runs.
    /// </summary>
    public FilingStatusNotice FilingNotice { get; private set; } =
        new(false, true, false, "/");

    /// <summary>Nondeductible contribution included in the holding basis (the worked example uses the annual limit, plus the
    /// 50-and-over catch-up when that's ticked).</summary>
    [Range(typeof(decimal), "0", "1000000000000")]
    [BindProperty(SupportsGet = true)] public decimal? Contribution { get; set; }
    /// <summary>Pre-existing traditional/SEP/SIMPLE IRA balance from older links; the full December 31 value is required alongside it.</summary>
    [BindProperty(SupportsGet = true)] public decimal? PreTaxBalance { get; set; }
    /// <summary>
    /// Nullable, so "not entered" differs from an explicit $0.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    [Range(typeof(decimal), "0", "1000000000000")]
    public decimal? YearEndValue { get; set; }
    [BindProperty(SupportsGet = true)]
    [Range(typeof(decimal), "0", "1000000000000")]
    public decimal OtherDistributions { get; set; }

    /// <summary>Nondeductible contribution made after Dec 31 but before the return deadline. Entering this
    /// keeps the holding balance reconcilable when the post-year-end conversion includes that money.</summary>
    [BindProperty(SupportsGet = true)]
    [Range(typeof(decimal), "0", "1000000000000")]
    public decimal ContributionAfterYearEnd { get; set; }

    /// <summary>
    /// When set, OnGet returns before Result is computed, so Result stays null.
    /// </summary>
    public string? InputError { get; private set; }

    /// <summary>True when none of the direct-entry inputs were supplied and the page shows the worked example.</summary>
    public bool IsExample { get; private set; }
    /// <summary>Prior-year (Form 8606 line 2) basis carried forward.</summary>
    [Range(typeof(decimal), "0", "1000000000000")]
    [BindProperty(SupportsGet = true)] public decimal PriorBasis { get; set; }
    /// <summary>The gross (pre-tax) amount converted this year. Null = the contribution less any made after year-end.</summary>
    [Range(typeof(decimal), "0", "1000000000000")]
    [BindProperty(SupportsGet = true)] public decimal? ConversionAmount { get; set; }
    [BindProperty(SupportsGet = true)] public bool Age50Plus { get; set; }

    /// <summary>The tax year the contribution limit is sourced from (the current year).</summary>
    public int TaxYear { get; private set; }
    /// <summary>The contribution cap the direct-entry mode is checked against — base + the 50-and-over catch-up when ticked.</summary>
    public decimal IraLimit { get; private set; }
    /// <summary>True when a directly-entered contribution is above the cap — flags a likely 6% excess penalty.</summary>
    public bool OverLimit { get; private set; }
    /// <summary>
    /// OverLimit is set only after a successful computation, so any input error leaves the alert
    /// null.
    /// </summary>
    public ContributionLimitAlert? OverLimitAlert => OverLimit
        ? new(TaxYear, "IRA contribution limit", IraLimit,
            Age50Plus ? " (incl. the 50+ catch-up)" : "",
            "Putting in more than the limit can create a 6% excess-contribution penalty until it’s corrected — " +
            "the pro-rata split below is still computed on the amount you entered.")
        : null;

    public BackdoorRothResult? Result { get; private set; }

    /// <summary>True when there is real annual household income to size the marginal rate from. Before there is any
    /// income to size it from the result is basis-only — no bracket/conversion-tax.</summary>
    public bool IncomeKnown { get; private set; }
    /// <summary>Marginal rate for the next dollar, or null when no income is known (no bracket to apply).</summary>
    public decimal? MarginalRatePct { get; private set; }
    /// <summary>Full marginal segment; null with no known income (basis-only mode).</summary>
    public SegmentRate? RateBreakdown { get; private set; }

    /// <summary>Provenance badge for the modeled estimate.</summary>
    public ProvenanceInfo? Receipt { get; private set; }

    public void OnGet()
    {
        // TaxYear comes from today's date, while the receipt uses TaxRules.Year; the two can
        // differ.
        TaxYear = DateTime.Today.Year;
        TaxRules = data.LoadTaxRulesVersion();
        const string factors =
            "Your backdoor-Roth pro-rata result, modeled per IRC §408(d)(2) and Form 8606: available basis " +
            "is divided by year-end IRA value plus included distributions and conversions; line amounts are " +
            "consistently rounded to whole dollars.";
        var receiptFactors = new[]
        {
            "uses the IRA balances you entered, aggregated per individual",
            "Dec-31 total value includes remaining basis; other distributions and late contributions are entered separately",
            "the 5-year clock and state treatment are out of scope",
        };
        Receipt = ProvenanceBadge.ForModeled(factors, TaxRules.Year.ToString(),
            CalcResult.LawVersionFor(TaxRules.Year),
            data.IsDemoData(), "The CPA receipt cards below carry the full line-by-line trail.",
            receiptFactors);
        // A 7,000 base limit plus a 1,000 catch-up, when Age50Plus is ticked, gives an IraLimit of
        // 8,000.
        var yearData = TaxYearTables.For(TaxYear);
        IraLimit = yearData.IraContributionLimit + (Age50Plus ? yearData.IraCatchUpContribution : 0m);

        // No values typed yet → this is a worked example (the IRA limit as contribution), not the household's
        // own number — told apart from a real result in the view.
        IsExample = Contribution is null && YearEndValue is null && PreTaxBalance is null &&
            PriorBasis == 0 && ConversionAmount is null && OtherDistributions == 0 &&
            ContributionAfterYearEnd == 0;
        // Example: contribution 7,000 with 2,000 contributed after year-end gives a default
        // conversion of 5,000. Outside example mode, a missing contribution counts as 0.
        decimal contribution = Contribution ?? (IsExample ? IraLimit : 0m),
                conversion = ConversionAmount ?? Math.Max(0m, contribution - ContributionAfterYearEnd);
        // Range failures arrive through ModelState; the explicit checks also cover the computed
        // contribution and conversion.
        if (!ModelState.IsValid || contribution < 0 || conversion < 0 ||
            YearEndValue is < 0 || PriorBasis < 0 || OtherDistributions < 0 ||
            ContributionAfterYearEnd < 0)
        {
            InputError = "Enter valid nonnegative dollar amounts, no larger than $1 trillion.";
            return;
        }
        // PreTaxBalance never feeds the computation; it only triggers this message for links that
        // have no year-end value.
        if (PreTaxBalance is not null && YearEndValue is null)
        {
            InputError = "This older link contains a pre-tax balance. Enter the full December 31 IRA value, " +
                "including remaining after-tax basis, to recalculate.";
            return;
        }
        // Only example mode may leave this empty; it is then passed to the math as 0.
        if (!IsExample && YearEndValue is null)
        {
            InputError = "Enter the full December 31 IRA value, including remaining after-tax basis. " +
                "Enter $0 if nothing remained.";
            return;
        }
        if (ContributionAfterYearEnd > contribution)
        {
            InputError = "The contribution made after year-end cannot exceed the nondeductible contribution entered for this tax year.";
            return;
        }

        // Marginal rate is sized from the household's annual income. No income yet → no rate (basis-only mode).
        var accountant = data.LoadAccountantTaxContext();
        // Zero or negative income leaves the rate at 0, so the result is basis-only.
        IncomeKnown = accountant.AnnualHouseholdIncome > 0;
        FilingNotice = FilingStatusNotice.For(accountant, !data.IsRequestScopedToPartner, HttpContext?.Request, "results");
        decimal rate = 0m;
        if (IncomeKnown)
        {
            var basis = accountant.Filing;
            // The full household income is priced as business income, with every retirement and
            // self-employment offset set to zero.
            const MarginalIncomeType marginalIncomeType = MarginalIncomeType.SelfEmployment;
            var marginalIncome = accountant.AnnualHouseholdIncome;
            var gross = accountant.AnnualHouseholdIncome;
            const decimal taxable401k = 0m, retirement = 0m;
            const decimal seGross = 0m;
            var stackFiling = basis;
            var stackState = accountant.StateCode;
            var stackYear = TaxYear;
            const decimal persKeogh = 0m;
            decimal? taxableContribution = null;
            RateBreakdown = MarginalStackMath.RateForNextDollar(
                marginalIncomeType, marginalIncome, gross, taxable401k, retirement, seGross, stackFiling, stackState, stackYear, persKeogh, taxableContribution);
            rate = RateBreakdown.Value.TotalRatePct;
            MarginalRatePct = rate;
        }
        // YearEndValue can only be null here in example mode.
        Result = BackdoorRothMath.ComputeFromYearEnd(
            contribution, YearEndValue.GetValueOrDefault(), PriorBasis, conversion, OtherDistributions,
            ContributionAfterYearEnd, rate);
        // Writes back what the math used, so the form shows it: in example mode Contribution
        // becomes the limit and ConversionAmount becomes the default conversion.
        Contribution = Result.Value.Contribution;
        PriorBasis = Result.Value.PriorBasis;
        YearEndValue = Result.Value.Line6YearEndValue;
        OtherDistributions = Result.Value.OtherDistributions;
        ContributionAfterYearEnd = Result.Value.ContributionAfterYearEnd;
        ConversionAmount = Result.Value.ConversionAmount;
        // Compares the contribution actually used. In example mode that equals IraLimit, so the
        // worked example is never flagged.
        OverLimit = contribution > IraLimit;
    }
}
