/*
 * Builds vest tranches from a grant date: month offsets come from the cliff plus frequency steps,
 * each offset's cumulative share count is rounded, and each tranche holds only the increase over
 * the previous cumulative total.
 */
using ZenviVia.Core;

namespace ZenviVia.Services;
/// <summary>Pure date-correct vest schedule: cliff tranche then evenly spaced, last vest = remainder. DateTime Kind preserved by AddMonths.</summary>
public static class VestScheduleGenerator
{
    /// <summary>
    /// Any unlisted frequency falls back to a 12-month step.
    /// </summary>
    public static int MonthsPerPeriod(VestFrequency f) => f switch { VestFrequency.Monthly=>1, VestFrequency.Quarterly=>3, VestFrequency.SemiAnnual=>6, VestFrequency.Annual=>12, _=>12 };
    public static List<EquityVest> Generate(DateTime grantDate, decimal totalShares, int totalMonths, VestFrequency frequency, int cliffMonths, bool wholeShares = true)
    {
        var result = new List<EquityVest>(); if (totalShares <= 0 || totalMonths <= 0) return result;
        int step = MonthsPerPeriod(frequency); cliffMonths = Math.Clamp(cliffMonths, 0, totalMonths);
        var offsets = new List<int>();
        if (cliffMonths > 0) { offsets.Add(cliffMonths); for (int m = cliffMonths + step; m <= totalMonths; m += step) offsets.Add(m); }
        else { for (int m = step; m <= totalMonths; m += step) offsets.Add(m); }
        // Ensures the schedule ends exactly at totalMonths, e.g. 10 months quarterly gives offsets
        // 3, 6, 9, then 10.
        if (offsets.Count == 0 || offsets[^1] != totalMonths) offsets.Add(totalMonths);
        offsets = offsets.Distinct().OrderBy(x=>x).ToList();
        decimal cum = 0m;
        for (int i = 0; i < offsets.Count; i++)
        {
            // Example: 1000 shares over 48 months with a 12-month cliff and quarterly step gives
            // 250 at month 12, then 312.5 at month 15, rounded to 313, a delta of 63.
            int m = offsets[i]; decimal raw = totalShares * m / totalMonths;
            decimal shares = wholeShares ? Math.Round(raw, MidpointRounding.AwayFromZero) : Math.Round(raw, 6, MidpointRounding.AwayFromZero);
            if (i == offsets.Count - 1) shares = totalShares; // last tranche = exact remainder → sum exact
            decimal delta = shares - cum;
            // A zero delta adds no tranche; its shares show up in a later delta.
            if (delta > 0) { cum += delta; result.Add(new EquityVest { VestDate = grantDate.AddMonths(m), Shares = delta, FmvAtVest = null, SharesWithheld = 0m }); }
        }
        return result;
    }
}
