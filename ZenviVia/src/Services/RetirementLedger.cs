/*
 * Balance-transfer tracking types for the payoff planner. BalanceTransfer mixes stored fields with
 * settable computed metrics such as days remaining, pace and cliff interest, plus read-only views
 * built from them. Those views include sanity warnings, a freed-up monthly estimate, amount paid
 * down and status flags. BtClearPlanRow is the per-card line carried in BtClearPlan.Rows.
 */
namespace ZenviVia.Services;

using System;
using System.Collections.Generic;

public class BalanceTransfer
{
    public int BTId { get; set; }
    public string FromCardLast4 { get; set; } = "";
    public string ToCardLast4 { get; set; } = "";
    public string FromCardName { get; set; } = "";
    public string ToCardName { get; set; } = "";
    public decimal Amount { get; set; }
    public decimal Fee { get; set; }
    public decimal FeePercent { get; set; }
    public DateTime TransferDate { get; set; }
    public DateTime PromoEndDate { get; set; }
    public decimal PostPromoAPR { get; set; }
    public string Status { get; set; } = "active";
    public string Notes { get; set; } = "";
    public decimal CurrentBalance { get; set; }
    public int DaysRemaining { get; set; }
    public int DaysElapsed { get; set; }
    public decimal MonthsRemaining { get; set; }
    public decimal MonthlyPaymentNeeded { get; set; }
    public decimal PercentPaidDown { get; set; }
    public decimal PercentTimeElapsed { get; set; }
    public decimal OnTrackPercent { get; set; }
    public string UrgencyLevel { get; set; } = "ok";
    public decimal TotalTrueCost { get; set; }
    public decimal EstimatedInterestSincePromoEnded { get; set; }
    public decimal PaceMonthlyActual { get; set; }
    public bool PaceIsEstablished { get; set; }
    public decimal ProjectedBalanceAtPromoEnd { get; set; }
    public decimal CliffFirstMonthInterest { get; set; }
    public decimal CliffTwelveMonthInterest { get; set; }
    /// <summary>
    /// A positive gap means the actual monthly pace falls short of what clearing before the promo
    /// end needs.
    /// </summary>
    public decimal PaceGapMonthly => MonthlyPaymentNeeded - PaceMonthlyActual;
    /// <summary>
    /// Builds a new list on every read, and APR is read as a percent, not a fraction.
    /// </summary>
    public List<string> PlausibilityWarnings
    {
        get
        {
            var w = new List<string>();
            if (PostPromoAPR > 0m && PostPromoAPR < 0.5m)
                w.Add($"Post-promo APR is {PostPromoAPR:0.##}% — implausibly low. Check the source data; this may be a unit mismatch (decimal fraction stored where percent was expected).");
            if (PostPromoAPR > 35m)
                w.Add($"Post-promo APR is {PostPromoAPR:0.##}% — above the typical consumer-credit ceiling (~30%). Check the source data.");
            if (PromoEndDate != default && TransferDate != default && PromoEndDate < TransferDate)
                w.Add($"Promo end date ({PromoEndDate:MMM d, yyyy}) is before the transfer date ({TransferDate:MMM d, yyyy}). Check the source data.");
            // Only flagged with a positive balance and at least one full month left.
            if (MonthlyPaymentNeeded > CurrentBalance && CurrentBalance > 0m && MonthsRemaining >= 1m)
                w.Add($"Monthly payment to clear (${MonthlyPaymentNeeded:N0}) exceeds the current balance (${CurrentBalance:N0}) — math inconsistency.");
            return w;
        }
    }

    /// <summary>
    /// Spreads the transferred amount evenly over the promo length, in average months of 30.4375
    /// days. For example, 3000 over 365 days is about 11.99 months, which gives roughly 250.17. It
    /// returns 0 for a non-positive amount, unset dates or a promo end not after the transfer,
    /// which also avoids dividing by zero.
    /// </summary>
    public decimal FreedMonthlyEstimate =>
        Amount <= 0 || PromoEndDate == default || TransferDate == default || PromoEndDate <= TransferDate
            ? 0
            : Amount / ((decimal)(PromoEndDate - TransferDate).TotalDays / 30.4375m);

    /// <summary>
    /// For example, 5000 plus a 150 fee with 3200 left gives 1950, and it goes negative if the
    /// balance has grown.
    /// </summary>
    public decimal PaidDown => Amount + Fee - CurrentBalance;

    /// <summary>
    /// Status matches case-insensitively, but a zero or negative balance is never active.
    /// </summary>
    public bool IsActive =>
        Status.Equals("active", StringComparison.OrdinalIgnoreCase)
        && CurrentBalance > 0;

    /// <summary>
    /// Case-sensitive match against the computed urgency label, which defaults to "ok".
    /// </summary>
    public bool IsDone => UrgencyLevel == "done";

    public bool IsDerived { get; set; }

    public bool TransferFeeRecorded => !IsDerived;

    public bool TransferDateKnown { get; set; } = true;
}

public record BtClearPlanRow(
    string CardName,
    string Last4,
    decimal StartBalance,
    DateTime PromoEndDate,
    bool PromoAlreadyEnded,
    DateTime? ClearedMonth,
    bool ClearsBeforeCliff,
    decimal BalanceAtCliff,
    decimal FirstMonthInterestAtCliff,
    decimal MinPaymentUsed,
    bool MinPaymentKnown);
