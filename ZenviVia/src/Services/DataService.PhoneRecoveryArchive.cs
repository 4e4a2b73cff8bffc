/*
 * Builds and restores an encrypted, portable archive of a household's flat data files, and refuses
 * whenever the folder holds anything the archive cannot account for. CreatePhoneRecoveryArchive
 * settles the journals, checks the whole directory inventory, reads and decrypts every known
 * member and receipt attachment, seals them under the caller's 32-byte recovery key, then reopens
 * the result to validate it. StagePhoneRecoveryArchive does the reverse into an empty directory,
 * writing members gated by the archive's schema version and re-inspecting the staged store. Both
 * hold the data write lease and the journal state machine while they touch files, and every
 * plaintext buffer is zeroed once used.
 */
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using System.Globalization;
using System.Linq;
using ZenviVia.Core;

namespace ZenviVia.Services;

public partial class DataService
{
    // ---- Identity and encrypted phone recovery archive ----

    public byte[] CreatePhoneRecoveryArchive(Guid householdId, ReadOnlySpan<byte> recoveryKey)
    {
        // The key length is 32 bytes, as the message states.
        if (recoveryKey.Length != 32)
            throw new ArgumentException("Recovery key must contain 32 bytes.", nameof(recoveryKey));
        // The lease and the journal state machine are held through sealing and the round-trip
        // check below, so no writer can change the files between inspection and archiving.
        using var lease = AcquireDataWriteLease();
        using var journalStateMachine = EnterPhoneJournalStateMachine();
        InspectPhoneRecoveryStore(householdId);
        // The local record, capture and budget journals are each passed to their Recover method
        // before the second inspection, so the record revision taken into the metadata reflects
        // the state after that step.
        RecoverLocalRecordIntent(ReadLocalRecordJournal(householdId));
        var capture = RecoverCaptureIntent(ReadCaptureJournal(householdId));
        RecoverLocalBudgetIntent(ReadLocalBudgetJournal(householdId));
        var inspection = InspectPhoneRecoveryStore(householdId);
        ReconcileOrphanReceiptAttachments();
        ValidatePhoneRecoveryInventory();
        // Refuses before any member is read when the estimated backup exceeds 128 MiB (134,217,728
        // bytes).
        if (EstimatePhoneBackupBytes() > 128L * 1024 * 1024)
            throw PhoneCapacityFull(PhoneCapacityLimit.Backup);
        // Member arrays map onto PhoneRecoveryFile by offset: file members are 0 to 4, capture
        // members 5 to 8, and planning members start at 9.
        var fileMembers = new PhoneRecoveryMember[5];
        var captureMembers = new PhoneRecoveryMember[4];
        var planningMembers = new PhoneRecoveryMember[PhoneRecoveryPlanningNames.Length];
        // Collects every plaintext buffer read for the archive, attachments included, so the
        // finally block can zero all of them even if reading or sealing throws.
        var owned = new List<byte[]>();
        byte[] sealed_;
        try
        {
            for (var index = 0; index < fileMembers.Length; index++)
            {
                var present = File.Exists(Path.Combine(_dataFolder, PhoneRecoveryNames[index]));
                // An absent file gets an empty array, and the separate present flag lets the
                // archive tell a missing file from an empty one.
                var content = present ? ReadPhoneRecoveryMember(index) : [];
                owned.Add(content);
                fileMembers[index] = new PhoneRecoveryMember((PhoneRecoveryFile)index, present, content);
            }
            string? receiptsText = null;
            for (var index = 0; index < captureMembers.Length; index++)
            {
                var present = File.Exists(Path.Combine(_dataFolder, PhoneRecoveryCaptureNames[index]));
                var content = present ? ReadPhoneRecoveryCaptureMember(index) : [];
                owned.Add(content);
                captureMembers[index] = new PhoneRecoveryMember((PhoneRecoveryFile)(5 + index), present, content);
                // The third capture member is kept as text because it is the receipt CSV whose
                // attachment references drive the attachment read below.
                if (index == 2 && present)
                    receiptsText = PhoneRecoveryUtf8.GetString(content);
            }
            // With no receipt CSV the empty string skips row parsing, and then any attachment file
            // on disk fails as unreferenced.
            var attachments = ReadPhoneRecoveryAttachmentsForArchive(receiptsText ?? "", owned);
            for (var index = 0; index < planningMembers.Length; index++)
            {
                var present = DataFileExists(PhoneRecoveryPlanningNames[index]);
                var content = present ? ReadPhoneRecoveryPlanningMember(index) : [];
                owned.Add(content);
                planningMembers[index] = new PhoneRecoveryMember((PhoneRecoveryFile)(9 + index), present, content);
            }
            // The metadata gets a fresh Guid per archive, the creation time in Unix milliseconds,
            // and the record and capture revisions observed after journal recovery.
            var metadata = new PhoneRecoveryMetadata(
                Guid.NewGuid(),
                householdId,
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                inspection.RecordRevision,
                capture.Revision);
            sealed_ = PhoneRecoveryArchive.SealWithPlanning(
                metadata, fileMembers, captureMembers, planningMembers, attachments, recoveryKey);
        }
        finally
        {
            foreach (var content in owned)
                CryptographicOperations.ZeroMemory(content);
        }
        // Opens the just-sealed bytes with the same key and runs the same validation staging uses,
        // so an archive that could not be restored is never returned.
        using var opened = PhoneRecoveryArchive.Open(sealed_, recoveryKey);
        ValidatePhoneRecoveryArchiveContents(opened);
        return sealed_;
    }

    /// Cross-check the receipt CSV's attachment references against the
    /// attachment files on disk and read every referenced attachment. Every
    /// read file's bytes stay registered with the caller's owned list for
    /// clearing.
    List<PhoneRecoveryAttachment> ReadPhoneRecoveryAttachmentsForArchive(
        string receiptsCsvText,
        List<byte[]> owned)
    {
        // Maps each referenced attachment name to its receipt ID; ordinal comparison means names
        // differing only in case count as distinct.
        var referenced = new Dictionary<string, int>(StringComparer.Ordinal);
        if (receiptsCsvText.Length > 0)
        {
            var table = OwnedCsvReader.Parse(receiptsCsvText, true);
            // Both the Id and AttachmentFileName headers must exist even if no row carries an
            // attachment.
            if (!table.Headers.Contains("Id", StringComparer.Ordinal)
                || !table.Headers.Contains("AttachmentFileName", StringComparer.Ordinal))
                throw new InvalidDataException("Receipt evidence headers are invalid.");
            foreach (var row in table.Rows)
            {
                var attachmentFileName = row.GetField("AttachmentFileName") ?? "";
                // Rows with an empty attachment name have no photo and are skipped without
                // checking their ID.
                if (attachmentFileName.Length == 0)
                    continue;
                // NumberStyles.None rejects signs, spaces and separators, so only plain digits
                // parse; zero is then rejected too.
                if (!int.TryParse(row.GetField("Id"), NumberStyles.None, CultureInfo.InvariantCulture, out var receiptId)
                    || receiptId <= 0)
                    throw new InvalidDataException("Receipt evidence ID is invalid.");
                var contentType = row.GetField("ContentType") ?? "";
                RequireCanonicalReceiptAttachmentFileName(attachmentFileName, receiptId, contentType);
                // A second row naming the same file fails, keeping the mapping from file to
                // receipt one to one.
                if (!referenced.TryAdd(attachmentFileName, receiptId))
                    throw new InvalidDataException(
                        "Receipt evidence attachment reference is invalid or duplicated.");
            }
        }
        // Only names passing the safe attachment-name check are compared; others under the folder
        // are not considered here.
        var onDisk = EnumerateDataFilesRecursive(ReceiptAttachmentFolder)
            .Where(IsSafeReceiptAttachmentFileName)
            .ToHashSet(StringComparer.Ordinal);
        // The first missing name in ordinal order is reported; for example, referenced {"a", "b"}
        // with only "b" on disk reports "a", so the message is the same on every run.
        var missing = referenced.Keys.Order(StringComparer.Ordinal).FirstOrDefault(name => !onDisk.Contains(name));
        if (missing is not null)
            throw new InvalidDataException(
                "Receipt evidence attachments do not match their referencing rows: "
                + "a receipt refers to " + missing + ", and no file has exactly that name.");
        // The reverse check: a file on disk that no row references also fails, so the two sets
        // must be equal.
        var unreferenced = onDisk.Order(StringComparer.Ordinal).FirstOrDefault(name => !referenced.ContainsKey(name));
        if (unreferenced is not null)
            throw new InvalidDataException(
                "Receipt evidence attachments do not match their referencing rows: "
                + "no receipt refers to " + unreferenced + ".");
        var result = new List<PhoneRecoveryAttachment>(referenced.Count);
        foreach (var (fileName, receiptId) in referenced)
        {
            var content = ReadDataBytes(fileName);
            // Attachment bytes join the caller's owned list, so the caller's finally block clears
            // them.
            owned.Add(content);
            result.Add(new PhoneRecoveryAttachment(receiptId, fileName, content));
        }
        return result;
    }

    /// <summary>
    /// Requires a flat-file host, then authenticates and validates the whole archive before taking
    /// the lease, so a wrong key or bad content fails before anything is written.
    /// </summary>
    public PhoneRecoveryStoreInspection StagePhoneRecoveryArchive(
        ReadOnlySpan<byte> archive, ReadOnlySpan<byte> recoveryKey)
    {
        RequirePhoneRecoveryFlatFileHost();
        using var contents = PhoneRecoveryArchive.Open(archive.ToArray(), recoveryKey);
        var household = ValidatePhoneRecoveryArchiveContents(contents);
        using var lease = AcquireDataWriteLease();
        using var journalStateMachine = EnterPhoneJournalStateMachine();
        RequirePhoneRecoveryDirectory();
        // The target must be completely empty, so every file present after staging came from this
        // archive.
        if (Directory.EnumerateFileSystemEntries(_dataFolder).Any())
            throw new InvalidOperationException("Recovery staging requires an empty directory.");
        // Runs before any member is written, so every WriteDataBytes call below happens after
        // encryption is enabled and checked.
        EnableEncryption(false);
        RequireLocalHouseholdEncryption();
        for (var index = 0; index < PhoneRecoveryNames.Length; index++)
        {
            if (!contents.IsPresent((PhoneRecoveryFile)index))
                continue;
            // Each member is copied out of the archive into its own array, written, then zeroed
            // whether or not the write succeeds.
            var content = contents.GetContent((PhoneRecoveryFile)index).ToArray();
            try { WriteDataBytes(PhoneRecoveryNames[index], content); }
            finally { CryptographicOperations.ZeroMemory(content); }
        }
        // Capture members and receipt attachments exist only from schema 2 on, and planning
        // members from schema 3, so older archives restore only the groups they carry.
        if (contents.SchemaVersion >= 2)
        {
            for (var index = 0; index < PhoneRecoveryCaptureNames.Length; index++)
            {
                if (!contents.IsPresent((PhoneRecoveryFile)(5 + index)))
                    continue;
                var content = contents.GetContent((PhoneRecoveryFile)(5 + index)).ToArray();
                try { WriteDataBytes(PhoneRecoveryCaptureNames[index], content); }
                finally { CryptographicOperations.ZeroMemory(content); }
            }
            for (var index = 0; index < contents.AttachmentCount; index++)
            {
                var content = contents.AttachmentContent(index).ToArray();
                try { WriteDataBytes(contents.AttachmentFileName(index), content); }
                finally { CryptographicOperations.ZeroMemory(content); }
            }
        }
        if (contents.SchemaVersion >= 3)
        {
            for (var index = 0; index < PhoneRecoveryPlanningNames.Length; index++)
            {
                var file = (PhoneRecoveryFile)(9 + index);
                if (!contents.IsPresent(file))
                    continue;
                var content = contents.GetContent(file).ToArray();
                try { WriteDataBytes(PhoneRecoveryPlanningNames[index], content); }
                finally { CryptographicOperations.ZeroMemory(content); }
            }
        }
        // Re-inspects the staged store and requires no pending request, the archived record
        // revision and the same household; capture state is compared only from schema 2.
        var staged = InspectPhoneRecoveryStore(household.HouseholdId);
        if (staged.HasPendingRequest
            || staged.RecordRevision != contents.Metadata.RecordRevision
            || staged.Household != household
            // A schema-1 archive predates capture replay, so its capture
            // state is not compared.
            || (contents.SchemaVersion >= 2
                && (staged.HasPendingCaptureRequest
                    || staged.CaptureRevision != contents.Metadata.CaptureRevision)))
            throw new InvalidDataException("Staged records do not match the authenticated archive.");
        // Reads the staged data back through the regular loaders, gated by the same schema levels
        // as the writes above.
        LocalRecordsSnapshot(household.HouseholdId, 0);
        if (contents.SchemaVersion >= 2)
        {
            LoadLocalNotes(household.HouseholdId);
            LoadLocalMileage(household.HouseholdId);
            LoadLocalReceipts(household.HouseholdId);
        }
        if (contents.SchemaVersion >= 3)
        {
            LoadCategories();
            LoadStoredBudgetMonthRows();
            LoadScheduleCIdentity();
        }
        return staged;
    }

    private void RequirePhoneRecoveryDirectory()
    {
        // The data folder must be an absolute path to an existing directory that is not itself a
        // reparse point.
        if (!Path.IsPathFullyQualified(_dataFolder) || !Directory.Exists(_dataFolder)
            || (File.GetAttributes(_dataFolder) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("Recovery requires an existing native-owned directory.");
    }

    /// Phone recovery reasons about flat household files only; refuse hosts
    /// that read or write through SQLite.
    private void RequirePhoneRecoveryFlatFileHost()
    {
        // Any of the three SQLite switches being on is enough to refuse.
        if (_businessSqliteReadPathEnabled || _personalSqliteReadPathEnabled
            || _personalSqliteShadowWriteEnabled)
            throw new InvalidOperationException(
                "Recovery requires the native flat-file household host.");
    }

    static void RequirePhoneRecoveryRegularFile(string path)
    {
        // Directories and reparse points are both refused, so links and nested folders cannot pass
        // as members.
        var attributes = File.GetAttributes(path);
        if ((attributes & (FileAttributes.Directory
            | FileAttributes.ReparsePoint)) != 0)
            throw new InvalidDataException("Recovery inventory contains a directory or link.");
    }

    /// A recovery archive must account for every file in the user-visible
    /// directory, not merely for the names BrimeMex knows how to read. Any
    /// unrecognised file means the schema cannot yet prove that preserving or
    /// restoring it is complete; every tolerated extra file is read in full.
    void ValidatePhoneRecoveryInventory()
    {
        // Every top-level entry is checked; the only folder allowed is the receipt attachment
        // folder, which is walked entry by entry.
        RequirePhoneRecoveryDirectory();
        var known = PhoneRecoveryNames
            .Concat(PhoneRecoveryCaptureNames)
            .Concat(PhoneRecoveryPlanningNames)
            .ToArray();
        foreach (var path in Directory.EnumerateFileSystemEntries(_dataFolder))
        {
            var name = Path.GetFileName(path);
            // Receipt photos saved through BrimeMex live under one
            // recognised folder and are checked per file: every member must
            // be one BrimeMex writes there — canonical, or a save it
            // interrupted. Any other content (a nested folder included)
            // keeps recovery refused.
            if (name == ReceiptAttachmentFolder && (File.GetAttributes(path) & FileAttributes.Directory) != 0)
                ValidatePhoneRecoveryAttachmentSubtree(path);
            else
            {
                RequirePhoneRecoveryRegularFile(path);
                // Known names and the encryption marker pass without hashing here; the known names
                // are read in full later when the archive is built.
                if (!known.Contains(name, StringComparer.Ordinal)
                    && name != "data-encryption.json")
                {
                    // An unknown name is tolerated only as the leftover of an interrupted write to
                    // a known file or the marker, or as filesystem metadata.
                    if (!known.Append("data-encryption.json")
                        .Any(target => IsAtomicWriterResidueOf(name, target))
                        && !IsPhoneRecoveryNativeMetadata(name))
                        throw new InvalidDataException(
                            "Recovery schema does not cover the complete household inventory: "
                            + name + ".");
                    // Hashing reads each tolerated extra to its end, so a file that cannot be read
                    // fails validation here rather than slipping through.
                    using var preflight = File.OpenRead(path);
                    SHA256.HashData(preflight);
                }
            }
        }
        // Both the household identity file and the encryption marker must exist, even though each
        // is optional in the loop above.
        if (!File.Exists(Path.Combine(_dataFolder, LocalHouseholdFile))
            || !File.Exists(Path.Combine(_dataFolder, "data-encryption.json")))
            throw new InvalidDataException(
                "Recovery requires canonical identity and encryption marker files.");
    }

    // Residue of an interrupted atomic write:
    // `<canonical-name>.<32-lowercase-hex-secret>.tmp`. The 32-char secret
    // and the fixed ".tmp" ending make a collision with any other
    // legitimate filename negligible.
    static bool IsAtomicWriterResidueOf(string name, string target) =>
        name.Length == target.Length + 1 + 32 + ".tmp".Length
        && name.StartsWith(target + ".", StringComparison.Ordinal)
        && name.EndsWith(".tmp", StringComparison.Ordinal)
        && name.AsSpan(target.Length + 1, 32)
            .IndexOfAnyExcept("0123456789abcdef".AsSpan()) < 0;

    // Filesystem metadata a user-visible folder can legitimately carry
    // that no BrimeMex code ever wrote: desktop.ini, Thumbs.db,
    // .DS_Store and ._ AppleDouble siblings.
    static bool IsPhoneRecoveryNativeMetadata(string name) =>
        name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)
        || name.Equals("Thumbs.db", StringComparison.OrdinalIgnoreCase)
        || name.Equals(".DS_Store", StringComparison.OrdinalIgnoreCase)
        || name.StartsWith("._", StringComparison.Ordinal);

    // Every member of the receipt folder must be a file BrimeMex writes
    // there — canonical, or a save it interrupted — hashed for a full
    // read; unknown content or any nested folder or link fails closed.
    void ValidatePhoneRecoveryAttachmentSubtree(string directoryPath)
    {
        // The folder itself must not be a link before its entries are enumerated.
        if ((File.GetAttributes(directoryPath) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("Recovery inventory contains a directory or link.");
        foreach (var path in Directory.EnumerateFileSystemEntries(directoryPath))
        {
            var relative = Path.GetFileName(path);
            if ((File.GetAttributes(path) & (FileAttributes.Directory
                | FileAttributes.ReparsePoint)) != 0)
                throw new InvalidDataException(
                    $"Recovery inventory contains a directory or link: {ReceiptAttachmentFolder}/{relative}.");
            // Names are checked relative to the folder and are hashed only after passing the name
            // check.
            if (!IsReceiptAttachmentInventoryName(relative))
                throw new InvalidDataException(
                    "Recovery schema does not cover the complete household inventory: "
                    + $"{ReceiptAttachmentFolder}/{relative} is not a receipt photo BrimeMex saved.");
            using var preflight = File.OpenRead(path);
            SHA256.HashData(preflight);
        }
    }

    // Canonical attachments qualify through the safe attachment-name
    // grammar; interrupted saves qualify as atomic-writer residues of a
    // canonical attachment name.
    static bool IsReceiptAttachmentInventoryName(string name)
    {
        // Filesystem metadata such as Thumbs.db is accepted inside the folder as well as at the
        // top level.
        if (IsSafeReceiptAttachmentFileName(ReceiptAttachmentFolder + "/" + name)
            || IsPhoneRecoveryNativeMetadata(name))
            return true;
        // A residue needs 37 characters of suffix plus a nonempty target, so names of 37
        // characters or fewer cannot be one.
        if (name.Length <= 1 + 32 + ".tmp".Length)
            return false;
        // Strips the 37-character suffix to get the candidate target; for "r.jpg." plus 32 hex
        // plus ".tmp" (42 chars) the target is "r.jpg", which must itself be a safe attachment
        // name.
        var target = name[..^(1 + 32 + ".tmp".Length)];
        return IsAtomicWriterResidueOf(name, target)
            && IsSafeReceiptAttachmentFileName(ReceiptAttachmentFolder + "/" + target);
    }

    byte[] ReadPhoneRecoveryMember(int index)
    {
        var path = Path.Combine(_dataFolder, PhoneRecoveryNames[index]);
        RequirePhoneRecoveryRegularFile(path);
        // Member 4 allows 64 MiB of plaintext and member 0 allows 4067 bytes; every other file
        // member is bounded at 8 MiB.
        var plainMaximum = index == 4 ? 64 * 1024 * 1024 : index == 0 ? 4067
            : 8 * 1024 * 1024;
        // The encrypted bound is the plaintext bound plus 29 bytes.
        var encryptedMaximum = plainMaximum + 29;
        var info = new FileInfo(path);
        // The on-disk length is checked before reading so an oversized file is refused without
        // loading it; the length is checked again after reading in case the file changed.
        if (info.Length > encryptedMaximum)
            throw new InvalidDataException("Recovery member exceeds its limit.");
        var encrypted = DurableFile.ReadAllBytesShared(path);
        if (encrypted.Length > encryptedMaximum
            || !AesGcmEnvelope.LooksEnveloped(encrypted))
            throw new InvalidDataException("Recovery member is not a bounded encrypted file.");
        // The device's own app-data secret decrypts the store on this device.
        var plain = MaybeDecrypt(encrypted);
        try
        {
            if (plain.Length > plainMaximum)
                throw new InvalidDataException("Recovery member exceeds its limit.");
            // The character count is discarded: the bytes are run through the encoding's decoder,
            // and any exception it raises reaches the catch below, which zeroes the plaintext
            // before rethrowing.
            PhoneRecoveryUtf8.GetCharCount(plain);
            return plain;
        }
        catch
        {
            CryptographicOperations.ZeroMemory(plain);
            throw;
        }
    }

    byte[] ReadPhoneRecoveryCaptureMember(int index)
    {
        var path = Path.Combine(_dataFolder, PhoneRecoveryCaptureNames[index]);
        RequirePhoneRecoveryRegularFile(path);
        // The fourth capture member gets the larger 64 MiB budget; every
        // other capture member is bounded at 8 MiB.
        var plainMaximum = index == 3 ? 64 * 1024 * 1024 : 8 * 1024 * 1024;
        var encryptedMaximum = plainMaximum + 29;
        var info = new FileInfo(path);
        if (info.Length > encryptedMaximum)
            throw new InvalidDataException("Recovery member exceeds its limit.");
        var encrypted = DurableFile.ReadAllBytesShared(path);
        if (encrypted.Length > encryptedMaximum
            || !AesGcmEnvelope.LooksEnveloped(encrypted))
            throw new InvalidDataException("Recovery member is not a bounded encrypted file.");
        // The device's own app-data secret decrypts the store on this device.
        var plain = MaybeDecrypt(encrypted);
        try
        {
            if (plain.Length > plainMaximum)
                throw new InvalidDataException("Recovery member exceeds its limit.");
            PhoneRecoveryUtf8.GetCharCount(plain);
            return plain;
        }
        catch
        {
            CryptographicOperations.ZeroMemory(plain);
            throw;
        }
    }

    byte[] ReadPhoneRecoveryPlanningMember(int index)
    {
        var path = Path.Combine(_dataFolder, PhoneRecoveryPlanningNames[index]);
        RequirePhoneRecoveryRegularFile(path);
        // The third planning member gets the larger 64 MiB budget; the
        // others are bounded at 8 MiB.
        var plainMaximum = index == 2 ? 64 * 1024 * 1024 : 8 * 1024 * 1024;
        var encryptedMaximum = plainMaximum + 29;
        var info = new FileInfo(path);
        if (info.Length > encryptedMaximum)
            throw new InvalidDataException("Recovery member exceeds its limit.");
        var encrypted = DurableFile.ReadAllBytesShared(path);
        if (encrypted.Length > encryptedMaximum
            || !AesGcmEnvelope.LooksEnveloped(encrypted))
            throw new InvalidDataException("Recovery member is not a bounded encrypted file.");
        // The device's own app-data secret decrypts the store on this device.
        var plain = MaybeDecrypt(encrypted);
        try
        {
            if (plain.Length > plainMaximum)
                throw new InvalidDataException("Recovery member exceeds its limit.");
            PhoneRecoveryUtf8.GetCharCount(plain);
            return plain;
        }
        catch
        {
            CryptographicOperations.ZeroMemory(plain);
            throw;
        }
    }

    /// <summary>The phone household identity (local-household.json), or null when none is stored.</summary>
    private LocalHouseholdProfile? LoadLocalHousehold()
    {
        string text = ReadLocalRecordFile(LocalHouseholdFile);
        // Empty text means no identity is stored and yields null; otherwise the text is parsed as
        // UTF-8 JSON.
        return text.Length == 0 ? null : ParseLocalHouseholdProfile(Encoding.UTF8.GetBytes(text));
    }

    static LocalHouseholdProfile ParseLocalHouseholdProfile(byte[] identity)
    {
        LocalHouseholdProfile? household;
        try
        {
            // Deserialises through the source-generated context; a JsonException is rewrapped, so
            // callers see only InvalidDataException for a bad identity.
            household = JsonSerializer.Deserialize(identity, LocalRecordStorageJsonContext.Default.LocalHouseholdProfile);
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("Household identity is damaged.", ex);
        }
        // A null result or an all-empty Guid is treated as damage, the same as malformed JSON.
        if (household is null || household.HouseholdId == Guid.Empty)
            throw new InvalidDataException("Household identity is damaged.");
        return household;
    }

    static LocalHouseholdProfile ValidatePhoneRecoveryArchiveContents(
        PhoneRecoveryArchiveContents contents)
    {
        // The identity bytes are copied out for parsing and zeroed afterwards, even if parsing
        // throws.
        var identity = contents.GetContent(PhoneRecoveryFile.Household).ToArray();
        LocalHouseholdProfile household;
        try
        {
            household = ParseLocalHouseholdProfile(identity);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(identity);
        }
        // The identity inside the archive must name the same household as the sealed metadata.
        if (household.HouseholdId != contents.Metadata.HouseholdId)
            throw new InvalidDataException("Archive household does not match its identity.");
        // Record rows are the contents of members 1 to 3, decoded as UTF-8; an absent member
        // decodes as an empty string.
        var rows = Enumerable.Range(1, 3)
            .Select(index => PhoneRecoveryUtf8.GetString(
                contents.GetContent((PhoneRecoveryFile)index)))
            .ToArray();
        var journal = contents.IsPresent(PhoneRecoveryFile.RequestJournal)
            ? ParseLocalRecordJournal(
                PhoneRecoveryUtf8.GetString(contents.GetContent(PhoneRecoveryFile.RequestJournal)),
                household.HouseholdId)
            : null;
        // Categories join the revision only when the request journal is at
        // schema 2 and the category file is present.
        var categoryMutationPublished = journal?.SchemaVersion == 2
            && contents.IsPresent(PhoneRecoveryFile.Categories);
        // Recomputes the record revision from the archived rows, the presence and text of business
        // settings and retirement inputs, and the category text when it is included.
        var revision = LocalRecordsRevisionWithCategoriesFromContent(
            household.HouseholdId, rows,
            contents.IsPresent(PhoneRecoveryFile.BusinessSettings),
            PhoneRecoveryUtf8.GetString(contents.GetContent(PhoneRecoveryFile.BusinessSettings)),
            contents.IsPresent(PhoneRecoveryFile.RetirementInputs),
            PhoneRecoveryUtf8.GetString(contents.GetContent(PhoneRecoveryFile.RetirementInputs)),
            categoryMutationPublished,
            categoryMutationPublished
                ? PhoneRecoveryUtf8.GetString(contents.GetContent(PhoneRecoveryFile.Categories))
                : "");
        // The record commitment folds in each planning member's presence flag and text, so a
        // changed, added or dropped planning file changes the value compared with the metadata.
        if (PhoneRecoveryRecordCommitment(
                revision,
                Enumerable.Range(9, PhoneRecoveryPlanningNames.Length)
                    .Select(index => contents.IsPresent((PhoneRecoveryFile)index))
                    .ToArray(),
                Enumerable.Range(9, PhoneRecoveryPlanningNames.Length)
                    .Select(index => PhoneRecoveryUtf8.GetString(
                        contents.GetContent((PhoneRecoveryFile)index)))
                    .ToArray())
            != contents.Metadata.RecordRevision)
            throw new InvalidDataException("Archive record revision does not match its content.");
        if (journal is not null)
        {
            // Portable recovery carries the definitional revision only:
            // pending request history cannot move between phones.
            if (journal.Revision != revision
                || journal.Receipts.Any(r => r.Intent is not null))
                throw new InvalidDataException(
                    "Portable recovery requires settled request history.");
        }
        // Row validation runs only after the revision checks pass.
        ValidatePhoneRecoveryRows(rows);
        if (contents.SchemaVersion >= 2)
            ValidatePhoneRecoveryCaptureArchiveContents(contents, household.HouseholdId);
        if (contents.SchemaVersion >= 3)
            ValidatePhoneRecoveryPlanningArchive(contents, household.HouseholdId);
        return household;
    }

    static void ValidatePhoneRecoveryCaptureArchiveContents(
        PhoneRecoveryArchiveContents contents, Guid householdId)
    {
        // Capture rows are the contents of members 5 to 7; the third of them, index 7, is the
        // receipt CSV used below.
        var rows = Enumerable.Range(5, 3)
            .Select(index => PhoneRecoveryUtf8.GetString(
                contents.GetContent((PhoneRecoveryFile)index)))
            .ToArray();
        // The capture revision is the record hash of a JSON string array: the tag
        // "local-capture-v1", the household ID in "D" format, then the three capture rows in
        // order.
        var computed = LocalRecordHash(JsonSerializer.Serialize(
            new[] { "local-capture-v1", householdId.ToString("D") }.Concat(rows).ToArray(),
            LocalRecordStorageJsonContext.Default.StringArray));
        if (computed != contents.Metadata.CaptureRevision)
            throw new InvalidDataException("Archive capture revision does not match its content.");
        if (contents.IsPresent(PhoneRecoveryFile.CaptureJournal))
        {
            var journal = ParseCaptureJournal(
                PhoneRecoveryUtf8.GetString(contents.GetContent(PhoneRecoveryFile.CaptureJournal)), householdId);
            // A capture journal, when present, must carry the recomputed revision and no pending
            // intents.
            if (journal.Revision != computed
                || journal.Receipts.Any(r => r.Intent is not null))
                throw new InvalidDataException(
                    "Portable recovery requires settled capture request history.");
        }
        ValidatePhoneRecoveryCaptureRows(rows);
        var receiptsText = rows[2];
        // Keys pair receipt ID with file name; each value records whether an archive attachment
        // has matched it and the size the row declares.
        var referenced = new Dictionary<(int ReceiptId, string FileName), (bool Found, long Size)>();
        if (receiptsText.Length > 0)
        {
            var table = OwnedCsvReader.Parse(receiptsText, true);
            foreach (var row in table.Rows)
            {
                var attachmentFileName = row.GetField("AttachmentFileName") ?? "";
                if (attachmentFileName.Length == 0)
                    continue;
                if (!int.TryParse(row.GetField("Id"), NumberStyles.None,
                        CultureInfo.InvariantCulture, out var receiptId) || receiptId <= 0)
                    throw new InvalidDataException("Receipt evidence ID is invalid.");
                // The size must be a plain non-negative integer because NumberStyles.None allows
                // no sign.
                if (!long.TryParse(row.GetField("SizeBytes"), NumberStyles.None,
                        CultureInfo.InvariantCulture, out var sizeBytes))
                    throw new InvalidDataException("Receipt evidence size is invalid.");
                if (!referenced.TryAdd((receiptId, attachmentFileName), (false, sizeBytes)))
                    throw new InvalidDataException("Receipt evidence attachment reference is duplicated.");
            }
        }
        for (var index = 0; index < contents.AttachmentCount; index++)
        {
            var owner = contents.AttachmentReceiptId(index);
            var name = contents.AttachmentFileName(index);
            // Every archive attachment must match a row by both receipt ID and file name, appear
            // once, and be exactly the declared size.
            if (!referenced.TryGetValue((owner, name), out var current))
                throw new InvalidDataException("Archive attachment has no owning receipt row.");
            if (current.Found)
                throw new InvalidDataException("Archive attachment is duplicated.");
            if (current.Size != contents.AttachmentContent(index).Length)
                throw new InvalidDataException("Receipt evidence size does not match its attachment.");
            referenced[(owner, name)] = (true, current.Size);
        }
        // After the loop, any row still unmatched means the archive lacks an attachment it
        // references, so rows and attachments correspond one to one.
        if (referenced.Values.Any(r => !r.Found))
            throw new InvalidDataException(
                "A receipt row references an attachment the archive does not contain.");
    }
}
