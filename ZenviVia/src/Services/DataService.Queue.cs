/*
 * Maps each queue item's SourceType and SourceId back to current data to phrase why it cleared. It
 * also loads balance transfers from balance-transfers.csv, merged with rows derived from
 * credit-card-tracker.csv. The resolve switch parses key formats made by the candidate generators,
 * such as "perk:{id}:deadline:{date}", and reloads the matching record, so the two sides must
 * agree on key shape. LoadBalanceTransfers reads the CSV, appends derived rows, and filters to the
 * current partner's cards unless the whole household is requested. It then fills countdown, pace,
 * urgency and cost fields on every row before sorting.
 */
using System.Globalization;
using ZenviVia.FinanceCore;

namespace ZenviVia.Services
{
    /// <summary>
    /// Partial: works out, per Action Queue SourceType, why a previously-surfaced item has cleared
    /// (bill paid, subscription reviewed, invoice settled, estimated-tax payment recorded, import fresh,
    /// backup made, goal reached, loan updated, balance transfer paid off).
    /// </summary>
    public partial class DataService
    {
        /// <summary>
        /// Returns a short, human-readable reason why <paramref name="item"/> left the queue, based on its
        /// SourceType; types without a specific check return "Resolved".
        /// </summary>
        private string ComputeAutoResolveReason(ActionQueueItem item, DateTime today)
        {
            switch (item.SourceType)
            {
                case "BalanceTransfer":
                    {
                        // Strip an episode suffix (":outreach"/":pace"/":mid"/":end"/":closed") before the id lookup.
                        var baseId = item.SourceId;
                        string suffix = "";
                        // For "7:mid", lastColon is 1, so suffix becomes "mid" and baseId becomes
                        // "7", which must equal BTId.ToString(). A derived row's negative id such
                        // as "-1" is compared the same way.
                        if (BtKeyHasEpisodeSuffix(baseId))
                        {
                            int lastColon = baseId.LastIndexOf(':');
                            suffix = baseId.Substring(lastColon + 1);
                            baseId = baseId.Substring(0, lastColon);
                        }

                        // The whole household is loaded as of the current date, so an item raised
                        // for either partner's transfer can still be found. The today argument is
                        // not used here.
                        string scopeFile = "balance-transfers.csv"; bool whole = true; DateTime? asOfD = null;
                        var bt = LoadBalanceTransfers(scopeFile, whole, asOfD).FirstOrDefault(b => b.BTId.ToString() == baseId);
                        // A transfer missing from both the CSV and the derived rows reports as
                        // untracked.
                        if (bt is null) return "No longer tracked";

                        switch (suffix)
                        {
                            case "closed":
                                // A "closed" key reports the window as closed only when the
                                // transfer is done. Otherwise the balance has been raised again.
                                return bt.IsDone ? "Promo window closed" : "Balance is back above zero";
                            case "end":
                                return "Statement-check window passed";
                            default:
                                // ":outreach"/":pace"/":mid", or a key without an episode suffix
                                if (bt.IsDone) return "Balance cleared";
                                if (suffix == "pace") return "Back on pace";
                                if (suffix.Length > 0) return "Reached the next checkpoint";
                                return "Out of the warning window";
                        }
                    }

                case "MonthlyClose":
                    {
                        // "close:yyyy-MM": completed once any account balance was recorded during that month.
                        var monthKey = item.SourceId.Length > "close:".Length ? item.SourceId.Substring("close:".Length) : "";
                        if (DateTime.TryParseExact(monthKey + "-01", "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var monthStart))
                        {
                            var monthEnd = monthStart.AddMonths(1);
                            if (LoadAccountBalances().Any(b => b.AsOfDate >= monthStart && b.AsOfDate < monthEnd))
                                return $"{monthStart:MMMM} close completed";
                        }
                        // An unparseable month key, or a month with no recorded balance, falls
                        // back to the generic month-ended reason.
                        return "Month ended";
                    }

                case "Subscription":
                    {
                        // Without the "sub:" prefix the id is empty, int.TryParse fails, and the
                        // item reports as untracked.
                        var id = item.SourceId.StartsWith("sub:") ? item.SourceId.Substring("sub:".Length) : "";
                        if (!int.TryParse(id, out var sid)) return "No longer tracked";
                        var sub = LoadSubscriptions().FirstOrDefault(s => s.SubscriptionId == sid);
                        if (sub is null) return "No longer tracked";
                        if (string.Equals(sub.Status, "Cancelled", StringComparison.OrdinalIgnoreCase)) return "Cancelled";
                        // A subscription that is not cancelled resolves through a review date when
                        // it has one; otherwise its review window is taken as passed.
                        return sub.LastReviewedDate is not null ? "Marked reviewed" : "Window passed";
                    }

                case "Invoice":
                    {
                        // item.SourceId == "inv:" + invoice id.
                        var idPart = item.SourceId.StartsWith("inv:") ? item.SourceId.Substring("inv:".Length) : "";
                        // An invoice is matched by OtaId when it has one, otherwise by Id. A
                        // matched record that is not an invoice counts as untracked.
                        var invoice = LoadInvoicesForQueue().FirstOrDefault(i => (i.OtaId ?? i.Id) == idPart);
                        if (invoice is null || !invoice.IsInvoice) return "No longer tracked";
                        if (string.Equals(invoice.Status, "Paid", StringComparison.OrdinalIgnoreCase)) return "Invoice paid";
                        if (string.Equals(invoice.Status, "Draft", StringComparison.OrdinalIgnoreCase)) return "Moved back to draft";
                        // Still an invoice but neither paid nor draft, so the remaining reason
                        // given is a changed due date.
                        return "Due date updated";
                    }

                case "BusinessTax":
                    {
                        // SourceId == "esttax:" + due date as yyyy-MM-dd.
                        var datePart = item.SourceId.StartsWith("esttax:") ? item.SourceId.Substring("esttax:".Length) : "";
                        bool isDueKey = DateTime.TryParseExact(datePart, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var qDue);
                        // The payment check runs before the deadline check, so a past quarter with
                        // a recorded payment reports the payment. A key that is not a date reports
                        // as not on estimates.
                        if (isDueKey && HasEstimatedTaxPaymentInWindow(qDue, today)) return "Payment recorded";
                        if (isDueKey && qDue < today) return "Deadline passed";
                        return "Not on quarterly estimates";
                    }

                // These two types resolve only when their condition is met, so the SourceType
                // alone gives the reason.
                case "ImportFreshness":
                    return "Fresh import recorded";

                case "Backup":
                    return "Backup created";

                case "Goal":
                    {
                        var goalId = item.SourceId.StartsWith("goal:") ? item.SourceId.Substring("goal:".Length) : "";
                        // Only the segment before any further ':' is the goal id. A non-numeric id
                        // becomes 0, so it matches only a goal whose id is 0.
                        if (!int.TryParse(goalId.Split(':')[0], out var gid)) gid = 0;
                        var goal = LoadGoals().FirstOrDefault(gg => gg.GoalId == gid);
                        if (goal is null) return "No longer tracked";
                        if (goal.Archived) return "Goal archived";
                        // Progress is computed for all goals and then picked by id. No matching
                        // progress entry falls through to "Target updated".
                        var progress = SafeList(() => ComputeGoalProgresses(false, today, null)).FirstOrDefault(p => p.GoalId == gid);
                        if (progress?.IsComplete == true) return "Goal reached";
                        if (progress?.IsOnTrack == true) return "Back on pace";
                        return "Target updated";
                    }

                case "Loan":
                    {
                        var loanId = item.SourceId.StartsWith("loan:") ? item.SourceId.Substring("loan:".Length) : "";
                        if (!int.TryParse(loanId, out var lid)) return "No longer tracked";
                        var loan = LoadLoans().FirstOrDefault(l => l.LoanId == lid);
                        // A loan that still exists resolves through its maturity date changing,
                        // which is the only reason given here.
                        return loan is null ? "No longer tracked" : "Maturity date updated";
                    }

                case "CardPerk":
                    {
                        // A perk marked used or a posted bonus says so; otherwise a passed deadline in the key is reported.
                        var sourceParts = item.SourceId.Split(':', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                        // For "perk:42:deadline:…", the second part is "42". A missing or
                        // non-numeric id becomes 0, which skips the perk lookup entirely.
                        var perkId = sourceParts.Length >= 2 && int.TryParse(sourceParts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedId) ? parsedId : 0;
                        var perk = perkId > 0 ? LoadCardPerks(today).FirstOrDefault(p => p.PerkId == perkId) : null;
                        if (perk is not null)
                        {
                            // Being marked used is checked before being posted, so a perk that is
                            // both reports "Marked used".
                            if (string.Equals(perk.Status, "Used", StringComparison.OrdinalIgnoreCase)) return "Marked used";
                            if (perk.IsPosted) return "Bonus posted";
                        }

                        // Only deadline-keyed items can report a passed deadline; post-keyed items
                        // skip this check. A deadline equal to today is not yet passed.
                        if (sourceParts.Length >= 4
                            && (string.Equals(sourceParts[2], "deadline", StringComparison.OrdinalIgnoreCase))
                            && DateTime.TryParseExact(sourceParts[3], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var sourceDeadline)
                            && sourceDeadline.Date < today)
                        {
                            return "Deadline passed";
                        }

                        return "Resolved";
                    }

                case "FollowThrough":
                    {
                        // The rule was removed, went inactive, or a newer import moved its check window.
                        var ruleId = FollowThroughRuleIdFromSourceId(item.SourceId);
                        var rule = LoadFollowThroughRules().FirstOrDefault(r => r.RuleId == ruleId);
                        // A missing rule is checked before an inactive one. An active rule that
                        // still exists means the import-dated key changed.
                        if (rule is null) return "Rule removed";
                        if (!rule.IsActive) return "Rule closed";
                        return "Newer import changed the check window";
                    }

                default:
                    return "Resolved";
            }
        }

        /// <summary>
        /// By default the result is limited to the current partner's cards, and day counts use the
        /// current date. Setting wholeHousehold or passing asOf changes each of these.
        /// </summary>
        public List<BalanceTransfer> LoadBalanceTransfers(string fileName = "balance-transfers.csv", bool wholeHousehold = false, DateTime? asOf = null)
        {
            var scopePartner = wholeHousehold ? null : CurrentPartnerShortName;
            var items = new List<BalanceTransfer>();
            // Without the CSV the method returns before card-tracker rows are derived, so the
            // result is empty even if the tracker has promos.
            if (!DataFileExists(fileName))
            {
                return items;
            }

            // Missing fields and bad data do not throw. Lines starting with '#' are skipped, and
            // values are trimmed.
            var config = new CsvHelper.Configuration.CsvConfiguration(CultureInfo.InvariantCulture)
            {
                HasHeaderRecord = true,
                MissingFieldFound = null,
                BadDataFound = null,
                TrimOptions = CsvHelper.Configuration.TrimOptions.Trim,
                Comment = '#',
                AllowComments = true
            };

            using var sr = new StringReader(ReadDataText(fileName));
            using var csv = new CsvHelper.CsvReader(sr, config);
            // The first Read loads the header row and ReadHeader registers it, so GetField can
            // look up columns by name.
            csv.Read();
            csv.ReadHeader();
            while (csv.Read())
            {
                var id = csv.GetField("BTId") ?? "";
                // Rows without a numeric BTId are skipped, which also drops blank or stray lines.
                if (string.IsNullOrWhiteSpace(id) || !int.TryParse(id, out _)) continue;

                DateTime.TryParse(csv.GetField("TransferDate"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var xfer);
                DateTime.TryParse(csv.GetField("PromoEndDate"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var promoEnd);

                items.Add(new BalanceTransfer
                {
                    BTId = int.Parse(id),
                    FromCardLast4 = csv.GetField("FromCardLast4") ?? "",
                    ToCardLast4 = csv.GetField("ToCardLast4") ?? "",
                    FromCardName = csv.GetField("FromCardName") ?? "",
                    ToCardName = csv.GetField("ToCardName") ?? "",
                    Amount = ParseMoney(csv.GetField("Amount")),
                    Fee = ParseMoney(csv.GetField("Fee")),
                    FeePercent = ParseMoney(csv.GetField("FeePercent")),
                    TransferDate = xfer,
                    PromoEndDate = promoEnd,
                    PostPromoAPR = ParseMoney(csv.GetField("PostPromoAPR")),
                    CurrentBalance = ParseMoney(csv.GetField("CurrentBalance")),
                    Status = csv.GetField("Status") ?? "active",
                    Notes = csv.GetField("Notes") ?? ""
                });
            }

            // Derived rows are deduplicated against the CSV rows only, before partner scoping is
            // applied.
            items.AddRange(DeriveBalanceTransfersFromCardTracker(items));

            if (!string.IsNullOrWhiteSpace(scopePartner))
            {
                // The owner of each card is keyed by its last four digits. When several tracker
                // rows share the same digits, the first row's Owner wins.
                var ownerByLast4 = ReadCsv("credit-card-tracker.csv")
                    .Where(c => !string.IsNullOrWhiteSpace(c.GetValueOrDefault("Last 4", "")))
                    .GroupBy(c => c.GetValueOrDefault("Last 4", "").Trim(), StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First().GetValueOrDefault("Owner", ""), StringComparer.OrdinalIgnoreCase);

                items = items.Where(bt =>
                {
                    var toKey = (bt.ToCardLast4 ?? "").Trim();
                    // Transfers are scoped by the destination card. A destination missing from the
                    // tracker drops the row, and cards owned by "Joint" are kept for every
                    // partner.
                    if (string.IsNullOrEmpty(toKey) || !ownerByLast4.TryGetValue(toKey, out var owner)) return false;
                    return string.Equals(owner, scopePartner, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(owner, "Joint", StringComparison.OrdinalIgnoreCase);
                }).ToList();
            }

            var today = (asOf ?? DateTime.Today).Date;
            foreach (var bt in items)
            {
                bt.DaysRemaining = (int)(bt.PromoEndDate - today).TotalDays;
                bt.DaysElapsed = (int)(today - bt.TransferDate).TotalDays;
                // 30.4375 is 365.25 divided by 12, an average month length. For example, 91 days
                // gives about 2.99 months, so a balance of 3000 needs about 1003 per month.
                var monthsRemaining = bt.DaysRemaining / 30.4375m;
                bt.MonthsRemaining = monthsRemaining;
                bt.MonthlyPaymentNeeded = monthsRemaining > 0 ? bt.CurrentBalance / monthsRemaining : 0;

                // Amount + Fee is the balance that must reach zero when the promo ends: use it as the denominator.
                var totalDebt = bt.Amount + bt.Fee;
                var paidDown = totalDebt - bt.CurrentBalance;
                // For example, an amount of 5000 plus a fee of 150 gives 5150. A current balance
                // of 2575 means 2575 has been paid, which is 50% paid down.
                bt.PercentPaidDown = totalDebt > 0 ? (paidDown / totalDebt) * 100 : 0;

                // A zero or negative promo span is treated as 1 day, which avoids dividing by
                // zero.
                var totalDays = (bt.PromoEndDate - bt.TransferDate).TotalDays > 0 ? (decimal)(bt.PromoEndDate - bt.TransferDate).TotalDays : 1;
                var pctTimeElapsed = ((decimal)bt.DaysElapsed / totalDays) * 100;
                bt.PercentTimeElapsed = pctTimeElapsed;
                // For example, 50% paid down with 60% of the time elapsed gives -10, which is
                // below -5 and so rates "warn" when more than 120 days remain.
                bt.OnTrackPercent = pctTimeElapsed > 0 ? bt.PercentPaidDown - pctTimeElapsed : bt.PercentPaidDown;

                // The checks run in order. Done (paid-off status or no balance) comes first, then
                // expired, then danger (under 60 days or more than 15 points behind), then warn
                // (under 120 days or more than 5 points behind).
                bt.UrgencyLevel = bt.Status.Equals("paid-off", StringComparison.OrdinalIgnoreCase) || bt.CurrentBalance <= 0
                    ? "done"
                    : bt.DaysRemaining < 0
                        ? "expired"
                        : bt.DaysRemaining < 60 || bt.OnTrackPercent < -15 ? "danger"
                        : bt.DaysRemaining < 120 || bt.OnTrackPercent < -5 ? "warn"
                        : "ok";

                // Interest is simple daily interest at the post-promo APR for days past the promo
                // end. For example, a balance of 1000 at 24% for 30 days adds about 19.73.
                bt.TotalTrueCost = bt.Fee;
                if (bt.DaysRemaining < 0 && bt.CurrentBalance > 0)
                {
                    var daysOver = (decimal)(-bt.DaysRemaining);
                    var daily = bt.PostPromoAPR / 100m / 365m;
                    bt.EstimatedInterestSincePromoEnded = bt.CurrentBalance * daily * daysOver;
                    bt.TotalTrueCost += bt.EstimatedInterestSincePromoEnded;
                }

                // Pace model.
                bt.PaceMonthlyActual = BtCliffMath.ActualPaceMonthly(totalDebt, bt.CurrentBalance, bt.DaysElapsed);
                // A pace counts as established only after 14 days have elapsed since the transfer.
                // A done transfer projects a zero balance at the promo end.
                bt.PaceIsEstablished = bt.DaysElapsed >= 14;
                bt.ProjectedBalanceAtPromoEnd = bt.IsDone ? 0m : BtCliffMath.ProjectedBalanceAtCliff(bt.CurrentBalance, bt.PaceMonthlyActual, monthsRemaining);
                bt.CliffFirstMonthInterest = BtCliffMath.FirstMonthCliffInterest(bt.ProjectedBalanceAtPromoEnd, bt.PostPromoAPR);
                bt.CliffTwelveMonthInterest = BtCliffMath.TwelveMonthCarryInterest(bt.ProjectedBalanceAtPromoEnd, bt.PostPromoAPR, bt.PaceMonthlyActual);
            }

            // Done transfers sort after all others, and each group is ordered by soonest promo
            // end.
            return items.OrderBy(b => b.UrgencyLevel == "done" ? 1 : 0).ThenBy(b => b.PromoEndDate).ToList();
        }

        /// <summary>
        /// Synthesizes BalanceTransfer rows from any credit card with a non-zero balance and a BT Promo end date
        /// that isn't already represented in <paramref name="existing"/>. Lets the per-card tracker on /Cards stay
        /// the source of truth for what BTs exist, while the dedicated /balance-transfers page still stars each
        /// promo with day countdown, monthly target, and true cost. Derived rows are temp-keyed with negative
        /// BTIds so they don't collide with hand-recorded rows.
        /// </summary>
        private List<BalanceTransfer> DeriveBalanceTransfersFromCardTracker(List<BalanceTransfer> existing)
        {
            var derived = new List<BalanceTransfer>();
            var cards = ReadCsv("credit-card-tracker.csv");
            // Counts down from -1, giving -1, -2 and so on, one per derived row in tracker order.
            var nextId = -1;

            // When several accounts share the same last four digits, the first account's id is
            // used.
            var accountIdByLast4 = LoadAccounts()
                .Where(a => !string.IsNullOrEmpty(a.Last4))
                .GroupBy(a => a.Last4, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().AccountId, StringComparer.OrdinalIgnoreCase);

            var historyByAccountId = LoadAccountBalances()
                .GroupBy(b => b.AccountId)
                .ToDictionary(g => g.Key, g => g.OrderBy(b => b.AsOfDate).ToList());

            foreach (var c in cards)
            {
                var balance = ParseMoney(c.GetValueOrDefault("Current Balance"));
                // Cards with no positive balance, or with no parseable promo end date, are not
                // treated as balance transfers.
                if (balance <= 0) continue;
                var promoEnd = ParseDate(c.GetValueOrDefault("BT Promo Ends"));
                if (promoEnd is null) continue;
                var cardName = c.GetValueOrDefault("Card Name", "");
                var last4 = c.GetValueOrDefault("Last 4", "");

                // A card counts as already recorded when a CSV row matches its last four digits or
                // its name, with a promo end in the same year and month. An empty last four digits
                // can still match on name.
                if (existing.Any(e =>
                    ((!string.IsNullOrEmpty(last4) && string.Equals(e.ToCardLast4, last4, StringComparison.OrdinalIgnoreCase))
                     || string.Equals(e.ToCardName, cardName, StringComparison.OrdinalIgnoreCase))
                    && e.PromoEndDate.Year == promoEnd.Value.Year && e.PromoEndDate.Month == promoEnd.Value.Month))
                {
                    continue;
                }

                // The post-promo APR is used when positive; otherwise the purchase APR becomes the
                // rate after the promo.
                var postPromoApr = ParsePercentAsNumber(c.GetValueOrDefault("Post-Promo BT APR"));
                var purchaseApr  = ParsePercentAsNumber(c.GetValueOrDefault("Purchase APR"));

                var estimatedAmount = balance;
                // Without history, the current balance stands in for the amount, and the transfer
                // date is 12 months before the promo end.
                var estimatedDate = promoEnd.Value.AddMonths(-12);
                if (!string.IsNullOrEmpty(last4)
                    && accountIdByLast4.TryGetValue(last4, out var acctId)
                    && historyByAccountId.TryGetValue(acctId, out var hist)
                    && hist.Count > 0)
                {
                    // The highest recorded balance replaces the estimate only when it exceeds
                    // today's balance. For example, a peak of 6000 against a current balance of
                    // 4000 gives an amount of 6000, dated on the day of that peak.
                    var peak = hist.OrderByDescending(b => b.Balance).First();
                    if (peak.Balance > balance)
                    {
                        estimatedAmount = peak.Balance;
                        estimatedDate = peak.AsOfDate;
                    }
                }

                derived.Add(new BalanceTransfer
                {
                    BTId = nextId--,
                    FromCardLast4 = "",
                    ToCardLast4 = last4,
                    FromCardName = "(unknown — derived from card tracker)",
                    ToCardName = cardName,
                    Amount = estimatedAmount,
                    Fee = 0,
                    FeePercent = 0,
                    TransferDate = estimatedDate,
                    PromoEndDate = promoEnd.Value,
                    PostPromoAPR = postPromoApr > 0 ? postPromoApr : purchaseApr,
                    CurrentBalance = balance,
                    Status = "active",
                    Notes = "Derived from credit-card-tracker.csv + account-balance history. Add an explicit row on /BalanceTransfers if you want to record the original transfer date, amount, and fee precisely.",
                    IsDerived = true
                });
            }

            return derived;
        }
    }
}
