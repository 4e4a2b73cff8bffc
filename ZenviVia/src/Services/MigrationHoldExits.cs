/*
 * Moves files out of a data folder that is on migration hold into a new `set-aside-*` folder under
 * `backups`, for three exits. Each public exit first re-runs OptionsFor and throws
 * MigrationHoldExitNotAvailableException if that exit is not offered. It then builds an ordered
 * list of names relative to the data folder and hands it to SetAside. SetAside checks the
 * destination through JudgeDestination and JudgeLinkedBackups, creates the folder, writes the
 * readme and copies, then moves the names in list order. Starting over also writes a journal once
 * the folder exists and moves it last, so a stopped attempt can be resumed. The static hooks
 * BeforeMove, VolumeOverride and BeforeIdentityRead are process-wide and shared by every call.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using ZenviVia.Core;

namespace ZenviVia.Services;

/// <summary>
/// The three things a household on migration hold can do that are not "get a file off the screen":
/// convert its original-format files again, set its files aside so it can start empty, or set
/// aside one record it can't read and start with what's left.
/// </summary>
/// <remarks>
/// <para>
/// All three work in the same way: files are moved with
/// <see cref="Directory.Move(string,string)"/> and <see cref="File.Move(string,string,bool)"/> (atomic
/// <c>rename(2)</c> on POSIX, and a metadata-only move on NTFS), into a folder under <c>backups</c>
/// created once with a collision-free name, beside a readme that lists what was moved. Nothing is
/// deleted.
/// </para>
/// <para>
/// Before anything moves, the destination is checked: a <c>backups</c> link that leads nowhere,
/// into the data folder, or into something that would be moved, and a <c>backups</c> folder on
/// another drive than the files it would take, are all refused, so nothing is moved at all.
/// </para>
/// <para>
/// <b>Encryption information:</b> when an encrypted household's files are set aside while they
/// can't be unlocked, <c>data-encryption.json</c> moves with them and the new household starts
/// without encryption. Otherwise it stays in the data folder, and a copy goes with the files.
/// </para>
/// </remarks>
public static class MigrationHoldExits
{
    /// <summary>Set-aside folders under <c>backups</c> are named <c>set-aside-*</c>.</summary>
    public const string SetAsideFolderPrefix = "set-aside-";

    /// <summary>The readme BrimeMex writes into a set-aside folder.</summary>
    public const string ReadmeFileName = "README.txt";

    /// <summary>
    /// The record, inside the data folder, that says BrimeMex started setting this household
    /// aside and whether it keeps its original-format files in place. It is what lets a second
    /// attempt go on where the first one stopped, and it is moved into the set-aside folder last.
    /// </summary>
    public const string SetAsideJournalFileName = "migration-hold-set-aside.json";

    /// <summary>Called with each name just before it is moved; for tests.</summary>
    internal static Action<string>? BeforeMove;

    /// <summary>The encryption record of an encrypted household.</summary>
    private const string EncryptionMarkerFile = "data-encryption.json";

    /// <summary>This computer's own identity file, which never travels with a household.</summary>
    private const string DeviceIdentityFile = "device.json";

    /// <summary>The original format's imports folder inside the data folder.</summary>
    private const string LegacyImportsFolder = "imports";

    /// <summary>The original-format file inside that folder.</summary>
    private const string LegacySimplifiOriginal = "Simplifi - Transactions.csv";

    /// <summary>
    /// Tests can substitute the destination volume decision. Production passes <see langword="null"/>
    /// and falls through to <see cref="DirectoryIdentity.VolumeOf"/>.
    /// </summary>
    internal static Func<string, string?>? VolumeOverride;

    /// <summary>Passed to every identity and volume read; for tests.</summary>
    internal static Action<string>? BeforeIdentityRead;

    /// <summary>
    /// Decides what starting over does with the original-format files and the encryption
    /// information, before the household is touched. Original-format files are kept in place to
    /// be converted again only when they still convert. When the household's key is loaded and
    /// its encryption information stays, converting them would write plain files beside it, so
    /// they are set aside instead. When the key is not loaded, the encryption information moves
    /// with the data.
    /// </summary>
    public static StartAgainPlan PlanStartAgain(string dataFolder, Options options, bool dataKeyLoaded)
    {
        // A journal left in the data folder means an earlier start-over stopped part-way, so this
        // call resumes it and follows its recorded choice instead of deciding afresh.
        var journalPath = Path.Combine(dataFolder, SetAsideJournalFileName);
        var resuming = PathProbe.MayBeOccupied(journalPath);
        var encryptionMarkerPresent = EncryptionInformationStaysOrMoves(dataFolder);
        bool keepOriginals;
        // On a fresh start, originals are kept only if the first conversion did not fail and they
        // still convert. On resume, the journal must have chosen to keep them and they must still
        // convert. An unreadable journal gives null, which fails the pattern, so the originals are
        // then set aside.
        if (!resuming)
            keepOriginals = !options.OriginalsFailedToConvert
                && SchemaMigration.OriginalsConvertibleIgnoringEncryption(dataFolder, out _);
        else
            keepOriginals = ReadJournal(journalPath) is { KeepOriginals: true }
                && SchemaMigration.OriginalsConvertibleIgnoringEncryption(dataFolder, out _);

        // Keeping originals while the encryption marker stays and the key is loaded would convert
        // them into plain files beside that encryption, so they are moved instead.
        var stoppingForEncryption = keepOriginals && encryptionMarkerPresent && dataKeyLoaded;
        // A resumed attempt whose journal recorded the encryption reason keeps that reason while
        // original-format files remain, even though the journal now says not to keep them.
        if (!stoppingForEncryption && resuming && !keepOriginals && SchemaMigration.LegacyOriginalsPresent(dataFolder)
            && ReadJournal(journalPath) is { OriginalsSetAsideForEncryption: true })
            stoppingForEncryption = true;

        // Worked cases: with originals convertible, a marker present and the key loaded, the plan
        // is (false, false, true). With the key not loaded it is (true, true, false): the
        // originals stay and the marker moves with the data.
        return new StartAgainPlan(keepOriginals && !stoppingForEncryption,
            encryptionMarkerPresent && !dataKeyLoaded,
            stoppingForEncryption);
    }

    /// <summary>
    /// True only when the marker exists and is not folder-shaped; a folder with the marker's name
    /// counts as no encryption information here.
    /// </summary>
    private static bool EncryptionInformationStaysOrMoves(string dataFolder)
    {
        var kind = PathProbe.Probe(Path.Combine(dataFolder, EncryptionMarkerFile));
        return kind != PathKind.Missing && !PathProbe.IsFolderShaped(kind);
    }

    /// <summary>Which exits the hold screen offers for this data folder.</summary>
    public static Options OptionsFor(string dataFolder, MigrationHoldKind reportedKind)
    {
        // The kind found in the folder wins only when the folder is actually held; otherwise the
        // caller's reported kind is used.
        var state = SchemaMigration.Evaluate(dataFolder, out _, out var heldKind);
        var kind = state == SchemaMigration.FolderState.Held ? heldKind : reportedKind;
        var originalsPresent = SchemaMigration.LegacyOriginalsPresent(dataFolder);
        // The first conversion counts as failed only while the folder is still ReadyToConvert,
        // meaning that conversion wrote nothing.
        var failedFirstConversion = FailedFirstConversion(state, reportedKind);
        // After a failed first conversion the originals are never offered as usable, whatever
        // their content.
        var originalsUsable = !failedFirstConversion && KeepsOriginals(dataFolder);
        var accountsFilePresent = File.Exists(Path.Combine(dataFolder, "accounts.csv"));
        var held = state == SchemaMigration.FolderState.Held;
        var firstBootFailed = reportedKind == MigrationHoldKind.FirstBootFailed
            && state == SchemaMigration.FolderState.NoOriginals;
        // Carries the journal's failed-conversion flag into Options, so a resumed start-over keeps
        // the same reason in its readme and journal.
        var setAsideAfterFailedConversion = held && kind == MigrationHoldKind.SetAsideInterrupted
            && ReadJournal(Path.Combine(dataFolder, SetAsideJournalFileName)) is { OriginalsFailedToConvert: true };
        // While DataService reports that a set-aside journal may be present, every exit below is
        // withheld.
        var setAsideUnderWay = DataService.SetAsideJournalMayBePresent(dataFolder);

        // Converting again needs an interrupted conversion whose originals can still be used.
        // Setting the record aside needs an unreadable record with accounts.csv present; without
        // accounts.csv, only starting again is offered.
        var canConvertAgain = !setAsideUnderWay && held && kind == MigrationHoldKind.ConversionInterrupted && originalsUsable;
        var canSetAsideRecord = !setAsideUnderWay && held && kind == MigrationHoldKind.RecordUnreadable && accountsFilePresent;
        var canStartAgain = !setAsideUnderWay
            && (failedFirstConversion
                || firstBootFailed
                || held && kind switch
                {
                    MigrationHoldKind.AccountsMissing => true,
                    MigrationHoldKind.ConversionInterrupted => !originalsUsable,
                    MigrationHoldKind.RecordUnreadable => !accountsFilePresent,
                    MigrationHoldKind.SetAsideInterrupted => true,
                    MigrationHoldKind.OriginalsUnusable => true,
                    _ => false,
                });

        // The last flag is true either for a failed first conversion or for a resumed set-aside
        // that began after one.
        return new Options(kind, originalsPresent, accountsFilePresent, canConvertAgain, canSetAsideRecord,
            canStartAgain, originalsUsable, failedFirstConversion || setAsideAfterFailedConversion);
    }

    private static bool FailedFirstConversion(SchemaMigration.FolderState state, MigrationHoldKind reportedKind)
    {
        return reportedKind == MigrationHoldKind.ConversionFailed
            && state == SchemaMigration.FolderState.ReadyToConvert;
    }

    /// <summary>
    /// With no journal, the strict OriginalsUsable check decides. With a journal, the same rule as
    /// PlanStartAgain's resume path decides, so the offered options and the later plan agree.
    /// </summary>
    private static bool KeepsOriginals(string dataFolder)
    {
        var journalPath = Path.Combine(dataFolder, SetAsideJournalFileName);
        if (!PathProbe.MayBeOccupied(journalPath))
            return OriginalsUsable(dataFolder);
        return ReadJournal(journalPath) is { KeepOriginals: true }
            && SchemaMigration.OriginalsConvertibleIgnoringEncryption(dataFolder, out _);
    }

    /// <summary>
    /// A missing, locked or malformed journal gives null instead of throwing. Every caller tests a
    /// property through a pattern, so null reads as "not recorded".
    /// </summary>
    private static SetAsideJournal? ReadJournal(string path)
    {
        try
        {
            return JsonSerializer.Deserialize<SetAsideJournal>(File.ReadAllBytes(path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    public static bool OriginalsUsable(string dataFolder)
    {
        return SchemaMigration.OriginalsConvertible(dataFolder);
    }

    /// <summary>Sets aside what an earlier conversion wrote, and its record, so the originals convert again.</summary>
    public static SetAsideReceipt SetAsideConvertedFiles(string dataFolder, DateTime utcNow)
    {
        // Passing MigrationHoldKind.None means only a kind actually found in a held folder can
        // enable this exit.
        if (!OptionsFor(dataFolder, MigrationHoldKind.None).CanConvertAgain)
            throw new MigrationHoldExitNotAvailableException();
        // Only outputs present as a file or folder are listed. The migration record is always
        // appended, because SetAside skips names that are not there.
        var moves = SchemaMigration.OutputFiles
            .Where(f => File.Exists(Path.Combine(dataFolder, f)) || Directory.Exists(Path.Combine(dataFolder, f)))
            .Append("schema-v1-migration.json")
            .ToList();
        return SetAside(dataFolder, utcNow, moves,
            "BrimeMex set these files aside so it could convert your original files again. They are the files an earlier conversion wrote before it stopped, and the record of that conversion.");
    }

    /// <summary>Sets aside a conversion record that can't be read, so the folder opens as it is.</summary>
    public static SetAsideReceipt SetAsideUnreadableRecord(string dataFolder, DateTime utcNow)
    {
        // The same gate as above: only a held folder with an unreadable record and accounts.csv
        // passes.
        if (!OptionsFor(dataFolder, MigrationHoldKind.None).CanSetAsideRecord)
            throw new MigrationHoldExitNotAvailableException();
        return SetAside(dataFolder, utcNow, ["schema-v1-migration.json"],
            "BrimeMex set this file aside because it couldn't be read. It is the record of a conversion from BrimeMex's original file format. Your accounts list was in place, so BrimeMex could open the folder as it was.");
    }

    /// <summary>Sets a household's files aside so it can start again, as <see cref="PlanStartAgain"/> decides.</summary>
    public static SetAsideReceipt SetAsideHousehold(
        string dataFolder,
        DateTime utcNow,
        bool dataKeyLoaded,
        MigrationHoldKind reportedKind = MigrationHoldKind.None)
    {
        // Options are built from the caller's reported kind, so a failed first boot or a failed
        // first conversion can still reach start-over.
        var options = OptionsFor(dataFolder, reportedKind);
        if (!options.CanStartAgain)
            throw new MigrationHoldExitNotAvailableException();
        var journalPath = Path.Combine(dataFolder, SetAsideJournalFileName);
        // These are the same observations PlanStartAgain makes, read again so the readme and
        // copies match the plan.
        var resuming = PathProbe.MayBeOccupied(journalPath);
        var encryptionMarkerPresent = EncryptionInformationStaysOrMoves(dataFolder);
        var plan = PlanStartAgain(dataFolder, options, dataKeyLoaded);
        var keepOriginals = plan.ConvertsOriginals;
        // Ledger money files that are not conversion outputs come first, then the outputs. The
        // case-insensitive exclusion stops a name from being listed twice. Only existing files are
        // kept.
        var moneyFiles = SchemaMigration.LedgerMoneyFiles
            .Where(f => !SchemaMigration.OutputFiles.Contains(f, StringComparer.OrdinalIgnoreCase))
            .Concat(SchemaMigration.OutputFiles)
            .Where(f => File.Exists(Path.Combine(dataFolder, f)))
            .ToList();
        // The migration record is listed separately so it moves before the money files.
        string[] migrationRecord = File.Exists(Path.Combine(dataFolder, "schema-v1-migration.json"))
            ? ["schema-v1-migration.json"]
            : [];

        var others = new List<string>();
        // Every top-level entry goes into "others" unless it is kept in place or already listed.
        // The journal is skipped here so it can be appended as the very last move.
        foreach (var entry in Directory.EnumerateFileSystemEntries(dataFolder))
        {
            var name = Path.GetFileName(entry);
            var kind = PathProbe.Probe(entry);
            if (IsKeptInPlace(name, kind, keepOriginals)
                || moneyFiles.Contains(name, StringComparer.OrdinalIgnoreCase)
                || string.Equals(name, "schema-v1-migration.json", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, SetAsideJournalFileName, StringComparison.OrdinalIgnoreCase))
                continue;
            // When originals are kept and a real imports folder holds the original CSV, each other
            // entry inside it is listed as `imports\name` and moved alone, leaving the CSV. An
            // imports link is left whole. Any other imports entry moves entirely.
            if (keepOriginals
                && string.Equals(name, LegacyImportsFolder, StringComparison.OrdinalIgnoreCase)
                && PathProbe.IsFolderShaped(kind)
                && File.Exists(Path.Combine(entry, LegacySimplifiOriginal)))
            {
                // The original stays to be converted again; the rest of a real folder moves.
                if (kind != PathKind.FolderLink)
                {
                    foreach (var inner in Directory.EnumerateFileSystemEntries(entry))
                    {
                        if (!string.Equals(Path.GetFileName(inner), LegacySimplifiOriginal, StringComparison.OrdinalIgnoreCase))
                            others.Add(Path.Combine(LegacyImportsFolder, Path.GetFileName(inner)));
                    }
                }
            }
            else
            {
                others.Add(name);
            }
        }
        // Sorting fixes both the readme order and the move order, whatever order the directory
        // listing returned.
        others.Sort(StringComparer.OrdinalIgnoreCase);

        var movesEncryption = plan.MovesEncryption;
        // A marker that stays in the data folder is also copied into the set-aside folder, so the
        // moved files travel with the encryption information they open with.
        string[] copies = encryptionMarkerPresent && !movesEncryption ? [EncryptionMarkerFile] : [];
        string[] encryptionMoves = movesEncryption ? [EncryptionMarkerFile] : [];
        // Used only to choose the readme wording about originals.
        var movingOriginals = !keepOriginals && SchemaMigration.LegacyOriginalsPresent(dataFolder);

        var why = (resuming
                      ? "An earlier attempt to set this household's files aside stopped part-way. Any files it had already moved are in another folder beside this one whose name starts with set-aside-; this folder holds the rest. "
                      : "")
                  + (keepOriginals
                      ? "BrimeMex set your household's files aside here so it could convert your original-format files again. Not moved: your backups, your exports, this computer's own settings, and your original-format files."
                      : "BrimeMex set your household's files aside here so it could start an empty household. "
                        + (movingOriginals
                            ? "Your original-format files (the older file format BrimeMex converts from) couldn't be "
                              + (options.OriginalsFailedToConvert
                                  ? "converted (the conversion stopped before it wrote anything), so they're here too. "
                                  : plan.OriginalsSetAsideForEncryption
                                      ? "converted (converting them would have written your records as plain files beside the encryption you kept), so they're here too. "
                                      : "converted (they were encrypted, empty, or couldn't be opened, or have rows that can't be converted without losing money), so they're here too. ")
                            : "")
                        + "Not moved: your backups, your exports, and this computer's own settings.")
                  + (movesEncryption
                      ? " BrimeMex couldn't unlock these files when they were set aside, so your encryption information (data-encryption.json), which they open with, was moved out of the data folder too, and the new household starts without encryption. It is in this folder unless this attempt stopped before moving it; if it is not here, it is in the earlier set-aside folder beside this one. These files still open only with your passphrase or key. To put them back, move data-encryption.json back with them."
                      : "");

        // Move order: others, then the migration record, the money files, the marker, and the
        // journal last. The journal therefore marks the attempt as resumable until everything else
        // has moved.
        var receipt = SetAside(
            dataFolder, utcNow,
            others.Concat(migrationRecord).Concat(moneyFiles).Concat(encryptionMoves).Append(SetAsideJournalFileName).ToList(),
            why,
            copies,
            () =>
            {
                // The callback runs only after the destination has passed its checks and the
                // folder exists, so a refused destination never leaves a journal behind.
                if (!resuming)
                {
                    DurableFile.WriteAllBytesAtomic(journalPath, JsonSerializer.SerializeToUtf8Bytes(new SetAsideJournal
                    {
                        StartedAtUtc = utcNow.ToString("O", CultureInfo.InvariantCulture),
                        KeepOriginals = keepOriginals,
                        OriginalsFailedToConvert = options.OriginalsFailedToConvert,
                        OriginalsSetAsideForEncryption = plan.OriginalsSetAsideForEncryption,
                    }));
                    return;
                }
                // On resume the journal is rewritten only if the keep decision changed, and its
                // other fields are kept. An unreadable journal is left as it is.
                var journal = ReadJournal(journalPath);
                if (journal is not null && journal.KeepOriginals != keepOriginals)
                {
                    journal.KeepOriginals = keepOriginals;
                    journal.OriginalsSetAsideForEncryption = plan.OriginalsSetAsideForEncryption;
                    DurableFile.WriteAllBytesAtomic(journalPath, JsonSerializer.SerializeToUtf8Bytes(journal));
                }
            });

        // Reports the marker as moved only if this call moved it; a resumed attempt whose earlier
        // pass already moved it reports false.
        return receipt with
        {
            EncryptionInformationMoved = movesEncryption
                && receipt.Moved.Contains(EncryptionMarkerFile, StringComparer.OrdinalIgnoreCase),
        };
    }

    /// <summary>
    /// Decides which top-level entries never leave the data folder. The order matters: `backups`
    /// and moved-aside custody entries are checked for any kind, then every other folder-shaped
    /// entry is kept only if it is in KeptDirectories.
    /// </summary>
    internal static bool IsKeptInPlace(string name, PathKind kind, bool keepOriginals)
    {
        if (string.Equals(name, "backups", StringComparison.OrdinalIgnoreCase))
            return true;
        if (BackupService.IsMovedAsideCustodyEntry(name))
            return true;
        // A folder that happens to carry a kept file's name, such as a folder called device.json,
        // is not kept by the file rules below.
        if (PathProbe.IsFolderShaped(kind))
            return KeptDirectories.Contains(name, StringComparer.OrdinalIgnoreCase);
        if (BackupService.IsMobileTrustEntry(name) || BackupService.IsRestoreWitnessEntry(name))
            return true;
        if (string.Equals(name, EncryptionMarkerFile, StringComparison.OrdinalIgnoreCase))
            return true;
        if (string.Equals(name, DeviceIdentityFile, StringComparison.OrdinalIgnoreCase))
            return true;
        // Each machine-bound credential set lists its file names in Item2; a name found in any set
        // stays.
        if (BackupService.MachineBoundCredentialSetFiles.Any(set => set.Item2.Contains(name, StringComparer.OrdinalIgnoreCase)))
            return true;
        // Top-level original-format files stay only when this start-over keeps originals to
        // convert again.
        return keepOriginals && LegacyTopLevelOriginals.Contains(name, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Throws before anything is created or moved when the destination is unsafe.
    /// </summary>
    private static void RefuseAnUnsafeDestination(string dataFolder, IReadOnlyList<string> moves)
    {
        var backupsPath = Path.Combine(dataFolder, "backups");
        // Probed before judging, so the error message can name a link or a plain folder even when
        // judging throws.
        var backupsIsLink = PathProbe.IsLink(PathProbe.Probe(backupsPath));
        DestinationVerdict? verdict;
        try
        {
            // Identity and volume reads can fail, including when a native entry point is missing;
            // each such failure becomes a topology error with nothing moved.
            verdict = JudgeDestination(dataFolder, backupsPath, moves);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                       or EntryPointNotFoundException or DllNotFoundException)
        {
            throw new MigrationSetAsideBackupTopologyException(
                backupsIsLink
                    ? $"BrimeMex Money couldn't check whether your Backups link at {backupsPath} leads into the files it would set aside, so nothing was moved. Make sure the link and the folder it leads to can be opened, or remove the link, then try again."
                    : $"BrimeMex Money couldn't check which drive or filesystem your backups folder at {backupsPath} is on, compared with the files it would set aside, so nothing was moved. Make sure the backups folder and your data folder can be opened, or remove any mount or link at the backups folder, then try again.",
                ex);
        }

        // A verdict sets at most one field, so only one of these branches throws.
        if (verdict is null)
            return;
        if (verdict.Unavailable)
            throw new SetAsideDestinationUnavailableException(new IOException("The backups link leads to a folder that isn't there."));
        if (verdict.Overlap is { } overlap)
            throw new SetAsideDestinationOverlapException(backupsPath, overlap.Backups, overlap.Entry, overlap.Link);
        if (verdict.InsideData is { } inside)
            throw new MigrationSetAsideBackupTopologyException(
                $"Your backups folder at {backupsPath} is a link to "
                + (inside.IsDataFolder
                    ? $"your data folder itself ({inside.Backups})"
                    : $"a folder inside your data folder ({inside.Backups})")
                + ". BrimeMex Money sets files aside only outside the data folder, so nothing was moved. Point the Backups link at a folder outside the data folder, or remove the link, then try again.",
                null);
        if (verdict.OtherDrive is { } otherDrive)
            throw new SetAsideDestinationOnAnotherDriveException(
                backupsPath, otherDrive.Destination, otherDrive.Entry, backupsIsLink, otherDrive.ForEntry);
    }

    /// <summary>
    /// Chooses where the set-aside folder will really live and compares volumes. A missing
    /// `backups` will be created inside the data folder, so the data folder is the destination.
    /// </summary>
    private static DestinationVerdict? JudgeDestination(string dataFolder, string backupsPath, IReadOnlyList<string> moves)
    {
        string destination;
        var backupsKind = PathProbe.Probe(backupsPath);
        if (PathProbe.IsLink(backupsKind))
        {
            var linked = JudgeLinkedBackups(dataFolder, new DirectoryInfo(backupsPath), moves, out var realBackups);
            if (linked is not null)
                return linked;
            destination = realBackups!;
        }
        else if (backupsKind == PathKind.Missing)
        {
            destination = dataFolder;
        }
        else if (backupsKind == PathKind.File)
        {
            // A file named `backups` is not judged here; creating the set-aside folder under it
            // then fails in SetAside and is reported as an unavailable destination.
            return null;
        }
        else
        {
            destination = backupsPath;
        }

        // The destination is compared first with the data folder, following links, then with each
        // existing entry to move, without following links, because a link is moved as the link
        // itself.
        var destinationVolume = VolumeOf(destination, followLinks: true);
        if (OnAnotherDrive(destinationVolume, VolumeOf(dataFolder, followLinks: true)))
            return new DestinationVerdict(OtherDrive: (destination, "", false));
        // For example, if `imports` is a mount on another volume, the verdict names `imports` with
        // ForEntry set.
        foreach (var move in moves)
        {
            var path = Path.Combine(dataFolder, move);
            if (PathProbe.Probe(path) != PathKind.Missing && OnAnotherDrive(destinationVolume, VolumeOf(path, followLinks: false)))
                return new DestinationVerdict(OtherDrive: (destination, move, true));
        }
        return null;
    }

    /// <summary>
    /// Checks a `backups` link. A target that is missing or not a directory makes the destination
    /// unavailable.
    /// </summary>
    private static DestinationVerdict? JudgeLinkedBackups(
        string dataFolder,
        DirectoryInfo backupsLink,
        IReadOnlyList<string> moves,
        out string? realBackups)
    {
        realBackups = null;
        var target = backupsLink.ResolveLinkTarget(returnFinalTarget: true);
        if (target is null || !Directory.Exists(target.FullName))
            return new DestinationVerdict(Unavailable: true);

        var realData = ResolveExistingDirectory(dataFolder);
        var links = new List<string>();
        // Resolving `backups` under the real data folder also records every link crossed on the
        // way; each link and its ancestors form a lineage below.
        var resolvedBackups = ResolveExistingDirectory(Path.Combine(realData, "backups"), links);
        var backupsLineage = SelfAndAncestors(resolvedBackups);
        var linkLineages = links.Select(link => (Link: link, Lineage: LinkAndAncestors(link))).ToList();
        var dataIdentity = IdentityOf(realData, followLinks: true);
        var backupsParent = Path.GetDirectoryName(resolvedBackups);
        var backupsParentInsideData = backupsParent is not null && SelfAndAncestors(backupsParent).Contains(dataIdentity);
        var backupsIdentity = IdentityOf(resolvedBackups, followLinks: true);

        // For folders and links, a verdict of overlap means moving the entry would carry a crossed
        // link, the backups target or one of its ancestors along with it.
        foreach (var move in moves)
        {
            var kind = PathProbe.Probe(Path.Combine(dataFolder, move));
            if (kind == PathKind.Missing)
                continue;
            var resolvedParent = ResolveExistingDirectory(Path.GetDirectoryName(Path.Combine(realData, move))!);
            if (kind != PathKind.File)
            {
                var entryIdentity = IdentityOf(Path.Combine(resolvedParent, Path.GetFileName(move)), followLinks: false);
                foreach (var (link, lineage) in linkLineages)
                {
                    if (lineage.Contains(entryIdentity))
                        return new DestinationVerdict(Overlap: (resolvedBackups, move, link));
                }
                if (backupsLineage.Contains(entryIdentity))
                    return new DestinationVerdict(Overlap: (resolvedBackups, move, resolvedBackups));
            }
            // For any entry, including files, an entry whose parent is the backups target or lies
            // under it already sits in the destination; this is checked only when the target's
            // parent is inside the data folder.
            if (backupsParentInsideData && SelfAndAncestors(resolvedParent).Contains(backupsIdentity))
                return new DestinationVerdict(Overlap: (resolvedBackups, move, resolvedBackups));
        }

        // A target that is the data folder or lies inside it is refused, and IsDataFolder tells
        // the two apart for the message.
        if (backupsLineage.Contains(dataIdentity))
            return new DestinationVerdict(InsideData: (resolvedBackups, backupsIdentity == dataIdentity));
        // realBackups is set only on this null return, which is why JudgeDestination may
        // dereference it.
        realBackups = resolvedBackups;
        return null;
    }

    /// <summary>
    /// Any difference in the volume strings counts as another drive. Windows compares them without
    /// case and other platforms with case.
    /// </summary>
    internal static bool OnAnotherDrive(string backupsVolume, string dataVolume)
    {
        return !string.Equals(backupsVolume, dataVolume,
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
    }

    /// <summary>
    /// A non-null result from the test override replaces the real volume read.
    /// </summary>
    private static string VolumeOf(string path, bool followLinks)
    {
        return VolumeOverride?.Invoke(path)
            ?? DirectoryIdentity.VolumeOf(path, followLinks, BeforeIdentityRead);
    }

    private static string ResolveExistingDirectory(string path, List<string>? links = null)
    {
        return DirectoryIdentity.ResolveExistingDirectory(path, links);
    }

    private static HashSet<EntryIdentity> SelfAndAncestors(string resolvedDirectory)
    {
        return DirectoryIdentity.SelfAndAncestors(resolvedDirectory, BeforeIdentityRead);
    }

    /// <summary>
    /// A link's lineage is its parent's ancestors plus the link's own unfollowed identity. A link
    /// with no parent throws IOException, which RefuseAnUnsafeDestination reports as a topology
    /// error.
    /// </summary>
    private static HashSet<EntryIdentity> LinkAndAncestors(string link)
    {
        var lineage = SelfAndAncestors(Path.GetDirectoryName(link) ?? throw new IOException("A link has no parent."));
        lineage.Add(IdentityOf(link, followLinks: false));
        return lineage;
    }

    private static EntryIdentity IdentityOf(string path, bool followLinks)
    {
        return DirectoryIdentity.Of(path, followLinks, BeforeIdentityRead);
    }

    private static SetAsideReceipt SetAside(
        string dataFolder,
        DateTime utcNow,
        IReadOnlyList<string> moves,
        string why,
        IReadOnlyList<string>? copies = null,
        Action? afterDestinationExists = null)
    {
        // Checked before the folder is created, so a refusal leaves the data folder untouched.
        RefuseAnUnsafeDestination(dataFolder, moves);
        // The name is "set-aside-" plus a yyyyMMdd-HHmmss UTC stamp plus 8 hex characters from a
        // new GUID, so two attempts in the same second still get separate folders.
        var suffix = Guid.NewGuid().ToString("N").Substring(0, 8);
        var folderName = SetAsideFolderPrefix + utcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" + suffix;
        var folder = Path.Combine(dataFolder, "backups", folderName);
        try
        {
            // Failure to create the folder, including a file named `backups` in the way, becomes
            // an unavailable-destination error before any move.
            Directory.CreateDirectory(folder);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new SetAsideDestinationUnavailableException(ex);
        }
        // The journal callback runs here, after the folder exists but before the readme and any
        // move.
        afterDestinationExists?.Invoke();

        // The readme lists what was set out to move, not what moved, so it is complete even if
        // moving stops part-way.
        var readme = new StringBuilder()
            .AppendLine(why)
            .AppendLine()
            .AppendLine("Nothing in this folder was deleted or changed. To put a file back, close BrimeMex and move it back to the same place in your data folder:")
            .AppendLine(dataFolder)
            .AppendLine("If a file with the same name is already there, BrimeMex has not merged them; decide which one to keep before you move it.")
            .AppendLine()
            .AppendLine("The list below is what BrimeMex set out to move. If it stopped part-way, only some of these are here, and the rest are still in the data folder.")
            .AppendLine("Files set aside:");
        foreach (var move in moves)
            readme.AppendLine("  " + move);
        if (copies is { Count: > 0 })
        {
            readme.AppendLine().AppendLine("Copied here, and also left in the data folder:");
            foreach (var copy in copies)
                readme.AppendLine("  " + copy);
        }
        // Written as UTF-8 without a byte-order mark.
        File.WriteAllText(Path.Combine(folder, ReadmeFileName), readme.ToString(), new UTF8Encoding(false));

        // Copies are made before any move; overwrite is false, so an existing copy in the new
        // folder throws.
        foreach (var copy in copies ?? Array.Empty<string>())
            File.Copy(Path.Combine(dataFolder, copy), Path.Combine(folder, copy), overwrite: false);

        var moved = new List<string>();
        // Names may be nested, such as `imports\name`, so each destination's parent is created
        // first. A name that is neither a directory nor a file is skipped and left out of the
        // receipt.
        foreach (var name in moves)
        {
            BeforeMove?.Invoke(name);
            var source = Path.Combine(dataFolder, name);
            var destination = Path.Combine(folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            if (Directory.Exists(source))
                Directory.Move(source, destination);
            else if (File.Exists(source))
                File.Move(source, destination, overwrite: false);
            else if (string.Equals(name, SetAsideJournalFileName, StringComparison.OrdinalIgnoreCase)
                     && PathProbe.MayBeOccupied(source))
                throw new IOException("BrimeMex couldn't move its record of this set-aside (migration-hold-set-aside.json), so the folder stays on hold.");
            else
                continue;
            // A move that throws stops the loop with earlier moves already done; the journal is
            // still in place, so a later attempt resumes.
            moved.Add(name);
        }
        return new SetAsideReceipt(folder, moved);
    }

    /// <summary>
    /// Folder-shaped entries kept in place by IsKeptInPlace; any other folder moves.
    /// </summary>
    private static readonly string[] KeptDirectories = ["backups", "exports", "decrypted-export"];

    /// <summary>
    /// Top-level original-format files, kept only when originals are to be converted again.
    /// </summary>
    private static readonly string[] LegacyTopLevelOriginals =
    [
        "accounts-snapshot.csv",
        "snapshots.csv",
        "credit-card-tracker.csv",
        "business-accounts.csv",
    ];

    /// <summary>The kind, plus exactly the flags the chosen exits need.</summary>
    /// <param name="OriginalsUsable">The original-format files here can be converted again.</param>
    /// <param name="OriginalsFailedToConvert">
    /// The first conversion of the original-format files failed, or a set-aside begun after such a
    /// failure is being finished.
    /// </param>
    public sealed record Options(
        MigrationHoldKind Kind,
        bool OriginalsPresent,
        bool AccountsFilePresent,
        bool CanConvertAgain,
        bool CanSetAsideRecord,
        bool CanStartAgain,
        bool OriginalsUsable = false,
        bool OriginalsFailedToConvert = false);

    /// <summary>How much starting over would do, decided from the same observations the move itself makes.</summary>
    public sealed record StartAgainPlan(bool ConvertsOriginals, bool MovesEncryption, bool OriginalsSetAsideForEncryption);

    /// <summary>
    /// The journal's JSON shape. StartedAtUtc holds the round-trip "O" format of the start time in
    /// the invariant culture.
    /// </summary>
    private sealed class SetAsideJournal
    {
        public bool KeepOriginals { get; set; }

        public bool OriginalsFailedToConvert { get; set; }

        public bool OriginalsSetAsideForEncryption { get; set; }

        public int FormatVersion { get; set; } = 1;

        public string StartedAtUtc { get; set; } = "";
    }

    /// <summary>
    /// A null verdict lets the set-aside go ahead; otherwise the one field that is set names the
    /// reason RefuseAnUnsafeDestination reports.
    /// </summary>
    private sealed record DestinationVerdict(
        bool Unavailable = false,
        (string Backups, string Entry, string Link)? Overlap = null,
        (string Destination, string Entry, bool ForEntry)? OtherDrive = null,
        (string Backups, bool IsDataFolder)? InsideData = null);
}
