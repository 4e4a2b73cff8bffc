/*
 * Builds per-category monthly statistics from flat category rows. SpendingStatsByScope groups the
 * rows by Business/Personal scope and category. It flips each amount's sign so outflows read as
 * positive spend. It then computes mean, spread, extremes and total over every month in which the
 * scope has any row. CategoryStats flags a month as an outlier by its z-score against those
 * figures. Uncategorized inflows are held as separate rows and summed by scope and optional month.
 */
namespace ZenviVia.Services;

public class CategoryRow
{
    public DateTime Month { get; set; }
    public string Category { get; set; } = "";
    public decimal Amount { get; set; }
    public string Type { get; set; } = "";
    public string BusinessPersonal { get; set; } = "";
}

public class CategoryStats
{
    public string BusinessPersonal { get; set; } = "";
    public string Category { get; set; } = "";
    public Dictionary<DateTime, decimal> Amounts { get; set; } = new();
    public decimal Mean { get; set; }
    public decimal StdDev { get; set; }
    public decimal Max { get; set; }
    public decimal Min { get; set; }
    public decimal Total { get; set; }
    public int CountMonths { get; set; }

    public decimal AtMonth(DateTime m) => Amounts.GetValueOrDefault(m, 0m);
    /// <summary>
    /// A month with no amount, or a category with zero spread, is never an outlier. With mean 100,
    /// StdDev 20 and threshold 2, a value of 140 or 60 qualifies.
    /// </summary>
    public bool IsOutlier(DateTime m, decimal zThreshold = 2m)
    {
        var v = AtMonth(m);
        if (v == 0 || StdDev == 0) { return false; }
        return Math.Abs(v - Mean) / StdDev >= zThreshold;
    }
}

public class CategorySummary
{
    // The scope that spans every Business/Personal value (MonthsFor takes the union for it).
    public const string AllScope = "All";

    // Numeric scope-month contributors for the currency display, so it does not have to
    // parse rendered text.
    public List<CategoryRow> UncategorizedInflows { get; set; } = new();
    public Dictionary<string, DateTime> LatestDateByScope { get; set; } = new();
    public DateTime? LatestContributingDate { get; set; }
    /// <summary>
    /// The scope "All" matches every row whatever its BusinessPersonal value, and a null month sums
    /// across all months.
    /// </summary>
    public decimal UncategorizedInflowFor(string scope, DateTime? month = null) =>
        UncategorizedInflows
            .Where(r => string.Equals(scope, "All", StringComparison.OrdinalIgnoreCase)
                || string.Equals(r.BusinessPersonal, scope, StringComparison.OrdinalIgnoreCase))
            .Where(r => !month.HasValue || r.Month == month.Value)
            .Sum(r => r.Amount);

    public List<CategoryRow> Rows { get; set; } = new();
    public List<DateTime> Months { get; set; } = new();
    public Dictionary<string, CategoryStats> Categories { get; set; } = new();

    /// <summary>
    /// Months come back distinct and ascending, and a scope with no matching rows yields an empty
    /// list.
    /// </summary>
    public List<DateTime> MonthsFor(string scope)
    {
        if (!string.Equals(scope, "All", StringComparison.OrdinalIgnoreCase))
        {
            return Rows.Where(r => string.Equals(r.BusinessPersonal, scope, StringComparison.OrdinalIgnoreCase))
                .Select(r => r.Month).Distinct().OrderBy(m => m).ToList();
        }
        return Rows.Select(r => r.Month).Distinct().OrderBy(m => m).ToList();
    }

    public List<CategoryStats> SpendingStatsByScope()
    {
        // Month lists are built once per scope and matched case-insensitively, so every category
        // in a scope is measured over the same months.
        var monthsByScope = Rows.Select(r => r.BusinessPersonal)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToDictionary(scope => scope, MonthsFor, StringComparer.OrdinalIgnoreCase);

        return Rows
            .GroupBy(r => new { r.BusinessPersonal, r.Category })
            .Select(group =>
            {
                var stats = new CategoryStats
                {
                    BusinessPersonal = group.Key.BusinessPersonal,
                    Category = group.Key.Category,
                };
                foreach (var row in group)
                {
                    // Negate the outflow-negative convention so a category whose
                    // only activity is a refund reads negative instead of positive spend.
                    stats.Amounts[row.Month] = stats.AtMonth(row.Month) - row.Amount;
                }

                // Scope months where this category has no row count as zero. A category with 80 in
                // only one of four scope months gets total 80 and mean 20.
                var values = monthsByScope[group.Key.BusinessPersonal]
                    .Select(stats.AtMonth)
                    .ToList();
                stats.CountMonths = values.Count;
                stats.Total = values.Sum();
                stats.Mean = values.Count > 0 ? values.Average() : 0m;
                if (values.Count > 0)
                {
                    stats.Max = values.Max();
                    stats.Min = values.Min();
                    // Population standard deviation, dividing by the month count, computed through
                    // double and converted back to decimal.
                    stats.StdDev = (decimal)Math.Sqrt((double)values
                        .Select(v => (v - stats.Mean) * (v - stats.Mean))
                        .Average());
                }

                return stats;
            })
            .ToList();
    }
}
