/*
 * Builds the four converted CSV files (accounts, account_balances, categories, transactions) in
 * memory from the legacy CSVs in the data folder. BuildOutputs resets the shared build state and
 * then calls the migrators in a fixed order. Snapshot accounts come first and are numbered from 1,
 * then credit cards and business accounts are numbered after them, then balances, categories and
 * transactions. The later steps look up account and category ids in dictionaries that the earlier
 * steps fill. Each output collects rows in its own StringWriter in _outputs, written through
 * WriteCsvRow. A row that carries money but cannot be placed throws InvalidDataException rather
 * than being dropped.
 */
using System.Globalization;
using System.Text;
using CsvHelper;
using CsvHelper.Configuration;
using ZenviVia.Core;

namespace ZenviVia.Services;

// The migration's work proper: building the outputs from the originals.
public partial class SchemaMigration
{
    // ---------- migration build ----------

    /// <summary>Builds the four output files in memory from the originals, keyed by file name. Nothing is
    /// written to disk here.</summary>
    private Dictionary<string, byte[]> BuildOutputs(MigrationResult result)
    {
        // Resetting the shared state lets one instance build more than once. Without it, a second
        // call would append to the first call's writers and repeat every header line.
        _outputs.Clear();
        _snapshotRowAccountId.Clear();
        // Stub accounts created by ResolveOrStubAccount are numbered upward from 10000, apart from
        // the sequential ids that start at 1.
        _stubNextId = 10000;
        // The list for fuzzy name matching is rebuilt lazily, on the first transaction that
        // reaches that tier.
        _tier3Snapshot = null;

        // legacy account name -> sequential account id. Also a SECOND map keyed on the composite
        // name+last4 string, because snapshots.csv rows identify accounts by their own key column.
        var nameAndLast4ToId = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Keyed by name alone. Transactions resolve through this map first, and
        // ResolveOrStubAccount adds the names it resolves.
        var nameToId = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Category name -> category id.
        var catToId = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        // This step must run first: it writes the accounts.csv header and numbers from 1. The card
        // and business steps then continue from the highest id already in nameAndLast4ToId.
        result.AccountsWritten = MigrateAccounts(nameAndLast4ToId, nameToId);
        // Credit cards and business accounts migrate as accounts.csv rows, not separate ledgers.
        result.AccountsWritten += MigrateCreditCardsAsAccounts(nameAndLast4ToId, nameToId);
        result.AccountsWritten += MigrateBusinessAccountsAsAccounts(nameAndLast4ToId, nameToId);
        // Balances run after every kind of account is registered, so a snapshots.csv row can match
        // a card or business account too.
        result.BalancesWritten = MigrateAccountBalances(nameAndLast4ToId);
        result.CategoriesWritten = MigrateCategories(catToId);
        // Transactions run last because they need both account maps and catToId, and they may
        // append stub rows to accounts.csv.
        result.TransactionsWritten = MigrateTransactions(nameToId, nameAndLast4ToId, catToId);

        // UTF-8 without BOM.
        var utf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
        // Every name in OutputFiles gets an entry. A file that no migrator opened a writer for
        // becomes a zero-length byte array.
        return OutputFiles.ToDictionary(
            f => f,
            f => utf8.GetBytes(_outputs.TryGetValue(f, out var w) ? w.ToString() : ""),
            StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>The in-memory writer an output file accumulates into.</summary>
    private TextWriter Output(string file)
    {
        // The writer is created on first use and reused afterwards, so rows from several migrators
        // land in one file in the order of the calls.
        if (!_outputs.TryGetValue(file, out var writer))
            _outputs[file] = writer = new StringWriter(CultureInfo.InvariantCulture);
        return writer;
    }

    // ---------- accounts ----------

    /// <summary>business-accounts.csv rows become accounts.csv rows, numbered after the accounts so far.</summary>
    private int MigrateBusinessAccountsAsAccounts(
        Dictionary<string, int> nameAndLast4ToId,
        Dictionary<string, int> nameToId)
    {
        var sourceFile = Path.Combine(_dataFolder, "business-accounts.csv");
        if (!File.Exists(sourceFile)) return 0;

        // The next id continues after the highest id so far. For example, snapshot ids 1 to 5 make
        // the first business account 6. An empty map gives DefaultIfEmpty(0) + 1 = 1.
        int nextId = nameAndLast4ToId.Values.DefaultIfEmpty(0).Max() + 1;
        var accountsWriter = Output("accounts.csv");
        int written = 0;
        foreach (var row in ReadCsv(sourceFile))
        {
            var accountName = row.GetValueOrDefault("Account Name", "").Trim();
            var last4 = row.GetValueOrDefault("Last 4 / ID", "").Trim();
            // A row without a name is skipped without error; no amount column is read from this
            // file.
            if (string.IsNullOrWhiteSpace(accountName)) continue;

            int id = nextId++;
            nameAndLast4ToId[CompositeKey(accountName, last4)] = id;
            // The first account seen under a name keeps the plain-name entry. The composite
            // name|last4 key still points at this row's id.
            if (!nameToId.ContainsKey(accountName))
                nameToId[accountName] = id;

            var type = row.GetValueOrDefault("Type", "").Trim();
            // "Credit..." types become "Credit Card" and a blank type becomes "Checking"; any
            // other type is kept as the subtype. For example, "Credit Line" gives "Credit Card".
            var subtype = type.StartsWith("Credit", StringComparison.OrdinalIgnoreCase) ? "Credit Card"
                : string.IsNullOrWhiteSpace(type) ? "Checking" : type;
            var accountType = "Business";
            // Field order follows the accounts.csv header written in MigrateAccounts. AccountType
            // is always "Business" and Owner is a fixed value.
            WriteCsvRow(accountsWriter, id.ToString(CultureInfo.InvariantCulture), accountName,
                row.GetValueOrDefault("Institution", ""), accountType, subtype, "Sample Holdings LLC", last4,
                "", "", row.GetValueOrDefault("Notes", ""), "false", "");
            written++;
        }
        return written;
    }

    /// <summary>credit-card-tracker.csv rows become accounts.csv rows, numbered after the accounts so far.</summary>
    private int MigrateCreditCardsAsAccounts(
        Dictionary<string, int> nameAndLast4ToId,
        Dictionary<string, int> nameToId)
    {
        var sourceFile = Path.Combine(_dataFolder, "credit-card-tracker.csv");
        if (!File.Exists(sourceFile)) return 0;

        // Cards run before business accounts, so business ids follow the card ids.
        int nextId = nameAndLast4ToId.Values.DefaultIfEmpty(0).Max() + 1;
        var accountsWriter = Output("accounts.csv");
        int written = 0;
        foreach (var row in ReadCsv(sourceFile))
        {
            var cardName = row.GetValueOrDefault("Card Name", "").Trim();
            var last4 = row.GetValueOrDefault("Last 4", "").Trim();
            if (string.IsNullOrWhiteSpace(cardName)) continue;

            int id = nextId++;
            nameAndLast4ToId[CompositeKey(cardName, last4)] = id;
            if (!nameToId.ContainsKey(cardName))
                nameToId[cardName] = id;

            // The APY column takes the card's "BT APR Current" value; OpenedDate is left blank.
            WriteCsvRow(accountsWriter, id.ToString(CultureInfo.InvariantCulture), cardName,
                row.GetValueOrDefault("Institution", ""), "Credit Card", "Card",
                row.GetValueOrDefault("Owner", ""), last4, row.GetValueOrDefault("BT APR Current", ""),
                "", row.GetValueOrDefault("Notes", ""), "false", "");
            written++;
        }
        return written;
    }

    /// <summary>
    /// Builds the key both maps and the snapshot lookup use. For example, " Checking " with "1234"
    /// gives "Checking|1234", and a blank last4 gives "Checking|". A null part adds nothing,
    /// because concatenating null yields an empty string.
    /// </summary>
    private static string CompositeKey(string name, string last4)
        => name?.Trim() + "|" + last4?.Trim();

    /// <summary>
    /// accounts-snapshot.csv rows become accounts.csv rows with sequential ids. Subtotal rows are skipped;
    /// a row with an amount but no name or type would lose money and stops the conversion.
    /// </summary>
    private int MigrateAccounts(
        Dictionary<string, int> nameAndLast4ToId,
        Dictionary<string, int> nameToId)
    {
        // The header is written even when the source file is absent, so later migrators always
        // append below it.
        var accountsWriter = Output("accounts.csv");
        // Canonical BrimeMex Money Accounts schema
        accountsWriter.WriteLine("AccountId,AccountName,Institution,AccountType,AccountSubtype,Owner,Last4,APY,OpenedDate,Notes,Closed,LinkedPartnerId");

        var sourceFile = Path.Combine(_dataFolder, "accounts-snapshot.csv");
        if (!File.Exists(sourceFile)) return 0;

        var rows = ReadCsv(sourceFile);
        RequireColumns("accounts-snapshot.csv", rows, "Account Name", "Type");
        int nextId = 1;
        int written = 0;
        int lineNumber = 1;
        foreach (var row in rows)
        {
            lineNumber++;
            var accountName = row.GetValueOrDefault("Account Name", "").Trim();
            var type = row.GetValueOrDefault("Type", "").Trim();
            // Subtotal rows are skipped before any check, even when they carry amounts.
            if (type.Equals("Subtotal", StringComparison.OrdinalIgnoreCase)) continue;
            if (string.IsNullOrWhiteSpace(accountName))
            {
                // A nameless row with no amount is treated as filler and skipped; one with any
                // amount column filled throws.
                if (HasAmount(row, AccountSnapshotAmountColumns))
                    throw Dropped("accounts-snapshot.csv", lineNumber, "an amount", "Account Name");
                continue;
            }
            if (string.IsNullOrWhiteSpace(type))
            {
                if (HasAmount(row, AccountSnapshotAmountColumns))
                    throw Dropped("accounts-snapshot.csv", lineNumber, "an amount", "Type");
                continue;
            }

            var (accountType, subtype) = ParseType(type);
            int id = nextId++;
            // Records which account this data row became, so the balance pass can attach the row's
            // balance without matching names again.
            _snapshotRowAccountId[lineNumber] = id;
            var last4 = row.GetValueOrDefault("Last 4 / ID", "").Trim();
            nameAndLast4ToId[CompositeKey(accountName, last4)] = id;
            // Unlike the card and business steps, a later snapshot row with the same name
            // overwrites the earlier id here.
            nameToId[accountName] = id;
            WriteCsvRow(accountsWriter, id.ToString(CultureInfo.InvariantCulture), accountName,
                row.GetValueOrDefault("Institution", ""), accountType, subtype,
                row.GetValueOrDefault("Owner", ""), row.GetValueOrDefault("Last 4 / ID", ""),
                row.GetValueOrDefault("APY / Return", ""), "", row.GetValueOrDefault("Notes", ""), "false", "");
            written++;
        }
        return written;
    }

    /// <summary>Splits a legacy account type such as "Retirement (401k)" into type and subtype.</summary>
    private static (string Type, string Subtype) ParseType(string raw)
    {
        // Matching is by case-insensitive prefix. "Liquid - Savings" gives ("Liquid", "Savings"),
        // "Retirement (401k)" gives ("Retirement", "401k"), and a bare "Real Estate" gives subtype
        // "Property". "Reference ..." always gives an empty subtype, and anything else is returned
        // whole with an empty subtype.
        if (raw.StartsWith("Liquid", StringComparison.OrdinalIgnoreCase))
            return ("Liquid", raw.Length > "Liquid".Length
                ? raw.Substring("Liquid".Length).TrimStart(' ', '-').Trim() : "");
        if (raw.StartsWith("Retirement", StringComparison.OrdinalIgnoreCase))
            return ("Retirement", raw.Length > "Retirement".Length
                ? raw.Substring("Retirement".Length).TrimStart(' ', '-', '(').TrimEnd(')').Trim() : "");
        if (raw.StartsWith("Real Estate", StringComparison.OrdinalIgnoreCase))
            return ("Real Estate", raw.Length > "Real Estate".Length
                ? raw.Substring("Real Estate".Length).TrimStart(' ', '-').Trim() : "Property");
        if (raw.StartsWith("Reference", StringComparison.OrdinalIgnoreCase))
            return ("Reference", "");
        return (raw, "");
    }

    // ---------- balances ----------

    private int MigrateAccountBalances(Dictionary<string, int> nameAndLast4ToId)
    {
        var eventWriter = Output("account_balances.csv");
        // BalanceIds run on from 1 across both sources, snapshot rows first.
        eventWriter.WriteLine("BalanceId,AccountId,AsOfDate,Balance,VestedBalance,LoanOutstanding,Source,Notes");

        int nextId = 1;
        int eventsWritten = 0;

        // accounts-snapshot.csv -> one balance row per account (on its statement date, or today)
        var sourceFile = Path.Combine(_dataFolder, "accounts-snapshot.csv");
        if (File.Exists(sourceFile))
        {
            int lineNumber = 1;
            foreach (var row in ReadCsv(sourceFile))
            {
                lineNumber++;
                // Only rows that MigrateAccounts turned into accounts, matched by line number, and
                // that have an amount produce a balance. Subtotal and skipped rows have no entry
                // in the map.
                if (!_snapshotRowAccountId.TryGetValue(lineNumber, out int accountId)
                    || !HasAmount(row, AccountSnapshotAmountColumns)) continue;
                decimal balance = Money(row, "Balance", "accounts-snapshot.csv", lineNumber);
                DateTime? statementDate = ParseDate(row.GetValueOrDefault("Statement Date", ""));
                // A blank or unreadable Statement Date falls back to today's local date instead of
                // stopping the conversion.
                DateTime eventDate = statementDate ?? DateTime.Today;
                decimal vested = Money(row, "Vested Amount", "accounts-snapshot.csv", lineNumber);
                decimal loan = Money(row, "Loan Outstanding", "accounts-snapshot.csv", lineNumber);
                WriteCsvRow(eventWriter,
                    (nextId++).ToString(CultureInfo.InvariantCulture),
                    accountId.ToString(CultureInfo.InvariantCulture),
                    eventDate.ToString("yyyy-MM-dd"),
                    balance.ToString("0.00", CultureInfo.InvariantCulture),
                    vested == 0m ? "" : vested.ToString("0.00", CultureInfo.InvariantCulture),
                    loan == 0m ? "" : loan.ToString("0.00", CultureInfo.InvariantCulture),
                    "accounts-snapshot Migration", "");
                eventsWritten++;
            }
        }

        // snapshots.csv -> historical balance rows
        var snapshotFile = Path.Combine(_dataFolder, "snapshots.csv");
        if (File.Exists(snapshotFile))
        {
            var rows = ReadCsv(snapshotFile);
            RequireColumns("snapshots.csv", rows, "AccountName", "Balance", "SnapshotDate");
            int lineNumber = 1;
            int moneyRows = 0, unmatchedMoneyRows = 0, migrated = 0;
            foreach (var row in rows)
            {
                lineNumber++;
                // moneyRows counts every row with a balance, matched or not, for the check after
                // the loop.
                if (HasAmount(row, SnapshotAmountColumns)) moneyRows++;
                var accountName = row.GetValueOrDefault("AccountName", "").Trim();
                var accountKey = row.GetValueOrDefault("AccountKey", "").Trim();
                if (string.IsNullOrWhiteSpace(accountName) && HasAmount(row, SnapshotAmountColumns))
                    throw Dropped("snapshots.csv", lineNumber, "a balance", "AccountName");
                // First tries the exact name|AccountKey pair. A blank name also takes this branch,
                // but by then it has no balance.
                if (string.IsNullOrWhiteSpace(accountName)
                    || !nameAndLast4ToId.TryGetValue(CompositeKey(accountName, accountKey), out int resolvedId))
                {
                    // Match by account name alone if the account key did not match
                    int byName = nameAndLast4ToId
                        .Where(kv => kv.Key.StartsWith(accountName + "|", StringComparison.OrdinalIgnoreCase))
                        .Select(kv => kv.Value)
                        .FirstOrDefault();
                    // Ids start at 1, so 0 from FirstOrDefault means no key begins with "name|".
                    // When several accounts share the name, the first in the dictionary's
                    // enumeration wins.
                    if (byName == 0)
                    {
                        if (!HasAmount(row, SnapshotAmountColumns)) continue;
                        // An unmatched row with a balance is only counted here; whether it stops
                        // the conversion is decided after the loop.
                        unmatchedMoneyRows++;
                        continue;
                    }
                    resolvedId = byName;
                }
                if (HasAmount(row, SnapshotAmountColumns))
                {
                    decimal balance = Money(row, "Balance", "snapshots.csv", lineNumber);
                    DateTime? eventDate = ParseDate(row.GetValueOrDefault("SnapshotDate", ""));
                    // Unlike the statement date above, a snapshot date is required, and an
                    // unreadable one throws.
                    if (eventDate == null) throw Dropped("snapshots.csv", lineNumber, "a balance", "readable SnapshotDate");
                    WriteCsvRow(eventWriter,
                        (nextId++).ToString(CultureInfo.InvariantCulture),
                        resolvedId.ToString(CultureInfo.InvariantCulture),
                        eventDate.Value.ToString("yyyy-MM-dd"),
                        balance.ToString("0.00", CultureInfo.InvariantCulture),
                        "", "",
                        "snapshots Migration", row.GetValueOrDefault("Notes", ""));
                    eventsWritten++;
                    migrated++;
                }
            }

            // Balances that match no account would be dropped by the conversion.
            bool accountsFilePresent = File.Exists(sourceFile);
            // Throws when there were balances but none migrated, or when some went unmatched and
            // no accounts-snapshot.csv exists; && binds before ||. For example, 3 money rows with
            // 2 migrated and 1 unmatched passes when accounts-snapshot.csv is present, and throws
            // when it is absent.
            if (moneyRows > 0 && (migrated == 0 || unmatchedMoneyRows > 0 && !accountsFilePresent))
                throw new InvalidDataException($"snapshots.csv has {moneyRows} row(s) with a balance, and {unmatchedMoneyRows} "
                    + "of them match no account BrimeMex is converting" + (accountsFilePresent
                    ? "" : " (there is no accounts-snapshot.csv to list the accounts)") + ", so converting it would drop that money.");
        }

        return eventsWritten;
    }

    // ---------- categories ----------

    /// <summary>
    /// The distinct categories used by the Simplifi transactions, plus Income, Transfer and Uncategorized,
    /// sorted by name and numbered from 1. Names that read as earnings are marked as income.
    /// </summary>
    private int MigrateCategories(Dictionary<string, int> catToId)
    {
        var categoryWriter = Output("categories.csv");
        categoryWriter.WriteLine("CategoryId,Name,ParentCategoryId,IsIncome,Color,Icon,Notes");

        // Categories come only from the Simplifi transactions file, the same one
        // MigrateTransactions reads.
        var inputFile = Path.Combine(_dataFolder, "imports", "Simplifi - Transactions.csv");
        // Case-insensitive, so "Food" and "food" collapse into the first spelling seen.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (File.Exists(inputFile))
        {
            foreach (var row in ReadCsv(inputFile))
            {
                var catName = row.GetValueOrDefault("Category", "").Trim();
                if (!string.IsNullOrWhiteSpace(catName)) names.Add(catName);
            }
        }
        // If the file already had "income", that spelling is kept, because Add returns false for
        // the built-in.
        foreach (var builtIn in new[] { "Income", "Transfer", "Uncategorized" })
            names.Add(builtIn);

        int nextId = 1;
        int written = 0;
        // Sorting by name makes ids depend only on the set of names. For example, {Groceries,
        // Income, Transfer, Uncategorized} get ids 1 to 4.
        foreach (var name in names.OrderBy(s => s, StringComparer.OrdinalIgnoreCase))
        {
            int id = nextId++;
            catToId[name] = id;
            // This is a substring test: "Interest Income" and "Dividends" are income, while
            // "Transfer" is not.
            bool isIncome = name.Contains("income", StringComparison.OrdinalIgnoreCase)
                || name.Contains("salary", StringComparison.OrdinalIgnoreCase)
                || name.Contains("paycheck", StringComparison.OrdinalIgnoreCase)
                || name.Contains("dividend", StringComparison.OrdinalIgnoreCase)
                || name.Contains("interest earned", StringComparison.OrdinalIgnoreCase);
            WriteCsvRow(categoryWriter, id.ToString(CultureInfo.InvariantCulture), name, "",
                isIncome ? "true" : "false", "", "", "");
            written++;
        }
        return written;
    }

    // ---------- transactions ----------

    /// <summary>
    /// Simplifi transaction rows become transactions.csv rows. A row without a readable date or an account
    /// is skipped, unless it carries an amount, which stops the conversion.
    /// </summary>
    private int MigrateTransactions(
        Dictionary<string, int> nameToId,
        Dictionary<string, int> nameAndLast4ToId,
        Dictionary<string, int> catToId)
    {
        var txWriter = Output("transactions.csv");
        txWriter.WriteLine("TransactionId,Date,AccountId,AccountName,Amount,Description,Payee,CategoryId,Subcategory,Tags,TransferGroupId,Source,Notes,ExcludedFromBudget");

        var inputFile = Path.Combine(_dataFolder, "imports", "Simplifi - Transactions.csv");
        // accounts.csv still gets its rows from the account steps, but with no Simplifi file only
        // the header is written here.
        if (!File.Exists(inputFile)) return 0;

        int nextTxId = 1;
        int txWritten = 0;
        var rows = ReadCsv(inputFile);
        // RequireColumns checks only when the file has data rows.
        RequireColumns("Simplifi - Transactions.csv", rows, "Date", "Account", "Amount");
        int lineNumber = 1;
        foreach (var row in rows)
        {
            lineNumber++;
            var date = ParseDate(row.GetValueOrDefault("Date", ""));
            bool hasAmounts = HasAmount(row, TransactionAmountColumns);
            // The date is checked before the account, so a row missing both reports the date.
            if (date == null) { if (hasAmounts) throw Dropped("Simplifi - Transactions.csv", lineNumber, "an amount", "readable Date"); continue; }

            var accountName = row.GetValueOrDefault("Account", "").Trim();
            if (string.IsNullOrWhiteSpace(accountName))
            {
                if (hasAmounts) throw Dropped("Simplifi - Transactions.csv", lineNumber, "an amount", "Account");
                continue;
            }

            // Can append a stub row to accounts.csv and add the name to nameToId.
            int accountId = ResolveOrStubAccount(accountName, nameToId, nameAndLast4ToId);
            var amount = Money(row, "Amount", "Simplifi - Transactions.csv", lineNumber);
            var payee = row.GetValueOrDefault("Payee", "").Trim();
            // Description carries the same text as Payee.
            var description = payee;
            var catName = row.GetValueOrDefault("Category", "").Trim();
            // catToId is built from this same file, so a nonblank category is normally found. A
            // blank one leaves CategoryId empty.
            var categoryId = (!string.IsNullOrWhiteSpace(catName) && catToId.TryGetValue(catName, out var cid))
                                ? cid.ToString(CultureInfo.InvariantCulture) : "";
            // Nothing sets this, so every row is written with ExcludedFromBudget "false".
            bool excluded = false;

            WriteCsvRow(txWriter,
                (nextTxId++).ToString(CultureInfo.InvariantCulture),
                date.Value.ToString("yyyy-MM-dd"),
                accountId.ToString(CultureInfo.InvariantCulture),
                accountName,
                amount.ToString("0.00", CultureInfo.InvariantCulture),
                description,
                payee,
                categoryId,
                "", "", // Subcategory, Tags
                "",     // TransferGroupId
                "Simplifi Migration",
                "",     // Notes
                excluded ? "true" : "false");
            txWritten++;
        }
        return txWritten;
    }

    /// <summary>Resolves a transaction's account name to an account id: by exact name, then by a unique
    /// 4-digit token matching a known last4, then by a unique fuzzy name match; otherwise a stub account
    /// is written for the user to complete.</summary>
    private int ResolveOrStubAccount(string accountName, Dictionary<string,int> nameToId, Dictionary<string,int> nameAndLast4ToId)
    {
        // The first tier is an exact name match, case-insensitive through the map's comparer.
        if (nameToId.TryGetValue(accountName, out var mapped)) return mapped;
        // A 4-digit token in the Simplifi account name often equals a last4 already on an accounts.csv row.
        var last4Match = System.Text.RegularExpressions.Regex.Match(accountName, @"(?<![0-9])\d{4}(?![0-9])");
        if (last4Match.Success)
        {
            var suf = last4Match.Value;
            int found = 0;
            foreach (var kv in nameAndLast4ToId)
            {
                if (kv.Key.EndsWith("|" + suf, StringComparison.OrdinalIgnoreCase))
                {
                    // -1 marks ambiguity: two different ids end in this last4, so this tier gives
                    // up. The same id under two keys is not ambiguous.
                    if (found != 0 && found != kv.Value) { found = -1; break; }
                    found = kv.Value;
                }
            }
            if (found > 0)
            {
                // Caching the answer lets later rows with this account name resolve at the first
                // tier.
                nameToId[accountName] = found;
                return found;
            }
        }

        // The list is taken on the first fuzzy lookup of a build, so names added to nameToId after
        // that, including stubs, are not in it.
        if (_tier3Snapshot == null)
            _tier3Snapshot = nameToId.Select(kv => (Id: kv.Value, Name: kv.Key)).ToList();
        var matchedById = AccountNameMatcher.TryFindUniqueMatch(
            accountName, _tier3Snapshot);
        // TryFindUniqueMatch returns an id or null; only a non-null id is used.
        if (matchedById is { } byId)
        {
            nameToId[accountName] = byId;
            return byId;
        }

        // No identity left to match: mint a stub for the user to finish by hand.
        var id = _stubNextId++;
        nameToId[accountName] = id;
        WriteCsvRow(Output("accounts.csv"), id.ToString(CultureInfo.InvariantCulture), accountName, "", "Liquid",
            "(stub from Simplifi)", "", "", "", "",
            "Auto-stubbed during Simplifi transaction migration — please verify Type/Subtype/Owner.",
            "false", "");
        return id;
    }

    /// <summary>
    /// An amount is any listed column that is present and non-blank, so "0" and "-" count even
    /// though Money reads them as zero.
    /// </summary>
    private static bool HasAmount(Dictionary<string, string> row, string[] amountColumns)
        => amountColumns.Any(c => row.TryGetValue(c, out var v) && !string.IsNullOrWhiteSpace(v));

    /// <summary>A csv that holds rows but lacks a column the conversion reads; converting it would drop
    /// those rows, so it stops the conversion.</summary>
    private static void RequireColumns(string file, List<Dictionary<string, string>> rows, params string[] columns)
    {
        // A file with no data rows passes. Only the first row's keys are checked, since every row
        // dictionary holds the same header keys.
        if (rows.Count == 0) return;
        foreach (var column in columns)
            if (!rows[0].ContainsKey(column))
                throw new InvalidDataException(file + " has rows but no \"" + column
                    + "\" column, so converting it would drop them.");
    }

    /// <summary>
    /// Builds the exception without throwing it; each caller throws it where the row is dropped.
    /// </summary>
    private static InvalidDataException Dropped(string file, int row, string what, string missing)
        => new($"{file} row {row} has {what} but no {missing}, so converting it would drop that money.");

    /// <summary>Reads a CSV into one dictionary per data row, keyed by the header fields. A file with no header record returns an empty list.</summary>
    private static List<Dictionary<string, string>> ReadCsv(string path)
    {
        // FileShare.Read lets other readers keep the file open while it is read.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return ReadCsv(stream);
    }

    /// <summary>The same read, from any stream.</summary>
    private static List<Dictionary<string, string>> ReadCsv(Stream source)
    {
        // With MissingFieldFound and BadDataFound set to null, short rows and stray quotes do not
        // throw. Every field is trimmed of surrounding whitespace.
        var config = new CsvConfiguration(CultureInfo.InvariantCulture)
        {
            HasHeaderRecord = true,
            MissingFieldFound = null,
            BadDataFound = null,
            TrimOptions = TrimOptions.Trim,
        };
        // A byte order mark selects the encoding; without one, the text is read as UTF-8.
        using var reader = new StreamReader(source, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        using var csv = new CsvReader(reader, config);
        csv.Read();
        csv.ReadHeader();
        string[] header = csv.HeaderRecord ?? Array.Empty<string>();
        var rows = new List<Dictionary<string, string>>();
        while (csv.Read())
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Every row gets every header key, with missing fields as "", so lookups never miss a
            // header column.
            foreach (var h in header) d[h] = csv.GetField(h) ?? "";
            rows.Add(d);
        }
        return rows;
    }

    /// <summary>Reads a money cell: blank or "-" is zero, "$", "," and "~" are ignored, and anything else
    /// that isn't a number stops the conversion.</summary>
    private static decimal Money(Dictionary<string, string> row, string column, string file, int lineNumber)
    {
        string raw = row.GetValueOrDefault(column, "");
        if (string.IsNullOrWhiteSpace(raw)) return 0m;
        // "$1,234.50" reads as 1234.50 and "~200" as 200. NumberStyles.Any also accepts
        // parentheses, so "(45.00)" reads as -45.00.
        string cleaned = raw.Replace("$", "").Replace(",", "").Replace("~", "").Trim();
        if (cleaned == "-") return 0m;
        // Text left that is not a number, such as "n/a", throws instead of becoming zero.
        if (!decimal.TryParse(cleaned, NumberStyles.Any, CultureInfo.InvariantCulture, out var value))
            throw new InvalidDataException($"{file} row {lineNumber} has a {column} BrimeMex can't read as an amount, so converting it would turn that money into 0.00.");
        return value;
    }

    private static DateTime? ParseDate(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        // Under the invariant culture, ISO forms parse directly and slash forms read month first.
        // Text that does not parse returns null, the same as blank.
        return DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt) ? dt : null;
    }

    private static void WriteCsvRow(TextWriter w, params string[] fields)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < fields.Length; i++)
        {
            if (i > 0) sb.Append(',');
            // A null field is written as an empty cell; the row ends with the writer's newline.
            sb.Append(CsvEscape(fields[i] ?? ""));
        }
        w.WriteLine(sb.ToString());
    }

    /// <summary>CSV-quotes a field as needed.</summary>
    private static string CsvEscape(string v)
    {
        if (string.IsNullOrEmpty(v)) return "";
        // Quotes a field only when it holds a comma, quote or line break, doubling inner quotes.
        // For example, Smith, Jr becomes "Smith, Jr" and say "hi" becomes "say ""hi""".
        return v.Contains(',') || v.Contains('"') || v.Contains('\n') || v.Contains('\r')
            ? "\"" + v.Replace("\"", "\"\"") + "\""
            : v;
    }
}
