using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using ZenviVia.Services;
using ZenviVia.Core;

namespace ZenviVia.Pages;

public class TrendsModel(DataService data) : PageModel
{
  private readonly DataService _data = data;

  /// <summary>
  /// Months of history to include, bound from the query string (?months=).
  /// Defaults to 24. A value below 1 falls back to 24, and a value above 120 is capped at 120.
  /// </summary>
  [BindProperty(SupportsGet = true)]
  public int Months { get; set; } = 24;

  public NetWorthHistory NetWorth { get; private set; } = new();
  public CategorySummary Spending { get; private set; } = new();
  public CategorySummary Income { get; private set; } = new();
  public List<CategoryStats> TopPersonalCategories { get; private set; } = [];
  public List<CategoryStats> TopBusinessCategories { get; private set; } = [];
  /// <summary>Averaging basis used by the averages on this page.</summary>
  public AverageMonthBasis AverageBasis { get; private set; } = new(DateTime.Today, null, null);
  /// <summary>Whole-month average of one stream on the current averaging basis.</summary>
  public decimal IncomeAverage(CategoryStats stream) =>
    CategorySummaryWholeMonths.WholeMonthOwnAverage(stream, AverageBasis).Monthly;
  /// <summary>How many months that average is based on, for the card footer.</summary>
  public int IncomeAverageMonths(CategoryStats stream) =>
    CategorySummaryWholeMonths.WholeMonthOwnAverage(stream, AverageBasis).Months;
  /// <summary>Short sentence about months left out of one scope, for an average's card footer; empty when none were.</summary>
  public string PartMonthsNote(string scope, IEnumerable<DateTime> months) => AverageBasis.LeftOutSentence(months, scope);
  /// <summary>The left-out-months note for the Personal and Business income averages, combined.</summary>
  public string IncomePartMonthsNote()
  {
    var parts = new[] { "Personal", "Business" }
      .Select(scope => (scope, sentence: PartMonthsNote(scope, Income.MonthsFor(scope))))
      .Where(n => n.sentence.Length > 0)
      .ToList();
    // Neither Personal nor Business income left out any months, so the footer gets no note.
    if (parts.Count == 0) return "";
    // When both scopes left out the same months, the sentence is shown once rather than twice with
    // a scope label on each.
    if (parts.Select(n => n.sentence).Distinct().Count() == 1) return parts[0].sentence;
    return string.Join(" ", parts.Select(n => $"{n.scope}: {n.sentence}"));
  }

  /// <summary>Exposes the data service to the page.</summary>
  public DataService Data => _data;

  // True when at least one month records nonzero assets or liabilities.
  public bool HasNetWorthTrendData { get; private set; }
  public bool HasPersonalSpendingTrendData => TopPersonalCategories.Count > 0;
  public bool HasBusinessSpendingTrendData => TopBusinessCategories.Count > 0;
  public bool HasIncomeTrendData => Income.Categories.Count > 0;
  /// <summary>
  /// 401(k) activity alone is enough to show the page, even when there is no net worth, spending or
  /// income.
  /// </summary>
  public bool HasAnyTrendData => HasNetWorthTrendData || HasPersonalSpendingTrendData
    || HasBusinessSpendingTrendData || HasIncomeTrendData || K401.HasData;

  public Retirement401kActivity K401 { get; private set; } = new();

  public void OnGet()
  {
    _data.MigrateNetWorthHistoryFromSimplifi();
    NetWorth = _data.LoadNetWorthTrend();

    // Merge the live Accounts position into the current month, without writing the history file.
    var acc = _data.GetAccountsSummary();
    var cc = _data.GetCreditCardSummary();
    var liveRealEstate = acc.RealEstateTotal;
    // The live figures come from the Accounts and credit card summaries. For example, 10,000
    // liquid, 50,000 retirement, 300,000 real estate, 200,000 in loans and 2,000 in card balances
    // give assets of 360,000, liabilities of 202,000 and net worth of 158,000.
    var liveAssets = acc.LiquidTotal + acc.RetirementTotal + liveRealEstate;
    var liveLiabilities = acc.LoanTotal + cc.TotalBalance;
    var liveNetWorth = liveAssets - liveLiabilities;
    // History rows are keyed by the first of the month at midnight, so this has to match that form
    // exactly for the lookup to find the row.
    var currentMonth = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
    var existingRow = NetWorth.MonthlyTotals.FirstOrDefault(m => m.Month == currentMonth);
    // An existing row for this month is overwritten in memory only. The live position wins over
    // whatever was saved for this month.
    if (existingRow != null)
    {
      existingRow.Assets = liveAssets;
      existingRow.Liabilities = -liveLiabilities;  // sign convention: liabilities is negative
      existingRow.NetWorth = liveNetWorth;
    }
    else
    {
      NetWorth.MonthlyTotals.Add(new NetWorthMonth
      {
        Month = currentMonth,
        Assets = liveAssets,
        Liabilities = -liveLiabilities,
        NetWorth = liveNetWorth
      });
      // The new month was appended at the end, so the list is re-sorted to keep the months in
      // ascending order for the chart.
      NetWorth.MonthlyTotals = [.. NetWorth.MonthlyTotals.OrderBy(m => m.Month)];
    }
    // A snapshot only counts as data when it records actual assets or liabilities.
    HasNetWorthTrendData = NetWorth.MonthlyTotals.Any(m => m.Assets != 0 || m.Liabilities != 0);
    K401 = _data.Load401kActivity();

    // The clamp runs after the net worth load, so it only limits the transaction summaries. For
    // example, ?months=0 becomes 24 and ?months=500 becomes 120.
    if (Months < 1) Months = 24;
    if (Months > 120) Months = 120;

    Spending = _data.BuildSummaryFromTransactions("Expense", Months, null, true, null);
    Income = _data.BuildSummaryFromTransactions("Income", Months, null, true, null);

    // Averaging basis as of today.
    AverageBasis = _data.GetAverageMonthBasis(DateTime.Today);

    // Whole-month spending stats, on the same basis as the averages.
    var groupStats = CategorySummaryWholeMonths.WholeMonthSpendingStats(Spending, AverageBasis);

    // Personal matching ignores case, and uncategorized spending is left out so it cannot fill a
    // top slot. Only the 12 largest by total are kept.
    TopPersonalCategories = [.. groupStats
      .Where(c => string.Equals(c.BusinessPersonal, "Personal", StringComparison.OrdinalIgnoreCase)
        && !CategoryNameIdentity.IsUncategorized(c.Category))
      .OrderByDescending(c => c.Total)
      .Take(12)];

    // The same rule applies to Business, but only the 8 largest are kept.
    TopBusinessCategories = [.. groupStats
      .Where(c => string.Equals(c.BusinessPersonal, "Business", StringComparison.OrdinalIgnoreCase)
        && !CategoryNameIdentity.IsUncategorized(c.Category))
      .OrderByDescending(c => c.Total)
      .Take(8)];
  }
}
