/*
 * Reads, appends and rewrites the CSV data files for transactions, categories, accounts and
 * account balances, and groups transactions that have no account yet. Every public method that
 * changes data runs inside WithDataWriteLock and loads the current accounts or transactions inside
 * that lock, so each load, change and write happens as one step. Account metadata changes go
 * through RewriteAccountsCsv, which replaces accounts.csv whole and invalidates the transaction
 * cache. Balance edits are appended as new dated rows, so older balances stay in the file.
 * Category loading uses a SQLite read snapshot when one is available and falls back to
 * categories.csv.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Globalization;
using System.Text.RegularExpressions;
using CsvHelper;
using CsvHelper.Configuration;
using Dapper;
using ZenviVia.FinanceCore.Simulation;

namespace ZenviVia.Services;

/// <summary>
/// Reads and writes BrimeMex's own CSV data files directly.
/// </summary>
public partial class DataService
{
    // ==================================================================
    // Transaction loading (C#-native)
    // ==================================================================

    /// <summary>
    /// Loads transactions from the legacy transactions.csv flat file.
    /// </summary>
    private List<LedgerTransaction> LoadLedgerTransactionsFromFlatFile()
    {
        // Reads each CSV row as a dictionary and uses a default for any missing or unparseable
        // value: TransactionId and AccountId become 0, a bad date becomes DateTime.MinValue,
        // CategoryId becomes null, and ExcludedFromBudget is true only when the text parses as the
        // boolean true. An AccountId of 0 is what GetInboxTransactionGroups treats as not yet
        // assigned to an account.
        return ReadCsv("transactions.csv")
            .Select(r => new LedgerTransaction
            {
                TransactionId = int.TryParse(
                    r.GetValueOrDefault("TransactionId", ""), out var tid) ? tid : 0,
                Date = ParseDate(r.GetValueOrDefault("Date", "")) ?? DateTime.MinValue,
                AccountId = int.TryParse(
                    r.GetValueOrDefault("AccountId", ""), out var aid) ? aid : 0,
                AccountName = r.GetValueOrDefault("AccountName", ""),
                Amount = ParseMoney(r.GetValueOrDefault("Amount", "")),
                Description = r.GetValueOrDefault("Description", ""),
                Payee = r.GetValueOrDefault("Payee", ""),
                CategoryId = int.TryParse(
                    r.GetValueOrDefault("CategoryId", ""), out var cid) ? cid : null,
                Subcategory = r.GetValueOrDefault("Subcategory", ""),
                Tags = r.GetValueOrDefault("Tags", ""),
                TransferGroupId = r.GetValueOrDefault("TransferGroupId", ""),
                Source = r.GetValueOrDefault("Source", ""),
                Notes = r.GetValueOrDefault("Notes", ""),
                ExcludedFromBudget = bool.TryParse(
                    r.GetValueOrDefault("ExcludedFromBudget", ""), out var ex) && ex,
                CategorySource = r.GetValueOrDefault("CategorySource", ""),
            })
            .ToList();
    }

    // ==================================================================
    // Category loading
    // ==================================================================

    public List<Category> LoadCategories()
    {
        // The snapshot's second out value is discarded; when the snapshot loads, each of its
        // categories is mapped through CopyPersonalCategory and categories.csv is not read.
        if (TryLoadPersonalSqliteReadSnapshot(out var snapshot, out _))
        {
            return snapshot.Categories
                .Select(CopyPersonalCategory)
                .ToList();
        }

        // Reached only when no snapshot could be loaded.
        return LoadCategoriesFromFlatFile();
    }

    /// <summary>
    /// Loads categories from the legacy categories.csv flat file.
    /// </summary>
    private List<Category> LoadCategoriesFromFlatFile()
    {
        // Same defaulting as the transaction loader: an unparseable CategoryId becomes 0, a blank
        // ParentCategoryId becomes null, and IsIncome is true only for text that parses as the
        // boolean true.
        return ReadCsv("categories.csv")
            .Select(r => new Category
            {
                CategoryId = int.TryParse(
                    r.GetValueOrDefault("CategoryId", ""), out var cid) ? cid : 0,
                Name = r.GetValueOrDefault("Name", ""),
                ParentCategoryId = int.TryParse(
                    r.GetValueOrDefault("ParentCategoryId", ""), out var pid) ? pid : null,
                IsIncome = bool.TryParse(
                    r.GetValueOrDefault("IsIncome", ""), out var inc) && inc,
                Color = r.GetValueOrDefault("Color", ""),
                Icon = r.GetValueOrDefault("Icon", ""),
                Notes = r.GetValueOrDefault("Notes", ""),
            })
            .ToList();
    }

    // ==================================================================
    // Transaction append (C#-native, used by Import)
    // ==================================================================

    /// <summary>
    /// Appends new ledger transactions from a staged import, assigning IDs,
    /// dedup-skipping by content hash, and auto-categorizing via payee rules.
    /// Returns (imported, skipped) counts — skipped = dedup duplicates.
    /// </summary>
    public (int imported, int skipped) AppendLedgerTransactions(
        IEnumerable<LedgerTransaction> transactions)
    {
        return WithDataWriteLock(() =>
        {
            // Checked before anything is appended, because the header row is written only when the
            // file does not exist yet.
            var existingFileExists = DataFileExists("transactions.csv");
            var existing = LoadLedgerTransactions();
            var txs = transactions.ToList();

            // Content-hash dedup against existing — multiset-aware: a hash
            // that already exists N times may admit up to N more copies of
            // the same hash from the staged batch (same-day, same-amount,
            // same-payee legitimately-repeating rows are real and must not
            // be collapsed by exact-equality dedup). Run-to-run idempotency
            // still holds because a true re-import reproduces the exact
            // same hash sequence, which latches against the already-saved
            // count.
            var existingIds = new HashSet<string>(TransactionHashesWithOccurrences(existing));
            // Materialized as a list and read by position in the loop below, so it must stay the
            // same length and order as txs.
            var newHashes = TransactionHashesWithOccurrences(txs).ToList();
            // New IDs continue after the highest existing one: if the largest existing
            // TransactionId is 41 the first new row gets 42, and an empty ledger starts at 1.
            int nextId = (existing.Any() ? existing.Max(t => t.TransactionId) : 0) + 1;
            int imported = 0, skipped = 0;

            // The whole batch is built in memory and appended with one call at the end, so rows
            // are not written one at a time.
            var sb = new StringWriter();
            if (!existingFileExists)
                sb.Write(TransactionsCsvHeader + Environment.NewLine);

            int hashIndex = 0;
            foreach (var tx in txs)
            {
                // The index moves forward before the skip check so it stays aligned with txs even
                // for skipped rows.
                var hash = newHashes[hashIndex++];
                // HashSet.Add returns false when the hash is already present. Adding it here also
                // means a later row in this same batch with an equal hash is skipped.
                if (!existingIds.Add(hash)) { skipped++; continue; }

                // Rows that arrive with a positive ID keep it and do not advance nextId, and
                // skipped rows use no ID. The incoming objects are changed in place, so the caller
                // sees the assigned IDs and categories.
                if (tx.TransactionId <= 0) tx.TransactionId = nextId++;

                // Auto-categorize on import: if the row arrived uncategorized
                // but a saved payee rule matches, apply it here. A row that
                // already came in with a category (e.g. a LunchMoney export)
                // keeps whatever CategorySource it shipped with.
                if (tx.CategoryId is null)
                {
                    // Payee is matched first, and Description is used only when Payee is empty.
                    var matchText = string.IsNullOrEmpty(tx.Payee) ? tx.Description : tx.Payee;
                    var rule = LookupPayeeRule(matchText);
                    if (rule is not null)
                    {
                        // A rule's category is applied only to uncategorized rows. A
                        // CategorySource that is already set is kept, and an empty one is marked
                        // "rule".
                        tx.CategoryId = rule.Value;
                        if (string.IsNullOrEmpty(tx.CategorySource)) tx.CategorySource = "rule";
                    }
                }
                else if (string.IsNullOrEmpty(tx.CategorySource))
                {
                    // The row arrived with a category but no source label, so it is marked as
                    // coming from the import.
                    tx.CategorySource = "import";
                }

                // Values are passed in the column order of TransactionsCsvHeader, with the date as
                // yyyy-MM-dd, the amount with two decimals in invariant culture, and a null
                // category as an empty field.
                WriteCsvRow(sb,
                    tx.TransactionId.ToString(CultureInfo.InvariantCulture),
                    tx.Date.ToString("yyyy-MM-dd"),
                    tx.AccountId.ToString(CultureInfo.InvariantCulture),
                    tx.AccountName,
                    tx.Amount.ToString("0.00", CultureInfo.InvariantCulture),
                    tx.Description,
                    tx.Payee,
                    tx.CategoryId?.ToString(CultureInfo.InvariantCulture) ?? "",
                    tx.Subcategory,
                    tx.Tags,
                    tx.TransferGroupId,
                    tx.Source,
                    tx.Notes,
                    tx.ExcludedFromBudget ? "true" : "false",
                    tx.CategorySource);
                imported++;
            }

            // When the file already exists and every row was skipped, an empty string is appended
            // and the file does not change. The counts still report every skipped row.
            AppendDataText("transactions.csv", sb.ToString());
            return (imported, skipped);
        });
    }

    // ==================================================================
    // Edit an existing account's metadata/balance, matched by
    // (name, last4) or by account id.
    // ==================================================================

    public bool SaveAccountEdit(string accountName, string last4, decimal balance,
        DateTime asOfDate, string? institution, string? type, string? owner, string? notes,
        decimal vestedAmount, decimal loanOutstanding)
    {
        // Matches on name and last four digits, ignoring case, with a null last4 treated as empty
        // on both sides. If several accounts match, only the first is edited, and when none
        // matches nothing is written.
        return WithDataWriteLock(() =>
        {
            var accounts = LoadAccounts();
            var match = accounts.FirstOrDefault(a =>
                string.Equals(a.AccountName, accountName, StringComparison.OrdinalIgnoreCase)
                && string.Equals(a.Last4 ?? "", last4 ?? "", StringComparison.OrdinalIgnoreCase));
            if (match is null) return false;

            return SaveAccountEditCore(accounts, match, balance, asOfDate,
                institution, type, owner, notes, vestedAmount, loanOutstanding);
        });
    }

    /// <summary>
    /// Same edit, but the account is found by AccountId and the name is ignored.
    /// </summary>
    public bool SaveAccountEdit(int accountId, decimal balance, DateTime asOfDate,
        string? institution, string? type, string? owner, string? notes,
        decimal vestedAmount, decimal loanOutstanding)
    {
        return WithDataWriteLock(() =>
        {
            var accounts = LoadAccounts();
            var match = accounts.FirstOrDefault(a => a.AccountId == accountId);
            if (match is null) return false;

            return SaveAccountEditCore(accounts, match, balance, asOfDate,
                institution, type, owner, notes, vestedAmount, loanOutstanding);
        });
    }

    /// <summary>
    /// Shared by both overloads. It changes the Account object inside the loaded list, so the full
    /// list can be written back with that one row changed.
    /// </summary>
    private bool SaveAccountEditCore(List<Account> accounts, Account match, decimal balance,
        DateTime asOfDate, string? institution, string? type, string? owner, string? notes,
        decimal vestedAmount, decimal loanOutstanding)
    {

        // A null or blank argument leaves the stored value as it is, so this method cannot clear
        // institution, owner, notes or type.
        if (!string.IsNullOrWhiteSpace(institution)) match.Institution = institution;
        if (!string.IsNullOrWhiteSpace(owner)) match.Owner = owner;
        if (!string.IsNullOrWhiteSpace(notes)) match.Notes = notes;
        // The combined type text is split, so "Retirement (Roth IRA)" sets AccountType
        // "Retirement" and AccountSubtype "Roth IRA".
        if (!string.IsNullOrWhiteSpace(type))
        {
            (match.AccountType, match.AccountSubtype) = SplitLegacyType(type);
        }

        // The metadata rewrite happens before the balance append, and both run inside the caller's
        // write lock.
        RewriteAccountsCsv(accounts);

        // The balance is appended as a new dated row, so earlier balances for the account are
        // kept.
        AppendAccountBalances(new[]
        {
            new AccountBalance
            {
                // VestedBalance is stored only when the amount is greater than zero. The
                // LoanOutstanding test works out to greater than zero as well, so 0 or a negative
                // value is stored as null.
                AccountId = match.AccountId,
                AsOfDate = asOfDate,
                Balance = balance,
                VestedBalance = vestedAmount > 0 ? vestedAmount : (decimal?)null,
                LoanOutstanding = (loanOutstanding >= 0 && loanOutstanding != 0) ? loanOutstanding : (decimal?)null,
                Source = "/Accounts edit",
                Notes = "",
            },
        });
        return true;
    }

    // ==================================================================
    // Mark an existing open account as a Business account,
    // keeping its existing transaction history. The subtype defaults to
    // "Checking" when none is set.
    // ==================================================================

    public bool MarkAccountAsBusiness(int accountId)
    {
        // Closed accounts are never matched, so marking a closed or unknown account returns false
        // and nothing is written.
        return WithDataWriteLock(() =>
        {
            var accounts = LoadAccounts();
            var match = accounts.FirstOrDefault(a => a.AccountId == accountId && !a.Closed);
            if (match is null) return false;

            match.AccountType = "Business";
            // An existing subtype such as "Savings" is kept, and only a blank one becomes
            // "Checking".
            if (string.IsNullOrWhiteSpace(match.AccountSubtype))
                match.AccountSubtype = "Checking";

            RewriteAccountsCsv(accounts);
            return true;
        });
    }

    /// <summary>
    /// Maps a stored "Type Subtype" string back to the separate
    /// AccountType/AccountSubtype pair.
    /// </summary>
    private static (string accountType, string accountSubtype) SplitLegacyType(string raw)
    {
        // Prefixes are compared ignoring case, but the returned type always uses the fixed
        // spelling. For example, "liquid - Checking" gives ("Liquid", "Checking") and an unknown
        // type "Crypto" gives ("Crypto", "").
        if (string.IsNullOrWhiteSpace(raw)) return ("", "");
        if (raw.StartsWith("Liquid", StringComparison.OrdinalIgnoreCase))
            return ("Liquid", raw.Length > "Liquid".Length ? raw["Liquid".Length..].TrimStart(' ', '-').Trim() : "");
        if (raw.StartsWith("Retirement", StringComparison.OrdinalIgnoreCase))
            return ("Retirement", raw.Length > "Retirement".Length ? raw["Retirement".Length..].TrimStart(' ', '-', '(').TrimEnd(')').Trim() : "");
        if (raw.StartsWith("Real Estate", StringComparison.OrdinalIgnoreCase))
            return ("Real Estate", raw.Length > "Real Estate".Length ? raw["Real Estate".Length..].TrimStart(' ', '-').Trim() : "Property");
        if (raw.StartsWith("Loan", StringComparison.OrdinalIgnoreCase))
            return ("Loan", raw.Length > "Loan".Length ? raw["Loan".Length..].TrimStart(' ', '-').Trim() : "");
        if (raw.StartsWith("Business", StringComparison.OrdinalIgnoreCase))
            return ("Business", raw.Length > "Business".Length ? raw["Business".Length..].TrimStart(' ', '-').Trim() : "");
        if (raw.StartsWith("Reference", StringComparison.OrdinalIgnoreCase))
            return ("Reference", "");
        return (raw, "");
    }

    /// <summary>Rewrites accounts.csv entirely — used for metadata edits, which
    /// mutate an existing row in place rather than just appending to account_balances.csv.</summary>
    private void RewriteAccountsCsv(List<Account> accounts)
    {
        var sb = new StringWriter();
        // The header columns must stay in the same order as the WriteCsvRow arguments below, or
        // values would be read back into the wrong fields.
        sb.WriteLine("AccountId,AccountName,Institution,AccountType,AccountSubtype,Owner,Last4,APY,OpenedDate,Notes,Closed,LinkedPartnerId");
        foreach (var a in accounts)
        {
            WriteCsvRow(sb,
                a.AccountId.ToString(CultureInfo.InvariantCulture),
                a.AccountName,
                a.Institution,
                a.AccountType,
                a.AccountSubtype,
                a.Owner,
                a.Last4,
                a.Apy,
                a.OpenedDate?.ToString("yyyy-MM-dd") ?? "",
                a.Notes,
                a.Closed ? "true" : "false",
                a.LinkedPartnerId?.ToString(CultureInfo.InvariantCulture) ?? "");
        }
        // Replaces the whole file, so the list passed in must hold every account. Any account left
        // out of the list is removed from disk.
        WriteDataText("accounts.csv", sb.ToString());
        // Invalidated after each accounts write, so account changes are not hidden behind cached
        // transaction data.
        _txCache.Invalidate();
    }

    /// <summary>
    /// Creates a new account on the fly.
    /// Id is the largest existing AccountId + 1, persisted to accounts.csv.
    /// </summary>
    public int CreateAccount(string accountName, string accountType, string accountSubtype,
        string institution, string owner, string last4, string notes, bool closed = false)
    {
        return WithDataWriteLock(() =>
        {
            var accounts = LoadAccounts();
            // The ID is the highest existing AccountId plus one, so with IDs 1, 2 and 5 the new
            // account gets 6, and the first account ever gets 1. Names are not checked for
            // duplicates.
            int nextId = (accounts.Any() ? accounts.Max(a => a.AccountId) : 0) + 1;
            var account = new Account
            {
                AccountId = nextId,
                AccountName = accountName.Trim(),
                Institution = institution?.Trim() ?? "",
                AccountType = accountType.Trim(),
                AccountSubtype = accountSubtype?.Trim() ?? "",
                Owner = owner?.Trim() ?? "",
                Last4 = last4?.Trim() ?? "",
                Apy = "",
                OpenedDate = null,
                Notes = notes?.Trim() ?? "",
                Closed = closed,
                LinkedPartnerId = null,
            };
            accounts.Add(account);
            RewriteAccountsCsv(accounts);
            // The new ID is returned so the caller can refer to the account straight away, for
            // example when assigning transactions.
            return nextId;
        });
    }

    /// <summary>
    /// Merges account <paramref name="fromAccountId"/> into <paramref name="toAccountId"/>:
    /// its transactions and balance rows are re-homed to the target account (transactions
    /// also take the target's name), then the source account is removed.
    /// Returns the number of transactions moved.
    /// </summary>
    public int MergeAccounts(int fromAccountId, int toAccountId)
    {
        return WithDataWriteLock(() =>
        {
            // Merging an account into itself, using a non-positive ID, or naming a missing account
            // returns 0 and writes nothing. A caller cannot tell these cases apart from a merge
            // that moved no transactions.
            if (fromAccountId == toAccountId) return 0;
            if (fromAccountId <= 0 || toAccountId <= 0) return 0;

            var accounts = LoadAccounts();
            var toAccount = accounts.FirstOrDefault(a => a.AccountId == toAccountId);
            var fromAccount = accounts.FirstOrDefault(a => a.AccountId == fromAccountId);
            if (toAccount is null || fromAccount is null) return 0;

            // Re-home transactions
            int moved = 0;
            // Rows are rewritten from their raw text instead of typed objects, so every column
            // except AccountId and AccountName is written back exactly as it was read.
            if (DataFileExists("transactions.csv"))
            {
                var rows = ReadCsv("transactions.csv");
                var sb1 = new StringWriter();
                sb1.WriteLine(TransactionsCsvHeader);
                foreach (var row in rows)
                {
                    // A row whose AccountId does not parse is left as it is and is not counted.
                    if (int.TryParse(row.GetValueOrDefault("AccountId", "0"), out var aid) && aid == fromAccountId)
                    {
                        row["AccountId"] = toAccountId.ToString(CultureInfo.InvariantCulture);
                        // The account name is copied onto each moved row because transactions
                        // store it alongside the ID.
                        row["AccountName"] = toAccount.AccountName;
                        moved++;
                    }
                    WriteCsvRow(sb1,
                        row.GetValueOrDefault("TransactionId", ""),
                        row.GetValueOrDefault("Date", ""),
                        row.GetValueOrDefault("AccountId", ""),
                        row.GetValueOrDefault("AccountName", ""),
                        row.GetValueOrDefault("Amount", ""),
                        row.GetValueOrDefault("Description", ""),
                        row.GetValueOrDefault("Payee", ""),
                        row.GetValueOrDefault("CategoryId", ""),
                        row.GetValueOrDefault("Subcategory", ""),
                        row.GetValueOrDefault("Tags", ""),
                        row.GetValueOrDefault("TransferGroupId", ""),
                        row.GetValueOrDefault("Source", ""),
                        row.GetValueOrDefault("Notes", ""),
                        row.GetValueOrDefault("ExcludedFromBudget", ""),
                        row.GetValueOrDefault("CategorySource", ""));
                }
                WriteDataText("transactions.csv", sb1.ToString());
            }

            // Re-home account balances
            if (DataFileExists("account_balances.csv"))
            {
                // Balance rows keep their BalanceId and only their AccountId changes. The source
                // account's balance history is added to the target's, and duplicate dates are not
                // reconciled.
                var rows = ReadCsv("account_balances.csv");
                var sb2 = new StringWriter();
                sb2.WriteLine("BalanceId,AccountId,AsOfDate,Balance,VestedBalance,LoanOutstanding,Source,Notes");
                foreach (var row in rows)
                {
                    if (int.TryParse(row.GetValueOrDefault("AccountId", "0"), out var aid) && aid == fromAccountId)
                        row["AccountId"] = toAccountId.ToString(CultureInfo.InvariantCulture);

                    WriteCsvRow(sb2,
                        row.GetValueOrDefault("BalanceId", ""),
                        row.GetValueOrDefault("AccountId", ""),
                        row.GetValueOrDefault("AsOfDate", ""),
                        row.GetValueOrDefault("Balance", ""),
                        row.GetValueOrDefault("VestedBalance", ""),
                        row.GetValueOrDefault("LoanOutstanding", ""),
                        row.GetValueOrDefault("Source", ""),
                        row.GetValueOrDefault("Notes", ""));
                }
                WriteDataText("account_balances.csv", sb2.ToString());
            }

            // The source account is removed only after its transactions and balances have been
            // moved to the target.
            accounts.RemoveAll(a => a.AccountId == fromAccountId);
            RewriteAccountsCsv(accounts);
            _txCache.Invalidate();
            return moved;
        });
    }

    // ==================================================================
    // Inbox sub-account grouping.
    // ==================================================================

    /// <summary>
    /// Returns staged inbox transactions (not yet assigned to an account) grouped
    /// by the account name as parsed, largest group first.
    /// </summary>
    public List<InboxGroupInfo> GetInboxTransactionGroups()
    {
        // Transactions with AccountId 0 count as unassigned. A null AccountName is grouped under
        // the empty string.
        return LoadLedgerTransactions()
            .Where(t => t.AccountId == 0)
            .GroupBy(t => t.AccountName ?? "")
            .Select(g =>
            {
                var txList = g.ToList();
                // Takes the three most frequent non-blank payees, grouped ignoring case. Each key
                // is the first spelling seen, and ties keep the order in which payees first appear
                // because OrderByDescending keeps that order.
                var topPayees = txList
                    .Where(t => !string.IsNullOrWhiteSpace(t.Payee))
                    .GroupBy(t => t.Payee, StringComparer.OrdinalIgnoreCase)
                    .OrderByDescending(p => p.Count())
                    .Take(3)
                    .Select(p => p.Key)
                    .ToList();

                // Extract page_title and bank_account_id from the first tx source string
                var firstSource = txList[0].Source;
                // Only the group's first transaction is inspected. txList[0] always exists because
                // GroupBy never produces an empty group.
                var pageTitle = ExtractFromSource(firstSource, "page_title");
                var bankAccountId = ExtractFromSource(firstSource, "bank_account_id");

                return new InboxGroupInfo
                {
                    InboxName = g.Key,
                    Count = txList.Count,
                    EarliestDate = txList.Min(t => t.Date),
                    LatestDate = txList.Max(t => t.Date),
                    TopPayees = topPayees,
                    PageTitle = pageTitle,
                    BankAccountId = bankAccountId,
                };
            })
            .OrderByDescending(x => x.Count)
            .ToList();
    }

    private static string ExtractFromSource(string? source, string key)
    {
        if (string.IsNullOrWhiteSpace(source)) return "";
        // Matches a "|key=value" segment, where the value runs lazily up to the next pipe or the
        // end and trailing spaces are dropped. For the source "csv|page_title=Main
        // Checking|bank_account_id=12", page_title gives "Main Checking" and bank_account_id gives
        // "12". A key must follow a pipe, so a key at the very start of the string does not match.
        var pattern = $@"\|\s*{Regex.Escape(key)}=([^|]+?)\s*(?:\||$)";
        var m = Regex.Match(source, pattern);
        // A missing key or blank source gives an empty string, not null.
        return m.Success ? m.Groups[1].Value.Trim() : "";
    }

}
