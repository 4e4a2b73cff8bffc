using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Extensions.Logging;
using ZenviVia.Core;
using System.Security.Cryptography;
using System.Data.Common;
using Microsoft.Data.Sqlite;
using Konscious.Security.Cryptography;
using ZenviVia.Services;

namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>
    /// Stops BrimeMex waiting for the sealed copy with this name among the files it moved
    /// aside. The copy itself is left untouched: only its lines in the record of moved-aside
    /// files are removed.
    /// </summary>
    /// <param name="name">One of the names reported as waiting — a top-level name, or its parent/child text when the copy lived in a set-aside folder.</param>
    /// <exception cref="InvalidOperationException">No waiting copy has that name, so there is nothing to stop waiting for.</exception>
    public void StopWaitingForMovedAsideCopy(string name)
    {
        using var _lease = AcquireDataWriteLease();
        EnsureEncryptionInit();

        lock (_encGate)
        {
            // While encryption is off there is no custody record to wait on, so any name is
            // refused.
            var custody = _encMode == EncMode.Off ? null : CustodyWitnessLines(out _);
            var waiting = custody != null && WitnessedCopiesNotFound(custody).Any(m =>
                string.Equals(m.Name, name, StringComparison.Ordinal));
            if (!waiting)
                throw new InvalidOperationException($"BrimeMex isn't waiting to find {name}, so nothing was changed.");

            var kept = new StringBuilder();
            foreach (var line in ReadCustodyWitnessForRewrite().Split('\n'))
            {
                if (line.Length == 0) continue;
                var parsed = ParseMovedAsideLine(line);
                // Lines that fail to parse are kept as they are. Only the line whose parent and
                // name, joined by "/", equal the given name is removed.
                if (parsed is { } copy && string.Equals(copy.Parent + "/" + copy.Name, name, StringComparison.Ordinal))
                    continue;
                kept.Append(line).Append('\n');
            }
            // The record is rewritten in full and replaced atomically, so a failure leaves the old
            // record intact.
            WriteRawAtomic(MovedAsideCustodyFile, Encoding.UTF8.GetBytes(kept.ToString()));
        }
    }

    /// <summary>
    /// Removes the folder's record of moved-aside files once encryption has been turned off.
    /// </summary>
    private void DeleteMovedAsideCustody()
    {
        try
        {
            var path = DataPath(MovedAsideCustodyFile);
            // Failing to delete is only logged. Encryption is already off at this point, and a
            // leftover record is not an error here.
            if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log?.LogWarning(ex, "The record of moved-aside files could not be removed after encryption was turned off");
        }
    }

    /// <summary>
    /// Drops the record's lines for the given copies, each only if it still proves not to
    /// open under the current key. Leaves the record as it is when nothing was dropped.
    /// </summary>
    private void ReleaseCustodyOfCopiesThatDoNotOpen(IReadOnlyCollection<string> verifiedNotOpening)
    {
        // An empty set means nothing to release, so the record isn't read or rewritten.
        if (verifiedNotOpening.Count == 0) return;
        var notOpening = new HashSet<string>(verifiedNotOpening, StringComparer.Ordinal);
        try
        {
            var kept = new StringBuilder();
            bool released = false;
            foreach (var line in ReadCustodyWitnessForRewrite().Split('\n'))
            {
                if (line.Length == 0) continue;
                if (ParseMovedAsideLine(line) is { } copy &&
                    notOpening.Contains(Path.Combine(SetAsideParentPath, copy.Parent, copy.Name.Replace('/', Path.DirectorySeparatorChar))) &&
                    WitnessedCopyStillDoesNotOpen(copy))
                {
                    released = true;
                    continue;
                }
                kept.Append(line).Append('\n');
            }
            // The record is only rewritten when a line was actually dropped, to avoid needless
            // writes to it.
            if (released)
                WriteRawAtomic(MovedAsideCustodyFile, Encoding.UTF8.GetBytes(kept.ToString()));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log?.LogWarning(ex, "The record of moved-aside files could not be updated for copies that don't open under this key");
        }
    }

    /// <summary>
    /// True only when the witnessed copy is still the very file the witness fingerprinted,
    /// has a single file name, is not reached through a link, and doesn't open under the
    /// current key — checked again after reading it.
    /// </summary>
    private bool WitnessedCopyStillDoesNotOpen((string Parent, string Name, string Key, string Fingerprint) copy)
    {
        var path = Path.Combine(SetAsideParentPath, copy.Parent, copy.Name.Replace('/', Path.DirectorySeparatorChar));
        // An empty fingerprint proves nothing about which file is there, so such a line is never
        // released.
        if (copy.Fingerprint.Length == 0 || ReachedThroughALink(path) ||
            !string.Equals(FileFingerprintOrEmpty(path), copy.Fingerprint, StringComparison.Ordinal) ||
            DirectoryIdentity.LinkCountOf(path) != 1u)
            return false;

        var bytes = DurableFile.ReadAllBytesShared(path);
        // The fingerprint and link count are checked again after the read, so a file swapped in
        // while it was being read can't have its line dropped on the strength of someone else's
        // bytes.
        return _dek is not null && !OpensUnder(_dek, bytes) &&
            string.Equals(FileFingerprintOrEmpty(path), copy.Fingerprint, StringComparison.Ordinal) &&
            DirectoryIdentity.LinkCountOf(path) == 1u;
    }

    /// <summary>
    /// The key id is derived from the key with HKDF and a fixed label: 16 bytes, shown as 32 hex
    /// characters. This lets the record name a key without holding the key itself.
    /// </summary>
    private string? DataKeyIdOrNull() => _dek is null
        ? null
        : Convert.ToHexString(HKDF.DeriveKey(HashAlgorithmName.SHA256, _dek, 16,
            info: "brimemex/file-set-aside/key-id/v1"u8.ToArray()));

    /// <summary>
    /// With no key loaded, the id is the empty string, so witness lines can still be written and
    /// compared.
    /// </summary>
    private string DataKeyId() => DataKeyIdOrNull() ?? "";

    public bool CleanRestoreWouldStrandMovedCopyKey(BackupDataKey replacementKey) =>
        CleanRestoreWouldStrandMovedCopyKeyBytes(replacementKey?.Dek);

    /// <summary>
    /// As <see cref="CleanRestoreWouldStrandMovedCopyKey(BackupDataKey)"/>, and also true when
    /// a file in the set-aside folders may be sealed but doesn't open under the backup's own
    /// key, can't be read, or is reached through a link.
    /// </summary>
    public bool KeyedRestoreWouldStrandMovedCopyKey(KeyedRestoreKey replacementKey)
    {
        if (CleanRestoreWouldStrandMovedCopyKeyBytes(replacementKey.Dek))
            return true;

        lock (_encGate)
        {
            var files = FilesInMovedAsideFolders();
            // If the folders can't be listed, the answer rests on whether any set-aside folder
            // exists. That check also answers true when the parent can't be read.
            if (files is null)
                return AnyFileSetAsideFolder();

            foreach (var (_, file) in files)
            {
                if (ReachedThroughALink(file))
                    return true;                                  // could name a copy outside
                try
                {
                    var bytes = DurableFile.ReadAllBytesShared(file);
                    // Only bytes shaped like an envelope matter. A plain file strands nothing,
                    // whatever the key.
                    if (AesGcmEnvelope.MayBeEnvelope(bytes) && !OpensUnder(replacementKey.Dek, bytes))
                        return true;                              // opens under no key this supplies
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // A file that can't be read can't be shown to open under the backup's key, so
                    // it counts as stranded.
                    return true;
                }
            }
            return false;
        }
    }

    private bool CleanRestoreWouldStrandMovedCopyKeyBytes(byte[]? replacementKey)
    {
        EnsureEncryptionInit();
        lock (_encGate)
        {
            if (_encMode == EncMode.Off) return false;
            // A backup carrying the key the data is sealed under opens the sealed copies.
            if (_dek is not null && replacementKey is not null &&
                CryptographicOperations.FixedTimeEquals(_dek, replacementKey)) return false;

            var moved = InspectFilesMovedAsideUnread();
            // Anything that can't be ruled out counts: copies sealed under the current key,
            // unreadable or missing copies, unreadable records and links. Any one of these means
            // the key may be the last one that opens a copy.
            return moved.SealedCopies.Count > 0 || moved.Unreadable.Count > 0
                || moved.NotFound.Count > 0 || moved.RecordUnreadable || moved.CustodyUnreadable
                || moved.Linked.Count > 0;
        }
    }

    /// <summary>
    /// True when something between the parent of BrimeMex's data storage and this path is a
    /// link rather than the real folder or file. Anything at or under such a link can name a
    /// file anywhere on the disk, so its bytes can't be trusted.
    /// </summary>
    private bool ReachedThroughALink(string path)
    {
        var parent = Path.TrimEndingDirectorySeparator(SetAsideParentPath);
        var at = Path.TrimEndingDirectorySeparator(path);
        while (true)
        {
            // Each level from the path up to just below the set-aside parent is probed for a link.
            // The parent itself and anything above it are never checked.
            if (PathProbe.IsLink(PathProbe.Probe(at))) return true;
            var cattle = Path.GetDirectoryName(at);
            // A folder that is itself the top of a filesystem (drive, mount, share) has no
            // further parent; a rooted path that never crosses the storage's own parent
            // means the caller handed us a different place — don't guess.
            if (string.IsNullOrEmpty(cattle))
                return true;
            if (string.Equals(Path.TrimEndingDirectorySeparator(cattle), parent, StringComparison.Ordinal))
                return false;
            at = cattle;
        }
    }

    private string LinkedCopiesSentence(IReadOnlyList<string> linked)
        => string.Join(", ", linked) + " " + (linked.Count == 1 ? "is" : "are") +
           " reached through a link, which BrimeMex doesn't follow, so it can't tell what is there. " +
           "Move the folder or file each link leads to back to where the link is, in place of the link.";

    private MovedAsideInspection InspectFilesMovedAsideUnread()
    {
        var witnessPath = FileSetAsideMayBeEncryptedRecordPath;
        // An empty array means the record is missing, which is not an error. Null means it exists
        // but couldn't be read, or is something other than a file.
        string[]? witnessed = [];
        var witnessKind = PathProbe.Probe(witnessPath);
        if (witnessKind == PathKind.File)
        {
            try
            {
                witnessed = File.ReadAllLines(witnessPath);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                witnessed = null;
            }
        }
        else if (witnessKind != PathKind.Missing)
            witnessed = null;

        var unreadableNames = new List<string>();
        var unreadablePaths = new List<string>();
        var sealedCopies = new List<MovedCopyIdentity>();
        var linked = new List<string>();
        bool unreadableOrAbsent = witnessed is null;

        // Every path to check, with the name a message gives it.
        var registered = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var line in witnessed ?? Array.Empty<string>())
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            if (ParseMovedAsideLine(line) is not { } copy)
            {
                unreadableOrAbsent = true;
                continue;
            }
            // Lines from the record take precedence. Files found only by listing get a name
            // relative to their set-aside folder, and custody lines are added last with TryAdd, so
            // they never overwrite an earlier name.
            string resolved = Path.Combine(SetAsideParentPath, copy.Parent, copy.Name.Replace('/', Path.DirectorySeparatorChar));
            registered[resolved] = copy.Name;
        }

        // A failed listing counts as a copy that might be out there.
        var files = FilesInMovedAsideFolders();
        if (files is not null)
        {
            foreach (var (folder, file) in files)
            {
                if (!registered.ContainsKey(file))
                    registered[file] = Path.GetRelativePath(folder, file).Replace('\\', '/');
            }
        }
        else
        {
            unreadableOrAbsent = true;
        }

        var notFound = new List<MovedAsideCopyNotFound>();
        bool custodyUnreadable;
        // A custody record that can't be read at all, or only partly, both mark custody as
        // unreadable. Either way, the turn-off message asks for that file to be restored.
        var custody = CustodyWitnessLines(out var partlyUnreadable);
        if (custody is not null)
        {
            custodyUnreadable = partlyUnreadable;
            notFound = WitnessedCopiesNotFound(custody);
            foreach (var (parent, name, _, _) in custody)
                registered.TryAdd(Path.Combine(SetAsideParentPath, parent, name.Replace('/', Path.DirectorySeparatorChar)), name);
        }
        else
        {
            custodyUnreadable = true;
        }

        foreach (var (path, name) in registered)
        {
            if (ReachedThroughALink(path))
            {
                linked.Add(path);
                continue;
            }
            // A path with nothing plausibly at it is skipped. Missing custody copies are reported
            // through notFound, not here.
            if (!PathProbe.MayBeOccupied(path)) continue;
            try
            {
                var fingerprint = FileFingerprintOrEmpty(path);
                byte[] bytes = DurableFile.ReadAllBytesShared(path);
                if (!AesGcmEnvelope.MayBeEnvelope(bytes)) continue;
                // With no key loaded, an envelope can't be tested. It is reported as unreadable
                // rather than assumed harmless.
                if (_dek is null)               // no key to open it here
                {
                    unreadableNames.Add(name);
                    unreadablePaths.Add(path);
                    continue;
                }
                // An envelope that opens under the current key is exactly what turning off would
                // strand. An envelope that doesn't open under it is not this key's concern.
                if (OpensUnder(_dek, bytes))
                    sealedCopies.Add(new MovedCopyIdentity(path, fingerprint));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A file this couldn't read may still be the last sealed copy of the data,
                // so it counts even though its bytes could not be opened.
                unreadableNames.Add(name);
                unreadablePaths.Add(path);
            }
        }

        // With no set-aside folder at all, an unreadable record has nothing left to name.
        if (unreadableOrAbsent && !AnyFileSetAsideFolder())
            unreadableOrAbsent = false;

        return new MovedAsideInspection(
            unreadableNames.Distinct(StringComparer.Ordinal).ToList(),
            unreadableOrAbsent,
            sealedCopies)
        {
            UnreadablePaths = unreadablePaths.Distinct(StringComparer.Ordinal).ToList(),
            Linked = linked.Distinct(StringComparer.Ordinal).ToList(),
            NotFound = notFound,
            CustodyUnreadable = custodyUnreadable,
        };
    }

    /// <summary>
    /// Every file under the set-aside folders, nested folders included, with the set-aside
    /// folder it lies in; each folder's README.txt is left out, and a set-aside folder that is
    /// itself a link is listed as a file. Null when the listing fails, which a caller must not
    /// mistake for "nothing there".
    /// </summary>
    private List<(string Folder, string File)>? FilesInMovedAsideFolders()
    {
        var files = new List<(string Folder, string File)>();
        try
        {
            if (!Directory.Exists(SetAsideParentPath)) return files;
            var options = new EnumerationOptions
            {
                RecurseSubdirectories = false,
                AttributesToSkip = FileAttributes.None,
                IgnoreInaccessible = false,
            };
            foreach (var folder in Directory.EnumerateDirectories(SetAsideParentPath, FileSetAsidePrefix + "*"))
            {
                var readme = Path.Combine(folder, "README.txt");
                var pending = new Stack<string>();
                // A set-aside folder that is itself a link is reported as one file and never
                // descended into, so the listing never leaves the storage.
                if (PathProbe.IsLink(PathProbe.Probe(folder)))
                    files.Add((folder, folder));
                else
                    pending.Push(folder);

                while (pending.Count > 0)
                {
                    foreach (var entry in Directory.EnumerateFileSystemEntries(pending.Pop(), "*", options))
                    {
                        if (PathProbe.Probe(entry) == PathKind.Directory)
                            pending.Push(entry);
                        else if (!string.Equals(entry, readme, StringComparison.OrdinalIgnoreCase))
                            files.Add((folder, entry));
                    }
                }
            }
            return files;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return null;
        }
    }

    /// <summary>
    /// Sorts the files in the set-aside folders by their bytes: those that don't open under
    /// <paramref name="dek"/>, those that can't be read, and those reached through a link.
    /// The flag is set when the folders couldn't be listed at all.
    /// </summary>
    private (List<string> Sealed, List<string> Unreadable, List<string> Linked, bool Unlistable) MovedAsideCopiesByBytes(byte[] dek)
    {
        var sealedFiles = new List<string>();
        var unreadable = new List<string>();
        var unlistable = new List<string>();
        var files = FilesInMovedAsideFolders();
        // The true flag, returned with empty lists, tells the caller that the emptiness means
        // nothing.
        if (files is null) return (sealedFiles, unreadable, unlistable, true);
        foreach (var (_, file) in files)
        {
            // A link can name a file outside the set-aside folder; it is reported, never opened.
            if (ReachedThroughALink(file))
            {
                unlistable.Add(file);
                continue;
            }
            try
            {
                // Anything that doesn't open under this key, plain files included, goes into the
                // first list.
                if (!OpensUnder(dek, DurableFile.ReadAllBytesShared(file)))
                    sealedFiles.Add(file);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                unreadable.Add(file);
            }
        }
        return (sealedFiles, unreadable, unlistable, false);
    }

    /// <summary>
    /// Whether any set-aside folder exists; also true when the parent folder can't be read,
    /// so a caller never mistakes that for there being none.
    /// </summary>
    private bool AnyFileSetAsideFolder()
    {
        try
        {
            return Directory.Exists(SetAsideParentPath) &&
                Directory.EnumerateDirectories(SetAsideParentPath, FileSetAsidePrefix + "*").Any();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return true;
        }
    }

    public Action<string>? TurnOffCheckpoint { get; set; }

    private static string MovedCopyEntry(string relativeToBackups, byte[] plaintext) =>
        MovedCopyRecordPrefix + SealAsIsEntry(relativeToBackups, plaintext);

    /// <summary>
    /// Opens every sealed moved copy under the current key, after proving each is still the
    /// unchanged file with a single name. Returns its path, its path relative to the set-aside
    /// parent, its plain bytes, its fingerprint and the SHA-256 of its sealed bytes.
    /// </summary>
    private List<(string Path, string Relative, byte[] Plaintext, string Fingerprint, string Hash)> OpenMovedCopiesLocked(MovedAsideInspection moved)
    {
        var opened = new List<(string Path, string Relative, byte[] Plaintext, string Fingerprint, string Hash)>();
        if (_dek is null) return opened;

        foreach (var copy in moved.SealedCopies)
        {
            var path = copy.Path;
            // The copy is checked before reading and again with the hash of the bytes read. This
            // ties the decrypted plaintext to the exact sealed bytes that were hashed.
            RequireMovedCopyForRewrite(path, copy.Fingerprint);
            byte[] bytes = DurableFile.ReadAllBytesShared(path);
            var hash = Convert.ToHexString(SHA256.HashData(bytes));
            RequireMovedCopyForRewrite(path, copy.Fingerprint, hash);
            // The inspection found this copy opening under the key. If it doesn't now, the file
            // changed between the inspection and this read.
            if (!OpensUnder(_dek, bytes))
                throw new EncryptionTurnOffWaitsForMovedFileException(path + " changed while BrimeMex checked it. " +
                    "Encryption wasn't turned off. Restore the original moved copy, then retry.");
            opened.Add((path, Path.GetRelativePath(SetAsideParentPath, path).Replace('\\', '/'),
                AesGcmEnvelope.Decrypt(_dek, bytes), copy.Fingerprint, hash));
        }
        return opened;
    }

    /// <summary>
    /// Refuses the turn-off unless the file is still the one fingerprinted, not reached through
    /// a link, has a single file name and, when a hash is given, still hashes to it.
    /// </summary>
    private void RequireMovedCopyForRewrite(string path, string fingerprint, string? storedHash = null)
    {
        try
        {
            // Every check runs twice, before and after hashing, so a swap or a new hard link made
            // while the file was hashed is still caught.
            if (fingerprint.Length > 0 && !ReachedThroughALink(path) &&
                string.Equals(FileFingerprintOrEmpty(path), fingerprint, StringComparison.Ordinal) &&
                DirectoryIdentity.LinkCountOf(path) == 1u &&
                (storedHash is null ||
                 string.Equals(DurableFile.ComputeSha256HexShared(path), storedHash, StringComparison.Ordinal)) &&
                // checked again after hashing
                !ReachedThroughALink(path) &&
                string.Equals(FileFingerprintOrEmpty(path), fingerprint, StringComparison.Ordinal) &&
                DirectoryIdentity.LinkCountOf(path) == 1u)
                return;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // falls through to the refusal below
        }
        throw new EncryptionTurnOffWaitsForMovedFileException("BrimeMex can't prove that " + path +
            " is the unchanged moved copy with only one file name. Encryption wasn't turned off and its key is kept. " +
            "Restore the original ordinary path and remove any extra hard-link names, then try again.");
    }

    /// <summary>
    /// Seals again, under the current key, copies a turn-off that stopped had written back as
    /// plain files. Returns the ones that couldn't be sealed, which stay plain.
    /// </summary>
    private List<string> SealMovedCopiesAgain(IReadOnlyList<(string Path, byte[] Plaintext)> madePlain)
    {
        var stillPlain = new List<string>();
        foreach (var (file, madePlain_) in madePlain)
        {
            try
            {
                // This runs only when sealing was meant to happen, so a key is expected to be
                // loaded. Each file is written atomically, and its custody fingerprint is then
                // refreshed to match the new sealed bytes.
                DurableFile.WriteAllBytesAtomic(file, AesGcmEnvelope.Encrypt(_dek!, madePlain_));
                RefreshCustodyFingerprint(file);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _log?.LogWarning(ex, "A moved copy written back as plain by a turn-off that stopped could not be sealed again: {File}",
                    file);
                // Failures are collected rather than thrown, so one stuck file doesn't stop the
                // others from being sealed again.
                stillPlain.Add(file);
            }
        }
        return stillPlain;
    }

    /// <summary>
    /// Seals again, under <paramref name="dek"/>, each moved copy that the record of an
    /// interrupted turn-off names and that it wrote back as a plain file. A copy reached
    /// through a link, or one that changed since, stops this with an error instead of being
    /// touched.
    /// </summary>
    private void ResealRecordedMovedCopiesLocked(byte[] dek, HashSet<string> recorded)
    {
        foreach (var entry in recorded.Where(l => l.StartsWith(MovedCopyRecordPrefix, StringComparison.Ordinal)))
        {
            var parts = entry[MovedCopyRecordPrefix.Length..].Split(' ');
            // An entry has exactly two space-separated parts. Any other shape is ignored.
            if (parts.Length != 2)      // not a form anything here wrote
                continue;
            string relative;
            try { relative = Encoding.UTF8.GetString(Convert.FromBase64String(parts[1])); }
            catch (FormatException) { continue; }
            // Only paths relative to the set-aside parent, inside a set-aside folder and with no
            // "..", are acted on. Anything else is skipped rather than written.
            if (Path.IsPathRooted(relative) || relative.Contains("..", StringComparison.Ordinal) ||
                !relative.StartsWith(FileSetAsidePrefix, StringComparison.Ordinal))
                continue;               // not anywhere the software writes or reads
            var file = Path.Combine(SetAsideParentPath, relative.Replace('/', Path.DirectorySeparatorChar));
            // A path behind a link is never sealed blind: it could name a file outside the
            // data's folder.
            if (ReachedThroughALink(file))
            {
                var message = "BrimeMex can't encrypt the moved-aside copy at " + file + " again, which " +
                    "the interrupted turn-off wrote back as a plain file. " + LinkedCopiesSentence([file]) +
                    " Then retry.";
                _encMigrationStoppedOn = new EncryptionMigrationStop(
                    "backups/" + relative, EncryptionMigrationStopCause.Other, message);
                throw new IOException(message);
            }
            byte[] bytes;
            try
            {
                // A recorded copy that is gone has nothing left to reseal, so it is skipped rather
                // than counted as a failure.
                if (!File.Exists(file)) continue;       // gone: nothing to do
                bytes = DurableFile.ReadAllBytesShared(file);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _encMigrationStoppedOn = new EncryptionMigrationStop(
                    "backups/" + relative, EncryptionMigrationStop.Classify(ex));
                throw;
            }
            // A file that already opens under this key was sealed before the interruption and is
            // left alone. Only files that are not, or no longer, an envelope under this key are
            // candidates.
            if (!AesGcmEnvelope.BeginsWithVersionByte(bytes) || !OpensUnder(dek, bytes))
            {
                // Only the exact plain bytes the record holds may be sealed again.
                if (!recorded.Contains(MovedCopyEntry(relative, bytes)))
                {
                    var message = file + " changed after the interrupted turn-off wrote it back as a plain " +
                        "file, so BrimeMex can't tell whether it is safe to encrypt it again. " +
                        "It is your file, and it is plain: move it out of the backups folder to somewhere " +
                        "safe, then retry.";
                    _encMigrationStoppedOn = new EncryptionMigrationStop(
                        "backups/" + relative, EncryptionMigrationStopCause.Other, message);
                    throw new IOException(message);
                }
                // The witness goes first: a sealed copy nothing witnesses could strand the file,
                // while a witness line with no sealed copy behind it does no harm.
                try
                {
                    WitnessCopyBeforeSealingIt(relative);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    var message = "BrimeMex couldn't update its record of the files it moved aside " +
                        $"({DataPath(MovedAsideCustodyFile)}), so it " +
                        "didn't encrypt " + file + " again yet. Make sure that file isn't read-only or " +
                        "open in another program, then retry.";
                    _encMigrationStoppedOn = new EncryptionMigrationStop(
                        MovedAsideCustodyFile, EncryptionMigrationStop.Classify(ex), message);
                    throw new IOException(message, ex);
                }
                try
                {
                    DurableFile.WriteAllBytesAtomic(file, AesGcmEnvelope.Encrypt(dek, bytes));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    _encMigrationStoppedOn = new EncryptionMigrationStop(
                        "backups/" + relative, EncryptionMigrationStop.Classify(ex));
                    throw;
                }
                RefreshCustodyFingerprint(file);
            }
        }
    }

    /// <summary>
    /// Adds a witness line for the copy under the current key before it is sealed, unless the
    /// record already holds one.
    /// </summary>
    private void WitnessCopyBeforeSealingIt(string relativeToBackups)
    {
        var slash = relativeToBackups.IndexOf('/');
        // The path must have a non-empty parent before its first slash. Everything after that
        // slash, further slashes included, is the name.
        if (slash <= 0) throw new IOException("Not a moved-aside copy: " + relativeToBackups);
        var parent = relativeToBackups[..slash];
        var name = relativeToBackups[(slash + 1)..];
        var key = DataKeyId();
        var existing = ReadCustodyWitnessForRewrite();
        // A line for the same parent, name and key already witnesses this copy, so nothing is
        // written.
        foreach (var line in existing.Split('\n'))
            if (ParseMovedAsideLine(line) is { } parsed &&
                string.Equals(parsed.Parent, parent, StringComparison.Ordinal) &&
                string.Equals(parsed.Name, name, StringComparison.Ordinal) &&
                string.Equals(parsed.Key, key, StringComparison.Ordinal))
                return;
        // The new line must start on its own line even when the existing record lacks a trailing
        // newline.
        if (existing.Length > 0 && !existing.EndsWith('\n')) existing += "\n";
        // The fingerprint is left empty until the sealed file exists. Copies with an empty
        // fingerprint are never released as "doesn't open".
        WriteRawAtomic(MovedAsideCustodyFile, Encoding.UTF8.GetBytes(existing + CustodyWitnessLine(parent, name, key, "")));
    }

    private string? WhyTurnOffWaitsForMovedFiles(MovedAsideInspection moved)
    {
        // The checks run in a fixed order, links first, and only the first reason found is
        // reported. The user fixes one cause per attempt.
        if (moved.Linked.Count > 0)
            return "Encryption wasn't turned off, and nothing was changed. A moved-aside copy may " +
                "be encrypted with this folder's key, and turning encryption off would remove the only " +
                "key that opens it. " + LinkedCopiesSentence(moved.Linked) + " Then turn encryption off " +
                "again: BrimeMex then writes each copy back as a plain file where it is.";

        if (moved.NotFound.Count > 0)
            return "Encryption wasn't turned off, and nothing was changed. BrimeMex moved " +
                string.Join(", ", moved.NotFound.Select(m => m.Name)) + " aside without being able to " +
                "read " + (moved.NotFound.Count == 1 ? "it, so it" : "them, so they") +
                " may be encrypted, and BrimeMex can't find " + (moved.NotFound.Count == 1 ? "it" : "them") +
                " now where it moved " + (moved.NotFound.Count == 1 ? "it" : "them") +
                " (" + string.Join(", ", moved.NotFound.Select(m => m.Path)) + "). " +
                (moved.NotFound.Any(m => m.PresentButNotProven)
                    ? "A file is at " + string.Join(", ", moved.NotFound.Where(m => m.PresentButNotProven).Select(m => m.Path)) + " now, but BrimeMex can't confirm it is the one it moved there. "
                    : "") +
                "Turning encryption off could remove the only key that opens " +
                (moved.NotFound.Count == 1 ? "it" : "one of them") + ". If you moved the backups folder or the file, " +
                "put it back where it was, then turn encryption off again. If you no longer need a copy, " +
                "use \"Stop waiting for this copy\" on this page first.";

        if (moved.CustodyUnreadable)
            return "Encryption wasn't turned off, and nothing was changed. BrimeMex can't read its " +
                "record of the files it moved aside (" + DataPath(MovedAsideCustodyFile) + "), so it can't tell whether one of " +
                "them is encrypted with this folder's key. Restore that file's permissions for your user " +
                "account, or put it back as it was, then try again.";

        if (moved.Unreadable.Count > 0)
            return $"Encryption wasn't turned off, and nothing was changed. BrimeMex can't read {string.Join(", ", moved.Unreadable)}, which " +
                $"it moved aside ({string.Join(", ", moved.UnreadablePaths)}), so it may be encrypted with this " +
                "folder's key, and turning encryption off would remove the only key that opens it. Restore its " +
                "permissions for your user account, then turn encryption off again: BrimeMex " +
                "then writes it back as a plain file where it is.";

        if (moved.RecordUnreadable)
            return "Encryption wasn't turned off, and nothing was changed. BrimeMex can't read its " +
                $"record of the files it moved aside ({FileSetAsideMayBeEncryptedRecordPath}), so it can't tell whether one of " +
                "them is encrypted with this folder's key. Restore that file's permissions for your user " +
                "account, or put it back as it was, then try again.";

        // Null means nothing found blocks the turn-off.
        return null;
    }
}
