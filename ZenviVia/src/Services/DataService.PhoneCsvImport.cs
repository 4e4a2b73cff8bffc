/*
 * Diagnoses a CSV import into the phone's local transaction ledger, commits it, and reports how
 * full the phone's local stores are. Diagnosis and commit each take the write lease and journal
 * gate, recover pending record intents, and build the import rows from the same inputs. Diagnosis
 * returns the records revision and a digest over the inputs and rows; commit recomputes both and
 * refuses on any difference. A finished commit is kept as a receipt in the local record journal
 * under an id derived from its content, so the same commit sent again appends nothing.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZenviVia.FinanceCore;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;

namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>
    /// Turns a capacity limit into the exception shown to the user; a limit without its own arm
    /// gets the backup-size message.
    /// </summary>
    private static PhoneCapacityException PhoneCapacityFull(PhoneCapacityLimit limit)
    {
        var message = limit switch
        {
            PhoneCapacityLimit.Notes =>
                "This phone holds up to 2,000 notes. Set aside older notes to add more.",
            PhoneCapacityLimit.Mileage =>
                "This phone holds up to 5,000 mileage trips. Set aside older trips to add more.",
            PhoneCapacityLimit.Receipts =>
                "This phone holds up to 5,000 receipts. Set aside older receipts to add more.",
            PhoneCapacityLimit.Accounts =>
                "This phone holds up to 100 accounts. Set aside an account you no longer use (the phone gives you a file to save, then removes it), or remove one with nothing recorded, to add another.",
            PhoneCapacityLimit.Categories =>
                "This phone holds up to 200 categories. Remove a category nothing uses to add another.",
            PhoneCapacityLimit.RecordFile =>
                "This kind of record has filled its file on the phone. Set aside older items of this kind to save more.",
            PhoneCapacityLimit.AccountantPack =>
                "The records an Accountant Pack reads are larger than the phone can prepare. Setting aside transactions or mileage from earlier years makes room. The phone can't prepare a pack for a year it set rows aside from.",
            _ =>
                "A backup of this phone would be larger than a phone backup can hold. Setting aside older receipts frees room."
        };
        return new PhoneCapacityException(limit, message);
    }

    /// <summary>
    /// Reports counts and sizes against fixed ceilings: each record file at 8388608 bytes (8 MiB),
    /// the backup at 134217728 (128 MiB), and Accountant Pack input at 2097152 (2 MiB). Pending
    /// journals are recovered first, so the figures describe settled records.
    /// </summary>
    public PhoneCapacityView LoadPhoneCapacity(Guid householdId)
    {
        // The lease is taken before the journal gate, and every entry point here takes them in
        // that order.
        using var lease = AcquireDataWriteLease();
        using var writeGate = EnterPhoneJournalStateMachine();
        RequireLocalCaptureRecords(householdId);
        RecoverLocalRecordIntent(ReadLocalRecordJournal(householdId));
        RecoverLocalBudgetIntent(ReadLocalBudgetJournal(householdId));
        RecoverCaptureJournalAndReconcileAttachments(householdId);
        var (exportedOn, exportedServerTime) = ReadPhoneSetAsideMarkers(householdId);
        return new PhoneCapacityView(
            householdId,
            new PhoneCapacityCount(LoadNotesFromFlatFile().Count, 2000),
            new PhoneCapacityCount(LoadBusinessMileageFromFlatFile().Count(), 5000),
            new PhoneCapacityCount(LoadReceiptsFromFlatFile().Count, 5000),
            new PhoneCapacityCount(LoadAccountsFromFlatFile().Count, 100),
            new PhoneCapacityCount(LoadCategoriesFromFlatFile().Count, 200),
            PhoneCapacityRecordFiles.Select(f => new PhoneCapacityFile(f, StoredPlaintextLength(f), 8388608)).ToArray(),
            EstimatePhoneBackupBytes(), 134217728, PhoneBackupReceiptCeiling,
            PhoneAccountantPackFiles.Where(f => f != LocalRecordJournalFile)
                .Sum(StoredPlaintextLength),
            2097152, exportedOn, exportedServerTime);
    }

    /// <summary>
    /// Starts from a fixed 1,196 bytes, adds the stored length of every file in the three recovery
    /// name lists, then one framed entry per attachment. Example: a 1,000-byte attachment named
    /// a.jpg (5 UTF-8 bytes) adds 6 + 5 + 8 + 32 + 1,000 = 1,051.
    /// </summary>
    private long EstimatePhoneBackupBytes()
    {
        long total = 1_196;
        foreach (var file in PhoneRecoveryNames.Concat(PhoneRecoveryCaptureNames).Concat(PhoneRecoveryPlanningNames))
            total += StoredPlaintextLength(file);
        // Files whose names the filter rejects add nothing to the estimate.
        foreach (var relative in EnumerateDataFilesRecursive(ReceiptAttachmentFolder).Where(
            IsSafeReceiptAttachmentFileName))
            total += PhoneBackupAttachmentBytes(relative, StoredPlaintextLength(relative));
        return total;
    }

    // The byte length of one backup attachment frame: fixed framing, the UTF-8 file name and the content.
    private static long PhoneBackupAttachmentBytes(string fileName, long contentLength) =>
        6 + Encoding.UTF8.GetByteCount(fileName) + 8 + 32 + contentLength;

    /// <summary>
    /// Returns the on-disk length minus 29 bytes, floored at zero; a missing file counts as 0.
    /// Example: a 1,029-byte file gives 1,000, and a 10-byte file gives 0.
    /// </summary>
    private long StoredPlaintextLength(string file)
    {
        var path = Path.Combine(_dataFolder, file);
        return File.Exists(path) ? Math.Max(0, new FileInfo(path).Length - 29) : 0;
    }

    // Checks the phone's records before an Accountant Pack is prepared; it refuses rather than repairs.
    public void PreparePhoneAccountantPack(Guid householdId)
    {
        using var lease = AcquireDataWriteLease();
        using var writeGate = EnterPhoneJournalStateMachine();
        // The store is inspected both before and after intent recovery and dependency settling, so
        // both the state found and the state left behind are checked.
        InspectPhoneRecoveryStore(householdId);
        RecoverLocalRecordIntent(ReadLocalRecordJournal(householdId));
        SettlePhonePreparationDependencies(householdId);
        InspectPhoneRecoveryStore(householdId);
    }

    /// <summary>
    /// Builds the candidate rows against the current revision and returns them with per-status
    /// counts and a review digest. The caller must send that revision and digest back to
    /// CommitPhoneCsvImport with the same inputs, or the commit refuses.
    /// </summary>
    public PhoneCsvImportDiagnosis DiagnosePhoneCsvImport(
        Guid householdId, string csvText, string? sourceUrl = null, int? targetAccountId = null,
        string[]? manualMapping = null, string? manualDateFormat = null,
        PhoneCsvImportAccountRoute[]? accountRoutingOverrides = null,
        string? signAnswer = null)
    {
        using var lease = AcquireDataWriteLease();
        using var writeGate = EnterPhoneJournalStateMachine();
        RequireLocalRecords(householdId);
        RecoverLocalRecordIntent(ReadLocalRecordJournal(householdId));
        SettlePhonePreparationDependencies(householdId);
        // The revision is read after recovery and settling, so it names the same state the rows
        // are built from.
        var revision = LocalRecordsClientRevision(householdId);
        // Only diagnosis passes a sign answer; commit builds its rows with null in that place.
        var build = BuildPhoneCsvImportRows(
            householdId, csvText, sourceUrl, targetAccountId, manualMapping, manualDateFormat,
            accountRoutingOverrides, ImportSignAnswer.Parse(signAnswer));
        // The digest takes the resolved date format from the build, not the manual one, plus the
        // refusal code.
        var expectedImportReviewDigest = ComputeReviewDigest(
            csvText, sourceUrl, targetAccountId, manualMapping, build.DateFormat,
            accountRoutingOverrides, revision, build.RefusalCode, build.Rows);
        return new PhoneCsvImportDiagnosis(
            householdId,
            revision,
            expectedImportReviewDigest,
            build.MatchedPresetName,
            build.ManualMappingUsed,
            build.DateFormat,
            build.RequiresAccountRouting,
            build.MissingAccounts,
            build.Rows,
            build.Rows.Count(r => r.Status == PhoneCsvImportRowStatus.Ready),
            build.Rows.Count(r => r.Status == PhoneCsvImportRowStatus.Duplicate),
            build.Rows.Count(r => r.Status == PhoneCsvImportRowStatus.Unreadable),
            build.Rows.Count(r => r.Status == PhoneCsvImportRowStatus.AccountUnresolved),
            build.Notes,
            build.RefusalCode,
            build.RefusalMessage);
    }

    // Commits accepted rows of the CURRENT csv as one revisioned, receipt-recorded batch.
    public PhoneCsvImportCommitResult CommitPhoneCsvImport(
        Guid householdId, string expectedRevision, string expectedReviewDigest, string csvText, string? sourceUrl,
        int? targetAccountId, string[]? manualMapping, string? manualDateFormat,
        PhoneCsvImportAccountRoute[]? accountRoutingOverrides, int[] acceptedRowIndexes)
    {
        // Arguments are checked before the lease is taken, so bad requests never wait on the lock.
        ArgumentNullException.ThrowIfNull(acceptedRowIndexes);
        using var lease = AcquireDataWriteLease();
        using var writeGate = EnterPhoneJournalStateMachine();
        RequireLocalRecords(householdId);
        if (!IsLocalHash(expectedRevision)) throw new ArgumentException("Invalid expected revision.");
        if (!IsLocalHash(expectedReviewDigest)) throw new ArgumentException("Invalid expected review binding.");
        if (acceptedRowIndexes.Length == 0) throw new ArgumentException("Nothing was accepted for import.");
        // Up to 2,000 distinct indexes in any order. Example: [3, 3] is refused, while [5, 1] and
        // [1, 5] both canonicalize to "1,5".
        if (acceptedRowIndexes.Length > 2000) throw new ArgumentException("Too many accepted rows.");
        if (acceptedRowIndexes.Distinct().Count() != acceptedRowIndexes.Length)
            throw new ArgumentException("An accepted row index was repeated.");
        var journal = RecoverLocalRecordIntent(ReadLocalRecordJournal(householdId));
        SettlePhonePreparationDependencies(householdId);
        var acceptedCanonical = string.Join(",", acceptedRowIndexes.OrderBy(i => i));
        // Digest + expected revision identify the reviewed snapshot; accepted indexes only pick a subset. Legacy v1 ids still match a same-choice retry.
        var commitRequestContentSeed = CommitRequestContentSeed(
            csvText, sourceUrl, targetAccountId, manualMapping, manualDateFormat, accountRoutingOverrides, acceptedCanonical);
        var requestSeed = commitRequestContentSeed + "\0" + expectedReviewDigest + "\0" + expectedRevision;
        // The v3 id and fingerprint cover the content seed, digest and revision; the v1 forms
        // cover only digest and indexes.
        var expectedBatchRequestId = DeterministicRequestId("phone-csv-import-batch-v3\0" + requestSeed);
        var expectedBatchFingerprint = LocalRecordHash("phone-csv-import-batch-fingerprint-v3\0" + requestSeed);
        var expectedLegacyBatchRequestId = DeterministicRequestId("phone-csv-import-batch-v1\0" + expectedReviewDigest + "\0" + acceptedCanonical);
        var expectedLegacyBatchFingerprint = LocalRecordHash("phone-csv-import-batch-fingerprint-v1\0" + expectedReviewDigest + "\0" + acceptedCanonical);
        // SingleOrDefault throws if two receipts share one id.
        var receipt = journal.Receipts.SingleOrDefault(r => r.RequestId == expectedBatchRequestId);
        string expectedFP = expectedBatchFingerprint;
        // The legacy id is tried only when no v3 receipt exists, and the fingerprint it is checked
        // against switches with it.
        if (receipt is null)
        {
            receipt = journal.Receipts.SingleOrDefault(r => r.RequestId == expectedLegacyBatchRequestId);
            expectedFP = expectedLegacyBatchFingerprint;
        }
        // A matching receipt means this commit already landed, so nothing is appended. The reply
        // counts accepted indexes that the rebuilt rows mark Duplicate; out-of-range indexes are
        // ignored here instead of refused.
        if (receipt is not null)
        {
            if (receipt.Fingerprint != expectedFP)
                throw new InvalidOperationException("This import batch id was reused with different content.");
            var settled = BuildPhoneCsvImportRows(
                householdId, csvText, sourceUrl, targetAccountId, manualMapping, manualDateFormat,
                accountRoutingOverrides, null);
            var duplicates = acceptedRowIndexes.Count(index =>
                index >= 0 && index < settled.Rows.Length
                    && settled.Rows[index].Status == PhoneCsvImportRowStatus.Duplicate);
            return new PhoneCsvImportCommitResult(LocalRecordsClientRevision(householdId), 0, duplicates);
        }
        // The revision is checked only after the receipt lookup, so a retry still finds its
        // receipt after its own write has moved the revision.
        var marker = LocalRecordsRevision(householdId, null, null);
        var actualRevision = LocalRecordsClientRevision(journal, marker);
        if (actualRevision != expectedRevision)
            throw new InvalidOperationException("The records changed. Re-diagnose before importing.");
        var build = BuildPhoneCsvImportRows(
            householdId, csvText, sourceUrl, targetAccountId, manualMapping, manualDateFormat,
            accountRoutingOverrides, null);
        if (build.RefusalCode is not null)
            throw new ArgumentException("This file cannot be imported: " + build.RefusalMessage);
        // A refusal would already have thrown above, so null here matches the code the build
        // carries.
        var actualImportReviewDigest = ComputeReviewDigest(
            csvText, sourceUrl, targetAccountId, manualMapping, build.DateFormat,
            accountRoutingOverrides, actualRevision, null, build.Rows);
        if (!string.Equals(actualImportReviewDigest, expectedReviewDigest, StringComparison.Ordinal))
            throw new InvalidOperationException("The reviewed file, mapping, routing, or records changed. Re-diagnose before importing.");
        // ToDictionary throws if two accounts share an id.
        var accounts = LoadAccountsFromFlatFile().ToDictionary(a => a.AccountId);
        var toAppend = new List<LedgerTransaction>();
        var skipped = 0;
        // Every row is validated before anything is written, so one bad index aborts the whole
        // batch. Ids are assigned later in the caller's index order, not sorted order.
        foreach (var i in acceptedRowIndexes)
        {
            if (i < 0 || i >= build.Rows.Length) throw new ArgumentException("An accepted row index is out of range.");
            var row = build.Rows[i];
            if (row.Status == PhoneCsvImportRowStatus.Duplicate) { skipped++; continue; }
            if (row.Status != PhoneCsvImportRowStatus.Ready)
                throw new ArgumentException($"Row {i} is not importable ({row.Status}). Re-diagnose and only accept importable rows.");
            // The destination must exist in the loaded accounts and not be closed.
            if (row.AccountId is not int destination || !accounts.TryGetValue(destination, out var account) || account.Closed)
                throw new ArgumentException($"Row {i} has no open destination account.");
            // Row dates from the build are parsed only as yyyy-MM-dd.
            var date = ParsePhoneCsvImportDate(row.Date, "yyyy-MM-dd") ?? throw new ArgumentException($"Row {i} has an unreadable date.");
            // Re-read the diagnosis's own canonical amount string; the value itself never round-trips through the facade.
            if (!decimal.TryParse(row.Amount,
                    System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint,
                    System.Globalization.CultureInfo.InvariantCulture, out var amount)
                    || LocalAmount(amount) != row.Amount)
                throw new ArgumentException($"Row {i} has an invalid canonical amount.");
            toAppend.Add(new LedgerTransaction
            {
                AccountId = destination,
                AccountName = account.AccountName,
                Date = date,
                Amount = amount,
                Payee = row.Payee,
                Description = row.Description,
                Notes = row.Notes,
                Source = "phone-csv-import"
            });
        }
        // When every accepted row is a duplicate, no ledger write and no receipt happen, and the
        // current revision is returned.
        if (toAppend.Count == 0)
            return new PhoneCsvImportCommitResult(actualRevision, 0, skipped);
        var preserved = LoadLedgerTransactions();
        // New ids continue from the next id computed over both the journal and the existing
        // ledger, in steps of one.
        var nextId = PhoneNextTransactionId(journal, preserved);
        foreach (var t in toAppend) t.TransactionId = nextId++;
        // The whole ledger is rewritten, existing rows first, and its UTF-8 size is held to the
        // same 8 MiB used for record files in LoadPhoneCapacity.
        var ledger = WorkbenchLedgerCsvText(preserved.Concat(toAppend).ToList());
        if (Encoding.UTF8.GetByteCount(ledger) > 8388608)
            throw PhoneCapacityFull(PhoneCapacityLimit.RecordFile);
        // The intent carries the current revision marker and the revision transactions.csv will
        // have once written with this text.
        var intent = new LocalRecordIntent(
            marker, LocalRecordsRevision(householdId, "transactions.csv", ledger),
            "transactions.csv", ledger, null);
        // The receipt is always stored under the v3 id, even when a legacy id was looked up.
        journal.Receipts.Add(new LocalRecordReceipt(expectedBatchRequestId, expectedBatchFingerprint, intent));
        // Saving the journal first and then recovering it applies the ledger write recorded with
        // the receipt.
        RecoverLocalRecordIntent(SaveLocalRecordJournal(journal));
        // The revision is read again because the write changed it.
        return new PhoneCsvImportCommitResult(LocalRecordsClientRevision(householdId), toAppend.Count, skipped);
    }

    /// <summary>
    /// Builds a result with no rows, date format "auto", and only the refusal code and message set;
    /// diagnosis reports it and commit throws on it.
    /// </summary>
    private static PhoneCsvImportBuild Refuse(string code, string message)
    {
        var empty = Array.Empty<PhoneCsvImportRow>();
        return new PhoneCsvImportBuild(empty, null, false, "auto", false, [], [], code, message);
    }

    // A commit cannot carry a client request id, so its batch id is derived from its content, the reviewed file and
    // the settled records: the same attempt regenerates the same id after a lost reply, and every other attempt —
    // another file, row choice, mapping, routing, or a newer revision — is a different id.
    private static Guid DeterministicRequestId(string seed) =>
        new(SHA256.HashData(Encoding.UTF8.GetBytes(seed)).AsSpan(0, 16));

    // Covers every input that decides which rows are offered and the routing flag.
    private static string ComputeReviewDigest(string csvText, string? sourceUrl, int? targetAccountId,
        string[]? manualMapping, string dateFormat, PhoneCsvImportAccountRoute[]? routingOverrides, string revision, string? refusalCode,
        PhoneCsvImportRow[] rows)
    {
        // The CSV enters as a hex SHA-256 hash of its UTF-8 text, so the seed stays short for any
        // file size.
        var sourceHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(csvText)));
        // Unit-separator (\x1f) and record-separator (\x1e) delimiters keep fields apart, and
        // "\0none" keeps an absent mapping distinct from an empty one.
        var mapping = manualMapping is null ? "\0none" : string.Join('\x1f', manualMapping);
        // Overrides are sorted by source name in ordinal order, so two requests listing the same
        // routes in a different order give the same digest.
        var routing = routingOverrides is null
            ? "\0none"
            : string.Join('\x1e', routingOverrides.OrderBy(r => r.SourceAccountName, StringComparer.Ordinal)
                .Select(r => r.SourceAccountName + "\x1f" + r.AccountId.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        // Each row adds its status and reason, so a row that becomes a duplicate or loses its
        // account after diagnosis changes the digest.
        var rowSeed = string.Join('\x1e', rows.Select(r => string.Join('\x1f',
            r.RowIndex.ToString(System.Globalization.CultureInfo.InvariantCulture), r.Date, r.Payee, r.Description,
            r.Amount, r.SourceCategory, r.Notes, r.AccountName,
            r.AccountId?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "\0null", r.Status.ToString(),
            r.StatusReason ?? "")));
        var seed = string.Join('\x1f',
            "phone-csv-import-review-v1", sourceHash, sourceUrl ?? "\0null",
            targetAccountId?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "\0null",
            mapping, dateFormat, routing, revision,
            refusalCode ?? "\0none", rowSeed);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(seed)));
    }

    // Normalizes occurrence order; manual/date/routing: any change changes the id (refresh after Diagnose).
    private static string CommitRequestContentSeed(string csvText, string? sourceUrl, int? targetAccountId,
        string[]? manualMapping, string? manualDateFormat, PhoneCsvImportAccountRoute[]? routingOverrides,
        string sortedIndexes)
    {
        // Unlike the review digest, this seed uses the manual date format as given and the sorted
        // accepted indexes, with no revision or rows.
        var csvHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(csvText)));
        var mapping = manualMapping is null ? "\0none" : string.Join('\x1f', manualMapping);
        var routing = routingOverrides is null
            ? "\0none"
            : string.Join('\x1e', routingOverrides.OrderBy(r => r.SourceAccountName, StringComparer.Ordinal)
                .Select(r => r.SourceAccountName + "\x1f" + r.AccountId.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        return string.Join('\x1f', "phone-csv-import-commit-request-v1", csvHash, sourceUrl ?? "\0null",
            targetAccountId?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "\0null",
            mapping, manualDateFormat ?? "\0null", routing, sortedIndexes);
    }
}
