using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using ZenviVia.Core;
using ZenviVia.FinanceCore;
using ZenviVia.Services;

namespace ZenviVia.Pages;

public class RetirementModel : PageModel
{
    private readonly DataService _data;
    private readonly BiggestLeverService _lever;
    private string? _saveFailureReason;

    /// <summary>Household answer shown when no filing status has been chosen yet.</summary>
    public const string HouseholdTypeNotChosen = "not-chosen";

    private bool? _householdTypeChosen;

    public RetirementModel(DataService data, BiggestLeverService lever)
    {
        _data = data;
        _lever = lever;
    }

    [BindProperty]
    public RetirementInputs Inputs { get; set; } = new();

    [BindProperty(SupportsGet = true, Name = "rsu")]
    public bool ShowRsuUpside { get; set; }

    [BindProperty]
    public K401QuarterEntry NewQuarter { get; set; } = new();

    /// <summary>
    /// Optional page-only stocks overrides for the backtest (?bt-stocks=…,
    /// ?bt-stocks-ret=…), mostly for inspecting the engine against the SWR
    /// tables. Deliberately NOT bound to Inputs: the saved allocation stays
    /// the single source of truth, and the overrides vanish on reload.
    /// </summary>
    [BindProperty(SupportsGet = true, Name = "bt-stocks")]
    public decimal? BacktestStocksPct { get; set; }

    [BindProperty(SupportsGet = true, Name = "bt-stocks-ret")]
    public decimal? BacktestStocksRetPct { get; set; }

    /// <summary>Plain-English confidence description (rough / directional / defensible).</summary>
    public RetirementConfidence Confidence { get; private set; } = new("rough", Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>());

    public RetirementProjection Projection { get; private set; } = new();
    public MonteCarloResult MonteCarlo { get; private set; } = new();

    /// <summary>
    /// Per-calendar-year RSU upside map (vested quantity × (current price − modeled grant FMV)),
    /// already vesting-filtered.
    /// </summary>
    public IReadOnlyDictionary<int, decimal> RsuUpsideByYear { get; private set; } = new Dictionary<int, decimal>();

    /// <summary>Tickers of unvested grants that have no price and so add no upside.</summary>
    public List<string> RsuUpsideMissingPrices { get; private set; } = new();

    public global::ZenviVia.Services.LeverAnalysis Levers { get; private set; } = new();

    /// <summary>Primary claim-age scenario set (62/67/70) for the current plan inputs.</summary>
    public ClaimScenarioSet PrimaryClaimScenarios { get; private set; } = new();

    /// <summary>Strategy bridge matrix for the current plan inputs.</summary>
    public StrategyScenarioSet Strategies { get; private set; } = new();

    /// <summary>Tax-valley and Roth-bridge estimator (when configured).</summary>
    public TaxValleyAnalysis TaxValley { get; private set; } = new();
    public TaxValleyConfidence TaxValleyConfidence { get; private set; } =
        new("rough", Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>());

    /// <summary>Which benefits survive the first death (survivor's own PIA vs. the old couple benefit).</summary>
    public SpousalSurvivorOutlook Outlook { get; private set; } = new();

    /// <summary>Prospective/no-subsidy ACA benchmark and coverage-vs-savings advisory.</summary>
    public AcaAnalysis Aca { get; private set; } = new();
    public AcaConfidence AcaConfidence { get; private set; } =
        new("rough", Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>(), 0, 0, 0);

    /// <summary>401k activity for the history panel.</summary>
    public Retirement401kActivity K401 { get; private set; } = new();

    /// <summary>Recorded quarter-end 401k balances.</summary>
    public List<K401QuarterPoint> K401History { get; private set; } = new();

    /// <summary>Whether the 401k history panel is shown.</summary>
    public bool ShowK401HistoryPanel { get; private set; }

    public DataService Data => _data;
    public RetirementPoint RetirementAt => RetirementPoint.From(Inputs);

    /// <summary>
    /// Median balance in <paramref name="mc"/> at retirement age.
    /// <para>Null when the projection never reaches retirement.</para>
    /// </summary>
    public decimal? MedianAtRetirement(MonteCarloResult mc) => RetirementAt.MedianIn(mc);

    /// <summary>True once plan inputs exist enough for the Retirement Room forecast and benchmark —
    /// not merely that the user has visited/saved the form. New users get the input gate first.</summary>
    public bool InputsConfigured => Inputs.AnnualSpendingToday > 0;

    /// <summary>True when the inputs hold enough retirement data to project from.</summary>
    public bool HasRetirementData => Inputs.HasRetirementData;

    /// <summary>Notices about Social Security claims already under way; empty when the plan cannot be estimated.</summary>
    public IReadOnlyList<PastClaimNotice> PastClaimNotices => CanEstimate
        ? SocialSecurityInputValidation.PastClaimNotices(Inputs)
        : [];

    /// <summary>Manual behavior inputs can be recorded even when a retirement-age
    /// Social Security claim violates SSA rules. The estimator refuses that claim.</summary>
    public bool CanEstimate => SocialSecurityAssessment.CanEstimate && ModelState.IsValid;

    public string UnavailableReason =>
        _saveFailureReason ??
        (ModelState.IsValid ? SocialSecurityAssessment.Summary :
            "Correct the highlighted inputs before estimating this plan. Your changes have not been saved.");

    public RetirementYear? YearAtBothRetired =>
        Projection.Years.FirstOrDefault(y => y.BothRetired);

    /// <summary>Whether a household filing status has been chosen, read once per request.</summary>
    public bool HouseholdTypeChosen =>
        _householdTypeChosen ??= _data.LoadAccountantTaxContext().FilingStatusChosen;

    /// <summary>The household answer to show: the one just submitted, else the saved one, else "not chosen".</summary>
    public string HouseholdTypeSelection
    {
        get
        {
            // A value from the current post wins over the saved one. After a rejected save the
            // page therefore shows the answer that was attempted.
            string? attempted = NormalizeHouseholdAnswer(
                ModelState.TryGetValue($"{nameof(Inputs)}.{nameof(RetirementInputs.HouseholdType)}", out var entry)
                    ? entry.AttemptedValue
                    : null);
            if (attempted != null) return attempted;
            if (!HouseholdTypeChosen) return HouseholdTypeNotChosen;
            return Inputs.IsSingle ? "single" : "joint";
        }
    }

    private static string? NormalizeHouseholdAnswer(string? value)
    {
        string answer = (value ?? "").Trim().ToLowerInvariant();
        // Anything other than "single" or "joint" (blank, null or unknown) comes back as null,
        // which means "no answer given".
        return answer is "single" or "joint" ? answer : null;
    }

    public FidelityBenchmark? Benchmark { get; private set; }

    /// <summary>Optional backtest for the existing Retirement Room feature.</summary>
    public CalcResult<HistoricalBacktestResult>? Backtest { get; private set; }

    /// <summary>Last CSV save for 401k history (Post–Redirect–Get).</summary>
    [TempData]
    public string? K401HistorySuccessMessage { get; set; }

    [TempData]
    public string? ToastMessage { get; set; }

    /// <summary>
    /// "Your plan is saved." — set after a successful save, the same way
    /// ToastMessage is, so the page can confirm it after the redirect.
    /// </summary>
    [TempData]
    public bool PlanInputsSaved { get; set; }

    /// <summary>RSU-upside mirrors of <see cref="Projection"/>/<see cref="MonteCarlo"/> (vesting-filtered) — null unless that segment is on and there is a mark.</summary>
    public RetirementProjection? ProjectionUpside { get; private set; }
    public MonteCarloResult? MonteCarloUpside { get; private set; }

    /// <summary>Did RSU upside add anything beyond the modeled vest-day value?</summary>
    public bool HasRsuUpside => RsuUpsideByYear.Values.Any(v => v > 0);

    /// <summary>Lifetime RSU upside (unvested priced grants × current-minus-grant price).</summary>
    public decimal RsuUpsideTotal => RsuUpsideByYear.Values.Sum();

    /// <summary>Household partners loaded for this plan.</summary>
    public List<Partner> Partners { get; private set; } = new();

    /// <summary>Stable Primary/Spouse actors resolved from the household partners.</summary>
    public PlanPartnerResolution PlanPartners { get; private set; } = PlanPartnerResolution.None;

    /// <summary>Notices for this view only; notice text never changes calculations.</summary>
    public IReadOnlyList<string> PlanPartnerNotices =>
        SocialSecurityInputValidation.SpouseTwinNotice(Inputs) is { } twinNotice
            ? PlanPartners.Notices.Append(twinNotice).ToList()
            : PlanPartners.Notices;

    public string PrimaryLabel =>
        NonBlank(PlanPartners.Primary?.ShortName) ?? "Primary";
    public string SpouseLabel =>
        NonBlank(PlanPartners.Spouse?.ShortName) ?? "Spouse";

    private static string? NonBlank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;

    /// <summary>GlideSlope readout — reachable vs. probable, built from the plan inputs and the Monte Carlo run.</summary>
    public GlideSlopeReadout GlideSlope { get; private set; } = new();

    /// <summary>
    /// The retirement answer as where the money is, per bucket — what is reachable, what is
    /// probable, in which money — with nothing retired until the calendar gets there. Built from
    /// the same forecast as every other number on the page; no second calculation kept. Empty
    /// while inputs are missing (the input gate handles that and draws no tower).
    /// </summary>
    public global::ZenviVia.Core.OpeningPathViewModel RoomPath { get; private set; } = global::ZenviVia.Core.OpeningPathViewModel.Empty;

    /// <summary>
    /// The single entry point the Retirement Room view reads: a position read plus the buckets —
    /// the same model the home view hangs off. Backed by <see cref="RoomPath"/>; does not run a
    /// second computation.
    /// </summary>
    public RetirementRoomRead RoomRead { get; private set; } = RetirementRoomRead.Empty;

    public SocialSecurityInputAssessment SocialSecurityAssessment { get; private set; } =
        new([], []);

    public void OnGet()
    {
        Inputs = _data.LoadRetirementInputs();
        Recalc();
    }

    public async Task<IActionResult> OnPostAsync()
    {
        // The flag is cleared first, so only a save that reaches the redirect below confirms
        // "saved".
        PlanInputsSaved = false;

        // A partner-scoped view renders these inputs but ignores them on save — so
        // it must not say it saved.
        if (_data.IsRequestScopedToPartner)
        {
            ToastMessage = "Retirement plan inputs are a household-wide setting — ask the account holder to change them.";
            return RedirectToPage();
        }

        // Two loads are made: the plan as displayed, used as the baseline for change detection,
        // and an editing copy that the form binds onto.
        var displayedPlan = _data.LoadRetirementInputs();
        Inputs = _data.LoadRetirementInputsForEditing();
        // A field left out of the form keeps the value it was shown with — it
        // is never reset to zero.
        decimal storedBenchmark = Inputs.AcaBenchmarkAnnual;
        // Remember the household answer as loaded, so a form without one keeps it.
        string baselineHouseholdType = Inputs.HouseholdType;
        bool householdChosenBefore = HouseholdTypeChosen;

        // Social Security amounts bind through their own form reader; the rest
        // of the plan inputs bind from an explicit allow-list.
        SocialSecurityFormInput.Bind(Request.Form, ModelState, Inputs);
        await TryUpdateModelAsync(Inputs, nameof(Inputs),
            i => i.HouseholdType, i => i.PrimaryBirthDate, i => i.SpouseBirthDate,
            i => i.PrimaryRetirementAge, i => i.SpouseRetirementAge, i => i.PlanningAge,
            i => i.Primary401kBalance, i => i.Primary401kLoan, i => i.PrimaryPensionBalance,
            i => i.SpouseSepIra, i => i.OtherRetirement,
            i => i.PrimaryAnnualContribution, i => i.PrimaryAnnualDeferral, i => i.SpouseAnnualContribution,
            i => i.PreRetReturn, i => i.PostRetReturn, i => i.ReturnVolatility, i => i.PostRetVolatility,
            i => i.Inflation, i => i.AnnualSpendingToday, i => i.AnnualHouseholdIncome, i => i.SoloSpendingRatio,
            i => i.PrimarySsClaimAge, i => i.SpouseSsClaimAge,
            i => i.PrimaryPensionMonthly, i => i.PrimaryPensionStartAge,
            i => i.PrimaryDeathAge, i => i.SpouseDeathAge,
            i => i.AcaBenchmarkAnnual, i => i.AcaRule, i => i.AcaFplBase, i => i.AcaCliffMultiple, i => i.AcaCapRate);
        // The household answer is read straight from the form and normalized. A missing or
        // unrecognized value keeps the loaded answer instead of clearing it.
        string? householdType = NormalizeHouseholdAnswer(Request.Form.TryGetValue(
            $"{nameof(Inputs)}.{nameof(RetirementInputs.HouseholdType)}",
            out var households) ? households.ToString() : null);
        Inputs.HouseholdType = householdType ?? baselineHouseholdType;
        // Once a household answer has been chosen it stays chosen. A post without the field cannot
        // set it back to "not chosen".
        bool householdChosenNow = householdType != null || householdChosenBefore;
        Inputs.HouseholdTypeChosen = householdChosenNow;
        // Single = no spouse at all → drop the spouse SS validation entirely
        // so a blank spouse field can't trip a phantom error.
        if (Inputs.IsSingle)
        {
            // Only the spouse Social Security keys are removed. Other spouse fields still validate
            // for single households.
            foreach (var f in new[] { "SpouseSsMonthly", "SpouseSsClaimAge", "SpouseSsAlreadyReceiving",
                                       "SpouseCurrentSsMonthly", "SpouseCurrentSsDelayedCreditsMonthly" })
                ModelState.Remove("Inputs." + f);
        }

        // Server-side birth gate: never trust the client gate. Compute ages
        // from any supplied birth dates before validation so a stale hidden age
        // cannot survive silently.
        if (Inputs.PrimaryBirthDate is { } pb)
            Inputs.PrimaryCurrentAge = Partner.AgeOn(pb, DateTime.Today);
        if (Inputs.SpouseBirthDate is { } sb)
            Inputs.SpouseCurrentAge = Partner.AgeOn(sb, DateTime.Today);

        foreach (SocialSecurityInputIssue issue in SocialSecurityInputValidation.Assess(Inputs).Errors)
            ModelState.AddModelError(
                $"{nameof(Inputs)}.{issue.Field}", issue.Message);

        // Any AcaRule other than "cap" or "cliff" (either case) blocks the save instead of
        // snapping to a default.
        if (!string.Equals(Inputs.AcaRule, "cap", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(Inputs.AcaRule, "cliff", StringComparison.OrdinalIgnoreCase))
            ModelState.AddModelError(
                $"{nameof(Inputs)}.{nameof(RetirementInputs.AcaRule)}",
                "Choose how the ACA subsidy is calculated: cap or cliff.");

        // Refusing the save discards the displayed state rather than restoring
        // it — whatever someone typed is exactly what they will see again.
        if (!ModelState.IsValid) { Recalc(); return Page(); }

        // Move the FPL base to the new filing status's default whenever the
        // form's Is Single toggle flipped — but only if the user left the
        // field alone and it still held the old filing status's default.
        if (Inputs.IsSingle != displayedPlan.IsSingle && Inputs.AcaFplBase == displayedPlan.AcaFplBase)
        {
            // Each filing status has its own stock FPL base (15,650 single, 21,150 joint). The new
            // default is applied only when the saved base still equals the old status's default,
            // so a base the user typed is never replaced.
            bool fplStillOnOldDefault = displayedPlan.AcaFplBase == (displayedPlan.IsSingle ? 15_650m : 21_150m);
            if (fplStillOnOldDefault) Inputs.AcaFplBase = Inputs.IsSingle ? 15_650m : 21_150m;
        }

        var warnings = new List<string>();

        // Clamp the controls to their safe ranges — a value outside snaps back
        // to the nearest bound. min/max on the inputs already prevent most of
        // this, but the explicit clamps make the page defended against
        // hand-crafted form posts that bypass the HTML constraints.
        int planningAge = Inputs.PlanningAge;
        Clamp(ref planningAge, 60, 110, "Planning age", ref warnings);
        Inputs.PlanningAge = planningAge;

        // The benchmark is an estimate only until someone enters a real
        // number. The database column has a non-null default, so "untouched
        // 0" and "genuinely zero" are impossible to tell apart here. A
        // submitted value differing from what started this save is the
        // explicit path; the old value is the implicit one.
        bool benchmarkSubmitted = Request.Form.ContainsKey($"{nameof(Inputs)}.{nameof(RetirementInputs.AcaBenchmarkAnnual)}")
                                     && Inputs.AcaBenchmarkAnnual != displayedPlan.AcaBenchmarkAnnual;
        // Once a benchmark has been quoted it stays quoted. A first quote needs a positive value
        // that is actually in the form and differs from the value displayed. Re-submitting an
        // unchanged 0 therefore does not count as a quote.
        Inputs.AcaBenchmarkQuoted = displayedPlan.AcaBenchmarkQuoted
                                     || (Inputs.AcaBenchmarkAnnual > 0 && benchmarkSubmitted);
        // If nothing new was submitted and no quote exists yet, the value loaded for editing is
        // put back. Binding cannot then overwrite the stored estimate.
        if (!benchmarkSubmitted && !displayedPlan.AcaBenchmarkQuoted)
            Inputs.AcaBenchmarkAnnual = storedBenchmark;

        decimal returnVolatility = Inputs.ReturnVolatility;
        Clamp(ref returnVolatility, 0, 50m, "Return volatility %", ref warnings);
        Inputs.ReturnVolatility = returnVolatility;
        decimal preRetReturn = Inputs.PreRetReturn;
        Clamp(ref preRetReturn, -10m, 30m, "Pre-retirement return %", ref warnings);
        Inputs.PreRetReturn = preRetReturn;
        decimal postRetReturn = Inputs.PostRetReturn;
        Clamp(ref postRetReturn, -10m, 30m, "In-retirement return %", ref warnings);
        Inputs.PostRetReturn = postRetReturn;
        decimal inflation = Inputs.Inflation;
        Clamp(ref inflation, 0, 20m, "Inflation %", ref warnings);
        Inputs.Inflation = inflation;
        decimal annualSpending = Inputs.AnnualSpendingToday;
        Clamp(ref annualSpending, 0, 10_000_000m, "Annual spending", ref warnings);
        Inputs.AnnualSpendingToday = annualSpending;

        // An ArgumentException from the save is shown as an ordinary form error. I/O and access
        // failures follow the recovery path below. Any other exception propagates.
        try
        {
            _data.SaveRetirementInputs(Inputs, householdChosenNow);
        }
        catch (ArgumentException ex)
        {
            // Use the same validation presentation as other form errors. Do not
            // expose an exception object in the rendered page.
            ModelState.AddModelError(string.Empty, ex.Message);
            Recalc();
            return Page();
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or System.IO.InvalidDataException)
        {
            // After this root has been read and before confirmation, SQLite may
            // already contain a committed transaction whose response was lost.
            // Leave that outcome to startup/request recovery, which distinguishes
            // committed, rolled-back, and unresolved work instead of reporting a
            // blind failure on a retry page.
            if (_data.HasPendingFinancialWrite) return RedirectToPage("/RecoverAccounts");
            // This reason replaces UnavailableReason for the rest of the request, so the estimate
            // panel explains the failed save instead of an input problem.
            _saveFailureReason = "BrimeMex could not confirm this save. Your entries are still shown below. Close any app using the data files and check that the data folder is writable, then retry. Before leaving this page, copy your entries; reload to check what was saved.";
            ModelState.AddModelError(string.Empty, _saveFailureReason);
            Recalc();
            return Page();
        }

        if (warnings.Count > 0)
            ToastMessage = "⚠️ Adjusted some inputs to be safe: " + string.Join("; ", warnings) + ".";

        // POST-Redirect-GET: the GET recalculates from the saved state.
        PlanInputsSaved = true;
        return RedirectToPage();
    }

    /// <summary>
    /// Removes the 401k history row for <c>quarterEnd</c>. Partner-scoped
    /// requests change nothing.
    /// </summary>
    public IActionResult OnPostDeleteQuarter(DateTime quarterEnd)
    {
        // A partner-scoped request does not own the household 401k history.
        if (_data.IsRequestScopedToPartner) return RedirectToPage();
        // A missing or malformed date binds to its default; stop here so it
        // never reaches the repository.
        if (quarterEnd == default) { K401HistorySuccessMessage = "⚠️ Pick the quarter-end row to remove."; return RedirectToPage(); }
        // Deleting a date that has no row is reported as unchanged rather than as an error.
        var r = _data.Delete401kQuarter(quarterEnd, "retirement-401k-history.csv");
        K401HistorySuccessMessage = r.Deleted
            ? $"✓ Removed the {r.Label} row. The trend chart no longer counts it."
            : $"⚠️ There is no {r.Label} row to remove — nothing changed.";
        return RedirectToPage();
    }

    /// <summary>
    /// Side action: record the vested-balance benchmark for a quarter-end date.
    /// User-supplied — never auto-generated or guessed. Upserts on date so a
    /// re-entry replaces rather than duplicates.
    /// </summary>
    public IActionResult OnPostAddQuarter()
    {
        // The explore-mode boundary is checked before the partner scope, and its result
        // short-circuits the action.
        var scoped = global::ZenviVia.Services.ExploreGuards.ExploreOwnDataBoundary(this, "add-401k-quarter");
        if (scoped != null) return scoped;
        if (_data.IsRequestScopedToPartner) return RedirectToPage();
        // A zero or negative vested balance is rejected. A loan amount alone cannot create a row.
        if (NewQuarter is null || (NewQuarter.QuarterEnd == default) || NewQuarter.VestedBalance <= 0)
        {
            K401HistorySuccessMessage = "⚠️ Enter at least a date and vested balance.";
            return RedirectToPage();
        }
        // The total in the message includes the outstanding loan on top of the vested balance, for
        // example 100,000 + 5,000 = $105,000.
        var total = NewQuarter.VestedBalance + NewQuarter.LoanOutstanding;
        var when = NewQuarter.QuarterEnd.ToString("yyyy-MM-dd");
        var outcome = _data.Save401kQuarter(new K401QuarterPoint
        {
            QuarterEnd = NewQuarter.QuarterEnd,
            VestedBalance = NewQuarter.VestedBalance,
            LoanOutstanding = NewQuarter.LoanOutstanding,
            Notes = NewQuarter.Notes ?? ""
        }, "retirement-401k-history.csv");
        // Saving to an existing quarter-end date replaces that row, so the message names the date
        // rather than a total.
        K401HistorySuccessMessage = outcome == DataService.K401QuarterSaveOutcome.Replaced
            ? $"✓ Replaced existing row for {when}."
            : $"✓ Added new row for {when} ({total:C0} total).";
        return RedirectToPage();
    }

    /// <summary>
    /// Apply the same range limits the form's <c>min</c>/<c>max</c> attributes
    /// declare, for inputs where the out-of-the-box behaviour is "snap back to
    /// the nearest bound" rather than "block the save." Adds a human-readable
    /// note to <c>warnings</c> whenever a value had to move, so the toast can
    /// tell the user what got adjusted and why.
    /// </summary>
    private static void Clamp(ref int value, int min, int max, string label, ref List<string> warnings)
    {
        // Bounds are inclusive, and a value exactly on a bound adds no warning.
        if (value < min) { warnings.Add($"{label} bumped up to {min} (was {value})"); value = min; }
        else if (value > max) { warnings.Add($"{label} capped at {max} (was {value})"); value = max; }
    }
    private static void Clamp(ref decimal value, decimal min, decimal max, string label, ref List<string> warnings)
    {
        // The 0.## format shows at most two decimals, so 50.004 appears as "50" in the note.
        if (value < min) { warnings.Add($"{label} bumped up to {min:0.##} (was {value:0.##})"); value = min; }
        else if (value > max) { warnings.Add($"{label} capped at {max:0.##} (was {value:0.##})"); value = max; }
    }

    private void Recalc()
    {
        SocialSecurityAssessment = SocialSecurityInputValidation.Assess(Inputs);
        LoadIndependentDetails();

        // This page cannot faithfully estimate an impossible Social Security
        // scenario. Preserve the qualitative inputs and leave the forecast absent
        // until the claim age is corrected; never edit the claim ages silently.
        if (!CanEstimate) return;

        Projection = _data.ProjectRetirement(Inputs);
        MonteCarlo = _data.RunMonteCarlo(Inputs);
        GlideSlope = GlideSlopeReadout.From(Inputs, MonteCarlo);

        var allocationDefaults = BacktestAllocation.Default;
        // The query-string overrides replace only the stock percentages, and only for this
        // request. Each one falls back to the engine default on its own.
        var btAllocation = new BacktestAllocation(
            BacktestStocksPct ?? allocationDefaults.StocksPctBeforeRetirement,
            BacktestStocksRetPct ?? allocationDefaults.StocksPctInRetirement);
        Backtest = HistoricalBacktestEngine.Run(Inputs, btAllocation, new Dictionary<int, decimal>(), DateTime.Today.Year);
        Confidence = _data.AssessRetirementConfidence(Inputs);
        // Built after the Monte Carlo run it reads, and after the probabilistic
        // chips it points at are known, so it cannot name a path the buttons
        // contradict. Empty — and the tower hidden with its heading — when there
        // is no dated landing to ground it.
        RoomPath = BuildRoomPath();
        // The readable position + buckets read the Retirement Room view renders. Built once per
        // request, additive: it restates RoomPath, it does not recompute the age or the balances,
        // so the tower and the position read can never say different things.
        RoomRead = RetirementRoomPresentation.BuildRead(Inputs, MonteCarlo, InputsConfigured && HasRetirementData);
        RsuUpsideByYear = _data.GetRsuUpsideMap();
        var rsuSummaryForMarking = _data.GetEquitySummary();
        RsuUpsideMissingPrices = rsuSummaryForMarking.Grants
            .Where(g => !g.HasPrice && g.UnvestedShares > 0)
            .Select(g => g.Grant.Ticker)
            .Where(t => !string.IsNullOrWhiteSpace(t))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(t => t, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // The upside runs are made only when the segment is requested and some year has positive
        // upside. Otherwise both mirrors stay null.
        if (ShowRsuUpside && HasRsuUpside)
        {
            ProjectionUpside = _data.ProjectRetirement(Inputs, includeRsuUpside: true);
            MonteCarloUpside = _data.RunMonteCarlo(Inputs, includeRsuUpside: true);
        }

        PrimaryClaimScenarios = _data.RunClaimScenarios(Inputs, new[] { 62, 67, 70 });
        Strategies = _data.RunStrategyScenarios(Inputs,
        [
            ("Take it early", 62, 62, 62),
            ("Bridge to 70", 62, 62, 70),
            ("Work until 65, bridge to 70", 65, 65, 70),
        ]);
        Outlook = _data.ComputeSpousalSurvivor(Inputs);
        TaxValley = _data.ComputeTaxValley(Inputs);
        TaxValleyConfidence = _data.AssessTaxValleyConfidence(Inputs);
        Aca = _data.ComputeAca(Inputs);
        AcaConfidence = _data.AssessAcaConfidence(Inputs);

        // This must run after MonteCarlo has been set, because it reads that run's success
        // probability.
        Levers = _lever.Compute(Inputs, MonteCarlo.SuccessProbability);
    }

    /// <summary>
    /// These details load before the estimability check, so partners, benchmark and 401k history
    /// still appear when the forecast is refused.
    /// </summary>
    private void LoadIndependentDetails()
    {
        // A scoped household request does not own the global 401k history.
        // Independent panels can still load without poisoning valid retirement inputs.
        if (!_data.IsRequestScopedToPartner)
        {
            K401 = _data.Load401kActivity();
            K401History = _data.Load401kHistory();
            // The panel also stays visible when the history file exists but is empty, or just
            // after a delete or add message, so that the message can be shown.
            ShowK401HistoryPanel = K401History.Count > 0 || _data.DataFileExists("retirement-401k-history.csv") ||
                                    !string.IsNullOrEmpty(K401HistorySuccessMessage);
        }

        Partners = _data.LoadPartners();
        PlanPartners = DataService.ResolvePlanPartners(Partners, Inputs.IsSingle);
        // FIDELITY BENCHMARK — savings as a multiple of income for the primary's age.
        Benchmark = BenchmarkService.FidelityForAge(Inputs.PrimaryCurrentAge, Inputs.AnnualHouseholdIncome, Inputs.StartingBalance);

        // Quarter-end pre-fill: start from the end of the current quarter.
        var now = DateTime.Today;
        // This gives the last month of the current quarter. May gives ((5-1)/3)*3+3 = 6, and
        // December gives 12.
        var qEndMonth = ((now.Month - 1) / 3) * 3 + 3;
        var qEndYear = now.Year;
        var qEnd = new DateTime(qEndYear, qEndMonth, DateTime.DaysInMonth(qEndYear, qEndMonth));
        // Until a week past that date, step back to the previous quarter end
        // (data has typically not landed yet).
        if (now < qEnd.AddDays(7))
        {
            qEnd = qEnd.AddMonths(-3);
            // The day is recomputed after AddMonths because AddMonths keeps or clamps the day.
            // Stepping back from 31 December lands on 30 September only through DaysInMonth.
            qEnd = new DateTime(qEnd.Year, qEnd.Month, DateTime.DaysInMonth(qEnd.Year, qEnd.Month));
        }
        NewQuarter = new K401QuarterEntry { QuarterEnd = qEnd };
    }

    private OpeningPathViewModel BuildRoomPath()
    {
        // Without spending or retirement data there is no tower to draw, so the empty model is
        // used and the heading is hidden.
        if (!InputsConfigured || !HasRetirementData)
            return OpeningPathViewModel.Empty;

        var accounts = _data.GetAccountsSummary();
        var credit = _data.GetCreditCardSummary();
        // Today's net worth is taken as liquid plus retirement plus real estate, minus loans and
        // card balances.
        var today = accounts.LiquidTotal + accounts.RetirementTotal + accounts.RealEstateTotal
                  - accounts.LoanTotal - credit.TotalBalance;
        return OpeningPath.Build(_data.LoadNetWorthTrend(), MonteCarlo, today, DateTime.Today,
            OpeningPathWindow.Full, Inputs.PlanningAge);
    }
}
