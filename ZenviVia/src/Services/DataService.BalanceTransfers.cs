using System.Globalization;
using ZenviVia.Core;
using ZenviVia.FinanceCore;

namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>Loads the balance-transfer ledger, plus transfers derived from the card tracker,
    /// with the live derived fields and urgency applied (<c>expired</c>/<c>danger</c>/<c>warn</c>/<c>ok</c>,
    /// or <c>done</c> once paid off). Unless <paramref name="wholeHousehold"/> is true, only
    /// transfers to tracker cards owned by the selected partner or held jointly are kept.</summary>
    public List<BalanceTransfer> LoadBalanceTransfers(
        string fileName = "balance-transfers.csv", bool wholeHousehold = false, DateTime? asOf = null)
    {
        // A null partner turns off the ownership filter below, so the whole household's transfers
        // are kept.
        var scopePartner = wholeHousehold ? null : CurrentPartnerShortName;
        var rows = new List<BalanceTransfer>();
        // A missing ledger file parses as empty text, so the result then holds only the transfers
        // derived from the card tracker.
        foreach (var row in OwnedCsvReader.Parse(DataFileExists(fileName) ? ReadDataText(fileName) : "", true).Rows)
        {
            var idText = row.GetField("BTId") ?? "";
            // Rows whose BTId is blank or not an integer are skipped entirely rather than loaded
            // with a default id.
            if (string.IsNullOrWhiteSpace(idText) || !int.TryParse(idText, out var id)) continue;
            // A date that fails to parse leaves DateTime.MinValue, which GetBtClearPlan later uses
            // to exclude transfers with no usable promo end.
            DateTime.TryParse(row.GetField("TransferDate"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var transferDate);
            DateTime.TryParse(row.GetField("PromoEndDate"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var promoEndDate);
            rows.Add(new BalanceTransfer
            {
                BTId = id,
                FromCardLast4 = row.GetField("FromCardLast4") ?? "",
                ToCardLast4 = row.GetField("ToCardLast4") ?? "",
                FromCardName = row.GetField("FromCardName") ?? "",
                ToCardName = row.GetField("ToCardName") ?? "",
                Amount = ParseMoney(row.GetField("Amount")),
                Fee = ParseMoney(row.GetField("Fee")),
                FeePercent = ParseMoney(row.GetField("FeePercent")),
                TransferDate = transferDate,
                PromoEndDate = promoEndDate,
                PostPromoAPR = ParseMoney(row.GetField("PostPromoAPR")),
                CurrentBalance = ParseMoney(row.GetField("CurrentBalance")),
                Status = row.GetField("Status") ?? "active",
                Notes = row.GetField("Notes") ?? ""
            });
        }

        // Derivation runs after the ledger is read so that tracker cards already covered by a
        // ledger row are skipped. It runs before scoping so that derived rows pass the same
        // ownership filter.
        rows.AddRange(DeriveBalanceTransfersFromCardTracker(rows));

        if (!string.IsNullOrWhiteSpace(scopePartner))
        {
            // Maps trimmed last-4 digits, case-insensitively, to the Owner of the first tracker
            // row carrying them. Later rows with the same digits are ignored.
            var ownerByLast4 = ReadCsv("credit-card-tracker.csv")
                .Where(c => !string.IsNullOrWhiteSpace(c.GetValueOrDefault("Last 4", "")))
                .GroupBy(c => c.GetValueOrDefault("Last 4", "").Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().GetValueOrDefault("Owner", ""), StringComparer.OrdinalIgnoreCase);
            rows = rows.Where(bt =>
            {
                var last4 = (bt.ToCardLast4 ?? "").Trim();
                // In partner scope, a transfer with no destination last-4, or with digits no
                // tracker card carries, is dropped because its owner cannot be known.
                if (string.IsNullOrEmpty(last4) || !ownerByLast4.TryGetValue(last4, out var owner)) return false;
                return string.Equals(owner, scopePartner, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(owner, "Joint", StringComparison.OrdinalIgnoreCase);
            }).ToList();
        }

        // The time of day is stripped so that day counts are whole calendar days.
        var today = (asOf ?? DateTime.Today).Date;

        foreach (var transfer in rows)
        {
            // TimeSpan.Days truncates, and goes negative once the promo has ended, which drives
            // the expired branch below.
            transfer.DaysRemaining = (transfer.PromoEndDate - today).Days;
            transfer.DaysElapsed = (today - transfer.TransferDate).Days;
            // 30.4375 is 365.25 / 12, the average month length. For example, 91 days left gives
            // about 2.99 months, so a 3000 balance needs about 1003.43 a month. Past the promo,
            // monthsLeft is not positive and the payment needed becomes 0.
            var monthsLeft = transfer.DaysRemaining / 30.4375m;
            transfer.MonthsRemaining = monthsLeft;
            transfer.MonthlyPaymentNeeded = monthsLeft > 0 ? transfer.CurrentBalance / monthsLeft : 0;

            var totalToClear = transfer.Amount + transfer.Fee;
            // The paydown is measured against amount plus fee. For example, 5000 + 150 = 5150 with
            // 3090 still owed gives 2060 paid down, or 40%.
            var amountPaidDown = totalToClear - transfer.CurrentBalance;
            transfer.PercentPaidDown = totalToClear > 0 ? amountPaidDown / totalToClear * 100 : 0;
            // Pace needs a known transfer date and at least 14 days of history.
            transfer.PaceIsEstablished = transfer.TransferDateKnown && transfer.DaysElapsed >= 14;
            var promoSpan = (transfer.PromoEndDate - transfer.TransferDate).TotalDays;
            // A zero or negative span, as when both dates are equal, divides by 1 instead of zero.
            var promoSpanDivisor = promoSpan <= 0 ? 1m : (decimal)promoSpan;
            var percentTimeElapsed = transfer.TransferDateKnown
                ? transfer.DaysElapsed / promoSpanDivisor * 100
                : 0m;
            transfer.PercentTimeElapsed = percentTimeElapsed;

            // Positive means ahead of the straight-line pace and negative means behind. For
            // example, 40% paid with 50% of the time gone gives -10, which is past the -5 warn
            // line but not the -15 danger line. Before pace is established the value is 0, so only
            // days remaining can raise the urgency.
            transfer.OnTrackPercent = !transfer.PaceIsEstablished
                ? 0m
                : percentTimeElapsed > 0 ? transfer.PercentPaidDown - percentTimeElapsed : transfer.PercentPaidDown;

            // expired is the peak: the promo cannot be un-ended.
            if (transfer.Status.Equals("paid-off", StringComparison.OrdinalIgnoreCase) || transfer.CurrentBalance <= 0)
                transfer.UrgencyLevel = "done";
            else if (transfer.DaysRemaining < 0)
                transfer.UrgencyLevel = "expired";
            else if (transfer.DaysRemaining < 60 || transfer.OnTrackPercent < -15)
                transfer.UrgencyLevel = "danger";
            else if (transfer.DaysRemaining < CardPromoAttentionDays || transfer.OnTrackPercent < -5)
                transfer.UrgencyLevel = "warn";
            else
                transfer.UrgencyLevel = "ok";

            // True cost: the fee plus, past the promo, the interest the remaining balance
            // accrues at the post-promo APR.
            transfer.TotalTrueCost = transfer.Fee;
            // The interest is simple, not compounded. For example, 2000 at 24% APR for 30 days
            // past the promo gives 2000 × 0.24 / 365 × 30 ≈ 39.45.
            if (transfer.DaysRemaining < 0 && transfer.CurrentBalance > 0)
            {
                var daysPastPromo = -transfer.DaysRemaining;
                var dailyRate = transfer.PostPromoAPR / 100m / 365m;
                transfer.EstimatedInterestSincePromoEnded =
                    transfer.CurrentBalance * dailyRate * daysPastPromo;
                transfer.TotalTrueCost += transfer.EstimatedInterestSincePromoEnded;
            }

            // Interest cliff at promo end.
            transfer.PaceMonthlyActual = !transfer.PaceIsEstablished
                ? 0m
                : ZenviVia.FinanceCore.BtCliffMath.ActualPaceMonthly(totalToClear, transfer.CurrentBalance, transfer.DaysElapsed);
            // A transfer for which IsDone holds projects no balance at the cliff. Otherwise the
            // projection uses the current balance, the actual monthly pace and the fractional
            // months left.
            transfer.ProjectedBalanceAtPromoEnd = transfer.IsDone
                ? 0m
                : ZenviVia.FinanceCore.BtCliffMath.ProjectedBalanceAtCliff(transfer.CurrentBalance, transfer.PaceMonthlyActual, monthsLeft);
            // Both cliff figures come from the projected balance, so they follow whatever the
            // projection above yields.
            transfer.CliffFirstMonthInterest = ZenviVia.FinanceCore.BtCliffMath.FirstMonthCliffInterest(
                transfer.ProjectedBalanceAtPromoEnd, transfer.PostPromoAPR);
            transfer.CliffTwelveMonthInterest = ZenviVia.FinanceCore.BtCliffMath.TwelveMonthCarryInterest(
                transfer.ProjectedBalanceAtPromoEnd, transfer.PostPromoAPR, transfer.PaceMonthlyActual);
        }

        // Transfers still in progress come first, then done ones. Within each group the earliest
        // promo end comes first.
        return rows
            .OrderBy(b => b.UrgencyLevel == "done" ? 1 : 0)
            .ThenBy(b => b.PromoEndDate)
            .ToList();
    }

    /// <summary>Adds a transfer for each tracker card with a balance and a promo end that no
    /// ledger row already covers. The highest recorded account balance above today's, when
    /// there is one, stands in for the transfer amount and date.</summary>
    private List<BalanceTransfer> DeriveBalanceTransfersFromCardTracker(List<BalanceTransfer> existing)
    {
        var derived = new List<BalanceTransfer>();
        var cards = ReadCsv("credit-card-tracker.csv");
        // Derived ids count down from -1, which keeps them distinct from each other and from
        // positive ledger ids.
        var nextId = -1;
        // Each ledger row is paired with the tracker card it matches by unique last-4 digits
        // alone. This lets a row still cover a card whose name differs.
        var targets = existing
            .Select(transfer => (Transfer: transfer, CardIndex: UniqueLastFourTrackerCard(transfer.ToCardName, transfer.ToCardLast4, cards)))
            .ToList();
        // Only accounts that pass IsCardDestination can supply balance history for a tracker card.
        var cardAccounts = LoadAccounts().Where(ImportSignConvention.IsCardDestination).ToList();
        // The result maps a tracker-card index to an index into cardAccounts, and holds only
        // one-to-one matches.
        var accountForCard = MatchUniqueBalanceTransferCards(
            cards.Select(c => BtCardIdentity(c.GetValueOrDefault("Card Name"), c.GetValueOrDefault("Last 4"))).ToList(),
            cardAccounts.Select(a => BtCardIdentity(a.AccountName, a.Last4)).ToList());
        // Each account's effective balances are sorted oldest first, which decides which entry
        // wins a tie in the peak search below.
        var balancesByAccount = EffectiveAccountBalancesByDate(LoadAccountBalances())
            .GroupBy(b => b.AccountId)
            .ToDictionary(g => g.Key, g => g.OrderBy(b => b.AsOfDate).ToList());

        for (var cardIndex = 0; cardIndex < cards.Count; cardIndex++)
        {
            var card = cards[cardIndex];
            var currentBalance = ParseMoney(card.GetValueOrDefault("Current Balance"));
            // Cards with no positive balance, or with no parseable promo end, never produce a
            // derived transfer.
            if (currentBalance <= 0) continue;
            var promoEnd = ParseDate(card.GetValueOrDefault("BT Promo Ends"));
            if (!promoEnd.HasValue) continue;
            var cardName = card.GetValueOrDefault("Card Name", "");
            var last4 = card.GetValueOrDefault("Last 4", "");

            // A ledger row counts only if it is the same card by SameCard or through the unique
            // last-4 pairing. It then covers the card if its promo ends in the same year and
            // month, or if it is still open. A paid-off row with a different promo month does not
            // block a new derived transfer.
            var alreadyRecorded = targets.Any(target =>
            {
                if (!Account.SameCard(target.Transfer.ToCardName, target.Transfer.ToCardLast4, cardName, last4)
                    && target.CardIndex != cardIndex)
                    return false;
                if (target.Transfer.PromoEndDate.Year == promoEnd.Value.Year
                    && target.Transfer.PromoEndDate.Month == promoEnd.Value.Month)
                    return true;
                return target.Transfer.CurrentBalance > 0
                    && !target.Transfer.Status.Equals("paid-off", StringComparison.OrdinalIgnoreCase);
            });
            if (alreadyRecorded) continue;

            var postPromoApr = ParsePercentAsNumber(card.GetValueOrDefault("Post-Promo BT APR"));
            var purchaseApr = ParsePercentAsNumber(card.GetValueOrDefault("Purchase APR"));
            var amount = currentBalance;
            // With no usable history, the transfer date is assumed to be 12 months before the
            // promo end and is flagged unknown. In the loader, this keeps pace unestablished and
            // percent-time at 0.
            var transferDate = promoEnd.Value.AddMonths(-12);
            var transferDateKnown = false;
            if (accountForCard.TryGetValue(cardIndex, out var accountIndex)
                && balancesByAccount.TryGetValue(cardAccounts[accountIndex].AccountId, out var history)
                && history.Count > 0)
            {
                // The highest balance across the whole history is taken. Because the sort is
                // stable and the history runs oldest first, equal peaks resolve to the earliest
                // date. It is used only when it exceeds today's balance.
                var peak = history.OrderByDescending(b => b.Balance).First();
                if (peak.Balance > currentBalance)
                {
                    amount = peak.Balance;
                    transferDate = peak.AsOfDate;
                    transferDateKnown = true;
                }
            }

            // A derived transfer carries no fee, since the tracker records none. Its post-promo
            // APR falls back to the purchase APR when the BT rate is not positive.
            derived.Add(new BalanceTransfer
            {
                BTId = nextId--,
                FromCardLast4 = "",
                ToCardLast4 = last4,
                FromCardName = "(unknown — derived from card tracker)",
                ToCardName = cardName,
                Amount = amount,
                Fee = 0m,
                FeePercent = 0m,
                TransferDate = transferDate,
                PromoEndDate = promoEnd.Value,
                PostPromoAPR = postPromoApr > 0 ? postPromoApr : purchaseApr,
                CurrentBalance = currentBalance,
                Status = "active",
                Notes = "Derived from credit-card-tracker.csv + account-balance history. Add an explicit row on /BalanceTransfers if you want to record the original transfer date, amount, and fee precisely.",
                IsDerived = true,
                TransferDateKnown = transferDateKnown
            });
        }

        return derived;
    }

    /// <summary>
    /// Names are trimmed and upper-cased and last-4 is reduced to digits. Equal cards therefore
    /// give equal tuples for Distinct, IndexOf and matching.
    /// </summary>
    private static (string Name, string Last4) BtCardIdentity(string name, string last4) =>
        ((name ?? "").Trim().ToUpperInvariant(), Account.DigitsOnly(last4));

    /// <summary>Pairs left and right cards that match each other and nothing else: first
    /// among cards that both carry last-4 digits, then among those left over.</summary>
    private static Dictionary<int, int> MatchUniqueBalanceTransferCards(
        IReadOnlyList<(string Name, string Last4)> left, IReadOnlyList<(string Name, string Last4)> right)
    {
        var matches = new Dictionary<int, int>();
        var usedRight = new HashSet<int>();
        // The first pass pairs only cards where both sides carry digits. The second lets cards
        // still unmatched pair on looser SameCard matches.
        foreach (var requireLast4 in new[] { true, false })
        {
            var candidates = new List<(int Left, int Right)>();
            for (var l = 0; l < left.Count; l++)
            {
                // Left cards matched in the first pass, and right cards already used, are excluded
                // from the second.
                if (matches.ContainsKey(l)) continue;
                for (var r = 0; r < right.Count; r++)
                {
                    if (usedRight.Contains(r) || !Account.SameCard(left[l].Name, left[l].Last4, right[r].Name, right[r].Last4)) continue;
                    if (requireLast4 && (left[l].Last4.Length == 0 || right[r].Last4.Length == 0)) continue;
                    candidates.Add((l, r));
                }
            }

            // A pair is accepted only when neither side has any other candidate in this pass. For
            // example, if left 0 matches right 0 and right 1, neither pair is taken, and ambiguous
            // cards stay unmatched.
            var leftCounts = candidates.GroupBy(p => p.Left).ToDictionary(g => g.Key, g => g.Count());
            var rightCounts = candidates.GroupBy(p => p.Right).ToDictionary(g => g.Key, g => g.Count());
            foreach (var pair in candidates)
            {
                if (leftCounts[pair.Left] == 1 && rightCounts[pair.Right] == 1)
                {
                    // Because every accepted pair is unique on both sides, Add cannot meet a
                    // duplicate key within a pass.
                    matches.Add(pair.Left, pair.Right);
                    usedRight.Add(pair.Right);
                }
            }
        }

        return matches;
    }

    /// <summary>The index of the one tracker card sharing a transfer's last-4 digits, when no
    /// tracker card is the same card outright; null when none or several share them.</summary>
    public static int? UniqueLastFourTrackerCard(
        string transferName, string transferLast4, IReadOnlyList<IReadOnlyDictionary<string, string>> trackerCards)
    {
        var digits = Account.DigitsOnly(transferLast4);
        // Without any digits there is nothing to match on, so the result is null.
        if (digits.Length == 0) return null;
        // When a tracker card matches outright, this returns null and leaves the match to the
        // SameCard path instead.
        if (trackerCards.Any(c => Account.SameCard(c.GetValueOrDefault("Card Name", ""), c.GetValueOrDefault("Last 4", ""), transferName, transferLast4)))
            return null;

        int? match = null;
        for (var i = 0; i < trackerCards.Count; i++)
        {
            if (Account.DigitsOnly(trackerCards[i].GetValueOrDefault("Last 4", "")) != digits) continue;
            // A second card with the same digits makes the match ambiguous, so the result is null.
            if (match.HasValue) return null;
            match = i;
        }
        return match;
    }

    /// <summary>Runs the open balance transfers through the payoff simulator on the given
    /// monthly budget: per transfer, the month it clears and the balance left at promo end;
    /// for the whole plan, the months to debt-free and the total interest. A tracker card's
    /// minimum payment is counted once, on its first transfer.</summary>
    public BtClearPlan GetBtClearPlan(decimal monthlyBudget, DateTime? asOf = null)
    {
        var today = (asOf ?? DateTime.Today).Date;
        // The transfers are loaded with the defaults, so they are scoped to the current partner.
        // Transfers that are done, at zero balance, or have an unparsed promo end are excluded.
        var openBts = LoadBalanceTransfers()
            .Where(b => !b.IsDone && b.CurrentBalance > 0 && b.PromoEndDate != DateTime.MinValue)
            .ToList();

        // With no open transfers, the plan reports the budget, zero minimums, zero months, no
        // debt-free month and no rows.
        if (openBts.Count == 0)
            return new BtClearPlan(monthlyBudget, 0m, false, 0, null, 0m, 0, new List<BtClearPlanRow>());

        var cards = ReadCsv("credit-card-tracker.csv");
        // Distinct identities let several transfers to one card share a single index into
        // cardForIdentity.
        var identities = openBts
            .Select(b => BtCardIdentity(b.ToCardName, b.ToCardLast4))
            .Distinct()
            .ToList();
        var cardForIdentity = MatchUniqueBalanceTransferCards(
            identities,
            cards.Select(c => BtCardIdentity(c.GetValueOrDefault("Card Name"), c.GetValueOrDefault("Last 4"))).ToList());
        // A name-only identity gives up its match when a same-named identity with digits exists.
        // The card is then tied to the more specific identity.
        for (var i = 0; i < identities.Count; i++)
        {
            if (identities[i].Last4.Length == 0
                && identities.Any(other => other.Name == identities[i].Name && other.Last4.Length > 0))
                cardForIdentity.Remove(i);
        }
        // Identities still unmatched fall back to a unique last-4 match, which can point several
        // identities at one card.
        for (var i = 0; i < identities.Count; i++)
        {
            if (cardForIdentity.ContainsKey(i)) continue;
            var byLast4 = UniqueLastFourTrackerCard(identities[i].Name, identities[i].Last4, cards);
            if (byLast4.HasValue) cardForIdentity[i] = byLast4.Value;
        }

        var simCards = new List<SimCard>();
        var carriesMinimum = new List<bool>();
        var cardsWithMinimum = new HashSet<int>();
        foreach (var transfer in openBts)
        {
            // The identity is rebuilt the same way as above, so IndexOf finds the same tuple.
            var identityIndex = identities.IndexOf(BtCardIdentity(transfer.ToCardName, transfer.ToCardLast4));
            var minimum = cardForIdentity.TryGetValue(identityIndex, out var cardIndex)
                ? ParseMoney(cards[cardIndex].GetValueOrDefault("Min Payment"))
                : 0m;
            // HashSet.Add returns false for a card already seen, so a card's minimum is charged
            // only on its first transfer. When no card matched, the minimum is 0 and the
            // short-circuit skips Add, so the default cardIndex of 0 is never recorded.
            var actuallyAMinimum = minimum > 0 && cardsWithMinimum.Add(cardIndex);
            carriesMinimum.Add(actuallyAMinimum);
            // CurrentApr is 0 because the balance is treated as still under the promo, and the
            // post-promo APR is converted from a percent to a fraction.
            simCards.Add(new SimCard
            {
                Name = transfer.ToCardName,
                Last4 = (transfer.ToCardLast4 ?? "").Trim(),
                StartBalance = transfer.CurrentBalance,
                Balance = transfer.CurrentBalance,
                CurrentApr = 0m,
                PostPromoApr = transfer.PostPromoAPR / 100m,
                PromoEnd = transfer.PromoEndDate.Date,
                MinPayment = actuallyAMinimum ? minimum : 0m
            });
        }

        // payoff.Cards is read below by the same index as simCards and openBts.
        var payoff = DebtPayoffEngine.Simulate(simCards, monthlyBudget, PayoffStrategy.PromoAware, today);

        var rows = new List<BtClearPlanRow>();
        for (var i = 0; i < openBts.Count; i++)
        {
            var transfer = openBts[i];
            var simulated = payoff.Cards[i];
            var promoAlreadyEnded = transfer.PromoEndDate.Date <= today;
            // PayoffMonth is treated as 1-based: month 1 is today's month, and month 3 is two
            // months on.
            DateTime? plannedClearMonth = simulated.PayoffMonth.HasValue
                ? today.AddMonths(simulated.PayoffMonth.Value - 1)
                : null;
            // Once the promo has ended, the current balance itself is what sits past the cliff.
            // Otherwise the simulated promo-end balance is used, or 0 when the simulator gives
            // none.
            var projectedBalance = promoAlreadyEnded
                ? transfer.CurrentBalance
                : simulated.PromoEndBalance.GetValueOrDefault();
            // A transfer counts as cleared before the cliff only if its promo is still ahead and
            // its projected balance is at or below zero.
            rows.Add(new BtClearPlanRow(
                transfer.ToCardName,
                transfer.ToCardLast4,
                transfer.CurrentBalance,
                transfer.PromoEndDate.Date,
                promoAlreadyEnded,
                plannedClearMonth,
                !promoAlreadyEnded && projectedBalance <= 0,
                projectedBalance,
                ZenviVia.FinanceCore.BtCliffMath.FirstMonthCliffInterest(projectedBalance, transfer.PostPromoAPR),
                simCards[i].MinPayment,
                carriesMinimum[i]));
        }

        // A non-positive month count yields no debt-free month. Otherwise the same 1-based month
        // offset from today applies.
        DateTime? debtFreeMonth = payoff.MonthsToDebtFree <= 0
            ? null
            : today.AddMonths(payoff.MonthsToDebtFree - 1);
        // The count of cards with minimums is the number of transfers flagged as carrying one,
        // which is one per matched card that has a positive minimum.
        return new BtClearPlan(
            monthlyBudget,
            payoff.TotalMins,
            payoff.Infeasible,
            payoff.MonthsToDebtFree,
            debtFreeMonth,
            payoff.TotalInterest,
            carriesMinimum.Count(k => k),
            rows);
    }
}
