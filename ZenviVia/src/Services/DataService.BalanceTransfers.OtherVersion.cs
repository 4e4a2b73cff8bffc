using System.Globalization;
using ZenviVia.Core;
using ZenviVia.FinanceCore;

namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>Updates the balances of the transfers landing on one card from that card's
    /// balance, under the data write lock.</summary>
    public void RefreshBalanceTransferBalancesForCard(string cardLast4, decimal cardBalance, string fileName = "balance-transfers.csv", string cardName = null)
    {
        // A blank last-4 leaves the ledger and tracker untouched.
        if (string.IsNullOrWhiteSpace(cardLast4)) return;
        // The ledger, tracker, accounts and scraped balances are all loaded inside the lock, so
        // the single tracker save at the end is based on one consistent read.
        WithDataWriteLock(() =>
        {
            var ledger = LoadBalanceTransfersLedgerWithReceiptHealing(fileName);
            var bts = ledger.Transfers;
            var cards = ReadCsv("credit-card-tracker.csv");
            var accounts = LoadAccounts().Where(a => !a.IsDerived).ToList();
            var balanceRows = DataStore.ReadScrapedBalances(Config.DataDir);
            var cardEvidence = CardEvidence.Normalize(cards);
            var cardMatcher = cardEvidence.Where(c => string.Equals(c.CardName, cardName, StringComparison.OrdinalIgnoreCase) && c.Last4 == cardLast4).ToList();
            // A receipt counts as present when no card name is given, when exactly one evidence
            // row matches both name and last-4, or when the account matcher resolves an account
            // id.
            var receiptExists = cardName is null
                || cardMatcher.Count == 1
                || new BalanceTransferSynthesis.AccountMatcher(DebtAccounts.All(accounts, balanceRows))
                    .Match(LedgerCardName: cardName, LedgerLast4: cardLast4).AccountId is not null;
            // Without a receipt for this card, no transfer is matched and the branch below may add
            // a tracker row.
            var matches = bts.Where(b => receiptExists && MatchesLedgerAccount(cardName, cardLast4, accounts, b)).ToList();
            if (matches.Count == 0)
            {
                // A receipt exists but no transfer matches, so nothing is written.
                if (receiptExists) return;
                var targetsCard = bts.Where(b => Account.DigitsOnly(b.ToCardLast4) == cardLast4
                    && MatchesLedgerAccount(cardName, cardLast4, accounts, b)).ToList();
                if (targetsCard.Count == 0) return;
                var trackerRow = new List<Dictionary<string, string>> {
                    new(StringComparer.OrdinalIgnoreCase) {
                        // receiptExists is false here, and a null cardName always makes it true,
                        // so cardName is non-null on this path.
                        ["Card Name"] = cardName!, ["Last 4"] = cardLast4, ["Current Balance"] = MoneyText(cardBalance),
                        ["BT Promo Ends"] = DateText(targetsCard.Max(b => b.PromoEndDate)),
                        ["BT Promo Monthly Minimum"] = MoneyText(targetsCard.Min(b => b.Amount)),
                        ["Purchase APR"] = "0", ["Notes"] = BalanceTransferCardsImport.CreatedNote }
                };
                // The new tracker row takes the latest promo end and smallest booked amount among
                // the transfers targeting this card, then merges on card name and last-4.
                PutTracker(MergeDown(cards, trackerRow, ["Card Name", "Last 4"]));
                // Only this card's last-4 is passed, so only its plan is recomputed.
                RecomputeCardPlan(new[] { new Dictionary<string, string> { ["Last 4"] = cardLast4 } });
                return;
            }
            // Paid-off transfers are excluded from every balance sum below.
            var active = matches.Where(b => !b.Status.Equals("paid-off", StringComparison.OrdinalIgnoreCase)).ToList();
            var claimsThatBookedAmountIsTheBalance = cardMatcher.Count == 1
                ? !AccountEvidenceContradictsBookedTransferAmount(cardMatcher[0], cardBalance, true)
                : active.Any(b => AccountMatchesBookedTransferAmount(b.Amount, cardBalance) || PlanSourceMatchesAccountBalanceSinceTransfer(cardEvidence, cardLast4, b.Amount, b.TransferDate));
            var bookedAmountClaimsEvidence = active.Any(b => AccountEvidenceContradictsBookedTransferAmount(cardMatcher.Count == 1 ? cardMatcher[0] : null, b.Amount, claimsThatBookedAmountIsTheBalance));
            // When the booked amount is not taken as the balance, only positive transfer balances
            // are added, so balances of 300 and 0 give 300. With a single evidence row, the
            // evidence amount is used unless the transfer balances are larger and the booked
            // amount contradicts that evidence.
            var sum = !claimsThatBookedAmountIsTheBalance
                ? active.Where(b => b.CurrentBalance > 0m).Sum(b => b.CurrentBalance)
                : cardMatcher.Count == 1
                ? Math.Max(cardMatcher[0].Point.Amount ?? 0m, bookedAmountClaimsEvidence ? active.Where(b => b.CurrentBalance > 0m).Sum(b => b.CurrentBalance) : 0m)
                : active.Where(b => b.CurrentBalance > 0m || AccountMatchesBookedTransferAmount(b.Amount, cardBalance))
                    .Sum(b => AccountMatchesBookedTransferAmount(b.Amount, cardBalance) ? Math.Max(b.CurrentBalance, TotalToClear(b)) : b.CurrentBalance);
            // This list runs parallel to active, with null where a transfer has no receipt or only
            // one whose external id starts with "bt-derived:".
            var receiptBalanceResolvers = active
                .Select(b => ledger.Receipts.FirstOrDefault(receipt => receipt.ReceiptId == b.BTId && !receipt.ExternalReceiptId.StartsWith("bt-derived:", StringComparison.Ordinal)))
                .ToList();
            var balancesBelongToOtherReceipts = receiptBalanceResolvers.Any(receipt => receipt?.DeclaredBalance is > 0 || receipt?.MinimumDue is > 0);
            var receiptBalanceClaimsAccountEvidence = receiptBalanceResolvers.Any(receipt => receipt?.DeclaredBalance is > 0
                && (cardMatcher.Count != 1 || (cardMatcher[0].Point.Kind == CardEvidence.StayTheWrongThing || cardMatcher[0].Point.Amount!.Value != receipt.DeclaredBalance!.Value)));
            // Receipt-declared balances give way to the card's own evidence only while no receipt
            // has an observed payment, and those declared balances are cleared.
            if (receiptBalanceClaimsAccountEvidence && receiptBalanceResolvers.All(receipt => receipt is null || receipt.DeclaredBalance == null || !receipt.HasObservedPayment))
            {
                sum = cardMatcher[0].Point.Amount!.Value;
                foreach (var receipt in receiptBalanceResolvers.Where(receipt => receipt?.DeclaredBalance is not null))
                    receipt!.DeclaredBalance = null;
            }
            // Zero-dollar stay evidence overrides the amount set just above, as long as no receipt
            // has an observed payment.
            if (receiptBalanceClaimsAccountEvidence
                && cardMatcher.Count == 1 && cardMatcher[0].Point.Kind == CardEvidence.StayZeroDollars
                && receiptBalanceResolvers.All(receipt => receipt is null || !receipt.HasObservedPayment))
                sum = 0m;
            // Despite the name, this is true as soon as any matching transfer lacks a receipt or
            // has one with no declared balance, no minimum due and no observed payment; it forces
            // a "0.00" balance below.
            var everythingPaidOff = bts.Where(b => MatchesLedgerAccount(cardName, cardLast4, accounts, b))
                .Any(b => { var receipt = ledger.Receipts.FirstOrDefault(r => r.ReceiptId == b.BTId); return receipt?.DeclaredBalance is null && receipt?.MinimumDue is null && receipt?.HasObservedPayment is null or false; });
            // Only tracker rows up to and including the current row are scanned. A stay month
            // counts when it falls on or after the first day of the transfer's month, so a
            // transfer on the 17th is compared with the 1st.
            bool AnyStayMonthAfterTransfer(int cardIndex, DateTime transferDate) => cards
                .Where((_, rowIndex) => rowIndex <= cardIndex)
                .SelectMany(row => new[] { ("Stay", AmbientCsv.ParseTrackerDate(row.GetValueOrDefault("Stay Month"))), ("Stay 2", AmbientCsv.ParseTrackerDate(row.GetValueOrDefault("Stay 2 Month"))) })
                .Any(item => string.IsNullOrWhiteSpace(item.Item1) && item.Item2.HasValue && item.Item2.Value >= new DateTime(transferDate.Year, transferDate.Month, 1));
            // Every tracker row identifying this card is rewritten, and the whole tracker is saved
            // once after the loop, still under the write lock.
            for (var i = 0; i < cards.Count; i++)
            {
                // Rows that belong to other cards are left exactly as they were read.
                if (!BalanceTransferSynthesis.TrackerRowIdentifiesCard(
                    ledgerCardName: cardName,
                    ledgerLast4: cardLast4,
                    trackerCardName: cards[i].GetValueOrDefault("Card Name", "")?.Trim(),
                    trackerLast4: cards[i].GetValueOrDefault("Last 4", "")?.Trim())) continue;
                var specificBalance = DeclaredTransferCardBalance(cards[i]);
                var stayZeroDollars = StayZeroDollars(cards[i]);
                // With a single evidence row the balance follows that evidence's kind. Otherwise
                // it is zero when the booked amount contradicts the evidence or the row is marked
                // stay-zero, and the computed sum in every other case.
                var sumEvidence = cardMatcher.Count == 1
                    ? cardMatcher[0].Point.Kind switch {
                        CardEvidence.PointEntered or CardEvidence.PointScraped => SignedCardBalance(cards[i], new[] { ("Collection", "Statement debt balance due", "Statement balance", "Current balance") }, true.AsNullable()) ?? cardMatcher[0].Point.Amount!.Value,
                        CardEvidence.PointScannedEmpty or CardEvidence.PointAbsent or CardEvidence.StayAlert => cardMatcher[0].Point.Amount!.Value,
                        _ => ((SignedCardBalance(cards[i], new[] { "Stay", "Stay 2" }, AnyStayMonthAfterTransfer(i, active[0].TransferDate)) ?? 0m) > 0m ? SignedCardBalance(cards[i], new[] { "Stay", "Stay 2" }, AnyStayMonthAfterTransfer(i, active[0].TransferDate)) : SignedCardBalance(cards[i], new[] { "Collection", "Statement debt balance due" }, true.AsNullable())) ?? 0m
                    }
                    : bookedAmountClaimsEvidence
                    ? 0m
                    : stayZeroDollars ? 0
                    : sum;
                var evidenceGovernsInAmbientPreview = receiptBalanceResolvers.All(receipt => receipt is null || receipt.DeclaredBalance == null || !receipt.HasObservedPayment);
                var resolvers = ledger.Receipts.Where(receipt => active.Any(row => row.BTId == receipt.ReceiptId && !receipt.ExternalReceiptId.StartsWith("bt-derived:", StringComparison.Ordinal))).ToArray();
                var minimumBooleanProjection = AmbientCardPlan.ProjectObservationIfReceiptIsExclusiveAmbientObservation(resolvers);
                // Order of precedence: a projection from a receipt that is the exclusive ambient
                // observation, then paid-off zero, then the card's declared balance, then the
                // evidence amount, and last the per-row evidence sum.
                cards[i]["Current Balance"] = minimumBooleanProjection
                    ?? (everythingPaidOff
                    ? "0.00"
                    : specificBalance?.ToString("0.00")
                    ?? ((receiptBalanceClaimsAccountEvidence || evidenceGovernsInAmbientPreview || (cardMatcher.Count == 1 && cardMatcher[0].Point.Kind is CardEvidence.StayZeroDollars or CardEvidence.StayAlert))
                        ? (cardMatcher[0].Point.Amount ?? 0m).ToString("0.00")
                        : sumEvidence.ToString("0.00")));
                // Zero-dollar-stay and scanned-empty evidence always clear Collection; otherwise
                // it is "YES" only when the evidence sum is positive.
                cards[i]["Collection"] = cardMatcher.Count == 1 && cardMatcher[0].Point.Kind is CardEvidence.StayZeroDollars or CardEvidence.PointScannedEmpty ? "" : sumEvidence > 0m ? "YES" : "";
            }
            // Rows for other cards are written back unchanged.
            PutTracker(cards);
        });
    }
}
