using System.Text.RegularExpressions;
using ZenviVia.FinanceCore;
using ZenviVia.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace ZenviVia.Pages;

public partial class BalanceTransfersModel : PageModel
{
    private readonly WorkspacePaths _paths;

    public BalanceTransfersModel(WorkspacePaths paths) => _paths = paths;

    /// <summary>Active BTs, sorted by urgency (most pressing first).</summary>
    public List<BalanceTransfer> Active { get; set; } = new();

    /// <summary>Closed BTs (Expired-Paid or PaidInFull), newest first.</summary>
    public List<BalanceTransfer> Done { get; set; } = new();

    /// <summary>
    /// BTs paid off in full, most recent promo end first. Empty when there's
    /// no recent one.
    /// </summary>
    public List<BalanceTransfer> RecentlyClosed { get; set; } = new();

    public decimal TotalActiveAmount { get; set; }
    public decimal TotalActiveOriginal { get; set; }
    public decimal TotalMonthlyPaymentNeeded { get; set; }

    /// <summary>BT pace model totals across every active transfer.</summary>
    public int BuildingPaceCount { get; set; }
    public bool AnyPaceEstablished { get; set; }
    public decimal PaceGapTotal { get; set; }
    public decimal CurrentPaceTotal { get; set; }
    public BalanceTransfer? EarliestCliff { get; set; }
    public decimal ProjectedAtCliffTotal { get; set; }
    public decimal CliffFirstMonthTotal { get; set; }
    public decimal CliffFirstYearTotal { get; set; }

    /// <summary>
    /// Concrete move for the highest-risk active transfer: devote the pace-gap
    /// budget to the earliest 0% cliff. Read-only present-tense guidance; no
    /// remembered target or passive retirement projection is written here.
    /// </summary>
    public BtNextCheck? NextCheck { get; set; }
    public BtPayoffMove? PayoffMove { get; set; }

    /// <summary>
    /// Full date-to-$0 schedule per active BT (required minimum vs projected
    /// pace), keyed by BT id, plus the derived stack plan under the
    /// effective BT budget.
    /// </summary>
    public IReadOnlyList<BalanceTransfer> All { get; set; } = Array.Empty<BalanceTransfer>();
    public Dictionary<int, List<BtScheduleRow>> Schedules { get; set; } = new();
    public BtClearPlan? ClearPlan { get; set; }

    /// <summary>
    /// True when any included BT is Derived (materialized from a card with a
    /// balance and a promo end but no BT row). Controls the provenance badge
    /// in the cockpit.
    /// </summary>
    public bool CockpitProvenance { get; set; }

    public string? SuccessMessage { get; set; }
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Raw captured-PDF records with balance-transfer / 0% promise language that
    /// still need duplicate review or conversion. Already-created BTs live in
    /// <see cref="TrackedStatementCount"/> instead, per the trust contract.
    /// </summary>
    public List<CapturedPdfQueueItem> StatementCandidates { get; set; } = new();

    /// <summary>
    /// Balance-transfer statements captured before or outside the setup queue
    /// that already have a tracked row. They remain visible as review context
    /// and remove the exact queue orphan for that FileName.
    /// </summary>
    public List<CapturedPdfQueueItem> AlreadyTrackedStatements { get; set; } = new();

    /// <summary>Count of retained balance-transfer statement context captures.</summary>
    public int TrackedStatementCount => AlreadyTrackedStatements.Count;

    /// <summary>
    /// Estimated interest already accrued on active BTs that are at risk.
    /// Drives the global risk banner at the top of the page.
    /// </summary>
    public decimal TotalRiskInterest { get; set; }

    /// <summary>Strike-day <see cref="Edit"/> prefill for the Add form (create-only).</summary>
    [BindProperty(SupportsGet = true)]
    public string? Prefill { get; set; }

    /// <summary>Add-form Edit_* defaults only; ignored when a BT id is bound.</summary>
    [BindProperty]
    public BalanceTransfer Edit { get; set; } = new();

    /// <summary>
    /// Cockpit pace window: 0 auto (pick the BT pace period by transfer-age distribution),
    /// else 30/90/180 day lookback.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public int? PaceWindowDays { get; set; }

    /// <summary>Resolved window the cockpit actually computed paces over.</summary>
    public int EffectivePaceWindowDays { get; set; }
    public decimal NoteInterestAccrualRateMonthly { get; set; }
    public decimal NoteTotalInterestAccrued { get; set; }

    /// <summary>Sim + projection per BT, keyed by BT id, for the inline what-if.</summary>
    public Dictionary<int, BtPayoffSimulation> Simulations { get; set; } = new();

    /// <summary>Element ids of the BT's row and its inline what-if.</summary>
    public string BtElementId(int id) => "bt-" + id;
    public string BtSimulationElementId(int id) => BtElementId(id) + "-simulate";

    /// <summary>
    /// Empty Add form opens expanded when no transfers are tracked yet, so the
    /// empty-state card's CTA (<c>href="#edit-form"</c>) lands on an open form.
    /// </summary>
    public bool AddFormShouldOpen { get; set; }

    /// <summary>
    /// Hints for the Add BT From/To card-name and last-4 fields, so a name the
    /// user picks here resolves to the card instead of landing as catchall "0000".
    /// A free-text combo box: known cards are suggested, but any name stays valid.
    /// </summary>
    public List<BalanceTransfer.CardOption> CardOptions { get; set; } = [];

    public IActionResult OnGet()
    {
        Data.Load();
        SuccessMessage = Flash.DrainSuccessMessage(TempData);
        ErrorMessage = Flash.DrainErrorMessage(TempData);
        ApplyPageData();

        var strike = Strike.Parse(Request.Query, type: "balancetransfer");
        if (strike.Editing is int editId) return RedirectToPage(new { edit = editId });
        Edit = strike.CreatePrefill(Data.BalanceTransfers) ?? new BalanceTransfer();
        if (strike.Kept is int kept)
            SuccessMessage = Flash.StrikeKept(TempData, kept, Edit.ToCardName, Edit.Amount.ToString("C0"));
        AddFormShouldOpen = Request.Query.ContainsKey("new") || Data.BalanceTransfers.Count == 0;
        return Page();
    }

    public async Task<IActionResult> OnPostSaveAsync()
    {
        var (saved, ok) = SaveFromForm(isEditing: Edit.BTId > 0);
        if (!ok) return RedirectToPage();
        TempData["SuccessMessage"] = Edit.BTId <= 0
            ? $"BT #{saved!.BTId} saved ({saved.ToCardName})."
            : $"BT #{saved!.BTId} updated ({saved.ToCardName}).";
        await ContributionCaptureWriteGuard.WriteBalanceTransferAsync(PageContext, saved!, HttpContext.RequestAborted);
        return ContributionCaptureWriteGuard.RedirectAfterWrite(this);
    }

    public IActionResult OnPostDelete(int btId)
    {
        var removed = Data.RemoveBalanceTransfer(btId);
        TempData[removed == null ? "ErrorMessage" : "SuccessMessage"] = removed == null
            ? $"No balance transfer #{btId} — nothing was removed."
            : $"Deleted {removed.ToCardName} (${removed.Amount:N0}). Card and transaction data are unchanged.";
        return RedirectToPage();
    }

    /// <summary>Loads durable data and recomputes cockpit, schedules, clear plan, and form hints.</summary>
    private void ApplyPageData()
    {
        var scope = Data.GetRequestScope();
        var csv = scope.Ledger;
        var today = DateTime.Today;
        EffectivePaceWindowDays = AnalyticsWindow.ResolveWindowDays(
            PaceWindowDays, csv.Rows.ToList(), today, BtClearPlan.DefaultWindowDays);
        NoteInterestAccrualRateMonthly = csv.InterestAccrualRateMonthly;
        NoteTotalInterestAccrued = csv.TotalInterestAccrued;
        var sim = BtClearPlanService.BuildSimulateInputs(
            HttpContext.RequestAborted, Data.Workspace.TaxProfileStore, Data.Workspace.ContributionCaptureStore, Data.Workspace.DataRoot);
        All = csv.ExplicitBalanceTransfers;
        Active = csv.BalanceTransfers.Where(t => t.IsActive).ToList();
        var unrelatedBtSummary = BalanceTransferStatementMatcher.SummarizeUnrelatedBtMentions(
            csv.CardsSorted.ToList(),
            csv.BalanceTransfers.ToList());
        Done = csv.BalanceTransfers.Where(t => t.IsClosed)
            .OrderByDescending(t => t.TransferDate).ToList();

        TotalActiveAmount = Active.Sum(t => t.CurrentBalance);
        TotalActiveOriginal = Active.Sum(t => t.Amount);
        TotalMonthlyPaymentNeeded = Active.Sum(t => t.MonthlyPaymentNeeded);
        BuildingPaceCount = Active.Count(t => t.PaceBuilding);
        AnyPaceEstablished = Active.Any(t => t.PaceIsEstablished);
        PaceGapTotal = Active.Sum(t => t.MonthlyPaceGap);
        CurrentPaceTotal = Active.Sum(t => t.PaceMonthlyActual);
        EarliestCliff = Active.Where(t => t.DaysRemaining >= 0).OrderBy(t => t.PromoEndDate).FirstOrDefault();
        ProjectedAtCliffTotal = Active.Sum(t => t.ProjectedBalanceAtPromoEnd);
        // Falls back to the observed pace when no planned payment is recorded.
        var moveInstallment = Active.Sum(t =>
            t.PlannedPayment > decimal.Zero ? t.PlannedPayment : t.PaceMonthlyActual);
        PayoffMove = BtPayoffComparator.Build(Active, moveInstallment, today);
        CliffFirstMonthTotal = Active.Sum(t => t.CliffFirstMonthInterest);
        CliffFirstYearTotal = Active.Sum(t => t.CliffTwelveMonthInterest);

        var urgent = Active.Where(t => t.IsAtRisk).ToList();
        TotalRiskInterest = urgent.Sum(t => t.EstimatedInterestSincePromoEnded);

        foreach (var bt in Active)
            Simulations[bt.BTId] = BtPayoffSimulator.Project(bt, Data.Workspace.RetirementInputStore, scope, sim.Household, sim.Allocator, sim.Caps, sim.Capture);
        OverduePaymentNudges(Active);

        Schedules = Active
            .Where(t => t.DaysRemaining >= 0)
            .ToDictionary(
                t => t.BTId,
                t => t.BuildSchedule(today, PaceMonthlyRate(t, today, t.PromoRateKind == BalanceTransfer.BtPromoRateKind.Promotional)));

        // Raw captured cards remain the source document; before they become
        // trusted transfer rows they render only as this review queue.
        var confirmedIds = Data.ConfirmedDisclosureCaptureStore.Load().Captures
            .Select(capture => capture.CaptureId).ToHashSet(StringComparer.Ordinal);
        var statementCards = csv.CardsSorted
            .Where(card => card.CardKind == CreditCard.CardKinds.PromoBalanceTransferStatement
                && !card.BalanceTransferStatementConverted)
            .ToList();
        if (ContributionCaptureErrorPresenter.Load(Data.Workspace.ContributionCaptureStore.LoadCatalog()) is { Error: null } fixedCatalog)
            confirmedIds.UnionWith(fixedCatalog.Records.SelectMany(record => record.Disclosures)
                .Where(disclosure => disclosure.ParserWorkflow == ContributionCaptureParserWorkflow.DEPRECATED_PENDING_ENGINE_MIGRATION
                    && disclosure.LifecycleState == ContributionCaptureLifecycleState.HUMAN_CORRECTED
                    && disclosure.Kind == ContributionCaptureDisclosureKind.BALANCE_TRANSFER_APR)
                .Select(disclosure => disclosure.CaptureAttemptId));
        var capturedRecords = new Dictionary<string, CapturedPdfRecord>(StringComparer.Ordinal);
        foreach (var capturedRecord in Data.StatementCaptureRecordStore.LoadAll())
            capturedRecords[Regex.Replace(capturedRecord.FileName, @"\.json$", "")] = capturedRecord;
        var captureQueue = RelatedPdfCaptureService.AnnotateRelatedRecords(
            CapturedPdfStore.LoadAll(_paths.PdfCaptureDir), capturedRecords.Values);
        var capturedByFileName = captureQueue.ToDictionary(item => item.FileName, StringComparer.Ordinal);
        var allStatementCandidates = captureQueue
            .Where(item => confirmedIds.Contains(item.StableKey))
            .Select(item => ReviewQueueStatementAnnotations.Annotate(
                item,
                statementCards.FirstOrDefault(card => card.BtDisclosureCaptureId == item.StableKey),
                unrelatedBtSummary.FirstOrDefault(mention => mention.CaptureId == item.StableKey)))
            .Concat(statementCards.Where(card => card.BtDisclosureCaptureId is null || !confirmedIds.Contains(card.BtDisclosureCaptureId))
                .Select(card => new CapturedPdfQueueItem(
                    StableKey: card.BtDisclosureCaptureId ?? "",
                    FileName: Regex.Replace(card.FileName, @"\.csv$", ".json"),
                    CapturedAt: card.CapturedAt ?? DateTime.MinValue,
                    SizeBytes: capturedByFileName.TryGetValue(Regex.Replace(card.FileName, @"\.csv$", ".json"), out var captureRecord) ? captureRecord.SizeBytes : 0,
                    BankHostname: card.BankHostname,
                    Ignored: false,
                    Location: CapturedPdfLocation.Confirmed,
                    StatementDate: null,
                    AccountType: CreditCard.CardKinds.Label(CreditCard.CardKinds.PromoBalanceTransferStatement),
                    AccountLast4: card.Last4,
                    TablePaymentDue: CapturedPdfStore.ParseDateOrNull(card.PromoEndDate),
                    TableNewBalanceCents: (long?)BalanceTransfer.ToCents(card.CurrentBalance),
                    TableMinimumPaymentCents: (long?)BalanceTransfer.ToCents(card.MinimumPaymentDue),
                    VerifiedFields: new[] { "Confirmed capture — drop the same PDF on Import first if values still read as 0" },
                    MatchConfidence: "Confirmed",
                    RelatedCaptureKeys: Array.Empty<string>(),
                    Form1099Comparison: null)))
            .ToList();
        AlreadyTrackedStatements = allStatementCandidates.Where(item => item.RelatedCaptureKeys.Count > 0).ToList();
        StatementCandidates = allStatementCandidates.Where(item => item.RelatedCaptureKeys.Count == 0).ToList();

        ClearPlan = BtClearPlanService.Build(Active, today, EffectivePaceWindowDays, PaceWindowDays == null,
            effectiveMonthlyBudget: Data.GetBtStackBudget(), simulateInputs: sim);
        NextCheck = BuildNextCheck(Active.Where(t => t.PaceBuilding).ToList(), today);
        CockpitProvenance = Active.Any(t => t.IsDerived);
        All ??= Array.Empty<BalanceTransfer>();

        RecentlyClosed = Done
            .Where(t => t.OutcomeKind == BalanceTransfer.BtOutcomeKind.PaidInFull)
            .OrderByDescending(t => t.PromoEndDate)
            .Take(BightConstants.RecentlyClosedSectionCount)
            .ToList();

        // Card picker for the Add/Edit form: a name the user picks should resolve
        // to the card's real last-4, not the catchall "0000". Sorted by name so
        // the datalist order is stable.
        const int currentStatementLookbackDays = 120;
        CardOptions = csv.CardsSorted
            .OrderBy(c => c.CardName, StringComparer.OrdinalIgnoreCase)
            .Select(c => new BalanceTransfer.CardOption
            {
                CardName = c.CardName,
                Last4 = CreditCard.NormalizeLast4(c.Last4),
                CardKind = c.CardKind,
                RecentStatement = !c.CapturedAt.HasValue
                    || (today - c.CapturedAt.Value.Date).TotalDays <= currentStatementLookbackDays,
            })
            .ToList();
    }
}
