/*
 * Reads and writes account and tax settings kept in the app's data files. The tax context is built
 * from key/value rows, taken from the SQLite snapshot when one loads and from the tax-context CSV
 * otherwise. Filing-status saves go through a locked read-modify-write of that CSV. A separate
 * one-header, one-number registry file records the highest account id in use. Removing an account
 * first runs an assessment that counts, per account, the references held in every data source, and
 * any source that cannot be read raises a shared unreadable total. Deletion and the closed-flag
 * change each reload and rewrite the account list under the data write lock.
 */
using System.Collections;
using System.Globalization;
using System.Linq;
using ZenviVia.Core;

namespace ZenviVia.Services;

public partial class DataService
{
    public AccountantTaxContext LoadAccountantTaxContext()
    {
        // Prefers the SQLite snapshot's retirement inputs; if that load fails, falls back to the
        // CSV, where a missing Key, Value or Notes column becomes an empty string.
        var rows = TryLoadPersonalSqliteReadSnapshot(out var sqliteSnapshot, out _)
            ? sqliteSnapshot!.RetirementInputs
            : ReadCsv(PhoneTaxContextFile).Select(r => new PersonalKeyValueRow(
                r.GetValueOrDefault("Key",""),
                r.GetValueOrDefault("Value",""),
                r.GetValueOrDefault("Notes","")));
        return AccountantTaxContextFromRows(rows);
    }

    private AccountantTaxContext AccountantTaxContextFromRows(IEnumerable<PersonalKeyValueRow> rows)
    {
        // Keys are matched case-insensitively, so two rows whose keys differ only in case make
        // ToDictionary throw ArgumentException; a null key or value becomes "".
        var fields = rows.ToDictionary(
            r => r.Key ?? "",
            r => r.Value ?? "",
            StringComparer.OrdinalIgnoreCase);
        // Household type is kept only if supported and is stored trimmed and lower-cased. Income
        // goes through ParseMoney and is 0 when absent. State is trimmed and upper-cased, and a
        // blank state becomes "".
        return new AccountantTaxContext(
            fields.TryGetValue("Household Type", out var householdType)
                && AccountantTaxContext.IsSupportedHouseholdType(householdType)
                ? householdType.Trim().ToLowerInvariant()
                : "",
            fields.TryGetValue("Annual Household Income", out var income)
                ? ParseMoney(income) : 0m,
            fields.TryGetValue("State", out var state) && !string.IsNullOrWhiteSpace(state)
                ? state.Trim().ToUpperInvariant()
                : "");
    }

    public bool SaveTaxFilingStatusIfUnset(string status)
    {
        // Normalizing before validation lets input such as " Joint " pass as "joint"; null is
        // treated as "".
        var answer = (status ?? "").Trim().ToLowerInvariant();
        if (!AccountantTaxContext.IsSupportedHouseholdType(answer))
            throw new ArgumentException("Filing status must be single or joint.", nameof(status));

        var written = false;
        // The callback returns null to leave an already supported value untouched, so an earlier
        // answer is never overwritten; written records whether the callback chose to write.
        UpdateRetirementSettingRow("Household Type", current =>
        {
            if (AccountantTaxContext.IsSupportedHouseholdType(current))
                return null;
            written = true;
            return answer;
        });
        return written;
    }

    /// <summary>
    /// Read-only lookup that takes no write lock. It returns the first row whose trimmed key
    /// matches case-insensitively, or null when the file or the row is absent.
    /// </summary>
    private (string Key, string Value, string Notes)? StoredRetirementSettingRow(string key)
    {
        if (!DataFileExists(PhoneTaxContextFile)) return null;
        var table = OwnedCsvReader.Parse(ReadDataText(PhoneTaxContextFile), true);
        var row = table.Rows.FirstOrDefault(r => string.Equals(
            (r.GetField("Key") ?? "").Trim(), key, StringComparison.OrdinalIgnoreCase));
        return row is null ? null : (row.GetField("Key") ?? key, row.GetField("Value") ?? "", row.GetField("Notes") ?? "");
    }

    private void UpdateRetirementSettingRow(string key, Func<string, string?> next)
    {
        WithDataWriteLock(() =>
        {
            // A missing file is parsed as a header-only table, so the first save creates the file
            // with Key, Value and Notes columns.
            var table = OwnedCsvReader.Parse(
                DataFileExists(PhoneTaxContextFile)
                    ? ReadDataText(PhoneTaxContextFile)
                    : "Key,Value,Notes\n",
                requireRowWidthMatch: true);
            var headers = table.Headers.ToArray();
            var keyColumn = Array.IndexOf(headers, "Key");
            var valueColumn = Array.IndexOf(headers, "Value");
            if (keyColumn < 0 || valueColumn < 0)
                throw new InvalidDataException("Retirement settings need Key and Value columns before " + key + " can be saved.");

            // Each row is copied into an array in header order, so the rewrite keeps column order
            // and every other column, such as Notes, unchanged.
            var all = table.Rows.Select(row => headers.Select(h => row.GetField(h) ?? "").ToArray()).ToList();
            var matches = all.Where(row => row[keyColumn].Equals(key, StringComparison.OrdinalIgnoreCase)).ToList();
            // Duplicate rows for the key are refused rather than guessing which one to update.
            if (matches.Count > 1)
                throw new InvalidDataException("Retirement settings contain duplicate " + key + " rows.");

            var current = matches.SingleOrDefault();
            // The callback sees "" when no row exists yet; a null answer returns before anything
            // is written.
            var answer = next(current?[valueColumn] ?? "");
            if (answer is null) return;
            if (current is null)
            {
                // A new row starts with every cell blank, gets only its key and value, and is
                // appended after the existing rows.
                current = Enumerable.Repeat("", headers.Length).ToArray();
                current[keyColumn] = key;
                all.Add(current);
            }
            current[valueColumn] = answer;

            // The whole file is rewritten as the header line followed by every row, all inside the
            // write lock.
            using var writer = new StringWriter();
            WriteCsvRow(writer, headers);
            foreach (var row in all) WriteCsvRow(writer, row);
            WriteDataText(PhoneTaxContextFile, writer.ToString());
        });
    }

    /// <summary>
    /// Orders balances newest first: latest as-of date, then the highest
    /// balance id when that date ties. Auto carry-forward balances are left
    /// out whenever any other balance is present.
    /// </summary>
    public static IOrderedEnumerable<AccountBalance> OrderAccountBalancesLatestFirst(
        IEnumerable<AccountBalance> balances)
    {
        // Example: a manual balance with id 7 on day 3 and an auto carry-forward with id 9 on day
        // 5 yield only the manual one; if every balance is auto carry-forward, all of them are
        // ordered instead.
        var all = balances.ToList();
        var latest = all.Where(b => !IsAutoCarryForwardBalance(b)).ToList();
        return (latest.Count > 0 ? latest : all)
            .OrderByDescending(b => b.AsOfDate)
            .ThenByDescending(b => b.BalanceId);
    }

    public static bool IsAutoCarryForwardBalance(AccountBalance balance) =>
        string.Equals(balance.Source, AutoCarryForwardBalanceSource, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Drops auto carry-forward balances per account when that account has any other balance, then
    /// keeps one balance per account per calendar day, chosen as the highest balance id among that
    /// day's entries.
    /// </summary>
    public static IEnumerable<AccountBalance> EffectiveAccountBalancesByDate(
        IEnumerable<AccountBalance> balances) =>
        balances
            .GroupBy(b => b.AccountId)
            .SelectMany(g => OrderAccountBalancesLatestFirst(g))
            .GroupBy(b => new { b.AccountId, Date = b.AsOfDate.Date })
            .Select(g => OrderAccountBalancesLatestFirst(g).First());

    /// <summary>
    /// Blank lines are ignored and the rest are trimmed, so an empty or all-blank file reads as
    /// high water 0.
    /// </summary>
    private int ReadAccountIdHighWater()
    {
        var lines = ReadDataLines(AccountIdHighWaterFile)
            .Where(line => !string.IsNullOrWhiteSpace(line))
            .Select(line => line.Trim())
            .ToList();
        if (lines.Count == 0) return 0;
        // Anything other than exactly the header line plus one unsigned decimal number throws.
        // NumberStyles.None rejects signs, so "-3" fails.
        if (lines.Count != 2
            || !string.Equals(lines[0], AccountIdHighWaterHeader, StringComparison.Ordinal)
            || !int.TryParse(lines[1], NumberStyles.None,
                CultureInfo.InvariantCulture, out var highWater))
        {
            throw new InvalidDataException(
                "The account id registry (account-id-high-water.csv) is malformed. Restore it from backup before creating, merging or deleting an account.");
        }
        return highWater;
    }

    /// <summary>
    /// Called only for its throw: a malformed registry stops the caller before it changes any
    /// account.
    /// </summary>
    private void RequireReadableAccountIdRegistry() => ReadAccountIdHighWater();

    /// <summary>Highest account id in use: the largest of the given accounts,
    /// the given import reservations, and the recorded high water.</summary>
    private int AccountIdFloor(IEnumerable<Account> accounts,
        IEnumerable<ImportAccountReservation> reservations) =>
        Math.Max(Math.Max(accounts.Select(account => account.AccountId).DefaultIfEmpty(0).Max(),
            reservations.Select(reservation => reservation.AccountId).DefaultIfEmpty(0).Max()),
            ReadAccountIdHighWater());

    /// <summary>
    /// Raises the registry only upward: with ids {4, 9} and stored high water 7 it writes 9, but
    /// with stored 10 it writes nothing.
    /// </summary>
    private void RaiseAccountIdHighWater(IEnumerable<int> accountIds)
    {
        var candidate = accountIds.DefaultIfEmpty(0).Max();
        // An empty id list, or one whose maximum is non-positive, never writes. Reading first also
        // means a malformed registry throws before anything is written.
        if (candidate <= 0 || candidate <= ReadAccountIdHighWater()) return;

        WriteDataText(AccountIdHighWaterFile,
            $"{AccountIdHighWaterHeader}\n{candidate.ToString(CultureInfo.InvariantCulture)}\n");
    }

    /// <summary>Removal assessment for a single account.</summary>
    public AccountRemovalAssessment AssessAccountRemoval(int accountId) =>
        AssessAccountRemovals(new[] { accountId })[accountId];

    /// <summary>Bulk removal assessments: one <c>LoadAccounts()</c> and one
    /// pass over each source for the whole set. Returns an entry for EVERY
    /// requested id -- a missing account gets an assessment with every count
    /// zero. Counts are per-account totals across every row of a source,
    /// closed accounts included; each source that cannot be read adds one to
    /// the shared unreadable total.</summary>
    public IReadOnlyDictionary<int, AccountRemovalAssessment> AssessAccountRemovals(
        IReadOnlyCollection<int> accountIds)
    {
        // Every distinct requested id, including zero and negative ids, gets the not-found
        // placeholder first; found accounts overwrite it further down.
        var assessments = new Dictionary<int, AccountRemovalAssessment>();
        foreach (var accountId in accountIds.Distinct())
            assessments[accountId] = MissingAccountAssessment(accountId);

        // Non-positive ids are never looked up, so they keep the placeholder assessment.
        var wanted = accountIds.Where(id => id > 0).ToHashSet();
        if (wanted.Count == 0) return assessments;

        // Each id maps to all account rows carrying it, and that row count is passed to the
        // assessment as the number of rows for the account.
        var requested = LoadAccounts()
            .Where(a => wanted.Contains(a.AccountId))
            .GroupBy(a => a.AccountId)
            .ToDictionary(g => g.Key, g => g.ToList());
        if (requested.Count == 0) return assessments;

        // When one id has several rows, the first row supplies the name, closed flag and last4.
        var accounts = requested.Values.Select(rows => rows[0]).ToList();
        var wantedIds = requested.Keys.ToHashSet();

        // A single counter shared by every source; each assessment receives the same final total
        // rather than a per-account figure.
        var unreadable = 0;

        // Canonical CSV regions: every row counts, closed accounts included (a
        // historical row still references the account and blocks removal).
        var transactions = CountCsvRowsByAccount("transactions.csv", "AccountId", wantedIds, ref unreadable);
        var balances = CountCsvRowsByAccount("account_balances.csv", "AccountId", wantedIds, ref unreadable);
        var holdings = CountCsvRowsByAccount("holdings.csv", "AccountId", wantedIds, ref unreadable);
        var grants = CountCsvRowsByAccount("equity-grants.csv", "AccountId", wantedIds, ref unreadable);
        var loansByAccount = CountCsvRowsByAccount("loans.csv", "AccountId", wantedIds, ref unreadable);
        // Loans reduce to a yes/no flag per account instead of a count.
        var loanHolds = loansByAccount.Where(kv => kv.Value > 0).Select(kv => kv.Key).ToHashSet();
        // Goals can link several accounts in one semicolon-separated cell, so that column is read
        // as multi-valued.
        var goalsByAccount = CountCsvRowsByAccount("goals.csv", "LinkedAccountIds", wantedIds, ref unreadable, multiValued: true);
        var bankMappings = CountCsvRowsByAccount("bank_account_mappings.csv", "BrimeMexAccountId", wantedIds, ref unreadable);

        // Registry and JSON-backed sources are read through CountOrUnreadable, so a known read or
        // parse failure counts as unreadable instead of as zero references.
        var sources = CountOrUnreadable(() => LoadAccountSourceBindings()
            .Select(b => b.AccountId), wantedIds, ref unreadable);
        var ofx = CountOrUnreadable(() => ReadOfxSourceBindings()
            .Select(b => b.AccountId), wantedIds, ref unreadable);
        var import = CountOrUnreadable(() => LoadImportAccountReservations()
            .Select(r => r.AccountId), wantedIds, ref unreadable);
        var statements = CountOrUnreadable(() => LoadAccountStatementRegistry().Periods
            .Select(p => p.AccountId), wantedIds, ref unreadable);

        // Pending phone proposals and source mutation intents also hold an account, and each has
        // its own unreadable rules.
        var phoneProposals = CountPendingPhoneProposalsByAccount(wantedIds, ref unreadable);
        var sourceMutations = CountPendingSourceMutationsByAccount(wantedIds, ref unreadable);

        // Cards and balance transfers match accounts by their saved last4: a
        // transfer counts once for each requested last4 it names.
        var requestedLast4s = accounts
            .Select(a => (a.Last4 ?? "").Trim())
            .Where(v => v.Length > 0)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var involvedLast4s = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var transferCountByLast4 = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // The card tracker and balance transfers are read only when some requested account has a
        // non-blank last4.
        if (requestedLast4s.Count > 0)
        {
            if (DataFileExists("credit-card-tracker.csv"))
            {
                foreach (var row in ReadCsv("credit-card-tracker.csv"))
                {
                    var last4 = row.GetValueOrDefault("Last 4", "").Trim();
                    if (last4.Length > 0 && requestedLast4s.Contains(last4))
                        involvedLast4s.Add(last4);
                }
            }

            // Unlike the counted sources, this read and the card tracker read are not wrapped, so
            // a failure here propagates out of the assessment.
            foreach (var transfer in LoadBalanceTransfers("balance-transfers.csv", true))
            {
                var involved = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                {
                    (transfer.FromCardLast4 ?? "").Trim(),
                    (transfer.ToCardLast4 ?? "").Trim(),
                };
                // The set removes duplicates, so a transfer from and to the same requested last4
                // counts once for it; blank and unrequested last4 values are dropped.
                involved.RemoveWhere(v => v.Length == 0 || !requestedLast4s.Contains(v));
                foreach (var last4 in involved)
                {
                    transferCountByLast4[last4] = transferCountByLast4.GetValueOrDefault(last4) + 1;
                }
            }
        }

        // Only accounts that were found get a filled assessment; a missing count for an account
        // defaults to 0 through GetValueOrDefault.
        foreach (var account in accounts)
        {
            var last4 = (account.Last4 ?? "").Trim();
            assessments[account.AccountId] = new AccountRemovalAssessment(
                account.AccountId,
                account.AccountName,
                true,
                account.Closed,
                requested[account.AccountId].Count,
                transactions.GetValueOrDefault(account.AccountId),
                balances.GetValueOrDefault(account.AccountId),
                holdings.GetValueOrDefault(account.AccountId),
                grants.GetValueOrDefault(account.AccountId),
                statements.GetValueOrDefault(account.AccountId),
                loanHolds.Contains(account.AccountId),
                last4.Length > 0 && involvedLast4s.Contains(last4),
                last4.Length > 0 ? transferCountByLast4.GetValueOrDefault(last4) : 0,
                goalsByAccount.GetValueOrDefault(account.AccountId),
                bankMappings.GetValueOrDefault(account.AccountId),
                sources.GetValueOrDefault(account.AccountId),
                ofx.GetValueOrDefault(account.AccountId),
                import.GetValueOrDefault(account.AccountId) > 0,
                phoneProposals.GetValueOrDefault(account.AccountId),
                sourceMutations.GetValueOrDefault(account.AccountId),
                unreadable);
        }

        return assessments;
    }

    /// <summary>
    /// The assessment for an id with no account row: empty name, not existing, not closed, every
    /// count zero and the unreadable total zero.
    /// </summary>
    private static AccountRemovalAssessment MissingAccountAssessment(int accountId) => new(
        accountId,
        "",
        false,
        false,
        0,
        0,
        0,
        0,
        0,
        0,
        false,
        false,
        0,
        0,
        0,
        0,
        0,
        false,
        0,
        0,
        0);

    /// <summary>Counts rows per distinct account id in one canonical CSV pass,
    /// for the requested ids only. One row counts once per account even when a
    /// multi-valued id cell lists that account twice. Empty cells are
    /// legitimate absence; present cells that are not a non-negative 32-bit
    /// integer, and a missing id column, are unreadable truth.</summary>
    private Dictionary<int, int> CountCsvRowsByAccount(string fileName, string column,
        HashSet<int> wanted, ref int unreadable, bool multiValued = false)
    {
        // A missing file or a file with no data rows gives empty counts and is not unreadable.
        var counts = new Dictionary<int, int>();
        if (!DataFileExists(fileName)) return counts;
        var rows = ReadCsv(fileName);
        if (rows.Count == 0) return counts;
        // Column presence is checked on the first row only, so a missing id column adds one to the
        // unreadable total for the whole file.
        if (!rows[0].ContainsKey(column))
        {
            // A dissolved or renamed account-id surface must not be read as
            // "no rows reference this account" (a false-empty removal path).
            unreadable++;
            return counts;
        }
        foreach (var row in rows)
        {
            var raw = (row.GetValueOrDefault(column, "") ?? "").Trim();
            // Example of a multi-valued cell: "3; 3;5" splits into 3, 3 and 5, so the row adds one
            // for account 3 and one for account 5.
            var cells = multiValued ? raw.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) : new[] { raw };
            var seen = new HashSet<int>();
            foreach (var cell in cells)
            {
                if (cell.Length == 0) continue;
                // Account ids are 32-bit: a value past int.MaxValue is
                // unreadable truth, not a valid id.
                if (!int.TryParse(cell, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) || id < 0)
                {
                    unreadable++;
                    continue;
                }
                // Id 0 is skipped as no reference, and seen stops one row from counting the same
                // account twice.
                if (id == 0 || !wanted.Contains(id) || !seen.Add(id)) continue;
                counts[id] = counts.GetValueOrDefault(id) + 1;
            }
        }
        return counts;
    }

    /// <summary>
    /// Counts occurrences of each wanted id; ids outside the set are ignored.
    /// </summary>
    private static Dictionary<int, int> CountBy(IEnumerable<int> accountIds, HashSet<int> wanted)
    {
        var counts = new Dictionary<int, int>();
        foreach (var accountId in accountIds)
            if (wanted.Contains(accountId))
                counts[accountId] = counts.GetValueOrDefault(accountId) + 1;
        return counts;
    }

    /// <summary>
    /// The delegate runs and is enumerated inside the try, so failures raised while the sequence is
    /// being read are also caught. Only the listed exception types count as unreadable; any other
    /// type propagates.
    /// </summary>
    private static Dictionary<int, int> CountOrUnreadable(Func<IEnumerable<int>> accountIds, HashSet<int> wanted, ref int unreadable)
    {
        try
        {
            return CountBy(accountIds(), wanted);
        }
        catch (Exception ex) when (ex is InvalidDataException or System.Text.Json.JsonException
            or AccountSourceBindingRegistryException
            or OfxSourceBindingRegistryException)
        {
            unreadable++;
            return new Dictionary<int, int>();
        }
    }

    private Dictionary<int, int> CountPendingPhoneProposalsByAccount(HashSet<int> wanted, ref int unreadable)
    {
        // A missing inbox is the healthy empty state; an empty read, malformed
        // content or content that cannot be decrypted counts as unreadable
        // instead of letting a pending proposal slip past the count.
        if (!DataFileExists(ContinuityInboxFile)
            && !Directory.Exists(DataPath(ContinuityInboxFile))) return new Dictionary<int, int>();
        try
        {
            var encrypted = ReadContinuityInboxTextForHold();
            if (encrypted.Length == 0)
            {
                unreadable++;
                return new Dictionary<int, int>();
            }
            var inbox = ParseContinuityInbox(encrypted);
            // Only items whose receipt decision is "received" count, each under its proposal's
            // account id.
            return CountBy(inbox.Items
                .Where(item => item.Receipt.Decision == "received")
                .Select(item => item.Proposal.AccountId), wanted);
        }
        catch (Exception ex) when (ex is InvalidDataException or System.Text.Json.JsonException
            or System.Security.Cryptography.CryptographicException)
        {
            unreadable++;
            return new Dictionary<int, int>();
        }
    }

    private Dictionary<int, int> CountPendingSourceMutationsByAccount(HashSet<int> wanted, ref int unreadable)
    {
        var counts = new Dictionary<int, int>();
        // Intents are loaded one at a time, so each one that fails to load adds one to the
        // unreadable total and the rest are still counted.
        foreach (var key in EnumerateStoredAccountSourceMutationIntents())
        {
            AccountSourceMutationIntent intent;
            try { intent = LoadAccountSourceMutationIntent(key); }
            catch (Exception ex) when (ex is InvalidDataException or System.Text.Json.JsonException or IOException)
            {
                unreadable++;
                continue;
            }
            // Only intents in state "pending" hold an account.
            if (intent.State != "pending") continue;
            // Distinct stops an intent whose source and target are the same account from counting
            // twice for it.
            foreach (var id in new[] { intent.FromAccountId, intent.TargetAccountId }.Distinct())
                if (wanted.Contains(id))
                    counts[id] = counts.GetValueOrDefault(id) + 1;
        }
        return counts;
    }

    /// <summary>Removes an account only when its removal assessment finds
    /// nothing that still refers to it. The assessment and the rewrite of the
    /// account list run under one write lock.</summary>
    public AccountRemovalResult DeleteEmptyAccount(int accountId)
    {
        // Assessing and rewriting under one lock keeps a new reference from appearing between the
        // check and the delete.
        return WithDataWriteLock(() =>
        {
            var assessment = AssessAccountRemoval(accountId);
            if (!assessment.Exists)
                return new AccountRemovalResult(false, "not_found", assessment);
            if (!assessment.IsEmpty)
                return new AccountRemovalResult(false, "not_empty", assessment);

            var accounts = LoadAccounts();
            // The account list is reloaded and the removal is checked again; if no row was
            // removed, the result is "not_found" and the file is not rewritten.
            if (accounts.RemoveAll(a => a.AccountId == accountId) == 0)
                return new AccountRemovalResult(false, "not_found", assessment);
            RewriteAccountsCsv(accounts);
            return new AccountRemovalResult(true, "deleted", assessment);
        });
    }

    /// <summary>Sets or clears an account's closed flag idempotently: returns
    /// false for a non-positive or unknown id, else writes only when the value
    /// changes and returns true.</summary>
    public bool SetAccountClosed(int accountId, bool closed)
    {
        // Non-positive ids are rejected before the lock is taken.
        if (accountId <= 0) return false;
        return WithDataWriteLock(() =>
        {
            var accounts = LoadAccounts();
            var target = accounts.FirstOrDefault(a => a.AccountId == accountId);
            if (target is null) return false;
            // An unchanged flag returns true without rewriting the accounts file.
            if (target.Closed == closed) return true;
            target.Closed = closed;
            RewriteAccountsCsv(accounts);
            return true;
        });
    }

}
