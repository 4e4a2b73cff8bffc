/*
 * Builds the reports page. OnGet pulls the data service's summaries (monthly change, cash flow,
 * accounts, cards, business, balance transfers, goals, retirement inputs) and derives current net
 * worth. It then runs the dependent calculations: waterfall, debt paydown, net-worth projection,
 * year-to-date totals and category spending. Provenance badges, the brief, the destination cards
 * and the saved-report workbench run last, because they read those results. The POST handlers save
 * or delete saved report definitions and report the outcome through a TempData toast after a
 * redirect, and two GET handlers stream the advisor PDF and business CSV exports. In partner
 * scope, POSTs are redirected away, exports go to the index page, and the business pack and tax
 * modeling are skipped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using ZenviVia.Core;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using ZenviVia.FinanceCore;
using ZenviVia.Services;

namespace ZenviVia.Pages;

/// <summary>
/// Page model whose public properties start as empty values and are filled by OnGet. Any handler
/// that redirects or returns a file leaves them at those defaults.
/// </summary>
public class ReportsModel : PageModel
{
    /// <summary>
    /// Single source for every section. It is also exposed through the Data property so the view
    /// can query it directly.
    /// </summary>
    private readonly DataService _data;
    private readonly AdvisorPacketPdfService _advisorPdf;
    private readonly BusinessReportService _businessReports;
    /// <summary>
    /// Thirty years of monthly steps. The projection loop runs from 0 through this value inclusive,
    /// so it produces 361 points.
    /// </summary>
    private const int ProjectionMonths = 360;
    public ReportsModel(DataService data, AdvisorPacketPdfService advisorPdf, BusinessReportService businessReports)
    {
        _data = data;
        _advisorPdf = advisorPdf;
        _businessReports = businessReports;
    }

    /// <summary>
    /// Bound from the posted form for OnPostSaveReport, which overrides its CategoryMatch before
    /// saving.
    /// </summary>
    [BindProperty]
    public SavedReportDraft SavedReportInput { get; set; } = new();

    /// <summary>
    /// Empty lists by default, so the view can iterate them even when BuildSavedReportWorkbench
    /// returns early in partner scope.
    /// </summary>
    public IReadOnlyList<SavedReportCard> SavedReportCards { get; private set; } = Array.Empty<SavedReportCard>();
    public IReadOnlyList<string> ReportAccounts { get; private set; } = Array.Empty<string>();
    public IReadOnlyList<string> ReportCategories { get; private set; } = Array.Empty<string>();
    public MonthlyChangeReport Change { get; private set; } = new();
    public ContinuityNote Continuity { get; private set; } = new();
    public CashFlowSummary CashFlow { get; private set; } = new();
    public CashAfterExpensesPlan CashAfterExpenses { get; private set; } = new();
    public CashFlowMoneyMap CashFlowMap { get; private set; } = new();
    public AccountsSummary Accounts { get; private set; } = new();
    public CreditCardSummary Cards { get; private set; } = new();
    public BusinessSummary Business { get; private set; } = new();
    public BusinessReportPack BusinessReports { get; private set; } = new();
    /// <summary>
    /// Placeholder until OnGet replaces it with the normalized query value.
    /// </summary>
    public int BusinessReportYear { get; private set; } = DateTime.Today.Year;
    public IReadOnlyList<int> BusinessReportYears { get; private set; } = Array.Empty<int>();
    /// <summary>
    /// Every loaded transfer row, including finished ones. ActiveBalanceTransfers below keeps only
    /// the rows that are still open.
    /// </summary>
    public List<BalanceTransfer> BalanceTransfers { get; private set; } = new();
    public List<BalanceTransfer> ActiveBalanceTransfers { get; private set; } = new();
    public List<GoalProgress> GoalProgresses { get; private set; } = new();

    /// <summary>
    /// Filled only when the Social Security assessment allows an estimate, outside partner scope.
    /// </summary>
    public IReadOnlyList<PastClaimNotice> TaxValleyPastClaimNotices { get; private set; } =
        Array.Empty<PastClaimNotice>();

    public List<WaterfallStep> WaterfallSteps { get; private set; } = new();
    public List<DebtPaydownItem> DebtPaydown { get; private set; } = new();
    public List<NetWorthProjectionPoint> NetWorthProjection { get; private set; } = new();
    /// <summary>
    /// Fixed when the model is constructed. The year-to-date and category calculations pair it with
    /// DateTime.Today as the upper bound.
    /// </summary>
    public int CurrentYear { get; private set; } = DateTime.Today.Year;
    public List<CategorySpend> SpendingByCategory { get; private set; } = new();
    public IReadOnlyList<ReportDestinationCard> PrimaryReportCards { get; private set; } = Array.Empty<ReportDestinationCard>();
    public IReadOnlyList<ReportDestinationCard> CompanionReportCards { get; private set; } = Array.Empty<ReportDestinationCard>();
    public IReadOnlyList<ReportBriefItem> ReportBriefItems { get; private set; } = Array.Empty<ReportBriefItem>();
    public DataService Data => _data;

    /// <summary>
    /// Kept in TempData so the message survives the redirect issued by the POST handlers and shows
    /// on the next GET.
    /// </summary>
    [TempData]
    public string? SavedReportToast { get; set; }

    /// <summary>
    /// Runs before every handler on this page. In partner scope, a POST gets a redirect back to
    /// this page, so the save and delete handlers never run for that request.
    /// </summary>
    public override void OnPageHandlerExecuting(Microsoft.AspNetCore.Mvc.Filters.PageHandlerExecutingContext context)
    {
        if (_data.IsRequestScopedToPartner
            && HttpMethods.IsPost(context.HttpContext.Request.Method))
        {
            // Setting a result here short-circuits the handler; GET requests are not affected.
            context.Result = RedirectToPage();
        }
        base.OnPageHandlerExecuting(context);
    }

    /// <summary>
    /// Saves the posted saved-report definition and reports the outcome as a toast on the next page
    /// load.
    /// </summary>
    public IActionResult OnPostSaveReport()
    {
        // Forces literal category matching whatever the form posted, so a saved report matches its
        // category name as written.
        SavedReportInput.CategoryMatch = "literal";
        var result = _data.SaveReport(SavedReportInput);
        // The service result supplies the message text; only the leading mark depends on Success.
        SavedReportToast = (result.Success ? "✓ " : "⚠️ ") + result.Message;
        // Post-redirect-get; the fragment returns the browser to the custom reports section.
        return Redirect("/Reports#custom-reports");
    }

    public IActionResult OnPostDeleteSavedReport(string savedReportId)
    {
        // Three outcomes, checked in order: deleted; not deleted because the saved-reports store
        // cannot be read; not deleted because no report has that id. The store check runs only
        // after the delete has failed.
        SavedReportToast = _data.DeleteSavedReport(savedReportId)
            ? "✓ Removed the saved report. The transaction rows were not changed."
            : _data.IsSavedReportsStoreUnreadable()
                ? "⚠️ Your saved reports file (saved-reports.json) couldn't be read, so nothing was saved and the file was left as it is. To start a new list, move that file out of your data folder; to get the old list back, copy the file out of a backup."
                : "⚠️ That saved report was not found. Nothing changed.";
        return Redirect("/Reports#custom-reports");
    }

    /// <summary>
    /// Set by OnGet to the single active transfer picked as the most pressing, or null when none
    /// qualifies.
    /// </summary>
    public BalanceTransfer? BalanceTransferNextRisk { get; private set; }
    /// <summary>
    /// Summed over all active transfers, not only the one picked as the next risk.
    /// </summary>
    public decimal BalanceTransferProjectedAtCliff { get; private set; }
    public decimal BalanceTransferFirstYearInterest { get; private set; }
    public ProvenanceInfo? ChangeProvenance { get; private set; }
    public ProvenanceInfo? CashFlowProvenance { get; private set; }
    public ProvenanceInfo? DebtPaydownProvenance { get; private set; }
    public ProvenanceInfo? NetWorthProjectionProvenance { get; private set; }
    public ProvenanceInfo? AnnualSummaryProvenance { get; private set; }
    public ProvenanceInfo? BusinessProvenance { get; private set; }
    public ProvenanceInfo? SpendingByCategoryProvenance { get; private set; }
    public ProvenanceInfo? BalanceTransferProvenance { get; private set; }
    public ProvenanceInfo? GoalsProvenance { get; private set; }
    public ProvenanceInfo? TaxValleyProvenance { get; private set; }
    /// <summary>
    /// Streams the advisor packet PDF built from the current data folder.
    /// </summary>
    public IActionResult OnGetAdvisorPacket()
    {
        // Partner-scoped requests are sent to the index page and get no export.
        if (_data.IsRequestScopedToPartner) return RedirectToPage("/Index");
        byte[] pdf;
        try
        {
            // If the render throws DataFolderChangedDuringBuildException, the response is a 409
            // Conflict carrying the exception message; any other exception propagates.
            pdf = _advisorPdf.Render();
        }
        catch (DataFolderChangedDuringBuildException ex)
        {
            return new ConflictObjectResult(ex.Message);
        }
        // The download name carries today's date in yyyy-MM-dd form.
        return File(pdf, "application/pdf", $"BrimeMex-AdvisorPacket-{DateTime.Today:yyyy-MM-dd}.pdf");
    }

    /// <summary>
    /// Returns one named business report for a year as a CSV download.
    /// </summary>
    public IActionResult OnGetBusinessReportCsv(string report, int? businessYear = null)
    {
        if (_data.IsRequestScopedToPartner) return RedirectToPage("/Index");
        // Out-of-range or missing years fall back to the current year, so 1999 produces a
        // current-year report.
        var year = NormalizeBusinessReportYear(businessYear);
        var csv = _businessReports.BuildCsv(report, BusinessReportPeriod.ForYear(year));
        // A null result from BuildCsv becomes a 404.
        if (csv is null) return NotFound();
        // Encoding.UTF8.GetBytes writes no byte-order mark; the charset travels in the content
        // type instead.
        return File(Encoding.UTF8.GetBytes(csv.Content), "text/csv; charset=utf-8", csv.FileName);
    }

    /// <summary>
    /// Separates "the pre-RMD window has already passed" from "not set up". It is true only outside
    /// partner scope, with configured inputs, no unavailability reason, zero modeled years, and the
    /// analysis flagging the window as passed.
    /// </summary>
    public bool TaxValleyWindowPassed => !_data.IsRequestScopedToPartner && RetirementInputsConfigured && TaxValleyUnavailableReason is null &&
        TaxValley.Years.Count == 0 && TaxValley.PreRmdWindowPassed;
    /// <summary>
    /// Positive annual spending is the signal that retirement inputs were entered; zero or a
    /// negative value counts as not configured.
    /// </summary>
    public bool RetirementInputsConfigured => RetirementInputs.AnnualSpendingToday > 0m;
    public string? TaxValleyUnavailableReason { get; private set; }
    public int LongestPaydownMonths { get; private set; }
    public decimal NetWorthProjectionMonthlySavings { get; private set; }
    /// <summary>
    /// Display value for the return used by ComputeNetWorthProjection. It must stay equal to
    /// AnnualReturnRate times 100, or the label and the math disagree.
    /// </summary>
    public decimal NetWorthProjectionAnnualRatePercent => 6m;
    public decimal CurrentNetWorth { get; private set; }
    public DateTime? MillionDollarMonth { get; private set; }
    public DateTime? TwoMillionDollarMonth { get; private set; }
    public TaxValleyAnalysis TaxValley { get; private set; } = new();
    public RetirementInputs RetirementInputs { get; private set; } = new();
    public decimal YtdIncome { get; private set; }
    public decimal YtdExpenses { get; private set; }
    public decimal YtdUncategorizedIn { get; private set; }
    public decimal YtdNet { get; private set; }
    public decimal SavingsRatePct { get; private set; }
    /// <summary>
    /// Guards the savings rate, which divides by YtdIncome.
    /// </summary>
    public bool HasSavingsRate => YtdIncome > 0m;
    public decimal TotalCategorizedSpending { get; private set; }

    /// <summary>
    /// True when at least one report section has data to show; each flag below reads values that
    /// OnGet sets.
    /// </summary>
    public bool HasReportActivity =>
        HasMonthlyChangeActivity ||
        HasCashFlowActivity ||
        HasDebtPaydownActivity ||
        HasNetWorthProjectionContext ||
        HasAnnualSummaryActivity ||
        HasBusinessReportActivity ||
        HasSpendingCategoryActivity ||
        HasBalanceTransferActivity ||
        HasGoalReportActivity ||
        HasTaxValleyActivity;
    public bool HasMonthlyChangeActivity => Change.HasFlowHistory || Change.HasBalanceHistory;
    /// <summary>
    /// Counts the income and net steps too, so a plan with income but no expenses still counts as
    /// activity.
    /// </summary>
    public bool HasCashFlowActivity => WaterfallSteps.Any(s => s.Amount != 0m);
    public bool HasDebtPaydownActivity => DebtPaydown.Count > 0;
    /// <summary>
    /// False only when both net worth and monthly net are exactly zero.
    /// </summary>
    public bool HasNetWorthProjectionContext => CurrentNetWorth != 0m || CashFlow.MonthlyNet != 0m;
    public bool HasAnnualSummaryActivity => YtdIncome != 0m || YtdExpenses != 0m || YtdNet != 0m || YtdUncategorizedIn != 0m;
    /// <summary>
    /// Uses three signals, so recurring revenue alone is enough even when the annual pack is empty
    /// (as it always is in partner scope).
    /// </summary>
    public bool HasBusinessReportActivity => BusinessReports.HasAnyActivity || Business.YtdMonths > 0 || Business.RecurringRevenue > 0m;
    public bool HasSpendingCategoryActivity => SpendingByCategory.Count > 0;
    public bool HasBalanceTransferActivity => ActiveBalanceTransfers.Count > 0;
    public bool HasGoalReportActivity => GoalProgresses.Count > 0;
    /// <summary>
    /// Stricter than TaxValleyWindowPassed: it also needs retirement data and at least one modeled
    /// year.
    /// </summary>
    public bool HasTaxValleyActivity => !_data.IsRequestScopedToPartner && RetirementInputsConfigured && TaxValleyUnavailableReason is null &&
        RetirementInputs.HasRetirementData && TaxValley.Years.Count > 0;

    /// <summary>
    /// Assembles every section. Later steps read earlier results, so the order of these calls
    /// matters.
    /// </summary>
    public void OnGet(int? businessYear = null)
    {
        // Normalizing first keeps the year picker and the business pack on the same valid year.
        BusinessReportYear = NormalizeBusinessReportYear(businessYear);
        BusinessReportYears = BuildBusinessReportYears(BusinessReportYear);

        Change = _data.GetMonthlyChangeReport();
        CashFlow = _data.GetCashFlowSummary();
        CashAfterExpenses = _data.GetCashAfterExpensesPlan();
        CashFlowMap = CashFlowModel.BuildMoneyMap(CashFlow, CashAfterExpenses);
        Accounts = _data.GetAccountsSummary();
        Cards = _data.GetCreditCardSummary();
        Business = _data.GetBusinessSummary();
        // The annual business pack is built only outside partner scope; otherwise it stays at its
        // empty default.
        if (!_data.IsRequestScopedToPartner)
        {
            BusinessReports = _businessReports.BuildAnnual(BusinessReportYear);
        }
        // Loaded by file name. The active filter below drops finished rows and rows with nothing
        // left to pay.
        BalanceTransfers = _data.LoadBalanceTransfers("balance-transfers.csv");
        ActiveBalanceTransfers = BalanceTransfers.Where(b => !b.IsDone && b.CurrentBalance > 0m).ToList();
        // Candidates have a balance projected at promo end, a pace gap over one dollar a month, or
        // fewer than 60 days left. They are ranked by the cliff's twelve-month interest (counted
        // only when a balance is projected to remain), then by pace gap, then by earliest promo
        // end. A card projected to carry 300 with 40 of interest outranks one projected to clear
        // but 50 a month behind pace.
        BalanceTransferNextRisk = ActiveBalanceTransfers
            .Where(b => b.ProjectedBalanceAtPromoEnd > 0m || b.PaceGapMonthly > 1m || b.DaysRemaining < 60)
            .OrderByDescending(b => b.ProjectedBalanceAtPromoEnd > 0m ? b.CliffTwelveMonthInterest : 0m)
            .ThenByDescending(b => b.PaceGapMonthly)
            .ThenBy(b => b.PromoEndDate)
            .FirstOrDefault();
        // These totals feed the page's aggregate figures and cover every active transfer.
        BalanceTransferProjectedAtCliff = ActiveBalanceTransfers.Sum(b => b.ProjectedBalanceAtPromoEnd);
        BalanceTransferFirstYearInterest = ActiveBalanceTransfers.Sum(b => b.CliffTwelveMonthInterest);
        // Archived goals are included. The current partner short name is passed through so goal
        // progress can reflect the scoped view.
        GoalProgresses = _data.ComputeGoalProgresses(includeArchived: true, partnerShortName: _data.CurrentPartnerShortName);
        RetirementInputs = _data.LoadRetirementInputs();

        // Partner scope carries no tax context (the page itself never shows it).
        if (!_data.IsRequestScopedToPartner)
        {
            // The Social Security assessment decides whether the Tax Valley model runs at all.
            var ssAssessment = SocialSecurityInputValidation.Assess(RetirementInputs);
            if (ssAssessment.CanEstimate)
            {
                TaxValley = _data.ComputeTaxValley(RetirementInputs);
                TaxValleyPastClaimNotices = SocialSecurityInputValidation.PastClaimNotices(RetirementInputs);
            }
            else if (RetirementInputsConfigured)
            {
                // A reason is recorded only when inputs exist. Unconfigured inputs leave it null,
                // so the Tax Valley card shows the set-up prompt instead of "Unavailable".
                TaxValleyUnavailableReason = ssAssessment.Summary;
            }
        }

        // Example: 10,000 liquid + 50,000 retirement + 200,000 real estate − 150,000 loans − 5,000
        // cards = 105,000. The projection's first point uses the same formula, so the two agree.
        CurrentNetWorth = Accounts.LiquidTotal + Accounts.RetirementTotal + Accounts.RealEstateTotal
                          - Accounts.LoanTotal - Cards.TotalBalance;
        // Must follow the net-worth calculation, because the continuity note takes CurrentNetWorth
        // as an input.
        Continuity = DataService.BuildContinuityNote(Change, _data.IsDemoData(), CurrentNetWorth);

        // Dependent sections.
        ComputeWaterfall();
        // Reads the card tracker rows and the latest loan balances, and also sets
        // LongestPaydownMonths.
        ComputeDebtPaydown();
        // Reads the Accounts, Cards and CashFlow values loaded above.
        ComputeNetWorthProjection();
        ComputeAnnualSummary();
        ComputeSpendingByCategory();
        // The provenance, brief and destination steps read the computed sections and the Has flags
        // built from them, so they must run after every Compute call.
        BuildReportProvenance();
        BuildReportBrief();
        BuildReportDestination();
        // Independent of the other sections; it loads its own transactions and does nothing in
        // partner scope.
        BuildSavedReportWorkbench();
    }

    public string ThisMonthMoneyInHref
    {
        get
        {
            // Covers the first of the as-of month through the as-of date itself, not the end of
            // the calendar month.
            var monthStart = new DateTime(Change.AsOf.Year, Change.AsOf.Month, 1);
            return SavedReportLinks.Transactions(since: monthStart, until: Change.AsOf, flow: "money-in");
        }
    }

    public string ThisMonthMoneyOutHref
    {
        get
        {
            var monthStart = new DateTime(Change.AsOf.Year, Change.AsOf.Month, 1);
            return SavedReportLinks.Transactions(since: monthStart, until: Change.AsOf, flow: "money-out");
        }
    }

    /// <summary>
    /// Year to date through today. Excluded rows are included so the evidence matches what the
    /// totals filtered out, while transfers stay out.
    /// </summary>
    public string YearToDateEvidenceHref =>
        SavedReportLinks.Transactions(since: new DateTime(CurrentYear, 1, 1), until: DateTime.Today,
            includeExcluded: true, excludeTransfers: true);

    /// <summary>
    /// Builds a register link for one category's spending in the current month's stretch, or the
    /// matching stretch of the prior month. Uncategorized rows are limited to money out; named
    /// categories use every flow, matched literally.
    /// </summary>
    public string MonthlySpendingEvidenceHref(string category, bool prior = false)
    {
        var current = Change.AsOf.Date;
        var from = new DateTime(current.Year, current.Month, 1);
        var until = current;
        if (prior)
        {
            from = from.AddMonths(-1);
            // Clamps the day to the prior month's length. An as-of on day 31 gives day 30 when the
            // prior month has 30 days, and the DateTime constructor never gets an invalid day.
            until = new DateTime(from.Year, from.Month, Math.Min(current.Day, DateTime.DaysInMonth(from.Year, from.Month)));
        }
        var uncategorized = CategoryNameIdentity.IsUncategorized(category);
        return SavedReportLinks.Transactions(category: category, since: from, until: until,
            flow: uncategorized ? "money-out" : "all", excludeTransfers: true, categoryMatch: "literal");
    }

    /// <summary>
    /// "Everything else" is the rollup label from ComputeSpendingByCategory. It drops the category
    /// filter and match mode, showing all year-to-date money out; a real category uses exact
    /// matching. The label comparison ignores case.
    /// </summary>
    public string CategoryEvidenceHref(string category) =>
        SavedReportLinks.Transactions(
            category: string.Equals(category, "Everything else", StringComparison.OrdinalIgnoreCase) ? null : category,
            since: new DateTime(CurrentYear, 1, 1),
            until: DateTime.Today,
            flow: "money-out",
            excludeTransfers: true,
            categoryMatch: string.Equals(category, "Everything else", StringComparison.OrdinalIgnoreCase) ? null : "exact");

    /// <summary>
    /// Fills the account and category pickers and counts live matches for each saved report.
    /// </summary>
    private void BuildSavedReportWorkbench()
    {
        // Partner scope leaves the pickers and cards empty.
        if (_data.IsRequestScopedToPartner) return;
        var transactions = _data.LoadTransactions();
        // Ledger rows keyed by transaction id. Grouping first tolerates duplicate ids, keeping the
        // last row loaded for each id.
        var ledgerRows = _data.LoadLedgerTransactions()
            .GroupBy(t => t.TransactionId)
            .ToDictionary(g => g.Key, g => g.Last());
        // Blank names are dropped and case variants collapse to the first spelling seen, sorted
        // case-insensitively.
        ReportAccounts = transactions.Select(t => t.Account)
            .Where(a => !string.IsNullOrWhiteSpace(a))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(a => a, StringComparer.OrdinalIgnoreCase)
            .ToList();
        ReportCategories = transactions.Select(t => t.Category)
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(c => c, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Each saved report resolves its relative date window against today and is counted with
        // the same filter the transactions register uses, so the count matches the page its link
        // opens. The transactions are loaded once and reused for every report.
        SavedReportCards = _data.LoadSavedReports().Select(report =>
        {
            var window = report.ResolveWindow(DateTime.Today);
            var matchCount = TransactionRegisterFilter.Apply(
                transactions, ledgerRows,
                q: report.Q, category: report.Category, account: report.Account, minAbs: report.MinAbs,
                since: window.From, until: window.Until, flow: report.Flow,
                includeExcluded: report.IncludeExcluded, excludeTransfers: report.ExcludeTransfers,
                categoryMatch: report.CategoryMatch).Count();
            return new SavedReportCard(report, report.BuildTransactionsHref(DateTime.Today), matchCount);
        }).ToList();
    }

    /// <summary>
    /// Builds the provenance badge shown beside each section. Each badge carries the basis, the
    /// freshness date and the caveats of that section's math.
    /// </summary>
    private void BuildReportProvenance()
    {
        var today = DateTime.Today;
        var isDemo = _data.IsDemoData();
        // The newest dated transaction in visible accounts is the as-of date for every
        // transaction-derived badge.
        var latestTransactionDate = LatestVisibleTransactionDate();

        ChangeProvenance = ProvenanceBadge.ForDerived(
            "Month-over-month from your records: income and spending compare this month's stretch against the same number of days last month (never a half month vs a full one); the net-worth movement compares your latest balances to the prior recorded balance.",
            asOf: latestTransactionDate,
            caveats: new[] { "spending movers under $25 are treated as noise and left out" },
            today: today, isDemo: isDemo);

        CashFlowProvenance = ProvenanceBadge.ForEstimated(
            "Recurring totals come from active recurring.csv rows. Room to direct also subtracts tracked debt minimums not covered by recognized plan entries and money kept ready: the higher of dated obligations or the saved reserve (or local default). Paused, cancelled, and excluded rows do not count.",
            caveats: new[] { "variable spending is a planning estimate, not a bank-sync feed", "A plan item's name must match a recognized payment label for exactly one tracked debt, such as the full debt name followed by 'payment'. Shortened or ambiguous names may not link, leaving the payment in both recurring expenses and the additional minimums. Review existing entries before adding another payment; linked payments count once." },
            today: today, isDemo: isDemo);

        // Freshness is the oldest input: the earliest card statement date or latest loan balance
        // date. The 2% caveat refers to the card fallback in ComputeDebtPaydown, which also has a
        // 25 floor.
        DebtPaydownProvenance = ProvenanceBadge.ForEstimated(
            "Cards come from the card tracker; loans pair loan metadata with the latest loan account balance.",
            oldestPrimaryInputAsOf: OldestDebtAsOf(),
            caveats: new[]
            {
                "credit-card timelines use the minimum payment, or a 2% fallback when blank",
                "card estimates are principal-only, so interest-bearing cards can run longer",
                "loan timelines follow the payment schedule on the Loans page, from the latest saved balance"
            },
            today: today, isDemo: isDemo);

        // The assumption text mirrors ComputeNetWorthProjection: 6% growth on retirement only,
        // straight-line runoff for loans and cards, and real estate held flat. Changing that
        // method means changing these strings.
        NetWorthProjectionProvenance = ProvenanceBadge.ForModeled(
            "Starts from current net worth and carries forward the current monthly cash-flow pace.",
            depthNote: "The panel's explainer lists the fixed-return and debt-paydown assumptions.",
            taxYear: null, lawVersion: null,
            assumptions: new[]
            {
                "6% nominal annual return on retirement assets",
                "current savings pace continues",
                "real estate stays flat and debts amortize linearly"
            },
            isDemo: isDemo);

        AnnualSummaryProvenance = ProvenanceBadge.ForDerived(
            "Current-year transactions, filtered to your visible accounts. Transfers are left out, and so are rows you excluded from budgets and reports; an older imported exclusion flag hides spending only, so income carrying one still counts.",
            latestTransactionDate, today, isDemo,
            caveats: new[] { "income uses the category income flag, not just positive amounts" });

        // Prefers the business pack's latest activity date and falls back to the latest visible
        // transaction when the pack has none.
        BusinessProvenance = ProvenanceBadge.ForDerived(
            "Cash-basis business reports use canonical business-account ledger rows by transaction date, and invoice report rows by payment received date.",
            BusinessReports.LatestActivityDate ?? latestTransactionDate, today, isDemo,
            caveats: new[] { "official records stay unchanged", "sales tax is collected-on-paid-invoices only; tax paid on expenses is not tracked", "client rollups are name-keyed in v1" });

        SpendingByCategoryProvenance = ProvenanceBadge.ForDerived(
            "Current-year gross purchases before refunds, grouped by category from transactions in your visible accounts. Income corrections are excluded.",
            latestTransactionDate, today, isDemo,
            caveats: new[] { "transfers and budget-excluded rows are left out", "smaller categories roll into Everything else" });

        // Freshness comes from the earliest statement date among tracker cards matched to active
        // transfers.
        BalanceTransferProvenance = ProvenanceBadge.ForEstimated(
            "Computed from active balance-transfer rows and derived card-tracker promos, using the same cliff math as Balance Transfers.",
            oldestPrimaryInputAsOf: OldestBalanceTransferAnchor(),
            caveats: new[] { "observed paydown pace continues", "post-promo interest assumes the card's recorded APR" },
            today: today, isDemo: isDemo);

        // Freshness is the oldest progress date across the listed goals.
        GoalsProvenance = ProvenanceBadge.ForDerived(
            "Goal progress comes from linked-account balances. Savings pace reads the trailing three months of deposits minus withdrawals (or, for an account with no transactions in those months, how its recorded balance moved, from balances at least a month apart with the later one inside those months); payoff pace reads how fast the balance itself has fallen, which counts principal and not the interest portion of a payment.",
            asOf: OldestGoalProgressAsOf(),
            today: today, isDemo: isDemo,
            caveats: new[] { "goals that span hidden partner accounts are left out of a scoped view" });

        // The tax badge is left null in partner scope, matching the skipped Tax Valley model.
        if (!_data.IsRequestScopedToPartner)
        {
            // The tax-rules year is written with invariant culture so the badge text does not vary
            // with locale.
            var taxRules = _data.LoadTaxRulesVersion();
            TaxValleyProvenance = ProvenanceBadge.ForModeled(
            "Computed from your Retirement inputs and the shipped tax-table constants.",
            taxRules.Year.ToString(CultureInfo.InvariantCulture),
            taxRules.Notes,
            isDemo,
            "Open Retirement for the full Tax Valley table, confidence read, and limitations.",
            new[]
            {
                "uses the retirement plan inputs currently saved",
                "IRMAA can cap the practical 22% headroom in Medicare-adjacent years",
                "this is planning context to review, not a conversion instruction"
            });
        }
    }

    /// <summary>
    /// Builds up to four attention items from ordered checks: plan versus tracker debt, promo risk,
    /// lagging goals, then the tax window. The mover item and the "Start here" item are fallbacks,
    /// so the list is never empty.
    /// </summary>
    private void BuildReportBrief()
    {
        var items = new List<ReportBriefItem>();

        // Flags a plan whose recurring debt rows budget less than the tracked minimums; the detail
        // shows both monthly amounts.
        if (CashAfterExpenses.PlanUnderbudgetsDebt)
        {
            // C0 formats currency with no decimals in the current culture.
            items.Add(Brief(
                "Source mismatch",
                "Debt service is lighter in the plan than in the tracker",
                $"Recurring rows budget {CashAfterExpenses.PlannedDebtMinimums:C0}/mo, while tracked minimums total {CashAfterExpenses.TrackedDebtMinimums:C0}/mo.",
                "#report-cash-flow",
                "watch"));
        }

        if (BalanceTransferNextRisk is { } btRisk)
        {
            // The detail states the leftover balance when one is projected, otherwise the monthly
            // pace gap. The tone is "watch" under 60 days or with a projected leftover, otherwise
            // "review".
            items.Add(Brief(
                "Promo cliff",
                $"{btRisk.ToCardName} is the BT row most worth opening",
                btRisk.ProjectedBalanceAtPromoEnd > 0m
                    ? $"At the observed pace, about {btRisk.ProjectedBalanceAtPromoEnd:C0} may still sit on the card when the 0% window ends on {btRisk.PromoEndDate:MMM d}."
                    : $"{btRisk.PaceGapMonthly:C0}/mo separates the observed pace from the clear-in-time pace.",
                "#report-bt-risk",
                btRisk.DaysRemaining < 60 || btRisk.ProjectedBalanceAtPromoEnd > 0m ? "watch" : "review"));
        }

        // Goals that can be paced but are behind, largest shortfall first. A 500 requirement
        // against a 200 pace (gap 300) ranks ahead of 400 against 300 (gap 100).
        var strugglingGoals = GoalProgresses
            .Where(g => g.CanBePaced && !g.IsOnTrack)
            .OrderByDescending(g => g.MonthlyRequired - g.MonthlyPace)
            .ToList();
        if (strugglingGoals.Count > 0)
        {
            var goal = strugglingGoals[0];
            // The title counts every lagging goal and the detail names the worst one. The ! on
            // TargetDate relies on a past-due goal having a target date.
            items.Add(Brief(
                "Goal pace",
                $"{strugglingGoals.Count} goal{(strugglingGoals.Count == 1 ? "" : "s")} read behind pace",
                goal.IsPastDue
                    ? $"{goal.Goal.Name} is the largest gap: the {goal.Goal.TargetDate!.Value:MMM yyyy} target date has passed with {goal.Remaining:C0} still to go."
                    : $"{goal.Goal.Name} is the largest gap: {goal.MonthlyPace:C0}/mo observed against {goal.MonthlyRequired:C0}/mo for the target date.",
                "#report-goals",
                "review"));
        }

        // Needs at least three modeled low-bracket years; HasTaxValleyActivity already rules out
        // partner scope and missing inputs.
        if (HasTaxValleyActivity && TaxValley.Years.Count >= 3)
        {
            items.Add(Brief(
                "Tax window",
                "A Tax Valley window appears in the retirement model",
                $"{TaxValley.Years.Count} modeled low-bracket years before RMD age {TaxValley.RmdAge}, with {TaxValley.CumulativeHeadroom22:C0} of 22% bracket room before disclosed cliffs." +
                string.Concat(SocialSecurityInputValidation.PastClaimCaptions(RetirementInputs).Select(c => $" {c}")),
                "#report-tax-valley",
                "model"));
        }
        // Used only when no earlier item fired. Picks the mover with the largest absolute change,
        // so a −400 drop beats a +250 rise; ties keep the first in source order.
        if (items.Count == 0 && Change.Movers.Count > 0)
        {
            var mover = Change.Movers
                .OrderByDescending(m => Math.Abs(m.Delta))
                .First();
            items.Add(Brief(
                "Monthly movement",
                $"{mover.Category} changed the most this month",
                $"{mover.This:C0} this stretch vs {mover.Prior:C0} in the comparable stretch last month.",
                "#report-monthly-change",
                "review"));
        }
        // Guarantees at least one brief item.
        if (items.Count == 0)
        {
            items.Add(Brief(
                "Start here",
                "Nothing is reading urgent in the report stack",
                "Open What changed this month first, then use the report cards to move into the workspace with the right source data.",
                "#report-monthly-change",
                "good"));
        }
        ReportBriefItems = items.Take(4).ToList();
    }
    /// <summary>
    /// Builds the report cards and the companion links. Each report card points to its in-page
    /// section when that section has data, otherwise to the page where the data is set up.
    /// </summary>
    private void BuildReportDestination()
    {
        var scoped = _data.IsRequestScopedToPartner;
        // In partner scope, cards without data point to the in-page empty state rather than the
        // import page.
        var noData = scoped ? "#reports-empty" : "/Import";
        // The Has flags decide each card's link, button label and ready state together. Three
        // cards use a partner-scoped empty-state anchor and a "Waiting" label instead of a set-up
        // page.
        var primary = new List<ReportDestinationCard>
        {
            Card("Monthly close", "What changed this month", "Income, spending, balance movement, and the categories that moved most since the prior comparable stretch.", "Transactions plus your latest recorded balances", HasMonthlyChangeActivity ? "#report-monthly-change" : scoped ? "#reports-empty" : "/MonthlyClose", HasMonthlyChangeActivity ? "Open report" : scoped ? "Waiting for activity" : "Verify a month", HasMonthlyChangeActivity),
            Card("Cash flow", "Where every dollar goes", "A monthly waterfall from income through bills, subscriptions, debt service, and what is left over.", "Recurring plan rows and cash-flow settings", HasCashFlowActivity ? "#report-cash-flow" : "/CashFlow", HasCashFlowActivity ? "Open waterfall" : "Review cash flow", HasCashFlowActivity),
            Card("Debt", "Debt paydown timeline", "How long tracked cards and loans take to clear at today's payment pace, with the assumptions visible.", "Cards, loans, balances, minimum payments", HasDebtPaydownActivity ? "#report-debt-paydown" : "/Cards", HasDebtPaydownActivity ? "Open timeline" : "Add tracked debt", HasDebtPaydownActivity),
            Card("Balance transfers", "0% promo cliff risk", "Which active promo has the biggest balance-at-the-cliff risk and what the current pace implies.", "Balance-transfer tracker and derived card promos", HasBalanceTransferActivity ? "#report-bt-risk" : "/BalanceTransfers", HasBalanceTransferActivity ? "Open cliff report" : "Track a promo", HasBalanceTransferActivity),
            Card("Goals", "Goal progress and pace", "Savings and debt-payoff goals, how fresh the linked balances are, and which targets are drifting.", "Goals plus linked account balances", HasGoalReportActivity ? "#report-goals" : "/Goals", HasGoalReportActivity ? "Open goal report" : "Add a goal", HasGoalReportActivity),
            Card("Trajectory", "Net worth projection", "A simple continuation view of current net worth, savings pace, and debt runoff. Illustrative, not a prediction.", "Accounts, card balances, and cash-flow pace", HasNetWorthProjectionContext ? "#report-net-worth-projection" : scoped ? "#reports-empty" : "/Accounts", HasNetWorthProjectionContext ? "Open projection" : scoped ? "Waiting for balances" : "Add balances", HasNetWorthProjectionContext),
            Card("Year to date", $"{CurrentYear} income and expenses", "What came in, what went out, what stayed, and the implied savings rate for the current year.", "Current-year transactions, excluding transfers and excluded rows", HasAnnualSummaryActivity ? "#report-ytd" : noData, HasAnnualSummaryActivity ? "Open summary" : scoped ? "Waiting for activity" : "Import transactions", HasAnnualSummaryActivity),
            Card("Spending", "Spending by category", "The categories carrying this year's outflows, with the smaller buckets rolled up so the shape stays readable.", "Current-year categorized spending", HasSpendingCategoryActivity ? "#report-spending-category" : "/Spending", HasSpendingCategoryActivity ? "Open category view" : "Review spending", HasSpendingCategoryActivity),
        };

        // The business and Tax Valley cards appear only outside partner scope.
        if (!scoped)
        {
            primary.Add(Card("Business", "Business reports pack", "Cash-basis P&L, sales tax, revenue by client, expenses, and payments collected for the selected year.", "Business accounts, Schedule C mapping, and invoice payments", HasBusinessReportActivity ? "#report-business" : "/Business", HasBusinessReportActivity ? "Open business reports" : "Set up business view", HasBusinessReportActivity));
            var taxValleyCard = Card("Tax Valley", "Roth-conversion headroom context", "Modeled low-bracket years before RMDs, with the tax-table year and limitations attached.", "Retirement inputs and tax-table constants", HasTaxValleyActivity ? "#report-tax-valley" : "/Retirement#tax-valley", HasTaxValleyActivity ? "Open Tax Valley" : TaxValleyWindowPassed ? "See why on Retirement" : "Set retirement inputs", HasTaxValleyActivity);
            // An unavailability reason takes precedence over "window passed". It replaces the
            // purpose text and sends the user to the inputs. Ready stays false, since
            // HasTaxValleyActivity requires no reason.
            if (TaxValleyUnavailableReason is { } reason)
            {
                taxValleyCard.Status = "Unavailable";
                taxValleyCard.Purpose = reason;
                taxValleyCard.Href = "/Retirement#inputs";
                taxValleyCard.CtaLabel = "Review retirement inputs";
            }
            else if (TaxValleyWindowPassed)
            {
                // Keeps the /Retirement#tax-valley link and "See why on Retirement" label chosen
                // above; only the status and purpose change.
                taxValleyCard.Status = "Window passed";
                taxValleyCard.Purpose = $"The first required minimum distribution (RMD) year is {TaxValley.FirstRmdYear}, so no pre-RMD low-bracket years are left to model.";
            }
            primary.Add(taxValleyCard);
        }

        PrimaryReportCards = primary;
        // Companion links go to deeper pages and are always marked ready with the "Deeper view"
        // status.
        var companion = new List<ReportDestinationCard>
        {
            Link("Clean up the inputs", "Transaction Health", "Categories, transfer noise, recurring money, imported labels, and provenance mix.", "/TransactionReview"),
            Link("See the arc", "Trends", "Net worth, income streams, spending drift, and long-window movement.", "/Trends"),
            Link("Dig into spending", "Spending", "Category, merchant, anomaly, and export views.", "/Spending"),
            Link("Read the balance story", "Net Worth", "Current net worth, movers, benchmark, and provenance.", "/NetWorth"),
            Link("Map the month", "Cash Flow", "Money map, plan, actual history, and gap audit in one place.", "/CashFlow?view=plan#money-map"),
            Link("Watch promo cliffs", "Balance Transfers", "0% APR payoff pace, cliff dates, and projected post-promo exposure.", "/BalanceTransfers"),
            Link("Check goal pace", "Goals", "Savings and payoff targets tied to the balances that move them.", "/Goals"),
            Link("Track recurring surprises", "Subscriptions", "Subscriptions, renewals, and repeating charges before they drift.", "/Subscriptions"),
            Link("Check report confidence", "Data Health", "Where your data lives, what is protected, and what is available to the app.", "/DataHealth")
        };
        if (!scoped)
        {
            // Index 1 puts Monthly Close second, right after Transaction Health; the Business link
            // goes last.
            companion.Insert(1, Link("Verify the month", "Monthly Close", "Save the balance snapshots that make history and comparisons trustworthy.", "/MonthlyClose"));
            companion.Add(Link("Prepare for tax time", "Business", "Schedule C preview, quarterly estimate context, mileage, and accountant pack.", "/Business"));
        }
        CompanionReportCards = companion;
    }
    /// <summary>
    /// Status follows the ready flag: "Ready" or "Needs history". Callers may overwrite it, as the
    /// Tax Valley card does.
    /// </summary>
    private static ReportDestinationCard Card(string kicker, string title, string purpose, string source, string href, string cta, bool ready) =>
        new()
        {
            Kicker = kicker,
            Title = title,
            Purpose = purpose,
            Source = source,
            Href = href,
            CtaLabel = cta,
            Status = ready ? "Ready" : "Needs history",
            Ready = ready
        };

    private static ReportBriefItem Brief(string label, string title, string detail, string href, string tone) =>
        new()
        {
            Label = label,
            Title = title,
            Detail = detail,
            Href = href,
            Tone = tone
        };
    /// <summary>
    /// Navigation-only card with no source line and a fixed "Open" call to action.
    /// </summary>
    private static ReportDestinationCard Link(string kicker, string title, string purpose, string href) =>
        new()
        {
            Kicker = kicker,
            Title = title,
            Purpose = purpose,
            Href = href,
            CtaLabel = "Open",
            Status = "Deeper view",
            Ready = true
        };
    /// <summary>
    /// Accepts 2000 through next year. Null or anything outside that range falls back to the
    /// current year, so the year after next becomes this year.
    /// </summary>
    private static int NormalizeBusinessReportYear(int? year)
    {
        var selected = year ?? DateTime.Today.Year;
        return selected >= 2000 && selected <= DateTime.Today.Year + 1 ? selected : DateTime.Today.Year;
    }

    /// <summary>
    /// The range yields the current year minus five through next year (seven years). The selected
    /// year is appended, so a normalized older year such as 2010 adds an eighth entry. Duplicates
    /// are removed and the list runs newest first.
    /// </summary>
    private static IReadOnlyList<int> BuildBusinessReportYears(int selectedYear)
    {
        var current = DateTime.Today.Year;
        return Enumerable.Range(Math.Max(2000, current - 5), 7)
            .Append(selectedYear)
            .Where(y => y >= 2000 && y <= current + 1)
            .Distinct()
            .OrderByDescending(y => y)
            .ToList();
    }

    /// <summary>
    /// Returns the newest transaction date in visible accounts, or null when there are none. A null
    /// visibility set means every account is visible, and DateTime.MinValue dates are ignored.
    /// </summary>
    private DateTime? LatestVisibleTransactionDate()
    {
        var visible = _data.CurrentVisibleAccountIds();
        var dates = _data.LoadTransactions()
            .Where(t => t.Date > DateTime.MinValue && (visible is null || visible.Contains(t.AccountId)))
            .Select(t => t.Date.Date)
            .ToList();
        return dates.Count == 0 ? null : dates.Max();
    }

    /// <summary>
    /// Returns the earliest freshness date among debts: parseable card statement dates and each
    /// open, visible loan's latest balance date. Unparseable statement dates are skipped; null when
    /// nothing qualifies.
    /// </summary>
    private DateTime? OldestDebtAsOf()
    {
        var dates = new List<DateTime>();
        foreach (var card in Cards.Cards)
        {
            // Statement dates are parsed with invariant culture; a missing value becomes an empty
            // string and fails the parse.
            if (DateTime.TryParse(card.GetValueOrDefault("Statement Date", ""), CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
                dates.Add(d.Date);
        }
        var visible = _data.CurrentVisibleAccountIds();
        var loanIds = _data.LoadAccounts()
            .Where(a => a.AccountType.Equals("Loan", StringComparison.OrdinalIgnoreCase) && !a.Closed && (visible is null || visible.Contains(a.AccountId)))
            .Select(a => a.AccountId)
            .ToHashSet();
        // All balances are loaded, then narrowed to the qualifying loans. Each loan contributes
        // only its latest record, as ordered by the data service.
        var loanDates = _data.LoadAccountBalances()
            .Where(b => loanIds.Contains(b.AccountId))
            .GroupBy(b => b.AccountId)
            .Select(g => DataService.OrderAccountBalancesLatestFirst(g).First().AsOfDate.Date);
        dates.AddRange(loanDates);
        return dates.Count == 0 ? null : dates.Min();
    }
    /// <summary>
    /// Returns the earliest statement date among tracker cards tied to active transfers. Cards
    /// match by name and last four, plus a card identified by a unique last-four match.
    /// </summary>
    private DateTime? OldestBalanceTransferAnchor()
    {
        var dates = new List<DateTime>();
        foreach (var bt in ActiveBalanceTransfers)
        {
            var cards = Cards.Cards.Where(c => Account.SameCard(
                c.GetValueOrDefault("Card Name", ""),
                c.GetValueOrDefault("Last 4", ""),
                bt.ToCardName, bt.ToCardLast4)).ToList();
            // The helper returns an index into the tracker list. A card found by both routes is
            // added twice, which does not change the minimum.
            if (DataService.UniqueLastFourTrackerCard(bt.ToCardName, bt.ToCardLast4, Cards.Cards) is { } eligibleMatch)
                cards.Add(Cards.Cards[eligibleMatch]);
            foreach (var card in cards)
            {
                if (DateTime.TryParse(card.GetValueOrDefault("Statement Date", ""), CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
                    dates.Add(d.Date);
            }
        }
        return dates.Count == 0 ? null : dates.Min();
    }

    private DateTime? OldestGoalProgressAsOf()
    {
        // Goals without a progress date are skipped; null when none have one.
        var dates = GoalProgresses.Select(g => g.ProgressAsOf).Where(d => d.HasValue).Select(d => d!.Value.Date).ToList();
        return dates.Count == 0 ? null : dates.Min();
    }
    /// <summary>
    /// The waterfall starts with income, lists each positive plan expense, and ends with the
    /// cash-flow summary's own monthly net. That net is not recomputed from the steps.
    /// </summary>
    private void ComputeWaterfall()
    {
        var steps = new List<WaterfallStep>();
        steps.Add(new WaterfallStep { Label = "Income", Amount = CashFlow.MonthlyIncome, Kind = "income" });
        AddExpense(steps, "Mortgages", CashFlow.MonthlyMortgages);
        AddExpense(steps, "Utilities", CashFlow.MonthlyUtilities);
        AddExpense(steps, "Family support", CashFlow.MonthlyFamilySupport);
        AddExpense(steps, "Subscriptions", CashFlow.MonthlySubscriptions);
        AddExpense(steps, "Other fixed bills", CashFlow.MonthlyOtherBills);
        AddExpense(steps, "Periodic accrual", CashFlow.MonthlyPeriodic);
        AddExpense(steps, "Debt service (plan)", CashFlow.MonthlyDebtService);
        AddExpense(steps, "Variable (est.)", CashFlow.MonthlyVariable);
        steps.Add(new WaterfallStep { Label = "Net per month", Amount = CashFlow.MonthlyNet, Kind = "net" });
        WaterfallSteps = steps;
    }

    /// <summary>
    /// Zero or negative amounts add no step, so empty categories never show as bars.
    /// </summary>
    private static void AddExpense(List<WaterfallStep> steps, string label, decimal amount)
    {
        if (amount > 0m)
        {
            steps.Add(new WaterfallStep { Label = label, Amount = amount, Kind = "expense" });
        }
    }

    /// <summary>
    /// Builds one payoff row per card with a balance and per qualifying loan, longest payoff first.
    /// </summary>
    private void ComputeDebtPaydown()
    {
        var items = new List<DebtPaydownItem>();

        // Cards: months-to-payoff at today's payment pace. The minimum comes
        // from the card tracker; when blank, assume 2% of balance.
        foreach (var card in Cards.Cards)
        {
            var balance = _data.ParseMoney(card.GetValueOrDefault("Current Balance"));
            if (balance <= 0m) continue;
            var minPayment = _data.ParseMoney(card.GetValueOrDefault("Min Payment"));
            // A blank or zero minimum falls back to 2% of the balance with a floor of 25. A
            // balance of 800 gives 16, raised to 25 (32 months); 5,000 gives 100 (50 months).
            var monthly = minPayment > 0m ? minPayment : Math.Max(25m, balance * 0.02m);
            // Principal only, rounded up to whole months; interest is not modeled here.
            var months = (int)Math.Ceiling((double)(balance / monthly));
            items.Add(new DebtPaydownItem
            {
                Name = $"{card.GetValueOrDefault("Card Name")} ··{card.GetValueOrDefault("Last 4")}",
                Kind = "card",
                Balance = balance,
                MonthlyPayment = monthly,
                MonthsToPayoff = months,
                PayoffDate = DateTime.Today.AddMonths(months),
                Apr = card.GetValueOrDefault("BT APR Current") ?? card.GetValueOrDefault("Purchase APR") ?? ""
            });
        }

        // Loans: the loan's own payoff projection over the latest saved balance.
        var visibleIds = _data.CurrentVisibleAccountIds();
        // Only open, visible accounts of type Loan qualify, keyed by account id.
        var loanAccounts = _data.LoadAccounts()
            .Where(a => a.AccountType.Equals("Loan", StringComparison.OrdinalIgnoreCase) && !a.Closed &&
                        (visibleIds is null || visibleIds.Contains(a.AccountId)))
            .ToDictionary(a => a.AccountId);
        // The latest balance record for each account, in the data service's own latest-first
        // order.
        var latestLoanBalances = _data.LoadAccountBalances()
            .GroupBy(b => b.AccountId)
            .ToDictionary(g => g.Key, g => DataService.OrderAccountBalancesLatestFirst(g).First());
        foreach (var loan in _data.LoadLoans())
        {
            // A loan is skipped when its account is missing, closed, hidden or not a loan, or when
            // it has no balance record.
            if (!loanAccounts.TryGetValue(loan.AccountId, out var account) ||
                !latestLoanBalances.TryGetValue(loan.AccountId, out var record)) continue;
            // The owed amount comes from the data service's conversion; a zero or negative result
            // leaves the loan out.
            var balance = DataService.LoanBalanceOwed(record.Balance);
            if (balance <= 0m) continue;

            // The shown payment adds escrow when present, treating a missing escrow as zero.
            var monthlyPayment = loan.MonthlyPayment + loan.EscrowMonthly.GetValueOrDefault();
            // The projection starts from the balance's own as-of date, not from today.
            var projection = _data.ProjectLoanPayoff(loan, balance, record.AsOfDate);
            var payoffDate = projection.PayoffDate;
            // Months are counted by calendar month from today to the payoff date, never below
            // zero. With payoff in month 3 of next year and today in month 11, 12 + (3 − 11) = 4.
            // With no payoff date the count is 0. The reason falls back from the projection's own
            // text to no payment, then an empty schedule, then no zero balance within
            // Schedule.Count / 12 whole years.
            var item = new DebtPaydownItem
            {
                Name = account.AccountName,
                Kind = "loan",
                Balance = balance,
                MonthlyPayment = monthlyPayment,
                MonthsToPayoff = payoffDate.HasValue
                    ? Math.Max(0, (payoffDate.Value.Year - DateTime.Today.Year) * 12 + (payoffDate.Value.Month - DateTime.Today.Month)) : 0,
                PayoffDate = payoffDate,
                PayoffUnavailableReason = payoffDate.HasValue
                    ? null
                    : projection.UnavailableReason
                      ?? (loan.MonthlyPayment <= 0m
                          ? "No monthly payment is recorded for this loan, so there is no pace to project."
                          : projection.Schedule.Count == 0
                              ? "No payoff schedule can be projected from the recorded payment and APR."
                              : $"At the recorded payment the balance does not reach zero within the {projection.Schedule.Count / 12}-year projection."),
                Apr = $"{loan.Apr:0.##}%"
            };
            items.Add(item);
        }
        // Loans without a payoff date count as 0 months, so they sort last.
        DebtPaydown = items.OrderByDescending(i => i.MonthsToPayoff).ToList();
        LongestPaydownMonths = DebtPaydown.Count > 0 ? DebtPaydown.Max(i => i.MonthsToPayoff) : 0;
    }
    /// <summary>
    /// Must equal NetWorthProjectionAnnualRatePercent / 100; that property is the value the page
    /// shows.
    /// </summary>
    private const decimal AnnualReturnRate = 0.06m;

    private void ComputeNetWorthProjection()
    {
        // 0.06 / 12 = 0.005 a month, compounded monthly on retirement assets only.
        var monthlyRate = AnnualReturnRate / 12m;

        var liquid = Accounts.LiquidTotal;
        var retirement = Accounts.RetirementTotal;
        var realEstate = Accounts.RealEstateTotal;
        var loan = Accounts.LoanTotal;
        var cardDebt = Cards.TotalBalance;

        // A negative monthly net counts as zero savings, so the projection never draws down
        // assets.
        var savings = Math.Max(0m, CashFlow.MonthlyNet);
        NetWorthProjectionMonthlySavings = savings;

        var points = new List<NetWorthProjectionPoint>();
        // Starts on the first of the current month; point 0 is today's net worth.
        var start = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        for (var i = 0; i <= ProjectionMonths; i++)
        {
            var date = start.AddMonths(i);
            // Debt runoff: loans amortize over 20 years, cards toward zero over 2 years.
            var loanFactor = Math.Max(0m, 1m - (decimal)i / 240m);
            var loanBalance = loan * loanFactor;
            var cardBalance = cardDebt * Math.Max(0m, 1m - (decimal)i / 24m);
            // Recorded before the roll-forward, so each point reflects balances at the start of
            // its month.
            var netWorth = liquid + retirement + realEstate - loanBalance - cardBalance;
            points.Add(new NetWorthProjectionPoint { Date = date, NetWorth = netWorth });

            // Roll forward one month.
            liquid += savings / 2m;
            retirement = retirement * (1m + monthlyRate) + savings / 2m;
        }

        NetWorthProjection = points;
        // Null when the threshold is not reached within the 361 points.
        MillionDollarMonth = points.FirstOrDefault(p => p.NetWorth >= 1_000_000m)?.Date;
        TwoMillionDollarMonth = points.FirstOrDefault(p => p.NetWorth >= 2_000_000m)?.Date;
    }

    /// <summary>
    /// Totals this calendar year's visible, non-transfer transactions into income, expenses,
    /// uncategorized inflows, net and savings rate.
    /// </summary>
    private void ComputeAnnualSummary()
    {
        var startOfYear = new DateTime(CurrentYear, 1, 1);
        var visAnnual = _data.CurrentVisibleAccountIds();
        // Category names are compared case-insensitively when deciding what counts as income.
        var incomeCategories = _data.LoadCategories()
            .Where(c => c.IsIncome)
            .Select(c => c.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Excluded transactions leave the year's totals, as they leave
        // category spending: an excluded payroll deposit must not read as
        // real YTD income, nor an excluded bill as YTD spending.
        var ytd = _data.LoadTransactions()
            .Where(t => t.Date >= startOfYear && t.Date <= DateTime.Today && !IsTransferLike(t) &&
                        (visAnnual is null || visAnnual.Contains(t.AccountId)))
            .ToList();
        // Uncategorized inflows are kept apart. They count toward the net but not toward income or
        // the savings rate.
        var uncategorizedYtd = ytd.Where(DataService.IsUncategorizedInflow).ToList();
        var categorizedYtd = ytd.Where(t => !DataService.IsUncategorizedInflow(t)).ToList();

        // Income uses the income exclusion rule and expenses the non-income rule, so an exclusion
        // flag can hide a row in one total and not the other.
        YtdIncome = categorizedYtd
            .Where(t => IsIncomeLike(t, incomeCategories) && !DataService.IsExcludedFromSummary(t, isIncome: true))
            .Sum(t => t.Amount);
        // Negated sum of every non-income row, so refunds shrink expenses: a −100 purchase and a
        // +20 refund give 80.
        YtdExpenses = -categorizedYtd
            .Where(t => !IsIncomeLike(t, incomeCategories) && !DataService.IsExcludedFromSummary(t, isIncome: false))
            .Sum(t => t.Amount);
        YtdUncategorizedIn = uncategorizedYtd
            .Where(t => !DataService.IsExcludedFromSummary(t, isIncome: false))
            .Sum(t => t.Amount);
        // Example: income 5,000, uncategorized inflows 200, expenses 3,000 give a net of 2,200 and
        // a savings rate of 40.0 (one decimal). The rate leaves out uncategorized inflows.
        YtdNet = YtdIncome + YtdUncategorizedIn - YtdExpenses;
        SavingsRatePct = YtdIncome > 0m ? Math.Round((YtdIncome - YtdExpenses) / YtdIncome * 100m, 1) : 0m;
    }

    /// <summary>
    /// Ranks this year's outflows by category, keeps ten, and rolls the rest into one row.
    /// </summary>
    private void ComputeSpendingByCategory()
    {
        var startOfYear = new DateTime(CurrentYear, 1, 1);
        var visSpend = _data.CurrentVisibleAccountIds();
        var incomeCategories = _data.LoadCategories()
            .Where(c => c.IsIncome)
            .Select(c => c.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Only negative amounts count, so refunds do not offset purchases. The exclusion flag
        // "yes" (any case), income-like categories, transfers and hidden accounts are all left
        // out.
        var byCategory = _data.LoadTransactions()
            .Where(t => t.Date >= startOfYear && t.Date <= DateTime.Today &&
                        !t.Exclusion.Equals("yes", StringComparison.OrdinalIgnoreCase) &&
                        t.Amount < 0m && !IsIncomeLike(t, incomeCategories) && !IsTransferLike(t) &&
                        (visSpend is null || visSpend.Contains(t.AccountId)))
            .GroupBy(t => DataService.IsUncategorized(t)
                ? "Uncategorized"
                : t.Category)
            .Select(g => new CategorySpend { Category = g.Key, Amount = Math.Abs(g.Sum(t => t.Amount)) })
            .OrderByDescending(c => c.Amount)
            .ToList();

        // The total covers every category, including the ones later rolled into "Everything else".
        TotalCategorizedSpending = byCategory.Sum(c => c.Amount);

        // With thirteen categories, the ten largest stay and the last three sum into "Everything
        // else". CategoryEvidenceHref recognizes that label and links it to all money out.
        var top = byCategory.Take(10).ToList();
        var rest = byCategory.Skip(10).Sum(c => c.Amount);
        if (rest > 0m)
        {
            top.Add(new CategorySpend { Category = "Everything else", Amount = rest });
        }
        SpendingByCategory = top;
    }

    /// <summary>
    /// A row is income-like when its category is flagged as income, or its name starts with either
    /// income prefix (ignoring case).
    /// </summary>
    private static bool IsIncomeLike(Transaction tx, HashSet<string> incomeCategories) =>
        incomeCategories.Contains(tx.Category)
        || tx.Category.StartsWith("Personal Income", StringComparison.OrdinalIgnoreCase)
        || tx.Category.StartsWith("Business Income", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Uses the register's transfer rule, so the report totals and the evidence links leave out the
    /// same rows.
    /// </summary>
    private static bool IsTransferLike(Transaction tx) => TransactionRegisterFilter.IsTransferLike(tx);
}
