using System;

namespace ZenviVia.Services;

/// <summary>
/// The month-end pace projection: pure arithmetic on the month's actual spending.
/// </summary>
public static class MonthEndPace
{
    /// <summary>No projection is made before this day of the month.</summary>
    public const int FirstProjectionDay = 4;

    /// <summary>Days after which the latest included transaction counts as stale.</summary>
    public const int StaleAfterDays = 7;

    /// <summary>
    /// Spending in this group is counted at face value rather than scaled by the days elapsed.
    /// </summary>
    public const string LumpSumGroup = "Fixed";

    /// <summary>The projection is withheld before the 4th of the month.</summary>
    public static bool CanProject(DateTime asOf) => asOf.Day >= FirstProjectionDay;

    public static bool IsLumpSumGroup(string group) =>
        string.Equals(group, LumpSumGroup, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The lump-sum buckets are counted at face value; everyday spending is scaled from
    /// the days elapsed so far to the whole calendar month.  Before the 4th the actuals
    /// are returned unscaled.
    /// </summary>
    public static decimal Project(decimal lumpSumActual, decimal everydayActual, DateTime asOf)
    {
        // Below day 4 the divisor would be 1 to 3 days, too few to scale from, so actuals are
        // returned unscaled.
        if (!CanProject(asOf)) return lumpSumActual + everydayActual;
        int daysInMonth = DateTime.DaysInMonth(asOf.Year, asOf.Month);
        // For example 300 of everyday spending by the 10th of a 30-day month projects to 900, plus
        // lump sums unchanged.
        return lumpSumActual + (everydayActual / asOf.Day) * daysInMonth;
    }

    /// <summary>
    /// Stale when no transaction is dated, or when the latest one lies more than seven
    /// days before the given date.
    /// </summary>
    public static bool IsStale(DateTime? latestIncluded, DateTime asOf) =>
        latestIncluded == null || (asOf.Date - latestIncluded.Value.Date).Days > StaleAfterDays;
}
