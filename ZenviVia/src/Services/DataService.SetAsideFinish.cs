using ZenviVia.Core;

namespace ZenviVia.Services;

public sealed partial class DataService
{
    /// <summary>The under-way and witness state while files move.</summary>
    private const string SetAsideMovingState = "moving";

    /// <summary>
    /// Finishes the move the data folder's journal records, under the lease the caller holds.
    /// Stash phase: the data folder's household entries move into the stash folder, which gets
    /// its own record (encryption=, involved= lines). A reopen then goes to its restore phase:
    /// the chosen folder's entries move back as the data and that folder is listed superseded.
    /// Every step is safe to repeat, so an interrupted move finishes from where it stopped. The
    /// move records go last, the journal before the under-way note.
    /// </summary>
    private DataSetAsideResult FinishUnfinishedSetAsideLocked()
    {
        var journal = TryReadSetAsideJournalAt(SetAsideJournalPath, null);
        if (journal is null)
        {
            // Without a readable journal Finish can't tell which move was under way: it holds the
            // move so the user can choose it.
            _setAsideFinishHeldByDesign = true;
            throw new InvalidOperationException(
                "BrimeMex couldn't tell which move of your data was under way, so it moved nothing. "
                + "Choose the move to finish, from the unlock screen.");
        }
        _setAsideFinishHeldByDesign = false;
        var reopen = journal.Operation == SetAsideOperationReopen;
        var stashPath = Path.Combine(SetAsideParentPath, journal.Stash);
        if (journal.Phase == SetAsidePhaseStash)
        {
            // The encryption information moves with the data, so it is judged before the move.
            var encrypted = PathProbe.MayBeOccupied(Path.Combine(_dataFolder, EncMarkerFile));
            try
            {
                Directory.CreateDirectory(stashPath);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                throw new SetAsideJournalIoException(ex);
            }
            WriteSetAsidePendingRecord(stashPath, journal);
            WriteSetAsideUnderWay(journal, SetAsideMovingState);
            WriteSetAsideWitness(SetAsideMovingState, journal);
            MoveHouseholdEntries(_dataFolder, stashPath);
            WriteSetAsideFolderRecord(stashPath, journal.Stash,
                encrypted || PathProbe.MayBeOccupied(Path.Combine(stashPath, EncMarkerFile)));
            SetAsideCheckpoint?.Invoke("stashed");
            if (reopen)
            {
                journal = journal with { Phase = SetAsidePhaseRestore };
                WriteSetAsideJournal(journal);
                WriteSetAsidePendingRecord(stashPath, journal);
                WriteSetAsideUnderWay(journal, SetAsideMovingState);
                WriteSetAsideWitness(SetAsideMovingState, journal);
            }
        }
        if (reopen && journal.Phase == SetAsidePhaseRestore)
        {
            var sourcePath = Path.Combine(SetAsideParentPath, journal.Source ?? "");
            if (PathProbe.Probe(sourcePath) == PathKind.Directory)
            {
                MoveHouseholdEntries(sourcePath, _dataFolder);
                // The emptied folder stays with its own records; superseded, it is no longer listed.
                AddSupersededSetAsideFolders(new[] { journal.Source! });
            }
            SetAsideCheckpoint?.Invoke("restored");
        }
        // The data folder's contents changed: its encryption information is read again.
        ResetEncryptionStateForFolderSwitch();
        DeleteSetAsidePendingRecord(stashPath);
        WriteSetAsideWitness(SetAsideUnderWayDone, journal);
        DeleteSetAsideJournal();
        DeleteSetAsideUnderWay();
        SetAsideCheckpoint?.Invoke("finished");
        var held = HouseholdEntryNames(stashPath);
        return new DataSetAsideResult(journal.Stash, stashPath, held.Count, reopen ? journal.Source : null)
        {
            MovedFileName = held.Count == 1 ? held[0] : null,
        };
    }

    /// <summary>The household entries of a folder: not the set-aside records, not the backups
    /// folder, not what stays in place when data is set aside.</summary>
    private static List<string> HouseholdEntryNames(string folder)
    {
        if (!Directory.Exists(folder))
        {
            return new List<string>();
        }
        return Directory.EnumerateFileSystemEntries(folder)
            .Select(path => (Name: Path.GetFileName(path), IsFolder: (File.GetAttributes(path) & FileAttributes.Directory) != 0))
            .Where(e => !e.Name.StartsWith(SetAsideManifestFileName, StringComparison.Ordinal)
                && !(e.IsFolder && string.Equals(e.Name, SetAsideParentFolderName, StringComparison.OrdinalIgnoreCase))
                && !StaysInPlaceWhenDataIsSetAside(e.Name, e.IsFolder))
            .Select(e => e.Name)
            .ToList();
    }

    /// <summary>Moves every household entry of <paramref name="from"/> into <paramref name="to"/>,
    /// never over an entry already there.</summary>
    private static void MoveHouseholdEntries(string from, string to)
    {
        foreach (var name in HouseholdEntryNames(from))
        {
            var source = Path.Combine(from, name);
            var target = Path.Combine(to, name);
            if ((File.GetAttributes(source) & FileAttributes.Directory) != 0)
            {
                Directory.Move(source, target);
            }
            else
            {
                File.Move(source, target, overwrite: false);
            }
        }
    }

    /// <summary>
    /// Writes a set-aside folder's own record: "encryption=present" or "encryption=absent", and
    /// one "involved=" line for each superseded set-aside folder that still holds data, which may
    /// hold the rest of this household's data.
    /// </summary>
    private void WriteSetAsideFolderRecord(string folder, string name, bool encryptionInformation)
    {
        var text = new System.Text.StringBuilder()
            .Append("encryption=")
            .Append(encryptionInformation ? SetAsideEncryptionInformationPresent : SetAsideEncryptionInformationAbsent)
            .Append('\n');
        foreach (var other in ReadSupersededSetAsideFolders(SetAsideParentPath).Items
            .Where(n => !string.Equals(n, name, StringComparison.OrdinalIgnoreCase)
                && CountHouseholdEntries(Path.Combine(SetAsideParentPath, n)) > 0)
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
        {
            text.Append("involved=").Append(other).Append('\n');
        }
        try
        {
            DurableFile.WriteAllTextAtomic(Path.Combine(folder, SetAsideManifestFileName), text.ToString());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new SetAsideJournalIoException(ex);
        }
    }
}
