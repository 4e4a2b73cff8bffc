/*
 * Keeps the on-disk records that describe a set-aside or reopen move of the data folder, and holds
 * the cached encryption state with its key. Journal, under-way note and pending record are written
 * through DurableFile.WriteAllTextAtomic, and their IO or access failures are rethrown as
 * SetAsideJournalIoException so callers handle one type. Before deleting, each path is probed: an
 * absent path is a no-op, and anything not a plain file is refused or moved aside under a
 * UTC-stamped name. The read side parses key=value lines and rejects inconsistent operation, phase
 * and stash combinations. The encryption members compare a marker fingerprint against a cached one
 * and rebuild _encMode and _dek under the data write lease and _encGate, and the public properties
 * call ObserveEncryptionState before reading those fields.
 */
#nullable enable
#pragma warning disable CS8632 // Nullable annotations only surface under LangVersion 14; the .NET 10 targeting-pack generator runs with 13.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZenviVia.Core;
using ZenviVia.FinanceCore;

namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>
    /// Creates the backups parent first so the write has a folder to land in, then writes the
    /// formatted journal at SetAsideJournalPath.
    /// </summary>
    private void WriteSetAsideJournal(SetAsideJournal journal)
    {
        try
        {
            Directory.CreateDirectory(SetAsideParentPath);
            DurableFile.WriteAllTextAtomic(SetAsideJournalPath, FormatSetAsideJournal(journal));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only IO and access failures are wrapped; anything else passes through unchanged.
            throw new SetAsideJournalIoException(ex);
        }
    }

    /// <summary>
    /// Writes the under-way note beside the journal, with the same text plus a trailing state line,
    /// so one file shows both the move and how far it got.
    /// </summary>
    private void WriteSetAsideUnderWay(SetAsideJournal journal, string state)
    {
        try
        {
            Directory.CreateDirectory(SetAsideParentPath);
            DurableFile.WriteAllTextAtomic(
                Path.Combine(SetAsideParentPath, SetAsideUnderWayFileName),
                UnderWayNoteText(journal, state));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new SetAsideJournalIoException(ex);
        }
    }

    /// <summary>
    /// The note is the journal text with "state=" and the given value appended on its own line,
    /// ending in a newline.
    /// </summary>
    private static string UnderWayNoteText(SetAsideJournal journal, string state) =>
        FormatSetAsideJournal(journal) + "state=" + state + "\n";

    /// <summary>
    /// Removes the under-way note. Anything at that path that is not a plain file is moved
    /// aside under a timestamped name instead of being deleted.
    /// </summary>
    private void DeleteSetAsideUnderWay()
    {
        // The note sits directly in the backups parent under SetAsideUnderWayFileName.
        var path = Path.Combine(SetAsideParentPath, SetAsideUnderWayFileName);
        try
        {
            // Probing first makes a repeated delete harmless: an absent note returns without
            // touching the disk.
            switch (PathProbe.Probe(path))
            {
                case PathKind.Absent:
                    return;
                case PathKind.File:
                    // File.Delete fails with UnauthorizedAccessException on a read-only file on
                    // Windows, so that attribute is cleared first and the other attributes are
                    // kept.
                    var attributes = File.GetAttributes(path);
                    if ((attributes & FileAttributes.ReadOnly) != 0)
                    {
                        File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
                    }
                    File.Delete(path);
                    return;
                // Any kind other than absent or file, such as a folder or link, is kept under a
                // new name rather than deleted.
                default:
                    var stamp = DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
                    var target = path + ".unreadable-" + stamp;
                    // Name collisions gain a counter from 2 upward: if ".unreadable-<stamp>" and
                    // ".unreadable-<stamp>-2" are both occupied, the loop ends on "-3".
                    var suffix = 2;
                    while (PathProbe.MayBeOccupied(target))
                    {
                        target = path + ".unreadable-" + stamp + "-" + suffix.ToString(CultureInfo.InvariantCulture);
                        suffix++;
                    }
                    // The directory attribute chooses between Directory.Move and File.Move;
                    // overwrite is false, so a target that appears between the probe and the move
                    // raises an IOException, which is wrapped below.
                    if ((File.GetAttributes(path) & FileAttributes.Directory) != 0)
                    {
                        Directory.Move(path, target);
                    }
                    else
                    {
                        File.Move(path, target, overwrite: false);
                    }
                    return;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new SetAsideJournalIoException(ex);
        }
    }

    /// <summary>
    /// Stores a copy of the journal inside the stash folder itself, which
    /// FindPendingSetAsideRecords later reads back; the folder is not created here, so it must
    /// already exist.
    /// </summary>
    private static void WriteSetAsidePendingRecord(string stashPath, SetAsideJournal journal)
    {
        try
        {
            DurableFile.WriteAllTextAtomic(
                Path.Combine(stashPath, SetAsidePendingRecordFileName),
                FormatSetAsideJournal(journal));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new SetAsideJournalIoException(ex);
        }
    }

    /// <summary>
    /// Removes the pending record from a stash folder; unlike the under-way note, a non-file at
    /// that path is refused rather than moved aside.
    /// </summary>
    private static void DeleteSetAsidePendingRecord(string stashPath)
    {
        var path = Path.Combine(stashPath, SetAsidePendingRecordFileName);
        try
        {
            switch (PathProbe.Probe(path))
            {
                case PathKind.Absent:
                    return;
                case PathKind.File:
                    // Read-only is cleared first for the same reason as in DeleteSetAsideUnderWay.
                    var attributes = File.GetAttributes(path);
                    if ((attributes & FileAttributes.ReadOnly) != 0)
                    {
                        File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
                    }
                    File.Delete(path);
                    return;
                default:
                    // This IOException is caught by the clause below and surfaces as
                    // SetAsideJournalIoException, like a real disk failure.
                    throw new IOException("Something other than BrimeMex's own record is at " + path + ".");
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new SetAsideJournalIoException(ex);
        }
    }

    /// <summary>
    /// Deletes the main journal; a non-file at its path is renamed aside by
    /// KeepUnreadableSetAsideJournal, whose returned name is dropped here.
    /// </summary>
    private void DeleteSetAsideJournal()
    {
        try
        {
            var path = SetAsideJournalPath;
            switch (PathProbe.Probe(path))
            {
                case PathKind.Absent:
                    return;
                case PathKind.File:
                    var attributes = File.GetAttributes(path);
                    if ((attributes & FileAttributes.ReadOnly) != 0)
                    {
                        File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
                    }
                    File.Delete(path);
                    return;
                default:
                    KeepUnreadableSetAsideJournal("unreadable");
                    return;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new SetAsideJournalIoException(ex);
        }
    }

    /// <summary>
    /// Two records describe the same move when stash and source match case-insensitively and
    /// operation matches exactly, so stash "A" and "a" with the same operation and no source
    /// compare equal.
    /// </summary>
    private static bool SameMove(SetAsideJournal first, SetAsideJournal second)
    {
        if (string.Equals(first.Stash, second.Stash, StringComparison.OrdinalIgnoreCase)
            && string.Equals(first.Operation, second.Operation, StringComparison.Ordinal))
        {
            // A null source is read as empty, so a record without a source only matches another
            // without one (or with an empty one).
            return string.Equals(first.Source ?? "", second.Source ?? "", StringComparison.OrdinalIgnoreCase);
        }
        return false;
    }

    /// <summary>
    /// Moves a stash's pending record out of the stash folder into the backups parent under a name
    /// built from the stash, the reason and the UTC stamp, so the folder no longer carries it.
    /// </summary>
    private void KeepUnreadablePendingRecord(string stash, string why = "unreadable")
    {
        var path = Path.Combine(SetAsideParentPath, stash, SetAsidePendingRecordFileName);
        var stamp = DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
        var keptName = ".brimemex-set-aside-moving." + stash + "." + why + "-" + stamp;
        var suffix = 2;
        // The collision probe checks the kept name in the parent, where the record ends up, not
        // inside the stash.
        while (PathProbe.MayBeOccupied(Path.Combine(SetAsideParentPath, keptName)))
        {
            keptName = ".brimemex-set-aside-moving." + stash + "." + why + "-" + stamp + "-" + suffix.ToString(CultureInfo.InvariantCulture);
            suffix++;
        }
        var target = Path.Combine(SetAsideParentPath, keptName);
        try
        {
            // If the record is already gone, GetAttributes raises FileNotFoundException, an
            // IOException, which is wrapped like the move failures.
            if ((File.GetAttributes(path) & FileAttributes.Directory) != 0)
            {
                Directory.Move(path, target);
            }
            else
            {
                File.Move(path, target, overwrite: false);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new SetAsideJournalIoException(ex);
        }
    }

    /// <summary>
    /// Renames the main journal aside in the backups parent and returns the kept name, relative to
    /// that parent, so callers can report where it went.
    /// </summary>
    private string KeepUnreadableSetAsideJournal(string why = "unreadable")
    {
        var stamp = DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
        var keptName = ".set-aside-in-progress." + why + "-" + stamp;
        var suffix = 2;
        // Same counter scheme as the other kept names: the first free of "<stamp>", "<stamp>-2",
        // "<stamp>-3" and so on is used.
        while (PathProbe.MayBeOccupied(Path.Combine(SetAsideParentPath, keptName)))
        {
            keptName = ".set-aside-in-progress." + why + "-" + stamp + "-" + suffix.ToString(CultureInfo.InvariantCulture);
            suffix++;
        }
        var target = Path.Combine(SetAsideParentPath, keptName);
        try
        {
            if ((File.GetAttributes(SetAsideJournalPath) & FileAttributes.Directory) != 0)
            {
                Directory.Move(SetAsideJournalPath, target);
            }
            else
            {
                File.Move(SetAsideJournalPath, target, overwrite: false);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new SetAsideJournalIoException(ex);
        }
        return keptName;
    }

    /// <summary>
    /// Decides whether a set-aside folder must be treated as encrypted. A recorded "present"
    /// answers true at once; a recorded "absent" is trusted only on a folder whose name has the
    /// plain prefix; every other case, including no record or "absent" on a folder with the
    /// encrypted prefix, falls back to scanning the folder's contents.
    /// </summary>
    private static bool EncryptedWithoutInformation(string folderName, string folder, string? recordedInformation)
    {
        if (recordedInformation == SetAsideEncryptionInformationPresent)
        {
            return true;
        }
        if (recordedInformation == SetAsideEncryptionInformationAbsent
            && folderName.StartsWith(SetAsidePlainPrefix, StringComparison.Ordinal))
        {
            return false;
        }
        return MayHoldDataKeyFilesOrCannotTell(folder);
    }

    /// <summary>
    /// Walks the folder looking for anything that may be under the data key. Links and any
    /// failure to read count as "may hold", so callers fail closed.
    /// </summary>
    private static bool MayHoldDataKeyFilesOrCannotTell(string folder)
    {
        try
        {
            // An explicit stack walks the tree without recursion; the IsRoot flag limits the skip
            // rules below to the folder's top level.
            var pending = new Stack<(string Path, bool IsRoot)>();
            pending.Push((folder, true));
            while (pending.Count > 0)
            {
                var (current, isRoot) = pending.Pop();
                foreach (var entry in Directory.EnumerateFileSystemEntries(current))
                {
                    // One attribute read tells folders from files, so a single enumeration serves
                    // both.
                    var isDirectory = (File.GetAttributes(entry) & FileAttributes.Directory) != 0;
                    FileSystemInfo info = isDirectory ? new DirectoryInfo(entry) : new FileInfo(entry);
                    // A link answers "may hold" at once and is never followed, so the walk cannot
                    // leave the folder.
                    if (PathProbe.IsLink(info))
                    {
                        return true;
                    }

                    var name = Path.GetFileName(entry);
                    // At the root, bookkeeping entries are passed over: the manifest and pending
                    // record files, a nested backups parent folder, entries that stay in place
                    // when data is set aside, and the set-aside's own key files. The same names
                    // deeper down are checked like any other file.
                    var skippedAtRoot = isRoot
                        && ((!isDirectory && string.Equals(name, SetAsideManifestFileName, StringComparison.Ordinal))
                            || (!isDirectory && string.Equals(name, SetAsidePendingRecordFileName, StringComparison.Ordinal))
                            || (isDirectory && string.Equals(name, SetAsideParentFolderName, StringComparison.OrdinalIgnoreCase))
                            || StaysInPlaceWhenDataIsSetAside(name, isDirectory)
                            || (!isDirectory && SetAsideOwnKeyRootFiles.Contains(name, StringComparer.OrdinalIgnoreCase)));
                    if (skippedAtRoot)
                    {
                        continue;
                    }

                    if (isDirectory)
                    {
                        pending.Push((entry, false));
                    }
                    else if (MayBeUnderTheDataKey(entry))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
        {
            return true;
        }
    }

    /// <summary>
    /// Reads at most as many bytes as the plain SQLite header from a shared handle, so files other
    /// processes hold open for writing or deletion can still be read. Exceptions from opening or
    /// reading reach the caller, where they count as "may hold".
    /// </summary>
    private static bool MayBeUnderTheDataKey(string path)
    {
        using var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        var header = new byte[PlainSqliteHeader.Length];
        var read = stream.ReadAtLeast(header, header.Length, throwOnEndOfStream: false);
        // An envelope-like start answers true whatever the file's name.
        if (AesGcmEnvelope.MayBeEnvelope(header.AsSpan(0, read)))
        {
            return true;
        }
        // An empty file has nothing to protect and answers false.
        if (read == 0)
        {
            return false;
        }
        // A non-empty .sqlite file counts as keyed unless it begins with the full plain header;
        // one shorter than the header is treated as keyed. Non-empty files with other extensions
        // and no envelope start answer false.
        return path.EndsWith(".sqlite", StringComparison.OrdinalIgnoreCase)
            && (read != header.Length || !header.AsSpan().SequenceEqual(PlainSqliteHeader));
    }

    /// <summary>
    /// Parses one journal file into a SetAsideJournal, or returns null for anything missing,
    /// unreadable or inconsistent; a non-null expectedStash also requires the record to name that
    /// stash.
    /// </summary>
    private static SetAsideJournal? TryReadSetAsideJournalAt(string path, string? expectedStash)
    {
        if (PathProbe.Probe(path) != PathKind.File)
        {
            return null;
        }

        string[] lines;
        try
        {
            lines = File.ReadAllLines(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
        {
            return null;
        }

        // Each line splits on its first "=", so "source=a=b" gives source "a=b"; lines without "="
        // are dropped, and a repeated key keeps its last value.
        var values = lines
            .Select(line => line.Split('=', 2))
            .Where(parts => parts.Length == 2)
            .GroupBy(parts => parts[0], StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.Last()[1], StringComparer.Ordinal);
        values.TryGetValue("operation", out var operation);
        values.TryGetValue("stash", out var stash);
        values.TryGetValue("source", out var source);
        values.TryGetValue("phase", out var phase);
        values.TryGetValue("markerless", out var markerless);

        // markerless must be missing or exactly "true"; "false", "True" or any other text rejects
        // the record.
        if (markerless is not (null or "true"))
        {
            return null;
        }
        // A markerless record is only valid for a set-aside into a stash without the plain prefix;
        // a missing stash is treated as plain here and rejected.
        if (markerless == "true"
            && (operation != SetAsideOperationSetAside
                || (stash?.StartsWith(SetAsidePlainPrefix, StringComparison.OrdinalIgnoreCase) ?? true)))
        {
            return null;
        }
        // Unknown operations or phases reject the record outright.
        if (operation is not (SetAsideOperationSetAside or SetAsideOperationReopen)
            || phase is not (SetAsidePhaseStash or SetAsidePhaseRestore))
        {
            return null;
        }
        // The stash must be a well-formed set-aside name, a reopen needs a well-formed source too,
        // a set-aside may only be in the stash phase, and the stash must match the expected one
        // ignoring case.
        if (!IsSetAsideFolderName(stash)
            || (operation == SetAsideOperationReopen && !IsSetAsideFolderName(source))
            || (operation == SetAsideOperationSetAside && phase != SetAsidePhaseStash)
            || (expectedStash != null && !string.Equals(stash, expectedStash, StringComparison.OrdinalIgnoreCase)))
        {
            return null;
        }
        // An empty source is stored as null so SameMove and callers see one form for "no source".
        return new SetAsideJournal(operation, stash!, string.IsNullOrEmpty(source) ? null : source, phase, markerless == "true");
    }

    /// <summary>
    /// Lists the move records left inside set-aside folders, plus the names of folders whose
    /// record (or the folder itself) could not be read.
    /// </summary>
    private (List<SetAsideJournal> Records, List<string> Unreadable) FindPendingSetAsideRecords()
    {
        var records = new List<SetAsideJournal>();
        var unreadable = new List<string>();
        List<string> folders;
        try
        {
            // No parent folder, or a file in its place, means nothing was ever set aside, so both
            // lists come back empty.
            var parentKind = PathProbe.Probe(SetAsideParentPath);
            if (parentKind is PathKind.Absent or PathKind.File)
            {
                return (records, unreadable);
            }
            // An undeterminable parent is raised as IOException so it leaves through the same
            // wrapper as a failed enumeration.
            if (parentKind == PathKind.Unknown)
            {
                throw new IOException("The backups folder can't be read.");
            }
            folders = Directory.EnumerateDirectories(SetAsideParentPath).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
        {
            throw new SetAsideFolderUnlistableException(SetAsideParentPath, ex);
        }

        // Folders recorded as superseded are ignored even if they still carry a record; the second
        // result of that read is discarded here.
        var (superseded, _) = ReadSupersededSetAsideFolders(SetAsideParentPath);
        foreach (var folder in folders)
        {
            var name = Path.GetFileName(folder);
            if (!IsSetAsideFolderName(name))
            {
                continue;
            }
            var kind = PathProbe.Probe(folder);
            // Missing entries, files, links and special entries are skipped silently, not reported
            // as unreadable.
            if (kind is PathKind.Absent or PathKind.File or PathKind.Link or PathKind.Special
                || superseded.Contains(name))
            {
                continue;
            }
            // A folder whose kind cannot be told is reported by name so callers can surface it.
            if (kind == PathKind.Unknown)
            {
                unreadable.Add(name);
                continue;
            }
            var recordPath = Path.Combine(folder, SetAsidePendingRecordFileName);
            // A folder with nothing at the record path has no move in progress.
            if (!PathProbe.MayBeOccupied(recordPath))
            {
                continue;
            }
            // The folder name is passed as the expected stash, so a record naming some other stash
            // lands in the unreadable list.
            var record = TryReadSetAsideJournalAt(recordPath, name);
            if (record is not null)
            {
                records.Add(record);
            }
            else
            {
                unreadable.Add(name);
            }
        }
        return (records, unreadable);
    }

    /// <summary>
    /// A valid name is non-empty, starts with the encrypted or plain prefix in any case, contains
    /// no invalid file-name characters and no "..", so it stays a single path segment.
    /// </summary>
    private static bool IsSetAsideFolderName(string? name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return false;
        }
        if (!name.StartsWith(SetAsideEncryptedPrefix, StringComparison.OrdinalIgnoreCase)
            && !name.StartsWith(SetAsidePlainPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        return name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
            && !name.Contains("..", StringComparison.Ordinal);
    }

    /// <summary>
    /// True when the data folder holds nothing but first-run files and header-only CSVs.
    /// Any read failure answers false.
    /// </summary>
    public bool HoldsNoHouseholdData()
    {
        // The write lease is held for the whole scan so the folder does not change under it.
        using (AcquireDataWriteLease(null))
        {
            try
            {
                // A data folder that does not exist holds no data and answers true.
                if (!Directory.Exists(_dataFolder))
                {
                    return true;
                }
                foreach (var entry in Directory.EnumerateFileSystemEntries(_dataFolder))
                {
                    var name = Path.GetFileName(entry);
                    var isDirectory = (File.GetAttributes(entry) & FileAttributes.Directory) != 0;
                    // Entries that stay in place when data is set aside do not count as household
                    // data.
                    if (StaysInPlaceWhenDataIsSetAside(name, isDirectory))
                    {
                        continue;
                    }
                    // Any other subfolder counts as data.
                    if (isDirectory)
                    {
                        return false;
                    }
                    if (NoHouseholdDataFiles.Contains(name))
                    {
                        continue;
                    }
                    // Anything that is neither a listed first-run file nor a CSV counts as data.
                    if (!name.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }
                    var bytes = DurableFile.ReadAllBytesShared(entry);
                    // An encrypted CSV cannot be inspected, so it counts as data.
                    if (AesGcmEnvelope.MayBeEnvelope(bytes))
                    {
                        return false;
                    }
                    // Everything after the first newline must be blank: "a,b\n\n" passes, while
                    // "a,b\nx" does not. A lone carriage return left from CRLF endings counts as
                    // blank.
                    if (Encoding.UTF8.GetString(bytes).Split('\n').Skip(1).Any(line => !string.IsNullOrWhiteSpace(line)))
                    {
                        return false;
                    }
                }
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Failing closed: an unreadable folder is never reported as empty.
                return false;
            }
        }
    }

    /// <summary>
    /// Explains why encryption is locked, checked in order: not locked, passphrase mode awaiting
    /// unlock, a marker file present but unreadable, a marker that says off without proof the
    /// stores are plain, and otherwise the computer key being unavailable.
    /// </summary>
    public EncryptionLockReason DescribeEncryptionLock()
    {
        if (!EncryptionLocked)
        {
            return EncryptionLockReason.None;
        }
        if (EncryptionModeValue == EncMode.Passphrase)
        {
            return EncryptionLockReason.Passphrase;
        }
        var marker = ReadEncMarker();
        // Occupied marker path with no parsed marker means the encryption information itself is
        // damaged.
        if (PathProbe.MayBeOccupied(Path.Combine(_dataFolder, "data-encryption.json")) && marker == null)
        {
            return EncryptionLockReason.EncryptionInformationDamaged;
        }
        if (marker != null && !marker.Enabled && !EncMarker.IsMigrating(marker.MigrationState))
        {
            return EncryptionLockReason.EncryptionOffButNotProvenPlain;
        }
        return EncryptionLockReason.ComputerKeyUnavailable;
    }

    /// <summary>
    /// Filled only for the "off but not proven plain" lock, naming the marker path and the store
    /// found sealed; an unreadable store is reported only when no sealed store was found.
    /// </summary>
    public EncryptionOffHold? EncryptionOffHoldDetails
    {
        get
        {
            if (DescribeEncryptionLock() != EncryptionLockReason.EncryptionOffButNotProvenPlain)
            {
                return null;
            }
            var scan = ScanMarkerlessFolder(null);
            return new EncryptionOffHold(
                Path.Combine(_dataFolder, "data-encryption.json"),
                scan.SealedStore,
                scan.SealedStore == null ? scan.UnreadableStore : null);
        }
    }

    public bool EncryptionEnabled
    {
        get
        {
            ObserveEncryptionState();
            return _encMode != EncMode.Off;
        }
    }

    public EncMode EncryptionModeValue
    {
        get
        {
            ObserveEncryptionState();
            return _encMode;
        }
    }

    public bool EncryptionLocked
    {
        get
        {
            ObserveEncryptionState();
            // Locked means any mode other than Off with no key held, so Error with no key also
            // counts as locked.
            return _encMode != EncMode.Off && _dek == null;
        }
    }

    public bool EncryptionError
    {
        get
        {
            ObserveEncryptionState();
            return _encMode == EncMode.Error;
        }
    }

    public bool EncryptionMigrationPending
    {
        get
        {
            ObserveEncryptionState();
            return _encMigrationPending;
        }
    }

    /// <summary>
    /// Runs the callback under _encGate with the live key array, so EnsureEncryptionInit cannot
    /// zero or replace the key while it is in use.
    /// </summary>
    internal T WithUnwrappedDek<T>(DekAccessor<T> useDek)
    {
        using (AcquireDataWriteLease(null))
        {
            // Initialisation here may resume a pending migration before the key is handed out.
            EnsureEncryptionInit(true, false, null, false);
            lock (_encGate)
            {
                if (_encMode == EncMode.Off)
                {
                    throw new InvalidOperationException("Enable data encryption before opening the keyed business store.");
                }
                if (_dek == null)
                {
                    throw new InvalidOperationException("Unlock data encryption before opening the keyed business store.");
                }
                return useDek(_dek);
            }
        }
    }

    public void InspectEncryptionAdmission()
    {
        // Asking to inspect plaintext stores bypasses the cached answer when encryption is off,
        // forcing a fresh scan.
        EnsureEncryptionInit(resumeMigration: false, inspectPlaintextStores: true);
    }

    /// <summary>
    /// Brings the cached encryption state in line with the marker on disk. Returns the
    /// markerless read signature when encryption is off with no marker, otherwise null.
    /// </summary>
    private string? EnsureEncryptionInit(
        bool resumeMigration = true,
        bool inspectPlaintextStores = false,
        string? markerlessReadSignature = null,
        bool reuseRequestSignature = false)
    {
        // The fingerprint is read before taking any lock, so the fast path below costs no lease.
        var fingerprint = EncMarkerFingerprint();
        // With reuseRequestSignature, a cached "off with no marker" state borrows the request's
        // markerless signature instead of requiring the caller to supply one.
        if (reuseRequestSignature
            && markerlessReadSignature == null
            && _encInitialized
            && _encMode == EncMode.Off
            && string.Equals(fingerprint, MarkerAbsentFingerprint, StringComparison.Ordinal)
            && string.Equals(_encMarkerFingerprint, fingerprint, StringComparison.Ordinal))
        {
            markerlessReadSignature = RequestMarkerlessSignature();
        }

        // Fast path: the marker is unchanged, no migration needs resuming, and either encryption
        // is on with a marker (and no linked-record concern while inspecting) or it is off and no
        // inspection was asked for; the markerless verdict must also still be current.
        if (_encInitialized
            && string.Equals(_encMarkerFingerprint, fingerprint, StringComparison.Ordinal)
            && (!_encMigrationPending || !resumeMigration)
            && ((_encMode != EncMode.Off && fingerprint != MarkerAbsentFingerprint && (!inspectPlaintextStores || _markerSafetyLinkedRecord == null))
                || (!inspectPlaintextStores && _encMode == EncMode.Off))
            && MarkerlessVerdictIsCurrent(fingerprint, out var cachedSignature, markerlessReadSignature))
        {
            return cachedSignature;
        }

        using (AcquireDataWriteLease(null))
        {
            lock (_encGate)
            {
                // Re-read under the lease and gate because another caller may have changed the
                // marker since the unlocked check.
                fingerprint = EncMarkerFingerprint();
                // This second check requires a marker, so the "off with no marker" state is always
                // rescanned on the slow path.
                if (_encInitialized
                    && fingerprint != MarkerAbsentFingerprint
                    && string.Equals(_encMarkerFingerprint, fingerprint, StringComparison.Ordinal)
                    && ((_encMode != EncMode.Off && fingerprint != MarkerAbsentFingerprint && (!inspectPlaintextStores || _markerSafetyLinkedRecord == null))
                        || (!inspectPlaintextStores && _encMode == EncMode.Off))
                    && MarkerlessVerdictIsCurrent(fingerprint, out _, null))
                {
                    // A pending migration is finished only when the key is held and the marker
                    // still says enabled.
                    if (resumeMigration && _encMigrationPending && _dek != null)
                    {
                        var current = ReadEncMarker();
                        if (current != null && current.Enabled)
                        {
                            CompleteEncryptionMigration(current, false);
                        }
                    }
                    return null;
                }

                // The old key is wiped before the state is rebuilt, so no stale key survives a
                // marker change.
                if (_dek != null)
                {
                    CryptographicOperations.ZeroMemory(_dek);
                }
                _dek = null;
                _markerSafetyLinkedRecord = null;
                _markerMissingEvidence = null;
                _markerUndeterminedStore = null;
                _markerlessOffSignature = null;

                EncMarker? marker = null;
                try
                {
                    marker = ReadEncMarker();
                    if (marker == null)
                    {
                        // A marker path that is occupied but does not parse is treated as damage,
                        // not as "encryption off".
                        if (EncMarkerPathMayBeOccupied())
                        {
                            _encMode = EncMode.Error;
                            _dek = null;
                        }
                        else
                        {
                            // The signature is taken before the scan; it is kept only when the
                            // scan finds neither a sealed nor an unreadable store, and either
                            // finding sets Error.
                            var signature = MarkerlessSignature();
                            var scan = ScanMarkerlessFolder(null);
                            _markerMissingEvidence = scan.SealedStore;
                            _markerUndeterminedStore = scan.SealedStore == null ? scan.UnreadableStore : null;
                            _markerlessOffSignature = scan.SealedStore == null && scan.UnreadableStore == null ? signature : null;
                            _encMode = scan.SealedStore == null && scan.UnreadableStore == null ? EncMode.Off : EncMode.Error;
                            _dek = null;
                        }
                    }
                    else if (!marker.Enabled)
                    {
                        // A marker that says off is honoured only when the safety stores are
                        // proven plain.
                        _encMode = MarkerSafetyStoresArePlain(true) ? EncMode.Off : EncMode.Error;
                        _dek = null;
                    }
                    else if (string.Equals(marker.Mode, "passphrase", StringComparison.OrdinalIgnoreCase))
                    {
                        _encMode = EncMode.Passphrase;
                        _dek = null;
                    }
                    else if (!_dataKeyProtector.IsAvailable)
                    {
                        _encMode = EncMode.Os;
                        _dek = null;
                    }
                    else
                    {
                        try
                        {
                            var key = _dataKeyProtector.Unprotect(Convert.FromBase64String(marker.WrappedDek));
                            // A key of any length other than 32 bytes is wiped and treated as an
                            // unwrap failure, which sets Error.
                            if (key.Length != 32)
                            {
                                CryptographicOperations.ZeroMemory(key);
                                throw new CryptographicException("The key store returned an invalid data encryption key.");
                            }
                            _dek = key;
                            _encMode = EncMode.Os;
                        }
                        catch
                        {
                            _encMode = EncMode.Error;
                            _dek = null;
                        }
                    }

                    // A second plaintext check covers the markerless Off case reached above.
                    if (_encMode == EncMode.Off && !MarkerSafetyStoresArePlain(true))
                    {
                        _encMode = EncMode.Error;
                    }
                }
                catch
                {
                    _encMode = EncMode.Error;
                    _dek = null;
                }

                // The verdict, Error included, is cached against this fingerprint; an Error with a
                // marker present is reused until the marker changes.
                _encMarkerFingerprint = fingerprint;
                _encInitialized = true;
                _encMigrationPending = EncMarker.IsMigrating(marker?.MigrationState);
                if (resumeMigration && marker != null && marker.Enabled && _dek != null)
                {
                    CompleteEncryptionMigration(marker, false);
                }
            }
            // Only the "off with no marker" state hands back a signature; every other state
            // returns null.
            return _encMode == EncMode.Off && _encMarkerFingerprint == MarkerAbsentFingerprint
                ? _markerlessOffSignature
                : null;
        }
    }

    /// <summary>
    /// Finishes an interrupted migration on request, after refusing to write over an incomplete
    /// restore.
    /// </summary>
    public void ResumeEncryptionMigration()
    {
        using (AcquireDataWriteLease(null))
        {
            RefuseWritesOverAnIncompleteRestore();
            // Initialisation here does not resume on its own, so this method can raise its
            // specific errors below.
            EnsureEncryptionInit(false, false, null, false);
            lock (_encGate)
            {
                if (!_encMigrationPending)
                {
                    return;
                }
                if (_dek == null)
                {
                    throw new InvalidOperationException("Unlock data encryption before resuming the file migration.");
                }
                var marker = ReadEncMarker();
                if (marker == null || !marker.Enabled)
                {
                    throw new InvalidDataException("The encryption marker is missing or invalid. Restore it from backup before retrying the migration.");
                }
                CompleteEncryptionMigration(marker, false);
                // Cached read snapshots are dropped because the migration rewrote the stored
                // files.
                InvalidatePersonalSqliteReadSnapshotCache();
            }
        }
    }

    public void EnableEncryption(bool usePassphrase, string? passphrase = null)
    {
        using (AcquireDataWriteLease(null))
        {
            RefuseWritesOverAnIncompleteRestore();
            // Initialising with inspection makes the plaintext stores be checked before a new key
            // is created.
            EnsureEncryptionInit(true, true, null, false);
            if (_encMode == EncMode.Off)
            {
                // Journals are checked before RecoverFinancialWrite and again under the gate,
                // since recovery may change what is on disk.
                RefuseUnsafeJournalsBeforeNewKey();
            }
            RecoverFinancialWrite();
            lock (_encGate)
            {
                // Error mode refuses, naming the linked financial record when one was found.
                if (_encMode == EncMode.Error)
                {
                    var linkedRecord = _markerSafetyLinkedRecord;
                    if (linkedRecord != null)
                    {
                        throw LinkedFinancialRecordRefusal(linkedRecord);
                    }
                    throw new InvalidOperationException("BrimeMex cannot verify the existing encryption information or financial records. Keep the data folder unchanged and resolve that condition before turning on encryption.");
                }
                if (_encMode != EncMode.Off)
                {
                    throw new InvalidOperationException("Encryption is already enabled.");
                }
                RefuseUnsafePlaintextWrite();
                RefuseUnsafeJournalsBeforeNewKey();

                // A fresh 32-byte key; in passphrase mode it is wrapped with AES-GCM under a key
                // derived from the passphrase and a new 16-byte salt, otherwise by the OS
                // protector.
                var dek = RandomNumberGenerator.GetBytes(32);
                EncMarker marker;
                if (usePassphrase)
                {
                    if (string.IsNullOrWhiteSpace(passphrase))
                    {
                        throw new ArgumentException("A passphrase is required for passphrase mode.", nameof(passphrase));
                    }
                    var salt = RandomNumberGenerator.GetBytes(16);
                    var kek = DeriveKek(passphrase, salt);
                    marker = new EncMarker
                    {
                        Enabled = true,
                        Mode = "passphrase",
                        MigrationState = "encrypting",
                        SaltB64 = Convert.ToBase64String(salt),
                        WrappedDek = Convert.ToBase64String(AesGcmEnvelope.Encrypt(kek, dek)),
                    };
                    _encMode = EncMode.Passphrase;
                }
                else
                {
                    if (!_dataKeyProtector.IsAvailable)
                    {
                        throw new InvalidOperationException("This device has no usable OS keystore; use passphrase mode here.");
                    }
                    marker = new EncMarker
                    {
                        Enabled = true,
                        Mode = "os",
                        MigrationState = "encrypting",
                        WrappedDek = Convert.ToBase64String(_dataKeyProtector.Protect(dek)),
                    };
                    _encMode = EncMode.Os;
                }

                // State is set before the disk writes so CompleteEncryptionMigration sees the new
                // key and mode.
                _dek = dek;
                _encInitialized = true;
                _encMigrationPending = true;
                try
                {
                    // The seal-as-is record is written before the marker, so the marker never
                    // exists without that record.
                    WriteSealAsIsRecord(dek, FirstPassSealAsIsEntries(dek));
                    WriteEncMarker(marker);
                }
                catch
                {
                    // On any failure the record is removed, the key wiped and state reset to
                    // uninitialised, so the next call re-reads the disk.
                    DeleteSealAsIsRecord();
                    CryptographicOperations.ZeroMemory(dek);
                    _dek = null;
                    _encMode = EncMode.Off;
                    _encMigrationPending = false;
                    _encInitialized = false;
                    throw;
                }
                // The marker is already written when the migration runs, so a failure past this
                // point leaves migration pending for ResumeEncryptionMigration.
                CompleteEncryptionMigration(marker, true);
                InvalidatePersonalSqliteReadSnapshotCache();
            }
        }
    }
}
