/*
 * Manages receipt files linked to outgoing ledger transactions. It keeps a JSON register of
 * receipt records and stores one blob file per receipt, named by record id and content type. Each
 * operation that changes records takes a data write lease and validates a short-lived intent. The
 * intent's transaction revision and receipt-list revision (a SHA-256 over that transaction's
 * sorted register entries) must still match what the form saw. A record starts as pending, becomes
 * attached once its blob is written and verified, and becomes retained when detached or replaced.
 * It becomes removing and then removed on deletion, or missing when the owner declares no receipt.
 * Register reads go through ParseExpenseReceiptStore, and register writes go through
 * WriteExpenseReceiptStore.
 */
using System.Text;
using System.Globalization;
using System.IO.Compression;
using System.Text.Json;
using ZenviVia.FinanceCore;

using ZenviVia.Core;

namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>
    /// Adds the chosen year's attached and declared-missing receipts to the accountant zip, with a
    /// CSV index and a README. It writes nothing when there is no register file or no matching
    /// receipt.
    /// </summary>
    private void AddDirectReceiptFilesToAccountantPack(ZipArchive zip, int year)
    {
        // Returns before taking the lease, so a ledger that never used receipts adds no receipt
        // entries to the pack.
        if (!DataFileExists(ExpenseReceiptStoreFile)) return;
        using var _ = AcquireDataWriteLease();
        RequireExpenseReceiptOwner();
        // Only expenses in the year's report period are keyed here, so receipts on other years'
        // transactions fall out at the filter below.
        var expenses = LoadReceiptCheckExpenses(BusinessReportPeriod.ForYear(year)).Transactions.ToDictionary(e => e.TransactionId);
        IReadOnlyList<ExpenseReceipt> all;
        // A damaged register must not stop the pack from being built. The README replaces the
        // receipt files and the method returns normally.
        try { all = ReadExpenseReceiptStore().Receipts.Where(ExpenseReceiptBelongsToCurrentLedger).ToArray(); }
        catch (Exception ex) when (ex is InvalidDataException or JsonException)
        {
            WriteTextEntry(zip, "Receipts/README.txt", "Receipt links could not be read. No receipt files are represented as supporting these expenses. Keep a Take Your Data copy of the original register and files, and restore or repair the receipt register before relying on receipt coverage. Other bookkeeping files are included.\n");
            return;
        }
        // Pending, retained and removed records are left out. Sorting by transaction id and then
        // by ordinal id keeps the file order and CSV rows the same from one export to the next.
        var receipts = all.Where(r => expenses.ContainsKey(r.TransactionId) && r.State is "attached" or "missing")
            .OrderBy(r => r.TransactionId).ThenBy(r => r.Id, StringComparer.Ordinal).ToArray();
        if (receipts.Length == 0) return;
        var index = new StringWriter(CultureInfo.InvariantCulture);
        index.WriteLine("AttachmentId,TransactionId,ExpenseDate,Payee,BookkeepingAmount,OriginalFileName,Status,FileInPack,Sha256");
        foreach (var receipt in receipts)
        {
            var expense = expenses[receipt.TransactionId];
            var status = receipt.State == "missing" ? "Owner declared missing" : "Attached; contents and deductibility not verified";
            var inPack = "";
            // Only attached records have a blob. Declared-missing rows keep an empty FileInPack
            // column.
            if (receipt.State == "attached")
                try
                {
                    // Reads and checks size and hash before any zip entry is created, so a changed
                    // file is caught before it is packed.
                    var bytes = ReadExpenseReceiptBytes(receipt);
                    // The pack path reuses the stored id and extension, e.g. id "ab12…" with a
                    // content type mapped to ".pdf" gives "Receipts/ab12….pdf".
                    inPack = "Receipts/" + receipt.Id + ExpenseReceiptExtensions[receipt.ContentType];
                    using var output = zip.CreateEntry(inPack).Open(); output.Write(bytes);
                }
                catch (DataFileReadRefusedException ex) when (ex is not RequiredDataFileMissingException) { throw; }
                catch (Exception ex) when (ex is IOException or InvalidDataException or InvalidOperationException)
                { status = "Unavailable; file not included — restore or replace the receipt"; inPack = ""; }
            // Payee and original file name pass through ReceiptExportText. Amounts use invariant
            // two-decimal format, e.g. -12.5 becomes "-12.50".
            WriteCsvRow(index, [
                receipt.Id,
                receipt.TransactionId.ToString(CultureInfo.InvariantCulture),
                expense.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                ReceiptExportText(expense.Payee),
                expense.Amount.ToString("0.00", CultureInfo.InvariantCulture),
                ReceiptExportText(receipt.OriginalFileName),
                status,
                inPack,
                receipt.Sha256]);
        }
        // The index and README are written after the loop, so their status text reflects any files
        // that turned out to be unavailable.
        WriteTextEntry(zip, $"DirectReceiptAttachments-{year}.csv", index.ToString());
        WriteTextEntry(zip, "Receipts/README.txt", "These files are explicitly linked to the listed business expenses. The expense amount is the bookkeeping amount, not a verified document amount. Contents and deductibility are not verified. Declared-missing and unavailable files are identified in the index. Detached, pending and deleted-transaction files are not included. The optional dated-folder check is separate.\n");
    }

    /// <summary>
    /// Prefixes an apostrophe when the first non-blank character is =, +, - or @, so spreadsheet
    /// apps show the cell as text rather than a formula. For example, "  =SUM(A1)" becomes "'
    /// =SUM(A1)"; the original spacing is kept.
    /// </summary>
    private static string ReceiptExportText(string value)
    {
        var trimmed = value.TrimStart();
        return trimmed.Length > 0 && "=+-@".Contains(trimmed[0]) ? "'" + value : value;
    }

    /// <summary>
    /// Returns every record in every state, without a ledger or transaction filter.
    /// </summary>
    public IReadOnlyList<ExpenseReceipt> LoadExpenseReceipts()
    {
        using var _ = AcquireDataWriteLease();
        RequireExpenseReceiptOwner();
        return ReadExpenseReceiptStore().Receipts.ToArray();
    }

    /// <summary>
    /// Builds the intent a receipt form carries into later calls, valid for 15 minutes. A
    /// transactionId of 0 means the form has no transaction and uses an empty revision.
    /// </summary>
    public ExpenseReceiptIntent PrepareExpenseReceiptIntent(int transactionId, string resumeId = "")
    {
        using var _ = AcquireDataWriteLease();
        RequireExpenseReceiptOwner();
        var revision = transactionId == 0 ? "" : GetTransactionEditRevision(transactionId) ?? throw new InvalidOperationException("That transaction is no longer available.");
        var store = ReadExpenseReceiptStore();
        var id = Guid.NewGuid();
        // Resuming reuses the pending record's id as the request id, so a retried upload lands on
        // the same record instead of creating a second one.
        if (resumeId.Length > 0)
        {
            var pending = store.Receipts.SingleOrDefault(r => r.Id == resumeId && r.TransactionId == transactionId && r.State == "pending");
            if (pending is null || pending.TransactionRevision != revision || !ExpenseReceiptBelongsToCurrentLedger(pending))
                throw new InvalidOperationException("The earlier upload or its expense changed. Review it and remove the pending entry before attaching a different file.");
            id = Guid.ParseExact(pending.Id, "N");
        }
        // The receipt revision leaves out the resumed record, matching the exceptId that
        // RequireExpenseReceiptRevision uses for it during attach.
        return new(CaptureDataFolderGeneration(), transactionId, revision, ExpenseReceiptRevision(store, transactionId, resumeId), id, DateTimeOffset.UtcNow.AddMinutes(15));
    }

    /// <summary>
    /// The upload is validated before the lease is taken. The record is then written as pending,
    /// its blob is stored and read back, and the record is marked attached.
    /// </summary>
    public ExpenseReceipt AttachExpenseReceipt(ExpenseReceiptIntent intent, string originalFileName, byte[] bytes, string replacesId = "")
    {
        replacesId ??= "";
        var (safeName, contentType) = ValidateExpenseReceiptUpload(originalFileName, bytes);
        using var _ = AcquireDataWriteLease();
        ValidateExpenseReceiptIntent(intent);
        var transaction = ExpenseReceiptTransaction(intent.TransactionId);
        // Only outgoing amounts (below zero) that are not part of a transfer group can hold a
        // receipt.
        if (transaction.Amount >= 0 || !string.IsNullOrEmpty(transaction.TransferGroupId)) throw new InvalidOperationException("Choose an outgoing transaction that is not a transfer.");
        var store = ReadExpenseReceiptStore();
        var id = intent.RequestId.ToString("N");
        var fileHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes));
        // The fingerprint ties the request id to the exact upload. A retry with the same
        // transaction, name, type, bytes, replacement target and revision matches, and any
        // difference makes the reused id fail below.
        var fingerprint = ExpenseReceiptHash(string.Join('|', [intent.TransactionId.ToString(CultureInfo.InvariantCulture), safeName, contentType, fileHash, replacesId, intent.TransactionRevision]));
        var existing = store.Receipts.SingleOrDefault(r => r.Id == id);
        if (existing is not null)
        {
            if (existing.Fingerprint != fingerprint || existing.State is not ("pending" or "attached")) throw new InvalidOperationException("This upload was already used or changed. Reload before trying again.");
            if (!ExpenseReceiptBelongsToCurrentLedger(existing)) throw new InvalidOperationException("The receipt is no longer linked to this ledger. Its file is kept in retained receipts.");
            // A repeat of an attach that already finished re-verifies the stored file and returns
            // the same record, with no further writes.
            if (existing.State == "attached") { ReadExpenseReceiptBytes(existing); return existing; }
        }
        // Excludes this request's own id so that a pending record left by an earlier partial
        // attempt does not change the revision.
        RequireExpenseReceiptRevision(intent, store, id);
        // An empty replacesId gives null with no check. Otherwise the target must be an attached
        // record on the same transaction and in the current ledger.
        var previous = replacesId.Length == 0 ? null : store.Receipts.SingleOrDefault(r => r.Id == replacesId && r.TransactionId == intent.TransactionId && r.State == "attached" && ExpenseReceiptBelongsToCurrentLedger(r))
            ?? throw new InvalidOperationException("The attachment to replace changed. Reload before trying again.");
        var receipt = existing ?? new ExpenseReceipt(id, intent.TransactionId, safeName, contentType, bytes.Length, fileHash, DateTimeOffset.UtcNow, "pending", replacesId, intent.TransactionRevision, fingerprint);
        // The pending record is saved before the blob is written. If the write then fails, a retry
        // with the same intent finds the record and continues.
        if (existing is null) { AddExpenseReceiptBinding(intent); store.Receipts.Add(receipt); WriteExpenseReceiptStore(store); }
        WriteDataBytes(ExpenseReceiptBlobName(receipt), bytes);
        // Reads the blob back so that an incomplete or mismatched write throws before the record
        // is marked attached.
        ReadExpenseReceiptBytes(receipt);
        var final = receipt with { State = "attached" };
        store.Receipts[store.Receipts.FindIndex(r => r.Id == id)] = final;
        if (previous is not null)
            store.Receipts[store.Receipts.FindIndex(r => r.Id == previous.Id)] = previous with { State = "retained" };
        // A single register write marks the new record attached and the replaced one retained.
        WriteExpenseReceiptStore(store);
        return final;
    }

    /// <summary>
    /// Detaching only changes the state to retained. The blob stays on disk and can still be
    /// opened.
    /// </summary>
    public void DetachExpenseReceipt(ExpenseReceiptIntent intent, string attachmentId)
    {
        using var _ = AcquireDataWriteLease();
        ValidateExpenseReceiptIntent(intent);
        var store = ReadExpenseReceiptStore();
        RequireExpenseReceiptRevision(intent, store);
        var receipt = RequireExpenseReceiptInScope(intent, store, attachmentId);
        if (receipt.State != "attached") throw new InvalidOperationException("That file is not attached.");
        store.Receipts[store.Receipts.IndexOf(receipt)] = receipt with { State = "retained" };
        WriteExpenseReceiptStore(store);
    }

    /// <summary>
    /// Removal runs in two register writes around the blob delete. A record already marked removed
    /// returns as a no-op.
    /// </summary>
    public void RemoveExpenseReceipt(ExpenseReceiptIntent intent, string attachmentId)
    {
        using var _ = AcquireDataWriteLease();
        ValidateExpenseReceiptIntent(intent);
        var store = ReadExpenseReceiptStore();
        var receipt = RequireExpenseReceiptInScope(intent, store, attachmentId);
        if (receipt.State == "removed") return;
        // A missing record has no blob, so it is dropped from the register in one step.
        if (receipt.State == "missing") { RequireExpenseReceiptRevision(intent, store); store.Receipts.Remove(receipt); WriteExpenseReceiptStore(store); return; }
        // A record left in removing state skips the revision check, so an interrupted removal can
        // be finished.
        if (receipt.State != "removing") RequireExpenseReceiptRevision(intent, store);
        var index = store.Receipts.IndexOf(receipt);
        store.Receipts[index] = receipt with { State = "removing" };
        WriteExpenseReceiptStore(store);
        DeleteDataFile(ExpenseReceiptBlobName(receipt));
        store.Receipts[index] = receipt with { State = "removed" };
        WriteExpenseReceiptStore(store);
    }

    /// <summary>
    /// With missing true, this replaces any missing marker on the transaction with one new marker.
    /// With missing false, it only clears the markers.
    /// </summary>
    public void DeclareExpenseReceiptMissing(ExpenseReceiptIntent intent, bool missing)
    {
        using var _ = AcquireDataWriteLease();
        ValidateExpenseReceiptIntent(intent);
        var transaction = ExpenseReceiptTransaction(intent.TransactionId);
        if (transaction.Amount >= 0 || !string.IsNullOrEmpty(transaction.TransferGroupId)) throw new InvalidOperationException("Choose an outgoing transaction that is not a transfer.");
        var store = ReadExpenseReceiptStore();
        RequireExpenseReceiptRevision(intent, store);
        // The new marker would take the request id as its record id, so an id already used by an
        // upload from this form is refused.
        if (missing && store.Receipts.Any(r => r.Id == intent.RequestId.ToString("N"))) throw new InvalidOperationException("This form already started a receipt upload. Finish or remove that pending upload, then reload before recording a missing receipt.");
        // Only markers in the current ledger are cleared, so a transaction keeps at most one
        // current-ledger missing marker after this call.
        store.Receipts.RemoveAll(r => r.TransactionId == intent.TransactionId && r.State == "missing" && ExpenseReceiptBelongsToCurrentLedger(r));
        if (missing) AddExpenseReceiptBinding(intent);
        // Missing markers keep empty file fields and a size of 0, which ParseExpenseReceiptStore
        // requires for that state.
        if (missing) store.Receipts.Add(new ExpenseReceipt(intent.RequestId.ToString("N"), intent.TransactionId, "", "", 0, "", DateTimeOffset.UtcNow, "missing", "", intent.TransactionRevision, ""));
        WriteExpenseReceiptStore(store);
    }

    public (ExpenseReceipt Receipt, byte[] Bytes) OpenExpenseReceipt(ExpenseReceiptIntent intent, string attachmentId)
    {
        using var _ = AcquireDataWriteLease();
        // Opening a file does not require the transaction revision to match, so a receipt can
        // still be viewed after its transaction is edited.
        ValidateExpenseReceiptIntent(intent, false);
        var receipt = RequireExpenseReceiptInScope(intent, ReadExpenseReceiptStore(), attachmentId);
        if (receipt.State is not ("attached" or "retained")) throw new InvalidOperationException("That file has not been attached or is being removed.");
        return (receipt, ReadExpenseReceiptBytes(receipt));
    }

    /// <summary>
    /// Re-reads the register and requires the caller's record to equal the stored one, so a receipt
    /// whose state or fields changed after the export list was built is refused.
    /// </summary>
    public byte[] ReadExpenseReceiptForExport(ExpenseReceipt receipt)
    {
        using var _ = AcquireDataWriteLease();
        RequireExpenseReceiptOwner();
        if (ReadExpenseReceiptStore().Receipts.SingleOrDefault(r => r.Id == receipt.Id) != receipt || receipt.State is "removed" or "missing" or "removing")
            throw new InvalidOperationException("The receipt changed while the export was being prepared.");
        return ReadExpenseReceiptBytes(receipt);
    }

    /// <summary>
    /// A missing marker never counts as having a file. The check takes no lease and does not verify
    /// the file's hash.
    /// </summary>
    public bool ExpenseReceiptFileExists(ExpenseReceipt receipt)
        => receipt.State != "missing" && DataFileExists(ExpenseReceiptBlobName(receipt));

    /// <summary>
    /// A file counts as valid only if it is non-empty, its byte count equals the recorded size and
    /// its uppercase SHA-256 hex string matches the stored hash exactly.
    /// </summary>
    private byte[] ReadExpenseReceiptBytes(ExpenseReceipt receipt)
    {
        var bytes = ReadDataBytes(ExpenseReceiptBlobName(receipt), true);
        if (bytes.Length != receipt.SizeBytes || bytes.Length == 0 || !string.Equals(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)), receipt.Sha256, StringComparison.Ordinal))
            throw new InvalidDataException("The receipt file is missing, incomplete or changed. Restore the original file or replace it.");
        return bytes;
    }

    /// <summary>
    /// Receipt operations are refused for partner-scoped requests and while the data is
    /// encryption-locked.
    /// </summary>
    private void RequireExpenseReceiptOwner()
    {
        if (IsRequestScopedToPartner) throw new InvalidOperationException("The account holder manages receipt files.");
        if (EncryptionLocked) throw new InvalidOperationException("Unlock your data before opening receipt files.");
    }

    private void ValidateExpenseReceiptIntent(ExpenseReceiptIntent intent, bool requireTransactionRevision = true)
    {
        RequireExpenseReceiptOwner();
        // The request id must be non-empty and the expiry in the future but no more than 16
        // minutes ahead, which allows the 15 minutes set at preparation. The data folder must also
        // be unchanged since the intent captured its generation.
        if (intent.RequestId == Guid.Empty || intent.TransactionId < 0 || intent.ExpiresAtUtc <= DateTimeOffset.UtcNow || intent.ExpiresAtUtc > DateTimeOffset.UtcNow.AddMinutes(16) || DataFolderChangedSince(intent.Generation) != DataFolderChange.None)
            throw new InvalidOperationException("The receipt form expired or the data folder changed. Reload before trying again.");
        // Transaction id 0 skips this check, because such intents carry an empty revision.
        if (requireTransactionRevision && intent.TransactionId > 0 && GetTransactionEditRevision(intent.TransactionId) != intent.TransactionRevision)
            throw new InvalidOperationException("The transaction changed. Reload before trying again.");
    }

    /// <summary>
    /// Requires exactly one ledger transaction with this positive id and a current edit revision.
    /// </summary>
    private LedgerTransaction ExpenseReceiptTransaction(int transactionId)
    {
        var transactions = LoadLedgerTransactions().Where(t => t.TransactionId == transactionId).ToArray();
        if (transactionId <= 0 || transactions.Length != 1 || GetTransactionEditRevision(transactionId) is null) throw new InvalidOperationException("Choose an available transaction for the receipt.");
        return transactions[0];
    }

    private ExpenseReceipt RequireExpenseReceiptInScope(
        ExpenseReceiptIntent intent,
        ExpenseReceiptStore store,
        string id)
    {
        var receipt = store.Receipts.SingleOrDefault(r => r.Id == id) ?? throw new InvalidOperationException("That receipt is no longer available.");
        // With a transaction, the record must be on that transaction and in the current ledger.
        // Without one, only retained records or records outside the current ledger can be reached.
        var correctBinding = intent.TransactionId > 0
            ? receipt.TransactionId == intent.TransactionId
              && ExpenseReceiptBelongsToCurrentLedger(receipt)
            : receipt.State == "retained" || !ExpenseReceiptBelongsToCurrentLedger(receipt);
        if (!correctBinding)
            throw new InvalidOperationException("Reload the receipt's transaction before changing it.");
        return receipt;
    }

    /// <summary>
    /// exceptId leaves one record out of the hash, so a record the caller is still completing does
    /// not change the revision.
    /// </summary>
    private static void RequireExpenseReceiptRevision(ExpenseReceiptIntent intent, ExpenseReceiptStore store, string exceptId = "")
    {
        var revision = ExpenseReceiptRevision(store, intent.TransactionId, exceptId);
        // If this intent's own pending upload is what changed the list, the revision is recomputed
        // without that record. A form that began an upload can then still detach or remove its
        // other receipts.
        if (revision != intent.ReceiptRevision && exceptId.Length == 0 && store.Receipts.Any(r => r.Id == intent.RequestId.ToString("N") && r.TransactionId == intent.TransactionId && r.State == "pending"))
            revision = ExpenseReceiptRevision(store, intent.TransactionId, intent.RequestId.ToString("N"));
        if (revision != intent.ReceiptRevision) throw new InvalidOperationException("The receipt list changed. Reload before trying again.");
    }

    /// <summary>
    /// A transactionId of 0 hashes every record. Sorting by ordinal id makes the hash independent
    /// of list order.
    /// </summary>
    private static string ExpenseReceiptRevision(ExpenseReceiptStore store, int transactionId, string exceptId = "")
        => ExpenseReceiptHash(JsonSerializer.Serialize(store.Receipts.Where(r => (transactionId == 0 || r.TransactionId == transactionId) && r.Id != exceptId).OrderBy(r => r.Id, StringComparer.Ordinal).ToArray(), ExpenseReceiptJsonContext.Default.IReadOnlyCollectionExpenseReceipt));
    private static string ExpenseReceiptHash(string text) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    private static string ExpenseReceiptBlobName(ExpenseReceipt receipt) => "invoice-attachments/expense-receipts/" + receipt.Id + ExpenseReceiptExtensions[receipt.ContentType];
    /// <summary>
    /// Accepts only the 32-character lowercase "N" form of a non-empty GUID with a known content
    /// type, so the returned path cannot leave the receipts folder.
    /// </summary>
    public static string ExpenseReceiptStoredFileName(ExpenseReceipt receipt)
    {
        if (!Guid.TryParseExact(receipt.Id, "N", out var id) || id == Guid.Empty || receipt.Id != id.ToString("N") || !ExpenseReceiptExtensions.ContainsKey(receipt.ContentType))
            throw new InvalidDataException("The receipt file identity is invalid.");
        return ExpenseReceiptBlobName(receipt);
    }

    private ExpenseReceiptStore ReadExpenseReceiptStore()
    {
        // The register counts as new only if the file is absent both before and after the read and
        // the text is empty. A file that appears in between is parsed.
        var existed = DataFileExists(ExpenseReceiptStoreFile);
        var text = ReadDataText(ExpenseReceiptStoreFile);
        if (!existed && text.Length == 0 && !DataFileExists(ExpenseReceiptStoreFile))
            return new ExpenseReceiptStore(1, new List<ExpenseReceipt>());
        try
        {
            return ParseExpenseReceiptStore(text);
        }
        catch (JsonException ex)
        {
            // Only JSON errors are wrapped here. Validation failures from ParseExpenseReceiptStore
            // already throw InvalidDataException.
            throw new InvalidDataException("The receipt register could not be read. Restore it from a backup, or keep a Take Your Data copy before getting help.", ex);
        }
    }

    public static ExpenseReceiptStore ParseExpenseReceiptStore(string text)
    {
        // An empty or blank register is an error here. Only ReadExpenseReceiptStore substitutes an
        // empty store, and only when the file does not exist.
        if (string.IsNullOrWhiteSpace(text)) throw new InvalidDataException("The receipt register is empty. Restore it from backup.");
        using var document = JsonDocument.Parse(text);
        // Duplicate property names are checked on the parsed document before deserializing.
        RejectDuplicateRecordProperties(document.RootElement);
        var store = JsonSerializer.Deserialize(text, ExpenseReceiptJsonContext.Default.ExpenseReceiptStore) ?? throw new InvalidDataException("The receipt register is unreadable.");
        // Requires schema version 1, no null records and no two records sharing an ordinal id.
        if (store.SchemaVersion != 1 || store.Receipts is null || store.Receipts.Any(r => r is null) || store.Receipts.Select(r => r.Id).Distinct(StringComparer.Ordinal).Count() != store.Receipts.Count)
            throw new InvalidDataException("The receipt register has invalid or duplicate identities.");
        // Each record needs a canonical GUID id, a positive transaction id and a known state. Its
        // transaction revision must be SHA-256 hex of the expected length, and its fields must be
        // non-null with a set creation time. Missing markers must have empty file fields. Other
        // records need a known content type, a size from 1 byte to 15 MiB (15,728,640 bytes), a
        // valid name and hex hash and fingerprint.
        foreach (var r in store.Receipts)
            if (!Guid.TryParseExact(r.Id, "N", out var id) ||
                id == Guid.Empty ||
                r.Id != id.ToString("N") ||
                r.TransactionId <= 0 ||
                r.State is not ("pending" or "attached" or "retained" or "removing" or "removed" or "missing") ||
                r.TransactionRevision?.Length != Sha256HexLength || r.TransactionRevision.Any(c => !Uri.IsHexDigit(c)) ||
                r.Fingerprint is null || r.ReplacesId is null ||
                r.OriginalFileName is null || r.ContentType is null || r.Sha256 is null ||
                r.CreatedAtUtc == default ||
                (r.State == "missing"
                    ? (r.SizeBytes != 0 || r.OriginalFileName.Length != 0 || r.ContentType.Length != 0 || r.Sha256.Length != 0 || r.Fingerprint.Length != 0 || r.ReplacesId.Length != 0)
                    : (!ExpenseReceiptExtensions.ContainsKey(r.ContentType ?? "") || r.SizeBytes <= 0 || r.SizeBytes > 15 * 1024 * 1024 ||
                       r.Sha256?.Length != Sha256HexLength || r.Sha256.Any(c => !Uri.IsHexDigit(c)) || !ValidExpenseReceiptName(r.OriginalFileName) ||
                       r.Fingerprint.Length != Sha256HexLength || r.Fingerprint.Any(c => !Uri.IsHexDigit(c)))))
                throw new InvalidDataException("The receipt register contains an invalid attachment.");
        return store;
    }
    /// <summary>
    /// Each register write is followed by the business SQLite shadow step labelled
    /// "expense-receipts".
    /// </summary>
    private void WriteExpenseReceiptStore(ExpenseReceiptStore store)
    {
        WriteDataText(ExpenseReceiptStoreFile, JsonSerializer.Serialize(store, ExpenseReceiptJsonContext.Default.ExpenseReceiptStore));
        ShadowBusinessSqliteAfterBusinessWrite("expense-receipts");
    }
}
