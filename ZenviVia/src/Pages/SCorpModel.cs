using ZenviVia.FinanceCore;
using ZenviVia.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace ZenviVia.Pages;

/// <summary>
/// S-corp election — what it would mean in dollars, laid out by a CPA. Federal payroll vs
/// self-employment tax, plus whatever QBI you'd lose on the wage, matched against what the same
/// business pays as a sole prop. A planning estimate, not advice or a tax filing.
///
/// Pre-fills from the profit BrimeMex's business already has, the filing status the household
/// has already saved, and the income already entered — you never re-key a figure we already have.
/// The only prompt that stays is the wage, since "what you'd pay yourself" is a judgement call the
/// household has to make themselves. With nothing entered and no business profit on the books, the
/// page stays an example.
/// </summary>
public class SCorpModel : PageModel
{
    private readonly DataService _data;
    private readonly TimeProvider _clock;

    /// <summary>
    /// Placeholder year until OnGet replaces it with the current local year from the injected
    /// clock.
    /// </summary>
    public BusinessCalculatorTaxYear YearContext { get; private set; } =
        BusinessCalculatorTaxYear.ForCalendarYear(2026);
    public FilingStatusNotice FilingNotice { get; private set; } = new(showSaveByMail: false, showSaveOnDevice: true, showDefaultStamp: false, returnUrl: "/");
    public TaxRulesVersion TaxRules { get; private set; } = new();

    /// <summary>
    /// The clock is optional so tests can pin the tax year; without one the system clock is used.
    /// </summary>
    public SCorpModel(DataService data, TimeProvider? clock = null)
    {
        _data = data;
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>Annual profit a Schedule C sole prop would show (and what an S-corp books after reasonable pay).</summary>
    [BindProperty(SupportsGet = true)] public decimal? Profit { get; set; }

    /// <summary>Reasonable W-2 wage — the figure only the partner can supply (empty until they do).</summary>
    [BindProperty(SupportsGet = true)] public decimal? Wage { get; set; }

    /// <summary>Is the business a specified service business (law, consulting, health, money management…)?</summary>
    [BindProperty(SupportsGet = true)] public bool IsSstb { get; set; }

    /// <summary>Did the partner answer it? A "no" needs just as much a deliberate answer as "yes" does.</summary>
    [BindProperty(SupportsGet = true)] public bool IsSstbAnswered { get; set; }

    /// <summary>The Schedule C return has already answered the SSTB question `yes` — the page pre-ticked
    /// IsSstb from that record. Display-only: it tells the template the box was NOT ticked by the partner
    /// on this visit. Nothing ever keys off it.</summary>
    public bool SstbFromTaxReady { get; private set; }

    /// <summary>The return recorded "unsure" for SSTB and the box is unticked: the page tells the partner
    /// why it starts where it does. Display-only.</summary>
    public bool SstbUnsureInTaxReady { get; private set; }

    /// <summary>The partner's other taxable pay for the year (a W-2 job, a spouse's jointly-filed business) — pre-filled from income already entered.</summary>
    [BindProperty(SupportsGet = true)] public decimal OtherIncome { get; set; }

    /// <summary>Payroll provider / who files the W-2/941s under the S-corp — the annual admin cost.</summary>
    [BindProperty(SupportsGet = true)] public decimal AdminCost { get; set; }

    /// <summary>The tax year this comparison's tables apply to.</summary>
    public int TaxYear { get; private set; }

    /// <summary>Single → no filing-status explainer.</summary>
    public bool IsSingle { get; private set; }

    /// <summary>The live book has nothing to pre-fill from — the figures are an example until the partner enters their own.</summary>
    public bool IsExample { get; private set; }

    /// <summary>A request scoped to a partner never reads the workspace's Schedule C report or
    /// return hand-off.</summary>
    protected virtual bool IsRequestScopedToPartner => _data.IsRequestScopedToPartner;

    /// <summary>The profit came from their books, not an example.</summary>
    public bool PrefilledFromBusiness { get; private set; }

    public bool NeedsWage { get; private set; }
    /// <summary>
    /// Both flags read Result, which stays null when the wage is still needed, so NeedsWage must be
    /// checked first.
    /// </summary>
    public bool WageExceedsProfit => !NeedsWage && Result.PassThroughLoss > 0;
    public bool ShowBreakEven => !NeedsWage && Result.GrossAnnualBenefit > 0;
    public SCorpComparisonResult Result { get; private set; }

    public ProvenanceInfo Receipt { get; private set; } = null!;

    public void OnGet()
    {
        // The tax year follows the clock's local date, so tables switch over at local new year,
        // not UTC.
        YearContext = BusinessCalculatorTaxYear.ForCalendarYear(_clock.GetLocalNow().Year);
        TaxYear = YearContext.Year;
        TaxRules = YearContext.Rules;
        Receipt = ProvenanceBadge.ForModeled(
            "Your sole-prop vs S-corp comparison, modeled against the year's law table: Schedule SE (SECA) on the whole profit vs FICA on the wage, the half-SE vs employer-FICA deduction, and the §199A/QBI deduction each structure earns.",
            TaxRules.Year.ToString(),
            CalcResult.LawVersionFor(TaxRules.Year),
            isDemo: _data.IsDemoData(),
            "The CPA receipt cards below carry the full line-by-line trail.",
            new[]
            {
                "filing status is your saved household answer, or single until one is saved; the wage is the figure in the field above (an example until you enter yours)",
                "it compares FEDERAL payroll + income tax only — state income tax, state S-corp fees, and payroll admin cost are excluded and disclosed",
                "the reasonable-wage determination stays with you and your CPA — this recommends none",
            });
        // The saved household answer (same filing status everywhere).
        var accountant = _data.LoadAccountantTaxContext();
        IsSingle = accountant.IsSingle;
        var filing = accountant.Filing;
        // The save-on-device offer is withheld for partner-scoped requests, matching the rule that
        // those never touch workspace records.
        FilingNotice = FilingStatusNotice.For(accountant, showSaveOnDevice: !IsRequestScopedToPartner, Request, "results");

        // Pre-fill from the household's own book — the profit their business carries, saved
        // filing status, other W-2 income already entered — so the only thing they're ever asked is the
        // wage, the one judgement nobody can make for them. A figure typed in the URL wins.
        bool nothingEntered = Profit is null && Wage is null && !IsSstb && OtherIncome == 0 && AdminCost == 0;
        var preYear = TaxYear;
        // Books are only read when nothing came in the query string and the request is not
        // partner-scoped; a negative profit counts as none.
        decimal scCProfit = (nothingEntered && !IsRequestScopedToPartner)
            ? Math.Max(0m, _data.GetScheduleCReport(preYear).NetProfit)
            : 0m;

        // A `yes` the partner already gave on their Schedule C return starts out ticked
        // here, unless the question was already answered on this visit; `unsure` pre-fills nothing. Either
        // way it stays a plain editable checkbox.
        var taxReadySstb = IsRequestScopedToPartner
            ? ""
            : _data.LoadScheduleCReturnHandoff(preYear).SstbStatus;
        // A recorded yes ticks the box only when the partner has not answered here and the box is
        // not already ticked, so a deliberate no on this visit is never overridden.
        if (!IsSstbAnswered && !IsSstb && taxReadySstb == "yes")
        {
            IsSstb = true;
            SstbFromTaxReady = true;
        }
        // The unsure note shows only while the box is unticked; a tick by any route hides it.
        SstbUnsureInTaxReady = !IsSstb && taxReadySstb == "unsure";

        PrefilledFromBusiness = scCProfit > 0;
        // Example only when nothing was entered and the books show no profit, so a typed zero in
        // any field stops the example figures.
        IsExample = nothingEntered && !PrefilledFromBusiness;
        // A typed profit wins over the books; negatives clamp to zero.
        var profit = Math.Max(0m, Profit ?? (PrefilledFromBusiness ? scCProfit : IsExample ? 300000m : 0m));

        // Don't re-enter income BrimeMex already has on record.
        if (PrefilledFromBusiness && accountant.AnnualHouseholdIncome > profit)
        {
            OtherIncome = accountant.AnnualHouseholdIncome - profit;
            OtherIncomePrefilled = true;
        }

        // Prompt for the wage only when there is a real profit to pay it out of and no wage was entered.
        NeedsWage = !IsExample && profit > 0 && Wage is null;

        if (NeedsWage)
        {
            // Profit is written back so the form shows the pre-filled figure while the wage prompt
            // stands; Result is left unset.
            Profit = profit; // keep what was entered, but compute nothing on the fly
            return;
        }

        // An example wage only when the book has nothing at all to pay out of (IsExample).
        var wage = Math.Max(0m, Wage ?? (IsExample ? 120000m : 0m));

        // Negative other income or admin cost is clamped to zero before the comparison.
        Result = SCorpElectionMath.Compare(
            businessProfit: profit, wage: wage, isSstb: IsSstb, status: filing,
            taxYear: TaxYear,
            otherIncome: Math.Max(0m, OtherIncome), adminCostAnnual: Math.Max(0m, AdminCost));
        // Inputs are written back after computing so the form re-renders exactly the figures the
        // result used.
        Profit = profit;
        Wage = wage;
    }

    public bool OtherIncomePrefilled { get; private set; }
}
