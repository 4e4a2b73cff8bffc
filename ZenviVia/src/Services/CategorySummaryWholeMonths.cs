namespace ZenviVia.Services;

/// <summary>
/// The money figures a summary hands out count whole months only — one entry door for
/// every consumer, over the shared <see cref="AverageMonthBasis"/>.
/// </summary>
public static class CategorySummaryWholeMonths
{
    public static List<DateTime> WholeMonthsFor(this CategorySummary summary, string scope, AverageMonthBasis basis)
        => basis.WholeMonths(summary.MonthsFor(scope), scope);

    /// <summary>The scope's average over whole months, with the count behind it.</summary>
    public static (decimal Monthly, int Months) WholeMonthAverage(this CategorySummary summary, string scope, AverageMonthBasis basis)
    {
        var months = summary.WholeMonthsFor(scope, basis);
        // A scope with no whole month returns zero with a count of 0 instead of dividing by zero.
        if (months.Count == 0)
            return (0m, 0);
        var counted = months.ToHashSet();
        bool all = string.Equals(scope, CategorySummary.AllScope, StringComparison.OrdinalIgnoreCase);
        // Row amounts from part-months are dropped, and the total is divided by the number of
        // whole months; for example, 900 over 3 whole months gives 300.
        var wholeTotal = summary.Rows
            .Where(r => all || string.Equals(r.BusinessPersonal, scope, StringComparison.OrdinalIgnoreCase))
            .Where(r => counted.Contains(r.Month))
            .Sum(r => r.Amount);
        return (wholeTotal / months.Count, months.Count);
    }

    /// <summary>
    /// The spending rows recomputed over whole months only — mean, extremes and deviation
    /// with the count behind them. Each scope's whole months are worked out once and
    /// shared by all of its rows.
    /// </summary>
    public static List<CategoryStats> WholeMonthSpendingStats(this CategorySummary summary, AverageMonthBasis basis)
    {
        var rows = summary.SpendingStatsByScope();
        var wholeByScope = new Dictionary<string, List<DateTime>>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in rows)
        {
            // Each scope's whole months are worked out once and reused for every row in that
            // scope.
            if (!wholeByScope.TryGetValue(row.BusinessPersonal, out var months))
                wholeByScope[row.BusinessPersonal] = months = summary.WholeMonthsFor(row.BusinessPersonal, basis);
            ApplyWholeMonthAverage(row, months);
        }
        return rows;
    }

    /// <summary>A row's own records averaged over the shared month basis; zero without a whole month.</summary>
    public static (decimal Monthly, int Months) WholeMonthOwnAverage(this CategoryStats stats, AverageMonthBasis basis)
    {
        // Only months with a recorded amount count, unlike ApplyWholeMonthAverage; for example,
        // 100 and 200 in two whole months give 150 even when a third whole month has nothing.
        var values = stats.Amounts
            .Where(kv => basis.IsWhole(kv.Key, stats.BusinessPersonal))
            .Select(kv => kv.Value)
            .ToList();
        return (values.Count > 0 ? values.Average() : 0m, values.Count);
    }

    private static void ApplyWholeMonthAverage(CategoryStats stats, List<DateTime> wholeMonths)
    {
        // Every whole month adds a value through AtMonth, so a month with no spending still counts
        // toward the statistics.
        var values = wholeMonths.Select(stats.AtMonth).ToList();
        stats.CountMonths = values.Count;
        if (values.Count == 0)
        {
            // With no whole month, every figure is reset to zero instead of keeping stale values.
            stats.Mean = stats.Min = stats.Max = stats.StdDev = 0m;
            return;
        }
        stats.Mean = values.Average();
        stats.Min = values.Min();
        stats.Max = values.Max();
        var mean = stats.Mean;
        // This is the population deviation, dividing by n. The calculation goes through double, so
        // small rounding differences are possible.
        stats.StdDev = (decimal)Math.Sqrt((double)values.Select(v => (v - mean) * (v - mean)).Average());
    }
}
