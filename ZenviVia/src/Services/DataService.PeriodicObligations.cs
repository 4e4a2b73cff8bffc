/*
 * Projects upcoming periodic obligations and the next income date from recurring.csv, builds a
 * ranked list of debts to pay down from card, loan and balance-transfer data, turns monthly
 * category exports into per-category statistics, and loads transaction overrides. Both obligation
 * entry points feed a date window into BuildPeriodicObligations. For each row, it resolves a due
 * date through ResolveNextRecurringDate or a parsed payment window, then estimates how much should
 * already be set aside. InvalidateLedgerCaches clears the shared ledger caches in one call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZenviVia.Core;

namespace ZenviVia.Services
{
    public partial class DataService
    {
        /// <summary>
        /// The window runs five years from asOf, or from today, with the time stripped. The same
        /// day is also the reference date for resolving due dates. Results are sorted by due date,
        /// then by item name ignoring case.
        /// </summary>
        public List<UpcomingObligation> GetNextPeriodicObligationSchedule(DateTime? asOf = null)
        {
            var start = (asOf ?? DateTime.Today).Date;
            return BuildPeriodicObligations(start, start.AddYears(5), start)
                .OrderBy(o => o.DueDate)
                .ThenBy(o => o.Item, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// When no income date is known, the window ends one month after asOf. The result is a
        /// lazy, sorted sequence, so recurring.csv is only read once the caller enumerates it.
        /// </summary>
        private IEnumerable<UpcomingObligation> UpcomingPeriodicObligations(DateTime asOf, DateTime? nextIncomeDate)
        {
            var nextPayday = nextIncomeDate ?? asOf.AddMonths(1);
            return BuildPeriodicObligations(asOf, nextPayday, asOf)
                .OrderBy(o => o.DueDate)
                .ThenBy(o => o.Item, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// This is an iterator, so nothing is read until enumeration. It keeps only rows that count
        /// for household cash flow and whose Type is "Periodic Big Hit", ignoring case. windowStart
        /// and windowEnd bound the result, and asOf drives due-date resolution.
        /// </summary>
        private IEnumerable<UpcomingObligation> BuildPeriodicObligations(DateTime windowStart, DateTime windowEnd, DateTime asOf)
        {
            foreach (var r in ReadCsv("recurring.csv"))
            {
                if (!CountsForHouseholdCashFlow(r))
                    continue;

                if (!string.Equals(r.GetValueOrDefault("Type", ""), "Periodic Big Hit", StringComparison.OrdinalIgnoreCase))
                    continue;

                // A parsed payment window overrides the date from ResolveNextRecurringDate. That
                // date is still computed first, and it stands when the row has no window.
                var window = ParseNewObligationWindow(r);
                var explicitDueDate = ResolveNextRecurringDate(r, asOf);
                DateTime? paymentWindowEnd = null;
                if (window is { } paymentWindow)
                {
                    var paymentMonth = asOf.Date;
                    // The window's end is tried in asOf's month first. If that end has already
                    // passed, both ends move to the next month. For example, a window of days 10
                    // to 20 checked on March 25 gives an end of March 20, which has passed, so the
                    // due date becomes April 10 and the end becomes April 20.
                    paymentWindowEnd = paymentWindow.End.DateIn(paymentMonth.Year, paymentMonth.Month);
                    if (paymentWindowEnd < asOf.Date)
                    {
                        paymentMonth = paymentMonth.AddMonths(1);
                        paymentWindowEnd = paymentWindow.End.DateIn(paymentMonth.Year, paymentMonth.Month);
                    }

                    explicitDueDate = paymentWindow.Start.DateIn(paymentMonth.Year, paymentMonth.Month);
                }

                // A row is dropped when it has no due date, when its effective end is before
                // windowStart, or when its due date is after windowEnd. The effective end is the
                // window end if there is one, otherwise the due date. A windowed row whose start
                // is before windowStart but whose end is not is therefore still kept.
                if (!explicitDueDate.HasValue
                    || (paymentWindowEnd ?? explicitDueDate.Value.Date) < windowStart.Date
                    || explicitDueDate.Value.Date > windowEnd.Date)
                    continue;

                var amount = ParseMoney(r.GetValueOrDefault("Amount"));
                var monthly = ParseMoney(r.GetValueOrDefault("Monthly Equivalent"));
                // A non-positive Amount falls back to Monthly Equivalent. Rows where both are zero
                // or negative are skipped.
                if (amount <= 0m) amount = monthly;
                if (amount <= 0m)
                    continue;

                yield return new UpcomingObligation
                {
                    Item = r.GetValueOrDefault("Item", ""),
                    Category = r.GetValueOrDefault("Category", ""),
                    Owner = r.GetValueOrDefault("Owner", ""),
                    DueDate = explicitDueDate.Value.Date,
                    PaymentWindowEnd = paymentWindowEnd,
                    PaymentWindow = window is null ? "" : r.GetValueOrDefault("Day / Date", ""),
                    Amount = amount,
                    MonthlySetAside = monthly,
                    SetAsideToDate = EstimateSetAsideToDate(r, asOf, paymentWindowEnd ?? explicitDueDate.Value.Date, amount, monthly),
                    Frequency = r.GetValueOrDefault("Frequency", ""),
                    Notes = r.GetValueOrDefault("Notes", "")
                };
            }
        }

        /// <summary>
        /// Casting to a nullable date makes FirstOrDefault return null when no income date
        /// qualifies, instead of DateTime.MinValue.
        /// </summary>
        private DateTime? NextRecurringIncomeDate(DateTime asOf)
        {
            // Personal cash flow uses the earliest recurring, non-business
            // Income event that has not passed.
            return ReadCsv("recurring.csv")
                .Where(CountsForHouseholdCashFlow)
                .Where(r => string.Equals(r.GetValueOrDefault("Type", ""), "Income", StringComparison.OrdinalIgnoreCase))
                .Select(r => ResolveNextRecurringDate(r, asOf, forIncome: true))
                .Where(d => d.HasValue)
                .Select(d => d!.Value.Date)
                .Where(d => d >= asOf.Date)
                .OrderBy(d => d)
                .Cast<DateTime?>()
                .FirstOrDefault();
        }

        /// <summary>
        /// Rows whose status does not count toward totals are excluded. So is any row whose Owner
        /// contains "Business" anywhere in the text, ignoring case.
        /// </summary>
        private bool CountsForHouseholdCashFlow(IReadOnlyDictionary<string, string> row)
        {
            if (!RecurringCountsTowardTotals(row.GetValueOrDefault("Status", "")))
                return false;
            var owner = row.GetValueOrDefault("Owner", "");
            return !owner.Contains("Business", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Sources are tried in order: an explicit full date first, rolled forward by a day cadence
        /// or a month cadence. Then a day-of-month taken from "Day / Date". The result is null when
        /// neither applies.
        /// </summary>
        private DateTime? ResolveNextRecurringDate(IReadOnlyDictionary<string, string> row, DateTime asOf, bool forIncome = false)
        {
            var explicitDue = ExplicitRecurringDueDate(row);
            if (explicitDue.HasValue)
            {
                var due = explicitDue.Value.Date;
                var frequency = row.GetValueOrDefault("Frequency", "");
                var cycleDays = RecurrenceFrequency.DaysBetween(frequency);
                // The roll-forward uses ceiling division, so the date lands on or after asOf. For
                // example, a 14-day cadence with a due date of Jan 1, checked on Jan 20, gives a
                // gap of 19 days. (19 + 13) / 14 = 2 cycles, which is 28 days, so the new due date
                // is Jan 29.
                if (cycleDays > 0)
                {
                    // Weekly/biweekly rows are anchored by an exact date. Once that
                    // date passes, roll it forward by complete cadence cycles.
                    if (due < asOf.Date)
                        due = due.AddDays(((asOf.Date - due).Days + cycleDays - 1) / cycleDays * cycleDays);
                    return due;
                }

                // If the frequency gives zero months, the loop never runs, and a past explicit
                // date is returned unchanged. For example, Jan 31 monthly checked on Mar 15 gives
                // Feb 28 at offset 1. Offset 2 gives Mar 31, because AddMonths is applied to Jan
                // 31 each time.
                var months = FrequencyMonths(frequency);
                // Each step is taken from the original due date so month-end
                // days are not clamped cumulatively.
                var originalDue = due;
                for (var offset = 1; due < asOf.Date && months > 0; offset++)
                    due = originalDue.AddMonths(offset * months);
                return due;
            }

            // Multi-month rows need window syntax; otherwise a bare day repeats
            // every month.
            var dayText = row.GetValueOrDefault("Day / Date", "");
            // A null returned here drops the row in BuildPeriodicObligations, unless a payment
            // window later supplies its date.
            if (FrequencyMonths(row.GetValueOrDefault("Frequency", "")) > 1
                && !RecurringDayWindowPattern.IsMatch(dayText))
                return null;

            // Income and obligation rows use different day parsers. The forIncome flag chooses
            // between them.
            var day = forIncome ? ParseIncomeDayOfMonth(dayText) : ParseObligationDayOfMonth(dayText);
            if (!day.HasValue)
                return null;

            // Only one month of look-ahead is needed: a day that has passed this month is taken
            // from next month.
            var next = day.Value.DateIn(asOf.Year, asOf.Month);
            if (next < asOf.Date)
            {
                var nextMonth = asOf.AddMonths(1);
                next = day.Value.DateIn(nextMonth.Year, nextMonth.Month);
            }

            return next;
        }


        /// <summary>
        /// The four due-date columns are checked in this order, and the first one that parses wins.
        /// "Day / Date" only counts here when it matches a strict full-date format, so a bare day
        /// number is not read as an explicit date.
        /// </summary>
        private DateTime? ExplicitRecurringDueDate(IReadOnlyDictionary<string, string> row)
        {
            var explicitDate = FirstParseableDate(
                row.GetValueOrDefault("NextDueDate", ""),
                row.GetValueOrDefault("Next Due Date", ""),
                row.GetValueOrDefault("DueDate", ""),
                row.GetValueOrDefault("Due Date", ""));
            if (explicitDate.HasValue)
                return explicitDate;
            return StrictFullDate(row.GetValueOrDefault("Day / Date", ""));
        }

        /// <summary>
        /// The trimmed text must match one of StrictFullDateFormats exactly, using the invariant
        /// culture. A null value is treated as empty and yields null.
        /// </summary>
        private static DateTime? StrictFullDate(string? value)
        {
            return DateTime.TryParseExact(
                (value ?? "").Trim(),
                StrictFullDateFormats,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None,
                out var parsed)
                ? parsed.Date
                : null;
        }

        /// <summary>
        /// Returns the date part of the first value ParseDate accepts. It returns null when none
        /// parse or when no values are given.
        /// </summary>
        private DateTime? FirstParseableDate(params string?[] values)
        {
            foreach (var value in values)
            {
                var parsed = ParseDate(value);
                if (parsed.HasValue)
                    return parsed.Value.Date;
            }
            return null;
        }

        private static int FrequencyMonths(string? frequency)
        {
            return RecurrenceFrequency.MonthsBetween(frequency);
        }

        /// <summary>
        /// A frequency with no month cycle is treated as one month. A missing monthly figure
        /// becomes amount divided by the cycle length. The result is clamped between 0 and amount.
        /// For example, 1200 due quarterly on June 15 with no monthly figure gives 400 a month. The
        /// cycle starts March 15, and checked on May 20 that is 2 whole months, so 800. On or
        /// before March 15 the result is 0, and from June 15 onward it is 1200.
        /// </summary>
        private static decimal EstimateSetAsideToDate(
            IReadOnlyDictionary<string, string> row,
            DateTime asOf,
            DateTime dueDate,
            decimal amount,
            decimal monthlySetAside)
        {
            var cycle = FrequencyMonths(row.GetValueOrDefault("Frequency", ""));
            if (cycle <= 0)
                cycle = 1;
            if (monthlySetAside <= 0m && amount > 0m)
                monthlySetAside = amount / cycle;

            var cycleStart = dueDate.AddMonths(-cycle);
            if (asOf.Date <= cycleStart.Date)
                return 0m;
            if (asOf.Date >= dueDate.Date)
                return amount;

            var monthsSatisfied = WholeMonthsBetween(cycleStart, asOf.Date);
            return Math.Min(amount, Math.Max(0m, monthlySetAside * monthsSatisfied));
        }

        private static int WholeMonthsBetween(DateTime start, DateTime end)
        {
            // Converts the year difference into months at twelve months per year, then adds the
            // month difference. A partial final month is dropped when end's day is
            // earlier than start's day, and a negative result is clamped to 0.
            var months = (end.Year - start.Year) * 12 + end.Month - start.Month;
            // For example, Jan 31 to Mar 30 is 2 months by calendar. Because day 30 is earlier
            // than day 31, one month is dropped, giving 1.
            if (end.Day < start.Day)
                months--;
            return Math.Max(0, months);
        }

        /// <summary>
        /// Collects targets from the credit card tracker, then open loans, then balance transfers
        /// not already covered by a tracker card. The combined list is sorted by balance, largest
        /// first, then by name ignoring case.
        /// </summary>
        public List<DebtPaydownTarget> GetDebtPaydownTargets()
        {
            var targets = new List<DebtPaydownTarget>();
            // These two collections record only tracker cards with a positive balance. The
            // balance-transfer pass uses them to avoid listing the same card twice.
            var cardGlobalNames = new List<(string Card, string Last4)>();
            var cardIndexesWithMonthlyAmounts = new HashSet<int>();
            var cardSummary = GetCreditCardSummary();
            var creditCards = cardSummary.Cards;
            for (var i = 0; i < creditCards.Count; i++)
            {
                var c = creditCards[i];
                var balance = ParseMoney(c.GetValueOrDefault("Current Balance"));
                // Cards with no positive balance are skipped before they are recorded. A transfer
                // to such a card can therefore still appear in its own right.
                if (balance <= 0m) continue;

                var cardName = c.GetValueOrDefault("Card Name", "Card");
                var last4 = c.GetValueOrDefault("Last 4", "").Trim();
                // The raw Card Name, empty when missing, is stored for matching. The "Card"
                // fallback is used only for display.
                cardGlobalNames.Add((c.GetValueOrDefault("Card Name", ""), last4));
                cardIndexesWithMonthlyAmounts.Add(i);
                var promoEnds = c.GetValueOrDefault("BT Promo Ends", "").Trim();
                var apr = c.GetValueOrDefault("Purchase APR", "").Trim();
                // Detail shows the promo end text when present, and the purchase APR otherwise.
                targets.Add(new DebtPaydownTarget
                {
                    Name = string.IsNullOrWhiteSpace(last4) ? cardName : $"{cardName} ··{last4}",
                    Kind = "Card",
                    Balance = balance,
                    MinimumPayment = Math.Max(0m, ParseMoney(c.GetValueOrDefault("Min Payment"))),
                    Detail = !string.IsNullOrWhiteSpace(promoEnds) ? $"promo ends {promoEnds}" : apr,
                    Href = "/Cards",
                    ProvenanceSourceFiles = new[] { "credit-card-tracker.csv" },
                    ProvenanceSourceDescription = "card records in credit-card-tracker.csv",
                    PaymentLabels = DebtPaymentLabels(cardName, last4)
                });
            }

            // A null visibility set means no account filter is applied.
            var visibleIds = CurrentVisibleAccountIds();
            var loanAccounts = LoadAccounts()
                .Where(a => a.AccountType.Equals("Loan", StringComparison.OrdinalIgnoreCase)
                    && !a.Closed
                    && (visibleIds is null || visibleIds.Contains(a.AccountId)))
                .ToDictionary(a => a.AccountId);
            // Each group has at least one balance, so First always succeeds.
            // OrderAccountBalancesLatestFirst decides which balance is latest.
            var latestBalanceByAccount = LoadAccountBalances()
                .GroupBy(b => b.AccountId)
                .ToDictionary(g => g.Key, g => OrderAccountBalancesLatestFirst(g).First());
            foreach (var loan in LoadLoans())
            {
                // A loan is skipped unless its account is an open, visible Loan account that has
                // at least one recorded balance.
                if (!loanAccounts.TryGetValue(loan.AccountId, out var account)
                    || !latestBalanceByAccount.TryGetValue(loan.AccountId, out var latestBalance))
                    continue;

                var balance = LoanBalanceOwed(latestBalance.Balance);
                if (balance <= 0m) continue;

                // A loan counts as a mortgage when its type contains "mortgage", ignoring case.
                // Only mortgages get principal-and-interest labels, and escrow labels are added
                // only when monthly escrow is positive.
                var isMortgage = (loan.LoanType ?? "").Contains("mortgage", StringComparison.OrdinalIgnoreCase);
                var accountName = NormalizeDebtPaymentLabel(account.AccountName);
                var principalLabels = isMortgage
                    ? new[] { "mortgage principal interest", "mortgage principal and interest", $"{accountName} principal interest", $"{accountName} principal and interest" }
                    : Array.Empty<string>();
                var escrowLabels = isMortgage && (loan.EscrowMonthly ?? 0m) > 0m
                    ? new[] { "mortgage escrow", $"{accountName} escrow" }
                    : Array.Empty<string>();
                // The minimum payment is the principal payment plus escrow, each floored at 0. For
                // example, 1500 and 400 give 1900, with the two parts also kept separately.
                targets.Add(new DebtPaydownTarget
                {
                    Name = account.AccountName,
                    Kind = "Loan",
                    Balance = balance,
                    MinimumPayment = Math.Max(0m, loan.MonthlyPayment) + Math.Max(0m, loan.EscrowMonthly ?? 0m),
                    PrincipalMinimumPayment = Math.Max(0m, loan.MonthlyPayment),
                    EscrowMinimumPayment = Math.Max(0m, loan.EscrowMonthly ?? 0m),
                    PrincipalPaymentLabels = principalLabels,
                    EscrowPaymentLabels = escrowLabels,
                    Detail = loan.MaturityDate.HasValue ? $"matures {loan.MaturityDate.Value:MMM yyyy}" : $"{loan.Apr:0.##}% APR",
                    Href = "/Loans",
                    ProvenanceSourceFiles = new[] { "accounts.csv", "loans.csv", "account_balances.csv" },
                    ProvenanceSourceDescription = "loan records in accounts.csv, loans.csv, and account_balances.csv",
                    PaymentLabels = DebtPaymentLabels(
                        account.AccountName,
                        account.Last4,
                        LoanKindPhrases(loan).Concat(principalLabels).Concat(escrowLabels).ToArray())
                });
            }

            const string balanceTransfersSourceFile = "balance-transfers.csv";
            // Only transfers that are not done and still carry a positive balance are considered.
            foreach (var bt in LoadBalanceTransfers(balanceTransfersSourceFile).Where(b => !b.IsDone && b.CurrentBalance > 0m))
            {
                if (bt.IsDerived)
                    continue;

                // A card already listed from the tracker supplies the balance for
                // this transfer; adding the transfer row as well would duplicate
                // the same card. Cards are matched by name and last four digits.
                if (cardGlobalNames.Any(card => Account.SameCard(card.Card, card.Last4, bt.ToCardName, bt.ToCardLast4)))
                    continue;

                // This second check catches a transfer whose card matches exactly one tracker card
                // by its last four digits, when that card was already listed with a positive
                // balance.
                var trackerCardIndex = UniqueLastFourTrackerCard(bt.ToCardName, bt.ToCardLast4, creditCards);
                if (trackerCardIndex.HasValue && cardIndexesWithMonthlyAmounts.Contains(trackerCardIndex.Value))
                    continue;

                targets.Add(new DebtPaydownTarget
                {
                    Name = string.IsNullOrWhiteSpace(bt.ToCardLast4) ? bt.ToCardName : $"{bt.ToCardName} ··{bt.ToCardLast4}",
                    Kind = "Balance transfer",
                    Balance = bt.CurrentBalance,
                    MinimumPayment = bt.MonthlyPaymentNeeded,
                    Detail = bt.PromoEndDate == DateTime.MinValue ? "0% promo tracked" : $"promo ends {bt.PromoEndDate:MMM d, yyyy}",
                    Href = "/BalanceTransfers",
                    ProvenanceSourceFiles = new[] { balanceTransfersSourceFile },
                    ProvenanceSourceDescription = $"balance-transfer records in {balanceTransfersSourceFile}",
                    PaymentLabels = DebtPaymentLabels(bt.ToCardName, bt.ToCardLast4)
                });
            }

            return targets.OrderByDescending(t => t.Balance).ThenBy(t => t.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }



        /// <summary>
        /// A missing file yields an empty summary. Rows whose Month is not a full month name
        /// followed by a four-digit year are skipped. A missing Income/Expense field falls back to
        /// defaultType.
        /// </summary>
        public CategorySummary LoadSimplifiSummary(string fileName, string defaultType = "Expense")
        {
            var summary = new CategorySummary();
            if (!DataFileExists(fileName)) return summary;

            foreach (var r in OwnedCsvReader.Parse(ReadDataText(fileName), false).Rows)
            {
                if (!DateTime.TryParseExact(r.GetField("Month") ?? "", "MMMM yyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var m))
                    continue;
                summary.Rows.Add(new CategoryRow
                {
                    Type = r.GetField("Income/Expense") ?? defaultType,
                    BusinessPersonal = r.GetField("Business/Personal") ?? "",
                    Category = r.GetField("Category") ?? "",
                    Month = m,
                    Amount = ParseMoney(r.GetField("Amount"))
                });
            }

            // The month list is distinct and sorted ascending, covering every kept row across all
            // categories.
            summary.Months = summary.Rows.Select(r => r.Month).Distinct().OrderBy(m => m).ToList();
            // Rows are grouped by the business/personal and category pair. The stats are stored
            // under the key "BusinessPersonal::Category".
            foreach (var g in summary.Rows.GroupBy(r => (r.BusinessPersonal, r.Category)))
            {
                var stats = new CategoryStats { BusinessPersonal = g.Key.BusinessPersonal, Category = g.Key.Category };
                foreach (var row in g)
                {
                    // Amounts may be signed either way; statistics use magnitudes, and rows of
                    // the same month add up.
                    stats.Amounts[row.Month] = stats.AtMonth(row.Month) + Math.Abs(row.Amount);
                }

                // Only months with a positive total feed the statistics, so empty months do not
                // pull the mean down. The variance is a population variance, computed through
                // double for the square root. For example, totals of 100 and 300 give a mean of
                // 200, a variance of 10000 and a standard deviation of 100.
                var positives = stats.Amounts.Values.Where(v => v > 0m).ToList();
                if (positives.Count > 0)
                {
                    stats.Mean = positives.Average();
                    var variance = positives.Average(v => (v - stats.Mean) * (v - stats.Mean));
                    stats.StdDev = (decimal)Math.Sqrt((double)variance);
                    stats.Max = positives.Max();
                    stats.Min = positives.Min();
                    stats.Total = positives.Sum();
                    stats.CountMonths = positives.Count;
                }
                // A category with no positive month is still stored, with its statistics left at
                // their defaults.
                summary.Categories[$"{g.Key.BusinessPersonal}::{g.Key.Category}"] = stats;
            }

            return summary;
        }

        /// <summary>
        /// Clears the transaction, action-item, goals, rename, splits and mapping caches together
        /// in one step.
        /// </summary>
        public void InvalidateLedgerCaches()
        {
            _txCache.Invalidate();
            _actionItemsCache.Invalidate();
            _goalsCache.Invalidate();
            _renameCache.Invalidate();
            _splitsCache.Invalidate();
            _mappingCache.Invalidate();
        }

        /// <summary>
        /// When a SQLite read snapshot is available, its overrides are copied one by one through
        /// CopyPersonalTransactionOverride. Otherwise the flat CSV file is read.
        /// </summary>
        public List<TransactionOverride> LoadTransactionOverrides()
        {
            if (TryLoadPersonalSqliteReadSnapshot(out var snapshot, out _))
                return snapshot.TransactionOverrides.Select(CopyPersonalTransactionOverride).ToList();
            return LoadTransactionOverridesFromFlatFile();
        }

        private List<TransactionOverride> LoadTransactionOverridesFromFlatFile()
        {
            // Rows with a blank PayeeContains are dropped. PayeeContains and OverrideUsage are
            // trimmed, while Notes is kept as written.
            return ReadCsv("transaction-overrides.csv").Where(r => !string.IsNullOrWhiteSpace(r.GetValueOrDefault("PayeeContains")))
                .Select(r => new TransactionOverride
                {
                    PayeeContains = r.GetValueOrDefault("PayeeContains","").Trim(),
                    OverrideUsage = r.GetValueOrDefault("OverrideUsage","").Trim(),
                    Notes = r.GetValueOrDefault("Notes","")
                }).ToList();
        }
    }
}
