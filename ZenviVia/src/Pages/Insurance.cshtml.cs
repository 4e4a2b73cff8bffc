using ZenviVia.FinanceCore;
using ZenviVia.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace ZenviVia.Pages;

public class InsuranceModel : PageModel
{
    private readonly DataService _data;

    public InsuranceInventoryReport Report { get; private set; } = new();
    [BindProperty] public InsurancePolicy Form { get; set; } = new();
    public int? EditingPolicyId { get; private set; }
    [TempData] public string? FlashMessage { get; set; }
    [TempData] public string? ErrorMessage { get; set; }

    // Coverage-gap inputs.
    [BindProperty(SupportsGet = true)] public decimal? GapIncome { get; set; }
    [BindProperty(SupportsGet = true)] public decimal GapDebts { get; set; }
    [BindProperty(SupportsGet = true)] public decimal GapGoals { get; set; }
    [BindProperty(SupportsGet = true)] public decimal GapAssets { get; set; }
    [BindProperty(SupportsGet = true)] public decimal GapExistingLife { get; set; }
    [BindProperty(SupportsGet = true)] public decimal GapEssentialMonthly { get; set; }
    [BindProperty(SupportsGet = true)] public decimal GapDisabilityBenefit { get; set; }
    // Income-replacement horizon (years) for the life need. Clamped 0–60.
    [BindProperty(SupportsGet = true)] public int GapYears { get; set; } = 10;
    // Whether the disability benefit is employer-paid. Defaults true.
    [BindProperty(SupportsGet = true)] public bool GapDisabilityEmployerPaid { get; set; } = true;

    /// <summary>
    /// Filing-status disclosure shown with the coverage-gap estimates.
    /// </summary>
    public FilingStatusNotice FilingNotice { get; private set; } = new(false, true, false, "/");

    /// <summary>Coverage-gap outputs.</summary>
    public LifeCoverageGap LifeGap { get; private set; } = default!;
    public DisabilityCoverageGap DisabilityGap { get; private set; } = default!;

    /// <summary>
    /// The effective annual-income input the gaps were computed from (the
    /// caller-supplied value, or the household income on file).
    /// </summary>
    public decimal GapIncomeUsed { get; private set; }

    /// <summary>
    /// Whether a marginal rate could be computed for the disability gap,
    /// i.e. whether an annual household income is on file.
    /// </summary>
    public bool GapMarginalRateKnown { get; private set; }

    /// <summary>
    /// Estimated marginal rate (%) used for the disability gap. Null when no
    /// rate was computed.
    /// </summary>
    public decimal? GapMarginalRatePct { get; private set; }

    /// <summary>
    /// State estimate for the planning year. Null when the planning year has
    /// no data for the household's state.
    /// </summary>
    public StateTaxData.Estimate? StateEstimate { get; private set; }

    public InsuranceModel(DataService data)
    {
        _data = data;
    }

    public override void OnPageHandlerExecuting(Microsoft.AspNetCore.Mvc.Filters.PageHandlerExecutingContext context)
    {
        // Partner-scoped requests are sent to the index page before any handler runs, so neither
        // the inventory nor the gap inputs are reached.
        if (_data.IsRequestScopedToPartner)
            context.Result = RedirectToPage("/Index");
        base.OnPageHandlerExecuting(context);
    }

    public void OnGet(int? editId = null)
    {
        Load(editId);
        ComputeCoverageGaps();
    }

    // --- Coverage gaps (life need vs existing life cover; disability need vs
    //     existing disability benefit) -----------------------------------------

    private void ComputeCoverageGaps()
    {
        AccountantTaxContext tax = _data.LoadAccountantTaxContext();
        string state = tax.StateCode;
        int gapYear = DateTime.Today.Year;
        StateEstimate = StateTaxData.ForIncomePlanning(state, gapYear);

        // Falls back to the household income on file when no income is posted; negatives become 0,
        // so a -5000 input yields 0.
        GapIncomeUsed = Math.Max(0m, GapIncome ?? tax.AnnualHouseholdIncome);
        // Out-of-range horizons are clamped rather than rejected, so 75 becomes 60 and -3 becomes
        // 0.
        GapYears = Math.Clamp(GapYears, 0, 60);

        FilingStatus filing = tax.Filing;
        FilingNotice = FilingStatusNotice.For(tax, !_data.IsRequestScopedToPartner, HttpContext?.Request, "coverage-gap");

        // Marginal rate for the disability benefit; only computed when an
        // annual household income is on file.
        GapMarginalRateKnown = tax.AnnualHouseholdIncome > 0m;
        decimal gapMarginalRatePct = 0m;
        if (GapMarginalRateKnown)
        {
            // The household income is treated as W-2 wages only, with no self-employment, pension
            // or S-corp income and no child credits, so the rate is an estimate for the next wage
            // dollar.
            SegmentRate rateResult = MarginalStackMath.RateForNextDollar(
                MarginalIncomeType.OrdinaryEarned,
                annualHouseholdIncome: tax.AnnualHouseholdIncome,
                currentMagi: tax.AnnualHouseholdIncome,
                netInvestmentIncome: 0m,
                earnedIncomeYtd: tax.AnnualHouseholdIncome,
                scheduleCNetProfit: 0m,
                filing: filing,
                stateCode: tax.StateCode,
                taxYear: DateTime.Today.Year);
            // The local copy feeds the disability gap; the property exposes the same value to the
            // page only when a rate was computed.
            gapMarginalRatePct = rateResult.TotalRatePct;
            GapMarginalRatePct = gapMarginalRatePct;
        }

        LifeGap = CoverageGapMath.Life(GapIncomeUsed, GapYears, GapDebts, GapGoals, GapAssets, GapExistingLife);
        DisabilityGap = CoverageGapMath.Disability(GapEssentialMonthly, GapDisabilityBenefit,
            GapDisabilityEmployerPaid, gapMarginalRatePct);

        // Echo the effective income back into the form.
        GapIncome = GapIncomeUsed;
    }

    public IActionResult OnPostSave()
    {
        // Only new policies, with an id of 0 or less, go through the explore-own-data guard; edits
        // of existing ids skip it.
        if (Form.PolicyId <= 0)
        {
            IActionResult? scoped = ExploreGuards.ExploreOwnDataBoundary(this, "add-insurance-policy");
            if (scoped != null)
                return scoped;
        }

        if (string.IsNullOrWhiteSpace(Form.PolicyType))
            ModelState.AddModelError($"{nameof(Form)}.{nameof(Form.PolicyType)}", "Choose a policy type.");
        // Either a provider or a policy name is enough; only both blank is rejected.
        if (string.IsNullOrWhiteSpace(Form.Provider) && string.IsNullOrWhiteSpace(Form.PolicyName))
            ModelState.AddModelError($"{nameof(Form)}.{nameof(Form.Provider)}", "Add a provider or a short policy name.");
        if (Form.PremiumAmount < 0m)
            ModelState.AddModelError($"{nameof(Form)}.{nameof(Form.PremiumAmount)}", "Premium cannot be negative.");
        if (Form.Deductible < 0m)
            ModelState.AddModelError($"{nameof(Form)}.{nameof(Form.Deductible)}", "Deductible cannot be negative.");
        if (!ModelState.IsValid)
        {
            // Reloads the inventory for the page, then restores the posted Form, which Load
            // replaces when an edit id is given or the id is 0.
            InsurancePolicy posted = Form;
            Load(Form.PolicyId > 0 ? Form.PolicyId : null);
            Form = posted;
            ErrorMessage = "Check the highlighted fields and try again.";
            return Page();
        }
        // The save gives a new policy its id, so whether it was new is read before saving.
        bool added = Form.PolicyId <= 0;
        _data.SaveInsurancePolicy(Form);
        FlashMessage = added ? "Insurance policy added." : "Insurance policy updated.";
        // Redirects after a successful save so a browser refresh does not post the form again;
        // TempData carries the flash across.
        return RedirectToPage();
    }

    public IActionResult OnPostDelete(int id)
    {
        // A false return, such as for an unknown id, redirects quietly with no message.
        if (_data.DeleteInsurancePolicy(id))
            FlashMessage = "Insurance policy removed.";
        return RedirectToPage();
    }

    public static string RenewalLabel(DateTime? renewalDate, DateTime asOf)
    {
        if (renewalDate == null) return "No renewal date";
        // Both dates are truncated to midnight, so time of day never changes the count. Renewal on
        // Mar 3 as of Mar 1 gives "(2 days)".
        int days = (renewalDate.Value.Date - asOf.Date).Days;
        // Past dates count days overdue, with the singular only at exactly -1: "1 day overdue", "3
        // days overdue".
        if (days < 0) return $"{Math.Abs(days):N0} day{(days == -1 ? "" : "s")} overdue";
        if (days == 0) return "Renews today";
        return $"{renewalDate.Value:MMM d, yyyy} ({days:N0} day{(days == 1 ? "" : "s")})";
    }

    private void Load(int? editId)
    {
        Report = _data.GetInsuranceInventory();
        EditingPolicyId = editId;
        // An id not found in the inventory gives a blank policy instead of an error.
        if (editId != null)
            Form = Report.Policies.FirstOrDefault(p => p.PolicyId == editId) ?? new InsurancePolicy();
        else if (Form.PolicyId == 0)
            Form = new InsurancePolicy { PolicyType = "Auto", PremiumCadence = "Annual" };
    }
}
