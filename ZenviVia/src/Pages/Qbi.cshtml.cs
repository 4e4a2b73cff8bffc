using ZenviVia.Core;
using ZenviVia.FinanceCore;
using ZenviVia.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace ZenviVia.Pages;

/// <summary>
/// Razor Pages model for the §199A deduction calculator. It prefills from the owner's business
/// records, estimates federal and state savings, and saves the Schedule C Line G participation
/// answer.
/// </summary>
public class QbiModel : PageModel
{
    private readonly DataService _data;
    private readonly TimeProvider _clock;

    public string SavedMaterialParticipation { get; private set; } = "";
    public BusinessCalculatorTaxYear YearContext { get; private set; } =
        BusinessCalculatorTaxYear.ForCalendarYear(2026);
    public FilingStatusNotice FilingNotice { get; private set; } =
        new(false, true, false, "/");
    public TaxRulesVersion TaxRules { get; private set; } = new();

    public QbiModel(DataService data, TimeProvider? clock = null)
    {
        _data = data;
        // With no clock injected, the system clock is used, so the tax year follows the server's
        // local calendar year.
        _clock = clock ?? TimeProvider.System;
    }

    [BindProperty(SupportsGet = true)]
    public decimal? Qbi { get; set; }

    [BindProperty(SupportsGet = true)]
    public bool IsSstb { get; set; }

    /// <summary>
    /// Shows whether the request answered the SSTB checkbox. An unchecked box binds IsSstb as
    /// false, so only this flag lets an explicit "no" win over the saved Schedule C answer.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public bool IsSstbAnswered { get; set; }

    [BindProperty(SupportsGet = true)]
    public decimal W2Wages { get; set; }

    [BindProperty(SupportsGet = true)]
    public decimal Ubia { get; set; }

    [BindProperty(SupportsGet = true)]
    public decimal? TaxableIncome { get; set; }

    [BindProperty(SupportsGet = true)]
    public decimal NetCapitalGains { get; set; }

    [BindProperty(SupportsGet = true)]
    public string? MaterialParticipation { get; set; }

    /// <summary>
    /// Bound on POST only. OnPostSaveParticipation compares it with the current year so that a page
    /// loaded before the year rolled over cannot save to the wrong year.
    /// </summary>
    [BindProperty]
    public int? ParticipationTaxYear { get; set; }

    [TempData]
    public string? StatusMessage { get; set; }

    public int TaxYear { get; private set; }
    public bool IsSingle { get; private set; }
    public bool IsExample { get; private set; }
    public bool PrefilledFromBusiness { get; private set; }
    public decimal PrefillLine31 { get; private set; }
    public decimal PrefillHalfSeDeduction { get; private set; }
    public bool ParticipationFromOrganizer { get; private set; }
    public bool SstbFromTaxReady { get; private set; }
    public bool SstbUnsureInTaxReady { get; private set; }
    public bool TaxableIncomeIsExample { get; private set; }
    public QbiDeductionResult Result { get; private set; }

    public bool TaxValueKnown { get; private set; }
    public QbiTaxValue? TaxValue { get; private set; }

    /// <summary>Whole-dollar estimated §199A federal saving (Form 8995 view).</summary>
    public decimal? EstimatedTaxValue { get; private set; }

    /// <summary>
    /// The part of the §199A deduction that actually lowers taxable income,
    /// taken from the tax-value calculation; zero when no tax value is shown.
    /// </summary>
    public decimal TaxValuedDeduction { get; private set; }

    /// <summary>True when only part of the deduction lowers taxable income,
    /// so the tax-savings figure is bounded by it.</summary>
    public bool TaxValueBoundedByTaxableIncome =>
        TaxValueKnown && TaxValuedDeduction < Result.Deduction;

    /// <summary>This return state's own engine treatment of the §199A
    /// deduction (``StateQbiConformity``).</summary>
    public StateQbiBenefit? StateTreatment { get; private set; }

    /// <summary>
    /// The estimated state income-tax saving, or the plain reason no number is
    /// shown: nothing to compute without a rate, full effect shown at income
    /// below the state's thresholds, or bounded by taxable income.
    /// </summary>
    public StateQbiTaxValue? StateTaxValue { get; private set; }

    /// <summary>The repository's estimated state rate assumption for this
    /// return state — an assumption, not the actual return rate.</summary>
    public StateTaxData.Estimate? StateRateAssumption { get; private set; }

    public ProvenanceInfo Receipt { get; private set; } = null!;

    /// <summary>
    /// True when a partner is the active household browser. The household
    /// participation answer is the taxpayer's; a partner may compute with it
    /// but cannot change it.
    /// </summary>
    protected virtual bool IsRequestScopedToPartner => _data.IsRequestScopedToPartner;

    /// <summary>
    /// True when the participation answer can be saved: the owner may change
    /// it and the answer differs from what is saved.
    /// </summary>
    public bool CanSaveParticipation =>
        !IsRequestScopedToPartner
        && !string.IsNullOrEmpty(MaterialParticipation)
        && MaterialParticipation != SavedMaterialParticipation;

    /// <summary>
    /// The order of steps matters here. The example check has to read the raw bound inputs before
    /// the prefill and the SSTB seeding change them, and Qbi and TaxableIncome are written back
    /// only at the end.
    /// </summary>
    public void OnGet()
    {
        var today = _clock.GetLocalNow();
        YearContext = BusinessCalculatorTaxYear.ForCalendarYear(today.Year);
        TaxYear = YearContext.Year;
        TaxRules = YearContext.Rules;
        Receipt = ProvenanceBadge.ForModeled(
            "Your §199A qualified-business-income deduction, modeled against the year's law table: 20% of QBI, capped by 20% of (taxable income less net capital gain), with the SSTB phase-out applied above the threshold; from 2026, the greater of that and the §199A(i) minimum when you materially participate.",
            TaxRules.Year.ToString(),
            CalcResult.LawVersionFor(TaxRules.Year),
            _data.IsDemoData(),
            "The CPA receipt cards below carry the full line-by-line trail.",
            [
                "filing status is your saved household answer, or single until one is saved; taxable income is the figure you enter here",
                "the SSTB flag and the W-2/UBIA limits use the simplified threshold method",
                "material participation is your Schedule C Line G answer; blank or not sure is treated as no",
                "the federal tax value uses the capital-gain worksheet; the state estimate counts §199A only where the state's return keeps it",
                "aggregation, losses, and final return treatment stay with your CPA",
            ]);
        var accountantContext = _data.LoadAccountantTaxContext();
        IsSingle = accountantContext.IsSingle;
        var filing = accountantContext.Filing;
        FilingNotice = FilingStatusNotice.For(accountantContext, !IsRequestScopedToPartner,
            HttpContext?.Request, "results");

        // No input at all: fall back to a worked example so the page isn't empty.
        bool example = Qbi is null && TaxableIncome is null
            && W2Wages == 0 && Ubia == 0 && NetCapitalGains == 0
            && !IsSstb;

        // Prefill: when nothing was entered and the owner's year has modeled
        // Schedule C profit, start from Line 31 net profit less the deductible
        // half of self-employment tax. This stays an estimate; the other QBI
        // adjustments remain manual.
        decimal prefillLine31 = 0m;
        // Partners never get prefilled from the owner's business records. For them an empty form
        // falls back to the worked example.
        if (example && !IsRequestScopedToPartner)
        {
            // A Schedule C loss is clamped to zero, and then no half-SE deduction is read. For
            // example, a profit of 40,000 with a half-SE deduction of 2,826 prefills a QBI of
            // 37,174.
            PrefillLine31 = Math.Max(0m, _data.GetScheduleCReport(TaxYear).NetProfit);
            if (PrefillLine31 > 0m)
                PrefillHalfSeDeduction = _data.GetSelfEmploymentTaxSummary(TaxYear)
                    .Result?.OneHalfDeduction ?? 0m;
            prefillLine31 = Math.Max(0m, PrefillLine31 - PrefillHalfSeDeduction);
        }

        // The SSTB answer saved with the taxpayer's Schedule C return seeds the
        // checkbox when the request did not answer it, like the organizer seeds
        // Line G below. "unsure" seeds nothing; the view flags it instead.
        var sstbStatus = IsRequestScopedToPartner
            ? ""
            : _data.LoadScheduleCReturnHandoff(TaxYear).SstbStatus;
        // Seeding happens only when the box was neither answered nor ticked, so an explicit answer
        // in the request always wins over the saved one.
        if (!IsSstbAnswered && !IsSstb && sstbStatus == "yes")
        {
            IsSstb = true;
            SstbFromTaxReady = true;
        }

        // The "unsure" flag is cleared whenever the box ends up checked, whether the user ticked
        // it or the saved "yes" seeded it.
        SstbUnsureInTaxReady = !IsSstb && sstbStatus == "unsure";

        PrefilledFromBusiness = prefillLine31 > 0m;
        // A successful prefill replaces the example, so the worked-example banner is never shown
        // over real business figures.
        IsExample = example && !PrefilledFromBusiness;

        // When prefilled from business net profit and no taxable income was
        // entered, the example taxable income is used; the marker tells the
        // view to label it as an estimate.
        TaxableIncomeIsExample =
               PrefilledFromBusiness
            && TaxableIncome is null;

        // Precedence is: the entered QBI, then the prefilled profit, then the 150,000 example,
        // then 0. Taxable income likewise uses the entered value, then the 200,000 example, then
        // 0.
        decimal qbiIn = Qbi
            ?? (PrefilledFromBusiness ? prefillLine31 : (example ? 150_000m : 0m));
        decimal taxIn = TaxableIncome ?? (example ? 200_000m : 0m);

        // The answer the taxpayer told us. The organizer's saved answer is the
        // default; a query string still wins, so a shared link reproduces
        // exactly what the taxpayer was looking at.
        SavedMaterialParticipation = IsRequestScopedToPartner
            ? ""
            : NormalizeParticipation(_data.LoadScheduleCTaxOrganizer(TaxYear).MaterialParticipation);
        // A key that is present but empty still counts as a query answer. In that case it
        // normalizes to a blank answer instead of falling back to the saved one.
        bool participationInQuery =
            MaterialParticipation is not null || HttpContext?.Request.Query.ContainsKey("MaterialParticipation") == true;
        ParticipationFromOrganizer = !participationInQuery;
        MaterialParticipation = ParticipationFromOrganizer
            ? SavedMaterialParticipation
            : NormalizeParticipation(MaterialParticipation);
        bool matParticipating = MaterialParticipation == "yes";

        Result = QbiDeductionMath.Compute(
            qbiIn, IsSstb, W2Wages, Ubia, taxIn, NetCapitalGains, filing,
            TaxYear,
            matParticipating);

        // This return state's own engine treatment of the §199A deduction.
        // Reported beside the federal line; never subtracted from it, never in
        // the total tax.
        var stateYear = TaxYearTables.For(TaxYear);
        // The standard deduction is added back to approximate the income the state thresholds are
        // measured against. For example, taxable income of 200,000 plus a standard deduction of
        // 30,000 gives 230,000.
        decimal qbiStandardDeduction = IsSingle
            ? stateYear.StdDeductionSingle
            : stateYear.StdDeductionMfj;
        StateTreatment = StateQbiConformity.For(
            accountantContext.StateCode,
            filing,
            taxIn + qbiStandardDeduction,
            TaxYear);
        StateRateAssumption = StateTaxData.ForIncomePlanning(
            accountantContext.StateCode, TaxYear);

        // Tax value: shown only when there is a real taxable-income figure
        // behind it (entered, or the worked example), not on the estimated
        // taxable income beside prefilled business profit.
        TaxValueKnown = !TaxableIncomeIsExample && (TaxableIncome is not null || example);
        // On this path taxIn is either the entered figure or the 200,000 example, never the bare
        // fallback of 0.
        if (TaxValueKnown)
        {
            TaxValue = QbiDeductionMath.TaxValueOf(
                Result.Deduction, taxIn,
                NetCapitalGains, filing, TaxYear);
            // Only the part of the deduction that lowers taxable income
            // carries tax value.
            TaxValuedDeduction = TaxValue.Value.DeductionLoweringTaxableIncomeDollars;
            // Whole dollars, with halves rounded away from zero, so 1,234.50 is shown as 1,235.
            EstimatedTaxValue = Math.Round(TaxValue.Value.FederalSavingDollars, 0,
                MidpointRounding.AwayFromZero);
            // The state estimate uses the repository's rate assumption, passed
            // as a percent; the state's conformity decides the number.
            StateTaxValue = StateTreatment is { } stateTreatment
                ? QbiTaxValueMath.Compute(TaxValue.Value, (StateRateAssumption?.Rate ?? 0m) * 100m, stateTreatment)
                : null;
        }

        // The resolved inputs are written back so the form shows the values that were actually
        // computed, including the example or prefilled ones.
        Qbi = qbiIn;
        TaxableIncome = taxIn;
    }

    /// <summary>
    /// Saves the Line G answer for the current calendar year's tax year. It always redirects, so
    /// the outcome is carried in the TempData status message.
    /// </summary>
    public IActionResult OnPostSaveParticipation()
    {
        int taxYear = BusinessCalculatorTaxYear
            .ForCalendarYear(_clock.GetLocalNow().Year).Year;
        string answer = NormalizeParticipation(MaterialParticipation);

        if (IsRequestScopedToPartner)
            StatusMessage = "⚠ Only the household owner can change Schedule C answers.";
        else if (!ModelState.IsValid || (ParticipationTaxYear is int submittedYear
            && submittedYear != taxYear))
            StatusMessage = "⚠ The calculation year changed or is unavailable. Reload the calculator before saving.";
        // An unanswered radio set saves nothing rather than overwriting a real
        // answer with an empty one.
        else if (answer.Length == 0)
            StatusMessage = "⚠ Choose Yes, No or Not sure before saving.";
        else
        {
            var organizer = _data.LoadScheduleCTaxOrganizer(taxYear);
            organizer.MaterialParticipation = answer;
            _data.SaveScheduleCTaxOrganizer(organizer);
            StatusMessage = $"✓ Saved as your {taxYear} Schedule C Line G answer.";
        }

        // Come back showing the calculation the taxpayer was looking at, on the
        // results section.
        return RedirectToPage(null, null, new
        {
            Qbi,
            IsSstb,
            isSstbAnswered = true,
            W2Wages,
            Ubia,
            TaxableIncome,
            NetCapitalGains,
            materialParticipation = answer.Length == 0 ? null : answer,
        }, "results");
    }

    /// <summary>
    /// Only "yes", "no" and "unsure" are kept. Anything else normalizes to the blank answer.
    /// </summary>
    private static string NormalizeParticipation(string? value) => TaxOrganizerAnswer.Normalize(
        value, ["yes", "no", "unsure"]);
}
