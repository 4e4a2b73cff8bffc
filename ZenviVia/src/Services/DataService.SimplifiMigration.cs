/*
 * Turns stored rows and an exported net-worth file into money-state records and reports, and
 * builds month-by-month views of account balances. The close parsers read one CSV row each, as a
 * dictionary keyed by column name, and return null for a row that is missing its required dates.
 * The import-log reader and the monthly change report only read data, through the shared load
 * helpers. The two Simplifi migrations each run inside WithDataWriteLock, read the same imports
 * file, and refuse to run a second time: one checks whether its output file exists, the other
 * checks whether its backfill rows exist. BuildPerAccountHistory groups the stored balances by
 * account and calendar month, keeping only accounts the owner filter allows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ZenviVia.Core;

namespace ZenviVia.Services;

public partial class DataService
{
    // ---------------- money state closes ----------------

    // Tolerant per-row readers over the CSV store: a malformed value falls back to a
    // safe default; a structurally unusable row is discarded by the caller.
    private static MoneyStateCloseRecord? ParseMoneyStateClose(Dictionary<string, string> row)
    {
        // CloseDate is the only field a close record needs; when it is missing or does not parse,
        // the method returns null.
        if (!DateTime.TryParse(row.GetValueOrDefault("CloseDate"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var day))
            return null;
        // If this parse fails, archivedAt stays at default (DateTime.MinValue), and the
        // initializer below falls back to the close day. RoundtripKind keeps the Kind of an ISO
        // value that ends in Z or carries an offset.
        DateTime.TryParse(row.GetValueOrDefault("ArchivedAtLocal"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var archivedAt);
        // A value that fails to parse leaves 0, and Math.Max below also turns negative counts into
        // 0.
        int.TryParse(row.GetValueOrDefault("SnapshotCount"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var snapshots);
        var status = row.GetValueOrDefault("DecisionStatus", "");
        // Any value other than "Recorded", including blank, becomes "Skipped". A match such as
        // "recorded" keeps its original casing.
        if (!string.Equals(status, "Recorded", StringComparison.OrdinalIgnoreCase))
            status = "Skipped";
        return new MoneyStateCloseRecord
        {
            CloseDate = day.Date,
            ArchivedAtLocal = archivedAt == default ? day : archivedAt,
            PeriodLabel = row.GetValueOrDefault("PeriodLabel", ""),
            SnapshotCount = Math.Max(0, snapshots),
            DecisionStatus = status,
            DecisionNote = row.GetValueOrDefault("DecisionNote", ""),
            CloseNote = row.GetValueOrDefault("CloseNote", ""),
            CloseMark = row.GetValueOrDefault("CloseMark", ""),
            LocalFileText = row.GetValueOrDefault("LocalFileText", ""),
            LastImportText = row.GetValueOrDefault("LastImportText", "")
        };
    }

    /// <summary>
    /// Unlike the close record, a line needs both CloseDate and ArchivedAtLocal to parse, so a line
    /// with an unreadable archive time is dropped rather than defaulted.
    /// </summary>
    private static MoneyStateCloseLine? ParseMoneyStateCloseLine(Dictionary<string, string> row)
    {
        if (!DateTime.TryParse(row.GetValueOrDefault("CloseDate"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var day))
            return null;
        if (!DateTime.TryParse(row.GetValueOrDefault("ArchivedAtLocal"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var archivedAt))
            return null;
        // A SortOrder that fails to parse, or is negative, ends up as 0.
        int.TryParse(row.GetValueOrDefault("SortOrder"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var sortOrder);
        return new MoneyStateCloseLine
        {
            CloseDate = day.Date,
            ArchivedAtLocal = archivedAt,
            Section = row.GetValueOrDefault("Section", ""),
            SortOrder = Math.Max(0, sortOrder),
            Label = row.GetValueOrDefault("Label", ""),
            Text = row.GetValueOrDefault("Text", ""),
            Href = row.GetValueOrDefault("Href", "")
        };
    }

    /// <summary>Trim and clamp a text field to <paramref name="maxLength"/>; null/blank
    /// becomes the empty string.</summary>
    private static string Limit(string? value, int maxLength)
    {
        var text = (value ?? "").Trim();
        // The text is trimmed again after the cut, so the result can be shorter than maxLength.
        // Example: "ab cd" with a limit of 3 gives "ab " and then "ab".
        return text.Length <= maxLength ? text : text[..maxLength].Trim();
    }

    /// <summary>All recorded money-state imports, newest first.</summary>
    public IReadOnlyList<MoneyStateImportEvent> ReadMoneyStateImportEvents()
    {
        // A missing log file gives an empty list rather than an exception.
        if (!DataFileExists(ImportLogFile))
            return Array.Empty<MoneyStateImportEvent>();
        // Only JSON, IO and access errors are turned into an empty result; any other exception
        // reaches the caller.
        try
        {
            // A JSON null literal deserializes to null, which becomes an empty list.
            var events = System.Text.Json.JsonSerializer.Deserialize<List<MoneyStateImportEvent>>(
                ReadDataText(ImportLogFile), DataServiceCaseInsensitiveJsonContext.Default.ListMoneyStateImportEvent)
                ?? new List<MoneyStateImportEvent>();
            // Entries whose ImportedAt was never set (DateTime.MinValue) are dropped before
            // sorting.
            return events.Where(item => item.ImportedAt > DateTime.MinValue)
                .OrderByDescending(item => item.ImportedAt)
                .ToList();
        }
        catch (Exception exception) when (exception is System.Text.Json.JsonException
            || exception is System.IO.IOException || exception is UnauthorizedAccessException)
        {
            return Array.Empty<MoneyStateImportEvent>();
        }
    }

    // ---------------- monthly change report ----------------

    /// <summary>
    /// Month-over-month reorientation, honest about data depth: real spending
    /// categories ride on transaction history, net worth moves need at least one
    /// prior monthly balance snapshot. Boundaries are calendar months — the current
    /// month so far against the same span of the prior month.
    /// </summary>
    public MonthlyChangeReport GetMonthlyChangeReport(DateTime? asOf = null)
    {
        var today = (asOf ?? DateTime.Today).Date;
        var thisStart = new DateTime(today.Year, today.Month, 1);
        var priorStart = thisStart.AddMonths(-1);
        // The prior span is clamped to the length of the prior month. Example: as of Mar 31 the
        // prior span ends Feb 28 (Feb 29 in a leap year); as of Mar 15 it ends Feb 15.
        var priorEnd = new DateTime(priorStart.Year, priorStart.Month,
            Math.Min(today.Day, DateTime.DaysInMonth(priorStart.Year, priorStart.Month)));
        var report = new MonthlyChangeReport { AsOf = today };
        // Labels look like "Mar 1–15"; the month abbreviation comes from the current culture.
        report.ThisSpanLabel = $"{thisStart:MMM} 1–{today.Day}";
        report.PriorSpanLabel = $"{priorStart:MMM} 1–{priorEnd.Day}";

        // Spending comparison: only transactions in the same accounts the summary
        // charts; the comparison is operating month against operating month.
        var vis = CurrentVisibleAccountIds();
        var txs = LoadTransactions().Where(t => IsAccountVisible(t.AccountId, vis)).ToList();
        // Both spans include their first and last days.
        var thisT = txs.Where(t => t.Date >= thisStart && t.Date <= today).ToList();
        var priorT = txs.Where(t => t.Date >= priorStart && t.Date <= priorEnd).ToList();
        report.IncomeThis = thisT.Where(t => t.Amount > 0).Sum(t => t.Amount);
        report.IncomePrior = priorT.Where(t => t.Amount > 0).Sum(t => t.Amount);
        report.SpendThis = Math.Abs(thisT.Where(t => t.Amount < 0).Sum(t => t.Amount));
        report.SpendPrior = Math.Abs(priorT.Where(t => t.Amount < 0).Sum(t => t.Amount));
        // A comparison needs at least one visible transaction in each span.
        report.HasFlowHistory = thisT.Count > 0 && priorT.Count > 0;

        // Income categories are matched by name, ignoring case, and their negative transactions
        // are left out of the spending movers.
        var incomeCategories = LoadCategories().Where(c => c.IsIncome)
            .Select(c => c.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        string Cat(Transaction t) => IsUncategorized(t) ? UncategorizedLabel : t.Category;
        var byCategory = new Dictionary<string, (decimal This, decimal Prior)>(StringComparer.OrdinalIgnoreCase);
        // The income test uses the raw Category, while bucketing uses Cat, which can map the
        // transaction to UncategorizedLabel.
        foreach (var tx in thisT.Where(t => t.Amount < 0 && !incomeCategories.Contains(t.Category)))
        {
            var acc = byCategory.GetValueOrDefault(Cat(tx));
            // Subtracting the negative amount adds its size. Example: a -40 grocery charge raises
            // This by 40. Positive refunds are not netted here.
            byCategory[Cat(tx)] = (acc.This - tx.Amount, acc.Prior);   // tx.Amount negative
        }
        foreach (var tx in priorT.Where(t => t.Amount < 0 && !incomeCategories.Contains(t.Category)))
        {
            var acc = byCategory.GetValueOrDefault(Cat(tx));
            byCategory[Cat(tx)] = (acc.This, acc.Prior - tx.Amount);
        }
        // Keeps at most 5 categories whose absolute Delta, as CategoryMover defines it, is at
        // least 25, largest change first.
        report.Movers = byCategory
            .Select(kv => new CategoryMover { Category = kv.Key, This = kv.Value.This, Prior = kv.Value.Prior })
            .Where(m => Math.Abs(m.Delta) >= 25m)
            .OrderByDescending(m => Math.Abs(m.Delta))
            .Take(5)
            .ToList();

        // Net-worth move: value-history anchor at/before the comparison date vs. the
        // current money state (match window matches the live page).
        var deltas = GetAccountBalanceDeltas(MatchWindowPaidDays, null);
        var withPrior = deltas.Where(d => d.PriorAsOf.HasValue).ToList();
        report.HasComparableBalanceHistory = withPrior.Count > 0;
        // This is the latest prior anchor date across all accounts that have one, so different
        // accounts may compare against earlier dates.
        report.PriorBalanceAsOf = withPrior.Count > 0
            ? withPrior.Max(d => d.PriorAsOf!.Value)
            : null;
        // Accounts whose delta is missing or exactly zero are omitted.
        report.AccountMoves = deltas
            .Where(d => d.DeltaAmount.HasValue && d.DeltaAmount.Value != 0m)
            .OrderByDescending(d => Math.Abs(d.DeltaAmount ?? 0m))
            .ToList();
        // This can be false while HasComparableBalanceHistory is true: a prior anchor exists but
        // no account moved.
        report.HasBalanceHistory = report.AccountMoves.Count > 0;
        report.NetWorthMove = AccountDelta.SumNetWorthMove(report.AccountMoves);
        return report;
    }
    private static string? MapSimplifiTypeToCategory(string simplifiType)
    {
        // The match is exact and case-sensitive. An unknown type yields null, and the net-worth
        // migration skips that row.
        return simplifiType switch
        {
            "Cash & Checking" => "Liquid",
            "Savings" => "Liquid",
            "Brokerage" => "Liquid",
            "Retirement" => "Retirement",
            "Other Investments" => "Retirement",
            "Real Estate" => "RealEstate",
            "Home Loan" => "Loan",
            "Other Liabilities" => "Loan",
            "Credit Cards" => "Card",
            _ => null
        };
    }

    /// <summary>
    /// Returns true only when it wrote net_worth_history.csv. It returns false when the file
    /// already exists or the import has no rows.
    /// </summary>
    public bool MigrateNetWorthHistoryFromSimplifi()
    {
        return WithDataWriteLock(() =>
        {
            // Only migrate if net_worth_history.csv doesn't already exist (from another import)
            if (DataFileExists("net_worth_history.csv"))
                return false;

            // This is the same import path that MigrateSimplifiPerAccountHistory reads.
            var simplififHistory = LoadSimplifiNetWorth("imports/Simplifi - net-worth.csv");
            if (simplififHistory.AllRows.Count == 0)
                return false;

            // Aggregate balances by month and category
            var monthlyByCategory = new Dictionary<DateTime, Dictionary<string, decimal>>();
            // Amounts are summed per month and category, so several accounts of the same type in
            // one month add together.
            foreach (var row in simplififHistory.AllRows)
            {
                var category = MapSimplifiTypeToCategory(row.AccountType);
                if (category == null)
                    continue;
                if (!monthlyByCategory.TryGetValue(row.Month, out var categoryTotals))
                {
                    categoryTotals = new Dictionary<string, decimal>();
                    monthlyByCategory[row.Month] = categoryTotals;
                }

                // Abs debts
                var value = category == "Loan" || category == "Card"
                    ? Math.Abs(row.Amount)
                    : row.Amount;
                categoryTotals.TryGetValue(category, out var acc);
                categoryTotals[category] = acc + value;
            }

            // Build net_worth_history.csv
            var writer = new StringWriter();
            writer.WriteLine("Month,Liquid,Retirement,RealEstate,Loan,Card,NetWorth,Source");
            // Months are written in ascending order. A category missing for a month is written as
            // 0.00.
            foreach (var month in monthlyByCategory.Keys.OrderBy(d => d))
            {
                var totals = monthlyByCategory[month];
                var liquid = totals.GetValueOrDefault("Liquid", 0m);
                var retirement = totals.GetValueOrDefault("Retirement", 0m);
                var realEstate = totals.GetValueOrDefault("RealEstate", 0m);
                var loan = totals.GetValueOrDefault("Loan", 0m);
                var card = totals.GetValueOrDefault("Card", 0m);
                // Example: liquid 10000, retirement 50000, real estate 300000, loan 200000 and
                // card 1500 give 158500.
                var netWorth = liquid + retirement + realEstate - loan - card;
                WriteCsvRow(writer, new[]
                {
                    month.ToString("yyyy-MM"),
                    liquid.ToString("0.00", CultureInfo.InvariantCulture),
                    retirement.ToString("0.00", CultureInfo.InvariantCulture),
                    realEstate.ToString("0.00", CultureInfo.InvariantCulture),
                    loan.ToString("0.00", CultureInfo.InvariantCulture),
                    card.ToString("0.00", CultureInfo.InvariantCulture),
                    netWorth.ToString("0.00", CultureInfo.InvariantCulture),
                    "Simplifi import"
                });
            }

            // The existence check and this write happen inside the same write lock.
            WriteDataText("net_worth_history.csv", writer.ToString());
            return true;
        });
    }

    /// <summary>
    /// Returns the number of balance rows appended, or 0 when it skipped or found nothing to add.
    /// </summary>
    public int MigrateSimplifiPerAccountHistory()
    {
        return WithDataWriteLock(() =>
        {
            // Idempotency: skip if any AccountBalance row already has Source "Simplifi history backfill".
            if (LoadAccountBalances().Any(b => string.Equals(b.Source, "Simplifi history backfill", StringComparison.Ordinal)))
                return 0;

            var history = LoadSimplifiNetWorth("imports/Simplifi - net-worth.csv");
            if (history.AccountSeries.Count == 0)
                return 0;

            var accounts = LoadAccounts();
            // Case-insensitive AccountName → AccountId.
            var byNameExact = accounts
                .GroupBy(a => a.AccountName, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().AccountId, StringComparer.OrdinalIgnoreCase);
            // Last4 quick lookup.
            var byLast4 = accounts
                .Where(a => !string.IsNullOrWhiteSpace(a.Last4))
                .GroupBy(a => a.Last4, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().AccountId, StringComparer.OrdinalIgnoreCase);
            var nameCandidates = accounts.Select(a => (a.AccountId, a.AccountName)).ToList();

            var newBalances = new List<AccountBalance>();
            foreach (var accountHistory in history.AccountSeries.Values)
            {
                // The returned id is used exactly as given; this method does not check it.
                var accountId = ResolveAccountForSimplifiHistory(accountHistory.Account, accountHistory.AccountType, accounts, byNameExact, byLast4, nameCandidates);
                var normalizedType = SimplifiTypeToAccountType(accountHistory.AccountType);
                // Match Simplifi's sign convention: liabilities are stored positive, while assets keep their raw sign.
                bool isLiabilityType = normalizedType.Equals("Credit Card", StringComparison.OrdinalIgnoreCase) || normalizedType.Equals("Loan", StringComparison.OrdinalIgnoreCase);
                foreach (var (month, balance) in accountHistory.Balances)
                {
                    // Each monthly balance is dated the first of its month.
                    var asOfDate = new DateTime(month.Year, month.Month, 1);
                    // Example: a credit card at -1234.56 is stored as 1234.56, while an asset at
                    // -50 stays -50.
                    var magnitude = isLiabilityType ? Math.Abs(balance) : balance;
                    newBalances.Add(new AccountBalance
                    {
                        AccountId = accountId,
                        AsOfDate = asOfDate,
                        Balance = magnitude,
                        Source = "Simplifi history backfill",
                        Notes = ""
                    });
                }
            }

            if (newBalances.Count == 0)
                return 0;

            // Rows are appended only after every series has been converted, so nothing is written
            // unless at least one row was built.
            AppendAccountBalances(newBalances);
            return newBalances.Count;
        });
    }
    public Dictionary<string, AccountHistory> BuildPerAccountHistory() => BuildPerAccountHistory(null);

    public Dictionary<string, AccountHistory> BuildPerAccountHistory(string? partnerShortName)
    {
        partnerShortName = EffectivePartner(partnerShortName);
        // A null visibleIds means no filter, as the check in the loop below shows.
        var visibleIds = VisibleAccountIdsForOwner(partnerShortName);

        var accounts = LoadAccounts();
        // ToDictionary throws if two accounts share an AccountId.
        var accountById = accounts.ToDictionary(a => a.AccountId, a => a);
        var balances = LoadAccountBalances();

        var result = new Dictionary<string, AccountHistory>();
        foreach (var grp in balances.GroupBy(b => b.AccountId))
        {
            // Balances whose AccountId matches no loaded account are skipped.
            if (!accountById.TryGetValue(grp.Key, out var account))
                continue;
            if (visibleIds != null && !visibleIds.Contains(grp.Key))
                continue;
            // Only months that have at least one row become keys; gaps are not filled in. Each
            // month's value is the first row that OrderAccountBalancesLatestFirst returns from all
            // of the account's balances dated in or before that month.
            var byMonth = grp.GroupBy(b => new DateTime(b.AsOfDate.Year, b.AsOfDate.Month, 1))
                .ToDictionary(
                    g => g.Key,
                    g => OrderAccountBalancesLatestFirst(grp.Where(b => b.AsOfDate.Year < g.Key.Year || (b.AsOfDate.Year == g.Key.Year && b.AsOfDate.Month <= g.Key.Month))).First().Balance
                );

            if (byMonth.Count == 0)
                continue;

            var sortedKvs = byMonth.OrderBy(kv => kv.Key).ToList();
            // The key is type::name, so two accounts with the same type and name overwrite each
            // other, and the group processed later wins.
            var key = account.AccountType + "::" + account.AccountName;
            var history = new AccountHistory
            {
                AccountType = account.AccountType,
                LegacyType = ReconstructLegacyType(account),
                AccountId = account.AccountId,
                Closed = account.Closed,
                Account = account.AccountName,
                Balances = byMonth,
                IsOwed = account.IsLiability
            };

            history.Earliest = sortedKvs[0].Value;
            history.Latest = sortedKvs[^1].Value;
            history.LatestMonth = sortedKvs[^1].Key;
            // Previous is set only when there are at least two months; otherwise it keeps its
            // default value.
            if (sortedKvs.Count > 1)
                history.Previous = sortedKvs[^2].Value;
            result[key] = history;
        }

        return result;
    }

}
