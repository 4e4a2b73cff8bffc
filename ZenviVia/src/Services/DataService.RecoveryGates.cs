using System.Security.Cryptography;

namespace ZenviVia.Services;

/// <summary>
/// What the recovery gates, the import exits and the keyed restore ask of the encryption state:
/// the store whose encryption couldn't be told, the narrow re-proofs, and taking in the key and
/// stores of a folder a keyed restore installed.
/// </summary>
public sealed partial class DataService
{
    /// <summary>The store of a folder without encryption information whose encryption couldn't be
    /// told, or null when every store was read.</summary>
    public EncryptionInformationUndetermined? UndeterminedEncryptionInformation
    {
        get
        {
            ObserveEncryptionState();
            var store = _markerUndeterminedStore;
            return store == null ? null : new EncryptionInformationUndetermined(DataPath(store), store);
        }
    }

    /// <summary>The encryption information a folder is missing, with the sealed store that shows
    /// it should exist, or null when none is missing.</summary>
    public EncryptionInformationMissing? MissingEncryptionInformation
    {
        get
        {
            ObserveEncryptionState();
            var evidence = _markerMissingEvidence;
            return evidence == null ? null : new EncryptionInformationMissing(EncMarkerPath, evidence);
        }
    }

    /// <summary>Re-proves a folder without encryption information from what its stores hold.</summary>
    public void ReproveEncryptionStateByContent()
    {
        EnsureEncryptionInit(resumeMigration: false);
        ReproveMarkerlessOffByContent();
    }

    /// <summary>The import page's load and Cancel re-proof: the by-content re-proof, without the
    /// full inspection of plaintext stores.</summary>
    public void ReproveEncryptionStateForImportCancellation() => ReproveEncryptionStateByContent();

    /// <summary>The import preview's re-proof: the by-content re-proof, without the full
    /// inspection of plaintext stores.</summary>
    public void ReproveEncryptionStateForImportPreview() => ReproveEncryptionStateByContent();

    /// <summary>
    /// True while a financial save is pending and the data is held only because a store couldn't
    /// be inspected: finishing that save's recovery is the way back in.
    /// </summary>
    public bool PendingFinancialSaveNeedsInspectionRecovery
    {
        get
        {
            ObserveEncryptionState();
            lock (_encGate)
            {
                return HasPendingFinancialWrite && _markerMissingEvidence == null && _markerUndeterminedStore != null;
            }
        }
    }

    /// <summary>
    /// True when the only store holding the data is the import account reservation registry,
    /// which couldn't be read: an import load or Cancel may then pass to finish its handoff.
    /// </summary>
    public bool ImportCancellationCanPassUnreadableRegistry()
    {
        EnsureEncryptionInit(resumeMigration: false);
        lock (_encGate)
        {
            if (_markerMissingEvidence != null
                || !string.Equals(_markerUndeterminedStore, ImportAccountReservationsFile, StringComparison.Ordinal)) return false;
            var rest = ScanMarkerlessFolder(MarkerlessCandidates()
                .Where(name => !string.Equals(name, ImportAccountReservationsFile, StringComparison.Ordinal)));
            return rest.SealedStore == null && rest.UnreadableStore == null;
        }
    }

    /// <summary>
    /// Takes in the key of a folder a keyed restore just installed: the key is held for this
    /// process and adopted into the OS keyring when it reads back. Returns false when the key is
    /// held for this session only.
    /// </summary>
    public bool AdoptKeyedRestore(KeyedRestoreKey key)
    {
        ArgumentNullException.ThrowIfNull(key);
        using IDisposable _ = AcquireDataWriteLease();
        EnsureEncryptionInit(false, false, null, false);
        lock (_encGate)
        {
            var marker = ReadEncMarker()
                ?? throw new InvalidDataException("The restored folder holds no encryption information.");
            var adoption = TryAdoptRecoveredKeyIntoKeyring(marker, key.Dek);
            if (adoption == KeyringAdoption.MarkerNotRestored)
                throw new InvalidOperationException("The restored encryption information couldn't be put back after the key wasn't remembered.");
            var persistent = adoption == KeyringAdoption.Adopted;
            _dek = (byte[])key.Dek.Clone();
            _sessionOnlyDek = persistent ? null : _dek;
            _encMode = EncMode.Os;
            if (persistent && ReadEncMarker() is { Enabled: true } adopted)
                CompleteEncryptionMigration(adopted, false);
            return persistent;
        }
    }

    /// <summary>Rebuilds both SQLite stores from the installed flat files, which a keyed restore
    /// brought in under its own key.</summary>
    public void RebuildSqliteStoresAfterKeyedRestore()
    {
        RebuildSqliteStoresFromVerifiedFlatFiles();
        InvalidatePersonalSqliteReadSnapshotCache();
    }

    /// <summary>
    /// The ready rule for a folder a keyed restore installed: it is unlocked here under the OS key
    /// store, its encryption information is enabled and not migrating, and the key held now proves
    /// the live files.
    /// </summary>
    public bool InstalledKeyedRestoreMeetsTheReadyRule()
    {
        try
        {
            ObserveEncryptionState();
            byte[] dek;
            lock (_encGate)
            {
                if (!CanHoldRecoveryKeyLocked(out _)) return false;
                dek = (byte[])_dek!.Clone();
            }
            try { return ProveDataKeyAgainstLiveFolder(dek).AuthorizesWrite; }
            finally { CryptographicOperations.ZeroMemory(dek); }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or InvalidDataException)
        {
            return false;
        }
    }

    /// <summary>True when the data folder's own set-aside journal (in its backups folder) may be
    /// there: a move of this household hasn't finished.</summary>
    public static bool SetAsideJournalMayBePresent(string dataFolder)
        => PathProbe.MayBeOccupied(Path.Combine(dataFolder, SetAsideParentFolderName, SetAsideJournalFileName));
}
