/*
 * Drives a restore with a recovery key through phases recorded in a journal beside the backups,
 * and offers the ways out of one left unfinished: finish it, roll back to its safety snapshot, or
 * complete it in place. Each public entry runs through RunKeyedTransition, which holds the
 * recovery exit lease and the data-folder transition around the work. KeyedRestoreLocked stages
 * and proves the backup before touching live data, then writes the journal phase before each
 * destructive step, so a later call can read the phase and resume from the interrupted step.
 * Archive and snapshot files are opened once, checked against the SHA-256 the journal recorded,
 * and that same open stream is what gets read afterwards.
 */
using System.Globalization;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using ZenviVia.Core;
using Microsoft.Extensions.Logging;

namespace ZenviVia.Services;

public partial class BackupService
{
    /// <summary>
    /// Finishes an unfinished restore with a recovery key, after checking that the backup it
    /// was installing is unchanged. A missing or changed safety snapshot is accepted only when
    /// the caller waives the rollback point and the folder holds no earlier data yet.
    /// </summary>
    public KeyedRestoreResult FinishKeyedRestore(string typedKey, bool acceptNoRollbackPoint = false) =>
        RunKeyedTransition(() =>
        {
            // A null journal means no restore is waiting; the result carries no proof, no safety
            // backup name and zero files.
            var journal = ReadKeyedRestoreJournal();
            if (journal is null)
                return new KeyedRestoreResult(KeyedRestoreOutcome.NothingToFinish, null, "", 0, default);
            RefuseUnlessReplacingMayResume(journal);

            FileStream? snapshot = null;
            // Set only when the snapshot check failed and the failure was waived; if the archive
            // check below also fails, this captured exception is rethrown with its original stack,
            // so the caller sees why there was no rollback point instead of a bare BackupChanged.
            ExceptionDispatchInfo? noRollbackPoint = null;
            try
            {
                snapshot = OpenVerifiedKeyedRestoreSnapshot(journal);
            }
            catch (Exception ex) when (ex is FileNotFoundException or RestoreBackupValidationException)
            {
                // A missing or altered snapshot is tolerated only when the caller waives the
                // rollback point and the journal's phase shows the folder holds no earlier data;
                // in every other case the original exception propagates unchanged.
                if (!acceptNoRollbackPoint || !HoldsNoEarlierData(journal.Phase))
                    throw;
                noRollbackPoint = ExceptionDispatchInfo.Capture(ex);
            }

            // A using over a null stream is allowed in C#; when present, the verified snapshot
            // stays open with read-only sharing until the restore below returns, so no writer can
            // open it meanwhile.
            using (snapshot)
            {
                if (snapshot is not null)
                    KeyedRestoreStep?.Invoke("snapshot-verified");
                var unreadable = "The backup this restore was installing, " + journal.Archive + ", could not be read.";
                // The archive is opened once, and that same stream is hashed and then handed to
                // KeyedRestoreLocked, so the bytes installed are the bytes just checked;
                // OpenHeldBackup returns null when the file is gone.
                using var archive = OpenHeldBackup(Path.Combine(BackupDirectory, journal.Archive), unreadable);
                // The hex comparison ignores case, so upper- and lower-case digits of the same
                // hash match.
                if (archive is null || !string.Equals(Sha256(archive, unreadable), journal.ArchiveSha256, StringComparison.OrdinalIgnoreCase))
                {
                    noRollbackPoint?.Throw();
                    return new KeyedRestoreResult(KeyedRestoreOutcome.BackupChanged, null, "", 0, default);
                }
                KeyedRestoreStep?.Invoke("archive-verified");
                // Passing the journal marks this as a resume, so KeyedRestoreLocked reuses its
                // hash, snapshot and acknowledged omissions instead of making new ones; a captured
                // snapshot failure becomes a waived rollback point.
                return KeyedRestoreLocked(journal.Archive, archive, typedKey, journal, noRollbackPoint is not null);
            }
        });

    /// <summary>Restores the safety snapshot an unfinished restore with a recovery key saved.</summary>
    public RestoreResult RollBackKeyedRestore() =>
        RunKeyedTransition(() =>
        {
            // Unlike finishing, rolling back has no fallback: a missing or mismatched snapshot
            // throws from OpenVerifiedKeyedRestoreSnapshot before anything is restored.
            var journal = ReadKeyedRestoreJournal() ?? throw new InvalidOperationException("There is no unfinished restore to roll back.");
            RefuseUnlessReplacingMayResume(journal);
            using var snapshot = OpenVerifiedKeyedRestoreSnapshot(journal);
            KeyedRestoreStep?.Invoke("snapshot-verified");
            // The snapshot is installed in clean mode straight from the already-verified open
            // stream.
            var result = RestoreFromBackupLocked(journal.Snapshot, RestoreMode.Clean, false, false, snapshot, null, null);
            // The journal is read again after the restore, and the copy read at the start is used
            // only when none is on disk; completion records the snapshot as the proven folder
            // content.
            CompleteJournalled(ReadKeyedRestoreJournal() ?? journal, KeyedRestoreFolderProof.Snapshot);
            return result;
        });

    /// <summary>
    /// Order matters: the journal is marked Complete before the witness is deleted, and the witness
    /// is deleted before the journal, so an interruption after the first write leaves a journal
    /// that already says Complete. Legacy captures are sealed only once the witness is gone.
    /// </summary>
    private void CompleteJournalled(KeyedRestoreJournal journal, KeyedRestoreFolderProof proven)
    {
        // Skipping the write when already Complete keeps a resumed completion from rewriting the
        // journal and its recorded proof.
        if (journal.Phase != KeyedRestorePhase.Complete)
            WriteKeyedRestorePhase(journal, KeyedRestorePhase.Complete, proven);
        KeyedRestoreStep?.Invoke("completed");
        DeleteRestoreWitnessRaw();
        KeyedRestoreStep?.Invoke("witness-removed");
        RemoveKeyedRestoreJournal();
        SealLegacyCapturesAfterTheWitness();
    }

    /// <summary>
    /// Takes the recovery exit lease before entering the data-folder transition and releases it
    /// after the transition returns or throws. If the lease cannot be taken, the transition never
    /// runs and the failure is reported as busy.
    /// </summary>
    private T RunKeyedTransition<T>(Func<T> transition)
    {
        IDisposable lease;
        try
        {
            lease = _data.AcquireAccountSourceRecoveryExitLease(null);
        }
        catch (IOException ex)
        {
            throw new RestoreExitBusyException("The restore did not start: another window holds the recovery exit.", ex);
        }
        using (lease)
            return RunWithDataFolderTransition(transition);
    }

    /// <summary>
    /// Installs a backup with a recovery key: the backup is staged and proven against the key
    /// before anything live changes, a safety snapshot and journal are recorded, and each phase
    /// of the replacement is written to the journal so an interrupted restore can be resumed.
    /// </summary>
    private KeyedRestoreResult KeyedRestoreLocked(string fileName, FileStream? heldArchive, string typedKey, KeyedRestoreJournal? journal, bool rollbackPointWaived = false, bool recoveryExit = false, string? acknowledgedOmissions = null)
    {
        // Name shape, presence on disk and the refusal of safety snapshots are all checked before
        // any file is opened.
        if (!IsBackupFileName(fileName))
            throw new ArgumentException("Invalid filename", nameof(fileName));
        var path = ContainedBackupPath(fileName);
        if (!File.Exists(path))
            throw new FileNotFoundException("Backup not found: " + fileName);
        if (IsSafetyBackupFileName(fileName))
            throw new InvalidOperationException("A safety snapshot cannot be restored with a recovery key.");

        var resuming = journal is not null;
        // A fresh restore is refused while another is unfinished or the incomplete marker exists;
        // the recovery exit ignores only the marker, not an unfinished journal. Resumes skip this
        // check.
        if (!resuming && (HasUnfinishedKeyedRestore || (!recoveryExit && _data.HasAccountSourceRestoreIncompleteMarker)))
            return new KeyedRestoreResult(KeyedRestoreOutcome.RestoreIncomplete, null, "", 0, default);

        Directory.CreateDirectory(BackupDirectory);
        // A linked backups folder is refused, keeping the journal and snapshot in an ordinary
        // folder inside the data folder.
        if (!DataKeyProver.IsRealDirectory(BackupDirectory))
            throw new RestorePreconditionFailedException("The restore did not start: the backups folder is not an ordinary folder inside the data folder.", new IOException("The backups folder is a link."));

        // Only a stream opened here is disposed by this method; a stream passed in stays owned by
        // the caller.
        using var opened = heldArchive is null
            ? OpenHeldBackup(path, UnreadableBackup) ?? throw new FileNotFoundException("Backup not found: " + fileName)
            : null;
        var held = heldArchive ?? opened!;
        // When resuming, the caller has already compared the archive with the journal's hash, so
        // that hash is carried forward rather than computed again.
        var archiveSha256 = resuming ? journal!.ArchiveSha256 : Sha256(held, UnreadableBackup);
        // Resumes pass the omissions the journal recorded as acknowledged, so the archive is
        // judged by the same acknowledgement as when the restore started.
        using var zip = OpenBackupForRestore(path, RestoreMode.Clean, true, out var keyWrap, out var omitted, held, resuming ? journal!.OmissionsAcknowledged : acknowledgedOmissions, resuming);
        var sourceLinksLeftOut = ParseLinksLeftOutComment(zip.Comment);
        // A null key wrap means the archive holds no recovery-key information at all.
        if (keyWrap is null)
            return new KeyedRestoreResult(KeyedRestoreOutcome.NotAnAutomaticBackup, null, "", 0, default);

        KeyedRestoreKey key = default;
        DataRecoveryKey.ParseStatus parseStatus = default;
        var refusal = _data.UnwrapBackupRecoveryKey(keyWrap, typedKey, out key, out parseStatus);
        // Any refusal from unwrapping the key ends the call before staging, and the parse status
        // of the typed key is passed back with the mapped outcome.
        if (refusal != KeyedRestoreKeyRefusal.None)
            return new KeyedRestoreResult(Map(refusal), null, "", 0, parseStatus);
        KeyedRestoreKeyIssued?.Invoke(key);

        // The key and the staged copy are disposed on every exit from this block, including the
        // early returns and throws below.
        using (key)
        using (var staged = StageCleanRestore(zip, fileName))
        {
            // Any blocked entry or a missing encryption marker aborts before live data is touched,
            // because the staged copy would be incomplete.
            if (staged.UnsafeEntriesBlocked > 0 || staged.Marker is null)
                throw new RestoreArchiveUnreadableException(fileName + " could not be restored completely, so nothing changed.", new InvalidDataException("An entry was skipped or the encryption information is missing."));
            RefuseUnlessNothingLiveIsLostWithoutACopy(zip, staged, fileName);
            KeyedRestoreStep?.Invoke("staged");

            // The staged folder is proven against the unwrapped key; a proof that does not
            // authorize a write ends the restore with nothing live changed, and the proof is
            // returned.
            var proof = DataService.ProveKeyedRestore(key, staged.Root);
            if (!proof.AuthorizesWrite)
                return new KeyedRestoreResult(KeyedRestoreOutcome.DataNotProven, proof, "", 0, default);
            KeyedRestoreStep?.Invoke("verified");

            if (_data.KeyedRestoreWouldStrandMovedCopyKey(key))
                throw new RestoreBackupValidationException("The restore with a recovery key did not continue. A moved-aside file may still need this household's earlier encryption key, but this backup would replace that key. If a restore is unfinished, roll back to its safety snapshot when available. Then resolve the moved-aside copy on Data Security or choose a backup under the same key. No data or backup was changed by this attempt.", new InvalidOperationException("A different backup key would strand a moved-aside copy."));

            string snapshot, snapshotSha256;
            LinksLeftOutRecord snapshotLinksLeftOut = LinksLeftOutRecord.NoRecord;
            string? snapshotLinksComment = null;
            // The rollback point comes from one of three sources: none for the recovery exit, the
            // journal's recorded snapshot when resuming, or a new pre-restore backup otherwise.
            if (recoveryExit)
            {
                snapshot = "";
                snapshotSha256 = "";
            }
            else if (resuming)
            {
                snapshot = journal!.Snapshot;
                snapshotSha256 = journal.SnapshotSha256;
                var recorded = journal.SnapshotLinksLeftOut;
                // A recorded links-left-out comment is parsed; a journal without one falls back to
                // reading the snapshot file itself.
                snapshotLinksLeftOut = recorded is not null ? ParseLinksLeftOutComment(recorded) : LinksLeftOutBy(snapshot);
            }
            else
            {
                try
                {
                    // The safety snapshot is finished before any new journal is written, so a new
                    // journal never names a snapshot that was not completed.
                    var safety = CreateBackupLocked("pre-restore-", true, false, true, out snapshotSha256);
                    snapshot = safety.FileName;
                    snapshotLinksLeftOut = LinksLeftOutRecord.Of(safety.LinksLeftOut);
                    snapshotLinksComment = LinksLeftOutComment(safety.LinksLeftOut);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    throw new RestoreSafetyBackupFailedException("The restore did not start because its safety snapshot could not be completed.", ex);
                }
            }
            KeyedRestoreStep?.Invoke("snapshot");

            try
            {
                // Failures here and in the journal, witness and exit-record writes below are all
                // reported as the restore not starting; live files are deleted only after all of
                // them.
                _data.RecordDataFolderReplacement();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                throw new RestorePreconditionFailedException("The restore did not start: its replacement could not be recorded.", ex);
            }

            // The recovery exit keeps no journal; a resume keeps the existing one with its phase;
            // a new journal starts at Untouched with no proven folder content.
            KeyedRestoreJournal? current = recoveryExit
                ? null
                : journal ?? new KeyedRestoreJournal(fileName, archiveSha256, snapshot, snapshotSha256, key.KeyId, key.DekId, KeyedRestorePhase.Untouched, KeyedRestoreFolderProof.None, false, false, omitted is null ? null : acknowledgedOmissions, zip.Comment ?? "", snapshotLinksComment ?? "", false);
            if (current is not null && !resuming)
            {
                try
                {
                    WriteKeyedRestoreJournal(current);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    throw new RestorePreconditionFailedException("The restore did not start: its journal could not be recorded.", ex);
                }
                KeyedRestoreStep?.Invoke("journal-written");
            }

            // The incomplete marker serves as the witness and is written only when it is absent.
            if (!_data.HasAccountSourceRestoreIncompleteMarker)
            {
                try
                {
                    _data.WriteAccountSourceRestoreIncompleteMarker("A restore with a recovery key was started and has not been confirmed complete. BrimeMex is keeping balances and totals closed until it is finished or rolled back.");
                }
                catch (Exception ex)
                {
                    // Removing the journal created just above means a failed start leaves no
                    // journal naming a restore that never began; a resumed journal is left in
                    // place.
                    if (!resuming)
                        RemoveKeyedRestoreJournal();
                    throw new RestorePreconditionFailedException("The restore did not start: its witness could not be recorded.", ex);
                }
            }
            KeyedRestoreStep?.Invoke("journal");

            var safetyBackup = snapshot;
            // When the rollback point is waived, or for the recovery exit, no safety backup is
            // reported and the exit is recorded first, using the journal's phase or witness-only
            // when there is no journal.
            if (rollbackPointWaived || recoveryExit)
            {
                safetyBackup = "";
                try
                {
                    var exit = recoveryExit ? "recovery-restore-with-recovery-key" : "finish-without-rollback-point";
                    RecordKeyedRestoreExit(exit, current?.Phase.ToString() ?? "witness-only", fileName, current?.Snapshot ?? "");
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    throw new RestorePreconditionFailedException("The restore did not start: its record could not be saved.", ex);
                }
            }

            int installed;
            bool keyringAccepted;
            try
            {
                // Each phase is written before the step it covers, so an interruption leaves the
                // phase of the unfinished step. Worked through: a fresh restore goes Untouched to
                // Replacing, deletes, moves to Installing, installs, then Installed; a resume from
                // Installing with Backup proof goes straight to deleting and installing; a resume
                // from Installed steps back to Installing first.
                if (current is not null && current.Phase == KeyedRestorePhase.Untouched)
                    current = WriteKeyedRestorePhase(current, KeyedRestorePhase.Replacing, KeyedRestoreFolderProof.Household);
                else if (current is not null && current.Phase == KeyedRestorePhase.Installed)
                    current = WriteKeyedRestorePhase(current, KeyedRestorePhase.Installing, current.Proven);
                KeyedRestoreStep?.Invoke("replacing");
                // Everything except the backups folder is deleted, sparing the live files the
                // staged credentials list as kept.
                DeleteDataFolderContentsExceptBackups(_data.DataFolder, true, staged.Credentials.LiveFilesKept);
                if (current is not null && (current.Phase != KeyedRestorePhase.Installing || current.Proven != KeyedRestoreFolderProof.Backup))
                    current = WriteKeyedRestorePhase(current, KeyedRestorePhase.Installing, KeyedRestoreFolderProof.Backup);
                installed = InstallStagedRestore(staged, false);
                if (current is not null)
                    current = WriteKeyedRestorePhase(current, KeyedRestorePhase.Installed, KeyedRestoreFolderProof.Backup);
                KeyedRestoreStep?.Invoke("installed");
                // A false result means the key was not accepted into the keyring; the restore
                // still counts, reported as RestoredSessionOnly.
                keyringAccepted = _data.AdoptKeyedRestore(key);
                KeyedRestoreStep?.Invoke("adopted");
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or NotSupportedException or InvalidOperationException)
            {
                // These failures carry the safety backup name, empty when waived, and its
                // links-left-out record; the journal stays at the last phase written.
                throw new RestoreFailedException("The restore with a recovery key did not finish.", safetyBackup, ex)
                {
                    SafetyBackupLinksLeftOut = safetyBackup == "" ? LinksLeftOutRecord.NoRecord : snapshotLinksLeftOut,
                };
            }

            // Without a journal only the witness is removed and captures sealed, matching the tail
            // of CompleteJournalled.
            if (current is not null)
            {
                CompleteJournalled(current, KeyedRestoreFolderProof.Backup);
            }
            else
            {
                DeleteRestoreWitnessRaw();
                SealLegacyCapturesAfterTheWitness();
            }
            // SQLite stores are rebuilt only after completion is recorded.
            _data.RebuildSqliteStoresAfterKeyedRestore();
            _log.LogInformation("Keyed restore from {File}: installed {Installed}, keyring {Keyring}, safety backup {Snapshot}",
                fileName, installed, keyringAccepted ? "accepted" : "refused (session only)", safetyBackup == "" ? "(none: waived)" : safetyBackup);
            return new KeyedRestoreResult(keyringAccepted ? KeyedRestoreOutcome.Restored : KeyedRestoreOutcome.RestoredSessionOnly, proof, safetyBackup, installed, default)
            {
                SafetyBackupLinksLeftOut = safetyBackup == "" ? LinksLeftOutRecord.NoRecord : snapshotLinksLeftOut,
                SourceLinksLeftOut = sourceLinksLeftOut,
                OmittedFiles = omitted ?? Array.Empty<string>(),
            };
        }
    }

    /// <summary>
    /// Any refusal value not listed maps to NotThisBackupsKey.
    /// </summary>
    private static KeyedRestoreOutcome Map(KeyedRestoreKeyRefusal refusal) => refusal switch
    {
        KeyedRestoreKeyRefusal.NotAnAutomaticBackup => KeyedRestoreOutcome.NotAnAutomaticBackup,
        KeyedRestoreKeyRefusal.KeyNotRecognized => KeyedRestoreOutcome.KeyNotRecognized,
        KeyedRestoreKeyRefusal.NoRecoveryKey => KeyedRestoreOutcome.NoRecoveryKey,
        KeyedRestoreKeyRefusal.SetUpByANewerBrimeMex => KeyedRestoreOutcome.SetUpByANewerBrimeMex,
        KeyedRestoreKeyRefusal.RecoveryInformationDamaged => KeyedRestoreOutcome.RecoveryInformationDamaged,
        _ => KeyedRestoreOutcome.NotThisBackupsKey,
    };

    /// <summary>
    /// The with expression makes a copy holding the new phase and proof; the keep flags fall back
    /// to false unless passed, so every phase write clears them. Callers must keep the returned
    /// record, since the one passed in no longer matches the file.
    /// </summary>
    private KeyedRestoreJournal WriteKeyedRestorePhase(KeyedRestoreJournal journal, KeyedRestorePhase phase, KeyedRestoreFolderProof proven = KeyedRestoreFolderProof.None, bool keepConfirmed = false, bool keptUnverified = false, bool keptMayHoldSnapshot = false)
    {
        var next = journal with
        {
            Phase = phase,
            Proven = proven,
            KeepConfirmed = keepConfirmed,
            KeptUnverified = keptUnverified,
            KeptMayHoldSnapshot = keptMayHoldSnapshot,
        };
        WriteKeyedRestoreJournal(next);
        return next;
    }

    private void WriteKeyedRestoreJournal(KeyedRestoreJournal journal)
    {
        // Optional fields are left out when unset, so a reader must treat a missing key as false
        // or null; started_utc takes the time of each write.
        var json = new JsonObject
        {
            ["v"] = 2,
            ["phase"] = PhaseNames[journal.Phase],
            ["archive"] = journal.Archive,
            ["archive_sha256"] = journal.ArchiveSha256,
            ["snapshot"] = journal.Snapshot,
            ["snapshot_sha256"] = journal.SnapshotSha256,
            ["key_id"] = journal.KeyId,
            ["dek_id"] = journal.DekId,
            ["started_utc"] = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture),
        };
        // A proof with no entry in ProofNames is simply not written.
        if (ProofNames.TryGetValue(journal.Proven, out var proven))
            json["proven"] = proven;
        if (journal.KeepConfirmed)
            json["keep_confirmed"] = true;
        if (journal.KeptUnverified)
            json["kept_unverified"] = true;
        if (journal.OmissionsAcknowledged is { } omissions)
            json["omissions_acknowledged"] = omissions;
        if (journal.ArchiveLinksLeftOut is { } archiveLinks)
            json["archive_links_left_out"] = archiveLinks;
        if (journal.SnapshotLinksLeftOut is { } snapshotLinks)
            json["snapshot_links_left_out"] = snapshotLinks;
        if (journal.KeptMayHoldSnapshot)
            json["kept_may_hold_snapshot"] = true;
        DurableFile.WriteAllTextAtomic(KeyedRestoreJournalPath, json.ToJsonString());
    }

    private void RemoveKeyedRestoreJournal()
    {
        // An absent journal is not an error.
        if (File.Exists(KeyedRestoreJournalPath))
            File.Delete(KeyedRestoreJournalPath);
    }

    private void DeleteRestoreWitnessRaw()
    {
        // The witness file is removed directly by path, without going through the data service.
        var witness = Path.Combine(_data.DataFolder, "account-source-restore-incomplete.json");
        if (File.Exists(witness))
            File.Delete(witness);
    }

    private void SealLegacyCapturesAfterTheWitness()
    {
        try
        {
            // Failures judged non-fatal are logged rather than thrown, so an exit that has already
            // completed is not reported as failed because sealing failed.
            _data.SealLegacyPlaintextStaging();
        }
        catch (Exception ex) when (ExtensionImportStaging.IsNonFatal(ex))
        {
            _log.LogWarning(ex, "Could not seal plaintext browser captures after a keyed restore's exit; the next capture, drain or start will retry");
        }
    }

    /// <summary>
    /// Returns the snapshot open and rewound to its start only after its SHA-256 matches the
    /// journal; a missing file throws FileNotFoundException, which FinishKeyedRestore may waive.
    /// </summary>
    private FileStream OpenVerifiedKeyedRestoreSnapshot(KeyedRestoreJournal journal)
    {
        var unreadable = "The safety snapshot " + journal.Snapshot + " could not be read.";
        var held = OpenHeldBackup(Path.Combine(BackupDirectory, journal.Snapshot), unreadable)
            ?? throw new FileNotFoundException("The safety snapshot " + journal.Snapshot + " isn't in the backups folder.", journal.Snapshot);
        try
        {
            if (!string.Equals(Sha256(held, unreadable), journal.SnapshotSha256, StringComparison.OrdinalIgnoreCase))
                throw new RestoreBackupValidationException("The safety snapshot " + journal.Snapshot + " no longer matches what this restore saved.", new InvalidDataException("The safety snapshot's SHA-256 differs from the one the restore journal recorded."));
            return held;
        }
        catch
        {
            // The stream is closed on any failure, so the caller owns it only on success.
            held.Dispose();
            throw;
        }
    }

    /// <summary>Opens a backup for reading, or returns null when it is not there.</summary>
    private static FileStream? OpenHeldBackup(string path, string unreadable = UnreadableBackup)
    {
        // Read-only sharing lets others read the backup while it is held but blocks any writer.
        try
        {
            return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            // A missing file or folder returns null instead of throwing, and the caller chooses
            // its own message.
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new RestoreBackupValidationException(unreadable, ex);
        }
    }

    private static string Sha256(Stream held, string unreadable = UnreadableBackup)
    {
        try
        {
            // Rewinds before hashing and again after, so a stream already read is hashed from its
            // start and the caller can read it from the start.
            held.Position = 0;
            var hash = Convert.ToHexString(SHA256.HashData(held));
            held.Position = 0;
            return hash;
        }
        catch (IOException ex)
        {
            // Only IOException is translated; other exceptions propagate as they are.
            throw new RestoreBackupValidationException(unreadable, ex);
        }
    }

    /// <summary>Keeps an unfinished restore's backup and snapshot out of rotation; false when that cannot be known.</summary>
    private bool AddKeyedRestoreFilesKeptPastRotation(HashSet<string> kept)
    {
        KeyedRestoreJournal? journal;
        try
        {
            journal = ReadKeyedRestoreJournal();
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            // An unreadable journal returns false so rotation is skipped instead of deleting files
            // an unfinished restore may still need.
            _log.LogWarning(ex, "Backup rotation skipped: an unfinished restore's journal could not be read");
            return false;
        }
        if (journal is null)
            return true;
        // Empty names, such as a journal with no snapshot, are not added.
        if (journal.Archive.Length > 0)
            kept.Add(journal.Archive);
        if (journal.Snapshot.Length > 0)
            kept.Add(journal.Snapshot);
        return true;
    }

    public string KeyedRestoreExitLogPath => Path.Combine(BackupDirectory, KeyedRestoreExitLogFileName);

    /// <summary>Describes which ways out of an unfinished restore with a recovery key are open, and which one to suggest.</summary>
    public KeyedRestoreExits? DescribeKeyedRestoreExits()
    {
        // Returns null when nothing is unfinished, and also when the journal is gone by the time
        // it is read.
        if (!HasUnfinishedKeyedRestore)
            return null;

        KeyedRestoreJournal? journal;
        try
        {
            journal = ReadKeyedRestoreJournal();
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            // An unreadable journal still yields a description, with Abandon suggested and no
            // archive or snapshot names.
            return new KeyedRestoreExits(KeyedRestorePhase.Unreadable, "", "", false, false, false, false, false, false, true, true, false, FolderOpensHere(), KeyedRestoreExit.Abandon, !_data.InstalledKeyedRestoreMeetsTheReadyRule(), KeyedRestoreFolderProof.None, false, null);
        }
        if (journal is null)
            return null;

        var witnessed = _data.HasAccountSourceRestoreIncompleteMarker;
        // Resuming needs both a resumable phase and the witness on disk.
        var mayResume = MayResume(journal.Phase) && witnessed;
        var snapshotMatches = journal.Snapshot.Length > 0 && FileMatches(journal.Snapshot, journal.SnapshotSha256);
        var evidence = ReadHeldArchiveEvidence(journal);
        var archiveMatches = evidence.Matches;
        // Mirrors FinishKeyedRestore: the archive must match, and the snapshot must match unless
        // the phase shows no earlier data, in which case finishing waives the rollback point.
        var mayFinish = mayResume && archiveMatches && (snapshotMatches || HoldsNoEarlierData(journal.Phase));
        var mayRollBack = mayResume && snapshotMatches;
        var notVerified = FolderNotVerified(journal);
        var omissionsRefusal = OmissionsEvidenceApplies(journal) ? OmissionsRefusalFrom(journal, evidence) : null;
        var mayComplete = MayCompleteInPlace(journal, notVerified, omissionsRefusal);
        var opensHere = FolderOpensHere();

        // Precedence: an Untouched or Abandoning journal gets Abandon; otherwise completing in
        // place wins when allowed and the folder opens or the phase is Complete; then rolling
        // back; then completing in place even with a locked folder; then finishing; else Abandon.
        // For example, an Installed journal with a locked folder and a matching snapshot is
        // offered RollBack before CompleteInPlace.
        var suggested = journal.Phase is KeyedRestorePhase.Untouched or KeyedRestorePhase.Abandoning ? KeyedRestoreExit.Abandon
            : mayComplete && (opensHere || journal.Phase == KeyedRestorePhase.Complete) ? KeyedRestoreExit.CompleteInPlace
            : mayRollBack ? KeyedRestoreExit.RollBack
            : mayComplete ? KeyedRestoreExit.CompleteInPlace
            : mayFinish ? KeyedRestoreExit.Finish
            : KeyedRestoreExit.Abandon;

        // Omitted names are listed only when the archive evidence proves them and the list names
        // every file; when omissions are reported but not proven, they are flagged unknown, while
        // proven evidence with no list counts as known.
        var reportsOmissions = ReportsArchiveOmissions(journal);
        var listed = evidence.Listed;
        // mayFinish && !snapshotMatches marks a finish that would go ahead without a rollback
        // point.
        return new KeyedRestoreExits(journal.Phase, journal.Archive, journal.Snapshot, archiveMatches, snapshotMatches, mayFinish, mayFinish && !snapshotMatches, mayRollBack, mayComplete, true,
            AbandonNeedsAcknowledgment(journal.Phase, notVerified) || OmissionsMakeKeepAcknowledged(journal, omissionsRefusal),
            MayResume(journal.Phase) && !witnessed, opensHere, suggested, notVerified, journal.Proven, journal.KeptUnverified, omissionsRefusal)
        {
            ArchiveSha256 = journal.ArchiveSha256,
            ArchiveLinksLeftOut = journal.ArchiveLinksLeftOut is { } archiveLinks ? ParseLinksLeftOutComment(archiveLinks) : null,
            SnapshotLinksLeftOut = journal.SnapshotLinksLeftOut is { } snapshotLinks ? ParseLinksLeftOutComment(snapshotLinks) : null,
            MayHoldTheSnapshot = MayHoldTheSnapshot(journal),
            ArchiveOmittedFiles = reportsOmissions && evidence.Proves && listed is not null && listed.FullyNamed ? listed.Names : null,
            ArchiveOmissionsUnknown = reportsOmissions && !(evidence.Proves && (listed is null || listed.FullyNamed)),
        };
    }

    /// <summary>
    /// Complete with no proof or a snapshot proof, Replacing with any proof but Household, or
    /// Abandoning with the flag set may leave the snapshot's content in the folder; every other
    /// phase answers false.
    /// </summary>
    private static bool MayHoldTheSnapshot(KeyedRestoreJournal journal) => journal.Phase switch
    {
        KeyedRestorePhase.Complete => journal.Proven is KeyedRestoreFolderProof.None or KeyedRestoreFolderProof.Snapshot,
        KeyedRestorePhase.Replacing => journal.Proven != KeyedRestoreFolderProof.Household,
        KeyedRestorePhase.Abandoning => journal.KeptMayHoldSnapshot,
        _ => false,
    };

    private bool FolderOpensHere()
    {
        try
        {
            // Failing to read the lock state counts as the folder not opening here.
            return !_data.EncryptionLocked;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            return false;
        }
    }

    public KeyedRestoreCompleteOutcome CompleteKeyedRestoreInPlace() =>
        CompleteKeyedRestoreInPlace(out _);

    public KeyedRestoreCompleteOutcome CompleteKeyedRestoreInPlace(out IReadOnlyList<string> acknowledgedOmissions)
    {
        IReadOnlyList<string> omitted = Array.Empty<string>();
        // The omitted names are captured through a callback inside the transition and handed out
        // only when the outcome is Completed.
        var outcome = RunKeyedTransition(() => CompleteKeyedRestoreInPlaceLocked(names => omitted = names));
        acknowledgedOmissions = outcome == KeyedRestoreCompleteOutcome.Completed ? omitted : Array.Empty<string>();
        return outcome;
    }

    private KeyedRestoreCompleteOutcome CompleteKeyedRestoreInPlaceLocked(Action<IReadOnlyList<string>> acknowledged)
    {
        KeyedRestoreJournal? journal;
        try
        {
            journal = ReadKeyedRestoreJournal();
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            // An unreadable journal is reported as not installed rather than thrown.
            return KeyedRestoreCompleteOutcome.NotInstalled;
        }
        if (journal is null)
            return KeyedRestoreCompleteOutcome.NothingToComplete;

        string? omissionsRefusal = null;
        // An omissions refusal throws instead of returning an outcome; the listed names are
        // reported before the remaining checks, but the public overload discards them unless
        // completion succeeds.
        if (OmissionsEvidenceApplies(journal))
        {
            var evidence = ReadHeldArchiveEvidence(journal);
            omissionsRefusal = OmissionsRefusalFrom(journal, evidence);
            if (omissionsRefusal is not null)
                throw new InvalidOperationException(omissionsRefusal);
            if (evidence.Listed is { } listed)
                acknowledged(listed.Names);
        }

        var notVerified = FolderNotVerified(journal);
        if (!MayCompleteInPlace(journal, notVerified, omissionsRefusal))
        {
            // NotVerified is kept for an Installed or Complete journal whose folder failed
            // verification; anything else that cannot complete is NotInstalled.
            return notVerified && (journal.Phase is KeyedRestorePhase.Installed or KeyedRestorePhase.Complete)
                ? KeyedRestoreCompleteOutcome.NotVerified
                : KeyedRestoreCompleteOutcome.NotInstalled;
        }

        // An exit record is written only for Installed; a Complete journal is just torn down.
        if (journal.Phase == KeyedRestorePhase.Installed)
            RecordKeyedRestoreExit("complete-in-place", journal.Phase, journal);
        // Leftover staging and SQLite shadow files are removed and the replacement recorded before
        // the journal is completed, and stores are rebuilt last.
        RemoveStaleRestoreStaging();
        _data.DeleteBusinessSqliteShadowIfExists();
        _data.DeletePersonalSqliteShadowIfExists();
        _data.RecordDataFolderReplacement();
        CompleteJournalled(journal, KeyedRestoreFolderProof.Backup);
        _data.RebuildSqliteStoresAfterKeyedRestore();
        return KeyedRestoreCompleteOutcome.Completed;
    }
}
