/*
 * Validates import-review receipt plans and mutation fields, checks amounts and totals, and
 * manages the lifecycle of stored commit receipts and rollback intents. The static validators
 * throw InvalidDataException on the first broken rule, so one call either accepts a whole plan or
 * rejects it. Every public receipt or rollback operation does its file checks and changes inside
 * WithDataWriteLock, and most of them validate the package id and hash format before taking the
 * lock. The receipt count limit reads shared instance state that a test-only scope can lower and
 * later restore.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZenviVia.FinanceCore;

namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>
    /// Cross-checks a receipt plan against the planned transaction and entity mutations and throws
    /// InvalidDataException on any mismatch. For example, a plan with one transaction mutation and
    /// no balance mutations needs one "transaction" entry with count 1 and one "balance"
    /// placeholder with count 0 and empty ids.
    /// </summary>
    private static void ValidateReceiptPlan(
        ImportReviewReceiptPlan receipt,
        IReadOnlyCollection<ImportReviewTransactionMutation> transactionMutations,
        IReadOnlyCollection<ImportReviewEntityMutation> entityMutations,
        IReadOnlySet<string> destinationKeys)
    {
        if (receipt is null)
        {
            throw new InvalidDataException("The import review receipt plan is missing.");
        }
        // The receipt operation id must be lowercase hex of exactly CalendarUidSecretBytes
        // characters, the same rule applied to package ids.
        RequireLowerHex(receipt.OperationId, CalendarUidSecretBytes, "receipt operation id");
        var receiptEntities = receipt.Entities ??
            throw new InvalidDataException("The import review receipt entities are missing.");
        // Null entries are rejected before the loops below read their properties.
        if (receiptEntities.Any(static entry => entry is null))
        {
            throw new InvalidDataException("The import review receipt plan contains an empty entity entry.");
        }
        // Each of the four classes must appear at least once, either as a placeholder or as a real
        // entry.
        foreach (var required in new[] { "account", "binding", "balance", "transaction" })
        {
            if (!receiptEntities.Any(entry => string.Equals(entry.EntityClass, required, StringComparison.Ordinal)))
            {
                throw new InvalidDataException($"The import review receipt plan omits the {required} entity class.");
            }
        }

        foreach (var entry in receiptEntities)
        {
            RequireNotBlank(entry.EntityClass, "receipt entity class");
            if (!KnownReceiptEntityClass(entry.EntityClass))
            {
                throw new InvalidDataException("The receipt plan contains an unsupported entity class.");
            }
            // An empty destination key is allowed. A non-empty one must be one of the destinations
            // supplied by the caller.
            if (entry.DestinationKey.Length > 0 && !destinationKeys.Contains(entry.DestinationKey))
            {
                throw new InvalidDataException("A receipt entity points to an unknown destination.");
            }
            // A count of zero marks a placeholder that says the class has no writes, so it may
            // carry no identity at all.
            if (entry.ExpectedWriteCount == 0)
            {
                if (entry.OperationId.Length != 0 || entry.EntityKey.Length != 0 || entry.DestinationKey.Length != 0)
                {
                    throw new InvalidDataException("A zero-count receipt placeholder cannot claim an entity identity.");
                }
                continue;
            }
            // Any count other than 0 or 1, negatives included, is rejected, so each positive entry
            // stands for exactly one write.
            if (entry.ExpectedWriteCount != 1)
            {
                throw new InvalidDataException("Each positive receipt entry must identify exactly one planned write.");
            }
            RequireLowerHex(entry.OperationId, CalendarUidSecretBytes, "receipt entity operation id");
            RequireNotBlank(entry.EntityKey, "receipt entity key");
        }
        // Placeholders are grouped by class, and two zero-count entries for the same class fail
        // here.
        if (receiptEntities
            .Where(static entry => entry.ExpectedWriteCount == 0)
            .GroupBy(static entry => entry.EntityClass, StringComparer.Ordinal)
            .Any(static group => group.Count() != 1))
        {
            throw new InvalidDataException("A zero-count receipt entity class must have exactly one placeholder.");
        }

        var positiveEntities = receiptEntities
            .Where(static entry => entry.ExpectedWriteCount == 1)
            .ToList();
        // Duplicate operation ids among positive entries would let one entry mask a missing one in
        // the set comparison below.
        if (positiveEntities.Select(static entry => entry.OperationId).Distinct(StringComparer.Ordinal).Count() != positiveEntities.Count)
        {
            throw new InvalidDataException("The receipt plan repeats a mutation operation id.");
        }

        // ToDictionary throws ArgumentException if two planned mutations share an operation id.
        var transactionsById = transactionMutations.ToDictionary(
            static mutation => mutation.OperationId,
            StringComparer.Ordinal);
        var entityMutationsById = entityMutations.ToDictionary(
            static mutation => mutation.OperationId,
            StringComparer.Ordinal);
        // Transactions are matched on source row identity and destination. All other classes must
        // also match their mutation's entity class.
        foreach (var entry in positiveEntities)
        {
            if (entry.EntityClass == "transaction")
            {
                if (!transactionsById.TryGetValue(entry.OperationId, out var transaction) ||
                    !string.Equals(entry.EntityKey, transaction.SourceRowIdentity, StringComparison.Ordinal) ||
                    !string.Equals(entry.DestinationKey, transaction.DestinationKey, StringComparison.Ordinal))
                {
                    throw new InvalidDataException("A transaction receipt entry does not identify its exact planned mutation.");
                }
                continue;
            }
            if (!entityMutationsById.TryGetValue(entry.OperationId, out var entity) ||
                !string.Equals(entry.EntityClass, entity.EntityClass, StringComparison.Ordinal) ||
                !string.Equals(entry.EntityKey, entity.EntityKey, StringComparison.Ordinal) ||
                !string.Equals(entry.DestinationKey, entity.DestinationKey, StringComparison.Ordinal))
            {
                throw new InvalidDataException("A receipt entry does not identify its exact planned entity mutation.");
            }
        }

        // The set of positive entry ids must equal the set of all planned ids, so no planned write
        // goes unreceipted and no entry points at an unplanned one.
        var plannedOperationIds = transactionMutations.Select(static mutation => mutation.OperationId)
            .Concat(entityMutations.Select(static mutation => mutation.OperationId))
            .ToHashSet(StringComparer.Ordinal);
        if (!positiveEntities.Select(static entry => entry.OperationId).ToHashSet(StringComparer.Ordinal)
            .SetEquals(plannedOperationIds))
        {
            throw new InvalidDataException("The receipt plan does not cover every planned mutation exactly once.");
        }
        // A class cannot be declared empty by a placeholder while also having positive entries.
        foreach (var zero in receiptEntities.Where(static entry => entry.ExpectedWriteCount == 0))
        {
            if (positiveEntities.Any(entry => string.Equals(
                entry.EntityClass,
                zero.EntityClass,
                StringComparison.Ordinal)))
            {
                throw new InvalidDataException("A receipt class with planned writes cannot also claim zero writes.");
            }
        }
        // Every class that has entity mutations, plus "transaction" always, must appear among the
        // receipt entries.
        foreach (var mutationClass in entityMutations.Select(static mutation => mutation.EntityClass)
                     .Append("transaction")
                     .Distinct(StringComparer.Ordinal))
        {
            if (!receiptEntities.Any(entry => string.Equals(
                entry.EntityClass,
                mutationClass,
                StringComparison.Ordinal)))
            {
                throw new InvalidDataException("The receipt plan does not cover every entity mutation exactly once.");
            }
        }
    }
    /// <summary>
    /// Requires a non-null list of non-null fields whose names are unique and in ordinal order,
    /// then requires each name to be non-blank. For example, "amount","date" passes, while
    /// "date","amount" and "a","a" are rejected.
    /// </summary>
    private static void ValidateFields(
        List<ImportReviewMutationField> fields,
        string label)
    {
        if (fields is null)
        {
            throw new InvalidDataException($"The {label} are missing.");
        }
        if (fields.Any(static field => field is null))
        {
            throw new InvalidDataException($"The {label} contain an empty field.");
        }
        if (fields.Select(static field => field.Name).Distinct(StringComparer.Ordinal).Count() != fields.Count ||
            !fields.Select(static field => field.Name).SequenceEqual(
                fields.Select(static field => field.Name).OrderBy(static name => name, StringComparer.Ordinal)))
        {
            throw new InvalidDataException($"The {label} must have unique ordinally sorted names.");
        }
        foreach (var field in fields)
        {
            RequireNotBlank(field.Name, "mutation field name");
        }
    }
    private static bool KnownInventoryAction(string action) => action is
        "match-existing" or
        "create-active" or
        "create-closed" or
        "ignore";

    private static bool KnownReceiptEntityClass(string entityClass) => entityClass is
        "account" or
        "binding" or
        "balance" or
        "transaction";

    private static bool KnownRowDecision(string decision) => decision is
        "accept" or
        "exact-duplicate" or
        "possible-overlap-accepted" or
        "possible-overlap-rejected" or
        "ignored" or
        "unreadable";

    /// <summary>
    /// Only these two row decisions produce a transaction write. Exact duplicates, rejected
    /// overlaps, ignored rows and unreadable rows do not.
    /// </summary>
    private static bool DecisionWritesTransaction(string decision) => decision is
        "accept" or
        "possible-overlap-accepted";

    /// <summary>
    /// Null passes. Otherwise the value must have Unspecified kind and no time of day, so a Utc
    /// value or one at 09:30 is rejected.
    /// </summary>
    private static bool IsNormalizedDate(DateTime? value) =>
        value is null ||
        (value.Value.Kind == DateTimeKind.Unspecified && value.Value.TimeOfDay == TimeSpan.Zero);

    private static void ValidatePackageId(string packageId)
    {
        RequireLowerHex(packageId, CalendarUidSecretBytes, "package id");
    }

    private static void RequireNotBlank(string value, string label)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new InvalidDataException($"The import review {label} is missing.");
        }
    }

    /// <summary>
    /// Null fails before the length and character check runs. Each failure reports only the label,
    /// not the value.
    /// </summary>
    private static void RequireLowerHex(string value, int length, string label)
    {
        if (value is null || !IsLowerHex(value, length))
        {
            throw new InvalidDataException($"The import review {label} is invalid.");
        }
    }

    /// <summary>
    /// Unlike RequireLowerHex, this accepts upper-case hex digits too, because Uri.IsHexDigit
    /// accepts both cases.
    /// </summary>
    private static void RequireHex(string value, int length, string label)
    {
        if (value is null || !IsHex(value, length))
        {
            throw new InvalidDataException($"The import review {label} is invalid.");
        }
    }

    private static bool IsHex(string value, int length) =>
        value.Length == length &&
        value.All(Uri.IsHexDigit);

    /// <summary>
    /// Rejects an import-review amount outside the supported absolute
    /// ceiling of one trillion.
    /// </summary>
    private static void ValidateImportReviewAmount(decimal amount, string label)
    {
        // Both bounds are inclusive, so exactly plus or minus one trillion is accepted.
        if (amount < -1_000_000_000_000m ||
            amount > 1_000_000_000_000m)
        {
            throw new InvalidDataException(
                $"The import review {label} exceeds the supported absolute amount of {1_000_000_000_000m.ToString("0.00", CultureInfo.InvariantCulture)}.");
        }
    }

    /// <summary>
    /// Sums positive amounts as additions, the magnitudes of negative amounts as removals, and all
    /// amounts as net. For example, 5, -3 and 0 give additions 5, removals 3 and net 2. Decimal
    /// arithmetic throws OverflowException on overflow, and that is rethrown as
    /// InvalidDataException. An out-of-range single amount throws InvalidDataException directly
    /// from the per-amount check.
    /// </summary>
    private static (decimal Additions, decimal Removals, decimal Net) ComputeImportReviewMoneyTotals(IEnumerable<decimal> amounts)
    {
        decimal additions = 0m;
        decimal removals = 0m;
        decimal net = 0m;
        try
        {
            foreach (var amount in amounts)
            {
                ValidateImportReviewAmount(amount, "aggregate amount");
                net += amount;
                if (amount > 0m)
                {
                    checked
                    {
                        additions += amount;
                    }
                }
                else if (amount < 0m)
                {
                    checked
                    {
                        removals += -amount;
                    }
                }
            }
        }
        catch (OverflowException exception)
        {
            throw new InvalidDataException(
                "The import review monetary totals exceed the supported decimal range.",
                exception);
        }
        return (additions, removals, net);
    }

    /// <summary>
    /// The number of committed import receipts kept before new ones are
    /// refused; 1000 unless lowered by a test.
    /// </summary>
    public int ImportReviewCommitReceiptCountLimit =>
        _importReviewCommitReceiptCountLimitForTests ?? 1000;

    /// <summary>
    /// Lowers this service's own receipt/index-row bound for the current test
    /// run only, returning a scope that restores the exact previous value.
    /// </summary>
    /// <remarks>
    /// The seam arms only inside a real test run, detected by any loaded
    /// <c>xunit</c> assembly.
    /// </remarks>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public IDisposable LimitImportReviewCommitReceiptCountForTests(int limit)
    {
        // The seam refuses to arm unless some loaded assembly's name starts with "xunit", compared
        // case-insensitively.
        if (!AppDomain.CurrentDomain.GetAssemblies().Any(
                static assembly => (assembly.GetName().Name ?? "").StartsWith(
                    "xunit",
                    StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException(
                "LimitImportReviewCommitReceiptCountForTests is a test seam and only arms inside a test run.");
        }
        // A limit below 1 throws ArgumentOutOfRangeException before any state changes.
        ArgumentOutOfRangeException.ThrowIfLessThan(limit, 1, nameof(limit));
        // The previous value may be null, meaning the default of 1000 applies. It is handed to the
        // scope so disposal can put back exactly that value.
        var previous = _importReviewCommitReceiptCountLimitForTests;
        _importReviewCommitReceiptCountLimitForTests = limit;
        return new ReceiptCountLimitScope(this, previous);
    }

    /// <summary>
    /// Receipts retired per bounded pass: the receipt limit divided by the
    /// capture page size, and at least one.
    /// </summary>
    public int ImportReviewCommitReceiptRetireBatchSize =>
        Math.Max(1, ImportReviewCommitReceiptCountLimit / LocalCapturePageSize);

    /// <summary>
    /// Reads one unreadable committed receipt's review package, returning
    /// whether it is absent, readable (with its staged source fingerprint),
    /// damaged, or currently unavailable (locked or failed encryption, I/O,
    /// access or decryption errors).
    /// </summary>
    private (UnreadableReceiptPackageState State, string KnownFingerprint) InspectUnreadableReceiptPackage(
        string packageId)
    {
        // Encryption state is checked first, so a locked or failed store reports Unavailable
        // without touching the package file.
        if (EncryptionLocked || EncryptionError)
        {
            return (UnreadableReceiptPackageState.Unavailable, "");
        }
        if (!DataFileExists(ImportReviewPackageFile(packageId)))
        {
            return (UnreadableReceiptPackageState.Absent, "");
        }
        try
        {
            // The package is loaded with a null second argument, and only its staged source
            // fingerprint is kept.
            var package = LoadImportReviewPackageCore(packageId, null);
            return (UnreadableReceiptPackageState.Readable, package.Package.StagedSourceFingerprint);
        }
        catch (InvalidDataException)
        {
            // Content errors mean the package is damaged. I/O, access and cryptographic errors
            // below mean unavailable, and any other exception propagates to the caller.
            return (UnreadableReceiptPackageState.Damaged, "");
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or CryptographicException)
        {
            return (UnreadableReceiptPackageState.Unavailable, "");
        }
    }
    /// <summary>
    /// True when an unreadable receipt's package is readable or not yet
    /// proven absent or damaged.
    /// </summary>
    private bool UnreadableReceiptCannotResume(string packageId)
    {
        var (state, _) = InspectUnreadableReceiptPackage(packageId);
        // An unavailable package counts the same as a readable one. A receipt is excluded only
        // when its package is proven absent or damaged.
        return state is UnreadableReceiptPackageState.Readable or UnreadableReceiptPackageState.Unavailable;
    }

    /// <summary>Counts and sizes the stored commit receipts and lists the
    /// damaged ones whose package cannot be ruled out.</summary>
    public ImportReviewCommitReceiptStorageStatus InspectImportReviewCommitReceiptStorage()
    {
        return WithDataWriteLock(() =>
        {
            // The file list is materialised once so that the count and the byte total come from
            // the same enumeration.
            var files = EnumerateStoredImportReviewCommitReceiptFiles().ToList();
            long bytes = 0;
            var damaged = new List<ImportReviewCommitReceiptSummary>();
            foreach (var file in files)
            {
                // Byte totals use the reserved size for each receipt file rather than its raw
                // content.
                bytes += ReservedImportReviewCommitReceiptBytes(file);
                var summary = ImportReviewCommitReceiptSummaryFor(file);
                // Only unreadable receipts that carry a full-length stored hash and whose package
                // is readable or unavailable are reported as damaged.
                if (!summary.IsReadable &&
                    summary.StoredContentHash.Length == Sha256HexLength &&
                    UnreadableReceiptCannotResume(summary.PackageId))
                {
                    damaged.Add(summary);
                }
            }
            // The retirable count is computed inside the same write lock as the other figures.
            return new ImportReviewCommitReceiptStorageStatus(
                files.Count,
                ImportReviewCommitReceiptCountLimit,
                bytes,
                134_217_728L,
                ImportReviewCommitReceiptRetireBatchSize,
                8_392_733L,
                damaged.OrderBy(static summary => summary.PackageId, StringComparer.Ordinal).ToList(),
                ListRetirableImportReviewCommitReceiptsCore().Count);
        });
    }

    /// <summary>Committed receipts whose review package and rollback intent
    /// are both gone, oldest first.</summary>
    public IReadOnlyList<ImportReviewCommitReceiptSummary> ListRetirableImportReviewCommitReceipts()
    {
        return WithDataWriteLock(ListRetirableImportReviewCommitReceiptsCore);
    }

    private List<ImportReviewCommitReceiptSummary> ListRetirableImportReviewCommitReceiptsCore()
    {
        // A receipt qualifies only if it is readable, has a commit time, and has neither a package
        // file nor a rollback intent file. Ordering by commit time, then prepare time, then
        // package id keeps the list deterministic when timestamps tie.
        return EnumerateStoredImportReviewCommitReceiptFiles()
            .Select(ImportReviewCommitReceiptSummaryFor)
            .Where(summary => summary.IsReadable &&
                              summary.CommittedAtUtc.HasValue &&
                              !DataFileExists(ImportReviewPackageFile(summary.PackageId)) &&
                              !DataFileExists(ImportReviewRollbackIntentFile(summary.PackageId)))
            .OrderBy(static summary => summary.CommittedAtUtc)
            .ThenBy(static summary => summary.PreparedAtUtc)
            .ThenBy(static summary => summary.PackageId, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Retires one finished import's commit receipt: keeps a set-aside copy,
    /// completes the import's account reservations, then deletes the receipt.
    /// </summary>
    public void SetAsideCommittedImportReviewCommitReceipt(string packageId, string expectedReceiptHash)
    {
        // Argument formats are checked before the write lock is taken, so malformed input never
        // waits on the lock.
        ValidatePackageId(packageId);
        RequireHex(expectedReceiptHash, Sha256HexLength, "commit receipt hash");
        WithDataWriteLock(() =>
        {
            // Loading with the expected hash ties the retirement to the receipt version the caller
            // inspected.
            var receipt = LoadImportReviewCommitReceiptCore(packageId, expectedReceiptHash);
            if (receipt.Receipt.CommitState != "committed")
            {
                throw new InvalidOperationException("Only a finished import's receipt can be retired.");
            }
            // A remaining review package or rollback intent blocks retirement, mirroring the
            // filter used when listing retirable receipts.
            if (DataFileExists(ImportReviewPackageFile(packageId)))
            {
                throw new InvalidOperationException(
                    "This import still has its review plan, so its receipt can't be retired yet.");
            }
            if (DataFileExists(ImportReviewRollbackIntentFile(packageId)))
            {
                throw new InvalidOperationException(
                    "This import has a removal in progress, so its receipt can't be retired.");
            }
            var receiptFile = ImportReviewCommitReceiptFile(packageId);
            // The set-aside file name is derived from the receipt file's stored hash, so each
            // distinct receipt content gets its own copy.
            var archiveFile = SetAsideImportReviewCommitReceiptFile(
                packageId,
                DataFileStoredHash(receiptFile));
            // The copy is made before any reservation is completed or the receipt is deleted, and
            // the checkpoint below fires right after it.
            PreserveDataFileCopy(receiptFile, archiveFile);
            ImportReviewCommitCheckpoint?.Invoke("after-retired-receipt-set-aside-copy");
            // Each account recorded in the receipt has its reservation completed by operation id
            // and account id.
            foreach (var account in receipt.Receipt.Accounts)
            {
                CompleteImportAccountReservation(account.OperationId, account.AccountId);
            }
            // The receipt is deleted last, so an exception from any reservation step leaves it in
            // place for another attempt.
            DeleteDataFile(receiptFile);
        });
    }

    /// <summary>
    /// Optional callback that receives a stage label. Null means no callback is made.
    /// </summary>
    public Action<string>? ImportReviewRollbackCheckpoint { get; set; }

    /// <summary>
    /// Previews a scoped rollback of a committed import without changing data. It refuses while a
    /// rollback intent already exists for the package.
    /// </summary>
    public ImportReviewRollbackPreview PreviewImportReviewCommitRollback(string packageId, string expectedReceiptHash)
    {
        ValidatePackageId(packageId);
        RequireHex(expectedReceiptHash, Sha256HexLength, "commit receipt hash");
        return WithDataWriteLock(() =>
        {
            if (DataFileExists(ImportReviewRollbackIntentFile(packageId)))
            {
                throw new InvalidOperationException("This import already has a scoped rollback in progress.");
            }
            var receipt = LoadImportReviewCommitReceiptCore(packageId, expectedReceiptHash);
            if (receipt.Receipt.CommitState != "committed")
            {
                throw new InvalidOperationException("Only a committed import can be previewed for rollback.");
            }
            // Only the preview part of the evaluation is returned.
            return EvaluateImportReviewRollback(receipt, false, false).Preview;
        });
    }

    /// <summary>
    /// Differs from the scoped preview in passing true as the third evaluation argument and in
    /// reporting how many changed transactions the evaluation found.
    /// </summary>
    public ImportReviewRemoveAllPreview PreviewImportReviewRemoveAllIncludingChanges(string packageId, string expectedReceiptHash)
    {
        ValidatePackageId(packageId);
        RequireHex(expectedReceiptHash, Sha256HexLength, "commit receipt hash");
        return WithDataWriteLock(() =>
        {
            if (DataFileExists(ImportReviewRollbackIntentFile(packageId)))
            {
                throw new InvalidOperationException("This import already has a scoped rollback in progress.");
            }
            var receipt = LoadImportReviewCommitReceiptCore(packageId, expectedReceiptHash);
            if (receipt.Receipt.CommitState != "committed")
            {
                throw new InvalidOperationException("Only a committed import can be previewed for removal.");
            }
            var evaluation = EvaluateImportReviewRollback(receipt, false, true);
            return new ImportReviewRemoveAllPreview(
                evaluation.Preview.PackageId,
                evaluation.Preview.ReceiptHash,
                evaluation.Preview.PlanHash,
                evaluation.Preview.RemovableTransactionCount,
                evaluation.Changed.Count,
                evaluation.Preview.RemovableBalanceCount,
                evaluation.Preview.RemovableBindingCount,
                evaluation.Preview.RemovableAccountCount,
                evaluation.Preview.UnreversibleRecords.Count);
        });
    }

    /// <summary>
    /// Deletes the rollback intent once its completed result has been seen. It requires the intent
    /// to carry a completed result and matching receipt and plan hashes.
    /// </summary>
    public void AcknowledgeScopedImportReviewRollback(string packageId, string expectedReceiptHash, string expectedPlanHash)
    {
        ValidatePackageId(packageId);
        RequireHex(expectedReceiptHash, Sha256HexLength, "commit receipt hash");
        RequireHex(expectedPlanHash, Sha256HexLength, "rollback plan hash");
        WithDataWriteLock(() =>
        {
            var intentFile = ImportReviewRollbackIntentFile(packageId);
            // A missing intent returns without error, so repeating an acknowledgement does
            // nothing.
            if (!DataFileExists(intentFile))
            {
                return;
            }
            var intent = LoadImportReviewScopedRollbackIntent(packageId);
            if (intent.CompletedResult is null ||
                !HashesEqual(intent.ReceiptHash, expectedReceiptHash) ||
                !HashesEqual(intent.PlanHash, expectedPlanHash))
            {
                throw new InvalidOperationException("Only this completed rollback can be acknowledged.");
            }
            DeleteDataFile(intentFile);
        });
    }

    /// <summary>
    /// Returns the stored hash of a rollback intent that exists but cannot be loaded. Null means
    /// there is no intent, the intent loads, or encryption is locked or failed.
    /// </summary>
    public string? FindUnreadableImportReviewRollbackIntent(string packageId)
    {
        ValidatePackageId(packageId);
        return WithDataWriteLock<string?>(() =>
        {
            var intentFile = ImportReviewRollbackIntentFile(packageId);
            // Returning null while encryption is locked or failed keeps a temporarily unreadable
            // store from marking the intent as unreadable.
            if (!DataFileExists(intentFile) || EncryptionLocked || EncryptionError)
            {
                return null;
            }
            // The hash is read before the load attempt, so the value returned is the one stored
            // for the file that failed.
            var storedHash = DataFileStoredHash(intentFile);
            try
            {
                LoadImportReviewScopedRollbackIntent(packageId);
                return null;
            }
            catch (Exception exception) when (
                exception is InvalidDataException or CryptographicException)
            {
                // Only content and cryptographic failures count as unreadable. Other exceptions,
                // such as I/O errors, propagate.
                return storedHash;
            }
        });
    }
}
