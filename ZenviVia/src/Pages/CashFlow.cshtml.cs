/*
 * Page model for the cash-flow page, which shows one of three views (plan, actual, or gap, meaning
 * plan against actual), picked by query string, for a Personal, Business or All scope. OnGet first
 * cleans up the query values. It then builds the plan summaries and a chain of forward readouts,
 * where each readout reads the ones built before it. After that it loads the data the chosen view
 * needs and finishes with a provenance badge. Each POST handler saves one change through
 * DataService, puts a TempData toast in place and redirects back to a GET. Averages divide only by
 * whole months, and income and spending each keep their own count of months.
 */
using ZenviVia.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using System.Text.RegularExpressions;
using ZenviVia.FinanceCore;

namespace ZenviVia.Pages;

public class CashFlowModel : PageModel
{
    /// <summary>
    /// The single data source for every read and write on this page; set once in the constructor.
    /// </summary>
    private readonly DataService _data;
    /// <summary>
    /// These three are bound from the query string on GET as well as POST. OnGet cleans them up, so
    /// views other than actual or gap become plan and Months is kept within 1 to 120.
    /// </summary>
    [BindProperty(SupportsGet = true)] public string? View { get; set; } = "plan";
    [BindProperty(SupportsGet = true)] public string Scope { get; set; } = "Personal";
    [BindProperty(SupportsGet = true)] public int Months { get; set; } = 24;

    /// <summary>
    /// Lets the Razor view call the same DataService instance directly.
    /// </summary>
    public DataService Data => _data;
 
    public CashFlowSummary Summary { get; private set; } = new();
    public CashAfterExpensesPlan CashAfterExpenses { get; private set; } = new();
    public CashFlowMoneyMap MoneyMap { get; private set; } = new();
    public ProvenanceInfo? CashFlowProvenance { get; private set; }
    public CashFlowRunwayReadout ForwardRunway { get; private set; } = new();
    public CashFlowFreshnessGate ForwardFreshness { get; private set; } = new();
    public CashFlowDriftReadout ForwardDrift { get; private set; } = new();
    public CashFlowCommitmentReadout ForwardCommitment { get; private set; } = new();
    public CashFlowCommitmentTracker CommitmentTracker { get; private set; } = new();
    public CashFlowBandReadout ForwardBands { get; private set; } = new();
    public CashFlowRippleReadout ForwardRipple { get; private set; } = new();
    public CashFlowAnchorReadout ForwardAnchor { get; private set; } = new();
    public TransactionReviewReport TransactionTrust { get; private set; } = new();

    /// <summary>
    /// Bound only on POST. OnGet overwrites them with the saved plan, or else the candidate, so the
    /// form opens already filled in.
    /// </summary>
    [BindProperty] public decimal CommitmentAmount { get; set; }
    [BindProperty] public string? CommitmentDestination { get; set; }
    [BindProperty] public DateTime? CommitmentStartBy { get; set; }
    [BindProperty] public string? CommitmentIfThen { get; set; }

    /// <summary>
    /// The 300 holds only until OnGet replaces it with the plan's stored reserve; on POST it
    /// carries the posted value.
    /// </summary>
    [BindProperty] public decimal ReserveAmount { get; set; } = 300m;

    public CategorySummary ActualIncomeBreakdown { get; private set; } = new();
    public CategorySummary ActualSpendingBreakdown { get; private set; } = new();
    public List<MonthCashflow> MonthlyRows { get; private set; } = new();
    public bool HasLedgerRows { get; private set; }   // living rows exist, but the current scope/window filter may hide them all
    public decimal AvgIncome { get; private set; }
    // Months that actually carry INCOME rows of their own — the income average's denominator.
    // Zero income is a real month and still counts; a ledger whose income only began late
    // reports the honest short span instead of dividing by the spending's months.
    public int IncomeMonthsObserved { get; private set; }
    public decimal AvgSpending { get; private set; }
    // Months that actually carry SPENDING rows of their own — the spending average's denominator.
    public int SpendingMonthsObserved { get; private set; }
    public decimal AvgNet { get; private set; }          // per-month average net = avg(Income + UncategorizedIn - Expenses); plain AvgIncome - AvgSpending is also wrong when categorized income and reimbursement inflows happen in different months
    public decimal AvgUncategorizedIn { get; private set; } // reimbursements and similar positive inflows tagged no category
    public int AverageMonthsCount { get; private set; }   // complete months behind the averages above — this window's denominator
    public string PartMonthsNote { get; private set; } = "";    // names the part months left out — silence reads as wrong
    public AverageMonthBasis AverageBasis { get; private set; } = new(DateTime.Today, null, null);

    /// <summary>
    /// True when the window has ledger months but none of them is whole, so the averages are zero
    /// because nothing could be averaged, not because nothing was spent.
    /// </summary>
    public bool NoWholeMonth             => MonthlyRows.Count > 0 && AverageMonthsCount == 0;
    public bool NoWholeSpendingMonth     => MonthlyRows.Count > 0 && SpendingMonthsObserved == 0;
    public bool NoWholeIncomeMonth       => MonthlyRows.Count > 0 && IncomeMonthsObserved == 0;
    /// <summary>
    /// AvgNet divides by AverageMonthsCount while income and spending use their own month counts.
    /// For example, with 6 whole months but income in only 4, AvgIncome minus AvgSpending no longer
    /// equals AvgNet, and this flag says so.
    /// </summary>
    public bool NetIsNotIncomeLessSpending => AverageMonthsCount > 0
        && ((IncomeMonthsObserved > 0 && IncomeMonthsObserved != AverageMonthsCount)
         || (SpendingMonthsObserved > 0 && SpendingMonthsObserved != AverageMonthsCount));
    /// <summary>
    /// Any displayed month that the average basis does not treat as whole for this scope counts as
    /// a part month here.
    /// </summary>
    public bool HasPartMonths => MonthlyRows.Any(row => !AverageBasis.IsWhole(row.Month, Scope));
    public string? PartMonthReason(DateTime month) => AverageBasis.PartMonthReason(month, Scope);
    /// <summary>
    /// MonthlyRows are built in ascending month order, so this is the most recent whole month, or
    /// null if there is none.
    /// </summary>
    public MonthCashflow? LatestWholeRow { get; private set; }

    public decimal EstimatedMonthlyIncome { get; private set; }
    public decimal EstimatedMonthlyExpenses { get; private set; }
    public decimal EstimatedMonthlyNet { get; private set; }

    /// <summary>
    /// Counts recurring series that have no flag under their current full key but do have a flag
    /// stored under the shorter key form rebuilt in LoadGapView.
    /// </summary>
    public int LegacyGapFlagsNeedingAccount { get; private set; }

    public decimal GapActualIncome { get; private set; }
    public decimal GapActualSpending { get; private set; }
    public decimal GapEstIncome { get; private set; }
    public decimal GapEstSpending { get; private set; }
    /// <summary>
    /// Variances are actual minus plan. With income at 5200 actual against 5000 planned (+200) and
    /// spending at 4300 against 4000 (+300), GapNetVar comes to 200 - 300 = -100.
    /// </summary>
    public decimal GapIncomeVar  => GapActualIncome - GapEstIncome;
    public decimal GapSpendingVar => GapActualSpending - GapEstSpending;
    public decimal GapNetVar      => GapIncomeVar - GapSpendingVar;
    public decimal GapUncategorizedIn { get; private set; } // reimbursements and similar positive inflows tagged no category
    public int GapMonthsObserved { get; private set; }
    public int GapIncomeMonthsObserved { get; private set; }
    public bool GapSpendingUnavailable { get; private set; }
    public bool GapIncomeUnavailable { get; private set; }
    /// <summary>
    /// If either side had no whole month, the net variance would mix a real figure with a zero, so
    /// it is reported as unavailable.
    /// </summary>
    public bool GapNetUnavailable => GapSpendingUnavailable || GapIncomeUnavailable;

    public List<CategoryGapRow> CategoryGaps { get; private set; } = new();
    public List<RecurringSeries> SubscriptionAudit { get; private set; } = new();
    public List<RecurringSeries> FlaggedAudit { get; private set; } = new();
    public Dictionary<string, GapFlag> Flags { get; private set; } = new();
    public string GapPartMonthsNote { get; private set; } = "";

    // Same gas-gauge phrase the average uses — the feedback loop surfaced side by
    // side must mean the same window.
    public string GapWindowPhrase
        => GapMonthsObserved == 0 && GapSpendingUnavailable
           ? "the part months your imports cover so far"
           : GapMonthsObserved > 0 && GapMonthsObserved < Months
               ? $"the {GapMonthsObserved}{(GapPartMonthsNote.Length > 0 ? " whole" : "")} month{(GapMonthsObserved == 1 ? "" : "s")} your imports cover so far (a {Months}-month window is selected)"
               : $"the last {Months} months";
    /// <summary>
    /// Any scope other than Personal, including Business and All, makes this false, so the business
    /// branches below handle every non-Personal scope.
    /// </summary>
    public bool IsPersonal => Scope.Equals("Personal", StringComparison.OrdinalIgnoreCase);
    public string EstFile => "recurring.csv";

    /// <summary>
    /// POST-only inputs shared by the flag, unflag and reclassify handlers; Key is the series key
    /// without the scope prefix.
    /// </summary>
    [BindProperty] public string? Key { get; set; }
    [BindProperty] public string? Payee { get; set; }
    [BindProperty] public string? Action { get; set; }
    [BindProperty] public string? FlagNotes { get; set; }

    /// <summary>
    /// Survives the redirect that each POST handler returns, so the next GET can show the message
    /// once.
    /// </summary>
    [TempData] public string? Toast { get; set; }

    public CashFlowModel(DataService data) => _data = data;

    /// <summary>
    /// The order matters: MoneyMap needs Summary and CashAfterExpenses, drift needs MoneyMap and
    /// freshness, the commitment readout needs drift, ripple needs the tracker and the commitment,
    /// and anchor needs all of them.
    /// </summary>
    public void OnGet()
    {
        View = View?.ToLowerInvariant() switch { "actual" => "actual", "gap" => "gap", _ => "plan" };
        // A Months value below 1 goes back to the default of 24 rather than to 1; values above 120
        // are capped at 120.
        if (Months < 1) Months = 24;
        if (Months > 120) Months = 120;
        Scope = string.IsNullOrWhiteSpace(Scope) ? "Personal" : Scope.Trim();
        // Gap view compares only against Personal or Business plans, so All or any other scope
        // falls back to Personal there.
        if (View == "gap" && !Scope.Equals("Personal", StringComparison.OrdinalIgnoreCase) && !Scope.Equals("Business", StringComparison.OrdinalIgnoreCase))
            Scope = "Personal";

        Summary = _data.GetCashFlowSummary();
        CashAfterExpenses = _data.GetCashAfterExpensesPlan();
        MoneyMap = BuildMoneyMap(Summary, CashAfterExpenses);

        TransactionTrust = _data.GetTransactionReviewReport();
        // Freshness uses the latest transaction that this scope can see and the number of
        // transactions still waiting for review; the band, ripple and drift readouts all check it.
        ForwardFreshness = CashFlowFreshnessGate.From(
            LatestVisibleTransactionDate(),
            TransactionTrust.TransactionsNeedingReview,
            DateTime.Today);
        ForwardRunway = CashFlowRunwayReadout.From(CashAfterExpenses);
        ForwardDrift = BuildForwardDriftReadout();
        ForwardCommitment = CashFlowCommitmentReadout.From(CashAfterExpenses,
            ForwardFreshness, ForwardDrift);
        CommitmentTracker = _data.GetCashFlowCommitmentTracker(DateTime.Today);
        ForwardBands = BuildForwardBandReadout();
        ForwardRipple = BuildForwardRippleReadout();
        ForwardAnchor = CashFlowAnchorReadout.From(ForwardRunway, ForwardFreshness,
            ForwardDrift, ForwardCommitment, CommitmentTracker, ForwardBands);
        // A saved plan's amount wins; without one the candidate amount is offered, and 0 when
        // there is no candidate.
        CommitmentAmount = CommitmentTracker.Plan?.Amount
            ?? (ForwardCommitment.HasCandidate ? ForwardCommitment.CandidateMonthlyAmount : 0m);
        CommitmentDestination = CommitmentTracker.Plan?.Destination
            ?? "Long-term savings or debt target";
        CommitmentStartBy = CommitmentTracker.Plan?.StartBy;
        CommitmentIfThen = CommitmentTracker.Plan?.IfThenPlan
            ?? "When my next paycheck lands, I will set up this recurring transfer where the money already moves.";

        // Shows the stored reserve in the form, replacing the 300 default.
        ReserveAmount = CashAfterExpenses.ReserveAmount;

        switch (View)
        {
            case "actual": LoadActualView(); break;
            case "gap":    LoadGapView();    break;
            default:       break;   // plan rows render inline in the .cshtml
        }

        // Built last because its wording depends on View, Months, and CashAfterExpenses' debt
        // targets.
        BuildCashFlowProvenance();
    }

    public IActionResult OnPostSaveReserve()
    {
        // A negative entry is clamped to zero before SavedMoney.ToCents, so the stored reserve is
        // never below zero.
        var amount = SavedMoney.ToCents(Math.Max(0m, ReserveAmount));
        _data.SaveCashFlowReserveAmount(amount);
        Toast = $"Reserve set to {SavedMoney.Exact(amount)}/mo.";
        // The fragment argument takes the browser back to the reserve section of the plan view.
        return RedirectToPage(null, null, new { view = "plan" }, "cash-after-expenses");
    }

    public IActionResult OnPostInstallCommitment()
    {
        // The clamp turns a negative amount into 0, which the check below then rejects, the same
        // as an empty field.
        var amount = SavedMoney.ToCents(Math.Max(0m, CommitmentAmount));
        if (amount <= 0m)
        {
            Toast = "⚠ Add a monthly amount before recording the commitment.";
            return RedirectToPage(null, null, new { view = "plan" }, "commitment-installer");
        }

        // Null text fields are passed as empty strings; the service's saved record provides the
        // label and destination for the toast.
        var saved = _data.InstallCashFlowCommitment(
            amount,
            CommitmentDestination ?? "",
            CommitmentIfThen ?? "",
            CommitmentStartBy);
        Toast = $"Commitment recorded: {saved.AmountLabel}/mo toward {saved.Destination}.";
        return RedirectToPage(null, null, new { view = "plan" }, "commitment-installer");
    }

    public IActionResult OnPostFlag()
    {
        // A post with no key or action saves nothing and just goes back to the gap view with the
        // same scope and window.
        if (string.IsNullOrWhiteSpace(Key) || string.IsNullOrWhiteSpace(Action))
            return RedirectToPage(new { view = "gap", scope = Scope, months = Months });

        // Flags are keyed as lowercase scope plus "::" plus the series key, so the same payee can
        // be flagged separately under Personal and Business; FlagFor and LoadGapView build the
        // same shape.
        var composite = $"{Scope.ToLowerInvariant()}::{Key}";
        _data.UpsertGapFlag(new GapFlag
        {
            NormalizedKey = composite,
            DisplayPayee  = Payee ?? "",
            Status        = Action,
            Notes         = FlagNotes ?? "",
            FlaggedDate   = DateTime.Today
        });

        Toast = $"Flagged \"{Payee}\" as {Action}.";
        return RedirectToPage(new { view = "gap", scope = Scope, months = Months });
    }

    public IActionResult OnPostReclassify()
    {
        if (string.IsNullOrWhiteSpace(Payee))
            return RedirectToPage(new { view = "gap", scope = Scope, months = Months });

        // Moves the payee to the opposite usage from the current scope: Personal goes to Business,
        // and any other scope goes to Personal.
        var newUsage = IsPersonal ? "Business" : "Personal";
        _data.AddTransactionOverride(
            Payee.Trim(),
            newUsage,
            $"Reclassified via gap audit on {DateTime.Today:yyyy-MM-dd}");

        Toast = $"Reclassified \"{Payee}\" → {newUsage}. All transaction views will update on next request.";
        return RedirectToPage(new { view = "gap", scope = Scope, months = Months });
    }

    public IActionResult OnPostUnflag()
    {
        if (string.IsNullOrWhiteSpace(Key))
            return RedirectToPage(new { view = "gap", scope = Scope, months = Months });

        // Must build the same composite key as OnPostFlag, or the delete misses the stored flag.
        var composite = $"{Scope.ToLowerInvariant()}::{Key}";
        _data.DeleteGapFlag(composite);

        // Falls back to the raw key in the message when no payee name was posted.
        Toast = $"Removed flag on \"{Payee ?? Key}\".";
        return RedirectToPage(new { view = "gap", scope = Scope, months = Months });
    }

    /// <summary>
    /// Looks a flag up for the view using the current scope, so it returns null for a flag that was
    /// saved under the other scope.
    /// </summary>
    public GapFlag? FlagFor(string normalizedKey)
    {
        var composite = $"{Scope.ToLowerInvariant()}::{normalizedKey}";
        return Flags.TryGetValue(composite, out var f) ? f : null;
    }

    private void LoadActualView()
    {
        // All matches every category; otherwise the category's Business/Personal tag must equal
        // the scope, ignoring case.
        bool InScope(CategoryRow c) => string.Equals(Scope, "All", StringComparison.OrdinalIgnoreCase) ||
                                       string.Equals(c.BusinessPersonal, Scope, StringComparison.OrdinalIgnoreCase);

        HasLedgerRows = _data.HasAnyTransactions();
        ActualIncomeBreakdown   = _data.BuildSummaryFromTransactions(type: "Income",  monthsLookback: Months, asOf: DateTime.Today);
        ActualSpendingBreakdown = _data.BuildSummaryFromTransactions(type: "Expense", monthsLookback: Months, asOf: DateTime.Today);
        AverageBasis = _data.GetAverageMonthBasis(today: DateTime.Today);

        var incomeRows = ActualIncomeBreakdown.Rows.Where(InScope).ToList();
        var spendRows  = ActualSpendingBreakdown.Rows.Where(InScope).ToList();
        // Inflows with no category come from the spending breakdown, not the income breakdown, and
        // are kept as a separate column.
        var uncatRows  = ActualSpendingBreakdown.UncategorizedInflows.Where(InScope).ToList();

        // The month list is the union of months seen in any of the three row sets, so a month that
        // has only a reimbursement still gets a row.
        var allMonths = incomeRows.Select(c => c.Month)
            .Concat(spendRows.Select(c => c.Month))
            .Concat(uncatRows.Select(c => c.Month))
            .Distinct()
            .OrderBy(m => m)
            .ToList();

        // Net here deliberately INCLUDES uncategorized reimbursements: cash landing is cash landing for
        // cashflow, the uncategorized note just explains its category provenance.
        foreach (var m in allMonths)
        {
            var inc = incomeRows.Where(c => c.Month == m).Sum(c => c.Amount);
            // The spending sum is negated so that a month of outflows shows up as a positive
            // Expenses value.
            var exp = -spendRows.Where(c => c.Month == m).Sum(c => c.Amount);
            var uncat = uncatRows.Where(c => c.Month == m).Sum(c => c.Amount);
            MonthlyRows.Add(new MonthCashflow { Month = m, Income = inc, Expenses = exp, UncategorizedIn = uncat, Net = inc + uncat - exp });
        }

        // The averages use complete months only. A part month must not count as a
        // spendless month: its partial total would drag the average down.
        if (MonthlyRows.Count > 0)
        {
            // The part months are still shown as rows; they only drop out of the averages and
            // counts.
            var whole = MonthlyRows.Where(m => AverageBasis.IsWhole(m.Month, Scope)).ToList();
            AverageMonthsCount = whole.Count;
            PartMonthsNote = AverageBasis.LeftOutSentence(MonthlyRows.Select(m => m.Month), Scope);
            LatestWholeRow = whole.LastOrDefault();

            // ONE denominator per section: the spending average divides by SPENDING months,
            // the income average by INCOME months. A month counts as an INCOME month by
            // having income rows; a month with zero income still counts, because zero
            // income is a real month.
            SpendingMonthsObserved = ZenviVia.Services.CategorySummaryWholeMonths
                .WholeMonthsFor(ActualSpendingBreakdown, Scope, AverageBasis).Count;
            // Total whole-month expenses divided by the months that actually have spending rows;
            // for example, 9000 over 3 spending months gives 3000 even when 4 whole months exist.
            AvgSpending = SpendingMonthsObserved > 0 ? whole.Sum(m => m.Expenses) / SpendingMonthsObserved : 0m;

            var (incomeAvg, incomeMonths) = ZenviVia.Services.CategorySummaryWholeMonths
                .WholeMonthAverage(ActualIncomeBreakdown, Scope, AverageBasis);
            AvgIncome = incomeAvg;
            IncomeMonthsObserved = incomeMonths;

            if (whole.Count > 0)
            {
                // Uncategorized-in and net both average over every whole month, which is why
                // AvgNet can differ from AvgIncome minus AvgSpending.
                AvgUncategorizedIn = whole.Average(m => m.UncategorizedIn);
                AvgNet = whole.Average(m => m.Net);
            }
        }

        // Business has no plan-side summary to compare.
        if (string.Equals(Scope, "Personal", StringComparison.OrdinalIgnoreCase))
        {
            EstimatedMonthlyIncome   = Summary.MonthlyIncome;
            // The planned spending total is fixed bills plus periodic bills plus debt service plus
            // variable spending, the same sum the gap view uses.
            EstimatedMonthlyExpenses = Summary.MonthlyFixedBills + Summary.MonthlyPeriodic + Summary.MonthlyDebtService + Summary.MonthlyVariable;
            EstimatedMonthlyNet      = Summary.MonthlyNet;
        }
    }

    private void LoadGapView()
    {
        // Both summaries look back over the same Months window up to today; Flags are loaded here
        // so the audit can be split below.
        var actualSummary = _data.BuildSummaryFromTransactions(type: "Expense", monthsLookback: Months, asOf: DateTime.Today);
        var incomeSummary = _data.BuildSummaryFromTransactions(type: "Income",  monthsLookback: Months, asOf: DateTime.Today);
        Flags = _data.LoadGapFlags();

        var averageBasis = _data.GetAverageMonthBasis(today: DateTime.Today);

        // Matches the scope exactly, with no All case, which relies on OnGet having turned other
        // scopes into Personal for this view.
        var catsAll = actualSummary.Categories.Values
            .Where(c => string.Equals(c.BusinessPersonal, Scope, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // Keeps only categorized rows from whole months, so part months do not inflate or shrink
        // the actual average.
        var catRowsAll = actualSummary.Rows
            .Where(c => string.Equals(c.BusinessPersonal, Scope, StringComparison.OrdinalIgnoreCase))
            .Where(row => averageBasis.IsWhole(row.Month, Scope))
            .ToList();

        var actualSpendMonths = ZenviVia.Services.CategorySummaryWholeMonths.WholeMonthsFor(actualSummary, Scope, averageBasis).Count;
        var (actualIncMean, actualIncMonths) = ZenviVia.Services.CategorySummaryWholeMonths.WholeMonthAverage(incomeSummary, Scope, averageBasis);

        // The note covers both spending and income months for the scope, so the view can name
        // every part month that was left out.
        GapPartMonthsNote = averageBasis.LeftOutSentence(actualSummary.MonthsFor(Scope).Concat(incomeSummary.MonthsFor(Scope)), Scope);
        GapMonthsObserved = actualSpendMonths;   // the same months count as the average above; a part month neither helps nor hurts
        GapIncomeMonthsObserved = actualIncMonths;

        // Unavailable means the scope has ledger months but none of them is whole, which is
        // different from having no data at all.
        GapSpendingUnavailable = actualSpendMonths == 0 && actualSummary.MonthsFor(Scope).Count > 0;
        GapIncomeUnavailable = actualIncMonths == 0 && incomeSummary.MonthsFor(Scope).Count > 0;
        GapActualIncome = actualIncMean;
        // Uncategorized payments are EXCLUDED from plan-vs-actual, not counted: plan
        // lines represent knowledge (this bill is ~$X), while an untagged charge is
        // the absence of knowledge — the categorize flow is how people supply it.
        GapActualSpending = actualSpendMonths > 0 ? -catRowsAll.Sum(c => c.Amount) / actualSpendMonths : 0m;
        // Display-only, for the categorize CTA.
        GapUncategorizedIn = actualSummary.UncategorizedInflowFor(Scope);

        // Net actual spending per category over whole months, negated to a positive value; it is
        // used both to sort categories and for each one's average.
        var netSpendingByCategory = catRowsAll
            .GroupBy(c => c.Category)
            .ToDictionary(g => g.Key, g => -g.Sum(c => c.Amount));

        if (IsPersonal)
        {
            GapEstIncome   = Summary.MonthlyIncome;
            GapEstSpending = Summary.MonthlyFixedBills + Summary.MonthlyPeriodic + Summary.MonthlyDebtService + Summary.MonthlyVariable;
        }
        else
        {
            var business = _data.GetBusinessSummary();
            GapEstIncome   = business.RecurringRevenue;
            GapEstSpending = business.RecurringExpenses;
        }

        // Plan rows from the estimates file: Excluded rows are dropped, and an Owner containing
        // Business marks a row as business, while every other row, including one with no owner, is
        // personal. Rows with a monthly equivalent of zero or less are dropped.
        var estimates = _data.ReadCsv(EstFile)
            .Where(r => !string.Equals(r.GetValueOrDefault("Status"), "Excluded", StringComparison.OrdinalIgnoreCase))
            .Where(r =>
            {
                var owner = r.GetValueOrDefault("Owner", "");
                var isBus = owner.Contains("Business", StringComparison.OrdinalIgnoreCase);
                return IsPersonal ? !isBus : isBus;
            })
            .Select(r => new EstimateItem
            {
                Item             = r.GetValueOrDefault("Item", ""),
                Category         = r.GetValueOrDefault("Category", ""),
                Type             = r.GetValueOrDefault("Type", ""),
                MonthlyEquivalent = _data.ParseMoney(r.GetValueOrDefault("Monthly Equivalent")),
                Notes            = r.GetValueOrDefault("Notes", ""),
            })
            .Where(e => e.MonthlyEquivalent > 0)
            .ToList();

        // Categories with the most actual spend come first; a category with no whole-month rows
        // sorts as 0 and gets a 0 average.
        foreach (var category in catsAll.OrderByDescending(c => netSpendingByCategory.GetValueOrDefault(c.Category, 0m)))
        {
            var actualAvg = actualSpendMonths > 0
                ? netSpendingByCategory.GetValueOrDefault(category.Category, 0m) / actualSpendMonths
                : 0m;
            var match = MatchEstimate(category.Category, estimates);
            CategoryGaps.Add(new CategoryGapRow
            {
                Category         = category.Category,
                ActualAvgMonthly = actualAvg,
                Stats            = category,
                Coverage         = match,
                IsVariableBucket = match?.Type == "Variable Estimate",
            });
        }

        // Subscription audit kept honest to recurring.csv estimates:
        // skip streams already modeled in Estimates (Mortgage, EZPass, ComEd, Verizon, etc.)
        // by checking if the row description or vendor keyword matches a row's Item column.
        var txAll = _data.LoadTransactions().Where(t => t.Date.Date <= DateTime.Today).ToList();
        // Personal keeps rows whose usage is Personal; Business keeps every other row, including
        // ones with a blank usage.
        var filtered = IsPersonal
            ? txAll.Where(t => string.Equals(t.Usage, "Personal", StringComparison.OrdinalIgnoreCase)).ToList()
            : txAll.Where(t => !string.Equals(t.Usage, "Personal", StringComparison.OrdinalIgnoreCase)).ToList();

        // A series needs at least 3 months, with amounts within 15% of each other, to count as
        // recurring.
        var allRecurring = _data.DetectRecurring(filtered, minMonths: 3, amountTolerance: 0.15m);
        // Keywords of fewer than four characters are dropped, so short tokens such as tax cannot
        // hide a series.
        var estKeywords = estimates
            .SelectMany(e => Tokenize(e.Item).Concat(Tokenize(e.Category)).Concat(Tokenize(e.Notes)))
            .Where(t => t.Length >= 4)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // A series is unknown when none of its payee or category tokens is a plan keyword; the
        // largest median monthly amounts come first.
        var unknownExpenses = allRecurring
            .Where(r => !Tokenize(r.DisplayPayee).Concat(Tokenize(r.Category)).Any(t => estKeywords.Contains(t)))
            .OrderByDescending(r => r.MedianMonthly)
            .ToList();

        var scopePrefix = $"{Scope.ToLowerInvariant()}::";
        // For each unflagged series, takes the key text after its last colon, URL-unescapes it and
        // adds the scope prefix. For example, a key ending ":b%20c" gives "personal::b c". It then
        // counts the distinct results that do exist in Flags.
        LegacyGapFlagsNeedingAccount = unknownExpenses
            .Where(r => !Flags.ContainsKey(scopePrefix + r.NormalizedKey))
            .Select(r => scopePrefix + Uri.UnescapeDataString(r.NormalizedKey[(r.NormalizedKey.LastIndexOf(':') + 1)..]))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count(Flags.ContainsKey);

        // Each unknown series goes into exactly one of the two lists, depending on whether its
        // scoped key has a flag.
        foreach (var r in unknownExpenses)
        {
            var key = $"{Scope.ToLowerInvariant()}::{r.NormalizedKey}";
            if (Flags.ContainsKey(key))
                FlaggedAudit.Add(r);
            else
                SubscriptionAudit.Add(r);
        }
    }

    /// <summary>Decide which ledger facts may lead Cash Flow's forward tense.</summary>
    private CashFlowDriftReadout BuildForwardDriftReadout()
    {
        // With no plan, a pending import, or review work still open, the readout gets an empty
        // run, so no ledger figure feeds the forward tense.
        if (!MoneyMap.HasPlan || ForwardFreshness.NeedsFreshImport || ForwardFreshness.HasReviewWork)
            return CashFlowDriftReadout.From(MoneyMap, ForwardFreshness, CashFlowActualRun.Empty);

        return CashFlowDriftReadout.From(MoneyMap, ForwardFreshness,
            BuildRecentActualRun(monthsLookback: 6, today: DateTime.Today));
    }

    private CashFlowBandReadout BuildForwardBandReadout()
    {
        // Ranges are held back while freshness still asks for an import or review, and they borrow
        // the freshness tone.
        if (ForwardFreshness.NeedsFreshImport || ForwardFreshness.HasReviewWork)
            return new CashFlowBandReadout
            {
                Tone = ForwardFreshness.Tone,
                Title = "Normal ranges wait for clean actuals",
                Detail = "Waiting on the import status above.",
                ActionHref = "",
                ActionLabel = ""
            };

        var latestTransaction = ForwardFreshness.LatestTransactionDate;
        if (latestTransaction is null)
            return CashFlowBandReadout.StillLearning("No imported expense history yet.");

        // The month checked is the month of the latest transaction. Only when that is the current
        // month and the latest day is before the 25th does it step back one month; a latest
        // transaction on the 26th keeps the current month.
        var targetMonth = new DateTime(latestTransaction.Value.Year, latestTransaction.Value.Month, 1);
        if (targetMonth == new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1)
            && latestTransaction.Value.Day < 25)
        {
            // Before the 25th the current month is still half-done, so compare
            // last month instead.
            targetMonth = targetMonth.AddMonths(-1);
        }

        // Fifteen months back is enough to hold the checked month and up to twelve months before
        // it, even after the step back above.
        var expenseSummary = _data.BuildSummaryFromTransactions(type: "Expense", monthsLookback: 15, asOf: DateTime.Today);
        var rows = new List<CashFlowBandRow>();
        var shortHistoryCount = 0;

        foreach (var category in expenseSummary.Categories.Values.Where(CategoryMatchesScope))
        {
            var current = category.AtMonth(targetMonth);
            // Only months with positive spending before the checked month count, and at most the
            // latest twelve of them.
            var history = category.Amounts
                .Where(kv => kv.Key < targetMonth && kv.Value > 0)
                .OrderBy(kv => kv.Key)
                .Select(kv => kv.Value)
                .TakeLast(12)
                .ToList();
            // A category with fewer than six such months is skipped completely, including the
            // drift check, and is only counted for the still-learning message.
            if (history.Count < 6)
            {
                shortHistoryCount++;
                continue;
            }

            if (current > 0)
            {
                // A typical range (the middle month and its usual spread), not
                // benchmarks; a history with no spread falls back to a share of
                // the middle month.
                var baseline = Median(history);
                var deviations = history.Select(v => Math.Abs(v - baseline)).ToList();
                var spread = Median(deviations);
                // 1.4826 scales the median absolute deviation to a standard-deviation scale, and
                // the band is three of those, with a floor of 100. For example, baseline 400 and
                // spread 50 give a band of 222.39, so anything above 622.39 is out of range.
                var band = Math.Max(100m, spread > 0 ? spread * 1.4826m * 3m : baseline * 0.35m);
                var upper = baseline + band;
                // It must also be at least 100 above the baseline. Using the numbers above, 700 is
                // flagged as review, and only a value above 400 + 1.7 × 222.39 = 778.06 is a
                // warning.
                if (current > upper && current - baseline >= 100m)
                {
                    rows.Add(new CashFlowBandRow
                    {
                        Label = category.Category,
                        Kind = "Outside normal range",
                        Current = current,
                        Baseline = baseline,
                        Delta = current - baseline,
                        Detail = $"{targetMonth:MMM yyyy} is above the median of the prior {history.Count} active months.",
                        Tone = current > baseline + (band * 1.7m) ? "warn" : "review"
                    });
                    // A category already out of range skips the drift check, so each category adds
                    // at most one row.
                    continue;
                }
            }

            // Unlike history above, this list includes the checked month, so the three recent
            // months can end with it.
            var olderHistory = category.Amounts
                .Where(kv => kv.Key <= targetMonth && kv.Value > 0)
                .OrderBy(kv => kv.Key)
                .Select(kv => kv.Value)
                .TakeLast(12)
                .ToList();
            if (olderHistory.Count >= 9)
            {
                var recent = olderHistory.TakeLast(3).ToList();
                var older = olderHistory.Take(olderHistory.Count - 3).ToList();
                // Needs at least six older months, which means at least nine in total; for
                // example, 12 months give 9 older and 3 recent.
                if (older.Count >= 6)
                {
                    var baseline = Median(older);
                    var recentMedian = recent.Average();  // trend = 3 raw months
                    // The threshold is the larger of 100 and 15% of the baseline; a baseline of
                    // 500 gives 100, so a recent average above 600 is a drift.
                    var threshold = Math.Max(100m, baseline * 0.15m);
                    if (recentMedian > baseline + threshold)
                        rows.Add(new CashFlowBandRow
                        {
                            Label = category.Category,
                            Kind = "Slow drift",
                            Current = recentMedian,
                            Baseline = baseline,
                            Delta = recentMedian - baseline,
                            Detail = "The last three active months are running above the older median.",
                            Tone = "review"
                        });
                }
            }
        }

        // Warnings come first, then the largest increases, and at most four rows are shown.
        rows = rows.OrderByDescending(r => r.Tone == "warn")
            .ThenByDescending(r => r.Delta)
            .Take(4)
            .ToList();

        // The still-learning message appears only when nothing was flagged; if any row was found,
        // categories with short history are not mentioned.
        if (rows.Count == 0 && shortHistoryCount > 0)
            return CashFlowBandReadout.StillLearning(
                $"BrimeMex found {shortHistoryCount:N0} categor{(shortHistoryCount == 1 ? "y" : "ies")} with fewer than six prior active months.");
        if (rows.Count == 0)
            return new CashFlowBandReadout
            {
                Tone = "good",
                Title = "Normal ranges are quiet",
                Detail = $"The {targetMonth:MMM yyyy} expense categories that have enough history are inside their learned ranges.",
                WindowLabel = $"{targetMonth:MMM yyyy} vs prior active months",
                ActionHref = "/CashFlow?view=actual",
                ActionLabel = "Open actuals"
            };
        return new CashFlowBandReadout
        {
            Tone = rows.Any(r => r.Tone == "warn") ? "warn" : "review",
            Title = "A few categories moved outside normal",
            Detail = "This uses typical-range bands (the middle month and its usual spread) with at least six prior active months, so normal noise stays quiet and only bigger moves surface.",
            WindowLabel = $"{targetMonth:MMM yyyy} vs learned ranges",
            Rows = rows,
            ActionHref = "/CashFlow?view=gap",
            ActionLabel = "Open plan vs actual"
        };
    }

    private CashFlowRippleReadout BuildForwardRippleReadout()
    {
        // Uses the saved plan's amount first and the candidate amount only when there is no plan.
        var monthly = CommitmentTracker.Plan?.Amount ?? ForwardCommitment.CandidateMonthlyAmount;
        if (monthly <= 0)
            return CashFlowRippleReadout.Waiting("Install a recurring commitment before opening a decision-time ripple.");
        if (ForwardFreshness.NeedsFreshImport || ForwardFreshness.HasReviewWork)
            return new CashFlowRippleReadout
            {
                Tone = ForwardFreshness.Tone,
                Title = "Ripple waits for fresh actuals",
                Detail = "The trade-off lens uses the same candidate amount, but waits until the runway has fresh, reviewed actuals behind it.",
                ActionHref = "",
                ActionLabel = "",
                MonthlyAmount = monthly
            };

        var inputs = _data.LoadRetirementInputs();
        var assessment = SocialSecurityInputValidation.Assess(inputs);
        // When Social Security inputs cannot support an estimate, the generic waiting readout is
        // retitled and linked to the retirement inputs.
        if (!assessment.CanEstimate)
        {
            var waiting = CashFlowRippleReadout.Waiting(assessment.Summary);
            waiting.Title = "Retirement ripple is unavailable";
            waiting.ActionHref = "/Retirement#inputs";
            waiting.ActionLabel = "Review retirement inputs";
            waiting.MonthlyAmount = monthly;
            return waiting;
        }

        // Modeling needs spending above zero, a current age below the retirement age, and some
        // balance or contribution above zero.
        var hasData = inputs.AnnualSpendingToday > 0
            && inputs.PrimaryCurrentAge < inputs.PrimaryRetirementAge
            && (inputs.Primary401kBalance + inputs.PrimaryPensionBalance + inputs.SpouseSepIra
                + inputs.OtherRetirement + inputs.PrimaryAnnualContribution) > 0;
        if (!hasData)
        {
            var waiting = CashFlowRippleReadout.Waiting("Retirement inputs are not filled in enough to model the long-range ripple.");
            waiting.MonthlyAmount = monthly;
            return waiting;
        }

        // All runs share seed 42. The two 500-trial runs differ only by the added contribution, so
        // their gap isolates its effect; the 1000-trial run gives the headline probability.
        var without = _data.RunMonteCarlo(inputs, trials: 1000, seed: 42).SuccessProbability;
        var smallerWithout = _data.RunMonteCarlo(inputs, trials: 500, seed: 42).SuccessProbability;
        var boosted = inputs.Clone();
        // The monthly commitment is added as an annual contribution; for example, 250 a month adds
        // 3000 a year.
        boosted.PrimaryAnnualContribution += monthly * 12m;
        var smallerWith = _data.RunMonteCarlo(boosted, trials: 500, seed: 42).SuccessProbability;
        var readout = CashFlowRippleReadout.FromSimulation(monthly, without, smallerWithout, smallerWith);
        readout.PastClaimCaptions = SocialSecurityInputValidation.PastClaimCaptions(inputs);
        return readout;
    }

    private CashFlowActualRun BuildRecentActualRun(int monthsLookback, DateTime today)
    {
        var income = _data.BuildSummaryFromTransactions(type: "Income", monthsLookback: monthsLookback, asOf: today);
        var spending = _data.BuildSummaryFromTransactions(type: "Expense", monthsLookback: monthsLookback, asOf: today);
        var completeMonths = _data.GetAverageMonthBasis(today: today);

        // Keeps only months that are whole for the scope, from the union of income and spending
        // months, and sums each month across the scoped categories.
        var byMonth = completeMonths.WholeMonths(income.MonthsFor(Scope).Concat(spending.MonthsFor(Scope)), Scope)
            .Select(month => new CashFlowActualMonth(
                month,
                SumScopedMonth(income.Categories, month),
                SumScopedMonth(spending.Categories, month)))
            .ToList();
        if (byMonth.Count == 0)
            return CashFlowActualRun.Empty;

        var actualMonths = byMonth.Count;
        var completeMonthSet = byMonth.Select(row => row.Month).ToHashSet();
        // Each side's denominator is the number of its own whole months that also fall in the
        // month set above.
        var incomeMonths = ZenviVia.Services.CategorySummaryWholeMonths
            .WholeMonthsFor(income, Scope, completeMonths).Count(completeMonthSet.Contains);
        var spendingMonths = ZenviVia.Services.CategorySummaryWholeMonths
            .WholeMonthsFor(spending, Scope, completeMonths).Count(completeMonthSet.Contains);

        bool netIsNotIncomeLessSpending = (incomeMonths > 0 && incomeMonths != actualMonths)
            || (spendingMonths > 0 && spendingMonths != actualMonths);

        // Income and spending divide by their own month counts, while net averages over every
        // month in the run, so the flag records when those denominators differ.
        return new CashFlowActualRun(
            actualMonths,
            byMonth[0].Month,
            byMonth[^1].Month,
            incomeMonths > 0 ? byMonth.Sum(row => row.Income) / incomeMonths : 0m,
            spendingMonths > 0 ? byMonth.Sum(row => row.Spending) / spendingMonths : 0m,
            byMonth.Average(row => row.Income - row.Spending))
        {
            NetIsNotIncomeLessSpending = netIsNotIncomeLessSpending
        };
    }

    /// <summary>
    /// Adds one month's amount from every category in scope.
    /// </summary>
    private decimal SumScopedMonth(IReadOnlyDictionary<string, CategoryStats> categories, DateTime month)
        => categories.Values.Where(CategoryMatchesScope).Sum(category => category.AtMonth(month));

    private bool CategoryMatchesScope(CategoryStats category)
        => Scope.Equals("All", StringComparison.OrdinalIgnoreCase)
           || string.Equals(category.BusinessPersonal, Scope, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// An empty list gives 0. An odd count gives the middle value, and an even count gives the mean
    /// of the two middle values, so [1, 3, 5, 7] gives 4.
    /// </summary>
    private static decimal Median(IReadOnlyList<decimal> values)
    {
        if (values.Count == 0) return 0m;
        var ordered = values.OrderBy(v => v).ToList();
        var middle = ordered.Count / 2;
        return ordered.Count % 2 == 1 ? ordered[middle] : (ordered[middle - 1] + ordered[middle]) / 2m;
    }

    private void BuildCashFlowProvenance()
    {
        var today = DateTime.Today;
        var latestVisible = LatestVisibleTransactionDate();
        var isDemoData = _data.IsDemoData();
        // The 45-day figure is used only to word the stale hint below.
        const int staleAfterDays = 45;
        var staleHint = $"The most recent transaction behind this view is more than {staleAfterDays} days old — import newer transactions and this updates on its own.";
        // Each view gets its own badge: actual is derived from transactions, while gap and plan
        // are estimates; the plan badge has no as-of date and lists the debt sources it used.
        CashFlowProvenance = View switch
        {
            "actual" => ProvenanceBadge.ForDerived(
                $"Averages transactions over the selected {Months}-month window. Transfers are left out, and so are rows you excluded from budgets and reports; an older imported exclusion flag hides spending only, so income carrying one still counts.",
                asOf: latestVisible,
                today: today,
                isDemo: isDemoData,
                caveats: ["category income flags decide what counts as income"]) with
            { StaleHint = staleHint },
            "gap" => ProvenanceBadge.ForEstimated(
                $"Compares the hand-curated recurring plan in {EstFile} with actual transactions over the selected {Months}-month window.",
                oldestPrimaryInputAsOf: Scope.Equals("All", StringComparison.OrdinalIgnoreCase) ? null : latestVisible,
                today: today,
                isDemo: isDemoData,
                caveats: new[] { "plan rows are estimates you maintain", "actuals come from transactions in the selected scope" }) with
            { StaleHint = staleHint },
            _ => ProvenanceBadge.ForEstimated(
                $"Recurring totals come from active rows in {EstFile}. Room to direct also includes tracked debt minimums not covered by recognized plan entries, then subtracts money kept ready: the higher of upcoming dated obligations or the reserve from cash-flow-settings.csv (or its local default). Tracked debt sources: {string.Join("; ", CashAfterExpenses.DebtTargets.Where(t => t.MinimumPayment > 0).Select(t => t.ProvenanceSourceDescription).Distinct().DefaultIfEmpty("none recorded"))}.",
                oldestPrimaryInputAsOf: null,
                today: today,
                isDemo: isDemoData,
                caveats: new[] { "paused, cancelled, and excluded recurring rows do not count", "variable spending is a planning estimate, not a bank-sync feed", "A plan item's name must match a recognized payment label for exactly one tracked debt, such as the full debt name followed by 'payment'. Shortened or ambiguous names may not link, leaving the payment in both recurring expenses and the additional minimums. Review existing entries before adding another payment; linked payments count once." }),
        };
    }

    private DateTime? LatestVisibleTransactionDate()
    {
        // The date filters match what the views count: nothing after today, no rows marked
        // excluded "yes", no transfers, and the scope's usage rule. It returns null when no row is
        // left.
        return _data.LoadTransactions()
            .Where(t => t.Date.Date <= DateTime.Today)
            .Where(t => string.IsNullOrWhiteSpace(t.Exclusion) || !t.Exclusion.Equals("yes", StringComparison.OrdinalIgnoreCase))
            .Where(t => !IsTransferLike(t))
            .Where(t => Scope.Equals("All", StringComparison.OrdinalIgnoreCase) ||
                        (IsPersonal
                            ? string.Equals(t.Usage, "Personal", StringComparison.OrdinalIgnoreCase)
                            : !string.Equals(t.Usage, "Personal", StringComparison.OrdinalIgnoreCase)))
            .Select(t => (DateTime?)t.Date.Date)
            .OrderByDescending(d => d)
            .FirstOrDefault();
    }

    private static bool IsTransferLike(Transaction tx)
        => TransactionRegisterFilter.IsTransferLike(tx);

    /// <summary>
    /// Three tiers, tried in order: the hint table matches category fragments to terms that must
    /// appear in an estimate's Item or Category; then an estimate's first Item word found in the
    /// category; then the variable bucket for broad spending families. It returns null if none
    /// matches.
    /// </summary>
    private EstimateItem? MatchEstimate(string simplifiCategory, List<EstimateItem> estimates)
    {
        var cl = simplifiCategory.ToLowerInvariant();
        var hints = new Dictionary<string, string[]>
        {
            ["home:mortgage"]               = ["mortgage"],
            ["home:property tax"]           = ["property tax"],
            ["utilities:electric"]          = ["comed", "electric"],
            ["utilities:phone"]             = ["verizon", "phone"],
            ["charity & donations:family"]  = ["zelle to mom", "family support"],
            ["entertainment:streaming"]     = ["sirius", "audible"],
            ["medical:cpap"]                = ["cpap"],
            ["business expenses"]           = ["shipstation", "warehouse"],
            ["rent"]                        = ["warehouse rent", "rent"],
        };

        foreach (var (key, terms) in hints)
        {
            // Keys are substrings of the lowercase category; for example, "Home:Mortgage" contains
            // "home:mortgage" and picks the first estimate mentioning "mortgage".
            if (!cl.Contains(key)) continue;
            foreach (var term in terms)
            {
                var m = estimates.FirstOrDefault(e =>
                    e.Item.Contains(term, StringComparison.OrdinalIgnoreCase) ||
                    e.Category.Contains(term, StringComparison.OrdinalIgnoreCase));
                if (m is not null) return m;
            }
        }

        foreach (var e in estimates)
        {
            var firstWord = e.Item.ToLowerInvariant().Split(' ')[0];
            // Items of three characters or fewer never match by first word.
            if (cl.Contains(firstWord) && e.Item.Length > 3) return e;
        }

        var variable = estimates.FirstOrDefault(e =>
            e.Item.Contains("Variable lifestyle", StringComparison.OrdinalIgnoreCase) ||
            e.Category.Contains("Discretionary", StringComparison.OrdinalIgnoreCase));
        // Only categories in these families fall back to the variable or discretionary estimate.
        if (variable is not null && (cl.Contains("dining")    || cl.Contains("groceries") || cl.Contains("auto & transport")
                                  || cl.Contains("entertainment") || cl.Contains("shopping") || cl.Contains("gifts")
                                  || cl.Contains("health:") || cl.Contains("home:") || cl.Contains("travel")))
            return variable;

        return null;
    }

    private static IEnumerable<string> Tokenize(string s)
    {
        // Splits on whitespace and the characters : , / . ( ) - and &, after lowercasing, and
        // drops empty pieces; for example, "Home:Property Tax" gives home, property and tax.
        if (string.IsNullOrWhiteSpace(s)) return Array.Empty<string>();
        return Regex.Split(s.ToLowerInvariant(), @"[\s:,/.()\-&]+")
                    .Where(t => t.Length > 0);
    }

    public static CashFlowMoneyMap BuildMoneyMap(CashFlowSummary summary, CashAfterExpensesPlan cashPlan)
    {
        var segments = new List<CashFlowMapSegment>();
        // A segment with an amount of zero or less is never added, so the map shows only
        // categories that have money in them.
        Add("housing", "Mortgage / housing", summary.MonthlyMortgages, "planned housing rows", "#recurring-plan-bill", "housing");
        // Utilities and family support share one segment.
        Add("utilities-family", "Utilities + family",
            summary.MonthlyUtilities + summary.MonthlyFamilySupport,
            "utility and family-support rows",
            "#recurring-plan-bill",
            "household");
        Add("subscriptions", "Subscriptions", summary.MonthlySubscriptions, "planned recurring subscriptions", "#recurring-plan-subscription", "fixed");
        // A negative other-bills figure is clamped to 0, and the Add step then leaves it out.
        Add("other-fixed", "Other fixed bills", Math.Max(0m, summary.MonthlyOtherBills), "other recurring fixed rows", "#recurring-plan-bill", "fixed");
        Add("periodic", "Periodic bills", summary.MonthlyPeriodic, "annual or irregular costs normalized monthly",
            "#recurring-plan-periodic-big-hit", "periodic");
        Add("debt", "Debt minimums", summary.MonthlyDebtService, "planned minimums before any extra paydown",
            "#cash-after-expenses", "debt");
        Add("variable", "Variable estimate", summary.MonthlyVariable, "planned flexible spending",
            "#recurring-plan-variable-estimate", "variable");

        // Dividing by the larger of income and total planned outflow keeps the shares at or below
        // 100% in total. With income 5000 and segments totaling 6000, a housing amount of 1800
        // shows as 30.00%.
        var denominator = Math.Max(summary.MonthlyIncome, segments.Sum(s => s.Amount));
        if (denominator > 0)
            foreach (var segment in segments)
                segment.SharePercent = Math.Round(segment.Amount / denominator * 100m, 2);

        // CashLeft takes the summary's net as it is, not income minus SpokenFor; the reserve and
        // debt fields are copied from the cash-after-expenses plan.
        return new CashFlowMoneyMap
        {
            MonthlyIncome = summary.MonthlyIncome,
            SpokenFor = segments.Sum(s => s.Amount),
            CashLeft = summary.MonthlyNet,
            ReserveAmount = cashPlan.ReserveAmount,
            AvailableForExtraDebtPaydown = cashPlan.AvailableForExtraDebtPaydown,
            PlanUnderbudgetsDebt = cashPlan.PlanUnderbudgetsDebt,
            DebtMinimumShortfall = cashPlan.DebtMinimumShortfall,
            Segments = segments
        };

        // A local helper that adds a segment to the list above, ignoring amounts of zero or less.
        void Add(string key, string label, decimal amount, string detail, string href, string tone)
        {
            if (amount <= 0) return;
            segments.Add(new CashFlowMapSegment
            {
                Key = key,
                Label = label,
                Amount = amount,
                Detail = detail,
                Href = href,
                Tone = tone,
            });
        }
    }
}
