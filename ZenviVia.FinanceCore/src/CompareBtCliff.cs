using System;
using System.Collections.Generic;
using System.Linq;

namespace ZenviVia.FinanceCore;

public readonly record struct BtScheduleRow(
    int MonthIndex,
    decimal BalanceAtRequired,
    decimal BalanceAtPace);

/// <summary>Pure math behind the Compare-BT promo-cliff exposure: recent-pace estimation, the cliff-interest penalty
/// (post-promo rate assumed continuous), and a month-by-month schedule under two monthly-payment assumptions. Decimal only.
/// All parameters are explicit per call.</summary>
public static class BtCliffMath
{
    /// <summary>
    /// Below this many days, pace returns zero.
    /// </summary>
    public const int MinDaysForPace = 14;
    /// <summary>Average days per calendar month for pace estimation.</summary>
    public const decimal DaysPerMonth = 30.4375m;

    /// <summary>Recent-pace monthly payment: what has been paid off since the transfer, spread over days elapsed. Zero when the
    /// window is too short to read cadence from instead of noise.</summary>
    public static decimal ActualPaceMonthly(decimal originalAmount, decimal currentBalance, int daysElapsed)
    {
        if (daysElapsed < MinDaysForPace) return 0m;
        var paid = originalAmount - currentBalance;
        // An unchanged or grown balance gives no pace instead of a negative one.
        if (paid <= 0m) return 0m;
        // 1,000 paid over 61 days is about 2.004 months, a pace of roughly 498.97 per month.
        return paid / (daysElapsed / DaysPerMonth);
    }

    /// <summary>Straight-line projection of the balance at the promo cliff assuming the pace holds.</summary>
    public static decimal ProjectedBalanceAtCliff(decimal currentBalance, decimal paceMonthly, decimal monthsRemaining)
        => monthsRemaining <= 0m ? currentBalance : Math.Max(0m, currentBalance - paceMonthly * monthsRemaining);

    /// <summary>First post-promo month's accrued interest alone — the immediate penalty if the balance hits the cliff
    /// unpaid: nominal monthly accrual on the full post-promo balance.</summary>
    public static decimal FirstMonthCliffInterest(decimal balanceAtCliff, decimal postPromoAprPercent)
    {
        if (balanceAtCliff <= 0m || postPromoAprPercent <= 0m) return 0m;
        // Simple nominal accrual: 5,000 at 24% APR gives 100.
        return balanceAtCliff * (postPromoAprPercent / 100m) / 12m;
    }

    /// <summary>Cumulative interest accrued over up to 12 post-promo months with payments continuing at
    /// <paramref name="continuedPaceMonthly"/>: each month's interest (rounded to cents) lands first and compounds into the
    /// balance, then that month's payment applies. Stops early once the balance is paid off. Zero when not
    /// applicable.</summary>
    public static decimal TwelveMonthCarryInterest(decimal balanceAtCliff, decimal postPromoAprPercent, decimal continuedPaceMonthly)
    {
        if (balanceAtCliff <= 0m || postPromoAprPercent <= 0m) return 0m;
        var r = postPromoAprPercent / 100m / 12m;
        decimal bal = balanceAtCliff, interestTotal = 0m;
        for (var m = 0; m < 12 && bal > 0m; m++)
        {
            // Default rounding sends cent midpoints to the even digit. A zero payment lets
            // interest compound for all 12 months.
            var i = Math.Round(bal * r, 2);
            interestTotal += i;
            // The last payment may push the balance below zero; that ends the loop without a
            // negative interest month.
            bal = bal + i - continuedPaceMonthly; // interest lands first and compounds into the balance, then the month's
                                                  // continued payment applies.
        }
        return interestTotal;
    }

    /// <summary>Month-by-month balance comparison at a required monthly payment vs a recent-pace monthly payment, cut off at
    /// the cliff or <paramref name="maxRows"/>.</summary>
    public static List<BtScheduleRow> MonthlySchedule(
        decimal currentBalance,
        decimal requiredMonthly,
        decimal paceMonthly,
        decimal monthsRemaining,
        int maxRows = 24)
    {
        var rows = new List<BtScheduleRow>();
        if (currentBalance <= 0m || monthsRemaining <= 0m) return rows;
        // A fractional month counts as a full row, so 3.2 months gives 4 rows, never more than
        // maxRows. A maxRows of zero or less returns an empty list.
        var months = Math.Min((int)Math.Ceiling(monthsRemaining), maxRows);
        for (var m = 1; m <= months; m++)
            rows.Add(new BtScheduleRow(
                m,
                Math.Max(0m, currentBalance - requiredMonthly * m),
                Math.Max(0m, currentBalance - paceMonthly * m)));
        return rows;
    }
}
