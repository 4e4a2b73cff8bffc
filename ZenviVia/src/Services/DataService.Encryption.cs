/*
 * Turns encryption off, unlocks it, re-wraps its key and exports plaintext copies, and supplies
 * MaybeEncrypt and MaybeDecrypt, which seal and open file bytes with the data key held in _dek.
 * Public entry points take a data write lease, settle encryption state through
 * EnsureEncryptionInit, and then work under _encGate, so _dek, _encMode and the marker change
 * together. A second group of methods handles browser captures: it seals plaintext capture files,
 * moves captures that do not open under the key into a quarantine folder under a ".q" name, and
 * reseals quarantine files, keeping each file's last write time. Turning encryption off sets the
 * marker to "decrypting" before any file is rewritten, so an interrupted turn-off is still visible
 * on the next attempt.
 */
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using ZenviVia.Core;

namespace ZenviVia.Services;

/// <summary>
/// Data at rest, sealed with a passphrase: a passphrase-derived KEK wraps a random DEK, and the DEK AES-GCM-seals every
/// household file. Lost passphrase = lost data, by design.
///
/// This is one of DataService's partial chain files: <see cref="MaybeEncrypt"/> is the single write seam every caller goes
/// through, and the encryptable file table below is the half a second representation would have to move with it.
/// </summary>
public partial class DataService
{
    /// <summary>Opens every sealed file, rewrites it as plaintext and removes the encryption marker. A marker left in the
    /// "decrypting" state records that a turn-off may be mid-flight.</summary>
    public void DisableEncryption()
    {
        using var lease = AcquireDataWriteLease(null);
        RefuseWritesOverAnIncompleteRestore();
        // Initialization first runs with its first flag off; only a marker already left in
        // "decrypting" by an earlier turn-off reruns it with that flag on, the way UnlockData
        // calls it.
        EnsureEncryptionInit(false, false, null, false);
        var marker = ReadEncMarker();
        if (marker != null && marker.MigrationState == "decrypting")
            EnsureEncryptionInit(true, false, null, false);
        RecoverFinancialWrite();
        lock (_encGate)
        {
            // Already off: returns without touching any file, so a repeated call does nothing.
            if (_encMode == EncMode.Off)
                return;
            if (_dek == null)
                throw new InvalidOperationException("Unlock with your passphrase before turning encryption off.");
            // Files moved aside are checked before anything is opened; a non-null reason stops the
            // turn-off while every file is still sealed.
            var movedAside = InspectFilesMovedAsideUnread();
            var waitReason = WhyTurnOffWaitsForMovedFiles(movedAside);
            if (waitReason != null)
                throw new EncryptionTurnOffWaitsForMovedFileException(waitReason);
            if (_encMigrationPending)
            {
                // The marker is read again here because the initialization calls above may have
                // changed it since the first read.
                marker = ReadEncMarker();
                if (marker != null && marker.MigrationState == "decrypting")
                    throw new EncryptionChangeUnfinishedException();
            }
            var current = ReadEncMarker() ?? throw new InvalidDataException("The encryption marker is missing or invalid. Restore it from backup before turning encryption off.");
            // During a recorded migration, a file that does not open under _dek may still be one
            // listed in the seal-as-is record; such a file is kept as it is rather than failing
            // the turn-off.
            bool migrating = EncMarker.IsMigrating(current.MigrationState);
            HashSet<string>? sealAsIsRecord = null;
            var keptAsIs = new List<string>();
            var opened = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            // Every sealed file is opened into memory before anything is written, so one file that
            // fails to open leaves all files and the marker unchanged.
            foreach (var file in EncryptableFiles())
            {
                var path = DataPath(file);
                if (!File.Exists(path))
                    continue;
                var stored = DurableFile.ReadAllBytesShared(path);
                // Bytes that do not begin with the envelope version byte are plaintext already and
                // are left alone.
                if (!AesGcmEnvelope.BeginsWithVersionByte(stored))
                    continue;
                if (migrating && !OpensUnder(_dek, stored))
                {
                    // The record is read at most once, and only when some file fails to open under
                    // _dek.
                    sealAsIsRecord ??= ReadSealAsIsRecord(_dek);
                    var entry = SealAsIsEntry(file, stored);
                    if (sealAsIsRecord.Contains(entry))
                    {
                        keptAsIs.Add(entry);
                        continue;
                    }
                }
                try
                {
                    opened[file] = MaybeDecrypt(stored);
                }
                catch (InvalidDataException)
                {
                    // The stop notes which file blocked the change, with the DoesNotOpen cause; at
                    // this point the marker has not been changed yet.
                    _encMigrationStoppedOn = new EncryptionMigrationStop(file, EncryptionMigrationStopCause.DoesNotOpen, (string?)null, false);
                    throw;
                }
            }
            var clutter = OpenSealedClutterLocked(_dek);
            var movedCopies = OpenMovedCopiesLocked(movedAside);
            // The record is written under _dek before the marker changes. It lists opened files
            // whose plaintext itself begins with the version byte (written plain, they would still
            // pass BeginsWithVersionByte), the files kept as they are, the clutter and the moved
            // copies.
            WriteSealAsIsRecord(_dek, new[] { SealedClutterRecordVersion }
                .Concat(opened.Where(kv => AesGcmEnvelope.BeginsWithVersionByte(kv.Value)).Select(kv => SealAsIsEntry(kv.Key, kv.Value))
                    .Concat(keptAsIs)
                    .Concat(clutter.Select(kv => SealedClutterEntry(kv.Key, kv.Value)))
                    .Concat(movedCopies.Select(m => MovedCopyEntry(m.Item2, m.Item3)))));
            // The marker moves to "decrypting" and the pending flag is set before the first
            // plaintext write; if the process stops after this point, the checks at the top of
            // this method see that state.
            current.MigrationState = "decrypting";
            WriteEncMarker(current);
            _encMigrationPending = true;
            var rewrittenMoved = new List<(string, byte[])>();
            try
            {
                foreach (var moved in movedCopies)
                {
                    // Moved copies are rewritten first, each write guarded by
                    // RequireMovedCopyForRewrite with the copy's fourth and fifth tuple items.
                    // Each rewritten path is noted so that a failure can seal it again.
                    DurableFile.WriteAllBytesAtomic(moved.Item1, moved.Item3, () => RequireMovedCopyForRewrite(moved.Item1, moved.Item4, moved.Item5));
                    rewrittenMoved.Add((moved.Item1, moved.Item3));
                    RefreshCustodyFingerprint(moved.Item1);
                }
                // The checkpoint hook is called only when one is set, after the moved copies are
                // plain and before the household files are rewritten.
                TurnOffCheckpoint?.Invoke("moved-copies-plain");
                foreach (var entry in opened)
                {
                    // Quarantine files keep the write time they had before the rewrite; other
                    // files take the time of the new write, and the default value is not used for
                    // them.
                    DateTime keptWriteTime = IsQuarantinePath(entry.Key) ? File.GetLastWriteTimeUtc(DataPath(entry.Key)) : default;
                    WriteRawAtomic(entry.Key, entry.Value, false);
                    if (IsQuarantinePath(entry.Key))
                        KeepWriteTime(DataPath(entry.Key), keptWriteTime);
                }
                foreach (var entry in clutter)
                    WriteRawAtomic(entry.Key, entry.Value, false);
                // The marker is deleted only after every file has been written plain; until then
                // the state on disk still says encryption is on.
                DeleteEncMarker();
            }
            catch (Exception exc) when (exc is IOException or UnauthorizedAccessException or EncryptionTurnOffWaitsForMovedFileException)
            {
                // On I/O, access or moved-file errors, moved copies already written plain are
                // sealed again. Any that stay plain are reported in a wrapping exception;
                // otherwise the first error is rethrown. The marker stays in "decrypting".
                var leftPlain = SealMovedCopiesAgain(rewrittenMoved);
                if (leftPlain.Count > 0)
                    throw new EncryptionTurnOffLeftMovedCopyPlainException(leftPlain, exc);
                throw;
            }
            // Runs only after a complete rewrite: the record and the custody data are removed, the
            // key is dropped, the mode becomes Off, and the SQLite shadows and the read snapshot
            // cache are cleared so that nothing keeps data read under the old key.
            DeleteSealAsIsRecord();
            DeleteMovedAsideCustody();
            _dek = null;
            _encMode = EncMode.Off;
            _encInitialized = true;
            _encMigrationPending = false;
            DeleteBusinessSqliteShadowIfExists();
            DeletePersonalSqliteShadowIfExists();
            InvalidatePersonalSqliteReadSnapshotCache();
        }
    }

    /// <summary>Unwraps the data key with the passphrase. False when the passphrase does not open the marker's envelope.</summary>
    public bool UnlockData(string passphrase)
    {
        using var lease = AcquireDataWriteLease(null);
        EnsureEncryptionInit(true, false, null, false);
        lock (_encGate)
        {
            // Outside passphrase mode the passphrase is not checked: the result only says whether
            // a key is held, so Off with no key gives false.
            if (_encMode != EncMode.Passphrase)
                return _dek != null;
            // Already unlocked: returns true without checking this passphrase, but first finishes
            // the migration of an enabled marker.
            if (_dek != null)
            {
                var held = ReadEncMarker();
                if (held != null && held.Enabled)
                    CompleteEncryptionMigration(held, false);
                return true;
            }
            var marker = ReadEncMarker();
            if (marker == null)
                return false;
            byte[] dek;
            try
            {
                // The salt and the wrapped key are stored in the marker as base64. A wrong
                // passphrase derives a different KEK, the AES-GCM tag check fails, and the
                // resulting CryptographicException becomes false.
                dek = AesGcmEnvelope.Decrypt(DeriveKek(passphrase, Convert.FromBase64String(marker.SaltB64)), Convert.FromBase64String(marker.WrappedDek));
            }
            catch (CryptographicException)
            {
                return false;
            }
            // The key is set before CompleteEncryptionMigration runs, so the migration can open
            // and seal files with it.
            _dek = dek;
            CompleteEncryptionMigration(marker, false);
            InvalidatePersonalSqliteReadSnapshotCache();
            return true;
        }
    }

    /// <summary>Re-wraps the same data key under a new passphrase and a fresh salt, once the current passphrase is proven.</summary>
    public bool ChangePassphrase(string current, string newPassphrase)
    {
        using var lease = AcquireDataWriteLease(null);
        RefuseWritesOverAnIncompleteRestore();
        EnsureEncryptionInit(true, false, null, false);
        lock (_encGate)
        {
            // Only an unlocked passphrase household can change its passphrase; any other state
            // returns false without reading the marker.
            if (_encMode != EncMode.Passphrase || _dek == null)
                return false;
            var marker = ReadEncMarker();
            if (marker == null)
                return false;
            try
            {
                // The current passphrase must unwrap the marker to exactly the key held in memory.
                // Any failure on the way, including bad base64 in the marker, returns false.
                if (!AesGcmEnvelope.Decrypt(DeriveKek(current, Convert.FromBase64String(marker.SaltB64)), Convert.FromBase64String(marker.WrappedDek)).AsSpan().SequenceEqual(_dek))
                    return false;
            }
            catch
            {
                return false;
            }
            // The data key itself stays the same, so only the marker is rewritten and no data file
            // has to be sealed again.
            var salt = RandomNumberGenerator.GetBytes(16);
            var kek = DeriveKek(newPassphrase, salt);
            marker.SaltB64 = Convert.ToBase64String(salt);
            marker.WrappedDek = Convert.ToBase64String(AesGcmEnvelope.Encrypt(kek, _dek));
            WriteEncMarker(marker);
            return true;
        }
    }

    /// <summary>Writes a plaintext copy of every encryptable file (and the sealed clutter) into "decrypted-export" under the
    /// data folder; returns that folder and the number of files written.</summary>
    public (string, int) ExportDecryptedCopy()
    {
        using var lease = AcquireDataWriteLease(null);
        RefuseWritesOverAnIncompleteRestore();
        EnsureEncryptionInit(true, false, null, false);
        lock (_encGate)
        {
            // In Off mode there is no key, and the export copies files as they are stored.
            if (_encMode != EncMode.Off && _dek == null)
                throw new InvalidOperationException("Unlock with your passphrase before exporting.");
            // Clutter is exported only when a key is held to open it.
            var clutter = _dek != null ? OpenSealedClutterLocked(_dek) : null;
            var exportFolder = Path.Combine(_dataFolder, "decrypted-export");
            // The export folder sits in the data folder and is not cleared first; files of the
            // same name are overwritten by WriteAllBytes.
            Directory.CreateDirectory(exportFolder);
            int written = 0;
            foreach (var file in EncryptableFiles())
            {
                var target = Path.Combine(exportFolder, file);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // The count includes clutter entries: for example, three encryptable files and two
                // clutter entries return 5.
                File.WriteAllBytes(target, ReadDataBytes(file));
                written++;
            }
            if (clutter != null)
            {
                foreach (var (name, bytes) in clutter)
                {
                    var target = Path.Combine(exportFolder, name);
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    File.WriteAllBytes(target, bytes);
                    written++;
                }
            }
            return (exportFolder, written);
        }
    }

    private byte[] MaybeEncrypt(byte[] plaintext)
    {
        // The refusal comes before the key check, so Error mode and the locked state throw instead
        // of falling through to a plaintext write.
        RefuseUnkeyedGatewayWrite();
        var dek = _dek;
        // A null key with the refusal passed means encryption is off, and the bytes are written
        // unchanged.
        if (dek == null)
            return plaintext;
        return AesGcmEnvelope.Encrypt(dek, plaintext);
    }

    private void RefuseUnkeyedGatewayWrite()
    {
        // Error mode throws in every case: first a linked-record refusal, then whatever
        // RefuseUndeterminedEncryptionWrite throws, then the generic message.
        if (_encMode == EncMode.Error)
        {
            var linkedRecord = _markerSafetyLinkedRecord;
            if (linkedRecord != null)
                throw LinkedFinancialRecordRefusal(linkedRecord);
            RefuseUndeterminedEncryptionWrite();
            throw new InvalidOperationException("Encryption is enabled but the data key could not be loaded (corrupt marker or lost OS key). Refusing to write so encrypted data isn't overwritten with plaintext — restore from backup or fix the key.");
        }
        var dek = _dek;
        // Enabled but not unlocked: financial writes are refused until the key is loaded.
        if (_encMode != EncMode.Off && dek == null)
            throw new InvalidOperationException("Unlock data encryption in this BrimeMex Money window before changing financial data.");
    }

    private byte[] MaybeDecrypt(byte[] stored, string? textFileName = null, string? binaryFileName = null)
    {
        var dek = _dek;
        // While locked, an empty app-owned markerless text file is refused instead of being
        // returned as empty content.
        if (stored.Length == 0 && textFileName != null && IsAppOwnedMarkerlessTextName(textFileName) && dek == null && _encMode != EncMode.Off)
            throw new LockedDataReadRefusedException(textFileName);
        // Binary reads are refused whenever the data is locked, whatever their bytes hold, before
        // the content is inspected.
        if (binaryFileName != null && dek == null && _encMode != EncMode.Off)
            throw new LockedBinaryReadRefusedException(binaryFileName);
        if (!AesGcmEnvelope.BeginsWithVersionByte(stored))
            return stored;
        if (dek == null)
        {
            // Sealed bytes with no key: named text reads throw, while unnamed reads get the sealed
            // bytes back unchanged.
            if (textFileName != null)
                throw new SealedTextReadRefusedException(textFileName);
            return stored;
        }
        try
        {
            return AesGcmEnvelope.Decrypt(dek, stored);
        }
        catch (Exception exc)
        {
            // Any decryption failure comes back as InvalidDataException, the type
            // DisableEncryption catches to record which file stopped it.
            throw new InvalidDataException("An encrypted data file could not be decrypted — it may be corrupted or was written under a different key. Refusing to read it to avoid overwriting your data.", exc);
        }
    }

    private static bool IsLegacyCapturePath(string enumeratedRelativePath)
    {
        // Only folder/name paths qualify; "a/b/c.csv" splits into three parts and is rejected.
        var parts = enumeratedRelativePath.Split('/');
        return parts.Length == 2 && LegacyCaptureFileName.IsMatch(parts[1]);
    }

    public static bool IsCanonicalLegacyCaptureEntry(string rawEntryName)
    {
        var prefix = LegacyCaptureSubtree + "/";
        // The prefix comparison is ordinal, so another casing of the folder name is not canonical
        // here.
        return rawEntryName.StartsWith(prefix, StringComparison.Ordinal) && LegacyCaptureFileName.IsMatch(rawEntryName.Substring(prefix.Length));
    }

    /// <summary>True for an entry whose first segment names the capture folder in any casing, but which is not spelled the
    /// canonical way (other casing, backslashes, empty or dot segments).</summary>
    public static bool IsNonCanonicalCaptureFolderSpelling(string rawEntryName)
    {
        var segments = rawEntryName.Split('/', '\\');
        // The first segment that is neither empty nor "." is compared without case, so an entry
        // beginning "./" followed by the folder name passes this check and is then flagged because
        // it lacks the exact prefix.
        if (!string.Equals(segments.FirstOrDefault(s => s.Length > 0 && s != "."), LegacyCaptureSubtree, StringComparison.OrdinalIgnoreCase))
            return false;
        bool nonCanonical = !rawEntryName.StartsWith(LegacyCaptureSubtree + "/", StringComparison.Ordinal)
            || rawEntryName.Contains('\\')
            || segments.Skip(1).SkipLast(1).Any(s => s.Length == 0 || s == "." || s == "..");
        if (!nonCanonical)
        {
            // The last segment is checked on its own because the middle-segment test skips it; a
            // trailing empty segment is not flagged here.
            var last = segments[^1];
            nonCanonical = last == "." || last == "..";
        }
        return nonCanonical;
    }

    /// <summary>Seals browser captures left as plaintext before encryption governed the folder; returns the files touched.</summary>
    public int SealLegacyPlaintextStaging()
    {
        using var lease = AcquireDataWriteLease(null);
        EnsureEncryptionInit(false, false, null, false);
        lock (_encGate)
        {
            var dek = _dek;
            // Returns 0 without writing when encryption is off, in error, locked, or when an
            // unfinished restore is marked.
            if (_encMode == EncMode.Off || _encMode == EncMode.Error || dek == null)
                return 0;
            if (HasAccountSourceRestoreIncompleteMarker)
                return 0;
            return SealCaptureFolderLocked(dek) + SealCapturedPdfFolderLocked(dek);
        }
    }

    private int SealCaptureFolderLocked(byte[] dek)
    {
        int sealedCount = 0;
        var toQuarantine = new HashSet<string>(StringComparer.Ordinal);
        // The list is built before any write so that rewriting files does not disturb enumeration;
        // paths through links are left out.
        foreach (var file in EnumerateDataFilesRecursive(LegacyCaptureSubtree).Where(IsLinkFreeDataPath).ToList())
        {
            if (!IsLegacyCapturePath(file) || !TryReadCaptureFile(file, out var stored, out var lastWriteUtc))
                continue;
            if (!AesGcmEnvelope.BeginsWithVersionByte(stored))
            {
                // A plaintext capture is sealed in place and keeps its old write time.
                WriteRawAtomic(file, AesGcmEnvelope.Encrypt(dek, stored), false);
                KeepWriteTime(DataPath(file), lastWriteUtc);
                sealedCount++;
            }
            else if (!OpensUnder(dek, stored))
            {
                // Sealed bytes that do not open under this key send the whole capture to
                // quarantine.
                toQuarantine.Add(CaptureIdOf(file));
            }
            var id = CaptureIdOf(file);
            // A capture missing its csv or json partner that already has a member in quarantine is
            // queued as well, so its remaining members join the ones moved before.
            if (!IsTopLevelPairComplete(id) && HasQuarantinedMember(id))
                toQuarantine.Add(id);
        }
        foreach (var id in toQuarantine)
            sealedCount += QuarantineCapture(dek, id, "it does not open under this household's key");
        sealedCount += ResealQuarantineLocked(dek);
        return sealedCount;
    }

    private int ResealQuarantineLocked(byte[] dek)
    {
        int resealed = 0;
        foreach (var file in EnumerateDataFilesRecursive(ExtensionQuarantineFolder).Where(IsLinkFreeDataPath).ToList())
        {
            var parts = file.Split('/');
            // Only files three segments deep with a quarantine file name are considered.
            if (parts.Length != 3 || !QuarantineFileName.IsMatch(parts[2]))
                continue;
            var path = DataPath(file);
            byte[] stored;
            DateTime lastWriteUtc;
            try
            {
                // Size is checked before reading, so an oversize file is never loaded, and again
                // after reading in case it grew meanwhile.
                if (new FileInfo(path).Length > ExtensionCaptureMaxStoredBytes)
                    continue;
                stored = DurableFile.ReadAllBytesShared(path);
                lastWriteUtc = File.GetLastWriteTimeUtc(path);
            }
            catch (Exception exc) when (exc is FileNotFoundException or DirectoryNotFoundException)
            {
                continue;
            }
            if (stored.Length > ExtensionCaptureMaxStoredBytes)
                continue;
            // Anything that is not enveloped or does not open under this key is sealed under it;
            // bytes sealed under another key gain an outer layer rather than being opened.
            if (!AesGcmEnvelope.LooksEnveloped(stored) || !OpensUnder(dek, stored))
            {
                WriteRawAtomic(file, AesGcmEnvelope.Encrypt(dek, stored), false);
                KeepWriteTime(path, lastWriteUtc);
                resealed++;
            }
        }
        return resealed;
    }

    public static bool IsCanonicalQuarantineEntry(string rawEntryName)
    {
        var prefix = ExtensionQuarantineFolder + "/";
        return rawEntryName.StartsWith(prefix, StringComparison.Ordinal) && QuarantineFileName.IsMatch(rawEntryName.Substring(prefix.Length));
    }

    public static bool IsQuarantineFileName(string fileName) => QuarantineFileName.IsMatch(fileName);

    public bool HasQuarantinedMember(string id) =>
        CaptureMemberSuffixes.Any(suffix => File.Exists(DataPath($"{ExtensionQuarantineFolder}/{id}{suffix}.q")));

    private bool IsTopLevelPairComplete(string id) =>
        File.Exists(DataPath(LegacyCaptureSubtree + "/" + id + ".csv")) && File.Exists(DataPath(LegacyCaptureSubtree + "/" + id + ".json"));

    private static bool IsQuarantinePath(string relativePath) =>
        relativePath.StartsWith(ExtensionQuarantineFolder + "/", StringComparison.OrdinalIgnoreCase)
        && relativePath.IndexOf('/', ExtensionQuarantineFolder.Length + 1) < 0;

    private static bool IsTopLevelCapturePath(string relativePath) =>
        relativePath.StartsWith(LegacyCaptureSubtree + "/", StringComparison.OrdinalIgnoreCase) && IsLegacyCapturePath(relativePath);

    private static string CaptureIdOf(string captureRelativePath)
    {
        var name = captureRelativePath.Substring(captureRelativePath.LastIndexOf('/') + 1);
        // The id is the text before the first dot of the last segment: "folder/abc.csv" gives
        // "abc".
        return name.Substring(0, name.IndexOf('.'));
    }

    /// <summary>Reads a capture file no larger than any browser capture can be; false when it is missing or too big.</summary>
    private bool TryReadCaptureFile(string fileName, out byte[] stored, out DateTime lastWriteUtc)
    {
        stored = Array.Empty<byte>();
        lastWriteUtc = default;
        var path = DataPath(fileName);
        try
        {
            long length = new FileInfo(path).Length;
            // Oversize files are rejected before reading and logged, since no browser capture is
            // that large.
            if (length > ExtensionCaptureMaxStoredBytes)
            {
                _log?.LogWarning("Left {File} unsealed: {Length} bytes is larger than any browser capture, so it is not one", fileName, length);
                return false;
            }
            stored = DurableFile.ReadAllBytesShared(path);
            lastWriteUtc = File.GetLastWriteTimeUtc(path);
        }
        catch (Exception exc) when (exc is FileNotFoundException or DirectoryNotFoundException)
        {
            return false;
        }
        return stored.Length <= ExtensionCaptureMaxStoredBytes;
    }

    public bool QuarantineUnreadableCapture(string id)
    {
        // The id is checked by matching it with ".csv" appended before any lease or lock is taken.
        if (!LegacyCaptureFileName.IsMatch(id + ".csv"))
            return false;
        using var lease = AcquireDataWriteLease(null);
        EnsureEncryptionInit(false, false, null, false);
        lock (_encGate)
        {
            var dek = _dek;
            // In Off mode the null key is allowed through, and the capture is moved into
            // quarantine as plaintext.
            if (_encMode == EncMode.Error || (_encMode != EncMode.Off && dek == null))
                return false;
            if (HasAccountSourceRestoreIncompleteMarker)
                return false;
            return QuarantineCapture(dek, id, "its metadata is not capture metadata") > 0;
        }
    }

    /// <summary>Moves every member of a capture into the quarantine folder, sealed under the key when there is one. Nothing
    /// moves when a link sits on a path or the quarantine already keeps a different capture of that name.</summary>
    private int QuarantineCapture(byte[]? dek, string id, string reason = "it does not open under this household's key")
    {
        // Two passes: every member is checked first, so a link or a name conflict moves nothing;
        // only then are members written and their sources deleted.
        var members = new List<(string Source, string Target, byte[] Stored, DateTime LastWriteUtc, bool AlreadyKept)>();
        foreach (var suffix in CaptureMemberSuffixes)
        {
            var source = LegacyCaptureSubtree + "/" + id + suffix;
            var target = $"{ExtensionQuarantineFolder}/{id}{suffix}.q";
            if (!IsLinkFreeDataPath(source) || !IsLinkFreeDataPath(target))
            {
                _log?.LogWarning("Left browser capture {Id} where it is: a link sits on its path or the quarantine folder's", id);
                return 0;
            }
            // Members missing from the capture folder, or too large, are skipped rather than
            // stopping the move.
            if (!TryReadCaptureFile(source, out var stored, out var lastWriteUtc))
                continue;
            bool alreadyKept = false;
            if (File.Exists(DataPath(target)))
            {
                // An existing quarantine file counts as the same capture only when both open to
                // identical plaintext; it is then kept and only the source is deleted.
                if (!QuarantinedFileOpensTo(dek, target, OpenedOrAsIs(dek, stored)))
                {
                    _log?.LogWarning("Left browser capture {Id} where it is: the quarantine folder already keeps a different capture of that name", id);
                    return 0;
                }
                alreadyKept = true;
            }
            members.Add((source, target, stored, lastWriteUtc, alreadyKept));
        }
        int moved = 0;
        foreach (var member in members)
        {
            if (!member.AlreadyKept)
            {
                // Bytes that already open under the key are copied unchanged; all others are
                // sealed; with no key the bytes move as they are.
                var bytes = dek == null || (AesGcmEnvelope.LooksEnveloped(member.Stored) && OpensUnder(dek, member.Stored))
                    ? member.Stored
                    : AesGcmEnvelope.Encrypt(dek, member.Stored);
                Directory.CreateDirectory(Path.GetDirectoryName(DataPath(member.Target))!);
                WriteRawAtomic(member.Target, bytes, false);
                KeepWriteTime(DataPath(member.Target), member.LastWriteUtc);
            }
            // The source is deleted only after its quarantine copy is written, or found already
            // kept.
            File.Delete(DataPath(member.Source));
            moved++;
        }
        if (moved > 0)
            _log?.LogWarning("Quarantined browser capture {Id}: {Reason}", id, reason);
        return moved;
    }

    private static byte[] OpenedOrAsIs(byte[]? dek, byte[] stored)
    {
        // With no key, unenveloped bytes or a failed decryption, the stored bytes come back
        // unchanged, so comparisons fall back to raw bytes.
        if (dek == null || !AesGcmEnvelope.LooksEnveloped(stored))
            return stored;
        try
        {
            return AesGcmEnvelope.Decrypt(dek, stored);
        }
        catch (CryptographicException)
        {
            return stored;
        }
    }

    private bool QuarantinedFileOpensTo(byte[]? dek, string quarantined, byte[] opened)
    {
        var path = DataPath(quarantined);
        try
        {
            // An oversize, unreadable or inaccessible quarantine file counts as different, which
            // makes QuarantineCapture leave the capture where it is.
            if (new FileInfo(path).Length > ExtensionQuarantineMaxStoredBytes)
                return false;
            return OpenedOrAsIs(dek, DurableFile.ReadAllBytesShared(path)).AsSpan().SequenceEqual(opened);
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private static void KeepWriteTime(string path, DateTime lastWriteUtc)
    {
        try
        {
            // Best effort: a failure to set the time is ignored and the written file keeps its new
            // timestamp.
            File.SetLastWriteTimeUtc(path, lastWriteUtc);
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException)
        {
        }
    }

    private static bool OpensUnder(byte[] dek, byte[] stored)
    {
        try
        {
            // Only success matters here, so the opened plaintext is zeroed at once.
            CryptographicOperations.ZeroMemory(AesGcmEnvelope.Decrypt(dek, stored));
            return true;
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    private void SealContinuityAsideCopiesLocked(byte[] dek)
    {
        // Set-aside and "bad" copies of the continuity inbox that are not sealed under this key
        // are sealed.
        foreach (var file in EnumerateDataFiles("phone-continuity-inbox.json.*").Where(IsContinuityAsideCopyName).Where(IsLinkFreeDataPath))
        {
            var stored = DurableFile.ReadAllBytesShared(DataPath(file));
            if (!AesGcmEnvelope.LooksEnveloped(stored) || !OpensUnder(dek, stored))
                WriteRawAtomic(file, AesGcmEnvelope.Encrypt(dek, stored), false);
        }
    }

    internal static bool IsContinuityAsideCopyName(string fileName) =>
        fileName.StartsWith("phone-continuity-inbox.json.set-aside-", StringComparison.Ordinal)
        || fileName.StartsWith("phone-continuity-inbox.json.bad-", StringComparison.Ordinal);

    private List<string> EncryptableFiles() =>
        EncryptableGlobs.SelectMany(glob => EnumerateDataFiles(glob))
            .Concat(GatewayOwnedNamedFiles.Where(DataFileExists))
            .Concat(GatewayOwnedSubtrees.SelectMany(subtree => EnumerateDataFilesRecursive(subtree)))
            .Distinct(StringComparer.Ordinal)
            .Where(path => !IsGatewaySubtreeClutter(path))
            .Where(IsLinkFreeDataPath)
            .ToList();
}
