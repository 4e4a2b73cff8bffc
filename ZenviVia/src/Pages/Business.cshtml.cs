/*
 * Razor Pages model for the business room. A GET runs any pending business-record correction
 * first. It then either opens the record-correction workspace (when the query has "records") or
 * builds the full dashboard from DataService, InvoiceService and ReceiptCheckService. That
 * dashboard covers the summary, the Schedule C report for a selected year, self-employment and
 * estimated-tax figures, the next quarterly deadline, the receipt check, mileage, 1099 payments,
 * invoices and readiness. Most POST handlers validate form input, write a CSV row or a business
 * setting through DataService, and redirect back with a TempData flash message. Entry handlers
 * that refuse a draft call OnGet directly, so the bound draft survives and the page re-renders
 * with a reason.
 */
using System.ComponentModel.DataAnnotations;
using ZenviVia.Core;
using ZenviVia.Services;
using ZenviVia.FinanceCore;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.DependencyInjection;


namespace ZenviVia.Pages;

public class BusinessModel : PageModel
{
    /// <summary>
    /// Column order for recurring.csv. It is passed to EnsureCsv before every upsert, so the file
    /// exists with these headers before any row is updated or appended. The names match the
    /// dictionary keys written by UpsertBusinessRecurring.
    /// </summary>
    private const string RecurringCsvHeader =
        "Item,Type,Category,Owner,Amount,Frequency,Monthly Equivalent,Day / Date,Customer / Vendor,Account / Source,Status,Notes";
    private readonly DataService _data;
    private readonly InvoiceService _invoices;
    private readonly ReceiptCheckService _receiptCheck;

    /// <summary>
    /// The clock is optional; without it the page uses the machine's local date. Today is read once
    /// here, so every date-based figure computed during one request shares the same day.
    /// </summary>
    public BusinessModel(DataService data, InvoiceService invoices, ReceiptCheckService receiptCheck, AppClock? clock = null)
    {
        _data = data;
        _invoices = invoices;
        _receiptCheck = receiptCheck;
        Today = clock?.Today ?? DateTime.Today;
    }

    public DateTime Today { get; }

    /// <summary>
    /// These defaults let the view render when OnGet returns early. That happens for partner-scoped
    /// requests, the record workspace, or a correction error, where the dashboard is never built.
    /// </summary>
    public BusinessSummary Summary { get; private set; } = new();
    public ProvenanceInfo? VitalsProvenance { get; private set; }
    public BusinessHealthGlance HealthGlance { get; private set; } = new();
    public BusinessReadinessReport Readiness { get; private set; } = BusinessReadinessReport.Empty;
    public LedgerTabsModel LedgerTabs { get; private set; } = LedgerRoomPresentation.TabsFor("business", "/Business", false);
    public LedgerRoomRead RoomRead { get; private set; } = LedgerRoomRead.Empty;
    /// <summary>
    /// Exposes the data service to the Razor view for lookups the model does not precompute.
    /// </summary>
    public DataService Data => _data;
    /// <summary>True when the request is scoped to a partner's folder; the page
    /// then shows a notice instead of the household-wide business view.</summary>
    public bool BusinessHiddenForPartner { get; private set; }

    // Invoice figures read on this page so the income prompts reflect issued,
    // outstanding and paid invoices.
    public decimal InvoiceOutstanding { get; private set; }
    public decimal InvoicePaidThisYear { get; private set; }
    public int InvoiceOutstandingCount { get; private set; }
    public int InvoiceOverdueCount { get; private set; }
    public bool HasAnyInvoices { get; private set; }
    /// <summary>
    /// Set from the invoice service's own unreadable check rather than inferred from an empty list.
    /// It also keeps HasNoBusinessActivity false, so a store that cannot be read is not reported as
    /// a business with no activity.
    /// </summary>
    public bool InvoicesUnreadable { get; private set; }
    /// <summary>
    /// Largest number of days any overdue invoice with a due date is past that date, or 0 when
    /// there is none.
    /// </summary>
    public int InvoiceMaxOverdueDays { get; private set; }

    // Schedule C quick start: a first screen for a business with no recorded
    // evidence yet (no business account, no business recurring row, no mapped
    // Schedule C transaction).
    [BindProperty(SupportsGet = true)]
    public bool QuickStart { get; set; }
    /// <summary>
    /// True only when an ExploreModeService is registered and reports exploring; see
    /// ResolveIsExploring.
    /// </summary>
    public bool IsExploring { get; private set; }
    /// <summary>
    /// Candidate accounts for the quick start's "mark as Business" action. These are open Liquid or
    /// Credit Card accounts that are not already typed Business, sorted by name ignoring case.
    /// </summary>
    public List<Account> QuickStartAccounts { get; private set; } = new();
    [BindProperty]
    public BusinessQuickStartEdit QuickStartEdit { get; set; } = new();
    /// <summary>
    /// Any one of the three counts is enough evidence. ScheduleC here is the report for the
    /// selected year, so switching years can change the answer.
    /// </summary>
    public bool HasQuickStartEvidence =>
        Summary.Accounts.Count > 0 || Summary.Recurring.Count > 0 || ScheduleC.MappedTxCount > 0;

    /// <summary>
    /// Summary figures are treated as monthly equivalents and scaled by twelve. For example, a
    /// RecurringRevenue of 1,500 gives 18,000.
    /// </summary>
    public decimal RecurringRevenueAnnualized => Summary.RecurringRevenue * 12m;
    public decimal RecurringExpensesAnnualized => Summary.RecurringExpenses * 12m;
    public decimal RecurringNetAnnualized => Summary.RecurringNet * 12m;

    // Business and settings saves redirect back here with this flash message.
    [TempData]
    public string? SuccessMessage { get; set; }

    // A rejected entry re-renders the same task open with its draft and a reason.
    public string? EntryErrorTask { get; private set; }
    public string? EntryErrorMessage { get; private set; }

    /// <summary>
    /// Checks ModelState under the full prefixed key, such as "MileageEdit.Miles". Any binding
    /// error counts, including one on a blank field, which is what makes these fields required.
    /// </summary>
    private bool EntryHasBindingErrors(params string[] fields) =>
        fields.Any(f => ModelState.TryGetValue(f, out var entry) && entry.Errors.Count > 0);

    /// <summary>An optional field with a non-blank attempt that failed to bind
    /// is a rejected entry too; fields left empty stay fine.</summary>
    private bool OptionalEntryHasBindingErrors(params string[] fields) =>
        fields.Any(f => ModelState.TryGetValue(f, out var entry)
                        && entry.Errors.Count > 0
                        && !string.IsNullOrWhiteSpace(entry.AttemptedValue));

    /// <summary>
    /// Renders instead of redirecting so the bound edit properties (the draft) are still populated
    /// on the re-rendered page. OnGet reads EntryErrorTask to decide whether to overwrite the
    /// home-office form, so the error fields must be set before it runs.
    /// </summary>
    private IActionResult InvalidEntry(string task, string message, int? scYear)
    {
        EntryErrorTask = task;
        EntryErrorMessage = message;
        return OnGet(scYear);
    }

    [BindProperty]
    public BusinessAccountEdit AcctEdit { get; set; } = new();

    [BindProperty]
    public BusinessRecurringEdit RecurEdit { get; set; } = new();
    [BindProperty]
    public BusinessMileageEdit MileageEdit { get; set; } = new();
    [BindProperty]
    public Business1099Edit Pay1099Edit { get; set; } = new();
    [BindProperty]
    public HomeOfficeEdit HomeOfficeEdit { get; set; } = new();
    [BindProperty]
    public AssetEdit AssetEdit { get; set; } = new();
    /// <summary>
    /// Only the Basis text of the plan's deadline figure is kept here. OnGet resolves it with no
    /// specific installment.
    /// </summary>
    public string PlanInstallmentBasis { get; private set; } = "";
    public string NextTaxDeadlineLabel { get; private set; } = "";
    public ScheduleCIdentity BusinessIdentity { get; private set; } = new();

    // Receipt check: the saved folder setting compared against the year's
    // date range, the exempt-category choices for the settings form, and the
    // undated files minus well-known system files.
    public string ReceiptsFolderSetting { get; private set; } = "";
    public List<ReceiptExemptChoice> ReceiptExemptChoices { get; private set; } = new();
    public ReceiptCheckResult ReceiptCheck { get; private set; } = new();
    public IReadOnlyList<ExpenseReceiptCoverage> DirectReceipts { get; private set; } = Array.Empty<ExpenseReceiptCoverage>();
    public IReadOnlyList<ReceiptCheckDocument> ReceiptUndatedDisplay { get; private set; } = Array.Empty<ReceiptCheckDocument>();
    public string? DirectReceiptError { get; private set; }
    // How many undated files are well-known system files (desktop.ini,
    // Thumbs.db, .DS_Store) kept off the list.
    public int ReceiptUndatedSystemFileCount { get; private set; }

    /// <summary>The standard mileage rate in effect on <paramref name="date"/>,
    /// or null when that date's year is not a supported tax year.</summary>
    public static decimal? SupportedMileageRateForDate(DateTime date) =>
        !TaxYearTables.IsSupportedYear(date.Year) ? null : TaxYearTables.MileageRateForDate(date);

    /// <summary>
    /// Uses the machine's current calendar year, not the injected Today. It feeds the readiness
    /// check that is paired with the current-year vendor list.
    /// </summary>
    public static decimal Reportable1099Threshold =>
        TaxYearTables.For(DateTime.Today.Year).Reportable1099NecThreshold;
    // The 1099 threshold for the selected Schedule C year.
    public decimal Report1099Threshold =>
        TaxYearTables.For(ScheduleCYear).Reportable1099NecThreshold;

    /// <summary>One clause per rate period when the year's mileage rate changed
    /// mid-year; a single figure otherwise.</summary>
    public string ReportMileageRateDescription
    {
        get
        {
            // Each period runs to the day before the next one starts, and the last period runs to
            // December 31 of the selected year. For example, periods starting Jan 1 and Jul 1 read
            // "Jan 1–Jun 30; Jul 1–Dec 31" with each rate in three-decimal currency. With no
            // periods at all the join yields an empty string.
            var periods = TaxYearTables.MileageRatePeriodsForYear(ScheduleCYear);
            if (periods.Count == 1) return $"{periods[0].USDPerMile:C3}/mi for {ScheduleCYear}";
            return string.Join("; ", periods.Select((period, i) =>
            {
                var end = i + 1 < periods.Count ? periods[i + 1].StartDate.AddDays(-1) : new DateTime(ScheduleCYear, 12, 31);
                return $"{period.USDPerMile:C3}/mi {period.StartDate:MMM d}–{end:MMM d}";
            }));
        }
    }

    public decimal ReportMiles { get; private set; }
    public decimal ReportMileageDeduction { get; private set; }

    // Selectable Schedule C report year — defaults to 2026.
    public int ScheduleCYear { get; private set; }
    /// <summary>
    /// Every year the tax tables know, newest first, for the year selector.
    /// </summary>
    public IReadOnlyList<int> AvailableScheduleCYears { get; } = TaxYearTables.AllYears().Select(y => y.Year).OrderByDescending(y => y).ToArray();

    /// <summary>
    /// Placeholder authority for 2026 until OnGet loads the one for the selected year.
    /// </summary>
    public TaxAuthorityContract ScheduleCAuthority { get; private set; } = ScheduleCLineCatalog.AuthorityForYear(2026);
    public ScheduleCReport ScheduleC { get; private set; } = new();
    public SelfEmploymentTaxSummary SeTax { get; private set; }
    public FilingStatusNotice SeTaxFilingNotice { get; private set; } = new(false, true, false, "/");
    public FilingStatusNotice NextDollarFilingNotice { get; private set; } = new(false, true, false, "/");
    public HomeOfficeCalculation HomeOffice { get; private set; } = new();
    public decimal TaxRatePct { get; private set; }

    // YTD tax estimate — the tax set-aside base × the configured TaxRatePct.
    public decimal YtdTaxEstimate { get; private set; }
    // The YTD estimate divided by the quarters elapsed so far.
    public decimal QuarterlyTaxBudget { get; private set; }
    public QuarterlyDeadlineFigure DeadlineFigure { get; private set; }
    public bool HasTaxDeadlineObligation { get; private set; }
    public DateTime NextTaxDeadline { get; private set; }
    public decimal TaxSetAsideBase { get; private set; }
    public bool TaxBaseIsScheduleC { get; private set; }
    public AssetDepreciationReport Depreciation { get; private set; } = new();
    public bool VehicleDepreciationWhileUsingMileage { get; private set; }
    public ProvenanceInfo? BridgeProvenance { get; private set; }
    public ProvenanceInfo? ScheduleCProvenance { get; private set; }
    public BusinessBridge Bridge { get; private set; } = new();
    public OwnerDrawLedger OwnerDraw { get; private set; } = new();
    public OwnerDrawMonthlyRead OwnerDrawMonthly { get; private set; } = OwnerDrawMonthlyRead.Omitted;
    /// <summary>True when the current year's usable Schedule C shows mapped
    /// activity and a net profit of zero or less.</summary>
    public bool OwnerDrawLossYear { get; private set; }
    public MarginalProfitCost MarginalCost { get; private set; } = new();
    public EstimatedTaxJar EstimatedTaxJar { get; private set; } = new();
    public EstimatedTaxSafeHarborPlan EstimatedTaxSafeHarbor { get; private set; } = new();
    [BindProperty(SupportsGet = true)]
    public decimal? W2SsWages { get; set; }
    public CalcResult<EstimatedTaxInstallmentSchedule>? EstimatedTaxInstallments { get; private set; }
    /// <summary>
    /// Only filled when an installment schedule exists; otherwise it stays empty.
    /// </summary>
    public IReadOnlyList<(string TxId, DateTime Date, decimal Amount)> UnattributedLateQ4Payments { get; private set; }
        = Array.Empty<(string TxId, DateTime Date, decimal Amount)>();
    /// <summary>
    /// Null unless the runway condition in OnGet holds, so the view can leave the hint out
    /// entirely.
    /// </summary>
    public decimal? CashRunwayMonths { get; private set; }

    public List<Dictionary<string, string>> Mileage { get; private set; } = new();
    public List<Dictionary<string, string>> Payments1099 { get; private set; } = new();
    public List<Vendor1099Summary> Vendors1099 { get; private set; } = new();
    public List<Vendor1099Summary> ReportVendors1099 { get; private set; } = new();
    public List<(string Month, decimal Margin)> MarginHistory { get; private set; } = new();

    public bool HasNoBusinessActivity { get; private set; }

    public int DaysUntilNextTaxDeadline { get; private set; }
    /// <summary>
    /// Inclusive window of 0 to 30 days. A deadline 30 days out counts, 31 does not, and a deadline
    /// already past (negative days) never counts as soon.
    /// </summary>
    public bool NextTaxDeadlineIsSoon => DaysUntilNextTaxDeadline <= 30 && DaysUntilNextTaxDeadline >= 0;

    // Whether this household pays quarterly estimated taxes (the saved TaxCadence
    // setting is "quarterly").
    public bool PaysQuarterlyEstimates { get; private set; }
    // Whether a tax cadence has been chosen at all.
    public bool TaxCadenceChosen { get; private set; }

    /// <summary>
    /// Setting context.Result here short-circuits the handler, so partner-scoped requests never
    /// reach any handler. They are sent to the index page.
    /// </summary>
    public override void OnPageHandlerExecuting(Microsoft.AspNetCore.Mvc.Filters.PageHandlerExecutingContext context)
    {
        // Partner-scoped requests never run this page's handlers.
        if (_data.IsRequestScopedToPartner) context.Result = RedirectToPage("/Index");
        base.OnPageHandlerExecuting(context);
    }

    /// <summary>
    /// Also called from InvalidEntry during a POST, so it must tolerate bound drafts. The order
    /// matters: partner check, correction recovery, then workspace mode, and only then the full
    /// dashboard, which needs a supported year.
    /// </summary>
    public IActionResult OnGet(int? scYear = null)
    {
        if (_data.IsRequestScopedToPartner)
        {
            BusinessHiddenForPartner = true;
            return Page();
        }

        // Whether the middleware wants this request routed onward once any correction is done.
        // Pending state is captured before recovery so its completion can be detected afterwards.
        string? correctionExit = BusinessTierGateMiddleware.CorrectionExitDestination(HttpContext);
        bool wasRecordRecovery = correctionExit != null && RecordRecoveryPending;
        // Finishes a pending record correction before any figures are read, so reports use the
        // corrected records. The listed exception types switch the page to the workspace with the
        // message; other exceptions propagate.
        try { _data.RecoverBusinessRecordCorrection(); }
        catch (Exception ex) when (IsRecordCorrectionError(ex))
        {
            RecordWorkspace = true;
            ScheduleCYear = scYear ?? 2026; // the room's year, for the workspace's link back to it
            RecordError = "A saved business correction needs attention before these records can be shown. " + ex.Message;
            return RecoveryPageOrGate();
        }
        // When still pending with an exit destination, the page stays here. When the correction
        // just finished, the flash is stored first so it survives the redirect to the exit.
        if (correctionExit != null && RecordRecoveryPending) return Page();
        if (wasRecordRecovery)
        {
            TempData["FlashMessage"] = "Your saved business correction is finished, so it no longer stops changes from saving.";
            TempData["FlashKind"] = "ok";
        }
        if (correctionExit != null) return Redirect(correctionExit);

        // Workspace mode refuses an unsupported year with a 400. A "record" value that does not
        // parse becomes null, which means list only with no row opened.
        var query = HttpContext?.Request.Query;
        if (query != null && query.ContainsKey("records"))
        {
            if (scYear.HasValue && !TaxYearTables.IsSupportedYear(scYear.Value))
                return BadRequest(UnsupportedTaxYearMessage(scYear.Value));
            ScheduleCYear = scYear ?? 2026;
            int? recordIndex = int.TryParse(query["record"], out var parsed) ? parsed : null;
            LoadRecordWorkspace(query["records"].ToString(), recordIndex, query["revision"].ToString());
            return Page();
        }
        // Dashboard path. Tabs use the live request path so the active tab matches the URL.
        LedgerTabs = LedgerRoomPresentation.TabsFor("business", CurrentPathOr("/Business"),
            _data.IsRequestScopedToPartner);
        Summary = _data.GetBusinessSummary();
        IsExploring = ResolveIsExploring();
        // Only open Liquid or Credit Card accounts that are not already Business can be offered
        // for marking.
        QuickStartAccounts = _data.LoadAccounts()
            .Where(a => !a.Closed && !string.Equals(a.AccountType, "Business", StringComparison.OrdinalIgnoreCase)
                && (string.Equals(a.AccountType, "Liquid", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(a.AccountType, "Credit Card", StringComparison.OrdinalIgnoreCase)))
            .OrderBy(a => a.AccountName, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // The year defaults to 2026 and is checked before any report is built. An unsupported year
        // ends the request with a 400 naming the supported years.
        int year = scYear ?? 2026;
        if (!TaxYearTables.IsSupportedYear(year)) return BadRequest(UnsupportedTaxYearMessage(year));
        ScheduleCYear = year;
        ScheduleCAuthority = ScheduleCLineCatalog.AuthorityForYear(ScheduleCYear);
        ScheduleC = _data.GetScheduleCReport(ScheduleCYear);
        SeTax = _data.GetSelfEmploymentTaxSummary(ScheduleCYear);
        // Filing notice for the self-employment card, built from whether a filing status was
        // chosen and whether it is Single.
        SeTaxFilingNotice = FilingStatusNotice.For(SeTax.FilingStatusChosen, SeTax.Filing == FilingStatus.Single,
            !_data.IsRequestScopedToPartner, HttpContext?.Request, "se-tax");
        HomeOffice = _data.LoadHomeOffice(ScheduleCYear);
        // A refused home-office entry keeps its draft; otherwise the form shows the saved year's values.
        if (EntryErrorTask != "home-office")
        {
            HomeOfficeEdit = new HomeOfficeEdit
            {
                OfficeSqft = HomeOffice.OfficeSqft,
                HomeSqft = HomeOffice.HomeSqft,
                AnnualHomeExpenses = HomeOffice.AnnualHomeExpenses,
                Method = HomeOffice.Method,
                MonthsUsed = HomeOffice.UsedMonths,
            };
        }
        // Reuse the depreciation schedule already built for this year's report when it has lines.
        Depreciation = ScheduleC.Depreciation.Lines.Count > 0 ? ScheduleC.Depreciation : _data.GetAssetDepreciation(ScheduleCYear);
        TaxRatePct = _data.ReadTaxRatePct();
        // The tax set-aside, bridge, owner draw, marginal cost and estimated-tax figures all use
        // 2026, whichever report year is selected. When the selected year is 2026 its report is
        // reused instead of being built twice.
        const int currentYear = 2026;
        var currentTaxByFiling = ScheduleCYear == currentYear ? ScheduleC : _data.GetScheduleCReport(currentYear);
        TaxBaseIsScheduleC = DataService.IsScheduleCUsable(currentTaxByFiling);
        TaxSetAsideBase = DataService.ResolveTaxSetAsideBase(currentTaxByFiling, Summary);
        // Base times rate percent, rounded to cents with midpoints away from zero. For example,
        // 12,345.67 at 22.5% is 2,777.77575, which gives 2,777.78.
        YtdTaxEstimate = Math.Round(TaxSetAsideBase * (TaxRatePct / 100m), 2, MidpointRounding.AwayFromZero);
        Bridge = _data.GetBusinessBridge(currentYear);
        // The owner-draw ledger combines the bridge with the saved operating buffer; see
        // OnPostSaveOwnerDrawBuffer.
        OwnerDraw = OwnerDrawPresentation.ComposeLedger(Bridge, _data.ReadOwnerDrawBuffer());
        OwnerDrawMonthly = OwnerDrawPresentation.ComputeMonthlyRead(
            currentTaxByFiling.MonthlyMappedNet, currentTaxByFiling.MonthHasBusinessActivity, currentYear, Today);
        // A loss year needs a usable report with mapped transactions. An empty report with zero
        // profit is not treated as a loss.
        OwnerDrawLossYear = DataService.IsScheduleCUsable(currentTaxByFiling)
                            && currentTaxByFiling.MappedTxCount > 0
                            && currentTaxByFiling.NetProfit <= 0m;
        MarginalCost = _data.GetMarginalProfitCost(currentYear, W2SsWages);
        NextDollarFilingNotice = FilingStatusNotice.For(MarginalCost.FilingStatusChosen, MarginalCost.Filing == FilingStatus.Single,
            !_data.IsRequestScopedToPartner, HttpContext?.Request, "next-dollar-cost");
        EstimatedTaxSafeHarbor = _data.GetEstimatedTaxSafeHarbor(currentYear);
        // The jar targets the required annual payment when prior-year inputs exist, and otherwise
        // the flat-rate YTD estimate.
        decimal jarBudget = EstimatedTaxSafeHarbor.HasInputs ? EstimatedTaxSafeHarbor.Result.RequiredAnnualPayment : YtdTaxEstimate;
        EstimatedTaxJar = _data.GetEstimatedTaxJar(currentYear, jarBudget, EstimatedTaxSafeHarbor.HasInputs, Today);
        // Installments exist only with inputs and a safe-harbor result. Late fourth-quarter
        // payments are then looked up against that schedule's Value.
        EstimatedTaxInstallments = EstimatedTaxSafeHarbor.HasInputs && EstimatedTaxSafeHarbor.Result.HasSafeHarbor
            ? _data.GetEstimatedTaxInstallments(EstimatedTaxSafeHarbor, Today) : null;
        UnattributedLateQ4Payments = EstimatedTaxInstallments == null ? Array.Empty<(string TxId, DateTime Date, decimal Amount)>()
            : _data.GetUnattributedLateQ4Payments(EstimatedTaxInstallments.Value, Today);
        // Provenance wording follows the basis actually used: the installment schedule first, then
        // a usable Schedule C profit, then year-to-date net.
        string quarterlyNextDollarTax = EstimatedTaxInstallments != null
            ? $"the estimated-tax row is the figure the IRS safe-harbor rules produce from the prior-year figures you entered, less the federal estimated payments recorded in your transactions — a calculation, not a filing or tax advice"
            : TaxBaseIsScheduleC
                ? $"the tax set-aside is a flat {TaxRatePct:0.##}% of your Schedule C net profit (Line 31) — a planning cushion, not a filing-grade calculation"
                : $"the tax set-aside is a flat {TaxRatePct:0.##}% of year-to-date net — a planning cushion, not a filing-grade calculation (mapping transactions on the Schedule C tab gets closer)";
        // Provenance badges describe where each card's figures come from. Each takes a summary,
        // the as-of date, the demo-data flag and extra caveat clauses.
        VitalsProvenance = ProvenanceBadge.ForDerived(
            "Cash and what's owed come from your business-tagged accounts; recurring revenue and expenses are the entries you keep on this page. Nothing here is synced from anywhere — it moves when your records do.",
            null,
            Today,
            _data.IsDemoData(),
            new[] { quarterlyNextDollarTax });
        BridgeProvenance = ProvenanceBadge.ForDerived(
            "Built from your Schedule C net profit (Line 31) for this year — itself derived on the fly from your business-account transactions and the business share you record on a personal-account charge. Nothing here is added to your household net worth or cash flow; it's the same money, shown as context.",
            null,
            Today,
            _data.IsDemoData(),
            new[] { $"\"available to the household\" is Line 31 net profit minus the flat {TaxRatePct:0.##}% set-aside cushion — not a distribution instruction or tax advice" });
        ScheduleCProvenance = ProvenanceBadge.ForDerived(
            $"Line 31 net profit is derived on the fly from {ScheduleC.SourceAccounts.Count} business-tagged account(s) and {ScheduleC.MappedTxCount} transaction(s) (income and expense){(ScheduleC.PersonalShareTxCount > 0 ? $", {ScheduleC.PersonalShareTxCount} of them personal-account charges where only the business share you recorded counts" : "")}, mapped to Schedule C line items by schedule-c-mapping.csv (Line 31 = Line 29 tentative profit minus Line 30 home-office).",
            null,
            Today,
            _data.IsDemoData(),
            new[] { $"for tax year {ScheduleCYear}; excludes cash-vs-accrual, inventory, payroll, and basis adjustments — your CPA computes the filed figure" });

        // Quarters elapsed is the month divided by three, rounded up, with a floor of one. For
        // example, May gives 5/3 = 1.67, rounded up to 2, so a 10,000 estimate budgets 5,000 per
        // quarter. December gives 4.
        decimal quarterlyDivisor = Math.Max(1m, Math.Ceiling((decimal)Today.Month / 3m));
        QuarterlyTaxBudget = YtdTaxEstimate / quarterlyDivisor;
        (DateTime nextDeadline, string reportYearDeadlineLabel) = ComputeNextQuarterlyDeadline(Today);
        NextTaxDeadline = nextDeadline;
        NextTaxDeadlineLabel = reportYearDeadlineLabel;
        // Whole days from Today to the deadline. It goes negative if the deadline returned is
        // already past.
        DaysUntilNextTaxDeadline = (NextTaxDeadline.Date - Today).Days;

        // A January deadline is counted against the previous tax year. A January 2027 deadline
        // therefore maps to 2026 and reuses the current plan and schedule instead of loading
        // another year's.
        int deadlineTaxYear = NextTaxDeadline.Month == 1 ? NextTaxDeadline.Year - 1 : NextTaxDeadline.Year;
        bool deadlineIsScheduleC = deadlineTaxYear == currentYear;
        var deadlinePlan = deadlineIsScheduleC
            ? EstimatedTaxSafeHarbor
            : _data.GetEstimatedTaxSafeHarbor(deadlineTaxYear);
        var deadlineSchedule = deadlineIsScheduleC
            ? EstimatedTaxInstallments
            : deadlinePlan.HasInputs && deadlinePlan.Result.HasSafeHarbor
                ? _data.GetEstimatedTaxInstallments(deadlinePlan, Today) : null;
        // The installment whose due date falls on the deadline day, compared by date only. It is
        // null when there is no schedule or no installment matches.
        var deadlineInstallment = deadlineSchedule?.Value.Installments.FirstOrDefault(r => r.DueDate.Date == NextTaxDeadline.Date);
        // Only a deadline in 2026, or one whose tax year has saved inputs, is resolved into a
        // figure. Other years get an explicit not-computed figure.
        DeadlineFigure = deadlineIsScheduleC || deadlinePlan.HasInputs
            ? QuarterlyDeadlineFigureResolver.Resolve(deadlinePlan.HasInputs, deadlinePlan.Result, QuarterlyTaxBudget, TaxRatePct, deadlineInstallment)
            // A deadline in another tax year with no saved inputs is not computed.
            : QuarterlyDeadlineFigureResolver.NotComputedForTaxYear(deadlineTaxYear, NextTaxDeadline.Month == 1);
        // An obligation exists when there is a positive flat-rate estimate, or when the matching
        // installment either needs payment or is already covered.
        HasTaxDeadlineObligation = YtdTaxEstimate > 0m
            || (deadlineInstallment != null && (DeadlineFigure.PaymentRequired || DeadlineFigure.CoveredByPayments));
        PlanInstallmentBasis = QuarterlyDeadlineFigureResolver
            .Resolve(EstimatedTaxSafeHarbor.HasInputs, EstimatedTaxSafeHarbor.Result, QuarterlyTaxBudget, TaxRatePct, null)
            .Basis;

        BusinessIdentity = _data.LoadScheduleCIdentity();
        // The saved receipts folder and exempt categories drive both the check and the settings
        // form. The check runs over the selected report year's period.
        var receiptSettings = _data.LoadReceiptCheckSettings();
        ReceiptsFolderSetting = receiptSettings.ReceiptsFolder;
        var receiptPeriod = BusinessReportPeriod.ForYear(ScheduleCYear);
        ReceiptCheck = _receiptCheck.Check(receiptPeriod);
        // A failure reading direct receipt files leaves DirectReceipts empty and sets a message
        // instead of failing the page.
        try { DirectReceipts = _data.LoadDirectReceiptCoverage(receiptPeriod); }
        catch (Exception ex) when (ex is IOException or InvalidDataException or InvalidOperationException or System.Text.Json.JsonException)
        {
            DirectReceiptError = "Direct receipt files are unavailable. Open expense receipts to resolve this before relying on receipt coverage.";
        }
        (var displayUndated, int systemFileCount) = SplitUndatedForDisplay(ReceiptCheck.UndatedFiles);
        ReceiptUndatedDisplay = displayUndated;
        ReceiptUndatedSystemFileCount = systemFileCount;
        // The account sets built here decide whether any ledger activity is business activity,
        // either from a business account or from a recorded business share on a personal account.
        var businessAccountIds = _data.LoadAccounts()
            .Where(DataService.CountsInBusinessHistory)
            .Select(a => a.AccountId).ToHashSet();
        var lineRules = _data.LoadScheduleCLineRules();
        var splitsByTxId = _data.LoadSplitsByTxId();
        var ledgerTransactions = _data.LoadLedgerTransactions();
        bool hasBusinessActivity = ledgerTransactions.Any(t => businessAccountIds.Contains(t.AccountId));
        var personalAccountIds = _data.LoadAccounts()
            .Where(a => !DataService.IsBusinessAccountType(a.AccountType))
            .Select(a => a.AccountId)
            .ToHashSet();
        // A personal-account transaction counts only when it has a split entry and one of its
        // effective category lines is a recorded business share. Unsplit personal charges never
        // count here.
        bool hasMarkedBusinessShare = ledgerTransactions.Any(t => personalAccountIds.Contains(t.AccountId)
            && splitsByTxId.ContainsKey(t.TransactionId)
            && DataService.EffectiveCategoryLines(
                    t.TransactionId,
                    t.CategoryId ?? 0,
                    t.Amount,
                    splitsByTxId)
                .Any(line => DataService.IsRecordedPersonalBusinessShare(lineRules, t, line)));
        // Receipt-relevant categories are outflows (negative amounts) inside the report period
        // whose effective lines belong to business records. Unsplit lines of uncategorized
        // transactions are dropped, so the 0 placeholder category never becomes a choice.
        var receiptRelevantCategoryIds = ledgerTransactions
            .Where(t => t.Date.Date >= receiptPeriod.Start.Date
                && t.Date.Date <= receiptPeriod.End.Date
                && t.Amount < 0)
            .SelectMany(t => DataService.EffectiveCategoryLines(
                    t.TransactionId,
                    t.CategoryId ?? 0,
                    t.Amount,
                    splitsByTxId)
                .Where(line => DataService.LineBelongsToBusinessRecords(
                    lineRules,
                    businessAccountIds.Contains(t.AccountId),
                    t,
                    line))
                .Where(line => line.IsSplit || t.CategoryId.HasValue)
                .Select(line => line.CategoryId))
            .ToHashSet();
        // When a category id repeats, the first name wins.
        var categoryNamesById = _data.LoadCategories()
            .GroupBy(c => c.CategoryId)
            .ToDictionary(g => g.Key, g => g.First().Name);
        // The union keeps saved exemptions visible even without activity this year. Ids with no
        // known category name are dropped from the form.
        ReceiptExemptChoices = receiptRelevantCategoryIds
            .Union(receiptSettings.ExemptCategoryIds)
            .Where(categoryNamesById.ContainsKey)
            .Select(id => new ReceiptExemptChoice(id, categoryNamesById[id], receiptSettings.ExemptCategoryIds.Contains(id)))
            .OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Blank cadence means none has been chosen. Only "quarterly" in any case turns on
        // quarterly estimate behaviour.
        string taxCadence = ReadSettingString("TaxCadence", "").Trim();
        TaxCadenceChosen = !string.IsNullOrWhiteSpace(taxCadence);
        PaysQuarterlyEstimates = string.Equals(taxCadence, "quarterly", StringComparison.OrdinalIgnoreCase);

        // Cash-runway hint: when recurring expenses exceed recurring income and
        // net cash is positive, months of runway = cash / |negative recurring net|.
        if (Summary.RecurringNet < 0 && Summary.NetCashPosition > 0)
        {
            // For example, net cash of 12,000 and a recurring net of −3,000 gives 4 months.
            CashRunwayMonths = Summary.NetCashPosition / Math.Abs(Summary.RecurringNet);
        }

        // Rows are ordered by the raw Date string. Rows written by OnPostSaveMileage use
        // yyyy-MM-dd, so for those the string order is newest first.
        Mileage = _data.ReadCsv("business-mileage.csv")
            .OrderByDescending(r => r.GetValueOrDefault("Date")).ToList();
        // Trips in the calendar year of Today, used for the readiness mileage count. Rows whose
        // date does not parse are skipped.
        var yearRows = Mileage.Where(r => DateTime.TryParse(r.GetValueOrDefault("Date"), out var d) && d.Year == Today.Year).ToList();

        // The selected year's standard-mileage figures.
        var stdMileage = _data.GetStandardMileage(ScheduleCYear);
        ReportMiles = stdMileage.Miles;
        ReportMileageDeduction = stdMileage.Deduction;

        // Trips in the selected report year. Their presence alone drives the vehicle-depreciation
        // conflict flag below.
        var reportYearRows = Mileage
            .Where(r => DateTime.TryParse(r.GetValueOrDefault("Date"), out var d) && d.Year == ScheduleCYear)
            .ToList();
        bool hasReportYearTrips = reportYearRows.Count > 0;
        // Flags a vehicle on the depreciation schedule in a year that also logs mileage trips.
        VehicleDepreciationWhileUsingMileage = hasReportYearTrips &&
            Depreciation.Lines.Any(DataService.IsVehicleOnDepreciationSchedule);

        // The current-year vendor list feeds readiness; the report-year list feeds the Schedule C
        // view.
        Payments1099 = _data.ReadCsv("business-1099-payments.csv")
            .OrderByDescending(r => r.GetValueOrDefault("Date")).ToList();
        Vendors1099 = SummarizeContractorPayments(Today.Year);
        ReportVendors1099 = SummarizeContractorPayments(ScheduleCYear);

        // Margin alert strip — last 12 months of monthly margins from the monthly summary.
        MarginHistory = Summary.Monthly
            .OrderBy(m => m.GetValueOrDefault("Month"))
            .TakeLast(12)
            .Select(m =>
            {
                decimal revenue = _data.ParseMoney(m.GetValueOrDefault("Revenue"));
                decimal margin = _data.ParseMoney(m.GetValueOrDefault("Net Cash Margin"));
                string month = m.GetValueOrDefault("Month", "");
                decimal pct = revenue > 0 ? Math.Round(margin / revenue * 100m, 1) : 0m;
                return (Month: month, Margin: pct);
            })
            .ToList();

        // Invoice summary, with an unreadable-store check so a corrupt store is
        // not read as an empty one.
        var invoicesAll = _invoices.GetInvoices().ToList();
        var invoices = invoicesAll.Where(i => i.IsInvoice).ToList();
        // Templates are due when not paused and their next issue date is on or before Today.
        int recurringDue = _invoices.GetRecurringTemplates().Count(t => !t.IsPaused && t.NextIssueDate.Date <= Today);
        int depositsWaiting = invoices.Count(i => i.NeedsDepositMatch);
        HasAnyInvoices = invoices.Count > 0;
        InvoicesUnreadable = _invoices.IsStoreUnreadable();
        // Only Sent or Partial invoices are receivable, and their remaining Balance is what is
        // summed.
        InvoiceOutstanding = invoices.Where(IsReceivable).Sum(i => i.Balance);
        InvoiceOutstandingCount = invoices.Count(IsReceivable);
        InvoiceOverdueCount = invoices.Count(i => i.IsOverdue);
        // Counts every payment dated in the current calendar year, whatever the invoice's status
        // or issue year.
        InvoicePaidThisYear = invoices.SelectMany(i => i.Payments).Where(p => p.Date.Year == Today.Year).Sum(p => p.Amount);
        // DefaultIfEmpty(0) keeps Max from throwing when nothing is overdue.
        InvoiceMaxOverdueDays = invoices.Where(i => i.IsOverdue && i.DueDate.HasValue)
                                        .Select(i => (Today - i.DueDate!.Value.Date).Days).DefaultIfEmpty(0).Max();

        // Every source must be empty for the page to treat the business as inactive. An unreadable
        // invoice store blocks that conclusion.
        HasNoBusinessActivity =
            Summary.Accounts.Count == 0 &&
            !hasBusinessActivity &&
            !hasMarkedBusinessShare &&
            Summary.Recurring.Count == 0 &&
            Summary.Monthly.Count == 0 &&
            Mileage.Count == 0 &&
            Payments1099.Count == 0 &&
            Depreciation.Lines.Count == 0 &&
            !HasAnyInvoices &&
            !InvoicesUnreadable;

        // Urgent only for quarterly payers with a deadline within 30 days, a positive estimate and
        // a figure that still needs payment.
        bool taxIsUrgent = PaysQuarterlyEstimates && NextTaxDeadlineIsSoon && YtdTaxEstimate > 0m
                           && DeadlineFigure.PaymentRequired;
        HealthGlance = BusinessHealth.Compose(InvoiceOutstanding, InvoiceMaxOverdueDays,
            YtdTaxEstimate, PaysQuarterlyEstimates, taxIsUrgent, CashRunwayMonths, !HasNoBusinessActivity);

        // Readiness receives the current-year vendors and threshold, plus the selected-year
        // Schedule C report.
        Readiness = BusinessReadiness.Compose(new BusinessReadinessFacts
        {
            AsOf = Today,
            HasAnyActivity = !HasNoBusinessActivity,
            Documents = invoicesAll,
            RecurringDueCount = recurringDue,
            ScheduleC = ScheduleC,
            Vendors1099 = Vendors1099.Select(v => new BusinessReadinessVendor
            {
                Vendor = v.Vendor, YtdPaid = v.YtdPaid, RequiresForm = v.RequiresForm,
            }).ToList(),
            Reportable1099Threshold = Reportable1099Threshold,
            HomeOfficeConfigured = HomeOffice.IsConfigured,
            MileageLogCount = yearRows.Count,
            YtdRevenue = Summary.YtdRevenue,
            PaysQuarterlyEstimates = PaysQuarterlyEstimates,
            NextTaxDeadlineIsSoon = NextTaxDeadlineIsSoon,
            DaysUntilNextTaxDeadline = DaysUntilNextTaxDeadline,
            NextTaxDeadlineLabel = NextTaxDeadlineLabel,
            QuarterlyTaxBudget = QuarterlyTaxBudget,
            DeadlineFigure = DeadlineFigure,
            YtdTaxEstimate = YtdTaxEstimate,
            SafeHarborDeadlineApplies = HasTaxDeadlineObligation,
        });

        // The ledger room's status strip, built from figures this page already computed.
        RoomRead = LedgerRoomPresentation.BuildBusinessRead(new BusinessRoomMetrics(
            !HasNoBusinessActivity,
            InvoiceOutstanding,
            InvoiceOutstandingCount,
            InvoiceOverdueCount,
            Readiness.Count,
            Readiness.AttentionCount,
            recurringDue,
            depositsWaiting,
            true));
        return Page();
    }

    /// <summary>
    /// Status must be exactly "Sent" or "Partial", compared with case.
    /// </summary>
    private static bool IsReceivable(Invoice invoice) =>
        invoice.IsInvoice && (invoice.Status is "Sent" or "Partial");

    private string ReadSettingString(string key, string defaultValue) =>
        _data.ReadBusinessSettingString(key, defaultValue);

    /// <summary>
    /// Falls back to the given path when there is no page context, as happens when the model is
    /// used outside a request.
    /// </summary>
    private string CurrentPathOr(string fallback) =>
        PageContext?.HttpContext?.Request.Path.Value ?? fallback;

    /// <summary>
    /// Resolved optionally, so a host without the explore service simply reports not exploring.
    /// </summary>
    private bool ResolveIsExploring()
    {
        var explore = PageContext?.HttpContext?.RequestServices?.GetService(typeof(ExploreModeService)) as ExploreModeService;
        return explore != null && explore.IsExploring;
    }

    private static (DateTime, string) ComputeNextQuarterlyDeadline(DateTime today) =>
        DataService.ComputeNextQuarterlyDeadline(today);

    public static DateTime NextBusinessDay(DateTime d) => DataService.NextBusinessDay(d);

    /// <summary>
    /// Each refusal redirects with a flash message, so the typed values are not kept. A non-null
    /// date prompt from BalanceAsOfDate stops the save. A false result from SaveAccountEdit reports
    /// the account as not found.
    /// </summary>
    public IActionResult OnPostSaveAccount()
    {
        if (string.IsNullOrWhiteSpace(AcctEdit.AccountName)) { SuccessMessage = "⚠️ Missing account name."; return RedirectToPage(); }
        if (AcctEdit.AccountId <= 0) { SuccessMessage = "⚠️ Missing account id — nothing saved."; return RedirectToPage(); }
        string? datePrompt = BalanceAsOfDate.FutureDateProblem(AcctEdit.AccountName, AcctEdit.StatementDate, Today);
        if (datePrompt != null) { SuccessMessage = "⚠️ " + datePrompt; return RedirectToPage(); }
        bool success = _data.SaveAccountEdit(AcctEdit.AccountId, AcctEdit.Balance, AcctEdit.StatementDate,
            AcctEdit.Institution, null, null, AcctEdit.Notes, 0m, 0m);
        SuccessMessage = success
            ? $"✓ {AcctEdit.AccountName} updated to {AcctEdit.Balance:C0}."
            : $"⚠️ Couldn't find business account {AcctEdit.AccountName} — try /Accounts to create it first.";
        return RedirectToPage();
    }

    /// <summary>
    /// The existence check looks only at business-owned rows and matches the item name ignoring
    /// case. Only adding a new row passes the explore boundary; updating an existing one does not.
    /// </summary>
    public IActionResult OnPostSaveRecurring()
    {
        if (string.IsNullOrWhiteSpace(RecurEdit.Item) || RecurEdit.Amount <= 0m)
        { SuccessMessage = "⚠️ Item name and amount > 0 are required."; return RedirectToPage(); }

        bool exists = _data.ReadCsv("recurring.csv")
            .Where(r => DataService.RecurringRowIsBusinessOwned(r.GetValueOrDefault("Owner", "")))
            .Any(r => string.Equals(r.GetValueOrDefault("Item", ""), RecurEdit.Item, StringComparison.OrdinalIgnoreCase));
        if (!exists)
        {
            var notHere = ExploreGuards.ExploreOwnDataBoundary(this, "add-recurring");
            if (notHere != null) return notHere;
        }
        decimal monthly = UpsertBusinessRecurring(RecurEdit, exists);
        SuccessMessage = exists ? $"✓ Updated '{RecurEdit.Item}' — {monthly:C2}/mo equivalent." : $"✓ Added '{RecurEdit.Item}' — {monthly:C2}/mo equivalent.";
        return RedirectToPage();
    }

    /// <summary>
    /// The delete reports how many rows shared the name. The redirect lands on the recurring
    /// P&amp;L fragment.
    /// </summary>
    public IActionResult OnPostDeleteRecurring(string? item)
    {
        var result = _data.DeleteBusinessRecurring(item);
        SuccessMessage = result.Deleted
            ? (result.Removed > 1
                ? $"✓ Removed '{result.Label}' ({result.Removed} rows carried that name). The recurring P&L no longer counts it."
                : $"✓ Removed '{result.Label}'. The recurring P&L no longer counts it.")
            : $"⚠️ '{(item ?? "").Trim()}' is not in the business recurring list any more — nothing changed.";
        // Land back on the recurring P&L card.
        return RedirectToPage(null, null, null, "recurring-pl");
    }

    /// <summary>
    /// Both amounts must be present and positive; "is not &gt; 0m" also rejects null. The two fixed
    /// item names are upserted by name, so repeating the quick start updates the same rows instead
    /// of adding new ones.
    /// </summary>
    public IActionResult OnPostSaveQuickStart()
    {
        var notHere = ExploreGuards.ExploreOwnDataBoundary(this, "business-quick-start");
        if (notHere != null) return notHere;
        if (QuickStartEdit.MonthlyIncome is not > 0m || QuickStartEdit.MonthlyExpense is not > 0m)
        {
            SuccessMessage = "⚠️ Enter one monthly income amount and one monthly expense amount. If only one side is known, add it as a single recurring item instead.";
            return LocalRedirect("/Business?quickStart=true#business-quick-start");
        }
        var income = new BusinessRecurringEdit
        {
            Item = "Quick-start income",
            Type = "Income",
            Category = "Business income",
            Amount = QuickStartEdit.MonthlyIncome!.Value,
            Frequency = "Monthly",
            Status = "Active",
            Notes = "Entered through the Schedule C quick start.",
        };
        var expense = new BusinessRecurringEdit
        {
            Item = "Quick-start expense",
            Type = "Expense",
            Category = "Business expense estimate",
            Amount = QuickStartEdit.MonthlyExpense!.Value,
            Frequency = "Monthly",
            Status = "Active",
            Notes = "Entered through the Schedule C quick start.",
        };
        UpsertBusinessRecurring(income, BusinessRecurringExists(income.Item));
        UpsertBusinessRecurring(expense, BusinessRecurringExists(expense.Item));
        SuccessMessage = "✓ Business Snapshot ready. The income and expenses you marked business remain editable in recurring P&L.";
        return LocalRedirect("/Business?quickStart=true#business-snapshot");
    }

    /// <summary>
    /// The account must exist and be open, and the mark must succeed. Either failure gives the same
    /// prompt back on the quick-start section.
    /// </summary>
    public IActionResult OnPostMarkBusinessAccount(int accountId)
    {
        var notHere = ExploreGuards.ExploreOwnDataBoundary(this, "mark-business-account");
        if (notHere != null) return notHere;
        var account = _data.LoadAccounts().FirstOrDefault(a => a.AccountId == accountId && !a.Closed);
        if (account == null || !_data.MarkAccountAsBusiness(accountId))
        {
            SuccessMessage = "⚠️ Pick an existing open account to mark as Business.";
            return LocalRedirect("/Business?quickStart=true#business-quick-start");
        }
        SuccessMessage = $"✓ {account.AccountName} is now a Business account. Its existing activity can feed the Schedule C view; edit the account any time to reverse this.";
        return LocalRedirect("/Business?quickStart=true#business-snapshot");
    }

    /// <summary>
    /// Uses the same match rule as OnPostSaveRecurring: a business-owned row whose item equals the
    /// name ignoring case.
    /// </summary>
    private bool BusinessRecurringExists(string item) =>
        _data.ReadCsv("recurring.csv").Any(r =>
            DataService.RecurringRowIsBusinessOwned(r.GetValueOrDefault("Owner", "")) &&
            string.Equals(r.GetValueOrDefault("Item", ""), item, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Returns the monthly equivalent so callers can show it. EnsureCsv runs first so the update or
    /// append always finds a file with the expected headers.
    /// </summary>
    private decimal UpsertBusinessRecurring(BusinessRecurringEdit edit, bool exists)
    {
        _data.EnsureCsv("recurring.csv", RecurringCsvHeader);
        // Monthly-equivalent normalization by frequency. Bi-weekly: ×26/12.
        // Weekly: ×52/12. Quarterly: ÷3. Semi-annual: ÷6. Annual: ÷12. Anything else: ×1.
        decimal monthly = edit.Frequency?.ToLowerInvariant() switch
        {
            "annual" or "yearly" => edit.Amount / 12m,
            "quarterly" => edit.Amount / 3m,
            "semi-annual" or "semiannual" => edit.Amount / 6m,
            "bi-weekly" or "biweekly" => edit.Amount * 26m / 12m,
            "weekly" => edit.Amount * 52m / 12m,
            _ => edit.Amount
        };
        // An existing Business-owned row is updated in place; otherwise a new
        // Business row is appended.
        if (exists)
        {
            // Type, Category, Amount, Frequency and the monthly figure are always overwritten. The
            // optional fields change only when non-blank, so a blank entry keeps the stored value.
            // Owner is never changed by an update.
            _data.UpdateCsvRows("recurring.csv",
                row => DataService.RecurringRowIsBusinessOwned(row.GetValueOrDefault("Owner", ""))
                    && string.Equals(row.GetValueOrDefault("Item", ""), edit.Item, StringComparison.OrdinalIgnoreCase),
                row =>
                {
                    row["Type"] = edit.Type;
                    row["Category"] = edit.Category;
                    row["Amount"] = edit.Amount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
                    row["Frequency"] = edit.Frequency ?? "";
                    row["Monthly Equivalent"] = monthly.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
                    if (!string.IsNullOrWhiteSpace(edit.CustomerVendor)) row["Customer / Vendor"] = edit.CustomerVendor;
                    if (!string.IsNullOrWhiteSpace(edit.AccountSource)) row["Account / Source"] = edit.AccountSource;
                    if (!string.IsNullOrWhiteSpace(edit.Status)) row["Status"] = edit.Status;
                    if (!string.IsNullOrWhiteSpace(edit.Notes)) row["Notes"] = edit.Notes;
                });
        }
        else
        {
            // New rows are always owned by Business, start with a blank Day / Date, and default
            // Status to Active. Amounts use invariant two-decimal text.
            _data.AppendCsvRow("recurring.csv", new Dictionary<string, string>
            {
                ["Item"] = edit.Item,
                ["Type"] = edit.Type,
                ["Category"] = edit.Category,
                ["Owner"] = "Business",
                ["Amount"] = edit.Amount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                ["Frequency"] = edit.Frequency ?? "",
                ["Monthly Equivalent"] = monthly.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                ["Day / Date"] = "",
                ["Customer / Vendor"] = edit.CustomerVendor ?? "",
                ["Account / Source"] = edit.AccountSource ?? "",
                ["Status"] = string.IsNullOrWhiteSpace(edit.Status) ? "Active" : edit.Status,
                ["Notes"] = edit.Notes ?? "",
            });
        }
        return monthly;
    }

    /// <summary>
    /// Copies the service's vendor totals into the page's summary type, one entry per vendor for
    /// the given year.
    /// </summary>
    private List<Vendor1099Summary> SummarizeContractorPayments(int year) =>
        _data.SummarizeContractorVendors(year)
            .Select(v => new Vendor1099Summary
            {
                Vendor = v.Vendor,
                YtdPaid = v.YtdPaid,
                PaymentCount = v.PaymentCount,
                ReportingThreshold = v.ReportingThreshold,
            })
            .ToList();

    /// <summary>
    /// The message for a tax year outside the supported filing years; every
    /// year-accepting entry point refuses such a year first.
    /// </summary>
    private static string UnsupportedTaxYearMessage(int year) =>
        $"Tax year {year} is not available in this BrimeMex version. Supported filing years: {string.Join(", ", TaxYearTables.AllYears().Select(item => item.Year))}. Update BrimeMex before relying on a newer year.";

    /// <summary>
    /// The report year to link to after a save: the saved year when it is
    /// supported, otherwise 2026 with a note appended to the success message.
    /// </summary>
    /// <param name="year">The year the save recorded into.</param>
    private int ReportYearAfterSave(int year)
    {
        if (TaxYearTables.IsSupportedYear(year)) return year;
        SuccessMessage += $" The {year} record is saved. Reports for {year} are not available in this version; report links show {2026}.";
        return 2026;
    }

    /// <summary>
    /// The checks run in order: explore boundary, binding errors on Date and Miles, then miles
    /// above zero. The header string is used only when the file is created. Miles are stored to one
    /// decimal, so 12.34 is written as 12.3, while the message uses the entered value.
    /// </summary>
    public IActionResult OnPostSaveMileage(int? scYear = null)
    {
        var notHere = ExploreGuards.ExploreOwnDataBoundary(this, "add-mileage");
        if (notHere != null) return notHere;
        if (EntryHasBindingErrors("MileageEdit.Date", "MileageEdit.Miles"))
            return InvalidEntry("mileage", "Check the entry values and try again. Your draft has been kept.", scYear);
        if (MileageEdit.Miles <= 0m) return InvalidEntry("mileage", "Miles must be greater than 0. Your draft has been kept.", scYear);
        _data.AppendCsvRow("business-mileage.csv", new Dictionary<string, string>
        {
            ["Date"] = MileageEdit.Date.ToString("yyyy-MM-dd"),
            ["StartLocation"] = MileageEdit.StartLocation ?? "",
            ["EndLocation"] = MileageEdit.EndLocation ?? "",
            ["Purpose"] = MileageEdit.Purpose ?? "",
            ["Miles"] = MileageEdit.Miles.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture),
            ["Notes"] = MileageEdit.Notes ?? "",
        }, "Date,StartLocation,EndLocation,Purpose,Miles,Notes");
        // Refreshes the shadow store after the CSV write.
        _data.ShadowBusinessSqliteAfterBusinessWrite("business-mileage.csv");
        // The message states whether the trip's standard-mileage amount reaches Schedule C Line 9.
        var rateForDate = SupportedMileageRateForDate(MileageEdit.Date);
        var projection = rateForDate == null ? null : _data.GetScheduleCReport(MileageEdit.Date.Year);
        SuccessMessage = rateForDate == null || projection == null
            ? $"✓ Logged {MileageEdit.Miles:0.#} mi · deduction unavailable for {MileageEdit.Date.Year}."
            : $"✓ Logged {MileageEdit.Miles:0.#} mi · deduction {Math.Round(MileageEdit.Miles * rateForDate.Value, 2, MidpointRounding.AwayFromZero):C2} at the standard rate, " + (projection.StandardMileageIncluded
                ? "included on Schedule C Line 9."
                : _data.StandardMileageMethodRecorded(MileageEdit.Date.Year)
                    ? projection.StandardMileageHeldForVehicleDepreciation
                        ? $"not on Schedule C Line 9, because {projection.StandardMileageLeftOutReason}."
                        : "not included on Schedule C Line 9; review the saved trip log."
                    : $"not on Schedule C Line 9 until Tax Ready records the standard mileage method for every vehicle in {MileageEdit.Date.Year}.");
        // Opens the mileage records workspace for the trip's year, or 2026 when that year is
        // unsupported.
        return RedirectToPage(null, null, new { records = "mileage", scYear = ReportYearAfterSave(MileageEdit.Date.Year) }, "business-records");
    }

    /// <summary>
    /// Follows the same sequence as mileage. Date and Amount must bind, and vendor and a positive
    /// amount are required. The amount is stored as invariant two-decimal text.
    /// </summary>
    public IActionResult OnPostSave1099Payment(int? scYear = null)
    {
        var notHere = ExploreGuards.ExploreOwnDataBoundary(this, "add-1099-payment");
        if (notHere != null) return notHere;
        if (EntryHasBindingErrors("Pay1099Edit.Date", "Pay1099Edit.Amount"))
            return InvalidEntry("contractors", "Check the entry values and try again. Your draft has been kept.", scYear);
        if (string.IsNullOrWhiteSpace(Pay1099Edit.Vendor) || Pay1099Edit.Amount <= 0m)
            return InvalidEntry("contractors", "Enter a vendor name and an amount greater than 0. Your draft has been kept.", scYear);
        _data.AppendCsvRow("business-1099-payments.csv", new Dictionary<string, string>
        {
            ["Date"] = Pay1099Edit.Date.ToString("yyyy-MM-dd"),
            ["Vendor"] = Pay1099Edit.Vendor,
            ["Amount"] = Pay1099Edit.Amount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
            ["Purpose"] = Pay1099Edit.Purpose ?? "",
            ["Notes"] = Pay1099Edit.Notes ?? "",
        }, "Date,Vendor,Amount,Purpose,Notes");
        _data.ShadowBusinessSqliteAfterBusinessWrite("business-1099-payments.csv");
        SuccessMessage = $"✓ Logged {Pay1099Edit.Amount:C2} paid to {Pay1099Edit.Vendor}.";
        return RedirectToPage(null, null, new { records = "contractor", scYear = ReportYearAfterSave(Pay1099Edit.Date.Year) }, "business-records");
    }

    /// <summary>
    /// The year is checked before anything is built, and a pending correction must finish first.
    /// The build runs against one data-folder generation; if the folder changes mid-build the
    /// request gets a 409 with the message instead of a mixed pack.
    /// </summary>
    public IActionResult OnGetAccountantPack(int year)
    {
        if (!TaxYearTables.IsSupportedYear(year)) return BadRequest(UnsupportedTaxYearMessage(year));
        try { _data.RecoverBusinessRecordCorrection(); }
        catch (Exception ex) when (IsRecordCorrectionError(ex))
        {
            return BadRequest("Finish the saved business correction before exporting. " + ex.Message);
        }
        byte[] bytes;
        try
        {
            bytes = _data.BuildFromOneDataFolderGeneration(() =>
                _data.BuildAccountantPack(year, _receiptCheck.Check(BusinessReportPeriod.ForYear(year))));
        }
        catch (DataFolderChangedDuringBuildException ex)
        {
            return new ConflictObjectResult(ex.Message);
        }
        string filename = $"BrimeMex-AccountantPack-{year}.zip";
        return File(bytes, "application/zip", filename);
    }

    /// <summary>
    /// The checks run in order: binding, description and positive cost, the de minimis threshold
    /// for the acquired year, then the Section 179 business-use rule.
    /// </summary>
    public IActionResult OnPostSaveAsset(int? scYear = null)
    {
        var notHere = ExploreGuards.ExploreOwnDataBoundary(this, "add-business-asset");
        if (notHere != null) return notHere;
        // Cost is required; Business-Use % is optional, but a non-blank value
        // that fails to bind is rejected too.
        if (EntryHasBindingErrors("AssetEdit.AcquiredDate", "AssetEdit.Cost")
            || OptionalEntryHasBindingErrors("AssetEdit.BusinessUsePct"))
            return InvalidEntry("assets", "Check the entry values and try again. Your draft has been kept.", scYear);
        if (string.IsNullOrWhiteSpace(AssetEdit.Description) || AssetEdit.Cost <= 0m)
            return InvalidEntry("assets", "Enter a description and a cost greater than 0. Your draft has been kept.", scYear);
        decimal deMinimisThreshold = TaxYearTables.For(AssetEdit.AcquiredDate.Year > 0 ? AssetEdit.AcquiredDate.Year : Today.Year).DeMinimisSafeHarborThreshold;
        if (AssetEdit.Cost < deMinimisThreshold)
            return InvalidEntry("assets", $"Items under {deMinimisThreshold:C0} generally belong on Line 22 (Supplies) or Line 18 (Office), not depreciation. Your draft has been kept.", scYear);
        // Any method other than MACRS5 or MACRS7 is saved as Section179.
        string method = AssetEdit.Method is "MACRS5" or "MACRS7" ? AssetEdit.Method : "Section179";
        string vehicleClass = DataService.NormalizeStoredVehicleClass(AssetEdit.VehicleClass);
        // Business use is clamped to 0–100 before the Section 179 test, so 50 or less is refused
        // there. The 0-to-100 default applies afterwards, so only a MACRS asset entered at 0 is
        // stored as 100.
        decimal businessUse = Math.Clamp(AssetEdit.BusinessUsePct, 0m, 100m);
        if (method == "Section179" && businessUse <= 50m)
            return InvalidEntry("assets", "Section 179 needs more than 50% business use in the year the asset is placed in service. Choose MACRS 5-year or 7-year, or check the business-use percentage. Your draft has been kept.", scYear);
        if (businessUse <= 0m) businessUse = 100m;
        try
        {
            _data.AppendAsset(new BusinessAsset
            {
                AcquiredDate = AssetEdit.AcquiredDate,
                Description = AssetEdit.Description,
                Cost = AssetEdit.Cost,
                Method = method,
                Notes = AssetEdit.Notes ?? "",
                VehicleClass = vehicleClass,
                BusinessUsePct = businessUse,
            });
        }
        catch (TaxOrganizerUnreadableException organizerEx)
        {
            // An unreadable tax organizer section refuses the asset with a reason instead of failing the request.
            return InvalidEntry("assets", "BrimeMex couldn't read your saved " + organizerEx.Year + " " + organizerEx.Section + ", so this asset wasn't added: it could take an asset number those answers already use. Restore a backup from before the problem, then try again. Your draft has been kept.", scYear);
        }
        SuccessMessage = $"✓ Asset added — {AssetEdit.Description} · {AssetEdit.Cost:C0} · {method}";
        return RedirectToPage(null, null, new { records = "asset", scYear = ReportYearAfterSave(AssetEdit.AcquiredDate.Year) }, "business-records");
    }

    /// <summary>
    /// The year defaults to 2026 and must be supported. OfficeSqft must bind. The optional fields
    /// are refused only when something was typed and failed to bind.
    /// </summary>
    public IActionResult OnPostSaveHomeOffice(int? scYear = null)
    {
        int year = scYear ?? 2026;
        if (!TaxYearTables.IsSupportedYear(year)) return BadRequest(UnsupportedTaxYearMessage(year));
        // OfficeSqft is required; the other fields are optional.
        if (EntryHasBindingErrors("HomeOfficeEdit.OfficeSqft")
            || OptionalEntryHasBindingErrors("HomeOfficeEdit.HomeSqft",
                "HomeOfficeEdit.AnnualHomeExpenses", "HomeOfficeEdit.MonthsUsed"))
            return InvalidEntry("home-office", "Check the entry values and try again. Your draft has been kept.", scYear);
        if (HomeOfficeEdit.OfficeSqft < 0m || HomeOfficeEdit.HomeSqft < 0m || HomeOfficeEdit.AnnualHomeExpenses < 0m)
            return InvalidEntry("home-office", "Square footage and expenses cannot be negative. Your draft has been kept.", scYear);
        // The size rule applies only when both sizes are positive. 200 of 2,000 passes; 2,000 of
        // 2,000 is refused.
        if (HomeOfficeEdit.OfficeSqft > 0m && HomeOfficeEdit.HomeSqft > 0m && HomeOfficeEdit.OfficeSqft >= HomeOfficeEdit.HomeSqft)
            return InvalidEntry("home-office", "Office square footage must be less than total home square footage. Your draft has been kept.", scYear);
        if (HomeOfficeEdit.MonthsUsed is < 0 or > 12)
            return InvalidEntry("home-office", $"Months used must be from 0 to 12 — the qualifying months of {year} the space was used for business. Your draft has been kept.", scYear);
        // A null method is saved as "auto". An OfficeSqft of 0 is still saved, and the message
        // reports it as cleared.
        _data.SaveHomeOffice(year, HomeOfficeEdit.OfficeSqft, HomeOfficeEdit.HomeSqft,
            HomeOfficeEdit.AnnualHomeExpenses, HomeOfficeEdit.Method ?? "auto", HomeOfficeEdit.MonthsUsed);
        SuccessMessage = HomeOfficeEdit.OfficeSqft > 0m
            ? $"✓ Home office saved for {year} — {HomeOfficeEdit.OfficeSqft:0.#} sqft. Schedule C Line 30 for {year} will update; other years keep their own settings."
            : $"✓ Home office cleared for {year}. Other years keep their own settings.";
        return RedirectToPage(null, null, new { scYear }, "home-office");
    }

    /// <summary>
    /// Clears only the given year. The message says whether there was anything to remove.
    /// </summary>
    public IActionResult OnPostRemoveHomeOffice(int? scYear = null)
    {
        int year = scYear ?? 2026;
        if (!TaxYearTables.IsSupportedYear(year)) return BadRequest(UnsupportedTaxYearMessage(year));
        var result = _data.ClearHomeOffice(year);
        SuccessMessage = result.Deleted
            ? $"✓ Home office removed for {year}. Schedule C Line 30 for {year} is now $0; other years keep their own settings."
            : $"⚠️ {year} has no home office recorded — nothing changed.";
        return RedirectToPage(null, null, new { scYear }, "home-office");
    }

    /// <summary>
    /// The range 0–60 is inclusive. The value is stored with up to two decimals in invariant text,
    /// so 30 is stored as "30" and 25.5 as "25.5".
    /// </summary>
    public IActionResult OnPostSaveTaxRate(decimal taxRatePct)
    {
        if (taxRatePct < 0 || taxRatePct > 60) { SuccessMessage = "⚠️ Tax rate must be between 0 and 60%."; return RedirectToPage(); }
        string value = taxRatePct.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        _data.UpsertBusinessSetting("TaxRatePct", value);
        SuccessMessage = "✓ Tax rate set to " + value + "%.";
        return RedirectToSettings();
    }

    /// <summary>
    /// Prior-year tax is required, and 0 is accepted. The plan year is Today's year. A blank AGI is
    /// stored as "-1" to mean not entered, and negative withholding is stored as 0.
    /// </summary>
    public IActionResult OnPostSaveEstimatedTaxInputs(decimal? priorYearTax, decimal? priorYearAgi, decimal expectedWithholding)
    {
        if (priorYearTax is null or < 0)
        {
            SuccessMessage = "⚠️ Enter last year's total tax (0 or more) to compute your safe harbor.";
            return RedirectToSettings();
        }
        _data.UpsertBusinessSetting("PriorYearTax", Math.Max(0m, priorYearTax.Value).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
        _data.UpsertBusinessSetting("EstimatedTaxPlanYear", Today.Year.ToString(System.Globalization.CultureInfo.InvariantCulture));
        _data.UpsertBusinessSetting("PriorYearAgi", priorYearAgi is null ? "-1" : Math.Max(0m, priorYearAgi.Value).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
        _data.UpsertBusinessSetting("ExpectedWithholding", Math.Max(0m, expectedWithholding).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
        SuccessMessage = "✓ Saved — your estimated-tax safe harbor is updated below.";
        return RedirectToSettings();
    }

    /// <summary>
    /// Stores which tax year one estimated-tax payment counts toward, when the
    /// current year's safe-harbor plan has installments.
    /// </summary>
    public IActionResult OnPostSaveEstimatedTaxPaymentYear(string txId, int taxYear)
    {
        int currentYear = 2026;
        var plan = _data.GetEstimatedTaxSafeHarbor(currentYear);
        bool assigned = plan.HasInputs && plan.Result.HasSafeHarbor &&
                        _data.SaveEstimatedTaxPaymentYear(txId ?? "", taxYear, currentYear,
                            _data.GetEstimatedTaxInstallments(plan, Today).Value, Today);
        SuccessMessage = assigned
            ? $"✓ Saved — that payment now counts toward {taxYear.ToString(System.Globalization.CultureInfo.InvariantCulture)}."
            : "⚠️ That payment couldn't be assigned — nothing saved.";
        return RedirectToSettings();
    }

    /// <summary>
    /// Income must be above zero and profit must be present. When either optional split is given,
    /// the non-negative profit plus wages plus investment may not exceed total income. For example,
    /// 60,000 profit and 50,000 wages against 100,000 income is refused.
    /// </summary>
    public IActionResult OnPostSaveEstimatedTaxProjection(decimal? projectedIncome, decimal? projectedProfit, string? projectionFiling, decimal? projectedW2Wages = null, decimal? projectedInvestmentIncome = null)
    {
        if (projectedIncome is null or <= 0)
        {
            SuccessMessage = "⚠️ Enter your expected total income this year (more than 0) to project this year's taxes.";
            return RedirectToSettings();
        }
        if (projectedProfit is null)
        {
            SuccessMessage = "⚠️ Enter your expected business net profit this year (enter 0 if you expect none) to project this year's taxes.";
            return RedirectToSettings();
        }
        // Optional splits: blank is stored as "-1" (not entered), not as $0.
        decimal wages = Math.Max(0m, projectedW2Wages.GetValueOrDefault());
        decimal investment = Math.Max(0m, projectedInvestmentIncome.GetValueOrDefault());
        if ((projectedW2Wages.HasValue || projectedInvestmentIncome.HasValue) &&
            Math.Max(0m, projectedProfit.Value) + wages + investment > projectedIncome.Value)
        {
            SuccessMessage = "⚠️ Your business profit, W-2 wages and investment income add up to more than the expected total income. Check the figures (the total includes all three), then save again.";
            return RedirectToSettings();
        }
        // Negative figures are stored as 0, and unentered splits as "-1". Any filing value other
        // than "joint" saves as "single".
        _data.UpsertBusinessSetting("ProjectedCurrentYearIncome", Math.Max(0m, projectedIncome.Value).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
        _data.UpsertBusinessSetting("ProjectedCurrentYearProfit", Math.Max(0m, projectedProfit.Value).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
        _data.UpsertBusinessSetting("ProjectedCurrentYearW2Wages", projectedW2Wages is null ? "-1" : wages.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
        _data.UpsertBusinessSetting("ProjectedCurrentYearInvestmentIncome", projectedInvestmentIncome is null ? "-1" : investment.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
        _data.UpsertBusinessSetting("ProjectionFilingStatus", string.Equals(projectionFiling, "joint", StringComparison.OrdinalIgnoreCase) ? "joint" : "single");
        _data.UpsertBusinessSetting("ProjectionPlanYear", Today.Year.ToString(System.Globalization.CultureInfo.InvariantCulture));
        SuccessMessage = "✓ Saved this year's estimate — your penalty-safe number now uses the lower of it and last year's figure.";
        return RedirectToSettings();
    }

    /// <summary>
    /// Resets every projection setting to its not-entered value, so the plan falls back to
    /// prior-year figures.
    /// </summary>
    public IActionResult OnPostClearEstimatedTaxProjection()
    {
        _data.UpsertBusinessSetting("ProjectedCurrentYearIncome", "-1");
        _data.UpsertBusinessSetting("ProjectedCurrentYearProfit", "-1");
        _data.UpsertBusinessSetting("ProjectedCurrentYearW2Wages", "-1");
        _data.UpsertBusinessSetting("ProjectedCurrentYearInvestmentIncome", "-1");
        _data.UpsertBusinessSetting("ProjectionFilingStatus", "single");
        _data.UpsertBusinessSetting("ProjectionPlanYear", "-1");
        SuccessMessage = "✓ Removed this year's estimate — back to the prior-year safe harbor.";
        return RedirectToSettings();
    }

    public IActionResult OnPostSaveOwnerDrawBuffer(decimal? ownerDrawBufferAmount)
    {
        // A blank amount clears the buffer rather than saving $0.00.
        if (ownerDrawBufferAmount == null)
        {
            _data.UpsertBusinessSetting("OwnerDrawBufferAmount", "");
            SuccessMessage = "✓ Operating buffer cleared — the owner-draw ledger holds nothing back.";
            return RedirectToOwnerDraw();
        }
        // Negative amounts are saved as 0, in invariant text with up to two decimals.
        decimal amount = Math.Max(0m, ownerDrawBufferAmount.Value);
        _data.UpsertBusinessSetting("OwnerDrawBufferAmount", amount.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
        SuccessMessage = $"✓ Operating buffer saved — the ledger holds {amount:C2} back for the business before anything shows as unclaimed.";
        return RedirectToOwnerDraw();
    }

    /// <summary>The buffer save returns to the owner-draw ledger.</summary>
    private IActionResult RedirectToOwnerDraw() =>
        RedirectToPage(null, null, null, "owner-draw");

    /// <summary>Records how this household wants estimated taxes surfaced.</summary>
    public IActionResult OnPostSaveTaxCadence(string cadence)
    {
        // Anything other than "quarterly", in any case, is stored as "annual". Either value marks
        // the cadence as chosen on the next load.
        string normalized = string.Equals(cadence, "quarterly", StringComparison.OrdinalIgnoreCase) ? "quarterly" : "annual";
        _data.UpsertBusinessSetting("TaxCadence", normalized);
        SuccessMessage = normalized == "quarterly"
            ? "✓ We'll flag quarterly estimated-tax deadlines as they approach."
            : "✓ Got it — taxes handled once a year. We won't show quarterly deadline reminders.";
        return RedirectToSettings();
    }

    public IActionResult OnPostSaveBusinessIdentity(
        string? businessName,
        string? businessDescription,
        string? principalBusinessCode,
        string? accountingMethod,
        int? businessStartYear)
    {
        // Normalization and validation happen in one call. A refusal shows its error and writes
        // nothing.
        if (!DataService.TryNormalizeScheduleCIdentity(
                businessName,
                businessDescription,
                principalBusinessCode,
                accountingMethod,
                businessStartYear,
                out var identity,
                out string error))
        {
            SuccessMessage = "⚠️ " + error;
            return RedirectToSettings();
        }
        _data.UpsertBusinessSetting("BusinessName", identity.BusinessName);
        _data.UpsertBusinessSetting("BusinessDescription", identity.BusinessDescription);
        _data.UpsertBusinessSetting("PrincipalBusinessCode", identity.PrincipalBusinessCode);
        _data.UpsertBusinessSetting("AccountingMethod", identity.AccountingMethod);
        // A missing start year is stored as an empty string.
        _data.UpsertBusinessSetting("BusinessStartYear", identity.StartYear?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "");
        SuccessMessage = "✓ Saved your Schedule C header details — your accountant pack will pre-fill Lines A–H.";
        return RedirectToSettings();
    }

    /// <summary>Saves the receipt-check preferences: the receipts folder the
    /// page reads each time it loads, and which business expense categories
    /// need no receipt.</summary>
    public IActionResult OnPostSaveReceiptCheckSettings(string? receiptsFolder, int[]? exemptCategoryIds)
    {
        // The folder is trimmed, and an empty folder turns the check off. A null category list
        // saves no exemptions.
        string folder = (receiptsFolder ?? "").Trim();
        _data.UpsertBusinessSetting("ReceiptsFolder", folder);
        _data.UpsertBusinessSetting("ReceiptExemptCategories",
            ReceiptCheckSettings.FormatExemptCategoryIds(exemptCategoryIds ?? Array.Empty<int>()));
        SuccessMessage = folder.Length == 0
            ? "✓ Receipt check turned off — no folder set."
            : "✓ Receipt settings saved — the check reads " + folder + " each time this page loads.";
        return RedirectToSettings();
    }

    /// <summary>Well-known system files the receipt card neither expects nor
    /// flags. Compared on the file name, ignoring case, by exact match.</summary>
    private static readonly HashSet<string> WellKnownSystemFiles = new(
        new[] { "desktop.ini", "thumbs.db", ".ds_store" }, StringComparer.OrdinalIgnoreCase);

    /// <summary>Splits ReceiptCheck.UndatedFiles into what the card shows and
    /// how many well-known system files were excluded.</summary>
    public static (List<ReceiptCheckDocument> Shown, int SystemFileCount) SplitUndatedForDisplay(
        IReadOnlyList<ReceiptCheckDocument> undated)
    {
        var shown = new List<ReceiptCheckDocument>();
        int systemCount = 0;
        foreach (var document in undated)
        {
            if (WellKnownSystemFiles.Contains(document.FileName)) systemCount++;
            else shown.Add(document);
        }
        return (shown, systemCount);
    }

    private IActionResult RedirectToSettings() =>
        RedirectToPage(null, null, null, "settings");

    // Business-records corrections.

    /// <summary>True while a saved business-record correction is still pending.</summary>
    public bool RecordRecoveryPending => _data.DataFileExists("business-record-change.pending.json");
    /// <summary>
    /// True whenever the middleware supplies an exit destination for this request.
    /// </summary>
    public bool CorrectionExitOnly => BusinessTierGateMiddleware.CorrectionExitDestination(HttpContext) != null;
    // Shown after a refused set-aside: what blocked the snapshot, and its kind.
    public string? SetAsideSnapshotBlockedBy { get; private set; }
    public string? SetAsideSnapshotBlockedByKind { get; private set; }

    public ZenviVia.Services.BusinessRecordSnapshot? RecordSnapshot { get; private set; }
    public BusinessRecordRow? SelectedBusinessRecord { get; private set; }
    public string? RecordError { get; private set; }
    public bool RecordConflict { get; private set; }
    /// <summary>The kind of the loaded records; empty until a snapshot is loaded.</summary>
    public string RecordKind => RecordSnapshot?.Kind ?? "";

    /// <summary>The human name of <see cref="RecordKind"/> for headings.</summary>
    public string RecordKindLabel => RecordKind switch
    {
        "mileage" => "Mileage",
        "contractor" => "Contractor payments",
        "asset" => "Assets",
        _ => "Business records",
    };

    /// <summary>The current page of records, newest first.</summary>
    public IEnumerable<BusinessRecordRow> VisibleBusinessRecords =>
        RecordSnapshot == null ? Array.Empty<BusinessRecordRow>()
            : Enumerable.Reverse(RecordSnapshot.Rows).Skip((RecordPage - 1) * RecordsPerPage).Take(RecordsPerPage);

    /// <summary>Readable labels for stored field names.</summary>
    public static string RecordFieldLabel(string field) => field switch
    {
        "StartLocation" => "Start",
        "EndLocation" => "Destination",
        "AcquiredDate" => "Acquired on",
        "DisposedDate" => "Disposed on (optional)",
        "BusinessUsePct" => "Business use (%)",
        "VehicleClass" => "Vehicle class",
        "Method" => "Depreciation method",
        "Cost" => "Cost ($)",
        "Amount" => "Amount ($)",
        "AssetId" => "Asset reference",
        _ => field,
    };

    /// <summary>
    /// Description wins, then Vendor. Otherwise the route and purpose are joined, skipping blanks.
    /// For example, start "Office", no end and purpose "Client visit" give "Office · Client visit".
    /// </summary>
    public static string RecordDescription(BusinessRecordRow row)
    {
        foreach (string candidate in new[] { "Description", "Vendor" })
            if (!string.IsNullOrWhiteSpace(row.Values.GetValueOrDefault(candidate)))
                return row.Values[candidate];
        string journey = string.Join(" → ", new[] { row.Values.GetValueOrDefault("StartLocation"), row.Values.GetValueOrDefault("EndLocation") }.Where(value => !string.IsNullOrWhiteSpace(value)));
        string description = string.Join(" · ", new[] { journey, row.Values.GetValueOrDefault("Purpose") }.Where(value => !string.IsNullOrWhiteSpace(value)));
        return string.IsNullOrWhiteSpace(description) ? "Trip without a route or purpose" : description;
    }

    [BindProperty]
    public BusinessRecordCorrection RecordEdit { get; set; } = new();
    [BindProperty]
    public bool ConfirmRecordDelete { get; set; }
    public IReadOnlyList<BusinessCorrectionReceipt> RecordHistory { get; private set; } = Array.Empty<BusinessCorrectionReceipt>();
    public bool RecordWorkspace { get; private set; }
    public int RecordPage { get; private set; } = 1;
    public const int RecordsPerPage = 50;

    /// <summary>
    /// Exception types treated as a correction the user can see and act on. Any other exception
    /// propagates.
    /// </summary>
    private static bool IsRecordCorrectionError(Exception ex) => ex is InvalidDataException or InvalidOperationException or IOException or UnauthorizedAccessException or System.Text.Json.JsonException;

    /// <summary>
    /// Loads the snapshot and up to 100 history receipts for the kind, then clamps the page. With
    /// 120 rows there are 3 pages, so recordPage=7 shows page 3, and an empty snapshot still has
    /// page 1. With no index only the list is shown.
    /// </summary>
    private void LoadRecordWorkspace(string kind, int? index, string revision, bool preserveEdit = false)
    {
        RecordWorkspace = true;
        try
        {
            RecordSnapshot = _data.LoadBusinessRecordSnapshot(kind);
            RecordHistory = _data.LoadBusinessCorrectionHistory()
                .Where(item => item.Kind == kind).Take(100).ToArray();
            int requestedPage = int.TryParse(HttpContext?.Request.Query["recordPage"].ToString(), out int page) ? page : 1;
            RecordPage = Math.Clamp(requestedPage, 1, Math.Max(1, (RecordSnapshot.Rows.Length + RecordsPerPage - 1) / RecordsPerPage));
            if (index == null) return;
            // A stale revision or an index outside the rows opens no form. The user must reselect
            // against the current snapshot, so an old tab cannot overwrite a changed record.
            if (revision != RecordSnapshot.Revision || index.Value < 0 || index.Value >= RecordSnapshot.Rows.Length)
            {
                RecordConflict = true;
                RecordError = "These records changed. Choose the current record below and review it again; this form cannot overwrite it.";
                return;
            }
            var row = RecordSnapshot.Rows[index.Value];
            var dateValues = new Dictionary<string, string>(StringComparer.Ordinal);
            // Stored dates are rewritten as invariant yyyy-MM-dd for the date inputs. A blank
            // DisposedDate stays blank. Any other unreadable date throws, which the catch below
            // turns into an error with no snapshot.
            foreach (string field in DataService.BusinessRecordFields(kind).Where(field => field is "Date" or "AcquiredDate" or "DisposedDate"))
                if (row.Values.TryGetValue(field, out string? stored))
                {
                    if (field == "DisposedDate" && string.IsNullOrWhiteSpace(stored))
                    {
                        dateValues[field] = "";
                        continue;
                    }
                    if (!DateTime.TryParse(stored, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var date))
                        throw new InvalidDataException("A stored date could not be read. Review the source record before editing; nothing was changed.");
                    dateValues[field] = date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                }
            SelectedBusinessRecord = row;
            // preserveEdit keeps the posted draft after a refused save. A fresh open gets a new
            // request id and only the fields listed for the kind.
            if (!preserveEdit) RecordEdit = new()
            {
                Kind = kind,
                RowIndex = index.Value,
                Revision = RecordSnapshot.Revision,
                RequestId = Guid.NewGuid().ToString("N"),
                Values = SelectedBusinessRecord.Values
                    .Where(pair => DataService.BusinessRecordFields(kind).Contains(pair.Key))
                    .ToDictionary(pair => pair.Key, pair => dateValues.GetValueOrDefault(pair.Key, pair.Value), StringComparer.Ordinal),
            };
        }
        catch (Exception ex) when (IsRecordCorrectionError(ex))
        {
            // Clearing both snapshot and selection leaves only the error, so no form is offered
            // over records that failed to load.
            RecordError = "These records could not be opened safely. " + ex.Message;
            RecordSnapshot = null;
            SelectedBusinessRecord = null;
        }
    }

    /// <summary>Shows this page while a correction is pending; otherwise follows
    /// the correction exit destination when there is one.</summary>
    private IActionResult RecoveryPageOrGate()
    {
        // Without a pending correction, an exit destination is followed; otherwise the page shows
        // the workspace error.
        if (!RecordRecoveryPending && BusinessTierGateMiddleware.CorrectionExitDestination(HttpContext) is { } exit) return Redirect(exit);
        return Page();
    }

    public IActionResult OnPostSetAsideCorrection(string confirmation, bool withoutSnapshot = false,
        string? blockedBy = null, string? blockedByKind = null)
    {
        // A tab left open after the correction was already resolved finds nothing pending and just
        // reloads the page.
        if (_data.IsRequestScopedToPartner) return RedirectToPage("/Index");
        if (!RecordRecoveryPending) return RedirectToPage(); // stale tab, nothing pending
        RecordWorkspace = true;
        ScheduleCYear = 2026; // the room's default year, for the workspace's link back to it
        // The typed phrase must match exactly after trimming, with case. Skipping the snapshot
        // needs the longer phrase. On a mismatch the earlier blocked-by details are echoed back so
        // the choice stays explained.
        string required = withoutSnapshot ? "SET ASIDE WITHOUT SNAPSHOT" : "SET ASIDE";
        if (!string.Equals(confirmation?.Trim(), required, StringComparison.Ordinal))
        {
            RecordError = "Nothing was set aside. Type " + required + " exactly to confirm.";
            if (withoutSnapshot)
            {
                SetAsideSnapshotBlockedBy = UnfinishedChangeSetAside.BlockedByForDisplay(blockedBy);
                SetAsideSnapshotBlockedByKind = UnfinishedChangeSetAside.BlockedByKindForDisplay(blockedByKind);
            }
            return RecoveryPageOrGate();
        }
        // Resolved from the request's services at call time. A snapshot that could not be
        // completed and other I/O failures each get their own message, and nothing is moved.
        var sharedSetAside = HttpContext.RequestServices.GetRequiredService<UnfinishedChangeSetAside>();
        SetAsideResult? set;
        try { set = sharedSetAside.SetAsideBusinessCorrection(withoutSnapshot); }
        catch (SetAsideSnapshotIncompleteException incomplete)
        {
            RecordError = UnfinishedChangeSetAside.SnapshotBlockedMessage(incomplete, false);
            SetAsideSnapshotBlockedBy = UnfinishedChangeSetAside.BlockedByForDisplay(incomplete.BlockingFile);
            SetAsideSnapshotBlockedByKind = UnfinishedChangeSetAside.BlockedByKindOf(incomplete);
            return RecoveryPageOrGate();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or InvalidDataException)
        {
            RecordError = UnfinishedChangeSetAside.NothingSetAsideMessage(ex);
            return RecoveryPageOrGate();
        }
        // A result with a Failure means the correction is still in place. The message says whether
        // a snapshot file was written first.
        if (set?.Failure is { } setAsideFailure)
        {
            // A failed set-aside says where any snapshot was saved and that the correction is still in place.
            RecordError = (set.SnapshotFileName != null
                    ? "BrimeMex saved a safety snapshot (" + set.SnapshotFileName + ") but"
                    : "BrimeMex")
                + " could not move the saved correction aside: " + setAsideFailure.Message
                + " It is still in place. Try again."
                + BackupService.LinksLeftOutSentence(set.SnapshotFileName, set.SnapshotLinksLeftOut);
            if (set.SnapshotFileName == null)
            {
                SetAsideSnapshotBlockedBy = UnfinishedChangeSetAside.BlockedByForDisplay(blockedBy);
                SetAsideSnapshotBlockedByKind = UnfinishedChangeSetAside.BlockedByKindForDisplay(blockedByKind);
            }
            return RecoveryPageOrGate();
        }
        // The refresh runs after the set-aside has succeeded, and any exception from it is ignored
        // so the redirect still happens.
        try { _data.ShadowBusinessSqliteAfterBusinessWrite("recovery-set-aside"); }
        catch (Exception) { /* a refresh failure never masks the set-aside just completed */ }
        return Redirect("/DataHealth#set-aside");
    }

    /// <summary>
    /// The checks run in order: partner, explore boundary, supported year. Null posted parts are
    /// then turned into empty strings so the correction never sees nulls.
    /// </summary>
    public IActionResult OnPostCorrectBusinessRecord(int? scYear, string? recordAction)
    {
        if (_data.IsRequestScopedToPartner) return RedirectToPage("/Index");
        var notHere = ExploreGuards.ExploreOwnDataBoundary(this, "correct-business-record");
        if (notHere != null) return notHere;
        ScheduleCYear = scYear ?? 2026;
        if (!TaxYearTables.IsSupportedYear(ScheduleCYear)) return BadRequest(UnsupportedTaxYearMessage(ScheduleCYear));
        RecordWorkspace = true;
        RecordEdit.Kind ??= "";
        RecordEdit.Revision ??= "";
        RecordEdit.RequestId ??= "";
        RecordEdit.Reason ??= "";
        // Null posted values are stored as empty strings.
        RecordEdit.Values = (RecordEdit.Values ?? new Dictionary<string, string>())
            .ToDictionary(pair => pair.Key, pair => pair.Value ?? "", StringComparer.Ordinal);
        bool indexLiveFromPosted = false;
        try
        {
            // The action must be save or delete, and the posted row index must match the bound one.
            int recordFormIndex;
            // The raw posted row index must parse as plain digits, with no sign or spaces, and
            // equal the bound index. The action must be save or delete. Delete comes from the
            // button, not from a posted field.
            if (recordAction is "save" or "delete" && Request.Form.ContainsKey("RecordEdit.RowIndex")
                && int.TryParse((string?)Request.Form["RecordEdit.RowIndex"], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out recordFormIndex)
                && recordFormIndex == RecordEdit.RowIndex)
            { indexLiveFromPosted = true; RecordEdit.Delete = recordAction == "delete"; }
            else throw new InvalidDataException("Open the record again before saving.");
            // Deleting also requires the confirmation box; without it nothing changes.
            if (RecordEdit.Delete && !ConfirmRecordDelete) throw new InvalidDataException("Confirm that you want to delete this record.");
            _data.CorrectBusinessRecord(RecordEdit);
            SuccessMessage = RecordEdit.Delete
                ? "Record deleted. Its previous values are saved in change history."
                : "Correction saved. Reports now use the updated record; previous values are in change history.";
            return RedirectToPage("/Business", new { records = RecordEdit.Kind, scYear = ScheduleCYear });
        }
        catch (Exception ex) when (IsRecordCorrectionError(ex))
        {
            RecordError = ex.Message;
            // Keep the edit for another try when the posted row index was valid.
            LoadRecordWorkspace(RecordEdit.Kind, indexLiveFromPosted ? RecordEdit.RowIndex : null, RecordEdit.Revision, indexLiveFromPosted && !RecordEdit.Delete);
            return Page();
        }
    }
}
