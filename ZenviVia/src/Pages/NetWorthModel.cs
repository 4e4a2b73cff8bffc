using ZenviVia.Core;
using ZenviVia.Services;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace ZenviVia.Pages;

// Shape of GET /NetWorth.
public class NetWorthModel : PageModel
{
    private readonly DataService _data;

    public NetWorthModel(DataService data) { _data = data; }

    public NetWorthHistory History { get; private set; } = new();
    public List<AccountHistory> TopGainers { get; private set; } = new();
    public List<AccountHistory> TopDecliners { get; private set; } = new();
    public List<AccountHistory> Big12MoMovers { get; private set; } = new();
    public DataService Data => _data;

    // Stanley-Danko liquid-assets benchmark (OnGet)
    public StanleyDankoBenchmark Benchmark { get; private set; } = null!;

    public ProvenanceInfo NetWorthProvenance { get; private set; } = null!;

    // Reconciles the net-worth dashboard's accounts total with the card totals.
    public NetWorthTieOut TieOut { get; private set; } = null!;

    // Accounts that carry a real balance but whose Type isn't recognized by the
    // top-level bucketing, so they are left out of the Assets/Liabilities split.
    public List<(string Name, decimal Balance)> LeftOutAccounts { get; private set; } = new();

    public void OnGet()
    {
        // These run before the trend loads so the history read below reflects the migrated data;
        // order follows the calls as listed.
        _data.MigrateNetWorthHistoryFromSimplifi();
        _data.MigrateSimplifiPerAccountHistory();
        _data.ReattributeSimplifiHistory();
        _data.FixSimplifiHistorySigns();

        History = _data.LoadNetWorthTrend();

        // --- Live totals for the current month ---
        var accountsSummary = _data.GetAccountsSummary();
        var cardSummary = _data.GetCreditCardSummary();
        NetWorthProvenance = ProvenanceBadge.ForAccountRows(
            accountsSummary.Rows.Where(r => DataService.CountsTowardNetWorth(r.GetValueOrDefault("Type"))),
            DateTime.Today, _data.IsDemoData(), "net worth",
            "Credit-card balances come from the card tracker. Current month uses today's live account/card readings; prior months are saved snapshots, including any carry-forward rows until you verify the month.");
        // Business totals are deliberately left out of these figures.
        decimal liquid = accountsSummary.LiquidTotal;
        decimal retirement = accountsSummary.RetirementTotal;
        decimal realEstate = accountsSummary.RealEstateTotal;
        decimal mortgage = accountsSummary.LoanTotal;
        // NOT accountsSummary.BusinessTotal — business assets stay out of personal net worth.
        decimal card = cardSummary.TotalBalance;
        // Liabilities are summed as positive amounts here and negated when stored on a month row.
        decimal liabilitiesCC = mortgage + card;
        decimal totalAssets = liquid + retirement + realEstate;
        // Example: liquid 10,000 + retirement 50,000 + real estate 300,000 − (mortgage 200,000 +
        // cards 5,000) = 155,000.
        decimal totalNetWorth = totalAssets - liabilitiesCC;

        TieOut = _data.BuildNetWorthTieOut(accountsSummary, cardSummary);

        // Accounts that carry a real balance but whose Type isn't recognized by the
        // top-level bucketing.
        LeftOutAccounts = accountsSummary.Rows
            .Where(r => !string.IsNullOrWhiteSpace(r.GetValueOrDefault("Account Name")) && !string.IsNullOrWhiteSpace(r.GetValueOrDefault("Balance")))
            .Where(r =>
            {
                // A missing Type is treated as "" so the prefix checks below never see null.
                string t = r.GetValueOrDefault("Type") ?? "";
                return !DataService.CountsTowardNetWorth(t)
                    && !t.StartsWith("Business",   StringComparison.OrdinalIgnoreCase)
                    && !ZenviVia.Services.Account.IsCreditCardShape(t)
                    && !t.StartsWith("Retirement", StringComparison.OrdinalIgnoreCase)
                    && !t.StartsWith("Reference",  StringComparison.OrdinalIgnoreCase);
            })
            .Select(r => (r.GetValueOrDefault("Account Name", "").Trim(), _data.ParseMoney(r.GetValueOrDefault("Balance"))))
            .Where(r => r.Item2 != 0m)
            .ToList();

        // --- STANLEY-DANKO BENCHMARK CALCULATION ---
        var plan = _data.LoadRetirementInputs();
        // The benchmark uses the live net worth computed above, not the last saved snapshot.
        Benchmark = ZenviVia.Services.BenchmarkService.StanleyDankoForAge(plan.PrimaryCurrentAge, plan.AnnualHouseholdIncome, totalNetWorth);

        // Months are keyed by their first day, so the lookup matches only a first-of-month date.
        DateTime currentMonth = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        var existingMonth = History.MonthlyTotals.FirstOrDefault(m => m.Month == currentMonth);

        if (existingMonth != null)
        {
            // Sync the ledger with calculated values to ensure math accuracy
            existingMonth.Assets = totalAssets;
            // Liabilities are stored negative on month rows.
            existingMonth.Liabilities = -liabilitiesCC;
            existingMonth.NetWorth = totalNetWorth;
        }
        else
        {
            History.MonthlyTotals.Add(new NetWorthMonth
            {
                Month = currentMonth,
                Assets = totalAssets,
                Liabilities = -liabilitiesCC,
                NetWorth = totalNetWorth
            });
            // The month list and totals are re-sorted so the new current month is not left out of
            // chronological order.
            if (!History.Months.Contains(currentMonth)) { History.Months.Add(currentMonth); History.Months.Sort(); }
            History.MonthlyTotals = History.MonthlyTotals.OrderBy(m => m.Month).ToList();
        }

        // Drives both "Recent net-worth movers" (MoM) and "Biggest 12-month movers" (YoY)
        // off the same set of accounts, including every tracked card that has history.
        var trackedCards = _data.TrackedCardAccountIdsWithHistory();
        // Chart accounts use the same filter as the net-worth rule so the movers match the totals.
        var accountsForCharts = History.AccountSeries.Values
            .Where(a => CountsTowardPersonalNetWorth(a, trackedCards))
            .ToList();
        // Accounts under 50 in both the latest and previous balance are ignored as noise for the
        // monthly movers.
        var significant = accountsForCharts.Where(a => Math.Abs(a.Latest) > 50m || Math.Abs(a.Previous) > 50m).ToList();
        TopGainers = significant.Where(a => a.MoMNetWorthEffect > 0).OrderByDescending(a => a.MoMNetWorthEffect).Take(5).ToList();
        TopDecliners = significant.Where(a => a.MoMNetWorthEffect < 0).OrderBy(a => a.MoMNetWorthEffect).Take(5).ToList();
        // The 12-month list takes the eight largest absolute changes over 1,000, gains and losses
        // together.
        Big12MoMovers = accountsForCharts
            .Where(a => Math.Abs(a.YearNetWorthEffect) > 1000m)
            .OrderByDescending(a => Math.Abs(a.YearNetWorthEffect))
            .Take(8)
            .ToList();
    }

    /// <summary>
    /// Whether a per-account net-worth series feeds the personal net worth charts.
    /// Excludes closed accounts and business accounts; credit-card-shaped accounts count
    /// only when they are in the given set of tracked card account ids.
    /// </summary>
    internal static bool CountsTowardPersonalNetWorth(ZenviVia.Core.AccountHistory series, IReadOnlySet<int> trackedCardAccountIds)
    {
        if (series.Closed || IsBusinessSeries(series)) return false;
        // LegacyType, when set, overrides AccountType for the net-worth check; the card check
        // still uses AccountType.
        string liveType = string.IsNullOrEmpty(series.LegacyType) ? series.AccountType : series.LegacyType;
        return ZenviVia.Services.DataService.CountsTowardNetWorth(liveType)
            || (ZenviVia.Services.Account.IsCreditCardShape(series.AccountType) && trackedCardAccountIds.Contains(series.AccountId));
    }

    public static bool IsBusinessSeries(ZenviVia.Core.AccountHistory series)
        => series.AccountType.StartsWith("Business", StringComparison.OrdinalIgnoreCase)
        || series.LegacyType.StartsWith("Business", StringComparison.OrdinalIgnoreCase);
}
