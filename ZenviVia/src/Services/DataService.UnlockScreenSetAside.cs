using ZenviVia.Core;

namespace ZenviVia.Services;

/// <summary>
/// What the unlock screen asks of the data folder: what is in the way of its encryption
/// information, what the missing information's evidence covers, and its ways out of locked data:
/// setting the locked data aside for a fresh start, finishing an unfinished move, or setting that
/// move aside as it is.
/// </summary>
public sealed partial class DataService
{
    /// <summary>Something other than a file sits where the encryption information belongs, or
    /// null when the file is there or absent.</summary>
    public EncryptionInformationObstruction? ObstructedEncryptionInformation
    {
        get
        {
            var kind = PathProbe.Probe(EncMarkerPath);
            return kind is PathKind.Absent or PathKind.File ? null : new EncryptionInformationObstruction(EncMarkerPath, kind);
        }
    }

    /// <summary>True when the encryption information is missing and what shows it should exist
    /// is more than the phone review list alone.</summary>
    public bool MissingEvidenceGoesBeyondThePhoneList()
    {
        EnsureEncryptionInit();
        return _markerMissingEvidence != null && !MissingEvidenceIsOnlyThePhoneList();
    }

    /// <summary>True when the encryption information is missing and the store that shows it should
    /// exist is the only sealed store: a scan of every other candidate finds nothing sealed or
    /// unreadable.</summary>
    public bool MissingEvidenceIsTheOnlySealedStore()
    {
        EnsureEncryptionInit();
        lock (_encGate)
        {
            var evidence = _markerMissingEvidence;
            if (evidence == null) return false;
            var rest = ScanMarkerlessFolder(MarkerlessCandidates()
                .Where(name => !string.Equals(name, evidence, StringComparison.Ordinal)));
            return rest.SealedStore == null && rest.UnreadableStore == null;
        }
    }

    /// <summary>The set-aside folder the unfinished move was filling, from the data folder's
    /// journal or else the under-way note; empty when neither can be read.</summary>
    public string UnfinishedSetAsideFolderName =>
        TryReadSetAsideJournalAt(SetAsideJournalPath, null)?.Stash ?? ReadSetAsideUnderWay().Journal?.Stash ?? "";

    /// <summary>True while a set-aside of the data as it is hasn't finished.</summary>
    public bool SetAsideAsItIsUnderWay => AsItIsUnderWay();

    /// <summary>True when the unfinished move can be set aside as it is: Finish couldn't tell which
    /// move was under way, or a set-aside as it is already started.</summary>
    public bool SetAsideAsItIsOffered => SetAsideUnfinished && (_setAsideFinishHeldByDesign || AsItIsUnderWay());

    /// <summary>
    /// Sets the locked data aside into a new encrypted set-aside folder, with its encryption
    /// information when it has any, so BrimeMex starts again on an empty data folder. The move is
    /// journaled like a reopen, so an interrupted one is finished from the unlock screen.
    /// </summary>
    public DataSetAsideResult SetAsideLockedData()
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
        if (!EncryptionLocked)
        {
            throw new InvalidOperationException("Your data isn't locked, so BrimeMex didn't set it aside. Nothing was moved.");
        }
        RefuseWhileAMigrationHoldMoveIsUnfinished();
        RefuseUnsafeHouseholdDestination(null);
        // A folder without encryption information is set aside as markerless, which only an
        // encrypted set-aside name may carry.
        var journal = new SetAsideJournal(SetAsideOperationSetAside, NewSetAsideFolderName(SetAsideEncryptedPrefix),
            null!, SetAsidePhaseStash, !EncMarkerPathMayBeOccupied());
        RecordDataFolderReplacement();
        WriteSetAsideWitness("starting", journal);
        WriteSetAsideUnderWay(journal, "starting");
        WriteSetAsideJournal(journal);
        return FinishUnfinishedSetAsideLocked();
    }

    /// <summary>Finishes the unfinished move the data folder's journal records (the unlock
    /// screen's Finish).</summary>
    public DataSetAsideResult FinishUnfinishedSetAside()
    {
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
        if (AsItIsUnderWay())
        {
            throw new InvalidOperationException(
                "BrimeMex was setting everything aside as it is. Select \"Set everything aside as it is\" again to finish that. Nothing was moved.");
        }
        return FinishUnfinishedSetAsideLocked();
    }

    /// <summary>
    /// Sets everything in the data folder aside as it is, when Finish couldn't tell which move was
    /// under way: the data folder's entries go into one set-aside folder marked as filling, every
    /// folder the move may have been filling is listed superseded with its record kept aside, and
    /// the move records go last. When the journal reads back after all, the move is finished
    /// instead. Nothing is put back together and nothing is deleted.
    /// </summary>
    public DataSetAsideResult SetAsideUnfinishedMoveAsItIs()
    {
        using var lease = AcquireDataWriteLease();
        if (!SetAsideUnfinished)
        {
            throw new InvalidOperationException("There is no unfinished move to set aside.");
        }
        if (_exploreFolderActive)
        {
            throw new InvalidOperationException(
                "BrimeMex is showing example data. Leave the example household first.");
        }
        var underWay = AsItIsUnderWay();
        if (!underWay && !_setAsideFinishHeldByDesign)
        {
            throw new InvalidOperationException(
                "Select Finish first. BrimeMex offers this only when Finish can't tell which move was under way. Nothing was moved.");
        }
        if (!underWay && TryReadSetAsideJournalAt(SetAsideJournalPath, null) != null)
        {
            return FinishUnfinishedSetAsideLocked() with { FinishedInstead = true };
        }
        RefuseUnsafeHouseholdDestination(null);
        // An earlier press that stopped part-way is filled on; otherwise a new folder is named.
        var name = FillingSetAsideFolderName() ?? NewSetAsideFolderName(
            EncMarkerPathMayBeOccupied() ? SetAsideEncryptedPrefix : SetAsidePlainPrefix);
        var path = Path.Combine(SetAsideParentPath, name);
        try
        {
            Directory.CreateDirectory(path);
            DurableFile.WriteAllTextAtomic(Path.Combine(path, SetAsideAsItIsFillingFileName), "");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new SetAsideJournalIoException(ex);
        }
        var encrypted = EncMarkerPathMayBeOccupied() || PathProbe.MayBeOccupied(Path.Combine(path, EncMarkerFile));
        MoveHouseholdEntries(_dataFolder, path);
        SetAsideCheckpoint?.Invoke("stashed");
        var pending = FindPendingSetAsideRecords();
        var others = pending.Records.Select(record => record.Stash).Concat(pending.Unreadable)
            .Where(folder => !string.Equals(folder, name, StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        AddSupersededSetAsideFolders(others);
        foreach (var other in others)
        {
            if (PathProbe.MayBeOccupied(Path.Combine(SetAsideParentPath, other, SetAsidePendingRecordFileName)))
            {
                KeepUnreadablePendingRecord(other, "superseded");
            }
        }
        WriteSetAsideFolderRecord(path, name, encrypted);
        if (PathProbe.MayBeOccupied(SetAsideJournalPath))
        {
            KeepUnreadableSetAsideJournal("superseded");
        }
        DeleteSetAsideUnderWay();
        _setAsideFinishHeldByDesign = false;
        ResetEncryptionStateForFolderSwitch();
        UnmarkAsItIsFilling(path);
        SetAsideCheckpoint?.Invoke("finished");
        var held = HouseholdEntryNames(path);
        return new DataSetAsideResult(name, path, held.Count) { MovedFileName = held.Count == 1 ? held[0] : null };
    }

    /// <summary>The set-aside folder still carrying its filling mark, or null.</summary>
    private string? FillingSetAsideFolderName()
    {
        if (!Directory.Exists(SetAsideParentPath)) return null;
        return Directory.EnumerateDirectories(SetAsideParentPath)
            .Select(Path.GetFileName)
            .FirstOrDefault(folder => IsSetAsideFolderName(folder)
                && PathProbe.MayBeOccupied(Path.Combine(SetAsideParentPath, folder!, SetAsideAsItIsFillingFileName)));
    }
}
