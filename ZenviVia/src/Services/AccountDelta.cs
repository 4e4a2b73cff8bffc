/*
 * Compares an account's current balance with an optional prior balance, deriving the change, its
 * percentage and the days between, and judging whether the move was favorable. SumNetWorthMove
 * totals these changes, negating liabilities and skipping accounts with no prior balance or that
 * fail the net-worth test.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZenviVia.Services
{
    public class AccountDelta
    {
        public int AccountId { get; set; }
        public string AccountName { get; set; } = "";
        public string Institution { get; set; } = "";
        public string AccountType { get; set; } = "";
        public string AccountSubtype { get; set; } = "";
        public decimal CurrentBalance { get; set; }
        public DateTime CurrentAsOf { get; set; }
        public bool CurrentIsCarryForward { get; set; }
        public decimal? PriorBalance { get; set; }
        public DateTime? PriorAsOf { get; set; }
        /// <summary>
        /// Null rather than zero when there is no prior balance, so a new account reads as unknown.
        /// </summary>
        public decimal? DeltaAmount => PriorBalance is null ? null : CurrentBalance - PriorBalance.Value;
        /// <summary>
        /// Dividing by the absolute prior keeps the sign tied to the direction: prior -200, current
        /// -100 gives 100 / 200 * 100 = 50.
        /// </summary>
        public decimal? DeltaPct => PriorBalance is null || PriorBalance.Value == 0 ? null : (CurrentBalance - PriorBalance.Value) / Math.Abs(PriorBalance.Value) * 100m;
        /// <summary>
        /// TimeSpan.Days truncates, so 36 hours counts as 1.
        /// </summary>
        public int DaysBetween => PriorAsOf is null ? 0 : (CurrentAsOf - PriorAsOf.Value).Days;
        public bool IsLiability => Account.IsLiabilityShape(AccountType, AccountSubtype);
        public bool IsTrackedCard { get; set; }
        /// <summary>
        /// Credit-card-shaped accounts that the legacy-type rule rejects still count when
        /// IsTrackedCard is set.
        /// </summary>
        public bool CountsTowardNetWorthMove => DataService.CountsTowardNetWorth(DataService.ReconstructLegacyType(AccountType, AccountSubtype))
            || (Account.IsCreditCardShape(AccountType) && IsTrackedCard);

        /// <summary>
        /// Debt rising by 50 lowers the total by 50, so the sum reads as a change in net worth.
        /// </summary>
        public static decimal SumNetWorthMove(IEnumerable<AccountDelta> deltas) =>
            deltas.Where(d => d.DeltaAmount is not null && d.CountsTowardNetWorthMove)
                  .Sum(d => d.IsLiability ? -d.DeltaAmount!.Value : d.DeltaAmount!.Value);

        /// <summary>Whether this account moved the right way.
        /// 1 = favorable, -1 = unfavorable (for assets, declining is bad; for liabilities, increasing debt is bad).
        /// 0 = no change or unknown.</summary>
        public int FavorableDirection
        {
            get
            {
                if (DeltaAmount is null || DeltaAmount.Value == 0) return 0;
                return IsLiability
                    ? (DeltaAmount.Value < 0 ? 1 : -1)   // liability paid down = good
                    : (DeltaAmount.Value > 0 ? 1 : -1);  // asset growth = good
            }
        }
    }
}
