using ZenviVia.Core;
using ZenviVia.FinanceCore;

namespace ZenviVia.Services;

public partial class DataService
{
    // --- Monthly expense targets (MonthlyBudgetTargets.csv) ---

    public static decimal EnsureNonNegativeMonthlyExpenseTarget(decimal amount)
    {
        try
        {
            return MonthlyExpenseTargetPolicy.Normalize(amount);
        }
        catch (FormatException ex)
        {
            // A policy format failure is rethrown as ArgumentException naming the amount
            // parameter.
            throw new ArgumentException(ex.Message, nameof(amount));
        }
    }

    /// <summary>Year-wide burnt-slice total: the base amount plus the year's unclassified local spend.
    /// When BurntSliceTotalYearWideOverrideWindow is set, it replaces the computed window.</summary>
    public decimal BurntSliceTotalYearWide(int forYear)
    {
        // DateTime accepts only years 1 through 9999, so anything else is rejected here before
        // construction.
        if (forYear <= 0 || forYear > 9999) throw new ArgumentOutOfRangeException(nameof(forYear));
        var memoEndOfYear = new DateTime(forYear, 12, 31);
        // A set override replaces the computed window for every year passed in.
        var w = BurntSliceTotalYearWideOverrideWindow
            ?? BurntSliceYearWideLocalSpendUtcWindow(memoEndOfYear);
        // The window is stored in UTC and converted to local time for LocalBudgetSummary.
        return BurntSliceRules.Rules.BurntSliceTotalBeforeSimulation
            + LocalBudgetSummary(w.startUtc.ToLocalTime(), w.endUtc.ToLocalTime()).Unclassified;
    }
}
