namespace ZenviVia.FinanceCore;

/// <summary>
/// Credit-card payoff simulator. Models a set of promo-rate cards with a month-by-month engine
/// that respects promo expiration, charges monthly interest at the prevailing APR, applies a chosen
/// strategy (Avalanche / Snowball / PromoAware) over a monthly budget, and produces a timeline
/// plus per-card and aggregate totals.
/// </summary>
public static class DebtPayoffEngine
{
    public static PayoffResult Simulate(IEnumerable<SimCard> initial,
        decimal monthlyBudget, PayoffStrategy strategy, DateTime startDate)
    {
        // Cards are cloned so the caller's list keeps its balances; every later mutation touches
        // only these copies, which are also what the result exposes.
        var cards = initial.Select(c => c.Clone()).ToList();
        var result = new PayoffResult { Strategy = strategy, Cards = cards };

        var totalMins = cards.Sum(c => c.MinPayment);
        result.TotalMins = totalMins;
        // Infeasible is only a flag: the loop still runs, and the payment pool is floored at the
        // sum of minimums, so every month pays at least the minimums anyway.
        result.Infeasible = monthlyBudget < totalMins;

        // Hard cap of 360 months; a debt that never clears ends with MonthsToDebtFree = -1.
        for (var i = 0; i < 360; i++)
        {
            var now = startDate.AddMonths(i);
            var monthDate = now.Date;
            var nextPaymentDate = monthDate.AddMonths(1);
            decimal monthInterest = 0, monthPaid = 0;

            // 1. Accrue interest at the prevailing (possibly promo) APR
            foreach (var c in cards)
            {
                if (c.Balance <= 0) continue;
                var apr = c.AprAt(monthDate);
                // Monthly interest is APR/12 on the post-payment balance, rounded to cents each
                // month, e.g. 1,000.00 at 0.2399 gives 19.99.
                var interest = Math.Round(c.Balance * apr / 12m, 2);
                c.Balance += interest;
                c.TotalInterest += interest;
                monthInterest += interest;
            }

            // Snapshot promoEndBalance for any card whose promo has expired by this month's billing date
            SnapshotPromoEndBalances(cards, c => monthDate >= c.PromoEnd!.Value.Date);
            // Minimums are funded even when the budget is below them, so the budget can be
            // overspent.
            decimal paymentPool = Math.Max(monthlyBudget, totalMins);

            // 3. Pay mins (capped at balance + budget)
            foreach (var c in cards)
            {
                if (c.Balance <= 0) continue;
                var pay = Math.Min(c.MinPayment, c.Balance);
                pay = Math.Min(pay, paymentPool);
                c.Balance -= pay;
                paymentPool -= pay;
                monthPaid += pay;
                if (c.Balance <= 0 && c.PayoffMonth is null) c.PayoffMonth = i + 1;
            }

            // 4. Apply remaining budget by picked strategy
            int safety = cards.Count + 2;
            // Each pass either clears the picked card or exhausts the pool, so card count + 2
            // passes is enough; the 0.01 threshold stops sub-cent leftovers from looping.
            while (paymentPool >= 0.01m && safety-- > 0)
            {
                var ordered = cards.Where(c => c.Balance > 0).ToList();
                if (ordered.Count == 0) break;
                // The order is recomputed each pass because the balance just paid may change
                // Snowball and Avalanche ties.
                var pick = SortByStrategy(ordered, strategy, monthDate).First();
                var amt = Math.Min(paymentPool, pick.Balance);
                pick.Balance -= amt;
                paymentPool -= amt;
                monthPaid += amt;
                if (pick.Balance <= 0 && pick.PayoffMonth is null) pick.PayoffMonth = i + 1;
            }

            // Snapshot promoEndBalance for cards whose promo expires between this billing and the next
            SnapshotPromoEndBalances(cards,
                c => monthDate < c.PromoEnd!.Value.Date && nextPaymentDate > c.PromoEnd.Value.Date);

            result.TotalInterest += monthInterest;
            result.TotalPaid += monthPaid;
            result.Timeline.Add(new MonthlySnapshot
            {
                MonthIndex = i + 1, Date = monthDate,
                TotalBalance = cards.Sum(c => Math.Max(0, c.Balance)),
                InterestThisMonth = monthInterest, PaidThisMonth = monthPaid
            });

            // Only returns once every card is at or below zero; overpaid (negative) balances count
            // as paid off.
            if (cards.All(c => c.Balance <= 0))
            {
                result.MonthsToDebtFree = i + 1;
                return result;
            }
        }
        result.MonthsToDebtFree = -1;
        return result;
    }

    private static void SnapshotPromoEndBalances(List<SimCard> cards, Func<SimCard, bool> shouldSnapshot)
    {
        foreach (var c in cards)
        {
            if (c.PromoEnd is null) continue;
            // First snapshot wins; the later call cannot overwrite a balance already recorded by
            // the earlier one.
            if (c.PromoEndBalance is null && shouldSnapshot(c))
                c.PromoEndBalance = Math.Max(0, c.Balance);
        }
    }

    /// <summary>
    /// Unknown strategies fall through with the filtered input order, so the first card with a
    /// balance is paid.
    /// </summary>
    private static List<SimCard> SortByStrategy(List<SimCard> cards, PayoffStrategy s, DateTime date) => s switch
    {
        PayoffStrategy.Avalanche => cards.OrderByDescending(c => c.AprAt(date)).ThenBy(c => c.Balance).ToList(),
        PayoffStrategy.Snowball => cards.OrderBy(c => c.Balance).ToList(),
        PayoffStrategy.PromoAware => cards.OrderBy(c => PromoUrgencyKey(c, date)).ThenByDescending(c => c.AprAt(date)).ToList(),
        _ => cards,
    };

    // PromoAware priority. Lower key = paid first.
    //   - Active promo cards whose rate jumps by more than two points at expiry and that expire within
    //     12 months get the months left as key, so the earliest-expiring drains first.
    //   - Active promo cards expiring 12 or more months out park at 100 + monthsLeft.
    //   - All other cards land at 200 - (apr%) so highest APR goes first.
    private static decimal PromoUrgencyKey(SimCard c, DateTime date)
    {
        if (c.PromoEnd is not null && date < c.PromoEnd.Value &&
            c.PostPromoApr > c.CurrentApr + 0.02m)
        {
            // Counts calendar months only, ignoring the day: ending March 1 seen from February 28
            // is 1 month left.
            var monthsLeft = (c.PromoEnd.Value.Year - date.Year) * 12 + (c.PromoEnd.Value.Month - date.Month);
            return monthsLeft >= 12 ? 100 + monthsLeft : monthsLeft;
        }
        // APR is a fraction, so 0.25 maps to 175; keys stay above the 100-range promo keys for any
        // APR below 100%.
        return 200 - c.AprAt(date) * 100;
    }
}
