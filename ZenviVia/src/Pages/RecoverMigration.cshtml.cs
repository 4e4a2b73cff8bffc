using ZenviVia.Core;
using ZenviVia.Services;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace ZenviVia.Pages;

/// <summary>
/// The page shown while the data folder's migration is on hold.
///
/// Three jobs, in the order a household needs them:
/// <list type="number">
///   <item><description><b>Check again</b>, after the household has dealt
///     with the reason the folder is on hold.</description>
///   </item>
///   <item><description><b>Restore a backup</b> listed on this page. When the
///     data is sealed with a passphrase, it is unlocked first, so the restored
///     files replace the live records.</description>
///   </item>
///   <item><description><b>Set files aside</b>: the earlier conversion's files,
///     an unreadable conversion record, or the whole household, so the next
///     launch can convert again or start afresh. Nothing is deleted.</description>
///   </item>
/// </list>
/// Every write runs under the gate's <see cref="LegacyMigrationRecoveryGate.ExitLock"/>
/// and the folder's exclusive leases, so a folder another window is working in
/// is refused with a plain message instead of an error.
/// </summary>
public class RecoverMigrationModel : PageModel
{
    /// <summary>
    /// The exact word that confirms a restore.
    /// </summary>
    public const string RestoreConfirmation = "RESTORE";

    /// <summary>
    /// The exact word that confirms setting something aside.
    /// </summary>
    public const string SetAsideConfirmation = "SET ASIDE";

    private readonly LegacyMigrationRecoveryGate _gate;
    private readonly DataService _data;
    private readonly BackupService _backup;
    private readonly LockService _lock;
    private readonly IWebHostEnvironment _env;
    private readonly ILogger<RecoverMigrationModel> _log;

    /// <summary>
    /// What this computer can say about the app lock. Read once per request.
    /// </summary>
    private AppLockState? _lockState;

    /// <summary>The message for a lock this computer cannot check.</summary>
    private const string AppLockResetMessage =
        "Nothing in your household's files was changed. Your app lock is on, but BrimeMex can't read the file that holds its password on this computer, so it can't check a password. Reset the app lock with the steps on this page, then choose this option again.";

    /// <summary>The message for lock state we could not read: retry later, never reset.</summary>
    private const string AppLockRetryMessage =
        "Nothing in your household's files was changed. BrimeMex couldn't open your app-lock password file, usually because another program has it open or your account doesn't have permission to read it. Close that program or change the file's permissions so your account can read it, then submit this option again with your app-lock password.";

    public enum AppLockState
    {
        /// <summary>No app lock, or the gate is off. Nothing to ask.</summary>
        Off,

        /// <summary>A lock this computer can check: ask for the password.</summary>
        Required,

        /// <summary>A lock file we could not open: retry later.</summary>
        RetryLater,

        /// <summary>A lock this computer cannot check: point at the reset.</summary>
        Unverifiable,
    }

    public RecoverMigrationModel(
        LegacyMigrationRecoveryGate gate,
        DataService data,
        BackupService backup,
        LockService appLock,
        IWebHostEnvironment env,
        ILogger<RecoverMigrationModel> log)
    {
        _gate = gate;
        _data = data;
        _backup = backup;
        _lock = appLock;
        _env = env;
        _log = log;
    }

    /// <summary>What this computer can say about the app lock, read once.</summary>
    public AppLockState LockState => _lockState ??= ReadLockState();

    /// <summary>
    /// Whether the form asks for the app-lock password: for a lock that can be
    /// checked, and for one whose password file could not be opened right now.
    /// </summary>
    public bool AppLockRequired => LockState is AppLockState.Required or AppLockState.RetryLater;

    /// <summary>Unverifiable only: the way out is the reset.</summary>
    public bool AppLockResetRequired => LockState == AppLockState.Unverifiable;

    /// <summary>The password file this computer could not read, worth naming on a reset page.</summary>
    public string AppLockPasswordFilePath => Path.Combine(_data.HomeDataFolder, "app-password.dat");

    private AppLockState ReadLockState()
    {
        // With the gate off or no lock configured, nothing is asked, whatever the state of the
        // password file.
        if (!LockService.GateEnabled(_env) || !_lock.IsConfigured)
        {
            return AppLockState.Off;
        }

        // A readable password file is the only case where a typed password can be checked.
        if (!_lock.PasswordFileUnreadable)
        {
            return AppLockState.Required;
        }

        // A file that could not be opened may open later; anything else needs a reset.
        return _lock.PasswordFileUnreadableCause == LockService.PasswordFileProblem.CouldNotOpen
            ? AppLockState.RetryLater
            : AppLockState.Unverifiable;
    }

    /// <summary>
    /// Returns a page (back to this one, with the reason in
    /// <see cref="ErrorMessage"/>) when the app lock is on and the posted
    /// password does not clear it; null when the lock asks nothing more.
    ///
    /// Each action runs this after its confirmation word and before it touches
    /// any file, so the recovery buttons are not a way past the app lock.
    /// </summary>
    private IActionResult? RefuseWithoutAppPassword(string? appPassword)
    {
        if (LockState == AppLockState.Off)
        {
            return null;
        }

        // No password is asked for here: this computer cannot check one, so every action is
        // refused until the app lock is reset.
        if (LockState == AppLockState.Unverifiable)
        {
            ErrorMessage = AppLockResetMessage;
            return RedirectToPage();
        }

        // In the RetryLater state the form still asks for a password, but an empty one gets the
        // retry message because the file could not be opened anyway.
        if (string.IsNullOrEmpty(appPassword))
        {
            ErrorMessage = LockState == AppLockState.RetryLater
                ? AppLockRetryMessage
                : "Nothing in your household's files was changed. Enter your app-lock password to use this option.";
            return RedirectToPage();
        }

        var result = _lock.Unlock(appPassword);
        switch (result.Outcome)
        {
            case LockService.UnlockOutcome.Success:
                return null;

            // The lock state was read when the page was built; the file may have become unreadable
            // since, so the message follows the cause read now and not LockState.
            case LockService.UnlockOutcome.PasswordFileUnreadable:
                // Re-read the cause: the file may have become unreadable since the page was shown.
                ErrorMessage = _lock.PasswordFileUnreadableCause == LockService.PasswordFileProblem.NotReadableHere
                    ? AppLockResetMessage
                    : AppLockRetryMessage;
                return RedirectToPage();

            case LockService.UnlockOutcome.Throttled:
                // Rounds up and never shows less than one second, so a wait of 0.2 s reads "Wait 1
                // second" and 1.5 s reads "Wait 2 seconds".
                var seconds = Math.Max(1, (int)Math.Ceiling(result.RetryAfter.TotalSeconds));
                ErrorMessage = "Nothing in your household's files was changed. Too many wrong app-lock passwords were "
                    + $"entered. Wait {seconds} second{(seconds == 1 ? "" : "s")}, then try again.";
                return RedirectToPage();

            // Every other outcome, including ones added later to UnlockOutcome, is treated as a
            // wrong password and refused.
            default:
                ErrorMessage = "Nothing in your household's files was changed. That isn't the app-lock password.";
                return RedirectToPage();
        }
    }

    /// <summary>The folder this page is about: the one the migration step found the household's files in.</summary>
    public string DataFolder => _gate.StartupResult.DataFolder;

    /// <summary>What the migration said.</summary>
    public string? FailureMessage => _gate.Result.FailureMessage;

    /// <summary>True once a manual retry found this folder ready.</summary>
    public bool Resolved => _gate.Resolved;

    /// <summary>Why the data folder needs attention. The page also reads
    /// <see cref="Options"/>; this is here for the specs.</summary>
    public MigrationHoldKind Kind => Options.Kind;

    /// <summary>
    /// Whether this window's data service is pointed at a different folder
    /// from the one on hold.
    /// </summary>
    public bool ExploreResumed => !SameFolder(_data.DataFolder, DataFolder);

    /// <summary>
    /// Whether restore should be offered at all: only when this window works
    /// in the folder that is on hold.
    /// </summary>
    public bool CanRestore => !ExploreResumed;

    /// <summary>The folder backups live in.</summary>
    public string BackupDirectory => Path.Combine(DataFolder, "backups");

    [TempData]
    public string? SuccessMessage { get; set; }

    [TempData]
    public string? ErrorMessage { get; set; }

    /// <summary>The exit options for why this folder is on hold, sentences included.</summary>
    public MigrationHoldExits.Options Options { get; private set; } = new(MigrationHoldKind.None, false, false, false, false, false, false, false);

    /// <summary>The backups offered for restore.</summary>
    public IReadOnlyList<BackupInfo> Backups { get; private set; } = Array.Empty<BackupInfo>();

    public IActionResult OnGet()
    {
        // A household who arrives here after fixing things by other means, or who
        // bookmarked this address, has nothing left to do here: send them on.
        if (!_gate.Blocking)
        {
            return Redirect("/");
        }

        if (!Resolved)
        {
            Options = MigrationHoldExits.OptionsFor(DataFolder, _gate.Result.HoldKind);

            // Read the backups only where restore can still run.
            if (CanRestore)
            {
                try
                {
                    Backups = _backup.ListBackups();
                }
                catch (Exception ex)
                {
                    _log.LogWarning(ex, "Listing backups for the held folder failed");
                }
            }
        }

        return Page();
    }

    // -------------------------------------------------------------- try again

    public IActionResult OnPostTryAgain()
    {
        if (!_gate.Blocking)
        {
            return Redirect("/");
        }

        if (Resolved)
        {
            return RedirectToPage();
        }

        try
        {
            // The empty exit makes this a plain recheck under the leases: RunIfNeeded may convert
            // the folder if the hold's cause was fixed.
            RunExclusive(static () => { }, holdWriteLeaseForExit: true);

            if (Resolved)
            {
                SuccessMessage = "BrimeMex checked the data folder again, and it's ready.";
            }
            else
            {
                ErrorMessage = "BrimeMex checked the data folder again, and it's still on hold for the reason shown below.";
            }
        }
        catch (IOException ex)
        {
            _log.LogWarning(ex, "Held-folder retry could not take the data folder's lease");
            ErrorMessage = BusyMessage;
        }

        return RedirectToPage();
    }

    // -------------------------------------------------------------- restore

    /// <summary>Cached answer of <see cref="DataPassphraseRequired"/>.</summary>
    private bool? _dataPassphraseRequired;

    /// <summary>
    /// Whether restoring this household's files asks for the encryption
    /// passphrase: restore can run here, the household chose a passphrase, and
    /// the files are currently locked. Read once.
    /// </summary>
    public bool DataPassphraseRequired => _dataPassphraseRequired ??= CanRestore
        && _data.EncryptionModeValue == DataService.EncMode.Passphrase
        && _data.EncryptionLocked;

    /// <summary>
    /// Whether a backup offered for restore is itself sealed with a passphrase.
    /// </summary>
    public bool BackupUsesPassphrase(string fileName) => _backup.BackupUsesPassphrase(fileName);

    public IActionResult OnPostRestore(string fileName, string? confirmation, string? appPassword, string? dataPassphrase, string? backupPassphrase = null, string? acknowledgeOmitted = null)
    {
        if (!_gate.Blocking)
        {
            return Redirect("/");
        }

        if (Resolved || !CanRestore)
        {
            return RedirectToPage();
        }

        // Compared exactly after trimming, so "RESTORE" with surrounding spaces passes and
        // "restore" does not.
        if (!string.Equals(confirmation?.Trim(), RestoreConfirmation, StringComparison.Ordinal))
        {
            ErrorMessage = "Nothing was restored. Type RESTORE to confirm that this backup should replace the files in your data folder.";
            return RedirectToPage();
        }

        // Only plain backup names are accepted, and the pre-restore safety snapshots are excluded,
        // so a posted name outside the listed backups is refused before any file is read.
        if (!BackupService.IsBackupFileName(fileName) || BackupService.IsSafetyBackupFileName(fileName))
        {
            ErrorMessage = "Nothing was restored. Choose one of the backups listed on this page.";
            return RedirectToPage();
        }

        // Ahead of every file touch.
        if (RefuseWithoutAppPassword(appPassword) is { } lockRefusal)
        {
            return lockRefusal;
        }

        // A snapshot overwrites the files as they are right now, so an encrypted
        // database has to be opened onto the live records BEFORE it is overwritten.
        if (DataPassphraseRequired)
        {
            if (string.IsNullOrEmpty(dataPassphrase))
            {
                ErrorMessage = "Nothing was restored. Your data is encrypted with a passphrase, so enter your data passphrase to restore.";
                return RedirectToPage();
            }

            try
            {
                // Noted before the unlock: unlocking finishes an unfinished change
                // to turn encryption on or off, which rewrites files.
                var resumingEncryptionChange = _data.EncryptionMigrationPending;

                if (!_data.UnlockData(dataPassphrase))
                {
                    ErrorMessage = "Nothing was restored. That isn't the data passphrase for this folder.";
                    return RedirectToPage();
                }

                // True only when a change was pending before and is gone after, which means this
                // request's unlock finished it; every failure message below then says files were
                // rewritten.
                _unlockFinishedEncryptionChange = resumingEncryptionChange && !_data.EncryptionMigrationPending;
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Held-folder restore: data unlock failed after the passphrase was accepted");
                ErrorMessage = "Nothing was restored. BrimeMex accepted the data passphrase but couldn't open your encrypted files, usually because another program has one open. Close other programs using your data folder, then try again.";
                return RedirectToPage();
            }
        }

        // Local time, matched against CreatedAt with a two-second margin below to find a snapshot
        // this restore made when the exception does not name one.
        var restoreStartedAt = DateTime.Now;
        try
        {
            RunExclusive(() =>
            {
                // holdWriteLeaseForExit is false because the restore takes the write lease itself;
                // credentials on this computer are kept.
                var result = _backup.RestoreFromBackup(fileName, RestoreMode.Clean, backupPassphrase: backupPassphrase, acknowledgedOmissions: acknowledgeOmitted);

                // Once this folder's data is restored in place, a pending
                // account-source removal must no longer prune it.
                _data.ClearAccountSourceRestoreIncompleteMarker();

                SuccessMessage = $"Restored {result.FilesRestored} file(s) from {fileName}."
                                 + BackupService.RestoredFromLinksLeftOutSentence(fileName, result.SourceLinksLeftOut)
                                 + (string.IsNullOrWhiteSpace(result.SafetyBackupFileName)
                                     ? ""
                                     : $" Before restoring, BrimeMex saved what was in the folder as {result.SafetyBackupFileName} in {BackupDirectory}.")
                                 + BackupService.LinksLeftOutSentence(result.SafetyBackupFileName, result.SafetyBackupLinksLeftOut)
                                 + BackupModel.BackupPassphraseUnlockSentence(result.UnlockedWithBackupPassphrase)
                                 + BackupService.OmittedFilesReceiptSentence(result.OmittedFiles);
            }, holdWriteLeaseForExit: false);

            // The restore can succeed yet leave the hold standing: then the
            // success sentence is true of the files but not of the next launch.
            if (!Resolved && SuccessMessage != null)
            {
                var restored = SuccessMessage;
                SuccessMessage = null;
                // Trailing periods are trimmed so the restored sentence joins the still-held
                // clause without a doubled stop.
                ErrorMessage = StillHeldAfterExit(restored.TrimEnd('.'));
            }
        }
        catch (FileNotFoundException ex)
        {
            _log.LogWarning(ex, "Held-folder restore: backup not found");
            ErrorMessage = $"That backup is no longer in {BackupDirectory}, so nothing was restored"
                + (_unlockFinishedEncryptionChange ? "." + UnlockChangeNote : " and nothing changed.");
        }
        catch (RestoreBackupValidationException ex)
        {
            // Thrown before the pre-restore snapshot and every file write, so
            // nothing was restored, but the folder stays on hold.
            _log.LogWarning(ex, "Held-folder restore refused by the archive check");
            // When the unlock rewrote files, the refusal is worded from the exception's structured
            // details, not its message; the message's claim that nothing changed would then be
            // false.
            var sentence = _unlockFinishedEncryptionChange
                ? ex.ArchiveConflict is { } conflict
                    ? BackupService.ArchiveConflictRefusal(conflict, forAnotherFolder: false)
                    : ex.CompletenessUnproven is { } unproven
                        ? BackupService.UnprovenArchiveRefusal(unproven, forAnotherFolder: false)
                        : ex.Message
                : ex.Message;
            ErrorMessage = "Nothing was restored. " + sentence
                + (_unlockFinishedEncryptionChange ? UnlockChangeNote : " Your files and backups are as they were.");
        }
        catch (RestoreBackupStorePreconditionFailedException ex)
        {
            // Refused before anything is written; the message says why.
            _log.LogWarning(ex, "Held-folder restore refused an unsafe backup-store location");
            ErrorMessage = ex.Message + (_unlockFinishedEncryptionChange ? UnlockChangeNote : "");
        }
        catch (RestoreSafetyBackupFailedException ex) when (ex.InnerException is BackupPathNotRepresentableException topology)
        {
            // The snapshot's own path could not be written as text, so no file was touched.
            _log.LogWarning(ex, "Held-folder restore refused an unrepresentable safety-snapshot path");
            ErrorMessage = RecoveryKeyEntryCopy.SafetySnapshotPathNotRepresentable(topology)
                + (_unlockFinishedEncryptionChange ? UnlockChangeNote : "");
        }
        catch (Exception ex) when (
            ex is RestoreSafetyBackupFailedException
                or RestoreArchiveUnreadableException
                or RestoreExitBusyException
                or RestorePreconditionFailedException)
        {
            _log.LogWarning(ex, "Held-folder restore did not start");
            ErrorMessage = (_unlockFinishedEncryptionChange ? "Nothing was restored." + UnlockChangeNote : "Nothing was restored, and nothing changed.")
                + " BrimeMex needs to read the whole backup, save a copy of the current files first, and have the data folder to itself. Close other programs using your data folder, check that the drive has space, and try again, or choose a different backup.";
        }
        catch (Exception ex) when (ex is FolderBusyException or DataFolderBusyException)
        {
            // The page's leases surface as FolderBusyException; the restore takes the write lease
            // itself, and a busy one surfaces as DataFolderBusyException before any file is touched.
            _log.LogWarning(ex, "Held-folder restore could not take the data folder's lease");
            ErrorMessage = _unlockFinishedEncryptionChange
                ? "Another BrimeMex Money window is working in this data folder, so nothing was restored." + UnlockChangeNote + " Close the other window, then try again."
                : BusyMessage;
        }
        catch (Exception ex)
        {
            // Restore writes several files, so any failure past the snapshot can be
            // a partial one: this names the snapshot that holds what was there.
            _log.LogWarning(ex, "Held-folder restore failed part-way");
            var snapshot = (ex as RestoreFailedException)?.SafetyBackupFileName;
            var snapshotLinks = (ex as RestoreFailedException)?.SafetyBackupLinksLeftOut ?? LinksLeftOutRecord.NoRecord;
            // When the exception carries no snapshot name, the backups are listed again to find a
            // pre-restore snapshot created since this restore started.
            if (string.IsNullOrWhiteSpace(snapshot))
            {
                try
                {
                    // Backups made up to two seconds before the restore started still count, to
                    // allow for clock and file-time rounding; FirstOrDefault takes the first match
                    // in the order ListBackups returns them.
                    var fromWhileRestoring = _backup.ListBackups()
                        .FirstOrDefault(b => b.FileName.StartsWith("pre-restore-", StringComparison.Ordinal)
                                             && b.CreatedAt >= restoreStartedAt.AddSeconds(-2));
                    snapshot = fromWhileRestoring?.FileName;
                    snapshotLinks = fromWhileRestoring?.LinksLeftOutRecord ?? LinksLeftOutRecord.NoRecord;
                }
                catch (Exception listEx) when (listEx is IOException or UnauthorizedAccessException)
                {
                    _log.LogWarning(listEx, "Listing backups after a held-folder restore failed");
                }
            }

            ErrorMessage = "The restore didn't finish, so some files may be partly replaced. What was in the folder "
                + (string.IsNullOrWhiteSpace(snapshot)
                    ? $"before is in the newest pre-restore backup in {BackupDirectory}."
                    : $"before is in {snapshot} in {BackupDirectory}."
                        + BackupService.LinksLeftOutSentence(snapshot, snapshotLinks))
                + " Close other programs using your data folder, then restore again.";
        }

        return RedirectToPage();
    }

    // -------------------------------------------------------------- exits

    public IActionResult OnPostConvertAgain(string? confirmation, string? appPassword)
        =>
            // "Use this computer and convert again." The earlier conversion's files
            // are set aside and the next launch converts the loose originals again.
            SetAside(
                confirmation,
                appPassword,
                static (folder, now) => MigrationHoldExits.SetAsideConvertedFiles(folder, now),
                done: "BrimeMex set the earlier conversion's files aside");

    public IActionResult OnPostSetAsideRecord(string? confirmation, string? appPassword)
        =>
            // The conversion record that cannot be read is set aside.
            SetAside(
                confirmation,
                appPassword,
                static (folder, now) => MigrationHoldExits.SetAsideUnreadableRecord(folder, now),
                done: "BrimeMex set the unreadable conversion record aside");

    public IActionResult OnPostStartAgain(string? confirmation, string? appPassword, string? dataPassphrase = null)
        =>
            // Check the confirmation word and the app lock, unlock the data when a
            // passphrase was given, then set the household's files aside.
            SetAside(
                confirmation,
                appPassword,
                (folder, now) =>
                {
                    // The start-again plan depends on whether this window holds an unlocked key
                    // for the held folder, which the beforeExit unlock may have just changed.
                    var receipt = MigrationHoldExits.SetAsideHousehold(folder, now, DataKeyLoadedForHeldFolder, _gate.Result.HoldKind);
                    // Written inside the exit so SetAside's success message, built right after in
                    // the same delegate, can say the encryption information moved.
                    _encryptionMovedAside = receipt.EncryptionInformationMoved;
                    return receipt;
                },
                done: "BrimeMex set your household's files aside",
                beforeExit: () => UnlockToKeepEncryption(dataPassphrase));

    /// <summary>
    /// Whether this window works in the held folder and holds an unlocked key
    /// for its encrypted data.
    /// </summary>
    private bool DataKeyLoadedForHeldFolder => !ExploreResumed && _data.EncryptionEnabled && !_data.EncryptionLocked;
    /// <summary>
    /// Two plans are cached: the plan as things stand and the plan as if the key were loaded; the
    /// page compares them to warn that entering the passphrase changes what start-again does.
    /// </summary>
    private MigrationHoldExits.StartAgainPlan? _planNow;
    private MigrationHoldExits.StartAgainPlan PlanNow => _planNow ??= MigrationHoldExits.PlanStartAgain(DataFolder, Options, DataKeyLoadedForHeldFolder);

    private MigrationHoldExits.StartAgainPlan? _planWithPassphrase;
    private MigrationHoldExits.StartAgainPlan PlanWithPassphrase => _planWithPassphrase ??= MigrationHoldExits.PlanStartAgain(DataFolder, Options, dataKeyLoaded: true);

    /// <summary>Whether starting again would move the encryption information, as things stand now.</summary>
    public bool StartAgainMovesEncryption => PlanNow.MovesEncryption;

    /// <summary>
    /// Whether starting again would convert the originals, as things stand now.
    /// </summary>
    public bool StartAgainConverts => PlanNow.ConvertsOriginals;

    /// <summary>
    /// Whether starting again would set the originals aside because of an
    /// unfinished encryption change, as things stand now.
    /// </summary>
    public bool OriginalsSetAsideForEncryption => PlanNow.OriginalsSetAsideForEncryption;

    /// <summary>
    /// Whether entering the data passphrase would make starting again set the
    /// originals aside: decided by comparing the plan now with the plan with
    /// the key loaded.
    /// </summary>
    public bool PassphraseWouldSetOriginalsAside => StartAgainOffersPassphrase && PlanNow.ConvertsOriginals && PlanWithPassphrase.OriginalsSetAsideForEncryption;

    /// <summary>
    /// Whether the encryption information file may still be in the data folder.
    /// </summary>
    public bool EncryptionInformationInPlace => PathProbe.MayBeOccupied(Path.Combine(DataFolder, EncryptionInformationFile));

    /// <summary>
    /// Whether the start-again form offers the data passphrase: the exit would
    /// move the encryption information and the data is locked with a passphrase.
    /// </summary>
    public bool StartAgainOffersPassphrase => StartAgainMovesEncryption && DataPassphraseRequired;

    private const string EncryptionInformationFile = "data-encryption.json";

    /// <summary>
    /// Set from the start-again receipt when the exit moved the encryption
    /// information out of the data folder.
    /// </summary>
    private bool _encryptionMovedAside;

    /// <summary>
    /// Whether this request's own unlock finished a change to turn encryption
    /// on or off that an earlier window had left unfinished, which rewrote files.
    /// </summary>
    private bool _unlockFinishedEncryptionChange;

    /// <summary>The folder this request's own exit moved files into, if it ran.</summary>
    private string? _exitFolder;

    /// <summary>
    /// Appended to restore outcomes when an unlock finished an encryption change.
    /// </summary>
    private const string UnlockChangeNote =
        " Unlocking your data also completed a change to turn encryption on or off that an earlier BrimeMex window had started and not finished, so some files in the folder were rewritten (encrypted or decrypted). The backup was not applied.";

    /// <summary>Variant for the set-aside exits, which say they move files.</summary>
    private const string UnlockChangeNoteForSetAside =
        " Unlocking your data also completed a change to turn encryption on or off that an earlier BrimeMex window had started and not finished, so some files were rewritten (encrypted or decrypted) before they were set aside.";

    // Unlocks the household's data with the passphrase, when one was given and
    // is needed, so the exit moves the files as they are.
    private IActionResult? UnlockToKeepEncryption(string? dataPassphrase)
    {
        // Without a passphrase, or when none is needed, start-again goes ahead with the key state
        // as it is; the plan then decides what moves.
        if (string.IsNullOrEmpty(dataPassphrase) || !DataPassphraseRequired)
        {
            return null;
        }

        try
        {
            // Unlocking finishes an unfinished change to turn encryption on or
            // off before it answers, which rewrites files; noted for the message.
            var pendingBeforeUnlock = _data.EncryptionMigrationPending;

            // A wrong passphrase stops the exit, so the files are never set aside under the
            // assumption that they are unencrypted.
            if (!_data.UnlockData(dataPassphrase))
            {
                ErrorMessage = "Nothing was moved. That isn't the data passphrase for this folder. To start again without encryption, "
                    + "leave the data passphrase empty.";
                return RedirectToPage();
            }

            _unlockFinishedEncryptionChange = pendingBeforeUnlock && !_data.EncryptionMigrationPending;
        }
        catch (Exception ex)
        {
            // Stop on a failed unlock rather than start over unencrypted.
            _log.LogWarning(ex, "Held-folder start again: data unlock failed after the passphrase was accepted");
            ErrorMessage = "Nothing was moved. BrimeMex accepted the data passphrase but couldn't open your encrypted files, usually because another program has one open. Close other programs using your data folder, then try again.";
            return RedirectToPage();
        }

        return null;
    }

    /// <summary>
    /// Checks the confirmation word and the app lock, runs any step that must
    /// come first, then runs the exit under the folder's exclusive leases and
    /// reports its receipt.
    /// </summary>
    private IActionResult SetAside(string? confirmation, string? appPassword, Func<string, DateTime, Services.SetAsideReceipt> exit, string done, Func<IActionResult?>? beforeExit = null)
    {
        if (!_gate.Blocking)
        {
            return Redirect("/");
        }

        if (Resolved)
        {
            return RedirectToPage();
        }

        if (!string.Equals(confirmation?.Trim(), SetAsideConfirmation, StringComparison.Ordinal))
        {
            ErrorMessage = "Nothing was moved. Type SET ASIDE to confirm.";
            return RedirectToPage();
        }

        // Ahead of the files and the key.
        if (RefuseWithoutAppPassword(appPassword) is { } lockRefusal)
        {
            return lockRefusal;
        }

        // A non-null result from the earlier step is a refusal page, returned before any lease is
        // taken or file moved.
        if (beforeExit?.Invoke() is { } earlier)
        {
            return earlier;
        }

        try
        {
            RunExclusive(() =>
            {
                // UTC time goes to the exit, while the restore path above compares local times.
                var receipt = exit(DataFolder, DateTime.UtcNow);
                SuccessMessage = done + " in " + receipt.Folder + ". Nothing was deleted. "
                                 + "The README there lists what was moved and how to put it back."
                                 + (_encryptionMovedAside
                                     ? " Your encryption information moved there too, beside the files it protects, so your new household starts without encryption. You can turn encryption on again in Data Security."
                                     : "")
                                 + (_unlockFinishedEncryptionChange ? UnlockChangeNoteForSetAside : "");

                // Remembered past the lease, so the check below knows this exit ran.
                _exitFolder = receipt.Folder;
            }, holdWriteLeaseForExit: true);

            // The exit can succeed yet leave the hold standing; then say so
            // instead of reporting success.
            if (!Resolved && _exitFolder != null)
            {
                SuccessMessage = null;
                ErrorMessage = StillHeldAfterExit("BrimeMex moved files into " + _exitFolder);
            }
        }
        catch (SetAsideDestinationOverlapException ex)
        {
            _log.LogWarning(ex, "Held-folder set-aside refused: the backups folder overlaps the data it would move");
            // When the link's first step is already the real location, the message leaves out the
            // "through" hop, so a direct link reads "leads to X" rather than "through X (to X)".
            var connective = string.Equals(ex.Place, ex.RealLocation, StringComparison.OrdinalIgnoreCase)
                ? "to " + ex.RealLocation
                : $"through {ex.Place} (to {ex.RealLocation})";
            ErrorMessage = "Your backups folder at " + ex.BackupsPath + " is a link that leads " + connective
                + ", which is part of the data BrimeMex Money would set aside ("
                + ex.Item + "). Nothing was moved. "
                + (string.Equals(ex.Place, ex.RealLocation, StringComparison.OrdinalIgnoreCase)
                    ? "Move or remove that link (for example, put the linked backup store outside the data folder and point the Backups link there), then try again."
                    : "Move or remove that link (for example, point the Backups link straight at a folder outside the data folder), then try again.");
        }
        catch (SetAsideDestinationOnAnotherDriveException ex)
        {
            _log.LogWarning(ex, "Held-folder set-aside refused: the backups folder is on another drive or filesystem");
            ErrorMessage = ex.ItemIsTheMount
                ? $"In your data folder, {ex.Item} is on a different drive, filesystem or mount from {ex.RealLocation}, where "
                + $"the set-aside folder would be created (something is mounted at {ex.Item}). BrimeMex Money sets files "
                + "aside only on your data folder's own drive and filesystem, so nothing was moved. Remove or move the mount at "
                + ex.Item + ", then try again."
                : ex.BackupsIsLink
                    ? $"Your backups folder at {ex.BackupsPath} is a link to a folder on a different drive, filesystem or mount "
                    + $"({ex.RealLocation}) from your data folder. BrimeMex Money sets files aside only on your data folder's own "
                    + "drive and filesystem, so nothing was moved. Point it at a folder on the same drive as your data folder, or "
                    + "remove the link, then try again."
                    : "Your backups folder at " + ex.BackupsPath + " is on a different drive, filesystem or mount from your data "
                    + "folder (something is mounted there). BrimeMex Money sets files aside only on your data folder's own drive "
                    + "and filesystem, so nothing was moved. Put your backups folder on the same drive as your data folder, or "
                    + "remove the mount, then try again.";
        }
        catch (SetAsideDestinationUnavailableException ex)
        {
            _log.LogWarning(ex, "Held-folder set-aside could not create its destination");
            ErrorMessage = "BrimeMex couldn't create a folder inside " + BackupDirectory
                + ". Check that it is a folder (not a file or a broken link) that your account can write to. Nothing was moved.";
        }
        catch (MigrationHoldExitNotAvailableException ex)
        {
            ErrorMessage = ex.Message;
        }
        catch (FolderBusyException ex)
        {
            _log.LogWarning(ex, "Held-folder set-aside could not take the data folder's lease");
            ErrorMessage = BusyMessage;
        }
        catch (MigrationSetAsideBackupTopologyException ex)
        {
            _log.LogWarning(ex, "Held-folder set-aside refused an unsafe or unverifiable backup link");
            ErrorMessage = ex.Message;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Nothing is rolled back: a failure part-way through the move leaves
            // the household on hold, with everything already moved recoverable.
            _log.LogWarning(ex, "Held-folder set-aside stopped part-way");
            ErrorMessage = "BrimeMex couldn't move every file, usually because another program has one open. "
                + "Nothing was deleted: any file already moved is in a set-aside folder in " + BackupDirectory + ". "
                + "Close other programs using your data folder and try again.";

            // Re-inspect the half-moved folder read-only, under the exit lock, and
            // keep the earlier hold if this check would clear it.
            lock (_gate.ExitLock)
            {
                // Kept so that a read-only check of a half-moved folder cannot replace a hold that
                // needed recovery with a result that looks clear; the earlier hold is recorded
                // back.
                var preExit = _gate.Result;
                // Read-only because the move stopped part-way and may have left the folder in a
                // mixed state; this check must not convert anything.
                Evaluate(readOnly: true);
                if (preExit.RecoveryRequired && !_gate.Result.RecoveryRequired)
                {
                    _gate.Record(preExit);
                }
            }
        }

        return RedirectToPage();
    }

    /// <summary>
    /// The sentence that replaces a success whose exit still left the hold standing.
    /// </summary>
    private static string StillHeldAfterExit(string whatHappened)
        => whatHappened + ", but the data folder is still on hold for the reason shown below, so it is not ready. "
           + "Nothing was deleted. Try again after dealing with the reason shown.";

    /// <summary>
    /// Runs one of this page's writes under the gate's <c>ExitLock</c> and the
    /// folder's recovery-exit lease, then checks the folder again with
    /// <see cref="Evaluate"/>. When this window works in a different folder from
    /// the held one, the leases are taken on the held folder and the check only
    /// inspects it. Otherwise the exclusive write lease is held across the exit,
    /// or, for a restore, taken again afterwards for the check, which then runs
    /// read-only when the lease is busy.
    /// </summary>
    private void RunExclusive(Action exit, bool holdWriteLeaseForExit = true)
    {
        lock (_gate.ExitLock)
        {
            // A window working in a different folder has no leases of its own on the held folder,
            // so the static acquirers take them by path, and Evaluate only inspects because
            // ExploreResumed is true.
            if (ExploreResumed)
            {
                // The recovery-exit lease is taken before the write lease, both here and below; a
                // lease that cannot be taken surfaces as FolderBusyException, which the set-aside
                // exits turn into BusyMessage.
                using (Busy(() => DataService.AcquireAccountSourceRecoveryExitLeaseFor(DataFolder)))
                using (Busy(() => DataService.AcquireDataWriteLeaseFor(DataFolder)))
                {
                    exit();
                    Evaluate(readOnly: false);
                }
                return;
            }

            // In this window's own folder the recovery-exit lease is held for the whole exit and
            // its check, whichever way the write lease is handled.
            using (Busy(() => _data.AcquireAccountSourceRecoveryExitLease()))
            {
                if (holdWriteLeaseForExit)
                {
                    using (Busy(() => _data.AcquireDataWriteLease()))
                    {
                        exit();
                        Evaluate(readOnly: false);
                    }
                }
                else
                {
                    // The restore takes the write lease itself; the check after it
                    // runs under a short lease taken again here. If another window
                    // holds it, the folder is only inspected.
                    exit();
                    // Stays null when the lease is busy; "using" on a null resource disposes
                    // nothing, and the null then selects the read-only check.
                    System.IDisposable? openLease = null;
                    try
                    {
                        // An IOException here is caught on purpose and not wrapped by Busy: the
                        // restore has already run, so a busy lease must not turn a finished
                        // restore into a failure.
                        openLease = _data.AcquireDataWriteLease();
                    }
                    catch (IOException busy)
                    {
                        _log.LogWarning(busy, "Write lease busy after a held-folder restore; checking read-only");
                    }

                    using (openLease)
                    {
                        Evaluate(readOnly: openLease is null);
                    }
                }
            }
        }

        // Runs after the lock is released, and only after a check that ran to completion in this
        // window's own folder, so seeding never happens inside the exclusive section.
        SeedIfFirstRun();
    }

    /// <summary>
    /// Marks a lease that could not be taken, so the set-aside exits can answer
    /// that another window is working in the folder.
    /// </summary>
    private sealed class FolderBusyException(IOException inner) : IOException(inner.Message, inner);

    private static IDisposable? Busy(Func<IDisposable> acquire)
    {
        try
        {
            return acquire();
        }
        catch (IOException ex)
        {
            throw new FolderBusyException(ex);
        }
    }

    private const string BusyMessage = "Another BrimeMex Money window is working in this data folder, so nothing was changed here. Close the other window, then try again.";

    private void Evaluate(bool readOnly = false)
    {
        MigrationResult result;
        try
        {
            // When the held folder is not this window's own, or the write lease
            // is not held, inspect only.
            result = ExploreResumed || readOnly
                ? SchemaMigration.InspectOnly(DataFolder)
                : new SchemaMigration(DataFolder).RunIfNeeded();
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "The held folder's check threw");
            // A check that throws is recorded as a hold of kind ConversionFailed, so a broken
            // check never clears the hold.
            result = new MigrationResult().Hold(DataFolder, "BrimeMex couldn't check this folder. Technical detail: " + ex.Message, MigrationHoldKind.ConversionFailed);
        }

        _lastCheck = result;
        // The gate's Resolved and Result come from this recording, so callers read them again
        // after RunExclusive to learn whether the exit cleared the hold.
        _gate.Record(result);
    }

    /// <summary>
    /// What the latest check found.
    /// </summary>
    private MigrationResult? _lastCheck;

    /// <summary>After a check that ran to completion in this window's own folder, adds the starter categories where they are sparse.</summary>
    private void SeedIfFirstRun()
    {
        var check = _lastCheck;
        if (check is not { RanToCompletion: true } || ExploreResumed)
        {
            return;
        }

        try
        {
            _data.SeedStarterCategoriesIfSparse();
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Starter categories after an in-place conversion failed");
        }
    }

    /// <summary>
    /// Full paths are compared without a trailing separator, case-insensitively only on Windows; a
    /// null or blank path never matches, so an unknown folder counts as a different folder and
    /// restore is withheld.
    /// </summary>
    private static bool SameFolder(string? a, string? b)
    {
        static string Norm(string p) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(p));
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return false;
        return string.Equals(Norm(a), Norm(b), OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal);
    }
}
