/*
 * Checks one stored account statement period against the canonical ledger and returns a checked,
 * failing or not-eligible verdict. EvaluateAccountStatement first builds an input snapshot. The
 * snapshot holds the account, the ledger rows and closing balances in the period, source attention
 * items, the recomputed statement file hash and an overlap fingerprint, all folded into one input
 * hash. It then collects differences: file, completeness, currency, sign, stale-pending, balance
 * invariant, two-pass row matching and the ledger closing balance. Row-matching differences that
 * fall only near the period edges, or inside windows shared with another period of the same
 * account, give not-eligible instead of failing. The registry of periods is read and written as
 * size-bounded JSON and validated in both directions.
 */
using System.Security.Cryptography;
using System.Globalization;
using System.Text;
using System.Text.Json;
using ZenviVia.FinanceCore;
using Microsoft.Data.Sqlite;

namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>
    /// Every returned record carries the snapshot's input hash and overlap fingerprint, so a
    /// verdict is tied to the exact inputs it was computed from.
    /// </summary>
    private AccountStatementVerification EvaluateAccountStatement(
        AccountStatementPeriodRecord period,
        IReadOnlyList<AccountStatementPeriodRecord> periods)
    {
        var input = BuildAccountStatementInputSnapshot(period, periods);
        var differences = new List<AccountStatementDifference>();
        var account = input.Account;
        // The account-class and coverage checks return early with an empty difference list, before
        // any file, balance or matching check is recorded.
        if (StatementAccountClass(account) == "not-eligible")
            return NotEligibleVerification(period, input, "no contract for this account class");
        if (!CoverageSpansPeriod(period.Coverage, period.PeriodStart, period.PeriodEnd))
            return NotEligibleVerification(period, input, "coverage");
        // The file hash is recomputed now, so the "missing" and "unreadable" markers from
        // ActualStoredStatementHash are compared here like any other hash.
        if (!HashesEqual(input.ActualStatementHash, period.StatementHash))
            differences.Add(new AccountStatementDifference("statement-file-changed", "", 0, period.PeriodEnd, "The stored statement file is missing or no longer matches its reviewed hash."));
        if (!period.CompletePostedTransactionList)
            differences.Add(new AccountStatementDifference("incomplete-statement", "", 0, period.PeriodEnd, "The statement did not provide a complete posted-transaction list."));
        if (!period.SingleCurrency)
            differences.Add(new AccountStatementDifference("multiple-currencies", "", 0, period.PeriodEnd, "The statement is not eligible for the single-currency contract."));
        // Unresolved rows are reported here and then left out of the total and the matching below,
        // so each is counted only as unresolved and not also as missing.
        foreach (var row in period.Transactions.Where(row => !row.SignResolved))
            differences.Add(new AccountStatementDifference("unresolved-sign", row.RowId, 0, row.Date, "A posted statement row has no reviewed sign."));
        foreach (var attention in input.SourceAttention)
            differences.Add(new AccountStatementDifference("stale-pending-posted", "", 0, attention.Date, attention.Message));
        long statementTotal;
        try
        {
            // The checked addition turns overflow into an exception. For example, rows of +1500
            // and -250 give a total of 1250.
            statementTotal = period.Transactions.Where(row => row.SignResolved).Aggregate(0L, (total, row) => checked(total + row.AmountMinorUnits));
        }
        catch (OverflowException)
        {
            throw new InvalidDataException("The statement activity total exceeds the supported range.");
        }
        long expectedClosing;
        try
        {
            // For example, an opening of 10000 plus activity of 1250 expects a closing of 11250,
            // and any other stored closing adds statement-invariant.
            expectedClosing = checked(period.OpeningBalanceMinorUnits + statementTotal);
        }
        catch (OverflowException error)
        {
            throw new InvalidDataException("The statement opening balance plus activity exceeds the supported range.", error);
        }
        if (expectedClosing != period.ClosingBalanceMinorUnits)
            differences.Add(new AccountStatementDifference("statement-invariant", "", 0, period.PeriodEnd, "Opening balance plus signed posted statement activity does not equal closing balance."));

        // Sorting by date and then by ordinal row id makes the greedy matching below
        // deterministic: each statement row claims the first fitting ledger row in (date,
        // transaction id) order.
        var statementRows = period.Transactions.Where(row => row.SignResolved).OrderBy(row => row.Date).ThenBy(row => row.RowId, StringComparer.Ordinal).ToList();
        // Ledger amounts are converted to the statement's signed minor-unit convention and
        // descriptions are normalized, so both sides compare as integers and canonical text.
        var ledgerRows = input.LedgerRows.Select(row => new AccountStatementLedgerMatchRow(row.TransactionId, row.Date.Date, AccountBalanceConventionMinorUnits(account, row.Amount), NormalizeStatementDescription(row.Description))).OrderBy(row => row.Date).ThenBy(row => row.TransactionId).ToList();
        var unmatchedStatements = new List<AccountStatementStoredActivity>();
        // First pass: exact match on date, amount and normalized description. A matched ledger row
        // is removed so it cannot be claimed twice, which means two identical statement rows need
        // two ledger rows.
        foreach (var statement in statementRows)
        {
            var description = NormalizeStatementDescription(statement.Description);
            var index = ledgerRows.FindIndex(ledger => ledger.Date == statement.Date && ledger.AmountMinorUnits == statement.AmountMinorUnits && string.Equals(ledger.NormalizedDescription, description, StringComparison.Ordinal));
            if (index >= 0) ledgerRows.RemoveAt(index);
            else unmatchedStatements.Add(statement);
        }
        var missingRows = new List<AccountStatementStoredActivity>();
        // Second pass: leftovers that share date and description but not amount become
        // amount-changed with both ids. For example, statement -4599 "COFFEE SHOP" against ledger
        // -4500 on the same day. Rows that still have no partner are reported as missing.
        foreach (var statement in unmatchedStatements)
        {
            var description = NormalizeStatementDescription(statement.Description);
            var index = ledgerRows.FindIndex(ledger => ledger.Date == statement.Date && string.Equals(ledger.NormalizedDescription, description, StringComparison.Ordinal));
            if (index < 0) { missingRows.Add(statement); continue; }
            var ledger = ledgerRows[index];
            ledgerRows.RemoveAt(index);
            differences.Add(new AccountStatementDifference("amount-changed", statement.RowId, ledger.TransactionId, statement.Date, "A statement row and ledger row share their date and description but not their signed amount."));
        }
        foreach (var statement in missingRows)
            differences.Add(new AccountStatementDifference("missing-ledger-row", statement.RowId, 0, statement.Date, "A posted statement transaction is missing from the canonical ledger."));
        // Ledger rows that neither pass claimed are reported as extra.
        foreach (var ledger in ledgerRows)
            differences.Add(new AccountStatementDifference("extra-ledger-row", "", ledger.TransactionId, ledger.Date, "The canonical ledger contains a posted row the statement did not list."));

        // When several balances are dated at the close, the one with the highest BalanceId is the
        // one compared.
        var closingBalance = input.ClosingBalances.OrderBy(balance => balance.BalanceId).LastOrDefault();
        if (closingBalance == null)
            differences.Add(new AccountStatementDifference("ledger-closing-balance-missing", "", 0, period.PeriodEnd, "The ledger has no account balance dated at this statement close."));
        else if (ExactMinorUnits(closingBalance.Balance, "ledger closing balance") != period.ClosingBalanceMinorUnits)
            differences.Add(new AccountStatementDifference("ledger-closing-balance-changed", "", 0, period.PeriodEnd, "The ledger balance at period close does not equal the statement closing balance."));
        // Only these three codes count as matching. Every other code, including the invariant and
        // closing-balance ones, is material, and any material difference leads to the failing
        // result.
        var matchingDifferences = differences.Where(difference => difference.Code is "missing-ledger-row" or "extra-ledger-row" or "amount-changed").ToArray();
        var materialDifferences = differences.Except(matchingDifferences).ToArray();
        var overlapWindows = AccountStatementOverlapWindows(period, periods);
        // A matching difference is interior when it lies more than three days from both period
        // ends and outside every overlap window.
        bool has_interior_matching = matchingDifferences.Any(difference =>
            IsInteriorDate(difference.Date, period.PeriodStart, period.PeriodEnd)
            && !overlapWindows.Any(window => difference.Date >= window.Start && difference.Date <= window.End));
        // Boundary applies when every matching difference lies within three days of an end. This
        // check runs before the overlap check, so when both apply the reason is "boundary".
        if (materialDifferences.Length == 0 && matchingDifferences.Length > 0 && !has_interior_matching
            && matchingDifferences.All(difference => IsBoundaryDate(difference.Date, period.PeriodStart, period.PeriodEnd)))
            return NotEligibleVerification(period, input, "boundary", differences);
        // Overlap is reached when some matching differences are interior by date, but each of them
        // falls inside a window shared with another period of the same account.
        if (materialDifferences.Length == 0 && matchingDifferences.Length > 0 && overlapWindows.Count > 0 && !has_interior_matching)
            return NotEligibleVerification(period, input, "overlap", differences);
        if (differences.Count > 0)
            return new AccountStatementVerification(period.PeriodId, period.AccountId, period.PeriodStart, period.PeriodEnd, "failing", "Unverified", "differences", input.InputHash, input.OverlapFingerprint, false, true, period.Repairs.Count, differences, DateTime.UtcNow);
        // Checked only with zero differences. A SourceKind of "user" selects the user-statement
        // labels, and any other value selects the provider labels.
        return new AccountStatementVerification(period.PeriodId, period.AccountId, period.PeriodStart, period.PeriodEnd, period.SourceKind == "user" ? "checked-user-statement" : "checked-provider-statement", CheckedStatementValue(period, period.SourceKind == "user" ? "user statement" : "provider statement"), "checked", input.InputHash, input.OverlapFingerprint, true, true, period.Repairs.Count, [], DateTime.UtcNow);
    }
    /// <summary>
    /// The input hash material is the contract version, the period content hash, the account
    /// fields, the overlap fingerprint and the file hash, followed by per-row hashes. The
    /// "balances" and "source-attention" markers separate the row kinds, so rows of one kind cannot
    /// be read as another.
    /// </summary>
    private AccountStatementInputSnapshot BuildAccountStatementInputSnapshot(
        AccountStatementPeriodRecord period,
        IReadOnlyList<AccountStatementPeriodRecord> periods)
    {
        // SingleOrDefault throws when two accounts share the id, and a missing account throws
        // InvalidOperationException.
        var account = LoadAccountsFromFlatFile().SingleOrDefault(candidate => candidate.AccountId == period.AccountId)
            ?? throw new InvalidOperationException("The statement's canonical account is missing.");
        // Rows are filtered by calendar date with both ends inclusive and the time of day ignored.
        // Ordering by transaction id keeps the hash independent of file order.
        var ledgerRows = LoadLedgerTransactionsFromFlatFile()
            .Where(row => row.AccountId == period.AccountId && row.Date.Date >= period.PeriodStart && row.Date.Date <= period.PeriodEnd)
            .OrderBy(row => row.TransactionId)
            .ToArray();
        // Without a balances file the list is empty, which later yields
        // ledger-closing-balance-missing.
        var balances = DataFileExists("account_balances.csv")
            ? LoadAccountBalancesFromFlatFile().Where(balance => balance.AccountId == period.AccountId && balance.AsOfDate.Date == period.PeriodEnd).OrderBy(balance => balance.BalanceId).ToArray()
            : [];
        var overlapFingerprint = AccountStatementOverlapFingerprint(period, periods);
        var actualStatementHash = ActualStoredStatementHash(period.StoredStatementFile);
        var sourceAttention = LoadAccountSourceTransactionAttention(period.AccountId, period.PeriodStart, period.PeriodEnd);
        var material = new List<string>
        {
            AccountStatementReconciliationContractVersion,
            AccountStatementPeriodContentHash(period),
            account.AccountId.ToString(CultureInfo.InvariantCulture), account.AccountType, account.AccountSubtype,
            overlapFingerprint, actualStatementHash
        };
        // Amounts and ids are formatted with the invariant culture, so the hashed text does not
        // depend on the machine's locale.
        material.AddRange(ledgerRows.Select(row => HashCanonical("account-statement-ledger-row-v1", row.TransactionId.ToString(CultureInfo.InvariantCulture), StatementDateText(row.Date), row.AccountId.ToString(CultureInfo.InvariantCulture), row.Amount.ToString("G29", CultureInfo.InvariantCulture), row.Description, row.SourceRowIdentity ?? "")));
        material.Add("balances");
        material.AddRange(balances.Select(balance => HashCanonical("account-statement-balance-row-v1", balance.BalanceId.ToString(CultureInfo.InvariantCulture), balance.AccountId.ToString(CultureInfo.InvariantCulture), StatementDateText(balance.AsOfDate), balance.Balance.ToString("G29", CultureInfo.InvariantCulture), balance.Source, balance.Notes)));
        material.Add("source-attention");
        material.AddRange(sourceAttention.Select(attention => HashCanonical("account-statement-source-attention-row-v1", attention.Code, attention.BindingId, attention.PendingSourceTransactionKey, attention.PostedSourceTransactionKey, StatementDateText(attention.Date))));
        return new AccountStatementInputSnapshot(account, ledgerRows, balances, sourceAttention, actualStatementHash, overlapFingerprint, HashCanonical([.. material]));
    }
    /// <summary>
    /// The differences list is passed only for the boundary and overlap outcomes so they stay
    /// visible; the other callers get an empty list.
    /// </summary>
    private static AccountStatementVerification NotEligibleVerification(
        AccountStatementPeriodRecord period,
        AccountStatementInputSnapshot snapshot,
        string reason,
        IReadOnlyList<AccountStatementDifference>? differences = null) =>
        new(
            period.PeriodId, period.AccountId, period.PeriodStart, period.PeriodEnd,
            "not-eligible", "Not eligible", reason, snapshot.InputHash, snapshot.OverlapFingerprint,
            false, true, period.Repairs.Count, differences ?? [], DateTime.UtcNow);
    /// <summary>
    /// Stands in for an account with no statement period: empty period id, default dates, no hashes
    /// and a null timestamp. The status depends only on the account class.
    /// </summary>
    private static AccountStatementVerification EmptyAccountVerification(Account account)
    {
        var eligible = StatementAccountClass(account) != "not-eligible";
        return new AccountStatementVerification("", account.AccountId, default, default, eligible ? "unverified" : "not-eligible", eligible ? "Unverified" : "Not eligible", eligible ? "no-statement" : "no contract for this account class", "", "", false, true, 0, [], null);
    }
    /// <summary>
    /// The credit-card shape is tested first. Otherwise an account is depository when its type
    /// starts with "Liquid" or its type and subtype text contains one of the keywords, ignoring
    /// case. For example, subtype "High Yield Savings" is depository, while
    /// "Investment"/"Brokerage" is not-eligible.
    /// </summary>
    private static string StatementAccountClass(Account account)
    {
        if (Account.IsCreditCardShape(account.AccountType)) return "credit-card";
        var text = account.AccountType + " " + account.AccountSubtype;
        if (!account.AccountType.StartsWith("Liquid", StringComparison.OrdinalIgnoreCase)
            && !text.Contains("checking", StringComparison.OrdinalIgnoreCase)
            && !text.Contains("savings", StringComparison.OrdinalIgnoreCase)
            && !text.Contains("deposit", StringComparison.OrdinalIgnoreCase)
            && !text.Contains("money market", StringComparison.OrdinalIgnoreCase))
            return "not-eligible";
        return "depository";
    }
    private static long AccountBalanceConventionMinorUnits(Account account, decimal ledgerAmount)
    {
        return LedgerAmountToStatementMinorUnits(account, ledgerAmount);
    }
    /// <summary>
    /// Scales by 100 and requires a whole result: 12.34 gives 1234, while 12.345 gives 1234.5 and
    /// throws. An overflowing decimal multiply is rethrown as InvalidDataException with the label.
    /// </summary>
    private static long ExactMinorUnits(decimal value, string label)
    {
        decimal scaled;
        try { scaled = value * 100m; }
        catch (OverflowException error) { throw new InvalidDataException($"The {label} exceeds the supported range.", error); }
        if (scaled != decimal.Truncate(scaled) || scaled > long.MaxValue || scaled < long.MinValue)
            throw new InvalidDataException($"The {label} must normalize exactly to source-currency minor units.");
        return decimal.ToInt64(scaled);

    }
    /// <summary>
    /// Applies NFKC, keeps letters and digits in upper case, and collapses each run of other
    /// characters into one space between words. For example, "  Coffee-Shop #12 " becomes "COFFEE
    /// SHOP 12".
    /// </summary>
    private static string NormalizeStatementDescription(string value)
    {
        var result = new StringBuilder(value.Length);
        bool wordDivider = false;
        foreach (var ch in value.Normalize(NormalizationForm.FormKC))
        {
            if (char.IsLetterOrDigit(ch))
            {
                // The space is written only before the next alphanumeric, so leading and trailing
                // separators never produce spaces.
                if (wordDivider && result.Length > 0) result.Append(' ');
                result.Append(char.ToUpperInvariant(ch));
                wordDivider = false;
            }
            else wordDivider = result.Length > 0;
        }
        return result.ToString();
    }
    /// <summary>
    /// Sweeps the ranges in start order, advancing the first uncovered day, with both range ends
    /// inclusive at day granularity. For a period of day 1 to day 31, ranges 1–15 and 16–31 span
    /// it, ranges 1–14 and 16–31 do not, and an empty list returns false.
    /// </summary>
    private static bool CoverageSpansPeriod(
        IReadOnlyList<AccountStatementCoverageRange> ranges,
        DateTime periodStart,
        DateTime periodEnd)
    {
        var ordered = ranges.OrderBy(range => range.Start).ThenBy(range => range.End).ToArray();
        var uncoveredStart = periodStart;
        foreach (var range in ordered)
        {
            // Ranges that end before the uncovered point add nothing and are skipped, which also
            // absorbs duplicates and ranges nested in earlier ones.
            if (range.End < uncoveredStart) continue;
            if (range.Start > uncoveredStart) return false;
            if (range.End >= periodEnd) return true;
            uncoveredStart = range.End.AddDays(1);
        }
        return false;
    }
    /// <summary>
    /// Uses the smaller whole-day distance to either end. For a 31-day period, day 28 is a boundary
    /// date and day 27 is not. Dates just outside the period also count when within three days.
    /// </summary>
    private static bool IsBoundaryDate(DateTime date, DateTime start, DateTime end) =>
        Math.Min(Math.Abs((date.Date - start.Date).Days), Math.Abs((end.Date - date.Date).Days)) <= 3;
    private static bool IsInteriorDate(DateTime date, DateTime start, DateTime end) =>
        !IsBoundaryDate(date, start, end);
    /// <summary>
    /// Windows are the inclusive intersections with other periods of the same account that have a
    /// different id. Each window also keeps the other period's full range. Ordering by ordinal id
    /// keeps the fingerprint stable.
    /// </summary>
    private static List<AccountStatementOverlapWindow> AccountStatementOverlapWindows(
        AccountStatementPeriodRecord period,
        IReadOnlyList<AccountStatementPeriodRecord> periods) =>
        periods.Where(other => other.AccountId == period.AccountId
                && !string.Equals(other.PeriodId, period.PeriodId, StringComparison.Ordinal)
                && other.PeriodStart <= period.PeriodEnd
                && other.PeriodEnd >= period.PeriodStart)
            .Select(other => new AccountStatementOverlapWindow(other.PeriodId,
                other.PeriodStart > period.PeriodStart ? other.PeriodStart : period.PeriodStart,
                other.PeriodEnd < period.PeriodEnd ? other.PeriodEnd : period.PeriodEnd,
                other.PeriodStart, other.PeriodEnd))
            .OrderBy(window => window.PeriodId, StringComparer.Ordinal).ToList();
    private static string AccountStatementOverlapFingerprint(
        AccountStatementPeriodRecord period,
        IReadOnlyList<AccountStatementPeriodRecord> periods)
    {
        var rows = new List<string> { "account-statement-overlap-set-v1" };
        // The members' full ranges are hashed, not the clipped windows, so widening or narrowing
        // an overlapping period changes this period's input hash.
        rows.AddRange(AccountStatementOverlapWindows(period, periods).Select(window => HashCanonical("account-statement-overlap-member-v1", window.PeriodId, StatementDateText(window.MemberStart), StatementDateText(window.MemberEnd))));
        return HashCanonical([.. rows]);
    }
    /// <summary>
    /// Sorts every collection by a stable key and upper-cases the statement hash, so storage order
    /// and hex letter case do not change the content hash.
    /// </summary>
    private static string AccountStatementPeriodContentHash(AccountStatementPeriodRecord period)
    {
        var rows = new List<string>
        {
            AccountStatementReconciliationContractVersion, period.PeriodId, period.AccountId.ToString(CultureInfo.InvariantCulture),
            StatementDateText(period.PeriodStart), StatementDateText(period.PeriodEnd), period.CurrencyCode,
            period.StatementHash.ToUpperInvariant(), period.StoredStatementFile,
            period.SourceKind, period.OpeningBalanceMinorUnits.ToString(CultureInfo.InvariantCulture),
            period.ClosingBalanceMinorUnits.ToString(CultureInfo.InvariantCulture)
        };
        rows.Add(period.CompletePostedTransactionList ? "1" : "0");
        rows.Add(period.SingleCurrency ? "1" : "0");
        rows.AddRange(period.Transactions.OrderBy(row => row.RowId, StringComparer.Ordinal).Select(row =>
            HashCanonical("account-statement-activity-row-v1", row.RowId, StatementDateText(row.Date),
                row.AmountMinorUnits.ToString(CultureInfo.InvariantCulture), row.Description,
                row.SignResolved ? "1" : "0", row.RepairEligible ? "1" : "0", row.RepairClass)));
        rows.Add("coverage");
        rows.AddRange(period.Coverage.OrderBy(range => range.Start).ThenBy(range => range.End)
            .Select(range => HashCanonical("account-statement-coverage-row-v1", StatementDateText(range.Start), StatementDateText(range.End))));
        rows.Add("repairs");
        rows.AddRange(period.Repairs.OrderBy(repair => repair.StatementRowId, StringComparer.Ordinal)
            .Select(repair => HashCanonical("account-statement-repair-row-v1", repair.StatementRowId, repair.TransactionId.ToString(CultureInfo.InvariantCulture))));
        return HashCanonical([.. rows]);
    }
    private static bool AccountStatementPeriodContentEquals(AccountStatementPeriodRecord first, AccountStatementPeriodRecord second) =>
        HashesEqual(AccountStatementPeriodContentHash(first), AccountStatementPeriodContentHash(second));
    /// <summary>
    /// Returns the SHA-256 of the file bytes as upper-case hex, or a "missing" or "unreadable"
    /// marker. Exceptions other than the listed I/O ones propagate.
    /// </summary>
    private string ActualStoredStatementHash(string fileName)
    {
        if (!DataFileExists(fileName)) return "missing";
        try { return Convert.ToHexString(SHA256.HashData(ReadDataBytes(fileName))); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException)
        { return "unreadable"; }
    }
    /// <summary>
    /// Unlike evaluation, which records statement-file-changed, this throws on a mismatch.
    /// </summary>
    private void VerifyStoredStatementFile(AccountStatementPeriodRecord period)
    {
        if (!HashesEqual(ActualStoredStatementHash(period.StoredStatementFile), period.StatementHash))
            throw new InvalidOperationException("The preserved statement file does not match its reviewed source hash.");
    }
    /// <summary>
    /// An absent file yields an empty registry. The size precheck allows 4,096 bytes beyond the
    /// save limit, JSON null is treated as malformed, and the result is validated before it is
    /// returned.
    /// </summary>
    private AccountStatementRegistry LoadAccountStatementRegistry()
    {
        if (!DataFileExists(AccountStatementRegistryFile)) return new AccountStatementRegistry();
        if (DataFileStoredLength(AccountStatementRegistryFile) > MaxAccountStatementRegistryUtf8Bytes + 4_096L)
            throw new InvalidDataException("The statement reconciliation registry exceeds its bounded size.");
        AccountStatementRegistry registry;
        try
        {
            registry = JsonSerializer.Deserialize(ReadDataText(AccountStatementRegistryFile), ImportReviewPackageJsonContext.Default.AccountStatementRegistry)
                ?? throw new JsonException("Missing statement registry.");
        }
        catch (Exception error) when (error is JsonException or NotSupportedException)
        { throw new InvalidDataException("The statement reconciliation registry is malformed.", error); }
        ValidateAccountStatementRegistry(registry);
        return registry;
    }
    /// <summary>
    /// The registry is validated while it is serialized, and the UTF-8 byte limit is checked before
    /// anything is written, so an oversized registry leaves the stored file unchanged.
    /// </summary>
    private void SaveAccountStatementRegistry(AccountStatementRegistry registry)
    {
        var text = AccountStatementRegistryText(registry);
        if (Encoding.UTF8.GetByteCount(text) > MaxAccountStatementRegistryUtf8Bytes)
            throw new InvalidOperationException("The statement reconciliation registry exceeds its bounded size.");
        WriteDataText(AccountStatementRegistryFile, text);
    }
    /// <summary>
    /// Validation runs on every serialization, so an invalid registry is never turned into text.
    /// </summary>
    private static string AccountStatementRegistryText(AccountStatementRegistry registry)
    { ValidateAccountStatementRegistry(registry); return JsonSerializer.Serialize(registry, ImportReviewPackageJsonContext.Default.AccountStatementRegistry); }
}
