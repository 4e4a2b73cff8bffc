using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using SqliteConnection = Microsoft.Data.Sqlite.SqliteConnection;
using SqliteCommand = Microsoft.Data.Sqlite.SqliteCommand;
using SqliteTransaction = Microsoft.Data.Sqlite.SqliteTransaction;
using SqliteDataReader = Microsoft.Data.Sqlite.SqliteDataReader;
using ZenviVia.Core;

namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>
    /// Removes the as-it-is-filling mark from a folder. A failure to remove it surfaces as a
    /// journal I/O failure.
    /// </summary>
    private static void UnmarkAsItIsFilling(string folder)
    {
        try
        {
            File.Delete(Path.Combine(folder, DataService.SetAsideAsItIsFillingFileName));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new SetAsideJournalIoException(ex);
        }
    }

    /// <summary>
    /// The set-aside folder names listed in the parent's superseded file, and whether that
    /// file couldn't be used (it couldn't be read, or something other than a file sits there).
    /// </summary>
    private static (HashSet<string> Items, bool Unusable) ReadSupersededSetAsideFolders(string parent)
    {
        var items = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var path = Path.Combine(parent, SetAsideSupersededFileName);
        switch (PathProbe.Probe(path))
        {
            case PathKind.Absent:
                return (items, false);
            case PathKind.File:
                try
                {
                    foreach (var line in File.ReadAllLines(path))
                    {
                        // Lines are trimmed before the check, so stray spaces or a carriage return
                        // don't keep a name out; duplicates differing only in case collapse.
                        if (IsSetAsideFolderName(line.Trim()))
                        {
                            items.Add(line.Trim());
                        }
                    }
                    return (items, false);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
                {
                    // A list that couldn't be read yields no names at all, so no stash counts as
                    // superseded from a partial read.
                    return (new HashSet<string>(StringComparer.OrdinalIgnoreCase), true);
                }
            default:
                // A directory or any other non-file at the path makes the list unusable rather
                // than empty.
                return (items, true);
        }
    }

    /// <summary>
    /// Adds set-aside folder names to the superseded list. An unusable list is first moved
    /// aside under a new name and the list starts over.
    /// </summary>
    private void AddSupersededSetAsideFolders(IEnumerable<string> folders)
    {
        var path = Path.Combine(SetAsideParentPath, SetAsideSupersededFileName);
        var (items, unusable) = ReadSupersededSetAsideFolders(SetAsideParentPath);
        if (unusable)
        {
            var stamp = DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
            var aside = path + ".unusable-" + stamp;
            // The first free name keeps the plain stamp; later ones append -2, -3 and so on, so an
            // earlier moved-aside list is never overwritten.
            var suffix = 2;
            while (PathProbe.MayBeOccupied(aside))
            {
                aside = path + ".unusable-" + stamp + "-" + suffix.ToString(CultureInfo.InvariantCulture);
                suffix++;
            }
            try
            {
                // Something other than a file may sit at the list's path, so a folder there is
                // moved with Directory.Move rather than File.Move.
                if ((File.GetAttributes(path) & FileAttributes.Directory) != 0)
                {
                    Directory.Move(path, aside);
                }
                else
                {
                    File.Move(path, aside, false);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                throw new SetAsideJournalIoException(ex);
            }
            // After the unusable list is moved aside, the list starts empty; names it held are not
            // carried over.
            items = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
        var before = items.Count;
        items.UnionWith(folders.Where(IsSetAsideFolderName));
        // Nothing is written when no new name was added, but an unusable list is always replaced,
        // even by an empty one.
        if (items.Count == before && !unusable)
        {
            return;
        }
        try
        {
            // Names are written sorted, one per line with a trailing newline, and only names that
            // pass IsSetAsideFolderName are kept.
            DurableFile.WriteAllTextAtomic(path,
                string.Join("\n", items.OrderBy(name => name, StringComparer.OrdinalIgnoreCase)) + "\n");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new SetAsideJournalIoException(ex);
        }
    }

    /// <summary>
    /// The moves the user may choose to finish when Finish couldn't tell on its own which
    /// move was under way.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<SetAsideMoveChoice> SetAsideMoveChoices()
    {
        // Read inside the lease so another move can't change the records while they're read.
        using var lease = AcquireDataWriteLease(default);
        // Choices only show once Finish has held a move for the user to choose, and not
        // while a move is under way.
        if (!SetAsideUnfinished || !_setAsideFinishHeldByDesign || AsItIsUnderWay())
        {
            return Array.Empty<SetAsideMoveChoice>();
        }
        return MoveChoicesLocked().Select(c => c.Choice).ToList();
    }

    /// <summary>
    /// The unfinished move's choices paired with their journals, read inside a lease the
    /// caller holds: the data folder's journal, the pending folder records and the under-way
    /// record, one per move. Where any of a move's records is at the restore phase, the move
    /// counts as restore.
    /// </summary>
    private System.Collections.Generic.List<(SetAsideMoveChoice Choice, SetAsideJournal Reading)> MoveChoicesLocked()
    {
        var candidates = new System.Collections.Generic.List<SetAsideJournal>();
        if (TryReadSetAsideJournalAt(SetAsideJournalPath, null) is { } dataJournal)
        {
            candidates.Add(dataJournal);
        }
        try
        {
            candidates.AddRange(FindPendingSetAsideRecords().Records);
        }
        catch (SetAsideFolderUnlistableException)
        {
            // When the backups folder can't be listed, no choice is offered rather than a partial
            // set.
            return new();
        }
        var under = ReadSetAsideUnderWay();
        if (under.Purpose == "moving" && under.Journal is { } journalUnder)
        {
            candidates.Add(journalUnder);
        }
        var dataEntries = CountHouseholdEntries(_dataFolder);
        var sound = new System.Collections.Generic.List<SetAsideJournal>();
        // Records of the same move (operation, stash and source, case ignored) are merged; if any
        // of them is at the restore phase the merged one is too.
        foreach (var group in candidates.GroupBy(r =>
            r.Operation + "|" + r.Stash.ToLowerInvariant() + "|" + (r.Source ?? "").ToLowerInvariant()))
        {
            var marked = !group.Any(r => r.Phase == SetAsidePhaseRestore)
                ? group.First()
                : group.First() with { Phase = SetAsidePhaseRestore };
            // A stash, or a reopen's source, that is a file or anything but a folder or nothing
            // rules the move out.
            if (PathProbe.Probe(Path.Combine(SetAsideParentPath, marked.Stash)) is not (PathKind.Absent or PathKind.Directory)
                || (marked.Operation == SetAsideOperationReopen && PathProbe.Probe(Path.Combine(SetAsideParentPath, marked.Source ?? "")) is not (PathKind.Absent or PathKind.Directory)))
            {
                continue;
            }
            // A move the folders on disk rule out isn't offered at all.
            if (DiskRulesOutMove(marked))
            {
                continue;
            }
            sound.Add(marked);
        }
        var choices = new System.Collections.Generic.List<(SetAsideMoveChoice, SetAsideJournal)>();
        foreach (var journal in sound)
        {
            // Offered at most once.
            if (sound.Any(r => r != journal
                && string.Equals(r.Stash, journal.Stash, StringComparison.OrdinalIgnoreCase)
                && string.Equals(r.Operation, journal.Operation, StringComparison.OrdinalIgnoreCase)
                && string.Equals(r.Source, journal.Source, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }
            var reopen = journal.Operation == SetAsideOperationReopen;
            // A reopen puts the data back into its source folder, so that folder's entries
            // are counted too.
            var folder = Path.Combine(SetAsideParentPath, journal.Stash);
            var into = reopen ? Path.Combine(SetAsideParentPath, journal.Source ?? "") : null;
            choices.Add((new SetAsideMoveChoice(
                journal.Operation + "|" + journal.Stash + "|" + journal.Source,
                reopen, journal.Stash, journal.Source,
                reopen && journal.Phase == SetAsidePhaseRestore,
                CountHouseholdEntries(folder),
                into == null ? 0 : CountHouseholdEntries(into),
            // The data folder's own entries.
            dataEntries), journal));
        }
        return choices;
    }

    /// <summary>
    /// Whether what is on disk rules out offering this move: a superseded stash, a witness
    /// that doesn't record this move, or encryption information that doesn't fit the move.
    /// </summary>
    private bool DiskRulesOutMove(SetAsideJournal journal)
    {
        if (ReadSupersededSetAsideFolders(SetAsideParentPath).Items.Contains(journal.Stash))
        {
            return true;
        }
        // The witness only counts when it records the same move as this journal.
        var witnessMatches = ReadSetAsideWitness() is { Journal: var w } && w is not null && SameMove(w, journal);
        var hasDataEncryption = PathProbe.MayBeOccupied(Path.Combine(_dataFolder, "data-encryption.json"));
        var stash = Path.Combine(SetAsideParentPath, journal.Stash);
        // In the stash phase the data hasn't left the data folder yet, so the checks compare the
        // data folder with the stash.
        if (journal.Phase == DataService.SetAsidePhaseStash)
        {
            if (!witnessMatches)
            {
                return true;
            }
            var stashHasData = PathProbe.Probe(stash) == PathKind.Directory
                && PathProbe.MayBeOccupied(Path.Combine(stash, "data-encryption.json"));
            // A set-aside that names an encrypted stash is ruled out while still in the stash
            // phase.
            if (journal.Operation == DataService.SetAsideOperationSetAside
                && IsEncryptedSetAsideName(journal.Stash))
            {
                return true;
            }
            if (!IsEncryptedSetAsideName(journal.Stash) && !hasDataEncryption && !stashHasData)
            {
                // A folder without a marker is only offered while the data folder is empty,
                // or where a sealed store was found for it.
                if (journal.Markerless && (CountHouseholdEntries(_dataFolder) != 0
                    && ScanMarkerlessFolder(null).SealedStore == null))
                {
                    return true;
                }
            }
            // An encrypted stash name while the data folder still holds its encryption information
            // means the move can't be this one.
            if (IsEncryptedSetAsideName(journal.Stash) && hasDataEncryption)
            {
                return true;
            }
            // A stash already holding encryption information can't receive the data while the data
            // folder still has entries; a count of -1 also counts as non-empty here.
            if (stashHasData && CountHouseholdEntries(_dataFolder) != 0)
            {
                return true;
            }
            if (journal.Operation == DataService.SetAsideOperationReopen)
            {
                var src = Path.Combine(SetAsideParentPath, journal.Source ?? "");
                if (PathProbe.Probe(src) == PathKind.Absent)
                {
                    return true;
                }
            }
            return false;
        }
        // A restore is only ruled out while its source folder is still there.
        var source = Path.Combine(SetAsideParentPath, journal.Source ?? "");
        // Once the source is gone, a restore is always offered.
        if (PathProbe.Probe(source) != PathKind.Directory)
        {
            return false;
        }
        if (!witnessMatches)
        {
            return true;
        }
        // Both the data folder and the source holding encryption information means the source
        // wasn't restored into the data folder.
        if (hasDataEncryption && PathProbe.MayBeOccupied(Path.Combine(source, "data-encryption.json")))
        {
            return true;
        }
        if (hasDataEncryption && IsEncryptedSetAsideName(journal.Source))
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// The household entries in a folder. The set-aside markers, the backups folder and what
    /// stays in place when data is set aside don't count. 0 where the folder doesn't exist,
    /// -1 where it couldn't be read.
    /// </summary>
    private static int CountHouseholdEntries(string folder)
    {
        try
        {
            if (!Directory.Exists(folder))
            {
                return 0;
            }
            return Directory.EnumerateFileSystemEntries(folder)
                .Select(p => (Name: Path.GetFileName(p), IsFolder: (File.GetAttributes(p) & FileAttributes.Directory) != 0))
                .Count(e => !e.Name.StartsWith(SetAsideManifestFileName, StringComparison.Ordinal)
                    && !(e.IsFolder && string.Equals(e.Name, SetAsideParentFolderName, StringComparison.OrdinalIgnoreCase))
                    && !StaysInPlaceWhenDataIsSetAside(e.Name, e.IsFolder));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // -1 lets callers tell an unreadable folder from an empty one, which returns 0.
            return -1;
        }
    }

    /// <summary>
    /// Finishes the unfinished move the user picked from the offered choices. Every other
    /// pending move's folder is marked superseded, records that don't belong to the chosen
    /// move are kept aside, and the chosen journal becomes the data folder's journal before
    /// the move is finished.
    /// </summary>
    public DataSetAsideResult FinishUnfinishedMoveAs(string key)
    {
        // The lease spans the whole move; refusals come back as exceptions whose message
        // the user sees.
        using var lease = AcquireDataWriteLease();
        if (!SetAsideUnfinished)
        {
            throw new InvalidOperationException("There is no unfinished move to finish.");
        }
        if (_exploreFolderActive)
        {
            throw new InvalidOperationException(
                "BrimeMex is showing example data. Leave the example household first.");
        }
        if (!_setAsideFinishHeldByDesign || AsItIsUnderWay())
        {
            throw new InvalidOperationException(
                "Select Finish first. BrimeMex offers this choice only when Finish can't tell " +
                "which move was under way. Nothing was moved.");
        }
        // Choices are read again under this lease, so a key from an earlier read is matched
        // against what is offerable now.
        var paired = MoveChoicesLocked();
        (SetAsideMoveChoice Choice, SetAsideJournal Reading) chosen = paired
            .FirstOrDefault(c => string.Equals(c.Choice.Key, key, StringComparison.OrdinalIgnoreCase));
        var choice = chosen.Choice;
        var journal = chosen.Reading;
        // Re-check under the lease: a choice offered earlier may no longer be offerable.
        if (choice is null)
        {
            throw new InvalidOperationException(
                "That move isn't one BrimeMex can finish here any more. Reload this page to see the choices now. Nothing was moved.");
        }
        // For a reopen the source folder becomes the data, so it is checked as a destination; a
        // set-aside passes null.
        RefuseUnsafeHouseholdDestination(journal.Operation == SetAsideOperationReopen ? journal.Source : null);
        var othersUnfinished = FindPendingSetAsideRecords();
        var notPartOfThisMoveFolders = paired.Select(c => c.Reading.Stash)
            .Concat(othersUnfinished.Records.Select(v => v.Stash))
            .Concat(othersUnfinished.Unreadable)
            .Where(f => !string.Equals(f, journal.Stash, StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Other folders are listed as superseded before any record moves, so a later Finish
        // doesn't offer them again.
        AddSupersededSetAsideFolders(notPartOfThisMoveFolders);
        // The pending records of the other moves are kept aside as superseded.
        foreach (var notPartOfThisMove in notPartOfThisMoveFolders)
        {
            var folder = Path.Combine(SetAsideParentPath, notPartOfThisMove);
            if (PathProbe.Probe(folder) == PathKind.Directory
                && PathProbe.MayBeOccupied(Path.Combine(folder, DataService.SetAsidePendingRecordFileName)))
            {
                KeepUnreadablePendingRecord(notPartOfThisMove, "superseded");
            }
        }
        // A pending record or journal that isn't this move's is kept aside before the
        // chosen journal is written.
        var pendingPath = Path.Combine(SetAsideParentPath, journal.Stash, SetAsidePendingRecordFileName);
        // The chosen stash's own pending record is kept aside when it can't be read or records a
        // different move.
        if (PathProbe.MayBeOccupied(pendingPath))
        {
            var there = TryReadSetAsideJournalAt(pendingPath, journal.Stash);
            if (there == null || !SameMove(there, journal))
            {
                KeepUnreadablePendingRecord(journal.Stash, "replaced");
            }
        }
        // The chosen journal is written only when the data folder's journal differs; an existing
        // different one is kept aside first, not overwritten.
        if (TryReadSetAsideJournalAt(SetAsideJournalPath, null) != journal)
        {
            if (PathProbe.MayBeOccupied(SetAsideJournalPath))
            {
                KeepUnreadableSetAsideJournal("replaced");
            }
            WriteSetAsideJournal(journal);
        }
        return FinishUnfinishedSetAsideLocked();
    }

    /// <summary>
    /// Puts a set-aside folder back as BrimeMex's data: BrimeMex's own data moves aside
    /// into a new set-aside folder, the chosen folder becomes the data, and the move is
    /// finished. Refuses while another move is still unfinished, and for a folder whose
    /// encryption can't be told or whose encryption information is missing.
    /// </summary>
    public DataSetAsideResult ReopenSetAsideData(string folderName)
    {
        using var lease = AcquireDataWriteLease();
        if (SetAsideUnfinished)
        {
            throw new InvalidOperationException(
                "Another move of your data hasn't finished yet. Finish it first, from the unlock screen.");
        }
        if (_exploreFolderActive)
        {
            throw new InvalidOperationException(
                "BrimeMex is showing example data. Leave the example household first.");
        }
        RefuseWhileAMigrationHoldMoveIsUnfinished();
        var folder = ListSetAsideData().FirstOrDefault(f =>
            string.Equals(f.Name, folderName, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException(
                "That set-aside folder isn't in the backups folder any more. " +
                "Reload Data Security to see what's there now.");
        if (folder.CouldNotCheck)
        {
            throw new InvalidOperationException(
                "BrimeMex won't open that set-aside folder again here. It couldn't read the " +
                "folder's own record of what it holds (its .brimemex-set-aside file or its encryption " +
                "information file couldn't be read, or a move into it never finished), so it can't tell " +
                "whether its files are encrypted. Nothing was moved, and the folder stays in backups. " +
                "If its permissions changed or another program is using it, fix that, then reload Data Security.");
        }
        if (folder.EncryptedWithoutInformation)
        {
            throw new InvalidOperationException(
                "BrimeMex won't open that set-aside folder again here. Its data was encrypted, or " +
                "BrimeMex couldn't tell (it holds a file that may be encrypted, a shortcut or link, or a " +
                "file BrimeMex can't read), and its encryption information file, data-encryption.json, isn't in it. " +
                "Without that file, encrypted files can't be read. Nothing was moved, and the folder stays " +
                "in backups. If you find data-encryption.json, put it in that folder and try again.");
        }
        RefuseUnsafeHouseholdDestination(folder.Name);
        // The new stash's name marks whether BrimeMex's current data is encrypted, judged by its
        // encryption information file.
        var encrypted = PathProbe.MayBeOccupied(Path.Combine(_dataFolder, "data-encryption.json"));
        var destination = NewSetAsideFolderName(
            encrypted ? SetAsideEncryptedPrefix : SetAsidePlainPrefix);
        // From here on the steps run in order: witness, under-way record, then journal, so an
        // interruption at any point leaves records Finish can match.
        RecordDataFolderReplacement();
        var journal = new SetAsideJournal(SetAsideOperationReopen, destination, folder.Name,
            SetAsidePhaseStash, false);
        WriteSetAsideWitness("starting", journal);
        // Test hook to simulate an interruption right after the witness is written.
        SetAsideCheckpoint?.Invoke("witness-written");
        WriteSetAsideUnderWay(journal, "starting");
        WriteSetAsideJournal(journal);
        return FinishUnfinishedSetAsideLocked();
    }

    /// <summary>
    /// Lists the set-aside folders in the backups folder, newest first. An absent or unlistable
    /// parent gives an empty list; folders whose names don't pass IsSetAsideFolderName are left
    /// out.
    /// </summary>
    public IReadOnlyList<SetAsideFolder> ListSetAsideData()
    {
        var parent = SetAsideParentPath;
        var result = new List<SetAsideFolder>();
        List<string> subfolders;
        try
        {
            if (!Directory.Exists(parent))
            {
                return result;
            }
            subfolders = Directory.EnumerateDirectories(parent).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return result;
        }
        var named = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var involvedOf = new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);
        // Read once for all the folders.
        var superseded = ReadSupersededSetAsideFolders(parent);
        foreach (var folder in subfolders)
        {
            var name = Path.GetFileName(folder);
            if (!IsSetAsideFolderName(name))
            {
                continue;
            }
            // A folder whose record yields nothing is left out of the list.
            if (ReadSetAsideFolder(name, folder, superseded.Items.Contains(name), out var involved)
                is { } setAside)
            {
                result.Add(setAside);
                named.UnionWith(involved);
                involvedOf[setAside.Name] = involved;
            }
        }
        // A folder still filling, one another folder's record names, or a superseded one
        // that still holds data may hold only part of a move.
        return result
            .Select(f => f.AsItIs || named.Contains(f.Name)
                || (superseded.Items.Contains(f.Name) && CountHouseholdEntries(f.FullPath) != 0)
                ? f with { MayBePartial = true }
                : f)
            .Select(f => involvedOf.TryGetValue(f.Name, out var names)
                ? f with
                {
                    // Only the named folders that aren't in the parent are reported missing.
                    PartsNotHere = names.Where(n => IsSetAsideFolderName(n)
                        && !result.Any(l => string.Equals(l.Name, n, StringComparison.OrdinalIgnoreCase))).ToList()
                }
                : f)
            .OrderByDescending(f => f.CreatedUtc)
            .ToList();
    }
}
