/*
 * Maintains stored account balance history and turns balance data into monthly net-worth figures.
 * The three maintenance methods each run inside WithDataWriteLock: they load accounts and
 * balances, change them in memory, then write back. Two of them rewrite account_balances.csv in
 * full, ordered by BalanceId, and the snapshot method only appends new rows. The net-worth methods
 * read a stored monthly CSV and an imported export, and rebuild monthly totals from per-account
 * series. LoadNetWorthTrend merges the two sources, and rebuilt months replace stored ones.
 * Liabilities are kept as negative numbers throughout, so net worth is always assets plus
 * liabilities.
 */
using System.Globalization;
using CsvHelper;
using CsvHelper.Configuration;

namespace ZenviVia.Services;

/// <summary>
/// Reads and writes CSV data files in a directory. Every domain entity is stored as
/// its own CSV file (one record per line, first line is a header). Money values use
/// fixed 2-decimal formatting with invariant culture to avoid CSV/round-trip issues.
/// </summary>
public partial class DataService
{
    // ============================================================
    // ACCOUNT BALANCE HISTORY MAINTENANCE
    // ============================================================

    /// <summary>Makes imported credit-card and loan history balances positive.
    /// Returns the number of balance rows that were corrected.</summary>
    public int FixSimplifiHistorySigns()
    {
        // Loading, editing and rewriting all happen under the write lock, so no other writer can
        // change the balances between the read and the rewrite.
        return WithDataWriteLock(() =>
        {
            // ToDictionary throws if two accounts share an AccountId.
            var accountsById = LoadAccounts().ToDictionary(a => a.AccountId);
            var balances = LoadAccountBalances();
            // Source must match one of these strings exactly, case included. The second is the
            // Source that ReattributeSimplifiHistory stamps on moved rows, so moved history is
            // also covered.
            string[] historySources = { "Simplifi history backfill", "Simplifi history (reattributed)" };
            var changed = false;
            var fixedCount = 0;

            foreach (var balance in balances)
            {
                // Zero or positive rows are skipped, so a second run finds nothing and returns 0.
                if (!historySources.Contains(balance.Source) || balance.Balance >= 0m)
                    continue;
                // Balances whose account no longer exists are left unchanged.
                if (!accountsById.TryGetValue(balance.AccountId, out var account))
                    continue;
                // The type check ignores case. For example, a "credit card" row at -1250.00
                // becomes 1250.00, while other account types keep their negative values.
                if (account.AccountType.Equals("Credit Card", StringComparison.OrdinalIgnoreCase)
                    || account.AccountType.Equals("Loan", StringComparison.OrdinalIgnoreCase))
                {
                    balance.Balance = Math.Abs(balance.Balance);
                    fixedCount++;
                    changed = true;
                }
            }

            // When nothing changed, the method returns before writing, so the file stays as it
            // was.
            if (!changed)
                return 0;

            // Every row is serialized, not only the corrected ones, because the text is handed to
            // WriteDataText as the whole file contents under this header.
            var writer = new StringWriter();
            writer.WriteLine("BalanceId,AccountId,AsOfDate,Balance,VestedBalance,LoanOutstanding,Source,Notes");
            foreach (var row in balances.OrderBy(x => x.BalanceId))
            {
                // Amounts use two decimals with the invariant culture, and dates use yyyy-MM-dd. A
                // null VestedBalance or LoanOutstanding becomes an empty field.
                WriteCsvRow(writer, new[]
                {
                    row.BalanceId.ToString(CultureInfo.InvariantCulture),
                    row.AccountId.ToString(CultureInfo.InvariantCulture),
                    row.AsOfDate.ToString("yyyy-MM-dd"),
                    row.Balance.ToString("0.00", CultureInfo.InvariantCulture),
                    row.VestedBalance?.ToString("0.00", CultureInfo.InvariantCulture) ?? "",
                    row.LoanOutstanding?.ToString("0.00", CultureInfo.InvariantCulture) ?? "",
                    row.Source,
                    row.Notes,
                });
            }
            WriteDataText("account_balances.csv", writer.ToString());
            return fixedCount;
        });
    }

    /// <summary>Moves imported history from duplicate accounts onto their real
    /// counterparts and removes the duplicates. Months already present on the target
    /// account win; the duplicate's row for that month is dropped.
    /// Returns the number of balance rows that were moved.</summary>
    public int ReattributeSimplifiHistory()
    {
        return WithDataWriteLock(() =>
        {
            // Each tuple moves the balances of FromId onto ToId. When MakePositive is true, moved
            // balances also have their sign made positive.
            var moves = new (int FromId, int ToId, bool MakePositive)[]
            {
                (10016, 8, false),
                (10017, 6, false),
                (10019, 5, false),
                (10020, 7, false),
                (10021, 10, false),
                (10022, 16, false),
                (10024, 10015, true),
                (10025, 10014, true),
            };
            // These accounts are removed with all their balances, and nothing is moved first.
            int[] deleteIds = { 10018, 10023 };

            var accounts = LoadAccounts();
            var balances = LoadAccountBalances();
            var movedCount = 0;
            var changed = false;

            foreach (var (fromId, toId, makePositive) in moves)
            {
                var fromAccount = accounts.FirstOrDefault(a => a.AccountId == fromId);
                // If the source account is absent, the pair is skipped and any balances still
                // carrying that id stay where they are, so rerunning does not move anything twice.
                if (fromAccount == null)
                    continue;

                // Target months are normalized to the first of the month, so any two days in the
                // same calendar month collide.
                var occupiedMonths = balances
                    .Where(b => b.AccountId == toId)
                    .Select(b => new DateTime(b.AsOfDate.Year, b.AsOfDate.Month, 1))
                    .ToHashSet();

                // ToList takes a snapshot so that removing rows from balances inside the loop does
                // not disturb enumeration.
                foreach (var balance in balances.Where(b => b.AccountId == fromId).ToList())
                {
                    var month = new DateTime(balance.AsOfDate.Year, balance.AsOfDate.Month, 1);
                    // The target wins. If the target has a row on the 31st of a month and the
                    // source has one on the 15th, the source row is deleted.
                    if (occupiedMonths.Contains(month))
                    {
                        balances.Remove(balance);
                    }
                    else
                    {
                        balance.AccountId = toId;
                        balance.Balance = makePositive ? Math.Abs(balance.Balance) : balance.Balance;
                        balance.Source = "Simplifi history (reattributed)";
                        // Marking the month as taken means a later source row in the same month is
                        // dropped, so only the first in file order moves.
                        occupiedMonths.Add(month);
                        movedCount++;
                    }
                }

                // The source account is removed even when every one of its rows was dropped rather
                // than moved.
                accounts.Remove(fromAccount);
                changed = true;
            }

            foreach (var deleteId in deleteIds)
            {
                var account = accounts.FirstOrDefault(a => a.AccountId == deleteId);
                if (account == null)
                    continue;
                balances.RemoveAll(b => b.AccountId == deleteId);
                accounts.Remove(account);
                changed = true;
            }

            if (!changed)
                return 0;

            // Accounts are rewritten only when at least one account was moved or deleted, and the
            // balances file is then rewritten in the same format.
            RewriteAccountsCsv(accounts);

            var writer = new StringWriter();
            writer.WriteLine("BalanceId,AccountId,AsOfDate,Balance,VestedBalance,LoanOutstanding,Source,Notes");
            foreach (var row in balances.OrderBy(x => x.BalanceId))
            {
                WriteCsvRow(writer, new[]
                {
                    row.BalanceId.ToString(CultureInfo.InvariantCulture),
                    row.AccountId.ToString(CultureInfo.InvariantCulture),
                    row.AsOfDate.ToString("yyyy-MM-dd"),
                    row.Balance.ToString("0.00", CultureInfo.InvariantCulture),
                    row.VestedBalance?.ToString("0.00", CultureInfo.InvariantCulture) ?? "",
                    row.LoanOutstanding?.ToString("0.00", CultureInfo.InvariantCulture) ?? "",
                    row.Source,
                    row.Notes,
                });
            }
            WriteDataText("account_balances.csv", writer.ToString());
            // Only moved rows are counted. Dropped duplicates and rows of deleted accounts are
            // not, so this can be 0 even though both files were rewritten.
            return movedCount;
        });
    }

    /// <summary>For every open account whose latest balance is older than the first of
    /// the current month, appends a carried-forward balance dated the first of the month.
    /// Returns the number of balances added.</summary>
    public int AutoMonthlySnapshotIfDue()
    {
        return WithDataWriteLock(() =>
        {
            var today = DateTime.Today;
            var monthStart = new DateTime(today.Year, today.Month, 1);
            var balances = LoadAccountBalances();
            var openAccounts = LoadAccounts().Where(a => !a.Closed).ToList();
            // Keeps the row with the latest AsOfDate per account. Because OrderByDescending is
            // stable, ties go to the row that loaded first.
            var latestByAccount = balances
                .GroupBy(b => b.AccountId)
                .ToDictionary(g => g.Key, g => g.OrderByDescending(b => b.AsOfDate).First());

            var toAdd = new List<AccountBalance>();
            foreach (var account in openAccounts)
            {
                // Accounts with no balance have nothing to carry and are skipped. Accounts already
                // dated on or after the 1st are also skipped. For example, if the latest row falls
                // on the last day of the previous month, a copy dated the 1st of this month is
                // added.
                if (!latestByAccount.TryGetValue(account.AccountId, out var latest) || latest.AsOfDate >= monthStart)
                    continue;
                toAdd.Add(new AccountBalance
                {
                    AccountId = account.AccountId,
                    AsOfDate = monthStart,
                    Balance = latest.Balance,
                    VestedBalance = latest.VestedBalance,
                    LoanOutstanding = latest.LoanOutstanding,
                    Source = AutoCarryForwardBalanceSource,
                    Notes = $"Carried forward from {latest.AsOfDate:yyyy-MM-dd} — edit via /MonthlyClose if the balance has changed.",
                });
            }

            if (toAdd.Count == 0)
                return 0;

            // Only the new rows are appended. Because they are dated monthStart, a second call in
            // the same month adds nothing.
            AppendAccountBalances(toAdd);
            return toAdd.Count;
        });
    }

    // ============================================================
    // NET WORTH
    // ============================================================

    /// <summary>Builds monthly net-worth totals from per-account balance series. Loan
    /// balances count as liabilities; the current card debt is applied to every month.</summary>
    public List<NetWorthMonth> RebuildNetWorthMonthlyFromAccountSeries(Dictionary<string, AccountHistory> series, decimal currentCardDebt = 0m)
    {
        var byMonth = new Dictionary<DateTime, NetWorthMonth>();

        foreach (var (_, history) in series)
        {
            // A non-empty LegacyType overrides AccountType for inclusion and loan treatment. The
            // per-type breakdown still groups by AccountType.
            var type = string.IsNullOrEmpty(history.LegacyType) ? history.AccountType : history.LegacyType;
            if (!CountsTowardNetWorth(type))
                continue;

            // Any type that starts with "Loan", in any case, counts as a liability.
            var isLoan = type.StartsWith("Loan", StringComparison.OrdinalIgnoreCase);
            foreach (var (month, amount) in history.Balances)
            {
                if (!byMonth.TryGetValue(month, out var total))
                {
                    total = new NetWorthMonth { Month = month };
                    byMonth[month] = total;
                }

                // Loans always subtract, whatever their stored sign: an amount of 5000 or -5000
                // both add -5000 to Liabilities.
                if (isLoan)
                    total.Liabilities += -Math.Abs(amount);
                else
                    total.Assets += amount;

                total.ByAccountType.TryGetValue(history.AccountType, out var existing);
                total.ByAccountType[history.AccountType] = existing + (isLoan ? -Math.Abs(amount) : amount);
            }
        }

        // The card debt is forced negative and applied to every month, not just the latest. For
        // example, a currentCardDebt of 800 gives each month -800 in Liabilities and in the
        // "Credit Card" bucket.
        var cardDebt = -Math.Abs(currentCardDebt);
        foreach (var total in byMonth.Values)
        {
            // When there is no debt, no "Credit Card" key is added.
            if (cardDebt != 0m)
            {
                total.Liabilities += cardDebt;
                total.ByAccountType.TryGetValue("Credit Card", out var existing);
                total.ByAccountType["Credit Card"] = existing + cardDebt;
            }
            total.NetWorth = total.Assets + total.Liabilities;
        }

        // Only months in which at least one counted account has a balance appear here.
        return byMonth.Values.OrderBy(m => m.Month).ToList();
    }

    /// <summary>Stored net-worth history overlaid with months rebuilt from the
    /// per-account balance history.</summary>
    public NetWorthHistory LoadNetWorthTrend(string? partnerShortName = null)
    {
        var history = LoadNetWorthHistory();
        history.AccountSeries = BuildPerAccountHistory(partnerShortName);
        // The card total comes from the same partner filter as the account series, so both halves
        // describe the same set of accounts.
        var cardDebt = GetCreditCardSummary(partnerShortName).TotalBalance;
        var rebuilt = RebuildNetWorthMonthlyFromAccountSeries(history.AccountSeries, cardDebt);

        // ToDictionary throws if the stored file contains the same month twice.
        var byMonth = history.MonthlyTotals.ToDictionary(m => m.Month);
        // A rebuilt month replaces the stored month with the same key. Stored months that have no
        // rebuilt counterpart are kept.
        foreach (var month in rebuilt)
            byMonth[month.Month] = month;

        history.MonthlyTotals = byMonth.Values.OrderBy(m => m.Month).ToList();
        // Months is rederived from the merged totals so the two lists stay in step.
        history.Months = history.MonthlyTotals.Select(m => m.Month).ToList();
        return history;
    }

    /// <summary>Reads net_worth_history.csv (one row per month).</summary>
    public NetWorthHistory LoadNetWorthHistory()
    {
        var history = new NetWorthHistory();
        // A missing file yields an empty history rather than an error.
        if (!DataFileExists("net_worth_history.csv"))
            return history;

        foreach (var row in ReadCsv("net_worth_history.csv"))
        {
            // Rows whose Month is not exactly yyyy-MM are skipped. A parsed month is the first day
            // of that month at midnight.
            if (!DateTime.TryParseExact(row.GetValueOrDefault("Month", ""), "yyyy-MM", CultureInfo.InvariantCulture, DateTimeStyles.None, out var month))
                continue;

            var liquid = ParseMoney(row.GetValueOrDefault("Liquid", ""));
            var retirement = ParseMoney(row.GetValueOrDefault("Retirement", ""));
            var realEstate = ParseMoney(row.GetValueOrDefault("RealEstate", ""));
            var loan = ParseMoney(row.GetValueOrDefault("Loan", ""));
            var card = ParseMoney(row.GetValueOrDefault("Card", ""));
            var netWorth = ParseMoney(row.GetValueOrDefault("NetWorth", ""));

            // Liabilities is the negated sum of loan and card. NetWorth is taken as stored, not
            // recomputed, so it need not equal Assets plus Liabilities.
            history.MonthlyTotals.Add(new NetWorthMonth
            {
                Month = month,
                Assets = liquid + retirement + realEstate,
                Liabilities = -(loan + card),
                NetWorth = netWorth,
            });
        }

        // Sorting makes the result independent of the order of rows in the file.
        history.MonthlyTotals = history.MonthlyTotals.OrderBy(m => m.Month).ToList();
        history.Months = history.MonthlyTotals.Select(m => m.Month).ToList();
        return history;
    }

    /// <summary>Reads a Simplifi net-worth export (Account Type, Account, Month, Amount)
    /// into monthly totals and per-account series.</summary>
    public NetWorthHistory LoadSimplifiNetWorth(string fileName = "imports/Simplifi - net-worth.csv")
    {
        var history = new NetWorthHistory();
        if (!DataFileExists(fileName))
            return history;

        // A header row is expected. Setting MissingFieldFound and BadDataFound to null makes
        // CsvHelper skip those problems instead of throwing, and fields are trimmed.
        var config = new CsvConfiguration(CultureInfo.InvariantCulture)
        {
            HasHeaderRecord = true,
            MissingFieldFound = null,
            BadDataFound = null,
            TrimOptions = TrimOptions.Trim,
        };

        using var reader = new StringReader(ReadDataText(fileName));
        using var csv = new CsvReader(reader, config);
        // Read followed by ReadHeader must come before any GetField call by column name.
        csv.Read();
        csv.ReadHeader();
        while (csv.Read())
        {
            // The month must be a full English month name and a year, such as "March 2024"; any
            // other text skips the row.
            if (!DateTime.TryParseExact(csv.GetField("Month") ?? "", "MMMM yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var month))
                continue;
            history.AllRows.Add(new SimplifiBalanceRow
            {
                AccountType = csv.GetField("Account Type") ?? "",
                Account = csv.GetField("Account") ?? "",
                Month = month,
                Amount = ParseMoney(csv.GetField("Amount")),
            });
        }

        history.Months = history.AllRows.Select(r => r.Month).Distinct().OrderBy(m => m).ToList();

        foreach (var month in history.Months)
        {
            var rows = history.AllRows.Where(r => r.Month == month).ToList();
            var total = new NetWorthMonth { Month = month };
            foreach (var row in rows)
            {
                // Here the sign alone decides: positive goes to assets, and zero or negative goes
                // to liabilities, whatever the account type.
                if (row.Amount > 0m)
                    total.Assets += row.Amount;
                else
                    total.Liabilities += row.Amount;

                total.ByAccountType.TryGetValue(row.AccountType, out var existing);
                total.ByAccountType[row.AccountType] = existing + row.Amount;
            }
            total.NetWorth = total.Assets + total.Liabilities;
            history.MonthlyTotals.Add(total);
        }

        // Series are keyed by type and account name together, so the same name under two types
        // forms two separate series.
        foreach (var group in history.AllRows.GroupBy(r => (r.AccountType, r.Account)))
        {
            var account = new AccountHistory { AccountType = group.Key.AccountType, Account = group.Key.Account };
            foreach (var row in group.OrderBy(x => x.Month))
                account.Balances[row.Month] = row.Amount;

            // Each group has at least one row, so ordered is never empty.
            var ordered = account.Balances.OrderBy(kv => kv.Key).ToList();
            account.Earliest = ordered.First().Value;
            account.Latest = ordered.Last().Value;
            account.LatestMonth = ordered.Last().Key;
            // Previous is set only when there are two or more months. Otherwise it keeps its
            // default.
            if (ordered.Count > 1)
                account.Previous = ordered[ordered.Count - 2].Value;

            history.AccountSeries[group.Key.AccountType + "::" + group.Key.Account] = account;
        }

        return history;
    }
}
