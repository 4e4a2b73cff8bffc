/*
 * Lets the user replace a data folder that stays encryption-locked here with a backup this
 * computer can open. Elsewhere decides whether the page applies at all, and both handlers consult
 * it first. OnGet lists the openable backups. OnPostRestore re-reads that list, checks the pick
 * and the typed confirmation, runs the restore, then resets and reruns the recovery gate so the
 * restored data opens. On failure it turns the exception into a message, flags a possibly partial
 * restore to the gate, and then recomputes where the user should go next.
 */
using ZenviVia.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace ZenviVia.Pages;

public class RestoreLockedDataModel : PageModel
{
    private readonly BackupService _backup;
    private readonly DataService _data;
    private readonly AccountSourceRecoveryGate _recoveryGate;
    private readonly RecoveryKeyFeature _recoveryKeyFeature;
    private readonly ILogger<RestoreLockedDataModel> _log;

    public RestoreLockedDataModel(BackupService backup, DataService data,
        AccountSourceRecoveryGate recoveryGate, RecoveryKeyFeature recoveryKeyFeature,
        ILogger<RestoreLockedDataModel> log)
    {
        _backup = backup;
        _data = data;
        _recoveryGate = recoveryGate;
        _recoveryKeyFeature = recoveryKeyFeature;
        _log = log;
    }

    /// <summary>
    /// Cleared after a successful restore, and whenever ContinueUrl is set, so the page then offers
    /// no backups to pick.
    /// </summary>
    public IReadOnlyList<(BackupInfo Info, DataService.EncMode Mode)> Backups { get; private set; } = Array.Empty<(BackupInfo, DataService.EncMode)>();
    public string BackupDirectory => _backup.BackupDirectory;

    public string? Problem { get; private set; }
    public string? DoneMessage { get; private set; }

    /// <summary>
    /// Where this computer's normal way through should continue instead, when it is waiting
    /// at the data's own gate: a different banner setup (a marker, or the recovery-key
    /// offer) has first claim.
    /// </summary>
    internal static string? Elsewhere(DataService data, RecoveryKeyFeature feature)
    {
        // Checks run in order and the first match wins. For example, locked data in passphrase
        // mode with no unfinished restore and nothing set aside goes to /UnlockData. A null result
        // means this page is the right place.
        if (BackupService.HasUnfinishedKeyedRestoreIn(data.DataFolder))
            return "/RestoreIncomplete";
        if (data.SetAsideUnfinished)
            return "/UnlockData";
        if (!data.EncryptionLocked)
            return "/";
        if (feature.UserFacingEnabled == false
            || data.EncryptionModeValue == DataService.EncMode.Passphrase
            || data.HasAccountSourceRestoreIncompleteMarker
            || data.UndeterminedEncryptionInformation != null)
            return "/UnlockData";
        return null;
    }

    public IActionResult OnGet()
    {
        var elsewhere = Elsewhere(_data, _recoveryKeyFeature);
        if (elsewhere != null) return Redirect(elsewhere);
        Backups = _backup.BackupsThisComputerOpens();
        return Page();
    }

    /// <summary>
    /// Derived from Backups, so it turns false once the list is cleared after a restore or a
    /// redirect choice.
    /// </summary>
    public bool AsksForBackupPassphrase => Backups.Any(b => b.Mode == DataService.EncMode.Passphrase);
    public string? ContinueUrl { get; private set; }

    // Picking this backup and confirming the restore are one commitment: the picked backup
    // must still be on the list, and RESTORE must be typed exactly.
    public IActionResult OnPostRestore(string fileName, string confirmation, string? backupPassphrase = null, string[]? acknowledgeOmitted = null)
    {
        // Keeps the browser from caching the response to this restore post.
        Response.Headers["Cache-Control"] = "no-store";
        var elsewhere = Elsewhere(_data, _recoveryKeyFeature);
        if (elsewhere != null) return Redirect(elsewhere); // a setup fork chosen (or another clash found) since the page opened
        // The list is fetched again rather than taken from the form, so a backup that vanished or
        // stopped opening since the page loaded cannot be restored.
        Backups = _backup.BackupsThisComputerOpens();
        var pick = Backups.FirstOrDefault(b => string.Equals(b.Info.FileName, fileName, StringComparison.Ordinal));
        // FirstOrDefault yields a default tuple whose Info is null when no file name matches
        // exactly, ordinal and case-sensitive.
        if (pick.Info == null) { Problem = "Choose a backup from the list. Nothing was changed."; return Page(); }
        if (!string.Equals(confirmation, "RESTORE", StringComparison.Ordinal))
        {
            Problem = "Type RESTORE exactly to confirm that your data folder should be replaced with this backup. Nothing was changed.";
            return Page();
        }
        try
        {
            // The acknowledgement is built inside the try so that anything it throws becomes a
            // Problem message instead of an unhandled error.
            var acknowledgement = BackupService.AcknowledgementFor(pick.Info, Backups.Select(b => b.Info), acknowledgeOmitted);
            // The typed passphrase is passed only for passphrase-mode backups; for any other
            // backup it is dropped, even if one was entered.
            var result = _backup.CleanRestoreOverDataThatDoesNotOpen(
                pick.Info.FileName, pick.Mode == DataService.EncMode.Passphrase ? backupPassphrase : null, acknowledgement);
            // The backup restored is one this computer opens: so take the ordinary path now,
            // opening what this computer's data became.
            _recoveryGate.ResetForRetry();
            // ResetForRetry must come first so EnsureRecovered reassesses the freshly restored
            // folder instead of keeping an earlier outcome.
            _recoveryGate.EnsureRecovered(_data, _log);
            // The success text is the base restore message plus sentences about links left out of
            // both backups and any omitted files.
            DoneMessage = RecoveryKeyEntryCopy.OpenableRestored(
                    pick.Info.FileName, result.SafetyBackupFileName, pick.Mode, result.UnlockedWithBackupPassphrase)
                + BackupService.RestoredFromLinksLeftOutSentence(pick.Info.FileName, result.SourceLinksLeftOut)
                + BackupService.LinksLeftOutSentence(
                    result.SafetyBackupFileName, result.SafetyBackupLinksLeftOut)
                + BackupService.OmittedFilesReceiptSentence(result.OmittedFiles);
            Backups = Array.Empty<(BackupInfo, DataService.EncMode)>();
            return Page();
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Restoring a backup this computer opens, over data that doesn't open here, did not complete");
            // Arms are tried top to bottom and the first matching type wins, so order matters if
            // these exception types derive from one another. Only the last two arms flag the
            // restore as possibly partial.
            var (summary, restoreMayBePartial) = ex switch
            {
                InvalidOperationException io => (io.Message, false),
                FileNotFoundException => ("That backup is no longer in the backups folder, so no restore ran. Nothing was changed.", false),
                RestoreExitBusyException => ("Another BrimeMex Money window is already restoring or finishing an interrupted change in this data folder, so this restore didn't start. Nothing was changed. Wait for that window to finish, then try again.", false),
                RestoreBackupValidationException bx => (RecoveryKeyEntryCopy.BackupRefused(bx.Message), false),
                RestoreArchiveUnreadableException => (RecoveryKeyEntryCopy.ArchiveUnreadable(pick.Info.FileName), false),
                RestoreSafetyBackupFailedException sx => (
                    sx.InnerException is BackupPathNotRepresentableException t
                        ? RecoveryKeyEntryCopy.SafetySnapshotPathNotRepresentable(t)
                        : "BrimeMex couldn't save a complete safety snapshot of your current data, so it stopped before replacing anything. Nothing was changed. Close other programs using your data folder and check that the drive has free space, then try again.",
                    false),
                RestoreBackupStorePreconditionFailedException wx => (wx.Message, false),
                RestorePreconditionFailedException => (
                    "BrimeMex couldn't record that the restore was starting, so it stopped before replacing any of your data files. It may already have saved a safety snapshot of your current data in the backups folder; you can keep it or delete it like any other backup. Another program may be holding your data folder open, or the folder may be read-only. Close other programs using it, then try again.",
                    false),
                RestoreFailedException rx => (
                    RecoveryKeyEntryCopy.OpenableRestoreStopped(rx.SafetyBackupFileName)
                        + BackupService.LinksLeftOutSentence(rx.SafetyBackupFileName, rx.SafetyBackupLinksLeftOut),
                    true),
                _ => ("BrimeMex couldn't complete the restore, and your data folder may still be partly restored. Close other programs using your data folder, then try again with the same backup or another one.", true),
            };
            Problem = summary;
            // The gate is told to look again only when files may already have been replaced.
            if (restoreMayBePartial)
                _recoveryGate.ReconsiderAfterInterruptedRestore();
            // An unfinished keyed restore found after the failure outranks the Problem page and
            // sends the user straight to its own page.
            if (BackupService.HasUnfinishedKeyedRestoreIn(_data.DataFolder))
                return Redirect("/RestoreIncomplete");
            // Whatever was found while handling it may have changed where this computer
            // should go next.
            ContinueUrl = Elsewhere(_data, _recoveryKeyFeature);
            // The backup list is refilled only when the user stays on this page; if ContinueUrl
            // points elsewhere, no restore choices are shown.
            Backups = ContinueUrl == null
                ? _backup.BackupsThisComputerOpens()
                : Array.Empty<(BackupInfo, DataService.EncMode)>();
            return Page();
        }
    }
}
