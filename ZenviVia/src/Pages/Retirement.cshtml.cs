using ZenviVia.Data;
using ZenviVia.FinanceCore;
using ZenviVia.Services;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Logging;
using static ZenviVia.FinanceCore.FilingStatus;
using static ZenviVia.FinanceCore.ProvenanceTier;
namespace ZenviVia.Pages;

public partial class RetirementModel(
    HouseholdState hh,
    UserPreferences prefs,
    IScenarioRepository scenarios,
    IQuoteService quotes) : PageModel
{
    /// <summary>
    /// A true result from RequireAccountsAsync ends the handler before anything is loaded; the same
    /// gate guards the POST twin below.
    /// </summary>
    public async Task OnGetAsync() { if (await RequireAccountsAsync()) return; await LoadAsync(); }
    public async Task OnPostAsync() { if (await RequireAccountsAsync()) return; await LoadAsync(); }

    // ── Lever committers — commit a suggested Tune-lever value to an
    //    input and recompute. Mirrors OnPostActSurpriseAsync's load-apply-
    //    LoadAsync loop. The sorted-Plates invariant is taken care of by
    //    LoadAsync's hh.ApplyTo(res), exactly as every other action handler.
    public async Task OnPostCommitGuardrailsAsync(double gr, double gu)
    { using var _ = await hh.BeginChangeAsync(EditScope.Input); hh.RetirementSafeWithdrawal = (decimal)gr; hh.RetirementGuardrailAlt = (decimal)gu; await LoadAsync(); }

    // Read-only lever-movement review — loads the LATEST tax-law rules
    // (with the in-pair 2015–2035 extrapolation) and re-runs every
    // year through them, side by side with the pinned numbers. Nothing
    // commits; the snapshot pin and downloaded source text are untouched.
    public async Task OnGetReviewLatestTaxLawAsync()
    {
        // Returning before BeginChangeAsync means a household without accounts never opens a
        // Profile edit scope.
        if (await RequireAccountsAsync()) return;
        // The scope is disposed only when the method returns, so the later LoadAsync also runs
        // inside this Profile edit.
        using var _ = await hh.BeginChangeAsync(EditScope.Profile);
        var res = hh.ApplyTo();
        var y = hh.RetirementStartYear;
        // The same Schedule 1-A / senior-floor per-year roll
        // UserPreferences.Apply(res) performs — without it a Pinned year's
        // Standard column reprices WITHOUT the No-tax-on deductions that re-run
        // now includes, inverting "no change reads neutral".
        var roll = UserPreferences.RollTaxLawYears(res, y,
            hh.RetirementPartnerStartYear, prefs.TaxEffWorkerTipsPct, prefs.TaxEffWorkerOTPct);
        // The number of years the pinned rules rolled through; the review reports it beside the
        // latest-law numbers.
        var pinnedTaxYears = roll.Count;
        // The review flags a fallback whenever the pinned roll produced no federal retired
        // schedule.
        var usedFallback = !roll.FedRetired;
        // Extend a copy — the shared FederalTax*/StateTax* statics are for the
        // modern-law pair, and a live-state mutation would leak into every other page.
        var latest = new SnapshotLoader(FeatureFlags.LocalConfigPath, env).Load();
        // These four assignments replace only the copy's schedules; the loaded snapshot file and
        // the shared schedules are left as they were.
        latest.FederalTaxYearsRetired = FederalTaxSchedule.Extrapolate2035(FederalTaxSchedule.YearsRetired);
        latest.FederalTaxYearsWorking = FederalTaxSchedule.Extrapolate2035(FederalTaxSchedule.YearsWorking);
        latest.StateTaxYearsRetired = StateTaxSchedule.Extrapolate2035(StateTaxSchedule.YearsRetired);
        latest.StateTaxYearsWorking = StateTaxSchedule.Extrapolate2035(StateTaxSchedule.YearsWorking);
        // Keep the anchors honest on the latest-law copy too.
        var bakedPriorAnchor = true;
        // The anchor is copied only when the pinned result carries a single-filer standard
        // deduction; otherwise bakedPriorAnchor stays true.
        if (res.FedStdDedSingle is { } fedAnchor)
        {
            latest.FederalTaxStdDedSingle = fedAnchor;
            // The prior anchor is keyed on next calendar year, not on the plan's start year.
            var by = DateTime.Today.Year + 1;
            // If next year is in the extrapolated schedule its deduction is used; otherwise the
            // plan start year's deduction is used. The start year must then be present, or the
            // indexer throws.
            latest.FederalTaxStdDedSinglePrior = latest.FederalTaxYearsRetired.TryGetValue(by, out var baked)
                ? baked.Deduction : latest.FederalTaxYearsRetired[y].Deduction;
            bakedPriorAnchor = baked.Deduction is 16100m;
        }
        // Same arguments as the pinned roll above; only its ScheduleProvenance reaches the review.
        var latestRoll = UserPreferences.RollTaxLawYears(res, y,
            hh.RetirementPartnerStartYear, prefs.TaxEffWorkerTipsPct, prefs.TaxEffWorkerOTPct);
        FinanceCore.Result? latestRes = null;
        string? latestTaxError = null;
        // A failed latest-law run is reported in the review instead of failing the page. The
        // filter catches exceptions raised from the app's own assemblies, plus argument, state,
        // arithmetic and index errors. OverflowException is excluded so it reaches the dedicated
        // catch below. Anything else propagates.
        try { latestRes = hh.ApplyTo(rs: latest); }
        catch (Exception ex) when (ex is not OverflowException
            && (ex.Source is "ZenviVia.FinanceCore" or "ZenviVia.Tax" or "ZenviVia"
            || ex is ArgumentException or InvalidOperationException or ArithmeticException or IndexOutOfRangeException))
        {
            latestTaxError = ex.Message; // the projection's own explainable failure message
            log.LogWarning(ex, "Latest-law re-run failed");
        }
        catch (OverflowException ex)
        {
            log.LogWarning(ex, "Latest-law re-run overflowed");
            // Overflow gets fixed wording, because the raw overflow message gives the user nothing
            // to act on.
            latestTaxError = "the latest-law numbers overflowed the model's decimal range " +
                "(a pathological projection; try narrowing the inputs)";
        }
        // latestRes is null whenever latestTaxError is set. FedWasExtrapolated is true when the
        // latest federal schedule reaches the year after the plan start.
        ViewData["LatestTax"] = new LatestTaxReview(res, latestRes, latest.TaxRulesVersion, pinnedTaxYears,
            FedWasExtrapolated: latest.FederalTaxYearsRetired.ContainsKey(y + 1),
            HasPartner: hh.RetirementPartnerStartYear is not null,
            FallbackUsed: usedFallback,
            BakedPriorAnchor: bakedPriorAnchor,
            latestRoll.ScheduleProvenance, latestTaxError);
        await LoadAsync();
        // This is the one retirement handler that re-projects with
        // the Save lane's single-pass DepthPasses cap. Any pass SKIPPED above is
        // warned deterministically (it does not depend on W's history, so on a
        // young W the deviation would be silent without this). Suppressed when
        // OnGetAsync has already announced a coarse ranking.
        AddRankingCaveatIfCoarse("revlaw");
    }

    // Side-by-side plan comparison.
    // The map travels across THREE requests as [BindProperty]s.
    // GET posts it in HIDDEN fields; a JS-off MIXED re-solve (one form)
    // round-trips exactly that, so the stamp there is still true. The
    // /RetirementCompare page posts it as BINDINGS PLUS PlanMapFingerprint —
    // and [BindProperty] attributes HEAVY-page state into lightweight-page
    // form bodies, where it is a FOREIGN VALUE: the dropped uneven-cadence
    // :NNNNNNNN suffix is absent AND EnglishMapFingerprint() stamps the very
    // same lossy serialization, so the stamp MATCHES. The gate therefore keys
    // on the ORIGIN — the "pcmp:" TOKEN.
    public async Task<IActionResult> OnPostCompareAsync()
    {
        // Unlike the other handlers, this one redirects back to the page instead of rendering it.
        if (await RequireAccountsAsync()) return RedirectToPage("Retirement");
        // A missing or unparseable rate leaves the household's current value unchanged.
        if (double.TryParse(Col.RetWithdrawalRateGr, out var gr)) hh.RetirementSafeWithdrawal = (decimal)gr;
        if (double.TryParse(Col.RetWithdrawalRateAlt, out var gu)) hh.RetirementGuardrailAlt = (decimal)gu;
        // The prefix marks the fingerprint as having come through this handler; the gate described
        // above keys on it. Blank fingerprints are left unprefixed.
        if (!string.IsNullOrWhiteSpace(Col.PlanMapFingerprint))
            Col.PlanMapFingerprint = $"pcmp:{Col.PlanMapFingerprint}";
        using var _ = await hh.BeginChangeAsync(EditScope.Input);
        await LoadAsync();
        // PlanComparer re-projects once
        // per plan per depth — comparing a SAVED plan (which carries depth 1)
        // against an unsaved one is what shows a lax flip. Read the depth
        // straight off the builds; W is the binding history, probed through the
        // same View.ForecastEquity the comparison pairs use (x 0.15).
        if (ViewData["PlanComparison"] is PlanComparer pc)
        {
            // Either side being coarse makes the whole pair count as underweighted for the row
            // warnings below.
            var uw = pc.Saved.Coarse || pc.Proposed.Coarse;
            AddRankingCaveat(DepthPasses.CoarseWarning("the saved and proposed plans were compared", pc.Saved.Coarse, pc.Proposed.Coarse));
            var span = pc.Saved.Feature?.Span ?? pc.Proposed.Feature?.Span;
            var hist = View.ForecastEquity(span, 0.15m).HistoryYears;
            // DistinctBy keeps the first toy of each name, so a toy on both sides is warned once,
            // using the saved plan's entry.
            foreach (var toy in pc.Saved.Build.Toys.Concat(pc.Proposed.Build.Toys).DistinctBy(t => t.Name))
                if (toy.Dropped || toy.Skipped)
                {
                    // A dropped or skipped toy also marks the pair underweighted, which feeds the
                    // row checks below.
                    uw = true;
                    AddRankingCaveat(toy.Skipped
                        ? $"The {toy.Name.ToLower()} toy was skipped for the Save pass — the pair underweights its full cost. Reload with ?full=1."
                        : $"The {toy.Name.ToLower()} toy was dropped before the Save pass ({toy.Reason}) — the stored historical sequence can't carry it, so the pair underweights its cost.");
                }
            // The saved side is checked first; the proposed side is checked only when the saved
            // side adds no caveat. The loop stops at the first row that adds one, so there is at
            // most one row warning.
            foreach (var row in pc.Rows)
                if ((WarnRankingCaveat(ZenviVia.FinanceCore.W.LowConfidenceStamp(row.SavedW, hist), uw) is { } w1 && AddRankingCaveat(w1))
                 || (WarnRankingCaveat(ZenviVia.FinanceCore.W.LowConfidenceStamp(row.ProposedW, hist), uw) is { } w2 && AddRankingCaveat(w2)))
                    break;
        }
        // This runs whether or not a comparison was built.
        AddRankingCaveatIfCoarse("comparator");
        return Page();
    }

    // Sensitivity-sweep picker write. The chosen metric is
    // OVERLAY DATA — it dies with the tab, never touches the shared household
    // or the saved plan's input snapshot. Validated
    // against the whitelist; anything else drops the override and the next
    // render falls back to the input matrix's own default.
    public async Task<IActionResult> OnPostSweepMetricAsync(string? plotMetric)
    {
        if (await RequireAccountsAsync()) return RedirectToPage();
        // A null or unlisted metric clears the override rather than keeping the previous pick.
        SweepMetricOverride = SweepGrid.ValidMetric(plotMetric) ? plotMetric : null;
        // Redirecting after the write means a browser refresh does not repost the form.
        return RedirectToPage();
    }

    /// <summary>
    /// The monthly figure is annualised and capped. For example, 2,000 becomes 24,000, while 30,000
    /// becomes 360,000 and is capped to 300,000.
    /// </summary>
    public async Task<IActionResult> OnPostCommitLtciAsync(double lt)
    { using var _ = await hh.BeginChangeAsync(EditScope.Input); hh.RetirementLtcAnnualCost = (decimal)Math.Min(300000, lt * 12); await LoadAsync(); return Page(); }

    /// <summary>
    /// Committing an age always switches the option on too.
    /// </summary>
    public async Task<IActionResult> OnPostCommitPpaAsync(int pp)
    { using var _ = await hh.BeginChangeAsync(EditScope.Input); hh.RetirementPpaEnabled = true; hh.RetirementPpaAge = pp; await LoadAsync(); return Page(); }

    // Commit the best-for-the-pair pass assignment as the new quarter cohort.
    // Same shape as act/undo-surprise: hh IS profile state → one
    // EditScope.Profile; the empty-AnchorFingerprint guard inside
    // InlineActions.CommitPair covers the scenario-loaded case. The walk
    // composition rule is untouched.
    public async Task<IActionResult> OnPostCommitPairAsync()
    {
        using var _ = await hh.BeginChangeAsync(EditScope.Profile);
        var res = hh.ApplyTo();
        var mi = RetirementMath.Compute(res, hh.RetirementStartYear, hh.RetirementPartnerStartYear, prefs.TaxEffWorkerTipsPct, prefs.TaxEffWorkerOTPct);
        var h = hh.History; var seq = RetirementSequence.Derive(RetirementSequence.Years(res, mi), res.MarketHistory);
        // The withdrawal rate is stored as a percentage and passed as a fraction (4 → 0.04). A
        // null result means nothing was committed, and the page answers 404.
        if (InlineActions.CommitPair(hh, prefs, mi, seq, h.Anchor, hh.RetirementSafeWithdrawal / 100m) == null)
            return NotFound();
        await LoadAsync();
        // Set after LoadAsync so the view can confirm the commit.
        PairCommitted = true;
        return Page();
    }

    // Inline retry for the chart's transient sampling-error state —
    // re-run the SNAPSHOT sampling with a fresh roll. The snapshot's inputs are
    // in hand and unchanged; this is pure RNG, not a new computation path.
    public async Task<IActionResult> OnPostRetrySamplingAsync()
    {
        // A null span is passed here, unlike the comparison handler, which passes a plan span.
        var f = View.ForecastEquity(null, 0.15m);
        var h = hh.History;
        (int Year, decimal Return)[]? drawn = null;
        try
        {
            // Random.Shared is unseeded, so each retry draws a different sequence from the same
            // inputs.
            drawn = ZenviVia.FinanceCore.Sampler.DrawReturns(
                f.BootSpan, f.FutureYears, h.Anchor, Random.Shared, h.Floor);
        }
        catch (ZenviVia.FinanceCore.MathDomainException ex)
        {
            // Only a math-domain failure becomes a 422 message; any other exception propagates.
            log.LogWarning(ex, "HTTP 422 sampling retry (retirement)");
            ModelState.AddModelError(string.Empty, Response.Http422("sampling misconfigured"));
            RetirementRetryStillFailed = true;
            await LoadAsync();
            return Page();
        }
        // A null draw keeps any earlier override and leaves the retry marked as failed.
        if (drawn is not null)
        {
            SnapshotReturnDrawnOverride = drawn; // dies with the tab; never persisted
            RetirementRetryStillFailed = false;
        }
        else
            RetirementRetryStillFailed = true;
        await LoadAsync();
        return Page();
    }

    // The OnPost twin of the one LoadAsync
    // inline. An earlier change widened the snapshot fork to two schedules (tax AND
    // account-limit freeze) and added an account-path constituent reject;
    // this leg was missed, so single-schedule edit posts and the response of
    // a mixed-history re-solve suppressed the already-computed notes. Both
    // entry paths are exercised mechanically in HistoryNoteActionTests.
    private void AddHistoryNotesInline()
    {
        const string accountNote =
            "The retirement-account history doesn't yet cover your plan: the Median, P10–P90 band and MAX SAFE WITHDRAWAL use the rows' COMPUTED dollar paths — the balance component isn't backtested, so your balance bands (P10–P90) and median stay first-year deterministic. Hit Run NOW for the whole pair to use the historical sequence.";
        const string persistNote =
            "Your save persists the rows' COMPUTED dollar paths — the year-by-year retirement-account balances differ from a re-Run rebuild's account history on a plan with retirement accounts.";
        // An empty key makes these model-level errors, so they show in the page's summary rather
        // than beside a field.
        if (HistoryNote is not null)
            ModelState.AddModelError(string.Empty, HistoryNote);
        // The account note and the persistence note always appear together.
        if (HistoryAccountNote is not null)
        {
            ModelState.AddModelError(string.Empty, accountNote);
            ModelState.AddModelError(string.Empty, persistNote);
        }
    }
}
