using System.Globalization;

namespace ZenviVia.FinanceCore;

/// <summary>
/// The stock share of the portfolio the backtest replays, in percent, while the household is still
/// working and once it is retired; the rest is held in 10-year Treasury bonds.
/// </summary>
public readonly record struct BacktestAllocation(decimal StocksPctBeforeRetirement, decimal StocksPctInRetirement)
{
    /// <summary>80% stocks while working, 60% in retirement.</summary>
    public static BacktestAllocation Default { get; } = new(80m, 60m);
}

/// <summary>One historical start year replayed over the whole plan.</summary>
public sealed record HistoricalBacktestCohort(int StartYear, bool Survived, int? AgeFundsDeplete, decimal FinalRealBalance);

/// <summary>
/// The plan replayed from every start year the return history covers end to end: how many of
/// those sequences kept money to the plan's end, the worst and median ending balances (today's
/// dollars), and each start year's outcome.
/// </summary>
public sealed record HistoricalBacktestResult(
    BacktestAllocation Allocation,
    int HorizonYears,
    int FirstDataYear,
    int LastDataYear,
    IReadOnlyList<HistoricalBacktestCohort> Cohorts)
{
    public int CohortCount => Cohorts.Count;
    public int SurvivedCount => Cohorts.Count(c => c.Survived);
    /// <summary>Share of start years that never ran out, 0–1; null when no start year fits the history.</summary>
    public decimal? SuccessRate => Cohorts.Count == 0 ? null : (decimal)SurvivedCount / Cohorts.Count;
    public HistoricalBacktestCohort? Worst => Cohorts.Count == 0 ? null
        : Cohorts.OrderBy(c => c.Survived).ThenBy(c => c.AgeFundsDeplete ?? int.MaxValue).ThenBy(c => c.FinalRealBalance).First();
    public decimal? MedianFinalRealBalance => Cohorts.Count == 0 ? null
        : Cohorts.Select(c => c.FinalRealBalance).OrderBy(b => b).ElementAt(Cohorts.Count / 2);
}

/// <summary>
/// Historical-sequence backtest: the deterministic retirement projection run again with each
/// year's actual stock and bond returns in place of the planned rates, once per start year the
/// shipped return history (data/us-annual-returns.csv) covers for the whole plan horizon.
/// Contributions, benefits and spending keep the plan's own inflation assumption.
/// </summary>
public static class HistoricalBacktestEngine
{
    private static readonly Lazy<IReadOnlyDictionary<int, (decimal Stocks, decimal Bonds)>> Returns = new(LoadReturns);

    /// <summary>The published annual returns by calendar year, as fractions.</summary>
    public static IReadOnlyDictionary<int, (decimal Stocks, decimal Bonds)> AnnualReturns => Returns.Value;

    public static CalcResult<HistoricalBacktestResult> Run(
        RetirementInputs inputs, BacktestAllocation allocation, IReadOnlyDictionary<int, decimal> rsuByYear, int currentYear)
    {
        var history = Returns.Value;
        int first = history.Keys.Min(), last = history.Keys.Max();
        int horizon = HouseholdYearStatus.HorizonYears(inputs);
        decimal before = Math.Clamp(allocation.StocksPctBeforeRetirement, 0m, 100m) / 100m;
        decimal during = Math.Clamp(allocation.StocksPctInRetirement, 0m, 100m) / 100m;

        var cohorts = new List<HistoricalBacktestCohort>();
        // Projection years run 0..horizon, so a start year needs horizon + 1 years of history.
        for (int start = first; start + horizon <= last; start++)
        {
            int startYear = start;
            var projection = RetirementProjectionEngine.ProjectRetirement(inputs, rsuByYear, currentYear, (y, retired) =>
            {
                var (stocks, bonds) = history[startYear + y];
                decimal share = retired ? during : before;
                decimal rate = share * stocks + (1 - share) * bonds;
                return (rate, rate);
            });
            cohorts.Add(new HistoricalBacktestCohort(start, projection.AgeFundsDeplete is null,
                projection.AgeFundsDeplete, projection.FinalRealBalance));
        }

        var warnings = new List<string>();
        if (cohorts.Count == 0)
            warnings.Add($"The plan runs {horizon + 1} years, longer than the {last - first + 1} years of return history ({first}–{last}), so no start year could be replayed.");
        else if (cohorts.Count < 10)
            warnings.Add($"Only {cohorts.Count} start years fit a {horizon + 1}-year plan inside {first}–{last}; read the rate as a handful of histories, not a probability.");

        var result = new HistoricalBacktestResult(new BacktestAllocation(before * 100m, during * 100m), horizon, first, last, cohorts);
        return CalcResult.Of(result, warnings, confidence: "historical", assumptions:
        [
            $"annual US stock (S&P 500) and 10-year Treasury returns, {first}–{last}",
            $"{before * 100m:0.#}% stocks while working, {during * 100m:0.#}% in retirement, rebalanced every year",
            $"contributions, benefits and spending grow with the plan's {inputs.Inflation:0.##}% inflation, not the inflation of the replayed years",
        ]);
    }

    private static IReadOnlyDictionary<int, (decimal Stocks, decimal Bonds)> LoadReturns()
    {
        using var stream = typeof(HistoricalBacktestEngine).Assembly.GetManifestResourceStream("ZenviVia.FinanceCore.us-annual-returns.csv")
            ?? throw new InvalidOperationException("The annual return history (us-annual-returns.csv) is missing from ZenviVia.FinanceCore.");
        using var reader = new StreamReader(stream);
        var returns = new SortedDictionary<int, (decimal, decimal)>();
        string? line;
        while ((line = reader.ReadLine()) is not null)
        {
            if (line.Length == 0 || line.StartsWith('#') || line.StartsWith("Year", StringComparison.Ordinal)) continue;
            var cells = line.Split(',');
            returns[int.Parse(cells[0], CultureInfo.InvariantCulture)] = (
                decimal.Parse(cells[1], CultureInfo.InvariantCulture) / 100m,
                decimal.Parse(cells[2], CultureInfo.InvariantCulture) / 100m);
        }
        return returns;
    }
}
