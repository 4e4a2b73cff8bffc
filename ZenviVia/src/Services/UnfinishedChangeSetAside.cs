using System.Text.Json;
using ZenviVia.Core;

namespace ZenviVia.Services;

/// <summary>
/// Sets an unfinished change aside, so a person whose save or import
/// stopped partway can start over without their data having to go
/// away too.
/// 
/// "Set aside", not "clear": nothing is deleted. The records the
/// interrupted change wrote are moved into a folder inside the backups
/// folder, together with a small manifest naming the safety snapshot
/// that was taken just before (when there is one) and the accounts
/// involved.
/// 
/// An unfinished account change is set aside as well. A merge or a
/// split changes the same account records a save does, so its
/// per-account marker is part of the same mess.
/// 
/// While the data folder is locked, the one record that can be set
/// aside is the restore witness (see
/// <see cref="SetAsideUnfinishedRestoreWitness"/>).
/// </summary>
public sealed class UnfinishedChangeSetAside(DataService data, BackupService backup,
    TimeProvider? clock = null)
{
    /// <summary>
    /// Both services are required; only the clock may be left out, and the system clock is used
    /// then.
    /// </summary>
    private readonly DataService _data = data ?? throw new ArgumentNullException(nameof(data));
    private readonly BackupService _backup = backup ?? throw new ArgumentNullException(nameof(backup));
    private readonly TimeProvider _clock = clock ?? TimeProvider.System;

    /// <summary>Called with each record's relative name just before it is moved.</summary>
    internal Action<string>? BeforeMovingAside;

    public const string FolderPrefix = "set-aside-";
    public const string ManifestFileName = "set-aside.json";

    /// <summary>
    /// The answer the screen makes the person type before anything is
    /// set aside.
    /// </summary>
    public const string Confirmation = "SET ASIDE";

    /// <summary>
    /// What the same answer is when no snapshot could be taken first.
    /// Longer on purpose, so that leaving the stronger sentence out
    /// looks deliberate rather than slipped past.
    /// </summary>
    public const string WithoutSnapshotConfirmation = "SET ASIDE WITHOUT SNAPSHOT";

    /// <summary>The page that sets an unfinished change aside.</summary>
    public const string AccountRecoveryPath = "/SetAsideUnfinishedChange";

    /// <summary>
    /// A marker in the backups folder that
    /// <see cref="TryTakePendingDataHealthLanding"/> takes once.
    /// </summary>
    public const string LandingMarkerFileName = "set-aside-landing.pending";

    /// <summary>
    /// Why a snapshot could not be finished, as the screen posts it back.
    /// </summary>
    public const string BlockedByUnreadableFile = "file";
    public const string BlockedByUnlistedFolder = "folder";
    public const string BlockedByNameNotStored = "name";

    private readonly object _landingGate = new();

    /// <summary>The backups folder the marker was last looked for in.</summary>
    private string? _landingAbsentFor;

    /// <summary>
    /// Sets an unfinished account change aside, with its safety snapshot
    /// (where one could be taken) and a record of where the data came
    /// from.
    /// </summary>
    /// <remarks>
    /// The whole thing, marker and the unfinished merge or split records
    /// alike: <see cref="UnfinishedChangeSetAside"/> describes how the
    /// records are set aside.
    /// </remarks>
    public SetAsideResult SetAsideAccountRecovery(bool withoutSnapshot = false)
        => _backup.RunUnfinishedChangeSetAside(incomplete: _data.AccountSourceRecoveryStillPending,
            moveAside: MoveAccountRecoveryAside, withoutSnapshot: withoutSnapshot);

    public SetAsideResult SetAsideBusinessCorrection(bool withoutSnapshot = false)
        => _backup.RunUnfinishedChangeSetAside(
            incomplete: () => File.Exists(Path.Combine(_data.DataFolder, "business-record-change.pending.json")),
            moveAside: snapshot => MoveAside(snapshot, recoverAccounts: false,
                moveIfPresent: (moveIfPresent, _) =>
                {
                    // Only this one file is moved. The manifest records no accounts, because
                    // noteAccount is never called.
                    moveIfPresent("business-record-change.pending.json");
                }),
            withoutSnapshot: withoutSnapshot);

    /// <summary>True while an unfinished keyed restore is recorded by the
    /// backup service.</summary>
    public bool HasUnfinishedKeyedRestore => _backup.HasUnfinishedKeyedRestore;

    /// <summary>
    /// True when the restore witness left behind while the folder is
    /// locked should be offered: the marker is there, no keyed restore is
    /// unfinished, nothing is already set aside, and the folder is
    /// encrypted and locked.
    /// </summary>
    public bool OffersLockedRestoreWitnessSetAside
    {
        get
        {
            // A witness is offered here only when no keyed restore is unfinished; otherwise that
            // restore is the one to deal with.
            if (!_data.HasAccountSourceRestoreIncompleteMarker || HasUnfinishedKeyedRestore)
            {
                return false;
            }
            if (_data.SetAsideUnfinished)
            {
                return false;
            }
            // Reading the encryption state can throw. Any failure means not offering the set-aside
            // rather than breaking the page.
            try
            {
                // A plain folder is never locked, so the witness is left to the unlocked path.
                if (_data.EncryptionModeValue == DataService.EncMode.Off)
                {
                    return false;
                }
                return _data.EncryptionLocked;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Sets the restore witness aside: the account-source-restore-incomplete.json
    /// record a restore left in the data folder when it stopped partway.
    /// Nothing else in the data folder is touched.
    /// </summary>
    /// <remarks>
    /// The folder is locked, so the record is the whole of what gets set
    /// aside, and the manifest notes that it was set aside while locked.
    /// </remarks>
    public SetAsideResult SetAsideUnfinishedRestoreWitness(bool withoutSnapshot = false)
        => _backup.RunUnfinishedChangeSetAside(
            incomplete: () => _data.HasAccountSourceRestoreIncompleteMarker,
            moveAside: snapshot => MoveAside(snapshot, recoverAccounts: true,
                moveIfPresent: (moveIfPresent, _) =>
                {
                    // This one record is moved and recoverAccounts is true, which is written as
                    // the manifest's whileLocked.
                    moveIfPresent("account-source-restore-incomplete.json");
                }),
            withoutSnapshot: withoutSnapshot);

    private static void RemoveEmptySetAsideFolder(string folderPath)
    {
        try
        {
            var manifest = Path.Combine(folderPath, ManifestFileName);
            if (File.Exists(manifest))
            {
                // The manifest is deleted first, because Directory.Delete without recursion fails
                // on a folder that still holds any file. A folder with moved records therefore
                // survives.
                File.Delete(manifest);
            }
            // Non-recursive on purpose: a folder still holding a moved record throws IOException
            // here, which is swallowed, so set-aside records are never deleted.
            Directory.Delete(folderPath, recursive: false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Where the landing marker lives in the backups folder.
    /// </summary>
    private string LandingMarkerPath => Path.Combine(_backup.BackupDirectory,
        LandingMarkerFileName);

    /// <summary>True while the landing marker is in the backups folder.</summary>
    public bool HasPendingDataHealthLanding => File.Exists(LandingMarkerPath);

    /// <summary>
    /// Returns true once, when the marker is found the first time this
    /// backups folder is checked. The marker is removed before returning,
    /// so it is not taken again.
    /// </summary>
    public bool TryTakePendingDataHealthLanding()
    {
        var backups = _backup.BackupDirectory;
        // The lock makes checking and taking the marker one step, so two concurrent requests
        // cannot both get true.
        lock (_landingGate)
        {
            // The landing is offered at most once per backups folder in this instance. Later calls
            // return false without touching the disk, even if a marker reappears. A different
            // backups folder is checked afresh.
            if (string.Equals(_landingAbsentFor, backups, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            // Noted before the existence check, so both "not there" and "taken" close the check
            // for this folder.
            _landingAbsentFor = backups;
            if (!File.Exists(LandingMarkerPath))
            {
                return false;
            }
            try
            {
                // The result is true even when the delete fails. The caller still gets its one
                // landing, and the _landingAbsentFor check above stops it being offered again in
                // this instance.
                File.Delete(LandingMarkerPath);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
            return true;
        }
    }

    /// <summary>
    /// The snapshot file names the set-aside folders' manifests record,
    /// so those snapshots can be kept.
    /// </summary>
    public static IReadOnlySet<string> SnapshotsNamedBySetAsides(string backupDirectory)
    {
        // Ordinal comparison matches the names exactly as written in the manifests.
        var named = new HashSet<string>(StringComparer.Ordinal);
        try
        {
            if (!Directory.Exists(backupDirectory))
            {
                return named;
            }
            // Folders are found by prefix only, so a folder named this way by hand also
            // contributes its snapshot name.
            foreach (var folder in Directory.EnumerateDirectories(backupDirectory, FolderPrefix + "*"))
            {
                var manifest = ReadManifest(Path.Combine(folder, ManifestFileName));
                // Only names ReadManifest accepted as backup file names reach this set.
                if (manifest.Snapshot is not null)
                {
                    named.Add(manifest.Snapshot);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
        return named;
    }

    private static Manifest ReadManifest(string path)
    {
        // Fresh empty arrays mean callers can enumerate Accounts and SnapshotLinksLeftOut without
        // null checks.
        var empty = new Manifest(null, null, false, false, Array.Empty<int>(), Array.Empty<string>());
        try
        {
            if (!File.Exists(path))
            {
                return empty;
            }
            using var doc = JsonDocument.Parse(File.ReadAllBytes(path));
            var root = doc.RootElement;

            string? snapshot = null;
            var withoutSnapshot = false;
            if (root.TryGetProperty("snapshot", out var snap))
            {
                // Only a name the backup service accepts as a backup file is kept, so a manifest
                // cannot point at an arbitrary path. Any other string is dropped and counts
                // neither as a snapshot nor as "without snapshot".
                if (snap.ValueKind == JsonValueKind.String && BackupService.IsBackupFileName(snap.GetString()))
                {
                    snapshot = snap.GetString();
                }
                else if (snap.ValueKind == JsonValueKind.Null)
                {
                    // Only an explicit JSON null means the change was set aside without a
                    // snapshot. A missing property leaves both fields empty.
                    withoutSnapshot = true;
                }
            }

            DateTime? atUtc = null;
            if (root.TryGetProperty("setAsideAtUtc", out var at) &&
                at.ValueKind == JsonValueKind.String &&
                DateTime.TryParse(at.GetString(), System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.RoundtripKind, out var parsed))
            {
                // RoundtripKind keeps the "O" format's UTC marker, and ToUniversalTime normalises
                // any other offset, so sorting compares like with like.
                atUtc = parsed.ToUniversalTime();
            }

            var whileLocked = root.TryGetProperty("whileLocked", out var locked) &&
                locked.ValueKind == JsonValueKind.True;

            var accounts = new List<int>();
            if (root.TryGetProperty("accounts", out var ids) && ids.ValueKind == JsonValueKind.Array)
            {
                foreach (var id in ids.EnumerateArray())
                {
                    // TryGetInt32 skips numbers that are fractional or too large for an int,
                    // instead of failing the whole manifest.
                    if (id.ValueKind == JsonValueKind.Number && id.TryGetInt32(out var number))
                    {
                        accounts.Add(number);
                    }
                }
            }

            // Lenient about a non-string entry rather than the whole
            // folder going unreadable.
            var parkedAt = new List<string>();
            if (root.TryGetProperty("snapshotLinksLeftOut", out var parked) &&
                parked.ValueKind == JsonValueKind.Array)
            {
                foreach (var link in parked.EnumerateArray())
                {
                    if (link.ValueKind == JsonValueKind.String)
                    {
                        var where = link.GetString();
                        if (!string.IsNullOrEmpty(where))
                        {
                            parkedAt.Add(where);
                        }
                    }
                }
            }

            return new Manifest(atUtc, snapshot, withoutSnapshot, whileLocked, accounts, parkedAt);
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            // A damaged manifest reads as empty rather than failing. List still shows the folder,
            // falling back to the folder's creation time.
            return empty;
        }
    }

    private void MoveIfPresent(string relative, string folderPath, List<string> moved)
    {
        var dataFolder = Path.GetFullPath(_data.DataFolder);
        var source = Path.GetFullPath(Path.Combine(dataFolder, relative));
        // Only records inside the data folder, and never a link.
        if (!source.StartsWith(dataFolder.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(relative + " is not inside the data folder, so it was left where it is.");
        }

        var link = new FileInfo(source);
        if (!link.Exists)
        {
            return;
        }
        // A link is refused rather than moved, so the set-aside folder only ever holds real files,
        // never a pointer back into the data folder or elsewhere.
        if (link.LinkTarget is not null)
        {
            throw new InvalidDataException(relative + " is a link, so it was left where it is.");
        }

        // Relative names use '/', as the literal names passed in do. They are turned into the
        // platform separator so a nested intent lands in a matching subfolder.
        var destination = Path.Combine(folderPath, relative.Replace('/', Path.DirectorySeparatorChar));
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);

        // The hook runs after the checks and after the destination folder exists, so anything it
        // does sees the same state the move is about to act on.
        BeforeMovingAside?.Invoke(relative);
        // overwrite is false, so a record already at the destination makes the move throw instead
        // of replacing it. MoveAside then removes the folder only if it is still empty, so records
        // moved before the failure stay set aside rather than being lost.
        File.Move(source, destination, overwrite: false);
        moved.Add(relative);
    }

    private static void WriteManifest(string folderPath, DateTime atUtc, BackupResult? snapshot,
        bool whileLocked, IReadOnlyCollection<int> accounts)
    {
        var file = Path.Combine(folderPath, ManifestFileName);
        var name = snapshot?.FileName;
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
        {
            writer.WriteStartObject();
            writer.WriteNumber("version", 1);
            writer.WriteString("setAsideAtUtc", atUtc.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
            if (name is null)
            {
                writer.WriteNull("snapshot");
            }
            else
            {
                writer.WriteString("snapshot", name);
            }
            writer.WriteBoolean("whileLocked", whileLocked);
            writer.WriteStartArray("accounts");
            foreach (var id in accounts)
            {
                writer.WriteNumberValue(id);
            }
            writer.WriteEndArray();
            writer.WriteStartArray("snapshotLinksLeftOut");
            foreach (var link in snapshot?.LinksLeftOut ?? Array.Empty<string>())
            {
                writer.WriteStringValue(link);
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        }
        DurableFile.WriteAllBytesAtomic(file, stream.ToArray());
    }

    /// <summary>
    /// The set-aside folders in the backups folder, most recent first.
    /// Read-only: this is what the manage screen lists; nothing is
    /// decrypted and nothing is moved.
    /// </summary>
    /// <remarks>
    /// A folder without a manifest, or that holds no records at all, is
    /// not listed.
    /// </remarks>
    public IReadOnlyList<SetAsideRecord> List()
    {
        var backups = _backup.BackupDirectory;
        var listed = new List<SetAsideRecord>();
        try
        {
            if (!Directory.Exists(backups))
            {
                return listed;
            }
            // ToList takes the directory listing up front, before anything is read.
            foreach (var folder in Directory.EnumerateDirectories(backups, FolderPrefix + "*").ToList())
            {
                try
                {
                    if (!File.Exists(Path.Combine(folder, ManifestFileName)))
                    {
                        continue;
                    }

                    // Links are not followed, so a link placed inside a set-aside folder cannot
                    // pull outside files into the listing. Paths use '/' to match KindOf's
                    // prefixes.
                    var records = DataFolderWalk.FilesNotFollowingLinks(folder)
                        .Select(path => Path.GetRelativePath(folder, path).Replace('\\', '/'))
                        .Where(path => !string.Equals(path, ManifestFileName, StringComparison.Ordinal))
                        .OrderBy(path => path, StringComparer.Ordinal)
                        .ToList();
                    if (records.Count == 0)
                    {
                        continue;
                    }

                    var manifest = ReadManifest(Path.Combine(folder, ManifestFileName));
                    var atUtc = manifest.AtUtc
                        ?? Directory.GetCreationTimeUtc(folder);
                    // The snapshot is reported missing when the manifest names one that is no
                    // longer in the backups folder. A folder set aside without a snapshot is never
                    // "missing" one.
                    var missing = manifest.Snapshot is not null && !File.Exists(Path.Combine(backups, manifest.Snapshot));
                    listed.Add(new SetAsideRecord(
                        FolderName: Path.GetFileName(folder),
                        FolderPath: folder,
                        SetAsideAtUtc: atUtc,
                        SnapshotFileName: manifest.Snapshot,
                        Kinds: records.Select(KindOf).Distinct().Order().ToList(),
                        Files: records,
                        TakenWithoutSnapshot: manifest.WithoutSnapshot)
                    {
                        SnapshotMissing = missing,
                        SetAsideWhileLocked = manifest.WhileLocked,
                        AccountIds = manifest.Accounts,
                        SnapshotLinksLeftOut = manifest.SnapshotLinksLeftOut
                    });
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // One unreadable folder does not hide the others.
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
        // Newest first. Ties keep discovery order, because OrderByDescending is stable.
        return listed.OrderByDescending(record => record.SetAsideAtUtc).ToList();
    }

    internal static SetAsideKind KindOf(string relative)
    {
        if (string.Equals(relative, "financial-write-intent.json", StringComparison.OrdinalIgnoreCase))
        {
            return SetAsideKind.FinancialSave;
        }
        if (string.Equals(relative, "account-source-restore-incomplete.json", StringComparison.OrdinalIgnoreCase))
        {
            return SetAsideKind.UnfinishedRestore;
        }
        if (string.Equals(relative, "business-record-change.pending.json", StringComparison.OrdinalIgnoreCase))
        {
            return SetAsideKind.BusinessCorrection;
        }
        // Intent records sit under this subfolder, and the relative path uses '/', so any record
        // there counts as an account change.
        if (relative.StartsWith("account-source-mutation-intents/", StringComparison.OrdinalIgnoreCase))
        {
            return SetAsideKind.AccountChange;
        }

        return SetAsideKind.Other;
    }

    public static string SnapshotBlockedMessage(SetAsideSnapshotIncompleteException ex,
        bool lockedRestore = false)
    {
        // A file that cannot be read and a name that cannot be stored are
        // different problems, so they get different sentences: the name
        // case asks the person to rename that one file.
        if (ex.InnerException is BackupPathNotRepresentableException named)
        {
            return "Nothing was set aside. BrimeMex could not save a complete "
                + "safety snapshot first, because the name of " + named.DisplayName
                + " in your data folder can't be stored exactly in a backup, so it "
                + "left every file where it was. Rename it in your data folder and "
                + "try again. "
                + (lockedRestore
                    ? "If you can't rename it, you can set the unfinished restore's "
                        + "record aside without a snapshot below."
                    : "If you can't rename it, you can set the change aside "
                        + "without a snapshot below.");
        }
        // A folder that could not be listed needs list access, not a
        // readable file.
        var blocking = ex.BlockingFile;
        // Only a path the backup service reports as an unlisted folder gets the list-access
        // sentence. Every other blocking path is treated as an unreadable file.
        if (blocking is not null && BackupService.IsUnlistedFolder(blocking))
        {
            return "Nothing was set aside. BrimeMex could not save a complete "
                + "safety snapshot first, because it couldn't list the folder "
                + blocking + " in your data folder, so it left every file where it "
                + "was. Give your account access to list that folder, then try "
                + "again. "
                + (lockedRestore
                    ? "If you can't, you can set the unfinished restore's record "
                        + "aside without a snapshot below."
                    : "If you can't, you can set the change aside without a "
                        + "snapshot below.");
        }

        return "Nothing was set aside. BrimeMex could not save a complete "
            + "safety snapshot first, because " + (blocking is not null
                ? "it could not read " + blocking + " in your data folder"
                : "a file in your data folder could not be read ("
                    + ex.Message + ")")
            + ", so it left every file where it was. If another program has "
            + "that file open, close it and try again. "
            + (lockedRestore
                ? "If it stays unreadable, you can set the unfinished restore's "
                    + "record aside without a snapshot below."
                : "If it stays unreadable, you can set the change aside "
                    + "without a snapshot below.");
    }

    public static string NothingSetAsideMessage(Exception ex) =>
        "Nothing was set aside: BrimeMex stopped before moving any file, "
        + "so every record is still where it was. If another program is "
        + "using your data folder, close it and try again. What BrimeMex "
        + "hit: " + ex.Message;

    /// <summary>
    /// The posted blocked-by kind when it is one of the three kinds,
    /// otherwise null.
    /// </summary>
    public static string? BlockedByKindForDisplay(string? posted) =>
        posted is BlockedByUnreadableFile or BlockedByUnlistedFolder or BlockedByNameNotStored
            ? posted
            : null;

    /// <summary>
    /// Turns the exception's own reason into the kind the screen posts
    /// back: the three kinds are the same ones <see cref="CouldNotSnapshot"/>
    /// and <see cref="SnapshotRemedy"/> dispatch on, and the screen must
    /// not have to parse the rendered sentence back apart to choose one.
    /// </summary>
    public static string BlockedByKindOf(SetAsideSnapshotIncompleteException ex)
    {
        // The name case is checked first, matching SnapshotBlockedMessage, so the same exception
        // gets the same kind in both places.
        if (ex.InnerException is BackupPathNotRepresentableException)
        {
            return BlockedByNameNotStored;
        }
        var blocking = ex.BlockingFile;
        return blocking is not null && BackupService.IsUnlistedFolder(blocking)
            ? BlockedByUnlistedFolder
            : BlockedByUnreadableFile;
    }

    /// <summary>
    /// The kind to word the sentence by: the posted kind when it is one
    /// of the three, otherwise worked out from the blocked path.
    /// </summary>
    private static string KindToWord(string blockedBy, string? kind) =>
        BlockedByKindForDisplay(kind)
        ?? (BackupService.IsUnlistedFolder(blockedBy) ? BlockedByUnlistedFolder : BlockedByUnreadableFile);

    public static string CouldNotSnapshot(string blockedBy, string? kind = null) =>
        KindToWord(blockedBy, kind) switch
        {
            BlockedByNameNotStored => "can't store the name of " + blockedBy + " exactly in a backup",
            BlockedByUnlistedFolder => "couldn't list the folder " + blockedBy,
            _ => "could not read " + blockedBy
        };

    public static string SnapshotRemedy(string blockedBy, string? kind = null) =>
        KindToWord(blockedBy, kind) switch
        {
            BlockedByNameNotStored => " Rename it to take one.",
            BlockedByUnlistedFolder =>
                " To take a complete safety snapshot instead, give your account "
                + "access to list that folder, then try again.",
            _ => ""
        };

    /// <summary>
    /// The blocking file as shown: trimmed, cut to 200 characters, and a
    /// generic phrase when there is none.
    /// </summary>
    public static string BlockedByForDisplay(string? blockingFile)
    {
        var trimmed = (blockingFile ?? string.Empty).Trim();
        if (trimmed.Length == 0)
        {
            return "a file in your data folder";
        }
        // A path of 250 characters shows its first 200. The cut can split a word or a surrogate
        // pair.
        return trimmed.Length <= 200
            ? trimmed
            : trimmed[..200];
    }

    public static string WhatToCheck(SetAsideKind kind) => kind switch
    {
        SetAsideKind.AccountChange =>
            "An account merge or split stopped partway. Check the accounts "
            + "involved: their transactions, balances and the links that "
            + "match imported rows to an account may be divided between them.",
        SetAsideKind.FinancialSave =>
            "A save stopped partway. Check the edit or import you made last: "
            + "some of its files may have the change and others may not.",
        SetAsideKind.UnfinishedRestore =>
            "A restore stopped partway. Some files may come from the backup "
            + "and others from before it, so check recent transactions, "
            + "balances and settings.",
        SetAsideKind.BusinessCorrection =>
            "A business record correction stopped partway. Check the mileage, "
            + "contractor payment or asset you were correcting, and its "
            + "change history.",
        _ => "Check the records you changed last."
    };

    /// <summary>
    /// The account-change advice, with the names of the accounts an
    /// interrupted merge or split left behind when a marker named them.
    /// </summary>
    public static string WhatToCheck(SetAsideKind kind, IReadOnlyList<string> accountNames,
        bool someAccountsUnnamed) => kind switch
        {
            SetAsideKind.AccountChange when accountNames.Count > 0 =>
                "An account merge or split stopped partway. Check "
                + (accountNames.Count == 1
                    ? accountNames[0]
                    : string.Join(", ", accountNames.Take(accountNames.Count - 1))
                        + " and " + accountNames[accountNames.Count - 1])
                + (someAccountsUnnamed
                    ? ", and any other account involved" : "") + ": their "
                + "transactions, balances and the links that match imported "
                + "rows to an account may be divided between them.",
            _ => WhatToCheck(kind)
        };

    private SetAsideResult MoveAccountRecoveryAside(BackupResult snapshot)
        => MoveAside(snapshot, recoverAccounts: false,
            moveIfPresent: (moveIfPresent, noteAccount) =>
        {
            // Each name is moved only if present, so a change that left just some of these records
            // is still set aside.
            moveIfPresent("financial-write-intent.json");
            moveIfPresent("account-source-restore-incomplete.json");

            // Each unfinished merge or split, with the two accounts it
            // names.
            foreach (var intent in _data.AccountSourceMutationIntentsAwaitingRecovery())
            {
                // The accounts are read before the move, while the intent is still in the data
                // folder.
                var accounts = _data.AccountSourceMutationIntentAccounts(intent);
                moveIfPresent(intent);
                // An intent whose accounts can't be read is still moved. Only its account ids are
                // left out of the manifest.
                if (accounts is (var source, var destination))
                {
                    noteAccount(source);
                    noteAccount(destination);
                }
            }
        });

    /// <summary>
    /// Moves the records named by <paramref name="moveIfPresent"/> into a
    /// new set-aside folder in the backups folder and writes its manifest.
    /// </summary>
    /// <param name="moveIfPresent">
    /// The caller's list, given the mover for one data-folder record and
    /// the one that notes an account id (each id is kept once, in order).
    /// </param>
    private SetAsideResult MoveAside(BackupResult? snapshot,
        bool recoverAccounts, Action<Action<string>, Action<int>> moveIfPresent)
    {
        var backups = _backup.BackupDirectory;
        var now = _clock.GetUtcNow().UtcDateTime;
        var stamp = now.ToString("yyyyMMdd-HHmmssfff", System.Globalization.CultureInfo.InvariantCulture);

        var folderPath = Path.Combine(backups, FolderPrefix + stamp);
        var collisions = 0;
        // The first folder is "set-aside-20250101-120000000". Collisions add "-01" up to "-99",
        // then the name is given up on and IOException is thrown rather than reusing a folder.
        while (Directory.Exists(folderPath) && collisions < 100)
        {
            collisions++;
            folderPath = Path.Combine(backups, FolderPrefix + stamp + "-" + collisions.ToString("00", System.Globalization.CultureInfo.InvariantCulture));
        }
        if (Directory.Exists(folderPath))
        {
            throw new IOException("Could not make a new folder for these records to be set aside in: too many of the same name.");
        }

        var moved = new List<string>();
        // A SortedSet keeps each noted account id once, in ascending order, so a merge naming the
        // same account twice records it once.
        var accounts = new SortedSet<int>();
        void MoveAside(string relative) => MoveIfPresent(relative, folderPath, moved);
        // The folder is made before any move, so an empty set-aside folder can exist briefly. List
        // skips folders that hold no records, so a half-made one is never shown.
        Directory.CreateDirectory(folderPath);
        try
        {
            // Any exception from the caller's list reaches the catch below, including the
            // InvalidDataException thrown for a link or an outside path.
            moveIfPresent(MoveAside, id => accounts.Add(id));
        }
        catch
        {
            // The folder is removed only when it is still empty.
            RemoveEmptySetAsideFolder(folderPath);
            // Rethrowing keeps the original exception for RunUnfinishedChangeSetAside and the
            // screen. Nothing here reports it as a success.
            throw;
        }

        // The manifest is written only after every move succeeded. A failure before that leaves no
        // manifest, and List does not show a folder without one. The recoverAccounts flag is what
        // is recorded as "whileLocked".
        WriteManifest(folderPath, now, snapshot, recoverAccounts, accounts);

        return new SetAsideResult(snapshot?.FileName, Path.GetFileName(folderPath), folderPath, moved, null)
        {
            SnapshotLinksLeftOut = snapshot?.LinksLeftOut ?? [],
        };
    }

    /// <summary>BrimeMex's own record of one set-aside folder.</summary>
    private sealed record Manifest(DateTime? AtUtc, string? Snapshot, bool WithoutSnapshot,
        bool WhileLocked, IReadOnlyList<int> Accounts, IReadOnlyList<string> SnapshotLinksLeftOut);
}
