using ZenviVia.FinanceCore;

namespace ZenviVia.Tests.FinanceCore;

/// <summary>The retirement plan replayed over the shipped 1928–2024 stock and bond returns.</summary>
public class HistoricalBacktestTests
{
    // A single 60-year-old already retired with 100,000, no contributions, spending or benefits,
    // planning to 61: two projection years, so every start year from 1928 to 2023 fits.
    private static RetirementInputs Quiet(int planningAge = 61) => new()
    {
        HouseholdType = "single", PrimaryCurrentAge = 60, PrimaryRetirementAge = 60, PlanningAge = planningAge,
        Primary401kBalance = 100_000m, PrimaryAnnualContribution = 0m, AnnualSpendingToday = 0m,
        PrimarySsMonthly = 0m, PrimarySsClaimAge = 67, PrimaryPensionMonthly = 0m, Inflation = 0m,
    };

    [Fact]
    public void EachStartYearCompoundsThatYearsReturnsAtTheChosenMix()
    {
        var run = HistoricalBacktestEngine.Run(Quiet(), new BacktestAllocation(100m, 100m), new Dictionary<int, decimal>(), 2026);

        Assert.Equal(96, run.Value.CohortCount);
        Assert.Equal(1m, run.Value.SuccessRate);
        // All stocks from 1928: 100,000 x 1.4381 x 0.9170 = 131,873.77.
        var first = run.Value.Cohorts[0];
        Assert.Equal(1928, first.StartYear);
        Assert.Equal(131_873.77m, first.FinalRealBalance, 2);

        // Half stocks, half bonds from 1929: (-8.30% + 4.20%) / 2 = -2.05%; 1930: (-25.12% + 4.54%) / 2 = -10.29%;
        // 100,000 x 0.9795 x 0.8971 = 87,870.94.
        var mixed = HistoricalBacktestEngine.Run(Quiet(), new BacktestAllocation(50m, 50m), new Dictionary<int, decimal>(), 2026);
        Assert.Equal(87_870.94m, mixed.Value.Cohorts[1].FinalRealBalance, 2);
    }

    [Fact]
    public void APlanLongerThanTheHistoryReplaysNoStartYearAndSaysSo()
    {
        var run = HistoricalBacktestEngine.Run(Quiet(planningAge: 160), BacktestAllocation.Default, new Dictionary<int, decimal>(), 2026);

        Assert.Empty(run.Value.Cohorts);
        Assert.Null(run.Value.SuccessRate);
        Assert.Contains("no start year could be replayed", Assert.Single(run.Warnings));
    }
}
