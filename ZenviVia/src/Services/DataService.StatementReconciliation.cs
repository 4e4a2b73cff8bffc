/*
 * Reconciles account statements against the ledger. Statement periods live in a registry: each
 * write path loads it, changes it and saves it inside WithDataWriteLock, while the two Load
 * methods only read it. A stored verdict counts only while its input hash and overlap fingerprint
 * still match a fresh snapshot. So every change re-evaluates the affected periods before saving,
 * and the accept and repair paths refuse to act unless the caller passes the input hash it last
 * saw. Further helpers check the bindings and rows of a source-transaction state registry and
 * convert statement balances and ledger amounts to signed minor units.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Konscious.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>
    /// Checks the registry level first, then each binding, then each binding's rows. The stored
    /// state hash is recomputed only after the structure and rows have passed, so hashing runs on
    /// well-formed data.
    /// </summary>
    private static void ValidateAccountSourceTransactionStateRegistry(
        AccountSourceTransactionStateRegistry registry)
    {
        // Duplicates are found by comparing the ordinal distinct count with the full count: two
        // bindings sharing one id give 1 distinct against 2 total, and the registry is rejected.
        // Any version other than 1, or more than 10,000 bindings, also fails.
        if (registry.SchemaVersion != 1 || registry.Bindings is null || registry.Bindings.Count > 10_000 ||
            registry.Bindings.Any(binding => binding is null) ||
            registry.Bindings.Select(binding => binding.BindingId).Distinct(StringComparer.Ordinal).Count() != registry.Bindings.Count)
        {
            throw new InvalidDataException("The source transaction state registry identity is invalid.");
        }

        foreach (var binding in registry.Bindings)
        {
            ValidateSourceTransactionBindingId(binding.BindingId);
            ValidateSourceTransactionToken(binding.NormalizationVersion, "normalization version");
            // A binding needs a positive LastSequence and LastAccountId, at most 100,000 rows with
            // unique source keys, and four hex hashes of SHA-256 length. Row keys are compared
            // ordinally, so keys differing only in letter case count as distinct here.
            if (binding.LastSequence <= 0 || binding.Rows is null || binding.Rows.Count > 100_000 ||
                binding.Rows.Any(row => row is null) ||
                binding.Rows.Select(row => row.SourceTransactionKey).Distinct(StringComparer.Ordinal).Count() != binding.Rows.Count ||
                !IsHex(binding.StateHash, Sha256HexLength) || !IsHex(binding.LastPlanHash, Sha256HexLength) ||
                !IsHex(binding.LastBatchHash, Sha256HexLength) || !IsHex(binding.LastBeforeStateHash, Sha256HexLength) ||
                binding.LastAccountId <= 0)
            {
                throw new InvalidDataException("A source transaction binding state is invalid.");
            }
            // Each row is checked against its binding's LastSequence, so no row may record a later
            // sequence than the binding itself.
            foreach (var row in binding.Rows)
                ValidateAccountSourceTransactionStoredRow(row, binding.LastSequence);
            if (!HashesEqual(binding.StateHash, ComputeAccountSourceTransactionStateHash(binding)))
                throw new InvalidDataException("A source transaction binding state hash is invalid.");
        }
    }

    private static void ValidateAccountSourceTransactionStoredRow(
        AccountSourceTransactionStoredRow row,
        long stateLastSequence)
    {
        // ReplacedBySourceTransactionKey must be non-null but may be empty. The last clause ties
        // it to the status: "replaced" requires a key, and every other status requires an empty
        // one. For example, "posted" with a key gives false != true and throws. Currency must be
        // exactly three ASCII capitals, and the description must be 1 to 512 characters.
        if (string.IsNullOrEmpty(row.SourceTransactionKey) || string.IsNullOrEmpty(row.Status) ||
            string.IsNullOrEmpty(row.Description) || string.IsNullOrEmpty(row.CurrencyCode) ||
            row.ReplacedBySourceTransactionKey is null || string.IsNullOrEmpty(row.LastEventId) ||
            !IsLowerHex(row.SourceTransactionKey, Sha256HexLength) ||
            row.Status is not ("pending" or "posted" or "removed" or "replaced") ||
            row.Description.Length is < 1 or > 512 || row.CurrencyCode.Length != 3 ||
            row.CurrencyCode.Any(character => character is < 'A' or > 'Z') ||
            !IsLowerHex(row.LastEventId, Sha256HexLength) || row.LastSequence <= 0 ||
            row.LastSequence > stateLastSequence ||
            (row.ReplacedBySourceTransactionKey.Length > 0
                && !IsLowerHex(row.ReplacedBySourceTransactionKey, Sha256HexLength)) ||
            (row.Status == "replaced") != row.ReplacedBySourceTransactionKey.Length > 0)
        {
            throw new InvalidDataException("A stored source transaction row is invalid.");
        }
        // The date is checked last, through the shared rule that it is a midnight date with
        // unspecified kind.
        ValidateSourceTransactionDate(row.Date);
    }

    private static void ValidateSourceTransactionBindingId(string bindingId)
    {
        // The required hex length is CalendarUidSecretBytes, the same length
        // ComputeAccountStatementPeriodId truncates to.
        if (!IsLowerHex(bindingId, CalendarUidSecretBytes))
            throw new InvalidDataException("A source transaction binding id must be 128-bit lowercase hex.");
    }

    private static void ValidateSourceTransactionToken(string value, string name)
    {
        // The token must be non-blank, no longer than a SHA-256 hex string, and free of control
        // characters and commas.
        if (string.IsNullOrWhiteSpace(value) || value.Length > Sha256HexLength ||
            value.Any(character => char.IsControl(character) || character is ',' or '\r' or '\n'))
        {
            throw new InvalidDataException($"The source transaction {name} is invalid.");
        }
    }

    private static void ValidateSourceTransactionDate(DateTime date)
    {
        // Only an Unspecified-kind value at midnight passes; default(DateTime), UTC or local
        // values, and any time of day are rejected.
        if (date == default || date.Kind != DateTimeKind.Unspecified || date.TimeOfDay != TimeSpan.Zero)
            throw new InvalidDataException("A source transaction date must be a normalized local date.");
    }

    public static string ComputeAccountStatementPeriodId(
        int accountId,
        DateTime periodStart,
        DateTime periodEnd,
        string statementHash)
    {
        // All inputs are validated before hashing, so an invalid range never yields an id.
        if (accountId <= 0) throw new ArgumentOutOfRangeException(nameof(accountId));
        ValidateStatementDate(periodStart, nameof(periodStart));
        ValidateStatementDate(periodEnd, nameof(periodEnd));
        if (periodEnd < periodStart) throw new ArgumentException("A statement period cannot end before it starts.");
        RequireHex(statementHash, Sha256HexLength, "statement hash");
        // The id is deterministic: the same account, dates and statement hash always give the same
        // id. The hash is upper-cased first, so the hex casing of the input does not change it.
        // The result is the first CalendarUidSecretBytes characters of the canonical hash, in
        // lowercase.
        return HashCanonical(
                AccountStatementReconciliationContractVersion,
                accountId.ToString(CultureInfo.InvariantCulture),
                StatementDateText(periodStart),
                StatementDateText(periodEnd),
                statementHash.ToUpperInvariant())
            .Substring(0, CalendarUidSecretBytes)
            .ToLowerInvariant();
    }

    public static long ParseStatementBalanceMinorUnits(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) throw new InvalidDataException("A statement balance is required.");
        string value = raw.Trim();
        // Both negative markers are detected on the trimmed original text, before either is
        // stripped. For "(1,234.56)" the parentheses come off, "$" is removed anywhere in the
        // text, the thousands separator is removed, and 1234.56 is parsed and then negated.
        bool parenthesized = value.StartsWith('(') && value.EndsWith(')');
        bool creditSuffix = value.EndsWith("CR", StringComparison.OrdinalIgnoreCase);
        if (parenthesized) value = value[1..^1].Trim();
        if (creditSuffix) value = value[..^2].Trim();
        value = value.Replace("$", "", StringComparison.Ordinal).Trim();
        if (!ImportTextParsing.TryRemoveThousandsSeparators(value, out value))
            throw new InvalidDataException(
                "Enter the statement balance with a decimal point, like 1,234.56 — a comma can only separate thousands.");
        value = value.Trim();
        // The parse allows only a leading sign and a decimal point, which is why the text is
        // trimmed and separators are removed beforehand. Exponents, currency symbols and embedded
        // spaces fail here.
        if (!decimal.TryParse(value, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture, out var amount))
            throw new InvalidDataException("The statement balance is not an exact decimal amount.");
        // Only a positive amount is negated, so "-5 CR" stays -5 and is not flipped back to
        // positive.
        if ((parenthesized || creditSuffix) && amount > 0m) amount = -amount;
        return ExactMinorUnits(amount, "statement balance");
    }

    /// <summary>
    /// Liabilities are stored positive in Expected Balance; statement amounts
    /// are signed, so a liability's ledger amount flips sign here.
    /// </summary>
    public static long LedgerAmountToStatementMinorUnits(Account account, decimal ledgerAmount)
    {
        ArgumentNullException.ThrowIfNull(account);
        long minorUnits = ExactMinorUnits(ledgerAmount, "ledger transaction");
        // The negation is checked, so negating long.MinValue throws OverflowException.
        return account.IsLiability ? checked(-minorUnits) : minorUnits;
    }

    /// <summary>
    /// The whole register-and-evaluate sequence runs under the data write lock, so the registry
    /// cannot change between its load and its save.
    /// </summary>
    public AccountStatementVerification RegisterAndReconcileUserStatement(
        AccountStatementRegistration registration)
        => WithDataWriteLock(() => RegisterAndReconcileUserStatementUnderLock(registration));

    private AccountStatementVerification RegisterAndReconcileUserStatementUnderLock(
        AccountStatementRegistration registration)
    {
        ArgumentNullException.ThrowIfNull(registration);
        if (registration.Transactions == null || registration.Coverage == null)
            throw new InvalidDataException("The statement registration evidence is incomplete.");
        if (!string.Equals(registration.SourceKind, "user", StringComparison.Ordinal))
            throw new InvalidOperationException("This Phase 3 path accepts only a user-supplied statement.");

        // The incoming record is built and validated, and its stored statement file is verified,
        // before the registry is loaded. A bad registration therefore never touches the registry.
        var incoming = AccountStatementPeriodRecord.FromRegistration(registration);
        ValidateAccountStatementPeriod(incoming);
        VerifyStoredStatementFile(incoming);
        var registry = LoadAccountStatementRegistry();
        // Captures each period's overlap fingerprint before the change. The re-evaluation filter
        // below compares against these values to find neighbours whose overlap changed.
        // ToDictionary throws if two periods share an id.
        var oldOverlap = registry.Periods.ToDictionary(
            period => period.PeriodId,
            period => AccountStatementOverlapFingerprint(period, registry.Periods),
            StringComparer.Ordinal);
        int index = registry.Periods.FindIndex(period => string.Equals(period.PeriodId, incoming.PeriodId, StringComparison.Ordinal));
        if (index >= 0)
        {
            var existing = registry.Periods[index];
            // A period id is bound to one account; reusing it for another account is refused.
            if (existing.AccountId != incoming.AccountId)
                throw new InvalidOperationException("That statement period id already belongs to a different account.");
            // Repairs and the stored verdict carry over, so the comparison below looks only at
            // statement content and a replacement keeps its repair history.
            incoming.Repairs = existing.Repairs;
            incoming.Verdict = existing.Verdict;
            // Identical content changes nothing structural; the verdict is recomputed and saved only
            // if the stored one is no longer current.
            if (AccountStatementPeriodContentEquals(existing, incoming))
            {
                // For identical content, the existing record stays in the list unchanged, and its
                // stored verdict is returned as it is whenever the current snapshot still matches
                // it.
                var current = CurrentAccountStatementVerification(existing, registry.Periods);
                if (current.IsCurrent) return current;
                // The content is unchanged but the stored verdict is stale, so this one period is
                // re-evaluated and saved without re-sorting the list or touching other periods.
                var evaluated = EvaluateAccountStatement(existing, registry.Periods);
                existing.Verdict = AccountStatementStoredVerdict.FromVerification(evaluated);
                SaveAccountStatementRegistry(registry);
                return evaluated;
            }
            // The replacement carries the old repairs and verdict. Its verdict is still recomputed
            // below, because the incoming id always passes the re-evaluation filter.
            registry.Periods[index] = incoming;
        }
        else
        {
            // A new period gets no verdict here; the loop below evaluates it against the full list
            // after sorting.
            registry.Periods.Add(incoming);
        }

        // Sorted by account, end date, start date, then ordinal period id, so the saved file has a
        // stable order whatever the insertion order.
        registry.Periods = registry.Periods
            .OrderBy(period => period.AccountId)
            .ThenBy(period => period.PeriodEnd)
            .ThenBy(period => period.PeriodStart)
            .ThenBy(period => period.PeriodId, StringComparer.Ordinal)
            .ToList();
        // The incoming period is always re-evaluated; others only when their overlap fingerprint
        // changed or they had none before.
        foreach (var period in registry.Periods.Where(period =>
                     string.Equals(period.PeriodId, incoming.PeriodId, StringComparison.Ordinal)
                     || !oldOverlap.TryGetValue(period.PeriodId, out var before)
                     || !HashesEqual(before, AccountStatementOverlapFingerprint(period, registry.Periods))).ToArray())
        {
            // The filter is materialised with ToArray before verdicts are assigned. Each
            // fingerprint is computed against the final sorted list, so a period whose overlap
            // with its neighbours changed because of the insert or replacement is re-evaluated
            // too.
            period.Verdict = AccountStatementStoredVerdict.FromVerification(EvaluateAccountStatement(period, registry.Periods));
        }
        // One save covers the new or replaced period and every re-evaluated neighbour.
        SaveAccountStatementRegistry(registry);
        // Looked up by period id after saving, because the incoming record may have been replaced
        // in the list or re-sorted.
        return VerificationForPeriod(incoming.PeriodId, registry.Periods);
    }

    /// <summary>
    /// Forces a fresh evaluation of one period and saves it, whatever the stored verdict says.
    /// </summary>
    public AccountStatementVerification ReconcileAccountStatement(string periodId)
        => WithDataWriteLock(() =>
        {
            ValidateStatementPeriodId(periodId);
            var registry = LoadAccountStatementRegistry();
            // SingleOrDefault also throws if the id occurs more than once.
            var period = registry.Periods.SingleOrDefault(candidate => string.Equals(
                             candidate.PeriodId,
                             periodId,
                             StringComparison.Ordinal))
                         ?? throw new InvalidOperationException("That statement period is no longer registered.");
            var result = EvaluateAccountStatement(period, registry.Periods);
            period.Verdict = AccountStatementStoredVerdict.FromVerification(result);
            SaveAccountStatementRegistry(registry);
            return result;
        });

    /// <summary>
    /// Reads without the write lock and never saves. Stale verdicts come back as "unverified" in
    /// memory only. Results are ordered by account, then newest period end first, then ordinal id.
    /// </summary>
    public IReadOnlyList<AccountStatementVerification> LoadAccountStatementVerifications(
        int? accountId = null)
    {
        var registry = LoadAccountStatementRegistry();
        return registry.Periods
            .Where(period => !accountId.HasValue || period.AccountId == accountId.Value)
            .Select(period => CurrentAccountStatementVerification(period, registry.Periods))
            .OrderBy(result => result.AccountId)
            .ThenByDescending(result => result.PeriodEnd)
            .ThenBy(result => result.PeriodId, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// One verification per account: statement-registered accounts get the current
    /// verdict of their latest period (a stored verdict whose inputs drifted reloads
    /// as "unverified"), every other account gets EmptyAccountVerification.
    /// </summary>
    public IReadOnlyDictionary<int, AccountStatementVerification> LoadAccountVerificationAxis()
    {
        // Accounts are keyed by id, so duplicate account ids make ToDictionary throw. Registered
        // periods whose account is missing from the flat file are dropped from the result.
        var accounts = LoadAccountsFromFlatFile();
        // The latest period per account is chosen by the greatest PeriodEnd, with ordinal PeriodId
        // breaking ties between periods that end on the same day.
        var registered = LoadAccountStatementVerifications().GroupBy(result => result.AccountId)
            .ToDictionary(group => group.Key, group => group.OrderByDescending(result => result.PeriodEnd)
                .ThenBy(result => result.PeriodId, StringComparer.Ordinal).First());
        return accounts.ToDictionary(
            account => account.AccountId,
            account => registered.TryGetValue(account.AccountId, out var verification)
                ? verification
                : EmptyAccountVerification(account));
    }

    public AccountStatementVerification AcceptAccountStatementExceptions(
        string periodId,
        string expectedInputHash,
        bool explicitlyConfirmed)
        => WithDataWriteLock(() =>
        {
            if (!explicitlyConfirmed)
                throw new InvalidOperationException("Accepting statement exceptions requires an explicit user confirmation.");
            ValidateStatementPeriodId(periodId);
            RequireHex(expectedInputHash, Sha256HexLength, "statement reconciliation input hash");
            var registry = LoadAccountStatementRegistry();
            var period = registry.Periods.SingleOrDefault(candidate => string.Equals(
                             candidate.PeriodId,
                             periodId,
                             StringComparison.Ordinal))
                         ?? throw new InvalidOperationException("That statement period is no longer registered.");
            // The period is re-evaluated and its input hash compared with the caller's. Exceptions
            // are accepted only for the exact inputs the user reviewed; any ledger or statement
            // change in between aborts.
            var current = EvaluateAccountStatement(period, registry.Periods);
            if (!HashesEqual(current.InputHash, expectedInputHash))
                throw new InvalidOperationException("The statement reconciliation inputs changed before exception acceptance.");
            // Only a "failing" result with at least one difference can be accepted.
            if (current.Status != "failing" || current.Differences.Count == 0)
                throw new InvalidOperationException("That statement period has no current unresolved exceptions to accept.");
            // The copy keeps the input hash, fingerprint and differences of the fresh evaluation,
            // so the accepted verdict stays current until those inputs change. IsChecked is false,
            // so acceptance is not recorded as a clean check.
            var accepted = current with
            {
                Status = "exceptions-accepted",
                VerificationValue = $"Exceptions accepted ({current.Differences.Count})",
                Reason = "accepted",
                IsChecked = false,
                IsCurrent = true,
                ReconciledAtUtc = DateTime.UtcNow
            };
            period.Verdict = AccountStatementStoredVerdict.FromVerification(accepted);
            SaveAccountStatementRegistry(registry);
            return accepted;
        });

    public AccountStatementVerification ConfirmStatementRepairRow(
        string periodId,
        string statementRowId,
        string expectedInputHash,
        bool explicitlyConfirmed)
        => WithDataWriteLock(() =>
        {
            if (!explicitlyConfirmed)
                throw new InvalidOperationException("A statement-sourced repair requires an explicit per-row confirmation.");
            ValidateStatementPeriodId(periodId);
            ValidateStatementRowId(statementRowId);
            RequireHex(expectedInputHash, Sha256HexLength, "statement reconciliation input hash");
            var registry = LoadAccountStatementRegistry();
            var period = registry.Periods.SingleOrDefault(candidate => string.Equals(
                             candidate.PeriodId,
                             periodId,
                             StringComparison.Ordinal))
                         ?? throw new InvalidOperationException("That statement period is no longer registered.");
            var current = EvaluateAccountStatement(period, registry.Periods);
            if (!HashesEqual(current.InputHash, expectedInputHash))
                throw new InvalidOperationException("The statement reconciliation inputs changed before repair confirmation.");
            // The row must appear as exactly one current "missing-ledger-row" difference;
            // SingleOrDefault throws if it appears more than once.
            if (current.Differences.SingleOrDefault(item => item.Code == "missing-ledger-row"
                                                          && string.Equals(item.StatementRowId, statementRowId, StringComparison.Ordinal)) is null)
                throw new InvalidOperationException("That statement row is not a current unmatched transaction.");
            var row = period.Transactions.Single(candidate => string.Equals(candidate.RowId, statementRowId, StringComparison.Ordinal));
            if (!row.RepairEligible || !string.Equals(row.RepairClass, "bank-adjustment", StringComparison.Ordinal))
                throw new InvalidOperationException("Only a reviewed bank adjustment can become a statement-sourced repair row.");
            // At most one repair is recorded per statement row; a second confirmation is refused.
            if (period.Repairs.Any(repair => string.Equals(repair.StatementRowId, statementRowId, StringComparison.Ordinal)))
                throw new InvalidOperationException("That statement repair row is already recorded.");
            var accounts = LoadAccountsFromFlatFile();
            var account = accounts.Single(candidate => candidate.AccountId == period.AccountId);
            // Reverses the statement sign convention of LedgerAmountToStatementMinorUnits. A
            // liability statement row of -2500 becomes 2500 in ledger units, which is an Amount of
            // 25.00.
            long ledgerMinorUnits = account.IsLiability ? checked(-row.AmountMinorUnits) : row.AmountMinorUnits;
            var repairTransaction = new LedgerTransaction
            {
                AccountId = account.AccountId,
                AccountName = account.AccountName,
                Date = row.Date,
                Amount = ledgerMinorUnits / 100m,
                Description = row.Description,
                Payee = row.Description,
                Source = "Statement repair",
                Notes = $"User-confirmed repair from statement period {period.PeriodId}",
                SourceRowIdentity = $"{StatementRepairSourceRowIdentityPrefix}{HashCanonical("statement-repair-row-v1", period.PeriodId, row.RowId, period.StatementHash).ToLowerInvariant()}"
            };
            var (inserted, _) = AppendLedgerTransactions([repairTransaction], true);
            // AppendLedgerTransactions must report one insert and assign a positive TransactionId
            // to the object passed in; otherwise the repair is not recorded.
            if (inserted != 1 || repairTransaction.TransactionId <= 0)
                throw new InvalidOperationException("The confirmed statement repair did not create exactly one new ledger row.");
            // The repair links the statement row to the new ledger transaction. Because Repairs
            // carry over when a period is replaced, the link survives a re-registration of the
            // same period id.
            period.Repairs.Add(new AccountStatementRepairRecord
            {
                StatementRowId = row.RowId,
                TransactionId = repairTransaction.TransactionId,
                ConfirmedAtUtc = DateTime.UtcNow
            });
            // Re-evaluated after the append so the new ledger row is part of the inputs, which
            // normally clears this row's missing-ledger-row difference.
            var verification = EvaluateAccountStatement(period, registry.Periods);
            period.Verdict = AccountStatementStoredVerdict.FromVerification(verification);
            SaveAccountStatementRegistry(registry);
            return verification;
        });

    private AccountStatementVerification CurrentAccountStatementVerification(
        AccountStatementPeriodRecord period,
        IReadOnlyList<AccountStatementPeriodRecord> periods)
    {
        // The snapshot yields the input hash and overlap fingerprint without running the full
        // evaluation.
        var snapshot = BuildAccountStatementInputSnapshot(period, periods);
        // The stored verdict is reused only when both values match; a change in either the
        // period's own inputs or its overlapping periods invalidates it.
        if (period.Verdict is not null &&
            HashesEqual(period.Verdict.InputHash, snapshot.InputHash) &&
            HashesEqual(period.Verdict.OverlapFingerprint, snapshot.OverlapFingerprint))
        {
            return period.Verdict.ToVerification(period);
        }

        // A stale or absent verdict becomes "unverified" with reason "inputs-changed", no
        // differences and the repair count kept. Nothing is saved, so the stored verdict stays
        // until the next evaluation.
        return new AccountStatementVerification(
            period.PeriodId, period.AccountId, period.PeriodStart, period.PeriodEnd,
            "unverified", "Unverified", "inputs-changed", snapshot.InputHash,
            snapshot.OverlapFingerprint, false, false,
            period.Repairs.Count, Array.Empty<AccountStatementDifference>());
    }
}
