using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Filters;
using ZenviVia.Services;
using ZenviVia.FinanceCore;

namespace ZenviVia.Pages;

/// <summary>
/// Balance transfer manager. Tracks active wins and payoff status, surfaces
/// promo deadlines, and gives the household one place to close the loop.
/// </summary>
public class BalanceTransfersModel : PageModel
{
    private readonly DataService _data;
    private readonly BtPayoffSimulator _simulator;
    private readonly CapturedPdfQueueService? _pdfQueue;

    public BalanceTransfersModel(DataService data, BtPayoffSimulator simulator, CapturedPdfQueueService? pdfQueue = null)
    {
        _data = data;
        _simulator = simulator;
        _pdfQueue = pdfQueue;
    }

    // Split views
    public List<BalanceTransfer> All { get; private set; } = new();
    /// <summary>
    /// These are recomputed from All on every access. The hot paths above call them repeatedly,
    /// which re-filters the list each time.
    /// </summary>
    public List<BalanceTransfer> Active => All.Where(b => !b.IsDone).ToList();
    public List<BalanceTransfer> Done => All.Where(b => b.IsDone).ToList();
    public Dictionary<int, BtPayoffSimulation> Simulations { get; private set; } = new();
    public BtSimConfidence CascadeConfidence { get; private set; }
        = new BtSimConfidence("rough", Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>());

    // Edit form (create when BTId == 0)
    [BindProperty]
    public BalanceTransfer Edit { get; set; } = new();

    [TempData]
    public string? SuccessMessage { get; set; }

    public List<CardOption> CardOptions { get; private set; } = new();

    // 24-month promo-aware amortization for the cliff lens (one schedule per active
    // transfer with a balance and future deadline). Precomputed rather than calling
    // a method from the view.
    public Dictionary<int, List<BtScheduleRow>> Schedules { get; private set; } = new();

    // Paid-off transfers whose promo window is still open and that free up monthly
    // paydown money, most distant deadline first.
    public List<BalanceTransfer> RecentlyClosed { get; private set; } = new();

    // Captured statement PDFs pending review as balance-transfer statement candidates.
    public List<CapturedPdfQueueItem> StatementCandidates { get; private set; } = new();

    public DataService Data => _data;

    public decimal TotalActiveAmount => Active.Sum(b => b.CurrentBalance);
    public decimal TotalActiveOriginal => Active.Sum(b => b.Amount + b.Fee);
    public decimal TotalFees => All.Sum(b => b.Fee);
    public decimal TotalMonthlyPaymentNeeded => Active.Sum(b => b.MonthlyPaymentNeeded);
    public decimal TotalRiskInterest => Active.Sum(b => b.EstimatedInterestSincePromoEnded);
    public IEnumerable<BalanceTransfer> PaceEstablishedTransfers => Active.Where(b => b.PaceIsEstablished);
    public decimal RequiredPaymentForPaceEstablishedTransfers => PaceEstablishedTransfers.Sum(b => b.MonthlyPaymentNeeded);
    public decimal CurrentPaceTotal => PaceEstablishedTransfers.Sum(b => b.PaceMonthlyActual);
    public bool AnyPaceEstablished => Active.Any(b => b.PaceIsEstablished);
    public int BuildingPaceCount => Active.Count(b => !b.PaceIsEstablished);
    /// <summary>
    /// This covers pace-established transfers only, and it can go negative when the actual pace
    /// beats the need.
    /// </summary>
    public decimal PaceGapTotal => RequiredPaymentForPaceEstablishedTransfers - CurrentPaceTotal;
    /// <summary>
    /// Transfers already past their deadline are excluded, so this is null when every active promo
    /// has ended.
    /// </summary>
    public BalanceTransfer? EarliestCliff => Active
        .Where(b => b.DaysRemaining >= 0)
        .OrderBy(b => b.PromoEndDate)
        .FirstOrDefault();
    public decimal ProjectedAtCliffTotal => Active.Sum(b => b.ProjectedBalanceAtPromoEnd);
    public decimal CliffFirstMonthTotal => Active.Sum(b => b.CliffFirstMonthInterest);
    public decimal CliffFirstYearTotal => Active.Sum(b => b.CliffTwelveMonthInterest);
    public BtNextCheck? NextCheck { get; private set; }
    public BtClearPlan? ClearPlan { get; private set; }
    public int ClearPlanCardsWithCliffBalance => ClearPlan == null ? 0 :
        ClearPlan.Rows.Count(r => r.BalanceAtCliff > 0);
    public decimal ClearPlanBalanceAtCliffTotal => ClearPlan == null ? 0m :
        ClearPlan.Rows.Sum(r => r.BalanceAtCliff);
    public string ClearPlanCliffCaption => ClearPlanCardsWithCliffBalance switch
    {
        0 => "no card is modeled with a cliff balance",
        1 => "1 card reaches its cliff",
        _ => $"{ClearPlanCardsWithCliffBalance} cards reach their cliffs"
    };
    public string ClearPlanInterestCaption => ClearPlan is { TotalInterest: > 0 }
        ? "interest while balances run after promo"
        : "no post-promo interest in this plan";
    public BtPayoffMove? PayoffMove { get; private set; }
    /// <summary>Optional ?btbudget= — a scenario knob: the monthly dollars dedicated to
    /// balance transfers. Null means "use the default" (the total clear-in-time payment,
    /// rounded up to the next $25, at least $25).</summary>
    [BindProperty(SupportsGet = true)]
    public decimal? BtBudget { get; set; }

    /// <summary>The dollar amount the plan actually used — BtBudget when given and not
    /// negative (capped at $1,000,000), otherwise the default.</summary>
    public decimal EffectiveBtBudget { get; private set; }

    /// <summary>True when BT budget wasn't specified and the default is in use.</summary>
    public bool BudgetIsDefault => !BtBudget.HasValue;

    /// <summary>Override for "today" — lets tests pin the date so the assertions are deterministic. Defaults to DateTime.Today.</summary>
    public DateTime? AsOfOverride { get; set; }

    public bool ShowBusinessTaxOption { get; private set; }
    public int TrackedStatementCount { get; private set; }
    public ProvenanceInfo CockpitProvenance { get; private set; } = default!;

    public void OnGet()
    {
        var today = (AsOfOverride ?? DateTime.Today).Date;
        All = _data.LoadBalanceTransfers("balance-transfers.csv", asOf: today);
        // Pending balance-transfer statement candidates from the captured-PDF queue,
        // plus a count of statements already parsed against a transfer.
        if (!_data.IsRequestScopedToPartner && _pdfQueue != null)
        {
            // Candidates are loaded only for non-partner requests. Partners keep the empty list
            // and a tracked count of zero.
            StatementCandidates = _pdfQueue.LoadPendingBtCandidates(5);
            TrackedStatementCount = _pdfQueue.Load(includeParsed: true)
                .Count(p => p.Parsed && p.ParsedBtId != null);
        }

        var btPartner = _data.CurrentPartnerShortName;
        // A partner sees only their own and "Joint" cards, compared case-insensitively. Duplicate
        // card names keep the first row, and rows with blank names are dropped.
        CardOptions = _data.ReadCsv("credit-card-tracker.csv")
            .Where(r => btPartner == null ||
                        string.Equals(r.GetValueOrDefault("Owner", ""), btPartner, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(r.GetValueOrDefault("Owner", ""), "Joint", StringComparison.OrdinalIgnoreCase))
            .Select(r => new CardOption((r.GetValueOrDefault("Card Name") ?? "").Trim(),
                                          (r.GetValueOrDefault("Last 4") ?? "").Trim()))
            .Where(c => !string.IsNullOrWhiteSpace(c.Name))
            .GroupBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Payoff simulation, one per active transfer with a balance. All
        // pure engine work over the already-loaded rows.
        foreach (var b in Active.Where(b => b.CurrentBalance > 0))
            Simulations[b.BTId] = _simulator.Simulate(b.CurrentBalance);

        // What is this page's forecast relying on? It reads
        // recorded per-card paydown history — there is no modeled plan here.
        CascadeConfidence = _data.AssessBtSimConfidence(_data.LoadRetirementInputs(),
            Simulations.Values.Any(s => s.IsApplicable));
        CockpitProvenance = ProvenanceBadge.ForDerived(
            "Computed from each card's tracker row (balance, promo end, post-promo APR) and what's actually been paid down since the transfer — no plan, just recorded history.",
            asOf: null, today: today, isDemoData: _data.IsDemoData(),
            new[]
            {
                "the pace you've actually paid continues unchanged",
                "each card keeps its own post-promo APR for anything left at the cliff"
            });

        NextCheck = BuildNextCheck(Active);
        // Schedules need a future deadline (DaysRemaining > 0) and a balance, so they are keyed to
        // a subset of Active and cover 24 months.
        foreach (var b in Active.Where(b => b.DaysRemaining > 0 && b.CurrentBalance > 0))
            Schedules[b.BTId] = BtCliffMath.MonthlySchedule(
                b.CurrentBalance, b.MonthlyPaymentNeeded, b.PaceMonthlyActual, b.MonthsRemaining, 24);
        if (Active.Count > 0)
        {
            // Budget = BtBudget override, else the total clear-in-time payment rounded
            // up to the next $25. The override is capped at $1,000,000; a negative
            // value falls back to the default.
            var defaultBudget = Math.Ceiling(Math.Max(TotalMonthlyPaymentNeeded, 25m) / 25m) * 25m;
            // A negative override is ignored rather than clamped to zero, so it gets the default
            // budget. Zero is kept as given, which usually yields an empty plan that is then
            // dropped below.
            EffectiveBtBudget = BtBudget is { } b2 && b2 >= 0
                ? Math.Min(b2, 1_000_000m)
                : defaultBudget;
            // The plan is built only when at least one transfer is active, so ClearPlan and
            // PayoffMove stay null on an empty page.
            ClearPlan = _data.GetBtClearPlan(EffectiveBtBudget, asOf: today);
            // An empty plan (e.g. BtBudget=0) is dropped so the card shows its
            // empty-state message.
            if (ClearPlan.Rows.Count == 0) ClearPlan = null;
            // This may receive a null plan after the empty-plan drop. BuildPayoffMove returns null
            // in that case.
            PayoffMove = BuildPayoffMove(ClearPlan, Active, EffectiveBtBudget);
        }

        // Derived rows and rows without a real id are excluded, because the closeout link and
        // anchor need a stored BTId.
        RecentlyClosed = Done
            .Where(b => !b.IsDerived && b.BTId > 0 && b.PromoEndDate.Date > today && b.FreedMonthlyEstimate > 0)
            .OrderByDescending(b => b.PromoEndDate)
            .ToList();

        ShowBusinessTaxOption = _data.PaysQuarterlyEstimatedTaxes();

        // Pre-fill a sensible new-entry form (today's date, 18-month promo, 3% fee, 29.99% post-promo APR)
        Edit = new BalanceTransfer
        {
            BTId = 0,
            TransferDate = today,
            PromoEndDate = today.AddMonths(18),
            FeePercent = 3.0m,
            PostPromoAPR = 29.99m,
            Status = "active"
        };
    }

    public override void OnPageHandlerExecuting(PageHandlerExecutingContext context)
    {
        // Partner-scoped requests are read-only. Every POST is turned into a redirect back to the
        // page before the handler runs, so saves and deletes never reach DataService.
        if (_data.IsRequestScopedToPartner && HttpMethods.IsPost(context.HttpContext.Request.Method))
            context.Result = RedirectToPage();
        base.OnPageHandlerExecuting(context);
    }

    public IActionResult OnPostSave()
    {
        // Only new rows go through the explore boundary. Edits to existing ids (BTId > 0) skip it.
        if (Edit.BTId <= 0 && ExploreGuards.ExploreOwnDataBoundary(this, "add-balance-transfer") is { } blocked)
            return blocked;

        // If the user typed an amount/fee but left fee at 0, calc from percent.
        if (Edit.Fee <= 0 && Edit.FeePercent > 0 && Edit.Amount > 0)
        {
            Edit.Fee = Edit.Amount * Edit.FeePercent / 100m;
        }

        // Detect whether this save is the one that flips active → paid off.
        // Captured before the upsert so a same-save balance change also counts.
        var prior = Edit.BTId > 0
            ? _data.LoadBalanceTransfers("balance-transfers.csv", true)
                .FirstOrDefault(b => b.BTId == Edit.BTId)
            : null;
        // Either an explicit "paid-off" status or a zero balance counts as done, so a form that
        // only zeroes the balance still triggers the freed-money message.
        bool wasActive = prior is not null
            && !prior.Status.Equals("paid-off", StringComparison.OrdinalIgnoreCase)
            && prior.CurrentBalance > 0;
        bool nowPaidOff = Edit.Status.Equals("paid-off", StringComparison.OrdinalIgnoreCase)
            || Edit.CurrentBalance <= 0;
        // The posted balance is captured before the save because SaveBalanceTransfer may fill it
        // in. A new row posted with no balance and returned with a positive one gets the "starts
        // at amount plus fee" message.
        var balanceWhenSaved = Edit.CurrentBalance;

        _data.SaveBalanceTransfer(Edit);

        // A confirmed "done" that will actually free cash gets a freed-up-money
        // message and jumps to the card's closeout section. A retrospective date
        // correction (PromoEndDate already in the past) just gets the ordinary
        // confirmation: nothing to project forward.
        if (wasActive && nowPaidOff
            && Edit.PromoEndDate.Date > DateTime.Today && Edit.FreedMonthlyEstimate > 0)
        {
            SuccessMessage = $"{Edit.ToCardName} marked paid off — about {Edit.FreedMonthlyEstimate:C0}/mo of paydown money is freed up. Here's where it could work next.";
            return RedirectToPage(null, null, null, $"bt-{Edit.BTId}-closeout");
        }

        // The first branch fires only for a brand-new transfer whose balance was filled in during
        // the save. Edit.BTId is read after the save so the message can quote the assigned id.
        SuccessMessage = prior is null && balanceWhenSaved <= 0 && Edit.CurrentBalance > 0
            ? $"Balance transfer {Edit.BTId} added. Its current balance starts at {Edit.CurrentBalance:C2}, the amount plus the fee — edit it when the card's balance changes."
            : Edit.BTId > 0 ? $"Balance transfer {Edit.BTId} saved." : "New balance transfer added.";
        return RedirectToPage();
    }

    public IActionResult OnPostDelete(int id)
    {
        _data.DeleteBalanceTransfer(id);
        SuccessMessage = $"Balance transfer {id} deleted.";
        return RedirectToPage();
    }

    /// <summary>
    /// Checks run in a fixed priority order and the first match wins: overdue promo, projected
    /// cliff balance, pace gap, pace still forming, then the soonest deadline. Returns null when
    /// there is no active transfer or none with a balance and an open deadline.
    /// </summary>
    public static BtNextCheck? BuildNextCheck(IReadOnlyList<BalanceTransfer> active)
    {
        if (active.Count == 0)
            return null;

        // DaysRemaining < 0 means the deadline has passed. DaysRemaining of 0 (deadline today) is
        // still treated as inside the window by the later checks.
        var overdue = active
            .Where(b => b.CurrentBalance > 0 && b.DaysRemaining < 0)
            .OrderBy(b => b.PromoEndDate)
            .FirstOrDefault();
        if (overdue != null)
            return new BtNextCheck(
                Tone: "danger",
                Kicker: "Interest is active",
                Title: "Past promo deadline",
                Body: $"{overdue.ToCardName} ended its 0% window on {overdue.PromoEndDate:MMM d, yyyy}. The remaining balance is now modeled at {overdue.PostPromoAPR:0.##}% APR.",
                Href: $"#bt-{overdue.BTId}",
                ActionLabel: "Open this card",
                Amount: overdue.CurrentBalance,
                AmountCaption: "balance past the promo");

        // Promo-aware framing: size the cliff risk to the projected balance at
        // the promo deadline, not the current balance. Only fires for BTs with
        // PaceIsEstablished, since before that there's no trustworthy projection yet.
        var cliffExposure = active
            .Where(b => b.CurrentBalance > 0 && b.DaysRemaining >= 0 && b.PaceIsEstablished && b.ProjectedBalanceAtPromoEnd > 0)
            .OrderByDescending(b => b.CliffTwelveMonthInterest)
            .ThenByDescending(b => b.ProjectedBalanceAtPromoEnd)
            .ThenBy(b => b.PromoEndDate)
            .FirstOrDefault();
        if (cliffExposure is not null)
            return new BtNextCheck(
                "warn",
                "Largest cliff exposure",
                "Projected balance at the 0% deadline",
                $"At today's observed pace, {cliffExposure.ToCardName} may still carry a balance when the promo ends on {cliffExposure.PromoEndDate:MMM d}. That would make the post-promo APR matter.",
                $"#bt-{cliffExposure.BTId}",
                "Review the schedule",
                cliffExposure.ProjectedBalanceAtPromoEnd,
                "modeled left at cliff");

        // Pace framing: with no projected cliff balance, the biggest pace gap is
        // still worth leading with — it identifies which card has the largest
        // shortfall between actual and target pace.
        // Only fires for pace-established BTs, since brand-new ones would
        // surface noise on the very first payment.
        var paceGap = active
            .Where(b => b.CurrentBalance > 0 && b.DaysRemaining >= 0 && b.PaceIsEstablished && b.PaceGapMonthly > 1m)
            .OrderByDescending(b => b.PaceGapMonthly)
            .ThenBy(b => b.PromoEndDate)
            .FirstOrDefault();
        if (paceGap is not null)
            return new BtNextCheck(
                "warn",
                "Pace gap",
                "Current pace is under the clear-in-time rate",
                $"{paceGap.ToCardName} is tracking about {paceGap.PaceGapMonthly:C0}/mo under the pace that clears the balance before the 0% rate ends.",
                $"#bt-{paceGap.BTId}",
                "Open this card",
                paceGap.PaceGapMonthly,
                "monthly gap");

        var buildingPace = active
            .Where(b => b.CurrentBalance > 0 && b.DaysRemaining >= 0 && !b.PaceIsEstablished)
            .OrderBy(b => b.PromoEndDate)
            .FirstOrDefault();
        if (buildingPace is not null)
            return new BtNextCheck(
                "info",
                "Pace still forming",
                "Watch the first balance updates",
                $"{buildingPace.ToCardName} is too new for a useful pace read. Once a little history lands, this page can compare the observed paydown pace with the clear-in-time rate.",
                $"#bt-{buildingPace.BTId}",
                "Open this card",
                buildingPace.MonthlyPaymentNeeded,
                "clear-in-time rate");

        var soonest = active
            .Where(b => b.CurrentBalance > 0 && b.DaysRemaining >= 0)
            .OrderBy(b => b.PromoEndDate)
            .FirstOrDefault();
        if (soonest is null)
            return null;

        return new BtNextCheck(
            "ok",
            "Current pace clears the promos",
            "Next checkpoint is the earliest deadline",
            $"{soonest.ToCardName} is the next 0% window on the calendar. Keeping the balance current keeps this read useful.",
            $"#bt-{soonest.BTId}",
            "Open this card",
            soonest.MonthlyPaymentNeeded,
            "clear-in-time rate");
    }

    public static BtPayoffMove? BuildPayoffMove(
        BtClearPlan plan,
        IReadOnlyList<BalanceTransfer> active,
        decimal monthlyBudget)
    {
        // A null plan returns null before Infeasible is read, which avoids a null dereference when
        // the caller has dropped an empty plan.
        if (active.Count == 0 || plan == null)
            return null;

        if (plan.Infeasible)
        {
            // Floored at zero so the shortfall shown is never negative, even if the Infeasible
            // flag was set for another reason.
            var shortfall = Math.Max(0m, plan.TotalMinimums - plan.MonthlyBudget);
            return new BtPayoffMove(
                "danger",
                "Budget is below tracked minimums",
                $"Tracked card minimums add to {plan.TotalMinimums:C0} — above the current balance-transfer budget, so the plan below can't be met as modeled until the budget or the minimums change.",
                shortfall,
                "minimum shortfall",
                "#clear-plan",
                "Review budget");
        }

        // Ranked by first-month interest, not balance, because a smaller balance at a higher APR
        // can cost more. Balance breaks ties.
        var cliff = plan.Rows
            .Where(r => r.BalanceAtCliff > 0)
            .OrderByDescending(r => r.FirstMonthInterestAtCliff)
            .ThenByDescending(r => r.BalanceAtCliff)
            .FirstOrDefault();

        if (cliff != null)
        {
            var cliffBt = MatchBt(active, cliff);
            return new BtPayoffMove(
                "warn",
                "Largest cliff exposure",
                $"{cliff.CardName} is modeled with {cliff.BalanceAtCliff:C0} left when the 0% promo flips — the biggest first-month interest hit in this plan ({cliff.FirstMonthInterestAtCliff:C0}).",
                cliff.BalanceAtCliff,
                "left at cliff",
                cliffBt != null ? $"#bt-{cliffBt.BTId}" : "#clear-plan",
                "Open card");
        }

        var first = plan.Rows
            .Where(r => r.StartBalance > 0)
            .OrderBy(r => r.PromoEndDate)
            .FirstOrDefault();
        if (first == null)
            return null;

        var firstBt = MatchBt(active, first);
        return new BtPayoffMove(
            "ok",
            "Plan sends extra dollars to the earliest cliff",
            $"{first.CardName} is first in the promo-aware plan. Minimums get covered first, then extra BT dollars go at the earliest 0% deadline.",
            monthlyBudget,
            "monthly BT budget",
            firstBt != null ? $"#bt-{firstBt.BTId}" : "#clear-plan",
            "Open card");
    }

    /// <summary>
    /// Plan rows carry only last-4 and promo end. The exact match prefers both, so one card holding
    /// two transfers resolves to the right one. Otherwise it falls back to the first transfer on
    /// that card. A null result makes callers link to #clear-plan instead.
    /// </summary>
    private static BalanceTransfer? MatchBt(IReadOnlyList<BalanceTransfer> active, BtClearPlanRow row)
        => active.FirstOrDefault(b =>
               string.Equals(b.ToCardLast4, row.Last4, StringComparison.OrdinalIgnoreCase) &&
               b.PromoEndDate.Date == row.PromoEndDate.Date)
           ?? active.FirstOrDefault(b => string.Equals(b.ToCardLast4, row.Last4, StringComparison.OrdinalIgnoreCase));
}
