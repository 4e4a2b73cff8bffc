using ZenviVia.FinanceCore;
using ZenviVia.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Logging;

namespace ZenviVia.Pages;

/// <summary>
/// Solo-401(k) vs SEP-IRA contribution calculator for a sole proprietor or
/// an S-corp owner, with a modeled federal tax saving when household income
/// is known. Modeled, not plan advice.
/// </summary>
public class Solo401kModel(DataService data, TimeProvider? clock = null) : PageModel
{
    private const int DefaultAge = 45;
    private const int MinAge = 0;
    private const int MaxAge = 120;
    private const int CatchUpRothOnlyFirstYear = 2026;
    private const int CatchUpRothOnlyMinAge = 50;

    private readonly DataService _data = data;
    private readonly TimeProvider _clock = clock ?? TimeProvider.System;

    /// <summary>Tax-year context this calculator assumes.</summary>
    public BusinessCalculatorTaxYear YearContext { get; private set; } = BusinessCalculatorTaxYear.ForCalendarYear(2026);
    public TaxRulesVersion TaxRules { get; private set; } = new();
    public FilingStatusNotice FilingNotice { get; private set; } = new(false, true, false, "/");

    /// <summary>"soleprop" or "scorp" — kept as a string so it round-trips cleanly in the URL.</summary>
    [BindProperty(SupportsGet = true)]
    public string? Entity { get; set; } = "soleprop";

    /// <summary>The owner's age; drives the age catch-up.</summary>
    [BindProperty(SupportsGet = true)]
    public int Age { get; set; } = DefaultAge;

    /// <summary>Blank means "prefill for sole-prop from Schedule C so far, otherwise a clearly-example new-business comp".</summary>
    [BindProperty(SupportsGet = true)]
    public decimal? CompInput { get; set; }

    /// <summary>Traditional employee deferral already elected in the modeled calendar year.</summary>
    [BindProperty(SupportsGet = true)]
    public decimal ExistingDeferral { get; set; }

    /// <summary>403(b) service-based age catch-up: additional elective deferrals, not an ordinary deferral or the universal age catch-up.</summary>
    [BindProperty(SupportsGet = true)]
    public decimal Existing403bServiceCatchUp { get; set; }

    public string? InputError { get; private set; }

    /// <summary>
    /// The 403(b) service catch-up is taken out because it sits above the shared deferral limit and
    /// does not use it up.
    /// </summary>
    public decimal SharedDeferralUsed => Math.Max(0m, ExistingDeferral) - Existing403bServiceCatchUp;

    /// <summary>
    /// Only deferrals beyond the regular limit eat into the age catch-up; for example, a limit of
    /// 23,000, catch-up 7,500 and 25,000 used leaves 5,500.
    /// </summary>
    public decimal RemainingAgeCatchUp =>
        Math.Max(0m, Result.CatchUpAvailable - Math.Max(0m, SharedDeferralUsed - Result.ElectiveDeferralLimit));

    [BindProperty(SupportsGet = true)]
    public bool PlanAllowsAfterTax { get; set; }

    public int TaxYear { get; private set; }
    public bool IsSCorp { get; private set; }
    public bool IsExample { get; private set; }
    public bool PrefilledFromBusiness { get; private set; }

    public SelfEmployedRetirementResult? Result { get; private set; }
    public ProvenanceInfo Receipt { get; private set; } = default!;
    protected virtual bool IsRequestScopedToPartner => _data.IsRequestScopedToPartner;

    public bool IncomeKnown { get; private set; }
    public decimal? PreTaxCeilingValue { get; private set; }
    public decimal? SavingSharePct { get; private set; }
    public decimal? PreTaxValueWithoutCatchUp { get; private set; }
    /// <summary>True when the rounded displayed saving used QBI rather than only AGI/taxable-income reduction.</summary>
    public bool QbiInFigure { get; private set; }
    /// <summary>True when the service-status unknown default supplied QBI to the displayed saving.</summary>
    public bool SpecifiedServiceAssumed { get; private set; }
    /// <summary>
    /// An example figure or an unknown household income never shows a tax effect, and neither does
    /// a zero saving.
    /// </summary>
    public bool ShowTaxEffect =>
        !IsExample && IncomeKnown && PreTaxCeilingValue is decimal value && value > 0m;

    /// <summary>
    /// Fires when your combined 401(k)/403(b) traditional deferral runs past
    /// this year's elective deferral limit plus your age catch-up. Null
    /// otherwise; a soft catch, never a blocker.
    /// </summary>
    public ContributionLimitAlert? OverLimitAlert { get; private set; }

    /// <summary>
    /// True when a pre-tax saving figure is being shown for an S-corp owner
    /// aged 50 or over from 2026 on, and the figure includes age catch-up
    /// dollars.
    /// </summary>
    public bool CatchUpMayBeRothOnly =>
        ShowTaxEffect && TaxYear >= CatchUpRothOnlyFirstYear && string.Equals(Entity, "scorp", StringComparison.OrdinalIgnoreCase) && Age >= CatchUpRothOnlyMinAge && Result!.SoloK.CatchUp > 0m;

    public void OnGet()
    {
        // The tax year follows the clock's local year, so tests can pin it through the injected
        // TimeProvider.
        YearContext = BusinessCalculatorTaxYear.ForCalendarYear(_clock.GetLocalNow().Year);
        TaxYear = YearContext.Year;
        TaxRules = YearContext.Rules;
        // SelfEmployedRetirementMath owns all of this math — the page is a view over an already-computed, attributed number.
        Receipt = ProvenanceBadge.ForModeled(
            "Your solo-401(k) vs SEP-IRA ceiling, modeled against the year's plan limits: the §402(g) employee deferral and age catch-up stacked on the employer share, capped at §415(c) or 100% of compensation.",
            TaxRules.Year.ToString(),
            CalcResult.LawVersionFor(TaxRules.Year),
            _data.IsDemoData(),
            "The CPA receipt cards below carry the full line-by-line trail.",
            new[]
            {
                "the §402(g) deferral is shared across all your 401(k)/403(b) plans",
                "sole-prop comp is net SE earnings less the half-SE deduction; S-corp is your W-2 wage",
                "a real plan document / TPA is still required",
                "the tax saving is a modeled federal income-tax difference with and without the contribution; actual saving can be higher or lower, and state treatment varies",
                "the model floors household income at entered earnings and uses the standard deduction, ordinary income and no capital gains",
                "for a sole proprietor it models the QBI effect with no business W-2 wages or qualified property; for an S-corp it excludes the pass-through QBI effect",
                "an unanswered service-business status uses the smaller saving of the two modeled service-status cases; the QBI calculator explores wages, property and gains",
            });

        IsSCorp = string.Equals(Entity, "scorp", StringComparison.OrdinalIgnoreCase);
        var entity = IsSCorp ? SelfEmployedEntity.SCorporation : SelfEmployedEntity.SoleProprietor;

        // Nothing entered AND no Schedule C prefill → clearly an example figure, not a guess presented as truth.
        bool nothingEntered = CompInput == null && ExistingDeferral == 0m && Existing403bServiceCatchUp == 0m;
        // Prefill comes only for a sole proprietor with nothing entered and no partner-scoped
        // request, and a loss is floored at zero.
        decimal prefilledNetEarnings = 0m;
        if (nothingEntered && !IsSCorp && !IsRequestScopedToPartner)
        {
            prefilledNetEarnings = Math.Max(0m, _data.GetScheduleCReport(TaxYear).NetProfit);
        }
        PrefilledFromBusiness = prefilledNetEarnings > 0m;
        // With nothing entered and no positive Schedule C profit, the page runs on a $150,000
        // example and says so.
        IsExample = nothingEntered && !PrefilledFromBusiness;

        // An entered figure always wins over a prefill, and a negative one becomes zero.
        decimal comp = Math.Max(0m, CompInput ?? (PrefilledFromBusiness ? prefilledNetEarnings : IsExample ? 150_000m : 0m));
        if (Age < MinAge)
        {
            Age = MinAge;        // never a negative or absurd age
        }

        if (Age > MaxAge)
        {
            Age = MaxAge;
        }

        var accountantContext = _data.LoadAccountantTaxContext();
        var filingStatus = accountantContext.Filing;
        FilingNotice = FilingStatusNotice.For(accountantContext, !IsRequestScopedToPartner, HttpContext?.Request, "results");

        // Set before the validity check, so the form shows the normalised figure even when the
        // inputs are rejected.
        CompInput = comp;        // echo back the normalized figure into the form's value="…"
        if (!ModelState.IsValid)
        {
            InputError = "Enter valid numbers before calculating a contribution ceiling.";
            return;
        }

        try
        {
            Result = SelfEmployedRetirementMath.Compute(
                entity,
                comp,
                Age,
                filingStatus,
                TaxYear,
                ExistingDeferral,
                Existing403bServiceCatchUp);
        }
        catch (ArgumentOutOfRangeException ex) when (ex.ParamName == "existing403bServiceCatchUp")
        {
            InputError = "Check the 403(b) service catch-up: enter $0 to $3,000, already included in your other-plan total above the regular annual deferral limit.";
            return;
        }

        // Traditional capacity is the regular deferral limit plus the age catch-up; anything the
        // shared deferrals use beyond it raises the alert, but the calculation goes on.
        var traditionalCapacity = Result.ElectiveDeferralLimit + Result.CatchUpAvailable;
        if (SharedDeferralUsed > traditionalCapacity)
        {
            OverLimitAlert = new ContributionLimitAlert(
                TaxYear,
                "employee deferral limit",
                traditionalCapacity,
                Result.CatchUpAvailable > 0m ? " (incl. your age catch-up)" : "",
                "Deferrals above it across all your 401(k) and 403(b) plans are excess deferrals: unless the " +
                (SharedDeferralUsed - traditionalCapacity).ToString("C0") +
                " excess and its earnings are paid back out by April 15 next year, that excess is taxed twice — in the year deferred and again when it comes out. " +
                "The employee deferral below is $0; the employer piece isn’t part of this limit.");
        }

        // Only modeled when the household income is honestly known
        // (AnnualHouseholdIncome > 0); otherwise the page keeps the
        // actual-dollars-only output.
        IncomeKnown = accountantContext.AnnualHouseholdIncome > 0m;
        // A zero solo-401(k) total has nothing to value, so no tax model runs.
        if (!IsExample && IncomeKnown && Result.SoloK.Total > 0m)
        {
            // The service-business status comes from the Schedule C handoff
            // for a sole proprietor; otherwise it stays unanswered.
            bool? sstb = null;
            // An S-corp, or a request scoped to a partner, leaves service status unanswered.
            if (!IsSCorp && !IsRequestScopedToPartner)
            {
                var scheduleCReturn = _data.LoadScheduleCReturnHandoff(TaxYear);
                // Any answer other than yes or no counts as unanswered.
                sstb = scheduleCReturn.SstbStatus switch
                {
                    "yes" => true,
                    "no" => false,
                    _ => null,
                };
            }

            var value = SelfEmployedRetirementMath.FederalTaxValueOf(
                entity,
                Result.SoloK.Total,
                accountantContext.AnnualHouseholdIncome,
                comp,
                sstb,
                filingStatus,
                TaxYear);

            decimal saving = Math.Round(value.FederalSaving, 0, MidpointRounding.AwayFromZero);
            // A saving that rounds to zero shows no tax figures at all, since the flag and
            // percentage are set only inside this branch.
            if (saving > 0m)
            {
                PreTaxCeilingValue = saving;
                // Worked from the unrounded saving: a saving of 4,321.6 on a 20,000 total gives
                // 21.6 percent.
                SavingSharePct = Math.Round(
                    value.FederalSaving / Result.SoloK.Total * 100m,
                    1,
                    MidpointRounding.AwayFromZero);
                QbiInFigure = value.QbiModeled;
                // Flagged only when the status was unanswered and that status changed the modeled
                // saving.
                SpecifiedServiceAssumed = sstb is null && value.SpecifiedServiceMatters;

                // The same saving without the catch-up dollars.
                if (Result.SoloK.CatchUp > 0m)
                {
                    // Modeled again on the total without catch-up dollars, with every other input
                    // the same, so the difference is what the catch-up alone adds.
                    decimal saleValue = SelfEmployedRetirementMath.FederalTaxValueOf(
                        entity,
                        Result.SoloK.Total - Result.SoloK.CatchUp,
                        accountantContext.AnnualHouseholdIncome,
                        comp,
                        sstb,
                        filingStatus,
                        TaxYear).FederalSaving;
                    PreTaxValueWithoutCatchUp = Math.Round(saleValue, 0, MidpointRounding.AwayFromZero);
                }
            }
        }
    }
}
