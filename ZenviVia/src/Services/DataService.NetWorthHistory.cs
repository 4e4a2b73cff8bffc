/*
 * Repairs stored account balance history and builds monthly net-worth totals from it. The two
 * repair methods load accounts and balance rows, edit them in memory, and rewrite
 * account_balances.csv in full, sorted by BalanceId, only when something changed, all inside one
 * WithDataWriteLock callback. AutoMonthlySnapshotIfDue appends the carry-forward rows computed by
 * MonthlySnapshotRowsDue. LoadNetWorthTrend combines stored totals from LoadNetWorthHistory with
 * months rebuilt from per-account series, and the rebuilt months win. LoadSimplifiNetWorth
 * separately turns an imported export into monthly totals and per-account series.
 */
using System.Globalization;
using ZenviVia.Core;

namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>
    /// Turns negative balances into positive magnitudes, but only on rows whose Source is one of
    /// the two history sources and whose account type is Credit Card or Loan. A row of -250.00 on a
    /// credit card becomes 250.00. A second run finds nothing negative and returns 0 without
    /// writing.
    /// </summary>
    public int FixSimplifiHistorySigns()
    {
        return WithDataWriteLock(() =>
        {
            var accounts = LoadAccounts().ToDictionary(a => a.AccountId);
            var balances = LoadAccountBalances();
            // Source must match one of these strings exactly, because Contains on an array uses
            // ordinal string equality.
            var repairSources = new[] { "Simplifi history backfill", "Simplifi history (reattributed)" };

            var fixedCount = 0;
            var changed = false;
            foreach (var balance in balances)
            {
                if (!repairSources.Contains(balance.Source))
                {
                    continue;
                }

                if (balance.Balance >= 0)
                {
                    continue;
                }

                // Rows whose account no longer exists are left untouched, since their type cannot
                // be checked.
                if (!accounts.TryGetValue(balance.AccountId, out var account))
                {
                    continue;
                }

                // Type names are compared case-insensitively, so "loan" or "CREDIT CARD" also
                // qualify.
                var isDebt = account.AccountType.Equals("Credit Card", StringComparison.OrdinalIgnoreCase)
                             || account.AccountType.Equals("Loan", StringComparison.OrdinalIgnoreCase);
                if (!isDebt)
                {
                    continue;
                }

                balance.Balance = decimal.Abs(balance.Balance);
                fixedCount++;
                changed = true;
            }

            // Returning here avoids rewriting the file when no row qualified.
            if (!changed)
            {
                return 0;
            }

            var writer = new StringWriter();
            // Every balance row is written back, not only the repaired ones. This header and
            // column order must stay in step with what LoadAccountBalances reads.
            writer.WriteLine("BalanceId,AccountId,AsOfDate,Balance,VestedBalance,LoanOutstanding,Source,Notes");
            foreach (var balance in balances.OrderBy(b => b.BalanceId))
            {
                WriteCsvRow(
                    writer,
                    balance.BalanceId.ToString(CultureInfo.InvariantCulture),
                    balance.AccountId.ToString(CultureInfo.InvariantCulture),
                    balance.AsOfDate.ToString("yyyy-MM-dd"),
                    balance.Balance.ToString("0.00", CultureInfo.InvariantCulture),
                    balance.VestedBalance?.ToString("0.00", CultureInfo.InvariantCulture) ?? "",
                    balance.LoanOutstanding?.ToString("0.00", CultureInfo.InvariantCulture) ?? "",
                    balance.Source,
                    balance.Notes);
            }
            WriteDataText("account_balances.csv", writer.ToString());
            // The count is the number of rows repaired, not the number written.
            return fixedCount;
        });
    }

    /// <summary>
    /// Reassigns historical snapshots that were stacked on placeholder stand-in accounts.
    /// Deletes the placeholder accounts, moves their snapshot rows onto the target account,
    /// and drops snapshot rows for months already covered by existing snapshots on the target.
    /// </summary>
    public int ReattributeSimplifiHistory()
    {
        // Each mapping moves rows from the first account onto the second. The flag forces moved
        // amounts to positive magnitudes for debt targets.
        return WithDataWriteLock(() =>
        {
            // (placeholder AccountId, real AccountId, target is debt?)
            var reattributions = new[]
            {
                (FromId: 10016, ToId: 8,  IsDebt: false),
                (FromId: 10017, ToId: 6,  IsDebt: false),
                (FromId: 10019, ToId: 5,  IsDebt: false),
                (FromId: 10020, ToId: 7,  IsDebt: false),
                (FromId: 10021, ToId: 10, IsDebt: false),
                (FromId: 10022, ToId: 16, IsDebt: false),
                (FromId: 10024, ToId: 10015, IsDebt: true),
                (FromId: 10025, ToId: 10014, IsDebt: true),
            };

            // Stand-ins with no real target: delete the account and all of its rows.
            var deleteOnly = new[] { 10018, 10023 };

            var accounts = LoadAccounts();
            var balances = LoadAccountBalances();
            var moved = 0;
            var accountsDeleted = 0;
            var changed = false;

            foreach (var (fromId, toId, isDebt) in reattributions)
            {
                var fromAccount = accounts.FirstOrDefault(a => a.AccountId == fromId);
                if (fromAccount is null)
                {
                    continue; // already reattributed/deleted (idempotent)
                }

                // Snapshot dates are collapsed to the first of their month, so 2023-05-17 and
                // 2023-05-01 count as the same month when checking for overlap.
                var targetMonths = balances
                    .Where(b => b.AccountId == toId)
                    .Select(b => new DateTime(b.AsOfDate.Year, b.AsOfDate.Month, 1))
                    .ToHashSet();

                // ToList takes a copy so that balances.Remove inside the loop does not change the
                // sequence being enumerated.
                foreach (var row in balances.Where(b => b.AccountId == fromId).ToList())
                {
                    var month = new DateTime(row.AsOfDate.Year, row.AsOfDate.Month, 1);
                    if (targetMonths.Contains(month))
                    {
                        // Real snapshot already covers this month — stand-in row is a duplicate.
                        balances.Remove(row);
                        continue;
                    }
                    row.AccountId = toId;
                    row.Balance = isDebt ? decimal.Abs(row.Balance) : row.Balance; // owed is owed — preserve magnitude
                    row.Source = "Simplifi history (reattributed)";
                    // Recording the month after a move means a second source row in the same month
                    // is dropped as a duplicate instead of also being moved.
                    targetMonths.Add(month);
                    moved++;
                }

                // The source account is removed only after its rows are handled. On a later run it
                // is absent, so the mapping is skipped.
                accounts.Remove(fromAccount);
                accountsDeleted++;
                changed = true;
            }

            // These accounts are removed along with every balance row they own, with no overlap
            // check.
            foreach (var delId in deleteOnly)
            {
                var delAccount = accounts.FirstOrDefault(a => a.AccountId == delId);
                if (delAccount is null)
                {
                    continue;
                }
                balances.RemoveAll(b => b.AccountId == delId);
                accounts.Remove(delAccount);
                changed = true;
            }

            if (!changed)
            {
                return 0;
            }

            // The accounts file is rewritten before the balances file, and both contain the
            // post-edit lists.
            RewriteAccountsCsv(accounts);
            var writer = new StringWriter();
            writer.WriteLine("BalanceId,AccountId,AsOfDate,Balance,VestedBalance,LoanOutstanding,Source,Notes");
            foreach (var balance in balances.OrderBy(b => b.BalanceId))
            {
                WriteCsvRow(
                    writer,
                    balance.BalanceId.ToString(CultureInfo.InvariantCulture),
                    balance.AccountId.ToString(CultureInfo.InvariantCulture),
                    balance.AsOfDate.ToString("yyyy-MM-dd"),
                    balance.Balance.ToString("0.00", CultureInfo.InvariantCulture),
                    balance.VestedBalance?.ToString("0.00", CultureInfo.InvariantCulture) ?? "",
                    balance.LoanOutstanding?.ToString("0.00", CultureInfo.InvariantCulture) ?? "",
                    balance.Source,
                    balance.Notes);
            }
            WriteDataText("account_balances.csv", writer.ToString());
            // Only moved rows are counted, so the result can be 0 even when deletions were
            // written.
            return moved;
        });
    }

    /// <summary>
    /// Appends carry-forward snapshot rows dated the first of the current month for open
    /// accounts that have no snapshot in the current month yet, using each account's latest
    /// balance. Returns the count of rows appended (0 when nothing to do).
    /// </summary>
    public int AutoMonthlySnapshotIfDue()
    {
        // This first check runs without the write lock, so the common case where nothing is due
        // skips the lock. The rows are computed again inside the lock because the data may have
        // changed in between.
        if (MonthlySnapshotRowsDue().Count == 0)
            return 0;

        return WithDataWriteLock(() =>
        {
            var rows = MonthlySnapshotRowsDue();
            if (rows.Count == 0)
                return 0;

            AppendAccountBalances(rows);
            return rows.Count;
        });
    }

    /// <summary>
    /// Builds one carry-forward row per open account that has at least one balance row but none
    /// dated on or after the first of the current month. Accounts with no history get nothing.
    /// </summary>
    private List<AccountBalance> MonthlySnapshotRowsDue()
    {
        var today = DateTime.Today;
        var firstOfMonth = new DateTime(today.Year, today.Month, 1);
        var balances = LoadAccountBalances();
        var accounts = LoadAccounts().Where(a => !a.Closed).ToList();

        // The first row after OrderAccountBalancesLatestFirst is taken as each account's most
        // recent snapshot. Grouping includes closed accounts, but only open ones are looked up
        // below.
        var latestByAccount = balances
            .GroupBy(b => b.AccountId)
            .ToDictionary(
                g => g.Key,
                g => OrderAccountBalancesLatestFirst(g).First());

        var rows = new List<AccountBalance>();
        // Any row dated on or after the first of this month counts as coverage, including rows
        // dated later in the month.
        var accountsCoveredThisMonth = balances
            .Where(b => b.AsOfDate >= firstOfMonth)
            .Select(b => b.AccountId)
            .ToHashSet();

        foreach (var account in accounts)
        {
            if (!latestByAccount.TryGetValue(account.AccountId, out var prior))
                continue;
            if (accountsCoveredThisMonth.Contains(account.AccountId))
                continue;

            // Balance, vested balance and loan outstanding are copied unchanged from the latest
            // row. Only the date, source and note differ.
            rows.Add(new AccountBalance
            {
                AccountId = account.AccountId,
                AsOfDate = firstOfMonth,
                Balance = prior.Balance,
                VestedBalance = prior.VestedBalance,
                LoanOutstanding = prior.LoanOutstanding,
                Source = AutoCarryForwardBalanceSource,
                Notes = $"Carried forward from {prior.AsOfDate:yyyy-MM-dd} — edit via /MonthlyClose if the balance has changed."
            });
        }

        return rows;
    }

    /// <summary>
    /// Builds monthly net-worth totals from per-account monthly series.
    /// The current credit-card debt is added to the liabilities of every month.
    /// </summary>
    public List<NetWorthMonth> RebuildNetWorthMonthlyFromAccountSeries(
        Dictionary<string, AccountHistory> series,
        decimal currentCardDebt = 0m)
    {
        // Totals are keyed by the month values found in the series. A month present in any
        // account's Balances gets an entry.
        var byMonth = new Dictionary<DateTime, NetWorthMonth>();

        foreach (var (_, histRaw) in series)
        {
            var hist = histRaw;
            // A non-empty LegacyType takes precedence for deciding inclusion and loan treatment.
            // ByAccountType is still keyed by AccountType.
            var acctType = string.IsNullOrEmpty(hist.LegacyType) ? hist.AccountType : hist.LegacyType;
            if (!CountsTowardNetWorth(acctType))
            {
                continue;
            }

            // Any type beginning with "Loan" is treated as debt, whatever the sign stored in the
            // series.
            var isLoan = acctType.StartsWith("Loan", StringComparison.OrdinalIgnoreCase);

            foreach (var (month, amount) in hist.Balances)
            {
                if (!byMonth.TryGetValue(month, out var netWorth))
                {
                    netWorth = new NetWorthMonth { Month = month };
                    byMonth[month] = netWorth;
                }

                if (isLoan)
                {
                    // Loan amounts always reduce net worth: both 12000 and -12000 add -12000 to
                    // Liabilities.
                    netWorth.Liabilities += -decimal.Abs(amount);
                }
                else
                {
                    // Non-loan amounts keep their sign, so a negative asset balance lowers Assets
                    // rather than raising Liabilities.
                    netWorth.Assets += amount;
                }

                // A missing key leaves existing at 0m, so the first amount for a type starts from
                // zero.
                netWorth.ByAccountType.TryGetValue(hist.AccountType, out var existing);
                netWorth.ByAccountType[hist.AccountType] = existing + (isLoan ? -decimal.Abs(amount) : amount);
            }
        }

        // The same current card balance is applied to every month. A debt of 1500 or -1500 adds
        // -1500 to each month's Liabilities and Credit Card bucket. A zero debt adds nothing.
        var debtAmount = -decimal.Abs(currentCardDebt);
        foreach (var netWorth in byMonth.Values)
        {
            if (debtAmount != 0m)
            {
                netWorth.Liabilities += debtAmount;
                netWorth.ByAccountType.TryGetValue("Credit Card", out var existing);
                netWorth.ByAccountType["Credit Card"] = existing + debtAmount;
            }

            // Net worth is recomputed here, so Liabilities is expected to be zero or negative.
            netWorth.NetWorth = netWorth.Assets + netWorth.Liabilities;
        }

        return byMonth.Values.OrderBy(m => m.Month).ToList();
    }

    /// <summary>
    /// Net worth from net_worth_history.csv, with months rebuilt from the per-account
    /// series replacing or extending the stored monthly totals.
    /// </summary>
    public NetWorthHistory LoadNetWorthTrend(string? partnerShortName = null)
    {
        var history = LoadNetWorthHistory();
        history.AccountSeries = BuildPerAccountHistory(partnerShortName);
        // The credit-card total is taken from the current summary, not from history, and is passed
        // on as the flat per-month debt.
        var currentCardDebt = GetCreditCardSummary(partnerShortName).TotalBalance;
        var rebuilt = RebuildNetWorthMonthlyFromAccountSeries(history.AccountSeries, currentCardDebt);

        // Stored months are indexed first so that rebuilt months can replace them by key. Stored
        // months with no rebuilt counterpart are kept. ToDictionary throws on a repeated month.
        var byMonth = history.MonthlyTotals.ToDictionary(m => m.Month);
        foreach (var month in rebuilt)
        {
            byMonth[month.Month] = month;
        }

        history.MonthlyTotals = byMonth.Values.OrderBy(m => m.Month).ToList();
        // Months is rebuilt from the merged totals so both lists stay aligned and sorted.
        history.Months = history.MonthlyTotals.Select(m => m.Month).ToList();
        return history;
    }

    public NetWorthHistory LoadNetWorthHistory()
    {
        var history = new NetWorthHistory();
        // A missing file yields an empty history rather than an error.
        if (!DataFileExists("net_worth_history.csv"))
        {
            return history;
        }

        var rows = ReadCsv("net_worth_history.csv");
        foreach (var row in rows)
        {
            var monthStr = row.GetValueOrDefault("Month", "");
            // Only "yyyy-MM" values parse, giving the first of that month. Rows with any other
            // form are skipped silently.
            if (!DateTime.TryParseExact(monthStr, "yyyy-MM", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var month))
            {
                continue;
            }

            var liquid = ParseMoney(row.GetValueOrDefault("Liquid", ""));
            var ret = ParseMoney(row.GetValueOrDefault("Retirement", ""));
            var real = ParseMoney(row.GetValueOrDefault("RealEstate", ""));
            var loan = ParseMoney(row.GetValueOrDefault("Loan", ""));
            var card = ParseMoney(row.GetValueOrDefault("Card", ""));
            var netWorth = ParseMoney(row.GetValueOrDefault("NetWorth", ""));

            var assets = liquid + ret + real;
            // Loan and card columns are negated, so stored values of 8000 and 500 become
            // Liabilities of -8500.
            var liabilities = -(loan + card);
            history.MonthlyTotals.Add(new NetWorthMonth
            {
                Month = month,
                Assets = assets,
                Liabilities = liabilities,
                NetWorth = netWorth
            });
        }

        history.MonthlyTotals = history.MonthlyTotals.OrderBy(m => m.Month).ToList();
        history.Months = history.MonthlyTotals.Select(m => m.Month).ToList();
        return history;
    }

    public NetWorthHistory LoadSimplifiNetWorth(string fileName = "imports/Simplifi - net-worth.csv")
    {
        var history = new NetWorthHistory();
        if (!DataFileExists(fileName))
        {
            return history;
        }

        var csv = OwnedCsvReader.Parse(ReadDataText(fileName), false);
        foreach (var fields in csv.Rows)
        {
            var monthStr = fields.GetField("Month") ?? "";
            // Months use full month names, so "March 2024" parses to 2024-03-01. Other forms drop
            // the row.
            if (!DateTime.TryParseExact(monthStr, "MMMM yyyy", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var month))
            {
                continue;
            }

            history.AllRows.Add(new SimplifiBalanceRow
            {
                AccountType = fields.GetField("Account Type") ?? "",
                Account = fields.GetField("Account") ?? "",
                Month = month,
                Amount = ParseMoney(fields.GetField("Amount"))
            });
        }

        // Distinct months are sorted ascending so that MonthlyTotals is built in chronological
        // order.
        history.Months = history.AllRows.Select(r => r.Month).Distinct().OrderBy(m => m).ToList();

        foreach (var month in history.Months)
        {
            var rows = history.AllRows.Where(r => r.Month == month).ToList();
            var netWorth = new NetWorthMonth { Month = month };
            foreach (var row in rows)
            {
                // Positive amounts count as assets. Zero and negative amounts go to Liabilities,
                // where zero adds nothing.
                if (row.Amount > 0)
                {
                    netWorth.Assets += row.Amount;
                }
                else
                {
                    netWorth.Liabilities += row.Amount;
                }

                netWorth.ByAccountType.TryGetValue(row.AccountType, out var existing);
                netWorth.ByAccountType[row.AccountType] = existing + row.Amount;
            }
            netWorth.NetWorth = netWorth.Assets + netWorth.Liabilities;
            history.MonthlyTotals.Add(netWorth);
        }

        // Series are grouped by the pair of account type and account name, so the same name under
        // two types gives two series.
        var grouped = history.AllRows.GroupBy(r => (r.AccountType, r.Account));
        foreach (var group in grouped)
        {
            var hist = new AccountHistory
            {
                AccountType = group.Key.AccountType,
                Account = group.Key.Account
            };
            foreach (var row in group.OrderBy(x => x.Month))
            {
                // If a series has two rows for one month, the later row in file order overwrites
                // the earlier, because OrderBy keeps ties in their original order.
                hist.Balances[row.Month] = row.Amount;
            }

            var ordered = hist.Balances.OrderBy(kv => kv.Key).ToList();
            hist.Earliest = ordered.First().Value;
            hist.Latest = ordered.Last().Value;
            hist.LatestMonth = ordered.Last().Key;
            // Previous is set only when at least two distinct months exist and is otherwise left
            // at its default.
            if (ordered.Count > 1)
            {
                hist.Previous = ordered[^2].Value;
            }

            // The key joins type and name with "::", for example "Credit Card::Visa".
            history.AccountSeries[$"{group.Key.AccountType}::{group.Key.Account}"] = hist;
        }

        return history;
    }
}
