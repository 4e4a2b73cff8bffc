/*
 * Builds a seven-day snapshot of household money for the weekly digest page. OnGet loads the whole
 * ledger and narrows it to the window. It then drops excluded, business and transfer-like rows
 * before it fills the totals, top categories, largest rows and left-out counts. Next it pulls
 * account balance deltas, anomalies, new payees, budget and goal alerts and a greeting from
 * DataService. BuildNarrative runs last because it reads those already-set properties to write one
 * HTML-bearing paragraph.
 */
using System.Net;
using System.Text;
using ZenviVia.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace ZenviVia.Pages;

public class WeeklyDigestModel(DataService data) : PageModel
{
    private readonly DataService _data = data;

    public DateTime From { get; private set; }
    public DateTime To { get; private set; }
    public int DaysCovered { get; private set; }

    public decimal TotalSpent { get; private set; }
    public decimal TotalIncome { get; private set; }
    /// <summary>
    /// Positive when more came in than went out, e.g. income 1,200 and spent 900 give 300.
    /// </summary>
    public decimal NetCashFlow => TotalIncome - TotalSpent;
    public decimal NetWorthDelta { get; private set; }
    /// <summary>
    /// OnGet always overwrites this with the span described from the counted accounts' prior
    /// balance dates.
    /// </summary>
    public string NetWorthChangeWindow { get; private set; } = "lately";
    public int TransactionCount { get; private set; }

    /// <summary>
    /// Business-account transactions dated in the window. The weekly digest covers
    /// <em>your</em> money, so rows classified as business are left out of the totals and
    /// disclosed rather than mixed in with household spend.
    /// </summary>
    public int BusinessTransactionCount { get; private set; }
    /// <summary>
    /// Household transfer/draw/card-payment rows in the window left out of the totals.
    /// </summary>
    public int HouseholdMovesLeftOut { get; private set; }
    /// <summary>
    /// Rows the user flagged excluded in the window.
    /// </summary>
    public int ExcludedLeftOut { get; private set; }
    public List<WeeklyCategorySpend> TopCategories { get; private set; } = new();
    public List<Transaction> LargestTransactions { get; private set; } = new();
    public List<AccountDelta> AccountDeltas { get; private set; } = new();
    public List<string> NewPayeesThisWeek { get; private set; } = new();
    public List<TransactionAnomaly> Anomalies { get; private set; } = new();
    public List<BudgetStatus> BudgetAlerts { get; private set; } = new();
    public List<GoalProgress> GoalAlerts { get; private set; } = new();

    /// <summary>Friendly greeting shown above the "Here's your week" headline. Null-safe.</summary>
    public string Greeting { get; private set; } = "";

    /// <summary>
    /// Two-to-three sentence prose paragraph summarizing the week.
    /// </summary>
    public string NarrativeSummary { get; private set; } = "";
    /// <summary>True when there's any ledger transaction at all, so an empty period reads as "no activity in this history" rather than "no bank data".</summary>
    public bool LedgerHasTransactions { get; private set; }

    /// <summary>Saved-report URL that opens the Transactions register to this snapshot's window.</summary>
    public string WeekTransactionsHref => SavedReportLinks.Transactions(
        null, null, null, null, From, To, null, null, ExcludedLeftOut > 0, false, null, null);

    /// <summary>Where the headline money-in/out numbers came from. Null when there's nothing in the window.</summary>
    public ProvenanceInfo? NetProvenance { get; private set; }

    public void OnGet()
    {
        To = DateTime.Today;
        DaysCovered = 7;
        // Both ends are inclusive, so subtracting DaysCovered - 1 gives exactly seven dates, e.g.
        // To on the 10th gives From on the 4th.
        From = To.AddDays(-(DaysCovered - 1));

        var all = _data.LoadTransactions();
        // Checked against the whole ledger, not the window, so an empty week can still be told
        // apart from an empty ledger.
        LedgerHasTransactions = all.Count > 0;
        // Comparing t.Date.Date matters because To is midnight today; a row timed 15:00 today
        // would otherwise fall outside the window.
        var inWindow0 = all.Where(t => t.Date.Date >= From && t.Date.Date <= To).ToList();
        var inWindow = inWindow0.Where(t => !TransactionRegisterFilter.IsExcluded(t)).ToList();
        ExcludedLeftOut = inWindow0.Count - inWindow.Count;
        // Counted after exclusion, so an excluded business row shows up only in ExcludedLeftOut
        // and is never counted twice.
        BusinessTransactionCount = inWindow.Count(t => !TransactionRegisterFilter.IsPersonal(t));
        // Owner draws, inter-account moves and card payments are left out of the totals
        // rather than mixed into money-in/out.
        HouseholdMovesLeftOut = inWindow.Count(t => TransactionRegisterFilter.IsPersonal(t) && TransactionRegisterFilter.IsTransferLike(t));
        // Despite the name, this keeps both income and spending rows, as long as they are personal
        // and not transfer-like.
        var householdSpending = inWindow
            .Where(TransactionRegisterFilter.IsPersonal)
            .Where(t => !TransactionRegisterFilter.IsTransferLike(t))
            .ToList();
        // Only these rows count, so a window holding only business or transfer rows gives zero and
        // triggers the narrative's empty message.
        TransactionCount = householdSpending.Count;

        // The money-out sum is negated so spending shows as a positive figure when those amounts
        // are negative, as the Amount < 0 filter below treats them, e.g. -40 and -60 give 100.
        TotalSpent = -householdSpending
            .Where(TransactionRegisterFilter.CountsAsMoneyOut)
            .Sum(t => t.Amount);
        TotalIncome = householdSpending
            .Where(TransactionRegisterFilter.CountsAsMoneyIn)
            .Sum(t => t.Amount);

        // The guard is required because Max throws on an empty sequence; asOf is the latest row's
        // date.
        if (householdSpending.Count > 0)
            NetProvenance = ProvenanceBadge.ForDerived(
                "Money in minus money out for household transactions dated in the last 7 days, today included. Business money, transfers between your accounts, owner's draws, card payments and rows you've excluded are left out. Money in and money out net together, so they aren't broken out into source rows.",
                asOf: householdSpending.Max(t => t.Date), today: DateTime.Today, isDemo: _data.IsDemoData());

        // Spending rows are grouped case-insensitively, so "Groceries" and "groceries" merge, and
        // uncategorized rows pool under one label. Each group's negative sum is made positive, and
        // at most five groups are kept, largest first.
        TopCategories = householdSpending
            .Where(t => t.Amount < 0)
            .GroupBy(t => DataService.IsUncategorized(t) ? "Uncategorized" : t.Category, StringComparer.OrdinalIgnoreCase)
            .Select(g => new WeeklyCategorySpend
            {
                Category = g.Key,
                Spent = Math.Abs(g.Sum(t => t.Amount)),
                Count = g.Count()
            })
            .OrderByDescending(c => c.Spent)
            .Take(5)
            .ToList();

        // Rows are ranked by absolute amount, so a large deposit competes with large charges for
        // the seven slots.
        LargestTransactions = householdSpending
            .OrderByDescending(t => Math.Abs(t.Amount))
            .Take(7)
            .ToList();

        AccountDeltas = _data.GetAccountBalanceDeltas(DaysCovered);
        NetWorthDelta = ComputeNetWorthDelta(AccountDeltas);
        // The headline names the span its delta actually covers, taken from each
        // counted account's prior balance date.
        var changeWindowStarts = AccountDeltas
            .Where(d => d.DeltaAmount.HasValue && d.PriorAsOf.HasValue && d.CountsTowardNetWorthMove)
            .Select(d => d.PriorAsOf!.Value)
            .ToList();
        NetWorthChangeWindow = DataService.DescribeChangeWindow(changeWindowStarts, To);

        var pulse = _data.GetTransactionPulse(asOf: To);
        Anomalies = pulse.Anomalies;
        NewPayeesThisWeek = pulse.RecentNewPayees;

        // At most four alerts, kept in the order ComputeBudgetStatuses returns them.
        BudgetAlerts = _data.ComputeBudgetStatuses(To)
            .Where(b => b.IsOverBudget || b.IsOnPaceToOverspend)
            .Take(4)
            .ToList();

        // A goal is kept when it is measurable and either finished or pace-able but off track, up
        // to four.
        GoalAlerts = _data.ComputeGoalProgresses()
            .Where(g => g.IsMeasurable && (g.IsComplete || (g.CanBePaced && !g.IsOnTrack)))
            .Take(4)
            .ToList();

        var partners = _data.LoadPartners();
        // The first partner with role "primary" (any case) is preferred, then any first partner;
        // with no partners or a blank ShortName the greeting has no name.
        var primary = partners.FirstOrDefault(p => string.Equals(p.Role, "primary", StringComparison.OrdinalIgnoreCase))
                      ?? partners.FirstOrDefault();
        var firstName = primary?.ShortName;
        Greeting = string.IsNullOrWhiteSpace(firstName)
            ? "Here's your week."
            : $"Here's your week, {firstName}.";

        // Must stay last, because the narrative reads every property set above.
        NarrativeSummary = BuildNarrative();
    }

    private static decimal ComputeNetWorthDelta(IEnumerable<AccountDelta> deltas) => AccountDelta.SumNetWorthMove(deltas);

    private string BuildNarrative()
    {
        var sb = new StringBuilder();

        if (TransactionCount == 0)
        {
            // This early return skips the net-worth and alert sentences even when those have data.
            return "No transactions in this window yet — your week fills in here as soon as some land.";
        }

        // Example: income 1,200 and spent 900 give "you kept $300 on net"; income 500 and spent
        // 800 give "spent down $300". If both totals are zero, no opening sentence is written.
        if (TotalIncome > 0 && TotalSpent > 0)
        {
            var direction = NetCashFlow >= 0 ? "kept" : "spent down";
            var netPhrase = Math.Abs(NetCashFlow).ToString("C0");
            sb.Append(
                $"Over the past {DaysCovered} days, {TotalIncome.ToString("C0")} came in and {TotalSpent.ToString("C0")} went out — " +
                $"you {direction} {netPhrase} on net. ");
        }
        else if (TotalSpent > 0)
        {
            sb.Append(
                $"Over the past {DaysCovered} days, {TotalSpent.ToString("C0")} went out across {TransactionCount} transaction{(TransactionCount == 1 ? "" : "s")}. ");
        }
        else if (TotalIncome > 0)
        {
            sb.Append(
                $"Over the past {DaysCovered} days, {TotalIncome.ToString("C0")} came in. Light spending week. ");
        }

        if (TopCategories.Count > 0)
        {
            var top = TopCategories[0];
            // Category text is HTML-encoded because the paragraph carries its own <strong> markup
            // around ledger text.
            sb.Append($"Biggest spending area was <strong>{WebUtility.HtmlEncode(top.Category)}</strong> at {top.Spent.ToString("C0")}");
            if (TopCategories.Count >= 2)
                sb.Append($", then {WebUtility.HtmlEncode(TopCategories[1].Category)} ({TopCategories[1].Spent.ToString("C0")})");
            sb.Append(". ");
        }

        // Moves of 100 or less are left out, e.g. -85 is skipped, while -250 reads "down $250".
        if (Math.Abs(NetWorthDelta) > 100m)
        {
            var direction = NetWorthDelta > 0 ? "up" : "down";
            sb.Append($"Net worth moved <strong>{direction} {Math.Abs(NetWorthDelta).ToString("C0")}</strong> across your tracked accounts {NetWorthChangeWindow}. ");
        }

        var overBudget = BudgetAlerts.Count(b => b.IsOverBudget);
        // Exactly one closing sentence is chosen: over-budget first, then an anomaly, then two or
        // more new payees, then a calm default.
        if (overBudget > 0)
        {
            var first = BudgetAlerts.First(b => b.IsOverBudget);
            sb.Append($"Worth a look: you're over your {WebUtility.HtmlEncode(first.Category)} budget for the month ({first.MtdSpend.ToString("C0")} vs {first.MonthlyTarget.ToString("C0")} target).");
        }
        else if (Anomalies.Count > 0)
        {
            var a = Anomalies[0];
            // RatioVsTypical is shown with at most one decimal, e.g. 3.0 prints as 3.
            sb.Append($"One charge to glance at: {WebUtility.HtmlEncode(a.Payee)} at {a.Amount.ToString("C2")}, which is {a.RatioVsTypical:0.#}× the typical {a.Typical.ToString("C2")} for that merchant.");
        }
        else if (NewPayeesThisWeek.Count >= 2)
        {
            // A single new payee is not enough and falls through to the default line.
            sb.Append($"{NewPayeesThisWeek.Count} new merchants showed up this week — worth a glance if any look like a new subscription.");
        }
        else
        {
            sb.Append("Nothing unusual flagged this week.");
        }

        return sb.ToString();
    }
}

/// <summary>
/// Holds one row of the top-categories list, where Spent is the category's outflow as a positive
/// amount and Count is its number of rows.
/// </summary>
public class WeeklyCategorySpend
{
    public string Category { get; set; } = "";
    public decimal Spent { get; set; }
    public int Count { get; set; }
}
