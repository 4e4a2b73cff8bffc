/*
 * Builds a ranked list of short progress cards from goal progress, balance transfers, recent
 * account balance moves and budget status, and derives the monthly savings and debt-payoff paces
 * and month counts used for goal tracking. ComputeMomentumItems gives each card a SourceKey and a
 * Priority, keeps the highest-priority card per key, and then sorts and trims the list, with a
 * single fallback card when nothing qualifies. The pace helpers read dated balance series and skip
 * carry-forward rows. The holding-lot helpers keep basis and allocation markers and a lot-identity
 * tag inside a lot's notes text. They also hash a lot's fields into a revision string, so that a
 * basis confirmation under the data write lock only applies to the lot version the caller saw.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace ZenviVia.Services
{
    public partial class DataService
    {
        /// <summary>
        /// Goal progress, transfers, deltas and budgets each add candidate cards to one list, which
        /// is then ranked. limit is floored at 1, so a limit of 0 or below still returns one card.
        /// The result is never empty, because a fallback card is added when no candidate survives.
        /// </summary>
        public List<MomentumItem> ComputeMomentumItems(int limit = 6, DateTime? asOf = null, string? partnerShortName = null)
        {
            // The resolved partner is passed to goal progress and balance deltas only. Balance
            // transfers and budgets below are read without a partner filter.
            partnerShortName = EffectivePartner(partnerShortName);
            var items = new List<MomentumItem>();

            // Each goal passes through the branches below in order, and every branch that adds a
            // card ends with continue. A goal therefore yields at most one card, and an earlier
            // branch wins over a later one.
            foreach (var progress in ComputeGoalProgresses(includeArchived: false, asOf: asOf, partnerShortName: partnerShortName))
            {
                if (!progress.IsMeasurable)
                {
                    continue;
                }

                var href = $"/Goals#goal-{progress.Goal.GoalId}";
                // Any goal Type other than "DebtPayoff" is worded as a savings goal.
                var objectLabel = progress.Goal.Type == "DebtPayoff" ? "payoff goal" : "savings goal";

                // A complete goal gets priority 120 and skips the milestone, pace and target
                // checks.
                if (progress.IsComplete)
                {
                    items.Add(new MomentumItem
                    {
                        Kind = "win",
                        Badge = "Goal complete",
                        Title = $"{progress.Goal.Name} is fully funded",
                        Detail = $"You reached {progress.CurrentAmount:C0} of the {progress.Goal.TargetAmount:C0} target. That goal is done.",
                        Href = href,
                        Priority = 120,
                        Amount = progress.CurrentAmount,
                        SourceKey = $"goal:{progress.Goal.GoalId}"
                    });
                    continue;
                }

                // The milestone check needs both a positive current amount and a positive target.
                // Goals without a target fall through to the "Needs a target" branch.
                if (progress.CurrentAmount > 0 && progress.Goal.TargetAmount > 0)
                {
                    // The highest threshold reached is chosen. At 62% the milestone is 50 and the
                    // priority is 145; at 80% it is 75 and the priority is 170, which outranks a
                    // completed goal's 120. Below 25% the milestone is 0 and the goal falls
                    // through.
                    var milestone = progress.PercentComplete >= 75m
                        ? 75
                        : progress.PercentComplete >= 50m
                            ? 50
                            : progress.PercentComplete >= 25m
                                ? 25
                                : 0;

                    if (milestone > 0)
                    {
                        items.Add(new MomentumItem
                        {
                            Kind = "milestone",
                            Badge = $"{milestone}% milestone",
                            Title = $"{progress.Goal.Name} crossed {milestone}%",
                            Detail = $"{progress.CurrentAmount:C0} is already covered, with {progress.Remaining:C0} left to go.",
                            Href = href,
                            Priority = 95 + milestone,
                            Amount = progress.CurrentAmount,
                            SourceKey = $"goal:{progress.Goal.GoalId}"
                        });
                        continue;
                    }
                }

                // A goal with both a positive amount and a target reaches this point only when it
                // is under 25% complete.
                if (!progress.HasTargetAmount)
                {
                    items.Add(new MomentumItem
                    {
                        Kind = "next",
                        Badge = "Needs a target",
                        Title = $"{progress.Goal.Name} has no target amount",
                        Detail = $"This {objectLabel} has no target amount, so there's no gap or pace to measure yet. Add one to track progress against it.",
                        Href = href,
                        Priority = 70,
                        SourceKey = $"goal:{progress.Goal.GoalId}",
                        Topic = "goal-no-target"
                    });
                    continue;
                }

                // An on-track card also needs a positive monthly pace, so a goal on track with
                // zero pace falls to the next checks.
                if (progress.Goal.TargetDate.HasValue && progress.IsOnTrack && progress.MonthlyPace > 0m)
                {
                    items.Add(new MomentumItem
                    {
                        Kind = "steady",
                        Badge = "On track",
                        Title = $"{progress.Goal.Name} is on pace",
                        Detail = $"Current pace is {progress.MonthlyPace:C0}/mo against {progress.MonthlyRequired:C0}/mo needed for the target date.",
                        Href = href,
                        Priority = 80,
                        Amount = progress.MonthlyPace,
                        SourceKey = $"goal:{progress.Goal.GoalId}"
                    });
                    continue;
                }

                // The card amount is the shortfall in pace. For example, 300/mo required against
                // 180/mo pace shows "About $120/mo more" with Amount 120. A goal past its due date
                // shows the remaining balance instead.
                if (progress.Goal.TargetDate.HasValue && !progress.IsOnTrack && (progress.IsPastDue || progress.MonthlyRequired > progress.MonthlyPace))
                {
                    items.Add(new MomentumItem
                    {
                        Kind = "next",
                        Badge = "Next move",
                        Title = progress.IsPastDue
                            ? $"{progress.Goal.Name} is past its target date"
                            : $"{progress.Goal.Name} needs a catch-up move",
                        Detail = progress.IsPastDue
                            ? $"The {progress.Goal.TargetDate.Value:MMM yyyy} target date has passed with {progress.Remaining:C0} still to go."
                            : $"About {progress.MonthlyRequired - progress.MonthlyPace:C0}/mo more would put it back on pace for the target date.",
                        Href = href,
                        Priority = 70,
                        Amount = progress.IsPastDue ? progress.Remaining : progress.MonthlyRequired - progress.MonthlyPace,
                        SourceKey = $"goal:{progress.Goal.GoalId}"
                    });
                    continue;
                }

                // This catches goals with money assigned that matched no earlier branch, such as
                // those without a target date. A goal with nothing assigned gets no card here.
                if (progress.CurrentAmount > 0)
                {
                    items.Add(new MomentumItem
                    {
                        Kind = "steady",
                        Badge = "Progress started",
                        Title = $"{progress.Goal.Name} is moving",
                        Detail = $"{progress.CurrentAmount:C0} is already assigned to this {objectLabel}. Add a target date when you want pace tracking.",
                        Href = href,
                        Priority = 65,
                        Amount = progress.CurrentAmount,
                        SourceKey = $"goal:{progress.Goal.GoalId}"
                    });
                }
            }

            const string btCsv = "balance-transfers.csv";
            var transfers = LoadBalanceTransfers(btCsv);
            foreach (var transfer in transfers)
            {
                var href = $"/BalanceTransfers#bt-{transfer.BTId}";

                // A finished transfer counts as a win only when its amount is positive.
                if (transfer.IsDone && transfer.Amount > 0m)
                {
                    items.Add(new MomentumItem
                    {
                        Kind = "win",
                        Badge = "BT cleared",
                        Title = $"{transfer.ToCardName} balance transfer is cleared",
                        Detail = $"That {transfer.Amount:C0} promo balance is no longer hanging over the calendar.",
                        Href = href,
                        Priority = 110,
                        Amount = transfer.Amount,
                        SourceKey = $"bt:{transfer.BTId}"
                    });
                    continue;
                }

                // Active transfers below 20% paid down produce no card.
                if (transfer.IsActive && transfer.PercentPaidDown >= 20m)
                {
                    // Pace counts as reliable only when it is established and OnTrackPercent is at
                    // least -5. At -3 the card is "steady" with priority 88; at -8 it is "next"
                    // with priority 68 and the catch-up wording.
                    var paceReliable = transfer.PaceIsEstablished && transfer.OnTrackPercent >= -5m;
                    items.Add(new MomentumItem
                    {
                        Kind = paceReliable ? "steady" : "next",
                        Badge = paceReliable ? "BT on track" : "BT progress",
                        Title = $"{transfer.ToCardName} is {transfer.PercentPaidDown:0}% paid down",
                        Detail = paceReliable
                            ? $"{transfer.CurrentBalance:C0} remains, with about {transfer.MonthlyPaymentNeeded:C0}/mo needed before the promo ends."
                            : !transfer.PaceIsEstablished
                                ? $"{transfer.CurrentBalance:C0} remains. Pace is not established yet; the tracker shows the payment needed before the promo ends."
                                : $"{transfer.CurrentBalance:C0} remains. The tracker shows how much monthly catch-up would clear it before the promo ends.",
                        Href = href,
                        Priority = paceReliable ? 88 : 68,
                        Amount = transfer.PaidDown,
                        SourceKey = $"bt:{transfer.BTId}"
                    });
                }
            }

            // Favorable balance moves of at least $100 over the last week, limited to
            // debts, accounts backing an active goal, and savings accounts. At most
            // four such moves are considered.
            var goalLinkedAccountIds = LoadGoals()
                .Where(g => !g.Archived)
                .SelectMany(g => g.LinkedAccountIds)
                .ToHashSet();
            // Take(4) runs after both filters, so the four moves are the first qualifying ones in
            // the order GetAccountBalanceDeltas returns them.
            foreach (var delta in GetAccountBalanceDeltas(minDaysBack: 7, partnerShortName: partnerShortName)
                .Where(d => d.DeltaAmount.HasValue && d.FavorableDirection > 0 && Math.Abs(d.DeltaAmount.Value) >= 100m)
                .Where(d => d.IsLiability
                    || goalLinkedAccountIds.Contains(d.AccountId)
                    || (d.AccountSubtype != null && d.AccountSubtype.Contains("Savings", StringComparison.OrdinalIgnoreCase)))
                .Take(4))
            {
                // The null-forgiving access holds because of the HasValue filter. Abs makes the
                // shown amount positive whatever the sign of the move.
                var amount = Math.Abs(delta.DeltaAmount!.Value);
                items.Add(new MomentumItem
                {
                    Kind = "win",
                    Badge = delta.IsLiability ? "Debt down" : "Balance up",
                    Title = delta.IsLiability ? $"{delta.AccountName} balance is down" : $"{delta.AccountName} balance is up",
                    Detail = delta.PriorAsOf.HasValue
                        ? $"{amount:C0} favorable move since {delta.PriorAsOf.Value:MMM d}."
                        : $"{amount:C0} favorable move since the prior snapshot.",
                    Href = "/Accounts",
                    Priority = delta.IsLiability ? 78 : 74,
                    Amount = amount,
                    SourceKey = $"account:{delta.AccountId}"
                });
            }

            // Budgets that are all within pace are surfaced as one steady card rather
            // than a per-category one.
            try
            {
                var budgets = ComputeBudgetStatuses();
                // The Count check is needed because All returns true on an empty list, which would
                // otherwise claim steady budgets with no budgets at all. If ComputeBudgetStatuses
                // throws, no budget card is added and ranking still runs.
                if (budgets.Count > 0 && budgets.All(b => !b.IsOverBudget && !b.IsOnPaceToOverspend))
                {
                    items.Add(new MomentumItem
                    {
                        Kind = "steady",
                        Badge = "Budgets steady",
                        Title = "Tracked budgets are holding",
                        Detail = "Every category with a target is currently inside its monthly pace.",
                        Href = "/Budgets",
                        Priority = 60,
                        SourceKey = "budgets:steady"
                    });
                }
            }
            catch
            {
            }

            // Cards sharing a SourceKey, compared ignoring case, collapse to the one with the
            // highest Priority. OrderByDescending is stable, so on a tie the card added first is
            // kept. Equal priorities across keys are then ordered by title.
            var ranked = items
                .GroupBy(i => i.SourceKey, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.OrderByDescending(i => i.Priority).First())
                .OrderByDescending(i => i.Priority)
                .ThenBy(i => i.Title, StringComparer.OrdinalIgnoreCase)
                .Take(Math.Max(1, limit))
                .ToList();

            if (ranked.Count > 0)
            {
                return ranked;
            }

            // The fallback card has priority 1, and its wording depends on whether any unarchived
            // goal exists.
            var hasGoals = LoadGoals().Any(g => !g.Archived);
            ranked.Add(new MomentumItem
            {
                Kind = "next",
                Badge = hasGoals ? "Next check-in" : "Start here",
                Title = hasGoals ? "Open Goals for the next useful move" : "Set one goal to start building momentum",
                Detail = hasGoals
                    ? "Nothing new is flagged as a win yet. A fresh balance update or monthly close will give the tracker more to work with."
                    : "Pick one savings or payoff target. Once it is linked to an account, BrimeMex can reward real progress automatically.",
                Href = "/Goals",
                Priority = 1,
                SourceKey = "fallback"
            });
            return ranked;
        }

        /// <summary>
        /// Monthly savings pace from dated balance readings (carry-forward rows
        /// excluded). The newest reading must fall on or after the window start.
        /// The baseline is the newest reading on or before the window start that is
        /// at least a month older than the newest reading, otherwise the oldest such
        /// reading; without one the series is too short to measure.
        /// </summary>
        private static SavingsBalancePace SavingsBalanceMonthlyPace(List<AccountBalance>? series, DateTime windowStart)
        {
            // A null series and a series holding only carry-forward rows both give None.
            var dated = series?.Where(b => !IsAutoCarryForwardBalance(b)).ToList();
            if (dated == null || dated.Count == 0)
            {
                return SavingsBalancePace.None;
            }
            // The last element is taken as the newest reading, so the series is expected in
            // ascending date order.
            var latest = dated[^1];
            if (latest.AsOfDate.Date < windowStart.Date)
            {
                return SavingsBalancePace.None;
            }
            // A reading less than a month before the latest never anchors the
            // baseline, so the elapsed time is never near zero.
            var candidates = dated
                .Where(b => b.AsOfDate < latest.AsOfDate && ElapsedMonths(b.AsOfDate, latest.AsOfDate) >= 1m)
                .ToList();
            // When no candidate falls on or before the window start, the oldest candidate is used,
            // and that one lies inside the window.
            var baseline = candidates.LastOrDefault(b => b.AsOfDate <= windowStart)
                ?? candidates.FirstOrDefault();
            if (baseline == null)
            {
                return SavingsBalancePace.TooShort;
            }
            // Every candidate is at least one month older than the latest reading, so months is at
            // least 1 and the division is defined.
            var months = ElapsedMonths(baseline.AsOfDate, latest.AsOfDate);
            return new SavingsBalancePace(
                (latest.Balance - baseline.Balance) / months,
                baseline.AsOfDate.Date,
                latest.AsOfDate.Date,
                HasReadingInWindow: true);
        }

        /// <summary>
        /// Invariant culture keeps the month abbreviations the same whatever the current culture.
        /// </summary>
        private static string PaceDay(DateTime d) => d.ToString("MMM d, yyyy", CultureInfo.InvariantCulture);

        /// <summary>
        /// Text is chosen by whether the reading has a measured From/To span and by the cap.
        /// GrowthDropped with a zero or negative pace falls through to the ordinary balance
        /// sentences.
        /// </summary>
        private static string BalancePaceSentence(string accountName, SavingsBalancePace reading, DateTime windowStart, SavingsPaceCap cap)
        {
            if (reading.From.HasValue && reading.To.HasValue)
            {
                var from = reading.From.Value;
                var to = reading.To.Value;
                if (cap == SavingsPaceCap.GrowthDropped && reading.MonthlyPace > 0m)
                {
                    // A rising balance that can't be told apart from transactions
                    // pace leaves out adds nothing to pace.
                    return $"{accountName} has no transactions since {PaceDay(windowStart)}. " +
                        $"Its recorded balance rose from {PaceDay(from)} to {PaceDay(to)}, " +
                        "but pace leaves out some of this goal's transactions (a transfer or an excluded transaction) " +
                        "and that rise can't be told apart from them, so it adds nothing to pace.";
                }
                return cap == SavingsPaceCap.Limited
                    ? $"{accountName} has no transactions since {PaceDay(windowStart)}; its recorded balance moved from {PaceDay(from)} to {PaceDay(to)}."
                    : $"{accountName} has no transactions since {PaceDay(windowStart)}, so its pace is how its recorded balance moved from {PaceDay(from)} to {PaceDay(to)}.";
            }
            // No measurable baseline.
            return reading.HasReadingInWindow
                ? accountName + " has no transactions since " + PaceDay(windowStart) + ", and its recorded balances don't yet span a month, so it adds nothing to pace yet."
                : accountName + " has no transactions or recorded balance since " + PaceDay(windowStart) + ", so it adds nothing to pace.";
        }

        /// <summary>
        /// Combined pace for a goal backed by several savings accounts, measured between
        /// the first and last dates on or after the window start that every account
        /// recorded. Returns null when an account has fewer than two readings, there
        /// are fewer than two common dates, or a flow falls outside that interval.
        /// </summary>
        private static (decimal Pace, DateTime From, DateTime To)? CombinedSavingsBalanceMonthlyPace(
            IReadOnlyList<int> accountIds,
            IReadOnlyDictionary<int, List<AccountBalance>> seriesByAccount,
            DateTime windowStart,
            DateTime windowEnd,
            IReadOnlyList<DateTime> flowDates,
            decimal measurementMonths)
        {
            // When one account has two non-carry-forward readings on the same calendar date, the
            // latest of them is used.
            var sets = accountIds.Select(id =>
                seriesByAccount.TryGetValue(id, out var series)
                    ? series
                        .Where(b => b.AsOfDate.Date <= windowEnd.Date && !IsAutoCarryForwardBalance(b))
                        .GroupBy(b => b.AsOfDate.Date)
                        .ToDictionary(g => g.Key, g => g.OrderBy(b => b.AsOfDate).Last().Balance)
                    : null).ToList();
            if (sets.Any(rows => rows == null || rows.Count < 2))
            {
                return null;
            }
            // Growth only counts between dates every account recorded.
            var shared = sets[0].Keys.ToHashSet();
            foreach (var rows in sets.Skip(1))
            {
                shared.IntersectWith(rows.Keys);
            }
            // Only common dates on or after the window start can bound the interval.
            var commonDates = shared.Where(date => date >= windowStart.Date).OrderBy(date => date).ToList();
            if (commonDates.Count < 2)
            {
                return null;
            }
            var end = commonDates[^1];
            var start = commonDates[0];
            // Flows must fall strictly after start and on or before end. A flow dated exactly on
            // start returns null.
            if (flowDates.Count > 0 &&
                (flowDates.Min() <= start || flowDates.Max() > end))
            {
                return null;
            }
            // Each account's change from start to end is summed and divided by the caller's
            // measurementMonths, floored at 1, rather than by the span between the two dates. For
            // example, changes of +300 and +150 over 3 months give 150 per month.
            var pace = sets.Sum(rows => rows[end] - rows[start]) / Math.Max(1m, measurementMonths);
            return (pace, start, end);
        }

        /// <summary>
        /// Debt-payoff pace from dated balance readings (carry-forwards excluded):
        /// paydown from a baseline reading to the newest reading, per elapsed month
        /// (at least one). The baseline is the newest reading on or before the window
        /// start, otherwise the oldest earlier reading; without one, the goal's
        /// creation date and starting balance serve. No paydown yields 0.
        /// </summary>
        private static decimal DebtPayoffMonthlyPace(List<AccountBalance>? series, AccountBalance? latest, Goal goal, DateTime windowStart)
        {
            // Without a latest balance there is nothing to measure, so the pace is 0.
            if (latest == null)
            {
                return 0m;
            }
            var dated = series?.Where(b => !IsAutoCarryForwardBalance(b)).ToList();
            // The anchor is the newest dated reading. When no dated readings exist, the latest
            // balance passed in is used instead.
            var anchor = dated is { Count: > 0 } ? dated[^1] : latest;
            DateTime? baselineDate = null;
            decimal? baselineBalance = null;
            if (dated != null)
            {
                // The baseline must be strictly earlier than the anchor, so the anchor is never
                // measured against itself.
                var baseline = dated.LastOrDefault(b => b.AsOfDate <= windowStart && b.AsOfDate < anchor.AsOfDate)
                    ?? dated.FirstOrDefault(b => b.AsOfDate < anchor.AsOfDate);
                if (baseline != null)
                {
                    baselineDate = baseline.AsOfDate;
                    baselineBalance = baseline.Balance;
                }
            }

            // The creation-date fallback applies only when CreatedAt is set and falls on an
            // earlier day than the anchor.
            if (baselineDate == null && goal.CreatedAt != DateTime.MinValue && goal.CreatedAt.Date < anchor.AsOfDate.Date)
            {
                baselineDate = goal.CreatedAt.Date;
                baselineBalance = goal.StartingBalance;
            }

            if (baselineDate == null || baselineBalance == null)
            {
                return 0m;
            }

            // For example, a starting balance of 5000 and an anchor of 4100 after 2.5 months give
            // 360/mo. If only a few days have passed, the divisor floors at 1 and gives 900.
            var paidDown = baselineBalance.Value - anchor.Balance;
            if (paidDown <= 0m)
            {
                return 0m;
            }

            return paidDown / Math.Max(1m, ElapsedMonths(baselineDate.Value, anchor.AsOfDate));
        }

        /// <summary>
        /// Whole calendar months elapsed between two dates, plus the partially
        /// elapsed current month as its fraction of that month's length.
        /// </summary>
        private static decimal ElapsedMonths(DateTime from, DateTime to)
        {
            // Times of day are dropped, so two readings on the same day count as zero elapsed
            // time.
            from = from.Date;
            to = to.Date;
            if (to <= from)
            {
                return 0m;
            }

            // Example in a non-leap year, Jan 31 to Mar 15: whole starts at 2. Jan 31 plus 2
            // months is Mar 31, which is past Mar 15, so whole becomes 1. The month then runs from
            // Feb 28 to Mar 31, which is 31 days. Fifteen of them have elapsed, so the result is
            // about 1.48.
            var whole = (to.Year - from.Year) * 12 + (to.Month - from.Month);
            // Clamped DateTime month arithmetic (Jan 31 + 1 month = Feb 28).
            if (from.AddMonths(whole) > to)
            {
                whole--;
            }
            if (whole < 0)
            {
                whole = 0;
            }

            var monthStart = from.AddMonths(whole);
            var nextBoundary = from.AddMonths(whole + 1);
            var daysInCurrentMonth = (nextBoundary - monthStart).TotalDays;
            var fraction = daysInCurrentMonth <= 0
                ? 0
                : (to - monthStart).TotalDays / daysInCurrentMonth;
            // The clamp keeps the fractional part within 0 to 1.
            return whole + (decimal)Math.Clamp(fraction, 0d, 1d);
        }

        /// <summary>
        /// A month counts only once the day of the month is reached, without clamping. Jan 31 to
        /// Feb 28 gives 0. The guard compares full DateTime values, times included.
        /// </summary>
        private static int MonthsBetween(DateTime from, DateTime to)
        {
            if (to <= from)
            {
                return 0;
            }
            var months = (to.Year - from.Year) * 12 + (to.Month - from.Month);
            if (to.Day < from.Day)
            {
                months--;
            }
            return Math.Max(0, months);
        }

        /// <summary>
        /// Null notes are matched as empty text. The result is the first capture group of
        /// LotIdentityPattern, or null when nothing matches.
        /// </summary>
        private static string? LotIdentity(string? notes)
        {
            var match = Regex.Match(
                notes ?? "",
                LotIdentityPattern,
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            return match.Success ? match.Groups[1].Value : null;
        }

        private static string WithoutLotIdentity(string? notes) =>
            Regex.Replace(
                notes ?? "",
                LotIdentityPattern,
                "",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant).Trim();

        /// <summary>
        /// Whatever LotIdentityPattern matches is removed before the tag is appended. Trim drops
        /// the leading space when the notes were empty.
        /// </summary>
        private static string WithLotIdentity(string? notes, string identity) =>
            (WithoutLotIdentity(notes) + " [gpm:lot-identity:" + identity + "]").Trim();

        /// <summary>
        /// Each component is written as its length, a colon, the text and a semicolon, so
        /// boundaries stay unambiguous: "ab","c" gives "2:ab;1:c;" while "a","bc" gives
        /// "1:a;2:bc;". The formats are fixed and invariant, so a quantity change beyond six
        /// decimals or a cost change beyond two does not change the revision. The output is SHA-256
        /// as uppercase hex.
        /// </summary>
        public static string HoldingLotConfirmationRevision(Holding holding, HoldingLot lot)
        {
            var invariant = CultureInfo.InvariantCulture;
            var material = new StringBuilder();
            foreach (var component in new[]
            {
                lot.LotId.ToString(invariant),
                lot.HoldingId.ToString(invariant),
                holding.AccountId.ToString(invariant),
                (holding.Symbol ?? "").Trim().ToUpperInvariant(),
                lot.Quantity.ToString("0.######", invariant),
                lot.CostBasisTotal.ToString("0.00", invariant),
                lot.PurchaseDate.ToString("yyyy-MM-dd", invariant),
                lot.Notes ?? ""
            })
            {
                material.Append(component.Length.ToString(invariant))
                    .Append(':')
                    .Append(component)
                    .Append(';');
            }
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material.ToString())));
        }

        /// <summary>
        /// With both expectations null, no check is made. If either is given, the holding id must
        /// match, the revision must be non-blank, and it must equal a revision recomputed from
        /// holdings.csv under case-sensitive comparison.
        /// </summary>
        private bool HoldingLotMatchesConfirmation(
            HoldingLot lot,
            int? expectedHoldingId,
            string? expectedRevision)
        {
            if (expectedHoldingId == null && expectedRevision == null)
            {
                return true;
            }
            if (expectedHoldingId != lot.HoldingId || string.IsNullOrWhiteSpace(expectedRevision))
            {
                return false;
            }
            var holding = LoadHoldingsRaw("holdings.csv").FirstOrDefault(h => h.HoldingId == lot.HoldingId);
            return holding != null &&
                string.Equals(
                    expectedRevision,
                    HoldingLotConfirmationRevision(holding, lot),
                    StringComparison.Ordinal);
        }

        public static bool IsLotBasisUnconfirmed(string? notes) =>
            (notes ?? "").Contains(BasisUnconfirmedMarker, StringComparison.OrdinalIgnoreCase);

        public static bool IsLotAllocationUnconfirmed(string? notes) =>
            (notes ?? "").Contains(AllocationUnconfirmedMarker, StringComparison.OrdinalIgnoreCase);

        private static string WithoutBasisMarkers(string? notes) =>
            (notes ?? "")
                .Replace(BasisUnconfirmedMarker, "", StringComparison.OrdinalIgnoreCase)
                .Replace(AllocationUnconfirmedMarker, "", StringComparison.OrdinalIgnoreCase)
                .Trim();

        /// <summary>
        /// Both markers are stripped and then re-added as requested, joined by spaces, always with
        /// the basis marker before the allocation marker.
        /// </summary>
        private static string WithBasisState(string? notes, bool basisUnconfirmed, bool allocationUnconfirmed)
        {
            var parts = new List<string>();
            var cleaned = WithoutBasisMarkers(notes);
            if (cleaned.Length > 0) parts.Add(cleaned);
            if (basisUnconfirmed) parts.Add(BasisUnconfirmedMarker);
            if (allocationUnconfirmed) parts.Add(AllocationUnconfirmedMarker);
            return string.Join(" ", parts);
        }

        /// <summary>
        /// Markers and the identity tag are removed for display, and the result is empty when
        /// IsStandInLotDate accepts the remaining text.
        /// </summary>
        public static string HoldingLotDisplayNotes(string? notes)
        {
            var cleaned = WithoutLotIdentity(WithoutBasisMarkers(notes));
            return IsStandInLotDate(cleaned) ? "" : cleaned;
        }

        public bool ConfirmHoldingLotBasis(
            int lotId,
            decimal quantity,
            decimal costBasisTotal,
            int? expectedHoldingId = null,
            string? expectedRevision = null)
        {
            // A zero cost basis is accepted, but a zero quantity is not.
            if (quantity <= 0m || costBasisTotal < 0m)
            {
                return false;
            }

            // The lot is loaded, checked, changed and saved inside one write lock. False means a
            // bad input, no lot with that id, or a failed confirmation check.
            return WithDataWriteLock(() =>
            {
                var lots = LoadHoldingLotsFromFlatFile("holding_lots.csv");
                var lot = lots.FirstOrDefault(l => l.LotId == lotId);
                if (lot == null ||
                    !HoldingLotMatchesConfirmation(lot, expectedHoldingId, expectedRevision))
                {
                    return false;
                }

                // Sibling lots are marked before this lot is saved, and only when quantity or cost
                // actually changes.
                if (quantity != lot.Quantity || costBasisTotal != lot.CostBasisTotal)
                {
                    MarkRemainingAllocationBasisUnconfirmed(lots, lot);
                }

                lot.Quantity = quantity;
                lot.CostBasisTotal = costBasisTotal;
                // Confirming clears both markers on this lot, even when the figures are unchanged.
                lot.Notes = WithBasisState(lot.Notes, basisUnconfirmed: false, allocationUnconfirmed: false);
                SaveHoldingLot(lot, "holding_lots.csv");
                return true;
            });
        }

        /// <summary>
        /// Only sibling lots of the same holding that already carry the allocation marker gain the
        /// basis marker. Each one is saved separately.
        /// </summary>
        private void MarkRemainingAllocationBasisUnconfirmed(IEnumerable<HoldingLot> lots, HoldingLot changed)
        {
            foreach (var sibling in lots.Where(l =>
                l.HoldingId == changed.HoldingId &&
                l.LotId != changed.LotId &&
                l.IsAllocationUnconfirmed))
            {
                sibling.Notes = WithBasisState(sibling.Notes, basisUnconfirmed: true, allocationUnconfirmed: true);
                SaveHoldingLot(sibling, "holding_lots.csv");
            }
        }

        /// <summary>
        /// The SQLite snapshot is used only for the default file name and only when it loads. Any
        /// other file name, or a failed snapshot, reads the flat file.
        /// </summary>
        public List<Holding> LoadHoldings(string fileName = "holdings.csv")
        {
            if (IsDefaultPersonalSqliteReadFile(fileName, "holdings.csv") &&
                TryLoadPersonalSqliteReadSnapshot(out var snapshot, out _))
            {
                return snapshot.Holdings
                    .Select(CopyPersonalHoldingWithLots)
                    .ToList();
            }

            return LoadHoldingsFromFlatFile(fileName);
        }

    }
}
