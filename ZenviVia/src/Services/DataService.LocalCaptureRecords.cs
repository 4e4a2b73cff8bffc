using System;
using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
#if ANDROID || IOS
using System.Runtime.InteropServices;
#endif
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using ZenviVia.FinanceCore;
using Microsoft.Data.Sqlite;

namespace ZenviVia.Services;

public partial class DataService
{
    public LocalNotesView LoadLocalNotes(Guid householdId, int offset = 0)
    {
        if (offset < 0) throw new ArgumentException("Invalid page offset.");
        using var _ = AcquireDataWriteLease();
        using var __ = EnterPhoneJournalStateMachine();
        RequireLocalCaptureRecords(householdId);
        RecoverLocalRecordIntent(ReadLocalRecordJournal(householdId));
        RecoverLocalBudgetIntent(ReadLocalBudgetJournal(householdId));
        RecoverCaptureJournalAndReconcileAttachments(householdId);
        var notes = LoadNotesFromFlatFile()
            .OrderByDescending(static n => n.Date)
            .ThenByDescending(static n => n.Id)
            .ToArray();
        var page = notes.Skip(offset).Take(LocalCapturePageSize)
            .Select(static n => new LocalNoteView(n.Id, n.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), n.Text)).ToArray();
        var hasMore = (long)offset + page.Length < notes.Length;
        return new(householdId, LocalCaptureClientRevision(householdId), page, hasMore, hasMore ? offset + page.Length : null);
    }

    public LocalMileageTripsView LoadLocalMileage(Guid householdId, int offset = 0)
    {
        if (offset < 0) throw new ArgumentException("Invalid page offset.");
        using var _ = AcquireDataWriteLease();
        using var __ = EnterPhoneJournalStateMachine();
        RequireLocalCaptureRecords(householdId);
        RecoverLocalRecordIntent(ReadLocalRecordJournal(householdId));
        RecoverLocalBudgetIntent(ReadLocalBudgetJournal(householdId));
        RecoverCaptureJournalAndReconcileAttachments(householdId);
        var trips = LoadBusinessMileageFromFlatFile()
            .OrderByDescending(static t => t.TripDate)
            .ThenByDescending(static t => t.Id)
            .ToArray();
        var page = trips.Skip(offset).Take(LocalCapturePageSize).Select(MileageTripSnapshot).ToArray();
        var hasMore = (long)offset + page.Length < trips.Length;
        return new(householdId, LocalCaptureClientRevision(householdId), page, hasMore, hasMore ? offset + page.Length : null);
    }

    public LocalReceiptsView LoadLocalReceipts(Guid householdId, int offset = 0)
    {
        if (offset < 0) throw new ArgumentException("Invalid page offset.");
        using var _ = AcquireDataWriteLease();
        using var __ = EnterPhoneJournalStateMachine();
        RequireLocalCaptureRecords(householdId);
        RecoverLocalRecordIntent(ReadLocalRecordJournal(householdId));
        RecoverLocalBudgetIntent(ReadLocalBudgetJournal(householdId));
        RecoverCaptureJournalAndReconcileAttachments(householdId);
        var receipts = LoadReceiptsFromFlatFile()
            .OrderByDescending(static r => r.Date)
            .ThenByDescending(static r => r.Id)
            .ToArray();
        var page = receipts.Skip(offset).Take(LocalCapturePageSize).Select(ReceiptSnapshot).ToArray();
        var hasMore = (long)offset + page.Length < receipts.Length;
        return new(householdId, LocalCaptureClientRevision(householdId), page, hasMore, hasMore ? offset + page.Length : null);
    }

    public void ApplyLocalCaptureRecord(LocalRecordCommand command)
    {
        ValidateLocalCaptureCommand(command);
        using var _ = AcquireDataWriteLease();
        using var __ = EnterPhoneJournalStateMachine();
        RequireLocalCaptureRecords(command.HouseholdId);
        RecoverLocalRecordIntent(ReadLocalRecordJournal(command.HouseholdId));
        RecoverLocalBudgetIntent(ReadLocalBudgetJournal(command.HouseholdId));
        var journal = RecoverCaptureJournalAndReconcileAttachments(command.HouseholdId);
        var fingerprint = LocalRecordHash(JsonSerializer.Serialize(command, LocalCaptureStorageJsonContext.Default.LocalRecordCommand));
        var existing = journal.Receipts.SingleOrDefault(r => r.RequestId == command.RequestId);
        if (existing is not null)
        {
            if (existing.Fingerprint != fingerprint) throw new InvalidOperationException("Request ID was reused with different content.");
            return;
        }
        var revision = LocalCaptureRevision(command.HouseholdId);
        if (LocalCaptureClientRevision(journal, revision) != command.ExpectedRevision)
        {
            throw new InvalidOperationException("The records changed. Reload before saving.");
        }
        string file, content;
        string? closedThrough;
        DateTime tripDate;
        void RequireOpenDate()
        {
            if (closedThrough is not null && tripDate <= ParseLocalDate(closedThrough))
                throw new PhoneSetAsidePeriodException(SetAsideClosedMessage("Mileage trips", closedThrough));
        }
        switch (command.Operation)
        {
            case "notes.create":
            case "notes.update":
            {
                var notes = LoadNotesFromFlatFile();
                if (command.Operation == "notes.update")
                {
                    var old = (notes.FirstOrDefault(n => n.Id == command.NoteId) ?? throw new ArgumentException("Choose an existing note."));
                    notes[notes.IndexOf(old)] = old with { Date = ParseLocalDate(command.Date), Text = command.Text ?? "" };
                }
                else
                {
                    if (notes.Count >= 2000) throw PhoneCapacityFull(PhoneCapacityLimit.Notes);
                    notes.Add(new(checked(notes.Select(n => n.Id).DefaultIfEmpty().Max() + 1), ParseLocalDate(command.Date), command.Text ?? ""));
                }
                file = "notes.csv"; content = NotesCsvText(notes);
                break;
            }
            case "mileage.create":
            case "mileage.update":
            {
                var trips = LoadBusinessMileageFromFlatFile().ToList();
                var miles = ParseLocalMiles(command.Miles ?? ""); tripDate = ParseLocalDate(command.Date);
                closedThrough = journal.MileageSetAsideThrough;
                if (command.Operation == "mileage.update")
                {
                    var i = trips.FindIndex(t => t.Id == command.MileageId);
                    if (i < 0) throw new ArgumentException("Choose an existing mileage trip.");
                    if (trips[i].TripDate.Date != tripDate) RequireOpenDate();
                    trips[i] = trips[i] with { TripDate = ParseLocalDate(command.Date), StartLocation = command.StartLocation ?? "", EndLocation = command.EndLocation ?? "", Purpose = command.Purpose ?? "", Miles = miles, Notes = command.Notes };
                }
                else
                {
                    if (trips.Count >= 5000) throw PhoneCapacityFull(PhoneCapacityLimit.Mileage);
                    RequireOpenDate();
                    trips.Add(new(checked(trips.Select(t => t.Id).DefaultIfEmpty().Max() + 1), ParseLocalDate(command.Date), command.StartLocation ?? "", command.EndLocation ?? "", command.Purpose ?? "", miles, command.Notes));
                }
                file = "business-mileage.csv"; content = MileageCsvText(trips);
                break;
            }
            case "receipts.update":
            {
                // The metadata-only contract: the owner's control to correct a receipt after the
                // fact, outside the phone ceilings that gate creation. Attachment and identity of
                // the receipt itself stay untouched.
                var receipts = LoadReceiptsFromFlatFile();
                var old = receipts.FirstOrDefault(r => r.Id == command.ReceiptId) ?? throw new ArgumentException("Choose an existing receipt.");
                var i = receipts.IndexOf(old);
                receipts[i] = old with
                {
                    Date = ParseLocalDate(command.Date),
                    Vendor = command.Vendor ?? "",
                    Amount = command.Amount.Length == 0 ? null : ParseLocalAmount(command.Amount),
                    Notes = command.Notes
                };
                file = "receipt-evidence.csv"; content = ReceiptsCsvText(receipts);
                break;
            }
            case "notes.setAside":
            case "mileage.setAside":
            case "receipts.setAside":
            {
                var plan = SetAsidePlanFor(command, revision);
                if (plan.Writes.Length != 1) throw new InvalidOperationException("Unsupported set-aside kind.");
                (file, content) = plan.Writes[0];
                if (command.Operation == "mileage.setAside")
                    journal = journal with { MileageSetAsideThrough = LaterSetAsideThrough(journal.MileageSetAsideThrough, plan.ClosesThrough) };
                break;
            }
            default:
                throw new ArgumentException("Unsupported capture command.");
        }
        CommitCaptureIntent(command.HouseholdId, journal, command.RequestId, fingerprint, revision, file, content);
        if (command.Operation == "receipts.setAside")
            ReconcileOrphanReceiptAttachments();
    }

    public LocalReceiptsView ApplyLocalReceiptAttachment(LocalRecordCommand command, ReadOnlySpan<byte> bytes, string contentType)
    {
        if (command.Operation != "receipts.create") throw new ArgumentException("Invalid receipt command.");
        ValidateReceiptAttachment(bytes, contentType);
        Text(command.Vendor, 0, 120);
        Text(command.Notes, 0, 500);
        ParseLocalDate(command.Date);
        if (command.Amount.Length > 0) ParseLocalAmount(command.Amount);
        if (command.RequestId == Guid.Empty || command.HouseholdId == Guid.Empty || !IsLocalHash(command.ExpectedRevision)) throw new ArgumentException("Invalid command identity or revision.");
        using var _ = AcquireDataWriteLease();
        using var __ = EnterPhoneJournalStateMachine();
        RequireLocalCaptureRecords(command.HouseholdId);
        RecoverLocalRecordIntent(ReadLocalRecordJournal(command.HouseholdId));
        RecoverLocalBudgetIntent(ReadLocalBudgetJournal(command.HouseholdId));
        var journal = RecoverCaptureJournalAndReconcileAttachments(command.HouseholdId);
        var digest = Convert.ToHexString(SHA256.HashData(bytes));
        var fingerprint = LocalRecordHash(JsonSerializer.Serialize(command, LocalCaptureStorageJsonContext.Default.LocalRecordCommand) + "|" + digest + "|" + contentType);
        var existing = journal.Receipts.SingleOrDefault(r => r.RequestId == command.RequestId);
        if (existing is not null)
        {
            if (existing.Fingerprint != fingerprint) throw new InvalidOperationException("Request ID was reused with different content.");
            // A replay answers with the first page, so the response stays bounded.
            return LoadLocalReceipts(command.HouseholdId);
        }
        var revision = LocalCaptureRevision(command.HouseholdId);
        if (LocalCaptureClientRevision(journal, revision) != command.ExpectedRevision)
        {
            throw new InvalidOperationException("The records changed. Reload before saving.");
        }
        var receipts = LoadReceiptsFromFlatFile();
        if (receipts.Count >= 5000) throw PhoneCapacityFull(PhoneCapacityLimit.Receipts);
        var id = checked(receipts.Select(r => r.Id).DefaultIfEmpty().Max() + 1);
        var attachmentFileName = CanonicalReceiptAttachmentFileName(id, contentType);
        // Refuse before writing the attachment, so nothing is created that the backup cannot hold.
        if (EstimatePhoneBackupBytes() + PhoneBackupAttachmentBytes(attachmentFileName, bytes.Length) > PhoneBackupReceiptCeiling)
        {
            throw PhoneCapacityFull(PhoneCapacityLimit.Backup);
        }
        WriteDataBytes(attachmentFileName, bytes.ToArray());
        receipts.Add(new(id, ParseLocalDate(command.Date), command.Vendor ?? "",
            command.Amount.Length == 0 ? null : ParseLocalAmount(command.Amount), command.Notes,
            attachmentFileName, contentType, bytes.Length, DateTimeOffset.UtcNow));
        var content = ReceiptsCsvText(receipts);
        CommitCaptureIntent(command.HouseholdId, journal, command.RequestId, fingerprint,
            revision, "receipt-evidence.csv", content);
        return LoadLocalReceipts(command.HouseholdId);
    }

    public (byte[] Bytes, string ContentType) ReadLocalReceiptAttachment(Guid householdId, int receiptId)
    {
        using var _ = AcquireDataWriteLease();
        using var __ = EnterPhoneJournalStateMachine();
        RequireLocalCaptureRecords(householdId);
        RecoverLocalRecordIntent(ReadLocalRecordJournal(householdId));
        RecoverLocalBudgetIntent(ReadLocalBudgetJournal(householdId));
        RecoverCaptureJournalAndReconcileAttachments(householdId);
        var receipt = LoadReceiptsFromFlatFile().FirstOrDefault(r => r.Id == receiptId)
            ?? throw new ArgumentException("Choose an existing receipt.");
        string? canonicalFileName = receipt.AttachmentFileName.Length == 0
            || !ReceiptAttachmentExtensionsByContentType.ContainsKey(receipt.ContentType)
            ? null
            : CanonicalReceiptAttachmentFileName(receipt.Id, receipt.ContentType);
        if (receipt.AttachmentFileName.Length == 0
            || receipt.AttachmentFileName != canonicalFileName
            || !DataFileExists(receipt.AttachmentFileName))
            throw new InvalidOperationException("The receipt attachment is unavailable.");
        return (ReadDataBytes(receipt.AttachmentFileName), receipt.ContentType);
    }

    private void RequireLocalCaptureRecords(Guid householdId)
    {
        RequireLocalRecords(householdId);
        foreach (var file in CaptureRecordFiles) ReadLocalRecordFile(file);
    }

    private string LocalCaptureRevision(Guid householdId, string? replacementFile = null, string? replacement = null)
    {
        var contents = new[] { "local-capture-v1", householdId.ToString("D") }
            .Concat(CaptureRecordFiles.Select(f => f == replacementFile ? replacement! : ReadLocalRecordFile(f))).ToArray();
        return LocalRecordHash(JsonSerializer.Serialize(contents, LocalRecordStorageJsonContext.Default.StringArray));
    }

    private LocalCaptureJournal ReadCaptureJournal(Guid householdId)
    {
        var content = ReadLocalRecordFile(CaptureJournalFile);
        if (content.Length == 0)
        {
            if (DataFileExists(CaptureJournalFile)) throw new InvalidDataException("Capture request history is empty.");
            if (CaptureRecordFiles.Any(DataFileExists)) throw new InvalidDataException("Capture request history is missing.");
            return new(1, householdId, LocalCaptureRevision(householdId), new(), 0, null);
        }
        return ParseCaptureJournal(content, householdId);
    }

    private static LocalCaptureJournal ParseCaptureJournal(string content, Guid householdId)
    {
        using (var document = JsonDocument.Parse(content))
        {
            RejectDuplicateRecordProperties(document.RootElement);
        }
        var journal = JsonSerializer.Deserialize(content, LocalCaptureStorageJsonContext.Default.LocalCaptureJournal)
            ?? throw new InvalidDataException("Capture request history is missing.");
        if (journal.SchemaVersion != 1 || journal.HouseholdId != householdId || !IsLocalHash(journal.Revision) ||
            journal.Receipts is null || journal.Receipts.Count > 10000 || !IsStoredCompactedCount(journal.CompactedRequests) ||
            journal.Receipts.Any(r => r is null || r.RequestId == Guid.Empty || !IsLocalHash(r.Fingerprint)) ||
            journal.Receipts.Select(r => r.RequestId).Distinct().Count() != journal.Receipts.Count ||
            journal.Receipts.Count(r => r.Intent is not null) > 1 ||
            !IsStoredSetAsideThrough(journal.MileageSetAsideThrough))
            throw new InvalidDataException("Invalid capture request history.");
        return journal;
    }

    private LocalCaptureJournal SaveCaptureJournal(LocalCaptureJournal journal)
    {
        (var receipts, var compacted) = CompactPhoneRequestHistory(
            journal.Receipts,
            journal.CompactedRequests,
            static r => r.Intent is not null);
        var next = journal with { Receipts = receipts, CompactedRequests = compacted };
        WriteDataText(CaptureJournalFile, JsonSerializer.Serialize(next, LocalCaptureStorageJsonContext.Default.LocalCaptureJournal));
        return next;
    }

    private LocalCaptureJournal RecoverCaptureIntent(LocalCaptureJournal journal)
    {
        var receipt = journal.Receipts.SingleOrDefault(r => r.Intent is not null);
        var intent = receipt?.Intent;
        if (intent is null)
        {
            if (LocalCaptureRevision(journal.HouseholdId) != journal.Revision)
            {
                throw new InvalidDataException("The captured records do not match their committed revision.");
            }
            return journal;
        }
        if (ValidateCaptureIntent(journal, intent) == intent.BeforeRevision)
        {
            WriteDataText(intent.File, intent.Content);
            InvalidateLedgerCaches();
        }
        journal.Receipts[journal.Receipts.IndexOf(receipt!)] = receipt! with { Intent = null };
        return SaveCaptureJournal(journal with { Revision = intent.AfterRevision });
    }

    private LocalCaptureJournal RecoverCaptureJournalAndReconcileAttachments(Guid householdId)
    {
        var journal = RecoverCaptureIntent(ReadCaptureJournal(householdId));
        ReconcileOrphanReceiptAttachments();
        return journal;
    }

    private void ReconcileOrphanReceiptAttachments()
    {
        var referenced = LoadReceiptsFromFlatFile().Select(r => r.AttachmentFileName).Where(name => name.Length > 0)
            .ToHashSet(StringComparer.Ordinal);
        foreach (var file in EnumerateDataFilesRecursive(ReceiptAttachmentFolder))
        {
            if (referenced.Contains(file) || !IsSafeReceiptAttachmentFileName(file))
                continue;
            try { DeleteDataFile(file); } catch { }
        }
    }

    private string ValidateCaptureIntent(LocalCaptureJournal journal, LocalCaptureIntent intent)
    {
        if (!CaptureRecordFiles.Contains(intent.File, StringComparer.Ordinal) || !IsLocalHash(intent.BeforeRevision) ||
            !IsLocalHash(intent.AfterRevision) || intent.Content is null || Encoding.UTF8.GetByteCount(intent.Content) > 8 * 1024 * 1024)
            throw new InvalidDataException("Invalid pending capture request.");
        var current = LocalCaptureRevision(journal.HouseholdId);
        if (journal.Revision != intent.BeforeRevision || (current != intent.BeforeRevision && current != intent.AfterRevision))
            throw new InvalidDataException("Pending capture request conflicts with current data.");
        if (LocalCaptureRevision(journal.HouseholdId, intent.File, intent.Content) != intent.AfterRevision)
            throw new InvalidDataException("Pending capture content does not match its revision.");
        return current;
    }

    private void CommitCaptureIntent(Guid householdId, LocalCaptureJournal journal, Guid requestId, string fingerprint, string before, string file, string content)
    {
        if (Encoding.UTF8.GetByteCount(content) > 8 * 1024 * 1024)
            throw PhoneCapacityFull(PhoneCapacityLimit.RecordFile);
        var after = LocalCaptureRevision(householdId, file, content);
        var intent = new LocalCaptureIntent(before, after, file, content);
        journal.Receipts.Add(new(requestId, fingerprint, intent));
        RecoverCaptureIntent(SaveCaptureJournal(journal));
    }

    private static void ValidateLocalCaptureCommand(LocalRecordCommand command)
    {
        if (command.RequestId == Guid.Empty || command.HouseholdId == Guid.Empty || !IsLocalHash(command.ExpectedRevision)) throw new ArgumentException("Invalid command identity or revision.");
        switch (command.Operation)
        {
            case "notes.update":
                if (command.NoteId <= 0) throw new ArgumentException("Invalid note ID.");
                Text(command.Text, 1, 2000); ParseLocalDate(command.Date);
                break;
            case "notes.create":
                Text(command.Text, 1, 2000); ParseLocalDate(command.Date);
                break;
            case "mileage.update":
                if (command.MileageId <= 0) throw new ArgumentException("Invalid mileage trip ID.");
                Text(command.StartLocation, 0, 120); Text(command.EndLocation, 0, 120); Text(command.Purpose, 0, 120); Text(command.Notes, 0, 500);
                RequireSupportedMileageYear(ParseLocalDate(command.Date)); ParseLocalMiles(command.Miles ?? "");
                break;
            case "mileage.create":
                Text(command.StartLocation, 0, 120); Text(command.EndLocation, 0, 120); Text(command.Purpose, 0, 120); Text(command.Notes, 0, 500);
                RequireSupportedMileageYear(ParseLocalDate(command.Date)); ParseLocalMiles(command.Miles ?? "");
                break;
            case "receipts.update":
                if (command.ReceiptId <= 0) throw new ArgumentException("Invalid receipt ID.");
                Text(command.Vendor, 0, 120); Text(command.Notes, 0, 500);
                ParseLocalDate(command.Date);
                if (command.Amount.Length > 0) ParseLocalAmount(command.Amount);
                break;
            case "notes.setAside":
            case "mileage.setAside":
            case "receipts.setAside":
                ParseLocalDate(command.Date);
                if (command.AccountId != 0) throw new ArgumentException("Capture items have no account.");
                if (!IsLocalHash(command.SetAsideDigest)) throw new ArgumentException("Invalid set-aside digest.");
                break;
            default:
                throw new ArgumentException("Unsupported capture command.");
        }
    }

    private static void ValidateReceiptAttachment(ReadOnlySpan<byte> bytes, string contentType)
    {
        if (bytes.Length == 0) throw new ArgumentException("Choose a photo or file to attach.");
        if (bytes.Length > 15L * 1024 * 1024)
            throw new ArgumentException("Receipt attachments must be under 15 MB.");
        if (!ReceiptAttachmentExtensionsByContentType.ContainsKey(contentType ?? ""))
            throw new ArgumentException("Attach a JPEG, PNG, HEIC, WEBP, or PDF file.");
    }

    private static string CanonicalReceiptAttachmentFileName(int receiptId, string contentType)
    {
        if (receiptId <= 0) throw new ArgumentException("Invalid receipt ID.");
        if (!ReceiptAttachmentExtensionsByContentType.TryGetValue(contentType ?? "", out var extension))
            throw new ArgumentException("Unsupported receipt content type.");
        return ReceiptAttachmentFolder + "/" + receiptId.ToString(CultureInfo.InvariantCulture) + extension;
    }

    private static void RequireCanonicalReceiptAttachmentFileName(string fileName, int receiptId, string contentType)
    {
        string canonical;
        try { canonical = CanonicalReceiptAttachmentFileName(receiptId, contentType); }
        catch (ArgumentException) { throw new InvalidDataException("Receipt evidence attachment reference is invalid."); }
        if (fileName != canonical)
            throw new InvalidDataException("Receipt evidence attachment reference is not the canonical filename for its receipt.");
    }
}
