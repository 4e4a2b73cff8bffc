using ZenviVia.Core;
using ZenviVia.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Logging;

namespace ZenviVia.Pages;

public partial class UnlockDataModel : PageModel
{
    public const string SetAsideAcknowledgment = "SET ASIDE";

    private readonly DataService _data;
    private readonly ExtensionImportStaging? _staging;
    private readonly ExtensionImportService? _importer;
    private readonly ILogger<UnlockDataModel>? _log;
    private readonly LockService? _appLock;
    private readonly VaultService? _vault;
    private readonly AccountSourceRecoveryGate? _recoveryGate;
    private readonly RecoveryKeyFeature _recoveryKeyFeature;
    private readonly PhoneReviewInboxService? _phoneInbox;
    private IReadOnlyList<SetAsideMoveChoice>? _moveChoices;

    /// <summary>Where the browser continues once the locked data has opened.</summary>
    public string ContinueUrl { get; private set; } = "/";

    /// <summary>The typed acknowledgment posted with the phone-list set-aside form.</summary>
    [BindProperty]
    public string SetAsideConfirmation { get; set; } = "";

    /// <summary>The backups that can be restored with a recovery key, each with its label.</summary>
    public IReadOnlyList<(BackupInfo Backup, string Label)> RecoveryRestoreBackups { get; private set; }
        = Array.Empty<(BackupInfo Backup, string Label)>();

    /// <summary>The backups folder those backups were listed from.</summary>
    public string RecoveryRestoreBackupDirectory { get; private set; } = "";

    /// <summary>What the recovery key form says after it was posted.</summary>
    public string? KeyMessage { get; private set; }
    public string? OpenedTitle { get; private set; }
    public string? OpenedMessage { get; private set; }

    public UnlockDataModel(DataService data, ExtensionImportStaging? staging = null,
        ExtensionImportService? importer = null, ILogger<UnlockDataModel>? log = null,
        LockService? appLock = null, VaultService? vault = null,
        AccountSourceRecoveryGate? recoveryGate = null,
        RecoveryKeyFeature? recoveryKeyFeature = null,
        PhoneReviewInboxService? phoneInbox = null)
    {
        _data = data; _staging = staging; _importer = importer; _log = log;
        _appLock = appLock; _vault = vault; _recoveryGate = recoveryGate; _phoneInbox = phoneInbox;
        _recoveryKeyFeature = recoveryKeyFeature ?? RecoveryKeyFeature.AsShipped;
    }

    /// <summary>The data folder these pages open.</summary>
    public string DataFolder => _data.DataFolder;
    /// <summary>The one sanctioned place for backups (what Backups opens).</summary>
    public string BackupsFolder
        => Path.Combine(_data.DataFolder, "backups");

    /// <summary>Why this data folder can't be opened, as distinct kinds of problem.</summary>
    public EncryptionLockReason LockReason => _data.DescribeEncryptionLock();

    /// <summary>True for Locked-mode data, where the data is opened by typing a passphrase.</summary>
    public bool RequiresPassphrase => _data.EncryptionModeValue == DataService.EncMode.Passphrase;

    /// <summary>True when a move of the data in this data folder didn't finish.</summary>
    public bool SetAsideUnfinished => _data.SetAsideUnfinished;

    /// <summary>The set-aside holding folder's name.</summary>
    public string UnfinishedSetAsideFolder => _data.UnfinishedSetAsideFolderName;

    /// <summary>True when the unfinished move can be set aside as it is.</summary>
    public bool SetAsideAsItIsOffered => _data.SetAsideAsItIsOffered;

    /// <summary>The moves that could have been under way. Cached.</summary>
    public IReadOnlyList<SetAsideMoveChoice> MoveChoices
        => _moveChoices ??= _data.SetAsideMoveChoices();

    /// <summary>What Finish as would do for one offered choice, in words, for the radio options.</summary>
    public string DescribeMoveChoice(SetAsideMoveChoice choice)
    {
        var stashPath = Path.Combine(BackupsFolder, choice.Stash);
        if (!choice.Reopen)
            return "Setting your data aside into " + stashPath + ". That folder holds " + ItemCountText(choice.StashEntries) + " so far, and your data folder "
                + "still holds " + ItemCountText(choice.DataFolderEntries) + ".";
        // A missing Source becomes an empty name, so the path shown is the backups folder itself.
        var sourcePath = Path.Combine(BackupsFolder, choice.Source ?? "");
        if (!choice.Restoring)
            return "Opening " + sourcePath + " again (" + ItemCountText(choice.SourceEntries) + " there). The data in your data folder was being set aside first, "
                + "into " + stashPath + " (" + ItemCountText(choice.StashEntries) + " so far; " + ItemCountText(choice.DataFolderEntries) + " still in your data folder).";
        return "Opening " + sourcePath + " again. The data that was in your data folder is set aside in " + stashPath + " ("
            + ItemCountText(choice.StashEntries) + "); " + ItemCountText(choice.SourceEntries) + " still in " + sourcePath + ", and "
            + ItemCountText(choice.DataFolderEntries) + " already back in your data folder.";
    }

    public string? ErrorMessage { get; private set; }

    /// <summary>The named financial record a blocked normal task stopped on, for the warning.</summary>
    public string? LinkedFinancialRecord => _data.EncryptionBlockedLinkedRecord;

    /// <summary>TempData key for a notice shown once on the next load of this page.</summary>
    public const string NoticeKey = "UnlockDataNotice";

    public string? Notice { get; private set; }

    /// <summary>True when a set-aside request was refused, so the page shows that control again.</summary>
    public bool SetAsideRefused { get; private set; }

    /// <summary>True when the app lock is on and locked: nothing here may move data then.</summary>
    public bool AppLockBlocksSetAside =>
        _appLock is { IsConfigured: true, IsLocked: true };

    /// <summary>True when this build offers recovery keys to the user.</summary>
    public bool RecoveryKeysOffered => _recoveryKeyFeature.UserFacingEnabled;
    /// <summary>This data's recovery-key state.</summary>
    public RecoveryKeyStatus RecoveryKey { get; private set; }
    /// <summary>True when the request comes from this computer itself (real loopback proof), the
    /// only place a recovery key may be shown or used.</summary>
    public bool OnThisComputer { get; private set; }
    /// <summary>On this computer, with a recovery key ready and no ordinary restore unfinished:
    /// the recovery key form.</summary>
    public bool KeyFormShown =>
        OnThisComputer && RecoveryKey.State == EncryptionMarkerRecovery.State.Supported
        && !OrdinaryRestoreUnfinished;

    /// <summary>
    /// Resolved from the request's services rather than the constructor, so the page still builds
    /// when no UnfinishedChangeSetAside is registered; false then.
    /// </summary>
    public bool OffersRestoreWitnessSetAside
    {
        get
        {
            // HttpContext is null outside a request, which also yields false.
            var witness = HttpContext?.RequestServices.GetService(typeof(UnfinishedChangeSetAside))
                as UnfinishedChangeSetAside;
            return witness is { OffersLockedRestoreWitnessSetAside: true };
        }
    }

    public IActionResult OnGet()
    {
        // A keyed restore that started in this data folder and didn't finish owns it until it's
        // finished or rolled back.
        if (BackupService.HasUnfinishedKeyedRestoreIn(_data.DataFolder))
            return Redirect("/RestoreIncomplete");
        // Nothing to do here when the data is open and no move is pending.
        if (!_data.EncryptionLocked && !_data.SetAsideUnfinished) return Redirect("/");
        Notice = TempData[NoticeKey] as string;
        // During an unfinished move the recovery-key state is not read, so RecoveryKey keeps its
        // empty default; the page must not touch it in that state.
        if (!_data.SetAsideUnfinished) LoadRecoveryKeyState();
        return Page();
    }

    public async Task<IActionResult> OnPostAsync(string? passphrase)
    {
        if (BackupService.HasUnfinishedKeyedRestoreIn(_data.DataFolder))
            return Redirect("/RestoreIncomplete");
        // A half-moved folder is checked before the lock state, because unlocking over it would
        // open a mix of moved and unmoved files.
        if (RefuseOverAHalfMovedFolder() is { } halfMoved) return halfMoved;
        if (!_data.EncryptionLocked) return Redirect("/");
        // Only Locked-mode data takes a passphrase; any other mode gets guidance and no change.
        if (!RequiresPassphrase)
        {
            // A computer-bound key (or damaged encryption information) can't be opened with a
            // typed passphrase, so this points at the recovery guidance and changes nothing.
            LoadRecoveryKeyState();
            ErrorMessage = "A passphrase cannot unlock this computer-bound key or repair damaged "
                + "encryption information. Follow the recovery guidance below.";
            return Page();
        }
        if (string.IsNullOrEmpty(passphrase))
        {
            ErrorMessage = "Enter your passphrase.";
            return Page();
        }

        try
        {
            // A false return means the passphrase was wrong; exceptions mean it was accepted but a
            // later step failed, which the catches below tell apart.
            if (_data.UnlockData(passphrase))
            {
                var afterUnlock = await AfterUnlockAsync(migrationFailureIsFatal: true);
                return Redirect(afterUnlock ?? "/");
            }
        }
        catch (InvalidDataException) when (_data.EncryptionMigrationStoppedOn is
            { Cause: EncryptionMigrationStopCause.ExtensionEncryptionUnreadable })
        {
            // The passphrase is right, but BrimeMex couldn't read the protected setup
            // information. Data Security shows what needs looking at.
            return Redirect("/DataSecurity");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Finishing the one-time encryption needs every file: if the data opened, Data
            // security shows what is pending; otherwise say what stopped it.
            if (!_data.EncryptionLocked && _data.EncryptionMigrationPending)
                return Redirect("/DataSecurity");
            var stopped = _data.EncryptionMigrationStoppedOn;
            ErrorMessage = stopped is null
                ? "Your passphrase was accepted, but BrimeMex couldn't finish protecting "
                    + "the data files. Close any file open in another program, make sure the "
                    + "drive has free space, then try again."
                : "Your passphrase was accepted, but BrimeMex couldn't finish protecting "
                    + stopped.FileName + ". Open Data Security for what stopped it and your "
                    + "options.";
            return Page();
        }

        ErrorMessage = "That passphrase didn't unlock your data. Try again.";
        return Page();
    }

    /// <summary>Something is in the way of reading the encryption information. Checked at most once.</summary>
    public EncryptionInformationObstruction? MarkerObstruction
    {
        get
        {
            // A separate read flag is needed because null is a valid, cached answer; testing
            // _obstruction alone would re-read on every access.
            if (!_obstructionRead)
            {
                _obstruction = _data.ObstructedEncryptionInformation;
                _obstructionRead = true;
            }
            return _obstruction;
        }
    }
    private bool _obstructionRead;
    private EncryptionInformationObstruction? _obstruction;

    /// <summary>The encryption information file is missing. Checked at most once.</summary>
    public EncryptionInformationMissing? MarkerMissing
    {
        get
        {
            if (!_missingRead)
            {
                _missing = _data.MissingEncryptionInformation;
                _missingRead = true;
            }
            return _missing;
        }
    }
    private bool _missingRead;
    private EncryptionInformationMissing? _missing;

    /// <summary>A hold that says encryption is off. Checked at most once.</summary>
    public EncryptionOffHold? EncryptionOff
    {
        get
        {
            if (!_encryptionOffRead)
            {
                _encryptionOff = _data.EncryptionOffHoldDetails;
                _encryptionOffRead = true;
            }
            return _encryptionOff;
        }
    }
    private bool _encryptionOffRead;
    private EncryptionOffHold? _encryptionOff;

    /// <summary>Whether encryption information exists can't be told yet. Checked at most once.</summary>
    public EncryptionInformationUndetermined? MarkerUndetermined
    {
        get
        {
            if (!_undeterminedRead)
            {
                _undetermined = _data.UndeterminedEncryptionInformation;
                _undeterminedRead = true;
            }
            return _undetermined;
        }
    }
    private bool _undeterminedRead;
    private EncryptionInformationUndetermined? _undetermined;

    /// <summary>True while exactly the phone review list is what's missing: the page then offers
    /// setting that list aside. Cached.</summary>
    public bool PhoneListExitOffered
    {
        get
        {
            // The nullable bool keeps false as a cached answer as well as true.
            if (_phoneListExitOffered is { } cached) return cached;
            // Offered only when the inbox service exists, the file is reported missing, and the
            // missing evidence is exactly the phone list.
            var offered = _phoneInbox is not null && MarkerMissing is not null
                && _data.MissingEvidenceIsOnlyThePhoneList();
            _phoneListExitOffered = offered;
            return offered;
        }
    }
    private bool? _phoneListExitOffered;

    /// <summary>A missing-evidence hold that also covers the household's financial exit.</summary>
    public bool HouseholdSetAsideOffered
    {
        get
        {
            if (_householdSetAsideOffered is { } cached) return cached;
            // An undetermined state rules this out even when evidence is missing, since what is
            // encrypted can't be told yet.
            var offered = MarkerMissing is not null && MarkerUndetermined is null
                && _data.MissingEvidenceGoesBeyondThePhoneList();
            _householdSetAsideOffered = offered;
            return offered;
        }
    }
    private bool? _householdSetAsideOffered;

    /// <summary>The household set-aside is offered and the missing evidence is the only sealed
    /// store found. Cached.</summary>
    public bool OnlyTheEvidenceLooksSealed
    {
        get
        {
            if (_onlyTheEvidenceLooksSealed is { } c) return c;
            var v = HouseholdSetAsideOffered && _data.MissingEvidenceIsTheOnlySealedStore();
            _onlyTheEvidenceLooksSealed = v;
            return v;
        }
    }
    private bool? _onlyTheEvidenceLooksSealed;

    public string? PhoneListMessage { get; private set; }
    public string? PhoneListSetAsideTo { get; private set; }

    /// <summary>The phone-list exit: sets the unreadable phone review list aside. Requires the typed
    /// acknowledgment and only runs when the data folder offers exactly that set-aside.</summary>
    public IActionResult OnPostSetAsidePhoneList()
    {
        // The response may carry recovery or set-aside details, so browsers must not store it.
        Response.Headers.CacheControl = "no-store";
        if (BackupService.HasUnfinishedKeyedRestoreIn(_data.DataFolder))
            return Redirect("/RestoreIncomplete");
        // An unfinished move takes priority; the redirect re-renders this page showing the finish
        // controls.
        if (_data.SetAsideUnfinished) return RedirectToPage();
        if (!_data.EncryptionLocked) return Redirect("/");
        LoadRecoveryKeyState();
        // Re-checked at post time, not taken from the rendered page, since the folder may have
        // changed in between.
        if (_phoneInbox is null || !_data.MissingEvidenceIsOnlyThePhoneList())
        {
            PhoneListMessage = "This is not offered for your data folder as it is now: something "
                + "else in it looks encrypted, or the hold has changed. Nothing was changed. Reload "
                + "this page.";
            return Page();
        }
        if (AppLockRefusal() is { } blocked)
        {
            PhoneListMessage = blocked;
            return Page();
        }
        try
        {
            // The inbox service checks the acknowledgment itself and refuses with a reason.
            PhoneListSetAsideTo = _phoneInbox.SetAsideUnreadableInbox(SetAsideConfirmation ?? "");
        }
        catch (ContinuityExitRefusedException refused)
        {
            PhoneListMessage = refused.Message;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            PhoneListMessage = "BrimeMex couldn't move the list. The list was not deleted, but your "
                + "phone continuity keys may already have been retired. This does not unpair a "
                + "phone from this computer. Close any program that has the list open, then try "
                + "again. If a phone is already paired, use it to create a new continuity "
                + "enrollment after the list is set aside.";
        }
        return Page();
    }

    /// <summary>The page's heading for what it found.</summary>
    public string? Title
    {
        get
        {
            // Order sets which problem names the page when several hold: an unfinished move first,
            // then a just-finished phone-list set-aside, then the encryption-information problems.
            if (SetAsideUnfinished) return "Finish moving your data";
            if (PhoneListSetAsideTo is not null) return "Your phone review list was set aside";
            if (MarkerObstruction is not null) return "Something is in the way of your encryption information";
            if (MarkerMissing is not null) return "Your encryption information file is missing";
            if (MarkerUndetermined is not null) return "BrimeMex can't tell yet whether your data is encrypted";
            var off = EncryptionOff;
            if (off is not null) return EncryptionOffCopy.Title(off);
            if (LockReason == EncryptionLockReason.EncryptionInformationDamaged)
                return "Encryption information unreadable";
            if (RequiresPassphrase) return "Unlock your data";
            return "Encryption key unavailable";
        }
    }

    /// <summary>True when the encryption information says an ordinary restore didn't finish.</summary>
    public bool OrdinaryRestoreUnfinished { get; private set; }
    /// <summary>What the recovery-key restore form says after it was posted.</summary>
    public string? RecoveryRestoreMessage { get; private set; }
    public bool RecoveryRestoreStoppedOpen { get; private set; }

    private BackupService? Backups =>
        HttpContext?.RequestServices.GetService(typeof(BackupService)) as BackupService;

    /// <summary>True when this device can offer restoring a ZIP itself (see RestoreLockedDataModel.Elsewhere).</summary>
    public bool OpenableRestoreOffered { get; private set; }

    private void LoadRecoveryRestoreState()
    {
        // Elsewhere returning null means this device can offer the restore itself.
        OpenableRestoreOffered = RestoreLockedDataModel.Elsewhere(_data, _recoveryKeyFeature) == null;
        // All of these must hold: recovery keys offered, non-passphrase mode, data locked, the
        // ordinary-restore marker present and no keyed restore unfinished (that one has its own
        // page).
        OrdinaryRestoreUnfinished = _recoveryKeyFeature.UserFacingEnabled && !RequiresPassphrase
            && _data.EncryptionLocked && _data.HasAccountSourceRestoreIncompleteMarker
            && !BackupService.HasUnfinishedKeyedRestoreIn(_data.DataFolder);
        if (!OrdinaryRestoreUnfinished) return;
        var backups = Backups;
        // Without a BackupService the list stays empty, so the restore handler finds no choice and
        // refuses.
        if (backups is null) return;
        RecoveryRestoreBackupDirectory = backups.BackupDirectory;
        RecoveryRestoreBackups = backups.BackupsWithARecoveryKey();
    }

    /// <summary>The recovery-key restore on the locked screen: only a listed backup may be chosen,
    /// and only after the exact confirmation and the omitted-files acknowledgment.</summary>
    public async Task<IActionResult> OnPostRecoveryRestoreAsync(
        string? fileName, string? confirmation, string[]? acknowledgeOmitted = null)
    {
        Response.Headers.CacheControl = "no-store";
        if (BackupService.HasUnfinishedKeyedRestoreIn(_data.DataFolder))
            return Redirect("/RestoreIncomplete");
        if (RefuseOverAHalfMovedFolder() is { } halfMoved) return halfMoved;
        if (!_data.EncryptionLocked) return Redirect("/");
        LoadRecoveryKeyState();
        if (!OnThisComputer)
        {
            RecoveryRestoreMessage = "Recovery keys can be created, replaced, removed or entered only on this "
                + "computer itself, not through a remote link. Open BrimeMex on this computer.";
            return Page();
        }
        if (!_recoveryKeyFeature.UserFacingEnabled)
        {
            RecoveryRestoreMessage = "Opening data with a recovery key isn't available in this version of "
                + "BrimeMex. Nothing was changed.";
            return Page();
        }
        // The backup list is only loaded when an ordinary restore is unfinished, so without that
        // state there is nothing to choose from and the handler stops before touching files.
        var backups = OrdinaryRestoreUnfinished ? Backups : null;
        if (backups is null)
        {
            RecoveryRestoreMessage = "That choice isn't available for this restore now. Nothing was changed. The ways on are below.";
            return Page();
        }
        // Only a file name that matches a listed backup exactly (ordinal, case-sensitive) is
        // accepted; a posted name outside the list, or null, leaves chosen.Backup null and nothing
        // runs.
        var chosen = RecoveryRestoreBackups.FirstOrDefault(b =>
            string.Equals(b.Backup.FileName, fileName, StringComparison.Ordinal));
        if (chosen.Backup is null)
        {
            RecoveryRestoreMessage = "Choose a backup from the list. Nothing was changed.";
            return Page();
        }
        if (!string.Equals(confirmation, "RESTORE", StringComparison.Ordinal))
        {
            RecoveryRestoreMessage = "Type RESTORE exactly to confirm that your data folder should be replaced with this backup. Nothing was changed.";
            return Page();
        }
        // Looked up per request instead of using the injected _recoveryGate; either may be null,
        // hence the null-conditional calls below.
        var gate = HttpContext.RequestServices.GetService(typeof(AccountSourceRecoveryGate))
            as AccountSourceRecoveryGate;
        try
        {
            var acknowledgment = BackupService.AcknowledgementFor(
                chosen.Backup, RecoveryRestoreBackups.Select(item => item.Backup), acknowledgeOmitted);
            var outcome = backups.RecoveryRestoreWithRecoveryKey(
                chosen.Backup.FileName,
                RecoveryKeyInput.Read(Request.Form),
                acknowledgment);
            if (outcome.Outcome == KeyedRestoreOutcome.RestoreIncomplete)
                return Redirect("/RestoreIncomplete");
            if (outcome.Outcome is not (KeyedRestoreOutcome.Restored
                    or KeyedRestoreOutcome.RestoredSessionOnly))
            {
                RecoveryRestoreMessage = RecoveryKeyEntryCopy.KeyedRestoreRefusal(outcome, chosen.Label);
                return Page();
            }
            // Reset comes before EnsureRecovered so that a failure recorded by an earlier attempt
            // doesn't make the recovery check stop early.
            gate?.ResetForRetry(); // a failed earlier attempt doesn't keep account setup blocked
            gate?.EnsureRecovered(_data, _log);
            OpenedTitle = "Restore finished.";
            OpenedMessage = RecoveryKeyEntryCopy.RecoveryRestored(
                    chosen.Backup.FileName, outcome.Outcome == KeyedRestoreOutcome.RestoredSessionOnly)
                + BackupService.RestoredFromLinksLeftOutSentence(
                      chosen.Backup.FileName, outcome.SourceLinksLeftOut)
                + (outcome.Proof is { Outcome: DataKeyProofOutcome.FolderHasNoData }
                    ? " There was no encrypted data to check this key against yet." : "")
                + BackupService.OmittedFilesReceiptSentence(outcome.OmittedFiles);
            // Migration problems after a restore don't fail the request: the folder is already
            // replaced, so the opened screen is still shown.
            var afterOpen = await AfterUnlockAsync(migrationFailureIsFatal: false);
            ContinueUrl = afterOpen ?? "/";
            return Page();
        }
        catch (Exception ex)
        {
            _log?.LogWarning(ex,
                "Restoring a backup with a recovery key over an unfinished restore did not complete");
            RecoveryRestoreMessage = ex switch
            {
                RestoreFailedException
                    => "The restore stopped before it finished, so your data folder may be "
                        + "partly restored. Try again with the same backup, or choose another one.",
                FileNotFoundException
                    => "That backup is no longer in the backups folder, so no restore ran. Nothing was changed.",
                RestoreExitBusyException
                    => "Another BrimeMex Money window is already restoring or finishing an interrupted change in "
                        + "this data folder, so this restore didn't start. Nothing was changed. "
                        + "Wait for that window to finish, then try again.",
                RestoreBackupValidationException r
                    => RecoveryKeyEntryCopy.BackupRefused(r.Message),
                RestoreArchiveUnreadableException
                    => RecoveryKeyEntryCopy.ArchiveUnreadable(chosen.Backup.FileName),
                // A backups folder that is a link is refused before anything is replaced, and
                // named as the reason.
                RestorePreconditionFailedException when Directory.Exists(backups.BackupDirectory)
                        && !DataKeyProver.IsRealDirectory(backups.BackupDirectory)
                    => "BrimeMex didn't start the restore because the backups folder inside your data folder is a link "
                        + "(a shortcut to a folder stored somewhere else), and a restore with a recovery key has to work "
                        + "inside the data folder itself. Nothing was changed. Copy your backups into an ordinary folder "
                        + "named backups inside the data folder, in place of the link, then try again.",
                RestorePreconditionFailedException => "BrimeMex couldn't record that the restore was starting, so it "
                    + "stopped before replacing any of your data files. Another program may be holding your data "
                    + "folder open, or the folder may be read-only. Close other programs using it, then try again.",
                _ => "BrimeMex couldn't complete the restore, and your data folder may still be partly "
                    + "restored. Close other programs using your data folder, then try again with the "
                    + "same backup or another one.",
            };
            // Matching the catch-all message by its exact text ties this check to that wording:
            // editing the default arm's sentence without editing this copy stops the gate being
            // reconsidered after an unknown failure.
            if (ex is RestoreFailedException
                || RecoveryRestoreMessage == "BrimeMex couldn't complete the restore, and your data folder may still be partly "
                    + "restored. Close other programs using your data folder, then try again with the "
                    + "same backup or another one.")
                gate?.ReconsiderAfterInterruptedRestore();
            // Reloaded after the failure because the restore may have changed the folder; the same
            // request then re-reads the keyed-restore and encryption state before the page
            // renders.
            LoadRecoveryKeyState();
            // A restore that stopped part-way can leave the folder openable; the form would no
            // longer be offered, so the message switches to sending the user onward instead of
            // retrying here.
            if (!_data.EncryptionLocked)
            {
                RecoveryRestoreStoppedOpen = true;
                RecoveryRestoreMessage = "The restore stopped before it finished, and your data folder may be "
                    + "partly restored. This computer can open the data now, so the restore can't be "
                    + "tried again from this page. Continue to BrimeMex, which shows what you can do "
                    + "about the unfinished restore.";
            }
            return Page();
        }
    }

    /// <summary>An entry count in words; a negative count means the folder couldn't be listed.</summary>
    internal static string ItemCountText(int n)
    {
        // Negative counts are the signal for a folder that couldn't be listed, e.g. -1 gives the
        // unknown-count text; 1 gives "1 item" and 0 gives "0 items".
        if (n < 0) return "an unknown number of items (BrimeMex can't list it)";
        return n == 1 ? "1 item" : $"{n} items";
    }

    /// <summary>Set the locked data aside and start fresh. The exact acknowledgment proceeds;
    /// anything else is refused with nothing touched.</summary>
    public IActionResult OnPostSetAside(string? acknowledgment)
    {
        if (BackupService.HasUnfinishedKeyedRestoreIn(_data.DataFolder))
            return Redirect("/RestoreIncomplete");
        // An unfinished move owns this folder: finish it instead of starting another one.
        if (_data.SetAsideUnfinished) return OnPostFinishSetAside();
        if (!_data.EncryptionLocked) return Redirect("/");
        // A missing or undetermined marker that doesn't offer the household set-aside means the
        // page was rendered for another state; redirecting shows the current choices with nothing
        // moved.
        if (MarkerUndetermined is not null || (MarkerMissing is not null && !HouseholdSetAsideOffered))
        {
            // The data folder changed since the page was rendered. No data has moved; say so,
            // back on the page.
            TempData[NoticeKey] = "Your data folder changed since that page was shown, so BrimeMex "
                + "didn't set anything aside and nothing was moved. The ways out that apply now "
                + "are below.";
            return Redirect("/UnlockData");
        }
        // The app-lock refusal comes before the acknowledgment check, so a locked app refuses even
        // a correct acknowledgment.
        if (AppLockRefusal() is { } blocked)
        {
            ErrorMessage = blocked;
            SetAsideRefused = true;
            return PageAsLeft();
        }
        // Surrounding spaces are trimmed, but case must match exactly: "set aside" is refused.
        if (!string.Equals(acknowledgment?.Trim(), SetAsideAcknowledgment, StringComparison.Ordinal))
        {
            ErrorMessage = "Nothing was moved. Type SET ASIDE to confirm.";
            SetAsideRefused = true;
            return PageAsLeft();
        }
        return RunSetAside(() => _data.SetAsideLockedData());
    }

    /// <summary>Shows the page again, with the recovery-key state loaded unless a move is unfinished.</summary>
    private PageResult PageAsLeft()
    {
        if (!_data.SetAsideUnfinished) LoadRecoveryKeyState();
        return Page();
    }

    /// <summary>Finish an unfinished move.</summary>
    public IActionResult OnPostFinishSetAside()
    {
        if (BackupService.HasUnfinishedKeyedRestoreIn(_data.DataFolder))
            return Redirect("/RestoreIncomplete");
        if (!_data.SetAsideUnfinished) return Redirect("/");
        if (AppLockRefusal() is { } blocked)
        {
            ErrorMessage = blocked;
            return Page();
        }
        return RunSetAside(_data.FinishUnfinishedSetAside);
    }

    /// <summary>Set an unfinished move aside as it is: the exact acknowledgment proceeds, anything
    /// else moves nothing.</summary>
    public IActionResult OnPostSetAsideAsItIs(string? acknowledgment)
    {
        if (BackupService.HasUnfinishedKeyedRestoreIn(_data.DataFolder))
            return Redirect("/RestoreIncomplete");
        if (!_data.SetAsideUnfinished) return Redirect("/");
        if (AppLockRefusal() is { } blocked)
        {
            ErrorMessage = blocked;
            return Page();
        }
        if (!string.Equals(acknowledgment?.Trim(), SetAsideAcknowledgment, StringComparison.Ordinal))
        {
            ErrorMessage = "Nothing was moved. Type SET ASIDE to confirm.";
            return Page();
        }
        return RunSetAside(_data.SetAsideUnfinishedMoveAsItIs);
    }

    /// <summary>Finish the unfinished move as the chosen one; the box must be ticked.</summary>
    public IActionResult OnPostFinishAs(string? choiceKey, bool confirmChoice)
    {
        if (BackupService.HasUnfinishedKeyedRestoreIn(_data.DataFolder))
            return Redirect("/RestoreIncomplete");
        if (!_data.SetAsideUnfinished) return Redirect("/");
        if (AppLockRefusal() is { } blocked)
        {
            ErrorMessage = blocked;
            return Page();
        }
        if (!confirmChoice)
        {
            ErrorMessage = "Nothing was moved. Tick the box to confirm which move was under way.";
            return Page();
        }
        // An absent key becomes the empty string; the service decides whether it matches a choice.
        return RunSetAside(() => _data.FinishUnfinishedMoveAs(choiceKey ?? ""));
    }

    /// <summary>The common ending of the set-aside controls above: run the move, relock the vault,
    /// reconsider any interrupted restore, and go where the data now leads.</summary>
    private IActionResult RunSetAside(Func<DataSetAsideResult> move)
    {
        DataSetAsideResult result;
        try
        {
            // move is only called here, so every set-aside path shares the same error handling and
            // routing below.
            result = move();
        }
        catch (SetAsideMoveException stopped)
        {
            // A file was in use (or couldn't be moved) mid-way. Nothing was deleted, so the move
            // can be continued once whatever had the file open is closed.
            _log?.LogWarning(stopped, "Set-aside stopped at {Entry}", stopped.EntryName);
            _recoveryGate?.ReconsiderAfterInterruptedRestore();
            // The retry advice names the control that was actually under way, so the user presses
            // the one that resumes it.
            var what = _data.SetAsideAsItIsUnderWay ? "\"Set everything aside as it is\" again" : "Finish";
            ErrorMessage = "BrimeMex couldn't move " + stopped.EntryName
                + ", usually because another program has it open. Nothing was deleted: everything is "
                + "either still in your data folder or already in a set-aside folder. "
                + "Close the program using it, then select " + what + ". If it keeps stopping, "
                + "restart your computer, then select " + what + ".";
            return PageAsLeft();
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException
            or IOException or UnauthorizedAccessException)
        {
            _log?.LogWarning(ex, "Set-aside did not run");
            // The data is no longer held here: Data Security shows why the move stopped.
            if (!_data.SetAsideUnfinished && !_data.EncryptionLocked)
            {
                TempData["SetAsideNotice"] = ex.Message;
                return Redirect("/DataSecurity");
            }
            if (_data.SetAsideUnfinished) _recoveryGate?.ReconsiderAfterInterruptedRestore();
            ErrorMessage = ex.Message;
            // Marked refused only when no move is left unfinished; otherwise the page shows the
            // finish controls instead.
            SetAsideRefused = !_data.SetAsideUnfinished;
            return PageAsLeft();
        }

        // The data moved: hide it again, and route by where the data went.
        _vault?.Relock();
        _recoveryGate?.ReconsiderAfterInterruptedRestore();
        // A fresh start follows only when nothing was reopened into the data folder.
        if (!result.Reopened)
            SetAsideFreshStart.Run(_data, _log);
        // NothingMoved returns before the receipts below, so an already-finished move leaves no
        // reopen notice.
        if (result.NothingMoved)
        {
            // Another tab, or a previous press, already finished the move: nothing was moved.
            if (_data.EncryptionLocked)
            {
                TempData[NoticeKey] = "BrimeMex found the record of a move of your data that "
                    + "had already finished, so nothing was moved.";
                return Redirect("/UnlockData");
            }
            TempData["SetAsideNotice"] = "BrimeMex found the record of a move of your data that "
                + "had already finished, so nothing was moved.";
            return Redirect("/DataSecurity");
        }
        if (result.FinishedInstead)
        {
            // Setting aside as it is turned out to be unnecessary: the move was finished instead,
            // and the notice says so.
            var finished = "Finish could complete the move after all, so BrimeMex finished it "
                + "instead of setting everything aside as it was. Nothing was split."
                + (result.Reopened ? " The data in " + result.ReopenedFolderName + " is back in your data folder." : "");
            // With FinishedInstead, the notice set here stays, because the reopen receipt below is
            // skipped when FinishedInstead is true.
            if (_data.EncryptionLocked)
                TempData[NoticeKey] = finished
                    + (result.Reopened ? DataSecurityModel.StillLockedSuffix(_data, result.FolderName) : "");
            else
                TempData["SetAsideNotice"] = finished;
        }
        if (_data.EncryptionLocked)
        {
            if (result.Reopened && !result.FinishedInstead)
                TempData[NoticeKey] = DataSecurityModel.ReopenedReceipt(
                        result.ReopenedFolderName, result.FolderPath!)
                    + DataSecurityModel.StillLockedSuffix(_data, result.FolderName);
            return Redirect("/UnlockData");
        }
        // Folder names are escaped because they become query values; e.g. a name with a space
        // becomes %20.
        return Redirect(result.Reopened
            ? $"/DataSecurity?reopened={Uri.EscapeDataString(result.ReopenedFolderName)}&setAside={Uri.EscapeDataString(result.FolderName)}"
            : $"/DataSecurity?setAside={Uri.EscapeDataString(result.FolderName)}");
    }

    /// <summary>Refuse any data question while an unfinished move sits in the data folder.
    /// Returns the refusal page, or null when things may go on.</summary>
    private IActionResult? RefuseOverAHalfMovedFolder()
    {
        if (!_data.SetAsideUnfinished) return null;
        ErrorMessage = "Finish moving your data first. Then BrimeMex can unlock whatever is in "
            + "your data folder. Nothing was changed.";
        return Page();
    }

    private string? AppLockRefusal()
    {
        if (!AppLockBlocksSetAside) return null;
        return "BrimeMex's app lock is on. Unlock the app first, then come back here. "
            + "Nothing was moved.";
    }

    /// <summary>The "Data can be opened with a recovery key" form. Sensitive: never cached.</summary>
    public async Task<IActionResult> OnPostRecoveryKeyAsync()
    {
        Response.Headers.CacheControl = "no-store";
        if (BackupService.HasUnfinishedKeyedRestoreIn(_data.DataFolder))
            return Redirect("/RestoreIncomplete");
        if (RefuseOverAHalfMovedFolder() is { } halfMoved) return halfMoved;
        if (!_data.EncryptionLocked) return Redirect("/");
        LoadRecoveryKeyState();
        if (!OnThisComputer)
        {
            KeyMessage = "Recovery keys can be created, replaced, removed or entered only on this "
                + "computer itself, not through a remote link. Open BrimeMex on this computer.";
            return Page();
        }
        if (!_recoveryKeyFeature.UserFacingEnabled)
        {
            KeyMessage = "Opening data with a recovery key isn't available in this version of "
                + "BrimeMex. Nothing was changed.";
            return Page();
        }
        // The form is only shown for non-passphrase data, but a posted form can still arrive here,
        // so the mode is checked again.
        if (RequiresPassphrase)
        {
            // A forged form can still reach this handler: refuse rather than touching the
            // passphrase-only data some other way.
            KeyMessage = "A recovery key can't open this data folder: it doesn't use Automatic encryption, "
                + "or its encryption information can't be read. Nothing was changed.";
            return Page();
        }
        RecoveryUnlockResult result;
        try
        {
            result = _data.UnlockWithRecoveryKey(RecoveryKeyInput.Read(Request.Form));
        }
        catch (Exception ex)
        {
            _log?.LogWarning(ex, "Unlocking with a recovery key did not finish");
            // Only reporting failed: if the folder did open (a cleanup or the relock threw after
            // it), present the normal opened screen.
            if (!_data.EncryptionLocked)
            {
                OpenedTitle = "Unlocked.";
                OpenedMessage = _data.EncryptionMigrationPending
                    ? "Your data is open, but BrimeMex couldn't finish encrypting every file, "
                      + "usually because another program has a data file open. Close other "
                      + "programs using your data folder, then retry from the Data security page."
                    : "Your data is open, but BrimeMex couldn't finish its last step after the unlock. "
                      + "If something looks wrong, restart BrimeMex.";
            }
            else
            {
                KeyMessage = "BrimeMex couldn't finish checking the key, and your data isn't open. "
                    + "Close other programs using your data folder, then try again.";
            }
            return Page();
        }
        switch (result.Outcome)
        {
            case RecoveryUnlockOutcome.Opened or RecoveryUnlockOutcome.OpenedButKeyNotRemembered:
            {
                var thisSession = result.Outcome == RecoveryUnlockOutcome.OpenedButKeyNotRemembered;
                OpenedTitle = thisSession ? "Unlocked for now." : "Unlocked.";
                OpenedMessage = (thisSession
                        ? (_data.EncryptionMigrationPending
                            ? "Unlocked for now. This computer's keyring (the system's store for "
                              + "saved passwords) didn't accept the key, so BrimeMex will ask for "
                              + "it again next time. Finishing encryption waits until this "
                              + "computer's keyring accepts the key."
                            : "Unlocked for now. This computer's keyring (the system's store for "
                              + "saved passwords) didn't accept the key, so BrimeMex will ask for "
                              + "it again next time.")
                        : "Unlocked. BrimeMex now opens this data with your sign-in here.")
                    + (result.Proof is { Outcome: DataKeyProofOutcome.FolderHasNoData }
                        ? " There was no encrypted data to check this key against yet." : "");
                var afterOpen = await AfterUnlockAsync(migrationFailureIsFatal: false);
                ContinueUrl = afterOpen ?? "/";
                return Page();
            }
            case RecoveryUnlockOutcome.AlreadyOpen:
                OpenedTitle = "Your data is already open.";
                OpenedMessage = "";
                return Page();
            default:
                // The keyed-restore state is read again here, since MessageFor words the
                // unfinished case differently depending on it.
                KeyMessage = MessageFor(result, BackupService.HasUnfinishedKeyedRestoreIn(_data.DataFolder));
                return Page();
        }
    }

    internal static string MessageFor(RecoveryUnlockResult result, bool keyedRestoreUnfinished)
    {
        return result.Outcome switch
        {
            RecoveryUnlockOutcome.KeyedDataUnavailable =>
                "A recovery key can't open this data folder: it doesn't use Automatic encryption, "
                + "or its encryption information can't be read. Nothing was changed.",
            RecoveryUnlockOutcome.KeyedRestoreUnfinished => keyedRestoreUnfinished
                ? "A restore with a recovery key started in this data folder and didn't finish, so "
                  + "BrimeMex didn't use the key. Entering the key changed nothing. Open the "
                  + "unfinished-restore page (/RestoreIncomplete) to see whether you can finish it or "
                  + "roll it back."
                : "A restore started in this data folder didn't finish, so BrimeMex didn't use the "
                  + "key to open it. Entering the key changed nothing. To replace this data folder, "
                  + "restore a backup with your recovery key below.",
            RecoveryUnlockOutcome.NotACorrectKey => RecoveryKeyEntryCopy.KeyText(result.KeyText),
            RecoveryUnlockOutcome.NoKeyConfigured =>
                "No recovery key is set up for this data, so a key can't open it. Nothing was changed.",
            RecoveryUnlockOutcome.UnsupportedRecoveryFormat =>
                "This recovery key was set up by a newer BrimeMex. Update BrimeMex, then try again.",
            RecoveryUnlockOutcome.InformationUnreadable =>
                "This data folder's recovery key information is damaged, so a recovery key can't "
                    + "open it. Keep the data folder and your backup ZIPs as they are. A backup "
                    + "made while a recovery key was set up can still be restored with that key's "
                    + "printed sheet: in a BrimeMex that opens normally (for example on another "
                    + "computer), copy the ZIP into its backups folder and use Clean restore. "
                    + "Backups isn't available while this folder is locked.",
            RecoveryUnlockOutcome.DifferentDataFolder =>
                "That isn't this data's recovery key. Nothing was changed.",
            RecoveryUnlockOutcome.NotAProofOfThisData => RecoveryKeyEntryCopy.NotProven(result.Proof, false),
            RecoveryUnlockOutcome.BindingRefused =>
                "BrimeMex checked the key against your files and started saving it for this computer, but "
                + "couldn't confirm that change or put the earlier encryption information back. Your data "
                + "isn't open. Don't delete or move anything in the data folder yourself. Restart BrimeMex. "
                + "If your data doesn't open by itself and this page shows the recovery key form, enter "
                + "your key again. If you have a backup this computer can open, you can also use "
                + "\"Restore a backup this computer can open\" below. It replaces this folder with the "
                + "backup you choose, after saving a snapshot of the folder as it is. If neither works, "
                + "email help@vendor.example.",
            _ => "BrimeMex couldn't finish checking the key, and your data isn't open. Close other "
                 + "programs using your data folder, then try again.",
        };
    }

    /// <summary>What follows opening the data: the one-time encryption of the files is finished
    /// (unless the key is held for this session only, when it waits for the keyring), then the
    /// captures the browser extension staged while the data was locked are promoted. An encryption
    /// failure reaches the caller when <paramref name="migrationFailureIsFatal"/>; otherwise Data
    /// security shows what is pending. Returns where to go when captures wait for review, else null.</summary>
    private async Task<string?> AfterUnlockAsync(bool migrationFailureIsFatal)
    {
        try
        {
            if (_data.EncryptionMigrationPending && !_data.EncryptionKeyIsSessionOnly)
                _data.ResumeEncryptionMigration();
        }
        catch (Exception ex) when (!migrationFailureIsFatal && ex is IOException or UnauthorizedAccessException
            or InvalidOperationException or InvalidDataException)
        {
            _log?.LogWarning(ex, "Finishing the encryption of the data files did not complete after the unlock");
        }
        if (_staging is null || _importer is null || _staging.IsAcceptancePending || _data.IsMarkedDemoData())
            return null;
        try
        {
            var drain = await _staging.DrainAsync(_importer);
            if (drain.NeedsReview > 0)
                return $"/Import?extensionReviewCount={drain.NeedsReview}#downloads";
        }
        catch (Exception ex)
        {
            // Best-effort: the data is already open, and the captures stay staged for a later drain.
            _log?.LogError(ex, "ExtensionImportStaging.DrainAsync threw after the unlock; staged captures remain for next try");
        }
        return null;
    }

    /// <summary>Reads whether this request comes from this computer, this data's recovery-key
    /// state and the recovery-restore state.</summary>
    private void LoadRecoveryKeyState()
    {
        // Both need a real request: without HttpContext the request counts as not on this
        // computer.
        OnThisComputer = HttpContext is not null && StrictLoopback.IsStrictLoopback(HttpContext);
        // With recovery keys off or passphrase data, the state is fixed at None, which keeps
        // KeyFormShown false.
        RecoveryKey = _recoveryKeyFeature.UserFacingEnabled && !RequiresPassphrase
            ? _data.RecoveryKeyInfo()
            : new RecoveryKeyStatus(EncryptionMarkerRecovery.State.None, "", "");
        LoadRecoveryRestoreState();
    }
}
