using System.IO.Compression;
using System.Security;
using System.Text;
using ZenviVia.FinanceCore;
using Microsoft.Extensions.Logging;

namespace ZenviVia.Services;

public partial class BackupService
{
    /// <summary>
    /// Run a data-folder transition (a restore, a reset or a demo load)
    /// under the data-folder lock. When <paramref name="shouldCreateSafetyBackup"/>
    /// says so, the folder is snapshotted first. A transition that reports it
    /// changed nothing has that snapshot deleted again; otherwise the snapshot
    /// is kept and older backups are rotated around it.
    /// <paramref name="refuseBeforeSnapshot"/> may answer before anything is
    /// snapshotted or changed.
    /// </summary>
    public DataFolderTransitionResult<T> RunDataFolderTransition<T>(
        string safetyBackupPrefix, Func<bool> shouldCreateSafetyBackup,
        Func<T> transition, DataFolderTransitionProgress? progress = null,
        Func<T>? refuseBeforeSnapshot = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(safetyBackupPrefix);
        ArgumentNullException.ThrowIfNull(shouldCreateSafetyBackup);
        ArgumentNullException.ThrowIfNull(transition);
        progress ??= new();
        return RunWithDataFolderTransition<DataFolderTransitionResult<T>>(() =>
        {
            RefuseArchivingAnIncompleteRestore();
            if (refuseBeforeSnapshot is not null)
            {
                T refused = refuseBeforeSnapshot();
                if (refused is not null)
                    return new(refused, null);
            }
            BackupResult? safety = null;
            // Snapshots that must survive rotation, plus the safety copy below.
            var reachable = PreDemoSnapshotsKeptPastRotation() ?? [];
            if (shouldCreateSafetyBackup())
            {
                progress.SafetyBackupAttempted = true;
                safety = CreateBackupLocked(safetyBackupPrefix, requireComplete: true, prune: false);
                progress.SafetyBackup = safety;
            }
            _data.RecordDataFolderReplacement();
            progress.TransitionStarted = true;

            T result = transition();

            // A transition that changed nothing made its snapshot worthless,
            // so it is deleted rather than retained.
            if (safety is not null && result is IDataFolderTransitionOutcome refusal
                && refusal.ChangedNothing)
            {
                string fileName = safety.FileName;
                try
                {
                    File.Delete(safety.Path);
                    safety = null;
                    progress.SafetyBackup = null;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // Leaving behind one already-unreferenced copy is
                    // harmless, and the refusal must not be masked by it.
                    _log.LogWarning(ex, "Could not remove the snapshot of a refused transition, {File}", fileName);
                }
                return new(result, safety);
            }
            if (safety is not null && result is DemoLoadResult)
                _data.RecordPreDemoSafetyBackup(safety.FileName);
            if (safety is not null)
            {
                reachable.Add(safety.FileName);
                try
                {
                    safety.OldBackupsPruned = PruneOldBackups(MaxKept, reachable);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // The transition stands; a rotation the drive refused
                    // leaves an extra copy for the next backup's rotation.
                    _log.LogWarning(ex, "Rotating backups after a data-folder transition did not finish");
                }
            }
            return new(result, safety);
        });
    }

    private static bool IsTheSingleManagedFolderOnDisk(string dataFolder, string canonicalName, string spelling)
    {
        if (!Directory.Exists(Path.Combine(dataFolder, canonicalName)))
            return false;
        string?[] matches = Directory.EnumerateFileSystemEntries(dataFolder)
            .Where(entry => Path.GetFileName(entry).Equals(canonicalName, StringComparison.OrdinalIgnoreCase))
            .Select(entry => Path.GetFileName(entry))
            .Take(2)
            .ToArray();
        return matches.Length == 1 && matches[0] == spelling;
    }

    private static bool IsSkippedFilesListFrame(string line) =>
        line == SkippedFilesListNotAllNamed
        || line == SkippedFilesListNotAllNamedWithFolders
        || line == SkippedFilesListNotStoredExactly
        || SkippedFilesListPairs.Any(p => line == p.Item1 || line == p.Item2);

    private static SkippedFilesList? SkippedFilesListedIn(
        IEnumerable<(ZipArchiveEntry Entry, string Target)> entries, string root, StringComparison comparison)
    {
        var all = entries.ToList();
        string listPath = Path.GetFullPath(Path.Combine(root, SkippedFilesListEntry));
        var lists = all.Where(e => string.Equals(e.Target, listPath, comparison))
            .Select(e => e.Entry)
            .ToList();
        if (lists.Count == 0)
            return null;
        if (lists.Count > 1)
            return UnverifiableSkippedFilesList;
        return AgreesWithTheArchive(ReadSkippedFilesList(lists[0]), all.Select(e => e.Target), root, comparison);
    }

    private static SkippedFilesList UnverifiableSkippedFilesList => new(Array.Empty<string>(), false);

    private static StringComparison ArchiveNameComparison =>
        OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;

    internal static StringComparison ArchiveNameComparisonFor(string folder, bool asMacOS)
    {
        if (!asMacOS)
            return OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        try
        {
            var names = Directory.EnumerateFileSystemEntries(folder)
                .Select(entry => Path.GetFileName(entry))
                .OfType<string>()
                .ToHashSet(StringComparer.Ordinal);
            foreach (string name in names)
            {
                string flipped = new(name.Select(c => char.IsUpper(c) ? char.ToLowerInvariant(c) : char.ToUpperInvariant(c)).ToArray());
                if (flipped == name)
                    continue;
                if (names.Contains(flipped))
                    return StringComparison.Ordinal;
                string probe = Path.Combine(folder, flipped);
                return File.Exists(probe) || Directory.Exists(probe)
                    ? StringComparison.OrdinalIgnoreCase
                    : StringComparison.Ordinal;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
        {
            // A folder that can't be probed falls back to case-insensitive.
        }
        return StringComparison.OrdinalIgnoreCase;
    }

    private StringComparison DataFolderNameComparison =>
        ArchiveNameComparisonFor(_data.DataFolder, OperatingSystem.IsMacOS());

    private static SkippedFilesList AgreesWithTheArchive(
        SkippedFilesList listed, IEnumerable<string> entryTargets, string root, StringComparison comparison)
    {
        if (!listed.FullyNamed)
            return listed;
        var targets = entryTargets.ToList();
        foreach (string name in listed.Names)
        {
            string resolved;
            bool folder = name.EndsWith('/');
            try
            {
                resolved = Path.GetFullPath(Path.Combine(root, name.TrimEnd('/')));
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
            {
                return UnverifiableSkippedFilesList;
            }
            // A listed name the archive does hold contradicts the list.
            if (targets.Any(t => string.Equals(t, resolved, comparison)
                || (folder && t.StartsWith(resolved + Path.DirectorySeparatorChar, comparison))))
                return UnverifiableSkippedFilesList;
        }
        return listed;
    }

    internal static SkippedFilesList? SkippedFilesIn(ZipArchive zip, StringComparison? comparison = null)
    {
        var entries = new List<(ZipArchiveEntry Entry, string Target)>();
        foreach (ZipArchiveEntry entry in zip.Entries.Where(e => !string.IsNullOrEmpty(e.Name)))
        {
            try
            {
                entries.Add((entry, Path.GetFullPath(Path.Combine(NeutralArchiveRoot, entry.FullName.Replace('\\', '/')))));
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
            {
                return UnverifiableSkippedFilesList;
            }
        }
        return SkippedFilesListedIn(entries, NeutralArchiveRoot, comparison ?? ArchiveNameComparison);
    }

    internal static SkippedFilesList ReadSkippedFilesList(ZipArchiveEntry list)
    {
        SkippedFilesList unverifiable = new(Array.Empty<string>(), false);
        try
        {
            if (list.Length > 1_048_576L)
                return unverifiable;
            using Stream stream = list.Open();
            byte[] buffer = new byte[1_048_577];
            int read = stream.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false);
            if (read > MaxSkippedFilesListBytes)
                return unverifiable;
            string text = new UTF8Encoding(false, true).GetString(buffer, 0, read);
            var lines = text.Split('\n').Select(l => l.TrimEnd('\r')).ToList();
            if (lines.Count > 0 && lines[^1].Length == 0)
                lines.RemoveAt(lines.Count - 1);
            if (lines.Count < 3
                || !SkippedFilesListPairs.Any(p => lines[0] == p.Item1 && lines[^1] == p.Item2))
                return unverifiable;
            var named = lines.Skip(1).Take(lines.Count - 2)
                .Where(l => l != SkippedFilesListFoldersNote)
                .ToList();
            bool fullyNamed = named.Count > 0 && named.Count <= MaxSkippedFilesNamed
                && named.Distinct(StringComparer.Ordinal).Count() == named.Count
                && named.All(n => n.Length > 0 && !IsSkippedFilesListFrame(n) && NamesExactly(n));
            return new(named.Where(n => !IsSkippedFilesListFrame(n)).ToList(), fullyNamed);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or DecoderFallbackException)
        {
            return unverifiable;
        }
    }

    internal static bool WriteSkippedFilesList(TextWriter writer, IReadOnlyList<string> skipped, int notStoredExactly = 0)
    {
        bool byName = skipped.Any(LeftOutByItsName);
        bool withFolders = skipped.Any(n => !LeftOutByItsName(n) && IsUnlistedFolder(n));
        string header = withFolders ? SkippedFilesListHeaderWithFolders : SkippedFilesListHeader;
        string footer = withFolders
            ? (byName ? SkippedFilesListFooterWithFoldersByName : SkippedFilesListFooterWithFolders)
            : (byName ? SkippedFilesListFooterByName : SkippedFilesListFooter);
        string notAllNamed = withFolders ? SkippedFilesListNotAllNamedWithFolders : SkippedFilesListNotAllNamed;
        int budget = MaxSkippedFilesListBytes - Encoding.UTF8.GetByteCount(header + notAllNamed
            + "BrimeMex also left out files or folders whose names it can't store exactly in a backup: rename them in the data folder, then make a new backup."
            + "A line ending in / is a folder BrimeMex couldn't list when it made this backup, not a file: the backup holds none of the files inside it, however many there are. To include them, give your account access to list that folder, then make a new backup."
            + footer) - 16;
        writer.Write(header + "\n");
        int written = 0;
        bool allNamed = true;
        foreach (string name in skipped)
        {
            int bytes = Encoding.UTF8.GetByteCount(name) + 1;
            if (name.Length == 0 || name.Contains('\n') || name.Contains('\r') || IsSkippedFilesListFrame(name)
                || name == SkippedFilesListFoldersNote || !NamesExactly(name)
                || written >= MaxSkippedFilesNamed || bytes > budget)
            {
                allNamed = false;
            }
            else
            {
                writer.Write(name + "\n");
                budget -= bytes;
                written++;
            }
        }
        if (notStoredExactly > 0)
            writer.Write("BrimeMex also left out files or folders whose names it can't store exactly in a backup: rename them in the data folder, then make a new backup.\n");
        if (!allNamed || written == 0 || notStoredExactly > 0)
            writer.Write(notAllNamed + "\n");
        writer.Write(footer + "\n");
        return allNamed && written > 0 && notStoredExactly == 0;
    }

    internal static SkippedFilesList? SkippedFilesInBackup(string zipPath, StringComparison? comparison = null)
    {
        try
        {
            using ZipArchive zip = ZipFile.OpenRead(zipPath);
            return SkippedFilesIn(zip, comparison);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    internal static string OmittedFilesNamed(IReadOnlyList<string> omitted) => string.Join(", ", omitted);

    public static (IReadOnlyList<string>, IReadOnlyList<string>) SplitByCause(IReadOnlyList<string> names) =>
        (names.Where(LeftOutByItsName).ToList(), names.Where(n => !LeftOutByItsName(n)).ToList());

    public static (IReadOnlyList<string> byName, IReadOnlyList<string> folders, IReadOnlyList<string> files) SplitByKind(IReadOnlyList<string> names)
    {
        var (byName, other) = SplitByCause(names);
        return (byName, other.Where(IsUnlistedFolder).ToList(), other.Where(n => !IsUnlistedFolder(n)).ToList());
    }

    internal static bool IsUnlistedFolder(string listedName) => listedName.EndsWith('/');

    internal static bool AllUnreadableFiles(IReadOnlyList<string> names) =>
        names.All(n => !LeftOutByItsName(n) && !IsUnlistedFolder(n));

    internal static string FoldersNamed(IReadOnlyList<string> folders, Func<IReadOnlyList<string>, string>? named = null) =>
        (folders.Count == 1 ? "the folder " : "the folders ")
        + (named is null ? OmittedFilesNamed(folders) : named(folders));

    internal static string LostItems(IReadOnlyList<string> files, IReadOnlyList<string> folders) =>
        string.Join(" and ", new[]
        {
            files.Count > 0 ? OmittedFilesNamed(files) : null,
            folders.Count > 0 ? "everything inside " + FoldersNamed(folders) : null,
        }.OfType<string>());

    internal static string WhatToCheckFor(IReadOnlyList<string> names, string pronoun)
    {
        var (byName, folders, unreadable) = SplitByKind(names);
        if (folders.Count == 0)
            return pronoun;
        var files = byName.Concat(unreadable).ToList();
        return (files.Count > 0 ? OmittedFilesNamed(files) + " and " : "")
            + "the files you expect inside " + FoldersNamed(folders);
    }

    internal static string FolderRemedySentence(IReadOnlyList<string> names)
    {
        var folders = names.Where(n => !LeftOutByItsName(n) && IsUnlistedFolder(n)).ToList();
        if (folders.Count == 0)
            return "";
        bool one = folders.Count == 1;
        return $" To include what's inside {(one ? "it" : "them")}, give your account access to list {(one ? "that folder" : "those folders")}, then make a new backup.";
    }

    internal static bool LeftOutByItsName(string listedName) =>
        listedName.Length > 0 && !listedName.Contains('/') && !listedName.Contains('\\')
        && IsGeneratedExportEntry(listedName);

    internal static string WhatACleanRestoreDoesWith(IReadOnlyList<string> names)
    {
        static string Them(IReadOnlyList<string> n) => n.Count == 1 ? "it" : "them";
        static string KeptInPlace(IReadOnlyList<string> n) => n.Count == 1
            ? "leaves it in place if it is already in your data folder"
            : "leaves them in place if they are already in your data folder";

        var (byName, unreadable) = SplitByCause(names);
        var (_, folders, files) = SplitByKind(names);
        if (folders.Count > 0)
            return "A clean restore replaces your whole household with what the backup holds, so it would leave you without "
                + LostItems(files, folders)
                + (byName.Count > 0 ? "; it never writes " + OmittedFilesNamed(byName) + " back, and " + KeptInPlace(byName) : "");
        if (byName.Count == 0)
            return "A clean restore replaces your whole household with what the backup holds, so it would leave you without " + Them(names);
        if (unreadable.Count == 0)
            return "A clean restore never writes " + Them(names) + " back, and " + KeptInPlace(names);
        return $"A clean restore replaces your whole household with what the backup holds, so it would leave you without {OmittedFilesNamed(unreadable)}; "
            + $"it never writes {OmittedFilesNamed(byName)} back, and {KeptInPlace(byName)}";
    }

    internal static string WhyTheBackupLacks(IReadOnlyList<string> names, Func<IReadOnlyList<string>, string>? named = null)
    {
        static string Them(IReadOnlyList<string> n) => n.Count == 1 ? "it" : "them";

        var (byName, unreadable) = SplitByCause(names);
        var (_, folders, files) = SplitByKind(names);
        if (folders.Count > 0)
        {
            Func<IReadOnlyList<string>, string> nameThem = named ?? OmittedFilesNamed;
            var reasons = new List<string>();
            if (files.Count > 0)
                reasons.Add("couldn't read " + nameThem(files) + " when it made that backup");
            if (byName.Count > 0)
                reasons.Add("leaves " + nameThem(byName) + " out of every backup by name (its own export folders are called exports and decrypted-export)");
            reasons.Add($"couldn't list {FoldersNamed(folders, nameThem)} when it made that backup, so the backup holds none of the files "
                + $"inside {(folders.Count == 1 ? "it" : "them")}, however many there are");
            var clauses = reasons.Select((reason, i) => (i == 0 ? "BrimeMex " : "it ") + reason).ToList();
            return clauses.Count == 1
                ? clauses[0]
                : string.Join(", ", clauses.Take(clauses.Count - 1)) + ", and " + clauses[^1];
        }
        if (byName.Count == 0)
            return "BrimeMex couldn't read " + Them(names) + " when it made that backup";
        if (unreadable.Count == 0)
            return "BrimeMex leaves " + Them(names) + " out of every backup by name (its own export folders are called exports and decrypted-export)";
        return $"BrimeMex couldn't read {OmittedFilesNamed(unreadable)} when it made that backup, and it leaves {OmittedFilesNamed(byName)} "
            + "out of every backup by name (its own export folders are called exports and decrypted-export)";
    }

    internal static string IncompleteBackupCleanRestoreRefusal(IReadOnlyList<string> omitted)
    {
        bool one = omitted.Count == 1;
        var (byName, unreadable) = SplitByCause(omitted);
        if (SplitByKind(omitted).Item2.Count > 0)
            return $"This backup is incomplete: {WhyTheBackupLacks(omitted)}. The backup lists {(one ? "it" : "them")} in {SkippedFilesListEntry}. {WhatACleanRestoreDoesWith(omitted)}. Nothing was changed. Choose a complete backup, or use the ordinary (overlay) restore "
                + "where it is offered, which keeps every file this backup doesn't hold. To replace your household with it anyway, tick \"Restore anyway, without these files\" under that backup and confirm again."
                + FolderRemedySentence(omitted);
        string why = byName.Count == 0
            ? OmittedFilesNamed(omitted) + " couldn't be read when it was made"
            : string.Join("; ", new[]
            {
                unreadable.Count > 0 ? OmittedFilesNamed(unreadable) + " couldn't be read when it was made" : null,
                OmittedFilesNamed(byName) + " " + (byName.Count == 1 ? "is" : "are") + " left out of every backup by name, because BrimeMex's own export folders use those names",
            }.OfType<string>());
        return $"This backup is incomplete: {why}, so {(one ? "it isn't" : "they aren't")} in it "
            + $"(the backup lists {(one ? "it" : "them")} in {SkippedFilesListEntry}). {WhatACleanRestoreDoesWith(omitted)}. Nothing was changed. Choose a complete backup, or use "
            + "the ordinary (overlay) restore where it is offered, which keeps every file this backup doesn't hold. To replace your household with it anyway, tick \"Restore anyway, without these files\" under that backup and confirm again.";
    }

    internal static string StaleOmissionAcknowledgementRefusal(IReadOnlyList<string> omitted) =>
        "Nothing was changed. The list of files this backup is missing isn't the one you confirmed: it now lists "
        + OmittedFilesNamed(omitted)
        + ". Reload this page, check the list again, and confirm again if you still want to restore it without them.";
}
