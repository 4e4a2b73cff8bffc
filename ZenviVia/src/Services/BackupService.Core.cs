using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using ZenviVia.Core;

namespace ZenviVia.Services;

/// <summary>
/// The backup service's construction and shared state (the data service whose folder it backs up,
/// the log, the mobile-sync writer gate a restore holds, the clock backups are named by), and the
/// archive mechanics the other pieces build on: which files go into a backup, the records a backup
/// carries inside it (its skipped-files list, its completeness record and its links-left-out comment),
/// rotation of old backups, and the staging and installing of a restore.
/// </summary>
public partial class BackupService
{
    /// <summary>The refusal when a backup file is there but can't be opened or read.</summary>
    private const string UnreadableBackup =
        "BrimeMex couldn't read that backup file. Nothing in your household's files was changed. Check that the file isn't open in another program, then try again.";

    /// <summary>How many backups rotation keeps (snapshots a restore still needs are kept as well).</summary>
    internal const int MaxKept = 10;

    /// <summary>The name prefix of the snapshot a set-aside takes first.</summary>
    internal const string SetAsideSnapshotPrefix = "pre-set-aside-";

    /// <summary>The archive entry that lists what a backup could not hold.</summary>
    internal const string SkippedFilesListEntry = "brimemex-skipped-files.txt";

    /// <summary>The archive entry that records every file a complete backup holds.</summary>
    internal const string CompletenessRecordEntry = "brimemex-backup-complete.json";

    internal const int MaxSkippedFilesListBytes = 1_048_576;
    internal const int MaxSkippedFilesNamed = 10_000;

    internal const string SkippedFilesListHeader =
        "BrimeMex couldn't put these files in this backup when it made it:";
    internal const string SkippedFilesListHeaderWithFolders =
        "BrimeMex couldn't put these files and folders in this backup when it made it:";
    internal const string SkippedFilesListFooter =
        "Restore them from another backup or add them again.";
    internal const string SkippedFilesListFooterByName =
        "Restore them from another backup or add them again; files BrimeMex leaves out of every backup by name (exports, decrypted-export) stay in the data folder.";
    internal const string SkippedFilesListFooterWithFolders =
        "Restore them from another backup or add them again; a folder BrimeMex couldn't list is in none of its files here.";
    internal const string SkippedFilesListFooterWithFoldersByName =
        "Restore them from another backup or add them again; a folder BrimeMex couldn't list is in none of its files here, and files it leaves out of every backup by name (exports, decrypted-export) stay in the data folder.";
    internal const string SkippedFilesListNotAllNamed =
        "BrimeMex couldn't name every file this backup lacks.";
    internal const string SkippedFilesListNotAllNamedWithFolders =
        "BrimeMex couldn't name every file or folder this backup lacks.";
    internal const string SkippedFilesListNotStoredExactly =
        "BrimeMex also left out files or folders whose names it can't store exactly in a backup: rename them in the data folder, then make a new backup.";
    internal const string SkippedFilesListFoldersNote =
        "A line ending in / is a folder BrimeMex couldn't list when it made this backup, not a file: the backup holds none of the files inside it, however many there are. To include them, give your account access to list that folder, then make a new backup.";

    /// <summary>Each header with the footers that may close it.</summary>
    internal static readonly (string, string)[] SkippedFilesListPairs =
    [
        (SkippedFilesListHeader, SkippedFilesListFooter),
        (SkippedFilesListHeader, SkippedFilesListFooterByName),
        (SkippedFilesListHeaderWithFolders, SkippedFilesListFooterWithFolders),
        (SkippedFilesListHeaderWithFolders, SkippedFilesListFooterWithFoldersByName),
    ];

    /// <summary>The stand-in for a link in the data folder whose name could not be recorded.</summary>
    internal const string UnnamedLinkLeftOut = "(a link BrimeMex couldn't name)";
    /// <summary>Every archive comment this code writes begins with the family; this version with the prefix.</summary>
    internal const string LinksLeftOutCommentFamily = "brimemex-links-left-out";
    internal const string LinksLeftOutCommentPrefix = "brimemex-links-left-out-v1:";
    /// <summary>A zip comment holds at most 65,535 bytes.</summary>
    internal const int LinksLeftOutCommentBudgetBytes = 60_000;
    internal const int MaxLinksLeftOutCounted = 1_000_000;
    internal const string LinksLeftOutUnreadableRowNote =
        "BrimeMex can't read this backup's record of the links it left out, so it may not hold what a junction or symbolic link in your data folder pointed to.";

    internal const string KeyedRestoreJournalFileName = "keyed-restore-journal.json";
    internal const string KeyedRestoreExitLogFileName = "keyed-restore-exits.log";
    private const string RestoreStagingPrefix = ".restore-staging-";

    /// <summary>Top-level folders BrimeMex writes from the household's own data; backups leave them out by name.</summary>
    private static readonly string[] GeneratedExportFolders = ["exports", "decrypted-export"];

    /// <summary>Files tied to this computer or this user: a restore keeps this machine's copies.</summary>
    private static readonly (string File, MachineBoundCredentialKind Kind)[] MachineBoundCredentialFiles =
    [
        ("license.dat", MachineBoundCredentialKind.License),
        ("license.json", MachineBoundCredentialKind.License),
        ("activation.dat", MachineBoundCredentialKind.Activation),
        ("legal-acceptance.dat", MachineBoundCredentialKind.LegalAcceptance),
        ("device.json", MachineBoundCredentialKind.Device),
        ("app-password.dat", MachineBoundCredentialKind.AppPassword),
    ];

    /// <summary>Strict UTF-8: an unencodable name throws instead of being replaced.</summary>
    internal static readonly UTF8Encoding StrictUtf8 = new(false, true);

    /// <summary>A rooted folder under which archive entry names are resolved to compare them as paths.</summary>
    internal static readonly string NeutralArchiveRoot = OperatingSystem.IsWindows() ? @"C:\brimemex-archive" : "/brimemex-archive";

    private static readonly Dictionary<KeyedRestorePhase, string> PhaseNames = new()
    {
        [KeyedRestorePhase.Untouched] = "untouched",
        [KeyedRestorePhase.Prepared] = "prepared",
        [KeyedRestorePhase.Replacing] = "replacing",
        [KeyedRestorePhase.Installing] = "installing",
        [KeyedRestorePhase.Installed] = "installed",
        [KeyedRestorePhase.Complete] = "complete",
        [KeyedRestorePhase.Abandoning] = "abandoning",
    };

    private static readonly Dictionary<KeyedRestoreFolderProof, string> ProofNames = new()
    {
        [KeyedRestoreFolderProof.Backup] = "backup",
        [KeyedRestoreFolderProof.Snapshot] = "snapshot",
        [KeyedRestoreFolderProof.Household] = "household",
    };

    private static readonly HeldArchiveEvidence NoArchiveEvidence = new(false, false, null!);

    private readonly DataService _data;
    private readonly ILogger<BackupService> _log;
    private readonly MobileSyncMutationGate _mobileSyncMutationGate;
    private readonly TimeProvider _clock;
    private readonly PreferencesService? _preferences;

    /// <summary>Test seams: each is called at the step its name gives.</summary>
    internal Action? WaitingForDataFolderLease { get; set; }
    internal Action? AcquiredDataFolderLease { get; set; }
    internal Action<string>? KeyedRestoreStep { get; set; }
    internal Action<KeyedRestoreKey>? KeyedRestoreKeyIssued { get; set; }
    internal Action<string>? ArchiveEvidenceHashed { get; set; }

    public BackupService(DataService data, ILogger<BackupService> log, MobileSyncMutationGate mobileSyncMutationGate,
        TimeProvider? clock = null, PreferencesService? preferences = null)
    {
        _preferences = preferences;
        _data = data ?? throw new ArgumentNullException(nameof(data));
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _mobileSyncMutationGate = mobileSyncMutationGate ?? throw new ArgumentNullException(nameof(mobileSyncMutationGate));
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>The backups folder inside the data folder.</summary>
    public string BackupDirectory => Path.Combine(_data.DataFolder, "backups");

    public string KeyedRestoreJournalPath => KeyedRestoreJournalPathFor(_data.DataFolder);

    /// <summary>A restore with a recovery key was started here and has not reached an exit.</summary>
    public bool HasUnfinishedKeyedRestore => HasUnfinishedKeyedRestoreIn(_data.DataFolder);

    /// <summary>Makes a backup of the data folder now, under the data write lease.</summary>
    public BackupResult CreateBackup(string prefix = "brimemex-backup-")
    {
        if (!IsBackupFileName(prefix + "x.zip"))
            throw new ArgumentException("Unknown backup name prefix", nameof(prefix));
        return RunWithDataFolderLease(() =>
        {
            RefuseArchivingAnIncompleteRestore();
            return CreateBackupLocked(prefix);
        });
    }

    /// <summary>A backup right after the data passphrase changed, so the newest backup opens with the new one.</summary>
    public BackupResult CreateBackupAfterPassphraseChange() => CreateBackup("brimemex-backup-");

    /// <summary>Whether the backup holds data locked with a passphrase.</summary>
    public bool BackupUsesPassphrase(string fileName)
    {
        if (!IsBackupFileName(fileName)) return false;
        var marker = ReadArchiveMarkerBytes(ContainedBackupPath(fileName));
        return marker is not null && MarkerMode(marker) == DataService.EncMode.Passphrase;
    }

    /// <summary>The backups whose data this computer can open, each with how its data is locked.</summary>
    public IReadOnlyList<(BackupInfo Info, DataService.EncMode Mode)> BackupsThisComputerOpens()
    {
        var found = new List<(BackupInfo, DataService.EncMode)>();
        foreach (var backup in ListBackups())
        {
            try
            {
                var marker = ReadArchiveMarkerBytes(backup.FullPath);
                if (marker is null)
                {
                    found.Add((backup, DataService.EncMode.Off));
                    continue;
                }
                var mode = MarkerMode(marker);
                if (mode == DataService.EncMode.Passphrase || _data.BackupEncryptionOpensOnThisComputer(marker))
                    found.Add((backup, mode));
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or JsonException)
            {
                _log.LogWarning(ex, "Backup {File} could not be read to see whether it opens here", backup.FileName);
            }
        }
        return found;
    }

    /// <summary>
    /// Sets an unfinished change aside: takes a complete safety snapshot first (unless the user chose
    /// to go without one), then lets <paramref name="moveAside"/> move the records. Nothing moves when
    /// nothing is unfinished or the snapshot could not be made complete.
    /// </summary>
    public SetAsideResult RunUnfinishedChangeSetAside(Func<bool> incomplete, Func<BackupResult?, SetAsideResult> moveAside,
        bool withoutSnapshot)
    {
        return RunWithDataFolderTransition(() =>
        {
            if (!incomplete())
                return new SetAsideResult(null, "", "", Array.Empty<string>(), null);
            BackupResult? snapshot = null;
            if (!withoutSnapshot)
            {
                try
                {
                    snapshot = CreateBackupLocked(SetAsideSnapshotPrefix, requireComplete: true, prune: false);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or BackupPathNotRepresentableException)
                {
                    throw new SetAsideSnapshotIncompleteException(
                        "The safety snapshot could not be made complete, so nothing was set aside.", ex, BlockingFileOf(ex));
                }
            }
            return moveAside(snapshot);
        });
    }

    private static string? BlockingFileOf(Exception ex) => ex switch
    {
        BackupPathNotRepresentableException named => named.DisplayName,
        FileNotFoundException notFound => notFound.FileName,
        _ => null,
    };

    /// <summary>
    /// The files a backup takes from the data folder, as full paths. Links are reported and not
    /// followed, folders that can't be listed are reported with a trailing /, the generated export
    /// folders are left out by name, and names that can't be stored exactly are reported.
    /// </summary>
    private IEnumerable<string> ArchiveSources(Action<string> linkLeftOut, Action<string> folderUnlistable,
        Action<string>? leftOutByName, Action<string, bool> notStoredExactly)
    {
        var root = _data.DataFolder;
        var pending = new Stack<string>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            var folder = pending.Pop();
            List<string> entries;
            try
            {
                entries = Directory.EnumerateFileSystemEntries(folder).OrderBy(e => e, StringComparer.Ordinal).ToList();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                folderUnlistable(Relative(root, folder) + "/");
                continue;
            }
            foreach (var entry in entries)
            {
                var relative = Relative(root, entry);
                var topLevel = string.Equals(folder, root, StringComparison.Ordinal);
                var name = Path.GetFileName(entry);
                if (topLevel && string.Equals(name, "backups", StringComparison.Ordinal))
                    continue;
                if (topLevel && name.StartsWith(RestoreStagingPrefix, StringComparison.Ordinal))
                    continue;
                if (topLevel && IsGeneratedExportEntry(name))
                {
                    leftOutByName?.Invoke(name);
                    continue;
                }
                var kind = PathProbe.Probe(entry);
                if (PathProbe.IsLink(kind))
                {
                    if (NamesExactly(relative)) linkLeftOut(relative);
                    else notStoredExactly(relative, true);
                    continue;
                }
                if (!NamesExactly(name))
                {
                    notStoredExactly(relative + (kind == PathKind.Directory ? "/" : ""), false);
                    continue;
                }
                if (kind == PathKind.Directory)
                    pending.Push(entry);
                else if (kind == PathKind.File)
                    yield return entry;
                else if (kind == PathKind.Unknown)
                    folderUnlistable(relative + "/");
            }
        }
    }

    private static string Relative(string root, string path)
        => Path.GetRelativePath(root, path).Replace(Path.DirectorySeparatorChar, '/');

    /// <summary>The export folders BrimeMex writes itself, which every backup leaves out by name.</summary>
    internal static bool IsGeneratedExportEntry(string name)
        => GeneratedExportFolders.Any(f => string.Equals(f, name.TrimEnd('/'), StringComparison.OrdinalIgnoreCase));

    /// <summary>A relative path that a zip entry can carry and a restore can write back under the same name.</summary>
    private static bool StoresUnderItsOwnName(string relative, bool onWindows)
        => StoresExactly(relative, onWindows)
            && relative.Split('/').All(segment => segment.Length > 0 && segment is not "." and not "..")
            && (!onWindows || relative.Split('/').All(IsPlainFileName));

    private static Stream OpenArchiveSource(string path) => OpenArchiveSourceFile(path);

    /// <summary>Copies one source into its entry. A read that fails part-way is reported so the pass can be redone without it.</summary>
    private static long CopyArchiveSource(Stream input, Stream output, string relative, bool requireComplete)
    {
        var buffer = new byte[81920];
        long total = 0;
        while (true)
        {
            int read;
            try
            {
                read = input.Read(buffer, 0, buffer.Length);
            }
            catch (IOException ex) when (!requireComplete)
            {
                throw new ArchiveSourceReadFailedPartWayException(relative, ex);
            }
            if (read == 0) return total;
            output.Write(buffer, 0, read);
            total += read;
        }
    }

    /// <summary>Records every stored entry, so a reader can tell a complete backup from one that lost files.</summary>
    private static void WriteCompletenessRecord(ZipArchive zip, IReadOnlyList<string> storedNames)
    {
        using var stream = zip.CreateEntry(CompletenessRecordEntry, CompressionLevel.Fastest).Open();
        JsonSerializer.Serialize(stream, new CompletenessRecord(1, storedNames.Count, storedNames.ToList()));
    }

    /// <summary>Reads the completeness record back from the written archive and checks every file it names is there.</summary>
    private static void VerifyCompletenessRecord(string archivePath)
    {
        using var zip = ZipFile.OpenRead(archivePath);
        var entry = zip.GetEntry(CompletenessRecordEntry) ?? throw new InvalidDataException("The backup's completeness record is missing.");
        CompletenessRecord? record;
        using (var stream = entry.Open())
            record = JsonSerializer.Deserialize<CompletenessRecord>(stream);
        if (record is null || record.Files is null || record.Count != record.Files.Count)
            throw new InvalidDataException("The backup's completeness record can't be read back.");
        var names = zip.Entries.Select(e => e.FullName).ToHashSet(StringComparer.Ordinal);
        if (!record.Files.All(names.Contains))
            throw new InvalidDataException("The backup lacks a file its completeness record names.");
    }

    private sealed record CompletenessRecord(int Version, int Count, List<string> Files);

    private static void FlushSafetySnapshotToDisk(FileStream snapshot) => snapshot.Flush(flushToDisk: true);

    /// <summary>
    /// Deletes the oldest backups past the first <paramref name="keep"/>. Snapshots in
    /// <paramref name="reachable"/> and the files an unfinished keyed restore names are never deleted.
    /// </summary>
    private int PruneOldBackups(int keep, ICollection<string>? reachable = null)
    {
        if (!Directory.Exists(BackupDirectory)) return 0;
        var spared = new HashSet<string>(reachable ?? Array.Empty<string>(), StringComparer.Ordinal);
        try
        {
            if (ReadKeyedRestoreJournal() is { } journal)
            {
                spared.Add(journal.Archive);
                spared.Add(journal.Snapshot);
            }
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            // An unreadable journal may name any backup, so nothing is pruned.
            return 0;
        }
        var pruned = 0;
        foreach (var old in new DirectoryInfo(BackupDirectory).EnumerateFiles("*.zip")
                     .Where(f => IsBackupFileName(f.Name))
                     .OrderByDescending(f => f.LastWriteTimeUtc)
                     .Skip(keep)
                     .Where(f => !spared.Contains(f.Name)))
        {
            old.Delete();
            pruned++;
        }
        return pruned;
    }

    /// <summary>The newest pre-demo snapshot: it is the way back to the household from before the example data, so rotation keeps it.</summary>
    private List<string>? PreDemoSnapshotsKeptPastRotation()
    {
        if (!Directory.Exists(BackupDirectory)) return null;
        var newest = new DirectoryInfo(BackupDirectory).EnumerateFiles("pre-demo-*.zip")
            .Where(f => IsBackupFileName(f.Name))
            .OrderByDescending(f => f.LastWriteTimeUtc)
            .FirstOrDefault();
        return newest is null ? null : [newest.Name];
    }

    internal static string FormatBytes(long bytes) => bytes switch
    {
        < 1024 => bytes.ToString(CultureInfo.InvariantCulture) + " B",
        < 1024 * 1024 => (bytes / 1024.0).ToString("0.#", CultureInfo.InvariantCulture) + " KB",
        < 1024L * 1024 * 1024 => (bytes / (1024.0 * 1024)).ToString("0.#", CultureInfo.InvariantCulture) + " MB",
        _ => (bytes / (1024.0 * 1024 * 1024)).ToString("0.##", CultureInfo.InvariantCulture) + " GB",
    };

    /// <summary>An unfinished restore must reach one of its own exits before the folder is archived or replaced again.</summary>
    private void RefuseArchivingAnIncompleteRestore()
    {
        if (HasUnfinishedKeyedRestore)
            throw new InvalidOperationException("A restore with a recovery key is unfinished in this data folder; finish, roll back or end it first.");
    }

    /// <summary>The encryption information a backup carries, or null when its data is plain.</summary>
    private static byte[]? ReadArchiveMarkerBytes(string archivePath)
    {
        using var zip = ZipFile.OpenRead(archivePath);
        var entry = zip.GetEntry(SchemaMigration.EncryptionMarkerFileName);
        if (entry is null) return null;
        using var stream = entry.Open();
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        return ms.ToArray();
    }

    private static DataService.EncMode MarkerMode(byte[] marker)
    {
        using var doc = JsonDocument.Parse(marker);
        if (doc.RootElement.TryGetProperty("enabled", out var enabled) && enabled.ValueKind == JsonValueKind.False)
            return DataService.EncMode.Off;
        var mode = doc.RootElement.TryGetProperty("mode", out var m) && m.ValueKind == JsonValueKind.String ? m.GetString() : null;
        return Enum.TryParse<DataService.EncMode>(mode, ignoreCase: true, out var parsed) ? parsed : DataService.EncMode.Error;
    }

    private KeyedRestoreJournal? ReadKeyedRestoreJournal()
    {
        var path = KeyedRestoreJournalPath;
        if (!File.Exists(path)) return null;
        JsonNode? node;
        try
        {
            node = JsonNode.Parse(DurableFile.ReadAllBytesShared(path));
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("The restore journal can't be read.", ex);
        }
        if (node is not JsonObject json)
            throw new InvalidDataException("The restore journal can't be read.");
        string Text(string key) => json[key]?.GetValue<string>() ?? "";
        bool Flag(string key) => json[key]?.GetValue<bool>() ?? false;
        var phaseName = Text("phase");
        var phase = PhaseNames.FirstOrDefault(p => p.Value == phaseName);
        if (phase.Value is null)
            throw new InvalidDataException("The restore journal names a phase this version doesn't know.");
        var proofName = json["proven"]?.GetValue<string>();
        var proof = proofName is null ? KeyedRestoreFolderProof.None : ProofNames.FirstOrDefault(p => p.Value == proofName).Key;
        return new KeyedRestoreJournal(Text("archive"), Text("archive_sha256"), Text("snapshot"), Text("snapshot_sha256"),
            Text("key_id"), Text("dek_id"), phase.Key, proof, Flag("keep_confirmed"), Flag("kept_unverified"),
            json["omissions_acknowledged"]?.GetValue<string>(), json["archive_links_left_out"]?.GetValue<string>(),
            json["snapshot_links_left_out"]?.GetValue<string>(), Flag("kept_may_hold_snapshot"));
    }

    /// <summary>Removes staging folders a restore left behind in the backups folder.</summary>
    private void RemoveStaleRestoreStaging()
    {
        if (!Directory.Exists(BackupDirectory)) return;
        foreach (var stale in Directory.EnumerateDirectories(BackupDirectory, RestoreStagingPrefix + "*"))
        {
            try { Directory.Delete(stale, recursive: true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _log.LogWarning(ex, "Could not remove restore staging {Folder}", stale);
            }
        }
    }

    /// <summary>
    /// Opens a backup for a restore and checks what it lacks: a backup whose skipped-files list names
    /// files is restored cleanly only with the user's acknowledgement of exactly that list. Returns the
    /// archive's encryption information (null for plain data) and the omitted files (null when none).
    /// </summary>
    private ZipArchive OpenBackupForRestore(string path, RestoreMode mode, bool keyed, out byte[]? keyWrap,
        out IReadOnlyList<string>? omitted, FileStream? held, string? acknowledgedOmissions, bool resuming)
    {
        ZipArchive zip;
        try
        {
            zip = held is null
                ? new ZipArchive(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read), ZipArchiveMode.Read)
                : new ZipArchive(held, ZipArchiveMode.Read, leaveOpen: true);
            if (held is not null) held.Position = 0;
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            throw new RestoreArchiveUnreadableException(Path.GetFileName(path) + " can't be read as a backup, so nothing changed.", ex);
        }
        try
        {
            var fileName = Path.GetFileName(path);
            var markerEntry = zip.GetEntry(SchemaMigration.EncryptionMarkerFileName);
            keyWrap = null;
            if (markerEntry is not null)
            {
                using var stream = markerEntry.Open();
                using var ms = new MemoryStream();
                stream.CopyTo(ms);
                keyWrap = ms.ToArray();
            }
            omitted = null;
            var listed = SkippedFilesIn(zip, DataFolderNameComparison);
            if (listed is { FullyNamed: false } && mode == RestoreMode.Clean && !resuming)
                throw new RestoreBackupValidationException(IncompleteBackupCleanRestoreRefusal(Array.Empty<string>()),
                    new InvalidDataException("The backup's list of skipped files can't be read in full."));
            if (listed is { FullyNamed: true, Names.Count: > 0 })
            {
                omitted = listed.Names;
                if (mode == RestoreMode.Clean || keyed)
                {
                    var token = OmissionAcknowledgementToken(fileName, listed.Names);
                    if (acknowledgedOmissions is null)
                        throw new RestoreBackupValidationException(IncompleteBackupCleanRestoreRefusal(listed.Names),
                            new InvalidDataException("The backup lacks files and their omission wasn't acknowledged."));
                    if (!string.Equals(acknowledgedOmissions, token, StringComparison.Ordinal))
                        throw new RestoreBackupValidationException(StaleOmissionAcknowledgementRefusal(listed.Names),
                            new InvalidDataException("The acknowledged omissions are not this backup's."));
                }
            }
            return zip;
        }
        catch
        {
            zip.Dispose();
            throw;
        }
    }

    /// <summary>A backup unpacked into a staging folder inside the backups folder, ready to install.</summary>
    private sealed class StagedRestore : IDisposable
    {
        public required string Root { get; init; }
        public int UnsafeEntriesBlocked { get; set; }
        public byte[]? Marker { get; set; }
        public MachineBoundCredentialPlan Credentials { get; } = new();
        public List<string> Files { get; } = new();

        public void Dispose()
        {
            try { if (Directory.Exists(Root)) Directory.Delete(Root, recursive: true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>What a restore does with one archive entry.</summary>
    private static RestoreEntryDisposition DispositionOf(ZipArchiveEntry entry, out string relative)
    {
        relative = entry.FullName.Replace('\\', '/');
        if (string.IsNullOrEmpty(entry.Name)) return RestoreEntryDisposition.Ignore;
        if (relative is SkippedFilesListEntry or CompletenessRecordEntry) return RestoreEntryDisposition.Ignore;
        var segments = relative.Split('/');
        if (relative.StartsWith('/') || segments.Any(s => s.Length == 0 || s is "." or "..") || !NamesExactly(relative))
            return RestoreEntryDisposition.Unsafe;
        // A link's mode bits (S_IFLNK) mark an entry that would point outside the folder.
        if (((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000) return RestoreEntryDisposition.Linked;
        if (string.Equals(segments[0], "backups", StringComparison.OrdinalIgnoreCase)) return RestoreEntryDisposition.BackupFolder;
        if (segments.Length == 1 && IsMobileTrustEntry(segments[0]))
            return RestoreEntryDisposition.MobileTrust;
        return RestoreEntryDisposition.Restore;
    }

    /// <summary>Unpacks the archive into a fresh staging folder, counting entries that can't be restored safely.</summary>
    private StagedRestore StageCleanRestore(ZipArchive zip, string fileName)
    {
        Directory.CreateDirectory(BackupDirectory);
        var staged = new StagedRestore { Root = Path.Combine(BackupDirectory, RestoreStagingPrefix + Guid.NewGuid().ToString("N")) };
        try
        {
            Directory.CreateDirectory(staged.Root);
            var rootFull = Path.GetFullPath(staged.Root) + Path.DirectorySeparatorChar;
            foreach (var entry in zip.Entries)
            {
                switch (DispositionOf(entry, out var relative))
                {
                    case RestoreEntryDisposition.Ignore:
                    case RestoreEntryDisposition.BackupFolder:
                    case RestoreEntryDisposition.MobileTrust:
                        continue;
                    case RestoreEntryDisposition.Unsafe:
                    case RestoreEntryDisposition.Linked:
                        staged.UnsafeEntriesBlocked++;
                        _log.LogWarning("Restore of {Backup} refused entry {Entry}", fileName, relative);
                        continue;
                }
                if (!relative.Contains('/') && MachineBoundKind(relative) is { } kind)
                {
                    // This machine's own credential file stays; the backup's copy was sealed to the
                    // computer it was made on.
                    if (File.Exists(Path.Combine(_data.DataFolder, relative)))
                    {
                        staged.Credentials.LiveFilesKept.Add(relative);
                        staged.Credentials.KindsKept.Add(kind);
                        staged.Credentials.SkipArchiveEntry(relative);
                        continue;
                    }
                }
                var target = Path.GetFullPath(Path.Combine(staged.Root, relative));
                if (!target.StartsWith(rootFull, StringComparison.Ordinal))
                {
                    staged.UnsafeEntriesBlocked++;
                    continue;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                try
                {
                    entry.ExtractToFile(target, overwrite: false);
                }
                catch (InvalidDataException)
                {
                    staged.Credentials.EntriesUnreadable++;
                    throw;
                }
                staged.Files.Add(relative);
                if (string.Equals(relative, SchemaMigration.EncryptionMarkerFileName, StringComparison.Ordinal))
                    staged.Marker = File.ReadAllBytes(target);
            }
            return staged;
        }
        catch
        {
            staged.Dispose();
            throw;
        }
    }

    /// <summary>The machine-bound credential files, grouped by the credential they hold.</summary>
    internal static IEnumerable<(MachineBoundCredentialKind, string[])> MachineBoundCredentialSetFiles =>
        MachineBoundCredentialFiles.GroupBy(f => f.Kind).Select(g => (g.Key, g.Select(f => f.File).ToArray()));

    /// <summary>
    /// The phone-pairing trust this computer holds (mobile-*.dat: sync, vault and continuity keys,
    /// freshness state): a restore never carries another computer's device trust in.
    /// </summary>
    internal static bool IsMobileTrustEntry(string rootFileName)
        => rootFileName.StartsWith("mobile-", StringComparison.OrdinalIgnoreCase)
            && rootFileName.EndsWith(".dat", StringComparison.OrdinalIgnoreCase);

    /// <summary>The record that a restore was started and not confirmed complete.</summary>
    internal static bool IsRestoreWitnessEntry(string rootFileName)
        => string.Equals(rootFileName, "account-source-restore-incomplete.json", StringComparison.OrdinalIgnoreCase);

    /// <summary>The record of moved-aside copies and the key they still need.</summary>
    internal static bool IsMovedAsideCustodyEntry(string rootFileName)
        => string.Equals(rootFileName, "moved-aside-custody.txt", StringComparison.OrdinalIgnoreCase);

    private static MachineBoundCredentialKind? MachineBoundKind(string rootFileName)
    {
        foreach (var (file, kind) in MachineBoundCredentialFiles)
            if (string.Equals(file, rootFileName, StringComparison.OrdinalIgnoreCase)) return kind;
        return null;
    }

    /// <summary>
    /// A clean restore replaces the whole household; it is refused when a live file would go without
    /// a copy anywhere: neither in the backup being restored nor in the snapshot about to be taken.
    /// Files the backup left out by name stay in place, so they are not at risk.
    /// </summary>
    private void RefuseUnlessNothingLiveIsLostWithoutACopy(ZipArchive zip, StagedRestore staged, string fileName)
    {
        var lost = new List<string>();
        // Every other live file goes into the safety snapshot taken before anything is deleted.
        _ = ArchiveSources(_ => { }, lost.Add, null, (name, isLink) => { if (!isLink) lost.Add(name); }).Count();
        if (lost.Count > 0)
            throw new RestorePreconditionFailedException(
                $"The restore from {fileName} did not start: BrimeMex couldn't copy {OmittedFilesNamed(lost)} from your data folder into a safety snapshot first, so replacing the folder would lose {(lost.Count == 1 ? "it" : "them")}.",
                new IOException("A live file can't be snapshotted."));
    }

    /// <summary>
    /// Empties the data folder for a clean restore, leaving the backups folder, any restore staging,
    /// and the live files named in <paramref name="keep"/>.
    /// </summary>
    private static void DeleteDataFolderContentsExceptBackups(string dataFolder, bool keepGeneratedExports, ISet<string> keep)
    {
        foreach (var entry in Directory.EnumerateFileSystemEntries(dataFolder))
        {
            var name = Path.GetFileName(entry);
            if (string.Equals(name, "backups", StringComparison.Ordinal) || keep.Contains(name))
                continue;
            if (keepGeneratedExports && IsGeneratedExportEntry(name))
                continue;
            var kind = PathProbe.Probe(entry);
            if (kind == PathKind.Directory)
                Directory.Delete(entry, recursive: true);
            else if (kind == PathKind.FolderLink)
                Directory.Delete(entry);
            else
                File.Delete(entry);
        }
    }

    /// <summary>Moves the staged files into the data folder; returns how many were installed.</summary>
    private int InstallStagedRestore(StagedRestore staged, bool overlay)
    {
        var dataFolder = _data.DataFolder;
        var installed = 0;
        foreach (var relative in staged.Files)
        {
            var from = Path.Combine(staged.Root, relative);
            var to = Path.Combine(dataFolder, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            if (overlay)
                File.Copy(from, to, overwrite: true);
            else
                File.Move(from, to, overwrite: true);
            installed++;
        }
        return installed;
    }

    /// <summary>
    /// Restores a backup into the data folder. An overlay restore writes the backup's files over the
    /// live ones and keeps files the backup doesn't hold; a clean restore replaces the household with
    /// exactly what the backup holds. A safety snapshot of the live folder is taken first unless the
    /// caller restores that very snapshot.
    /// </summary>
    private RestoreResult RestoreFromBackupLocked(string fileName, RestoreMode mode, bool createSafetyBackup,
        bool recordRestoreWitness, FileStream? heldArchive, string? backupPassphrase, string? acknowledgedOmissions)
    {
        if (!IsBackupFileName(fileName))
            throw new ArgumentException("Invalid filename", nameof(fileName));
        var path = ContainedBackupPath(fileName);
        if (heldArchive is null && !File.Exists(path))
            throw new FileNotFoundException("Backup not found: " + fileName, fileName);
        if (HasUnfinishedKeyedRestore && heldArchive is null)
            throw new InvalidOperationException("A restore with a recovery key is unfinished; its own exits come first.");

        using var zip = OpenBackupForRestore(path, mode, false, out var marker, out var omitted, heldArchive, acknowledgedOmissions, false);
        var sourceLinksLeftOut = ParseLinksLeftOutComment(zip.Comment);
        bool? unlockedWithPassphrase = null;

        using var staged = StageCleanRestore(zip, fileName);
        if (staged.UnsafeEntriesBlocked > 0)
            throw new RestoreArchiveUnreadableException(fileName + " could not be restored completely, so nothing changed.",
                new InvalidDataException($"{staged.UnsafeEntriesBlocked} entr{(staged.UnsafeEntriesBlocked == 1 ? "y" : "ies")} can't be restored safely."));
        if (mode == RestoreMode.Clean)
            RefuseUnlessNothingLiveIsLostWithoutACopy(zip, staged, fileName);

        var safetyBackup = "";
        var safetyLinks = LinksLeftOutRecord.NoRecord;
        if (createSafetyBackup)
        {
            try
            {
                var safety = CreateBackupLocked("pre-restore-", requireComplete: mode == RestoreMode.Clean, prune: false);
                safetyBackup = safety.FileName;
                safetyLinks = LinksLeftOutRecord.Of(safety.LinksLeftOut);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or BackupPathNotRepresentableException)
            {
                throw new RestoreSafetyBackupFailedException("The restore did not start because its safety snapshot could not be completed.", ex);
            }
        }

        try
        {
            _data.RecordDataFolderReplacement();
            if (recordRestoreWitness)
                WriteRestoreWitness("A restore was started and has not been confirmed complete.", mode == RestoreMode.Clean);
            if (mode == RestoreMode.Clean)
                DeleteDataFolderContentsExceptBackups(_data.DataFolder, true, staged.Credentials.LiveFilesKept);
            var installed = InstallStagedRestore(staged, overlay: mode == RestoreMode.Overlay);
            _data.DeleteBusinessSqliteShadowIfExists();
            _data.DeletePersonalSqliteShadowIfExists();
            if (recordRestoreWitness)
                DeleteRestoreWitnessRaw();
            if (mode == RestoreMode.Clean && marker is not null && MarkerMode(marker) == DataService.EncMode.Passphrase
                && !string.IsNullOrEmpty(backupPassphrase))
            {
                // UnlockData answers true whenever a key is already loaded, so the typed passphrase is
                // first tried on the backup's own marker.
                unlockedWithPassphrase = _data.UnwrapBackupDataKey(marker, backupPassphrase, out var typedKey) == BackupDataKeyRefusal.None
                    && _data.UnlockData(backupPassphrase);
                typedKey?.Dispose();
            }
            _log.LogInformation("Restored {File} ({Mode}): {Installed} files, safety backup {Snapshot}",
                fileName, mode, installed, safetyBackup == "" ? "(none)" : safetyBackup);
            return new RestoreResult
            {
                RestoredFrom = fileName,
                Mode = mode,
                FilesRestored = installed,
                SafetyBackupFileName = safetyBackup,
                SafetyBackupLinksLeftOut = safetyLinks,
                SourceLinksLeftOut = sourceLinksLeftOut,
                OmittedFiles = mode == RestoreMode.Clean ? omitted ?? Array.Empty<string>() : Array.Empty<string>(),
                UnlockedWithBackupPassphrase = unlockedWithPassphrase,
            };
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or NotSupportedException)
        {
            throw new RestoreFailedException("The restore did not finish.", safetyBackup, ex)
            {
                SafetyBackupLinksLeftOut = safetyLinks,
            };
        }
    }
}

/// <summary>One backup file on disk.</summary>
public sealed class BackupInfo
{
    public string FileName { get; init; } = "";
    public DateTime CreatedAt { get; init; }
    public long SizeBytes { get; init; }
    public string FullPath { get; init; } = "";
    public bool IsSafetyBackup { get; init; }
    public bool IsAutoBackup { get; init; }
    /// <summary>The files the backup's own list says it skipped; null when it has no list.</summary>
    public IReadOnlyList<string>? SkippedFiles { get; init; }
    public bool SkippedFilesFullyNamed { get; init; } = true;
    /// <summary>What the backup recorded about links it left out (read from the archive's comment).</summary>
    public LinksLeftOutRecord LinksLeftOutRecord => BackupService.ReadLinksLeftOut(FullPath);
    public string SizeFormatted => BackupService.FormatBytes(SizeBytes);
    /// <summary>The backup's own list says it lacks files, or can't name all it lacks.</summary>
    public bool IsIncomplete => SkippedFiles is { Count: > 0 } || !SkippedFilesFullyNamed;
    public string SkippedFilesNamed => BackupService.OmittedFilesNamed(SkippedFiles ?? []);
    /// <summary>The backup recorded links it left out, or a record of them that can't be read.</summary>
    public bool LinksLeftOutMarked => LinksLeftOutRecord.State != LinksLeftOutState.None;
    /// <summary>The digest a restore without this backup's omitted files must be confirmed with; null when it omits nothing by name.</summary>
    public string? OmissionToken => SkippedFilesFullyNamed && SkippedFiles is { Count: > 0 } skipped
        ? BackupService.OmissionAcknowledgementToken(FileName, skipped) : null;
    /// <summary>The backup can't name all it lacks, so no acknowledgement can cover it and Clean Restore refuses it.</summary>
    public bool CleanRestoreRefusedOutright => !SkippedFilesFullyNamed;
}

/// <summary>The links-left-out record a backup carries in its archive comment.</summary>
internal sealed record LinksLeftOutComment(int Count, List<string> Links);

/// <summary>A name in the data folder that a backup can't store exactly, so the backup was refused.</summary>
public sealed class BackupPathNotRepresentableException : IOException
{
    public BackupPathNotRepresentableException(string displayName)
        : base("BrimeMex can't store the name of " + displayName + " exactly in a backup. Rename it in your data folder, then try again.")
        => DisplayName = displayName;

    public string DisplayName { get; }
}

/// <summary>More links than a backup's comment can count, so the backup was refused rather than understate them.</summary>
public sealed class LinksLeftOutNotRecordableException : IOException
{
    public LinksLeftOutNotRecordableException(int count)
        : base($"The data folder holds {count} links, more than a backup can record; nothing was backed up.") => Count = count;

    public int Count { get; }
}

/// <summary>A data file whose read failed after part of it was written into the archive.</summary>
internal sealed class ArchiveSourceReadFailedPartWayException : IOException
{
    public ArchiveSourceReadFailedPartWayException(string entryName, Exception inner)
        : base(entryName + " could not be read to its end.", inner) => EntryName = entryName;

    public string EntryName { get; }
}

/// <summary>Another window holds the recovery exit, so the restore did not start.</summary>
public sealed class RestoreExitBusyException(string message, Exception inner) : IOException(message, inner);

/// <summary>Something a restore must do before it touches data could not be done, so nothing changed.</summary>
public sealed class RestorePreconditionFailedException(string message, Exception inner) : IOException(message, inner);

/// <summary>The backup can't be read or restored completely, so nothing changed.</summary>
public sealed class RestoreArchiveUnreadableException(string message, Exception inner) : IOException(message, inner);

/// <summary>The backup was refused as it stands (changed, incomplete without consent, or not this household's).</summary>
public sealed class RestoreBackupValidationException(string message, Exception inner) : IOException(message, inner)
{
    /// <summary>What the chosen backup holds that conflicts with the one the unfinished restore began with; null when no conflict stopped it.</summary>
    public string? ArchiveConflict { get; init; }
    /// <summary>Why the backup's completeness could not be proven; null when that is not why it stopped.</summary>
    public string? CompletenessUnproven { get; init; }
}

/// <summary>The safety snapshot a restore takes first could not be completed, so the restore did not start.</summary>
public sealed class RestoreSafetyBackupFailedException(string message, Exception inner) : IOException(message, inner);

/// <summary>A store the backup holds could not be readied for the restore, so it stopped before replacing data.</summary>
public sealed class RestoreBackupStorePreconditionFailedException(string message, Exception inner) : IOException(message, inner);
