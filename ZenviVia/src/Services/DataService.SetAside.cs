using System.Globalization;
using System.Text;
using ZenviVia.Core;

namespace ZenviVia.Services;

public sealed partial class DataService
{
    /// <summary>The backups folder inside the data folder, which holds the set-aside folders.</summary>
    private const string SetAsideParentFolderName = "backups";

    /// <summary>The move that puts a set-aside folder back as the data (the other operation is
    /// <see cref="SetAsideOperationSetAside"/>).</summary>
    private const string SetAsideOperationReopen = "reopen";

    /// <summary>A move's first phase: the data goes into the stash folder.</summary>
    private const string SetAsidePhaseStash = "stash";

    /// <summary>A reopen's second phase: the chosen folder comes back as the data.</summary>
    private const string SetAsidePhaseRestore = "restore";

    /// <summary>Set-aside folders whose data was plain when it was set aside start with this.</summary>
    private const string SetAsidePlainPrefix = "set-aside-";

    /// <summary>Set-aside folders whose data was encrypted when it was set aside start with this.</summary>
    private const string SetAsideEncryptedPrefix = "encrypted-set-aside-";

    /// <summary>A set-aside folder's own record of what it holds. BrimeMex's other set-aside
    /// bookkeeping names start with it, so none of them counts as household data.</summary>
    private const string SetAsideManifestFileName = ".brimemex-set-aside";

    /// <summary>The move record left inside a stash folder while data moves into or out of it.</summary>
    private const string SetAsidePendingRecordFileName = ".brimemex-set-aside-moving";

    /// <summary>The note in the backups folder that a move is under way, with its state line.</summary>
    private const string SetAsideUnderWayFileName = ".brimemex-set-aside-under-way";

    /// <summary>The list, in the backups folder, of set-aside folders no Finish offers again.</summary>
    private const string SetAsideSupersededFileName = ".brimemex-set-aside-superseded";

    /// <summary>The mark in a set-aside folder that is still being filled as it is.</summary>
    internal const string SetAsideAsItIsFillingFileName = ".brimemex-set-aside-filling";

    /// <summary>The journal name in the backups folder; a journal that can't be used is kept
    /// beside it as ".set-aside-in-progress.&lt;why&gt;-&lt;stamp&gt;".</summary>
    private const string SetAsideJournalFileName = ".set-aside-in-progress";

    /// <summary>Recorded value: the folder held its encryption information.</summary>
    private const string SetAsideEncryptionInformationPresent = "present";

    /// <summary>Recorded value: the folder held no encryption information.</summary>
    private const string SetAsideEncryptionInformationAbsent = "absent";

    /// <summary>The under-way record's finished state.</summary>
    private const string SetAsideUnderWayDone = "done";

    /// <summary>What the user types to set aside the phone items this computer can't read, the
    /// same words the other set-aside confirmations ask for.</summary>
    private const string ContinuitySetAsidePhrase = "SET ASIDE";

    /// <summary>The backups folder, which holds the set-aside folders and the move records.</summary>
    private string SetAsideParentPath => Path.Combine(_dataFolder, SetAsideParentFolderName);

    /// <summary>The data folder's move journal, written before any file moves.</summary>
    private string SetAsideJournalPath => Path.Combine(SetAsideParentPath, SetAsideJournalFileName);

    /// <summary>True for a set-aside folder name that says its data was encrypted.</summary>
    private static bool IsEncryptedSetAsideName(string? name)
        => name != null && name.StartsWith(SetAsideEncryptedPrefix, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// What stays in the data folder when its data is set aside: this computer's own identity
    /// and phone-pairing trust, the record of an unconfirmed restore, the record of moved-aside
    /// copies, and the set-aside bookkeeping itself. The encryption information moves with the
    /// data, because the set-aside files can't be read without it.
    /// </summary>
    private static bool StaysInPlaceWhenDataIsSetAside(string name, bool isDirectory)
    {
        if (isDirectory)
        {
            return string.Equals(name, SetAsideParentFolderName, StringComparison.OrdinalIgnoreCase);
        }
        return name.StartsWith(SetAsideManifestFileName, StringComparison.Ordinal)
            || string.Equals(name, "device.json", StringComparison.OrdinalIgnoreCase)
            || string.Equals(name, MovedAsideCustodyFile, StringComparison.OrdinalIgnoreCase)
            || string.Equals(name, "account-source-restore-incomplete.json", StringComparison.OrdinalIgnoreCase)
            || (name.StartsWith("mobile-", StringComparison.OrdinalIgnoreCase)
                && name.EndsWith(".dat", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// True when a move of the data in this data folder didn't finish: the data folder's
    /// journal, the under-way note, or a set-aside folder's move record is still there. A
    /// backups folder that can't be listed counts as unfinished, so nothing writes over a
    /// move that may still be under way.
    /// </summary>
    public bool SetAsideUnfinished
    {
        get
        {
            if (PathProbe.MayBeOccupied(SetAsideJournalPath)
                || PathProbe.MayBeOccupied(Path.Combine(SetAsideParentPath, SetAsideUnderWayFileName)))
            {
                return true;
            }
            try
            {
                var pending = FindPendingSetAsideRecords();
                return pending.Records.Count > 0 || pending.Unreadable.Count > 0;
            }
            catch (SetAsideFolderUnlistableException)
            {
                return true;
            }
        }
    }
    /// <summary>Test hook, called with the step a set-aside or reopen has just finished.</summary>
    public Action<string>? SetAsideCheckpoint { get; set; }

    /// <summary>The witness, in the data folder, that a move of this folder's data started; its
    /// name starts with the manifest name, so it stays in place and never counts as data.</summary>
    private string SetAsideWitnessPath => Path.Combine(_dataFolder, SetAsideManifestFileName + "-witness");

    /// <summary>A move record read back with the state line written beside it.</summary>
    private sealed record SetAsideNote(string? Purpose, SetAsideJournal? Journal);

    /// <summary>The journal as key=value lines: operation, stash, source (when there is one),
    /// phase, and markerless=true for a move of a folder without a marker.</summary>
    private static string FormatSetAsideJournal(SetAsideJournal journal)
    {
        var text = new StringBuilder()
            .Append("operation=").Append(journal.Operation).Append('\n')
            .Append("stash=").Append(journal.Stash).Append('\n');
        if (!string.IsNullOrEmpty(journal.Source))
        {
            text.Append("source=").Append(journal.Source).Append('\n');
        }
        text.Append("phase=").Append(journal.Phase).Append('\n');
        if (journal.Markerless)
        {
            text.Append("markerless=true\n");
        }
        return text.ToString();
    }

    /// <summary>Reads a journal with its state line; a note that can't be read gives nulls.</summary>
    private static SetAsideNote ReadSetAsideNote(string path)
    {
        var journal = TryReadSetAsideJournalAt(path, null);
        if (journal is null)
        {
            return new SetAsideNote(null, null);
        }
        try
        {
            // The last state line wins, as for the journal's own keys.
            var state = File.ReadAllLines(path)
                .Where(line => line.StartsWith("state=", StringComparison.Ordinal))
                .Select(line => line["state=".Length..])
                .LastOrDefault();
            return new SetAsideNote(state, journal);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return new SetAsideNote(null, null);
        }
    }

    /// <summary>The under-way note in the backups folder: the move and its state.</summary>
    private SetAsideNote ReadSetAsideUnderWay()
        => ReadSetAsideNote(Path.Combine(SetAsideParentPath, SetAsideUnderWayFileName));

    /// <summary>The witness in the data folder: the move that started on this data, and its state.</summary>
    private SetAsideNote ReadSetAsideWitness() => ReadSetAsideNote(SetAsideWitnessPath);

    private void WriteSetAsideWitness(string state, SetAsideJournal journal)
    {
        try
        {
            DurableFile.WriteAllTextAtomic(SetAsideWitnessPath, UnderWayNoteText(journal, state));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new SetAsideJournalIoException(ex);
        }
    }

    /// <summary>
    /// A new set-aside folder name: the prefix and the UTC time to the millisecond; a name
    /// already in the backups folder gets -2, -3 and so on.
    /// </summary>
    private string NewSetAsideFolderName(string prefix)
    {
        var name = prefix + DateTime.UtcNow.ToString("yyyyMMdd-HHmmssfff", CultureInfo.InvariantCulture);
        var candidate = name;
        for (var suffix = 2; PathProbe.MayBeOccupied(Path.Combine(SetAsideParentPath, candidate)); suffix++)
        {
            candidate = name + "-" + suffix.ToString(CultureInfo.InvariantCulture);
        }
        return candidate;
    }

    /// <summary>
    /// True while a set-aside of the data as it is hasn't finished: a set-aside folder still
    /// carries its filling mark. A backups folder that can't be listed counts as under way.
    /// </summary>
    private bool AsItIsUnderWay()
    {
        try
        {
            return Directory.Exists(SetAsideParentPath)
                && Directory.EnumerateDirectories(SetAsideParentPath)
                    .Where(folder => IsSetAsideFolderName(Path.GetFileName(folder)))
                    .Any(folder => PathProbe.MayBeOccupied(Path.Combine(folder, SetAsideAsItIsFillingFileName)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return true;
        }
    }

    /// <summary>Refuses a write while a move of the data hasn't finished, so nothing is written
    /// into a folder whose data may be half moved.</summary>
    private void RefuseWritesOverAnUnfinishedSetAside()
    {
        if (SetAsideUnfinished)
        {
            throw new InvalidOperationException(
                "A move of your data hasn't finished yet. Finish it first, from the unlock screen. Nothing was changed.");
        }
    }
    /// <summary>
    /// One set-aside folder as the list shows it, from what it holds and its own record of it
    /// (<see cref="SetAsideManifestFileName"/>: key=value lines like the journal's, with
    /// "encryption=present" or "encryption=absent" for its encryption information when it was
    /// set aside, and one "involved=&lt;folder&gt;" line for each other set-aside folder that
    /// holds part of the same move, handed back in <paramref name="involved"/>). A record or an
    /// encryption information file that can't be read, or a move into the folder that never
    /// finished, makes it CouldNotCheck. A superseded folder left with nothing in it is not listed.
    /// </summary>
    private SetAsideFolder? ReadSetAsideFolder(string name, string folder, bool superseded, out IReadOnlyList<string> involved)
    {
        involved = Array.Empty<string>();
        if (PathProbe.Probe(folder) != PathKind.Directory)
        {
            return null;
        }
        if (superseded && CountHouseholdEntries(folder) == 0)
        {
            return null;
        }
        var couldNotCheck = false;
        string? recordedInformation = null;
        var manifest = Path.Combine(folder, SetAsideManifestFileName);
        switch (PathProbe.Probe(manifest))
        {
            case PathKind.Absent:
                break;
            case PathKind.File:
                try
                {
                    var names = new List<string>();
                    foreach (var line in File.ReadAllLines(manifest))
                    {
                        var parts = line.Split('=', 2);
                        if (parts.Length != 2)
                        {
                            continue;
                        }
                        if (parts[0] == "encryption")
                        {
                            recordedInformation = parts[1];
                        }
                        else if (parts[0] == "involved" && IsSetAsideFolderName(parts[1])
                            && !string.Equals(parts[1], name, StringComparison.OrdinalIgnoreCase))
                        {
                            names.Add(parts[1]);
                        }
                    }
                    involved = names;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
                {
                    couldNotCheck = true;
                }
                break;
            default:
                couldNotCheck = true;
                break;
        }
        var encryptionInformation = PathProbe.Probe(Path.Combine(folder, EncMarkerFile));
        var holdsEncryptionInformation = encryptionInformation == PathKind.File;
        if (encryptionInformation is not (PathKind.Absent or PathKind.File)
            || PathProbe.MayBeOccupied(Path.Combine(folder, SetAsidePendingRecordFileName)))
        {
            couldNotCheck = true;
        }
        DateTime created;
        try
        {
            created = Directory.GetCreationTimeUtc(folder);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // A folder whose creation time can't be read is still listed, last.
            created = DateTime.MinValue;
        }
        return new SetAsideFolder(
            name,
            folder,
            created,
            holdsEncryptionInformation,
            EncryptedWithoutInformation: !holdsEncryptionInformation && !couldNotCheck
                && EncryptedWithoutInformation(name, folder, recordedInformation),
            CouldNotCheck: couldNotCheck,
            AsItIs: PathProbe.MayBeOccupied(Path.Combine(folder, SetAsideAsItIsFillingFileName)));
    }
}
