using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using ZenviVia.Services;

namespace ZenviVia.Pages;

/// <summary>
/// User-driven backup surface. Two sections on the page:
///
/// 1. "Back up now" - runs DataFolder backup through IBackupService
///    and lists what's already in the backups folder.
///
/// 2. "Get backups off this computer" - instructions-only; no actual
///    cloud sync runs inside the app. The 3-point recipe (move backups
///    folder to cloud-synced location, OR have app further mirror it,
///    OR external drive) is documented in the HTML.
///
/// Surfacing this in-app closes the security gap that makes
/// enabling encryption feel risky today (lose this laptop + lose
/// the only backup = lose the data).
/// </summary>
public partial class BackupModel : BrimeMexPageModel
{
    private readonly IBackupService _backupService;
    private readonly RecoveryUsbService _recoveryUsb;
    private readonly AllDataExportService _allDataExports;

    /// <summary>The Foundation floor's ledger tabs.</summary>
    public LedgerTabsModel LedgerTabs { get; private set; } = LedgerRoomPresentation.TabsFor("foundation", "/Backup");

    /// <summary>The Foundation floor's read, shared by its ledger tabs.</summary>
    public LedgerRoomRead RoomRead { get; private set; } = LedgerRoomRead.Empty;

    public IReadOnlyList<BackupInfo> Backups { get; private set; } = new List<BackupInfo>();
    public IReadOnlyList<AllDataExportInfo> AllDataExports { get; private set; } = new List<AllDataExportInfo>();
    public bool AutoBackupOnStartup { get; private set; }
    public string BackupDirectory { get; private set; } = "";
    public string ExportDirectory { get; private set; } = "";
    public int MaxKept { get; private set; }
    public int AutoBackupThrottleHours { get; private set; }
    /// <summary>True when this page is opened through the blocking recovery layout after a crash.</summary>
    public bool IsRecoveryMode { get; init; }
    public string SuccessMessage { get; private set; } = "";
    /// <summary>Visible copy when this page is opened by the recovery layout's Restore buttons.</summary>
    public string WarningMessage { get; private set; } = "";
    public string ErrorMessage { get; private set; } = "";
    /// <summary>
    /// Whether this computer answers for the local DataFolder. Clean Restore can
    /// replace key material too, so it is refused from remote connections before
    /// the viewer ever sees a red input box for a recovery key.
    /// </summary>
    public bool OnThisComputer { get; private set; } = true;
    /// <summary>
    /// Encrypted backups restorable on this computer by their recovery key, with
    /// that backup's own key on this computer behind each key's fingerprint.
    /// </summary>
    public IReadOnlyDictionary<string, BackupRecoveryKeyOffer> RecoveryKeyOffers { get; private set; }
        = new Dictionary<string, BackupRecoveryKeyOffer>();
    /// <summary>
    /// Whether automatic encryption keeps a key that an ordinary overlay or Clean Restore
    /// can unlock. Passphrase encryption restores from its own backup, and setup-mode
    /// encryption never writes new data.
    /// </summary>
    public bool AutomaticEncryptionOn { get; private set; }
    /// <summary>
    /// The recovery key that the most recent backup offered one was made under. Escrow
    /// offered in operations from a payup grace re-codes backups that arrive later, so
    /// this can be newer than <see cref="RecoveryKeyOffers"/>, which lists the backups
    /// already here; null when none of them carries one.
    /// </summary>
    public string? PortableKeyId { get; private set; }
    /// <summary>
    /// Whether any backup here carries a recovery key at all, portable to another
    /// computer or set up only for this one. Distinct from
    /// <see cref="PortableKeyId"/>, which is null both when no backup is offered
    /// one and when the offered one is set up for this computer alone.
    /// </summary>
    public bool RecoveryKeysOffered { get; private set; }
    /// <summary>Whether the encryption in place keeps a passphrase visible to the user.</summary>
    public bool PassphraseMode { get; private set; }
    /// <summary>
    /// The one link a backup didn't hold, when a single link is all its list of what
    /// is missing names; the receipt's warning passes it along so the someone who
    /// opens that receipt right away finds the same words this page shows. Null when
    /// the backup lacks several links: the receipt names each one instead.
    /// </summary>
    public LinksLeftOutNote LinksLeftOutNote { get; private set; }
    /// <summary>
    /// What the attached recovery card holds when it is this data folder's, already known
    /// to hold its key; null when the card is absent, isn't a card this version recognises,
    /// the USB was never prepared for this vault's recovery key, or `_BackupRecovery` doesn't
    /// show this page's vault at all (a different one, or no vault here yet - a first-run
    /// machine, or a data folder loaded from backup that hasn't passed begin-here), the partial
    /// no other page would render. Every page on the site is a Layout="_AppLayout" partial that
    /// renders a recovery card on connection already, so this page's own way of reading it has
    /// just this one property to add rather than a point of its own.
    /// </summary>
    public RecoveryUsbStatus RecoveryUsb { get; private set; } = RecoveryUsbStatus.Empty;
    /// <summary>
    /// Whether user profiles are on for this computer's data: the one fork that decides which
    /// backup a profile's own data comes back from when the USB's vault is older than the backups
    /// here, under `per-profile` mode's own snapshots or under the calendar month every mode
    /// otherwise shares.
    /// </summary>
    public bool ProfilesOn { get; set; }

    public BackupModel(IBackupService backupService, RecoveryUsbService recoveryUsb, AllDataExportService allDataExports)
    {
        _backupService = backupService;
        _recoveryUsb = recoveryUsb;
        _allDataExports = allDataExports;
    }

    /// <summary>The data folder the backups are made from.</summary>
    public string DataFolder => _storageService.DataFolder;

    /// <summary>Whether the named backup holds data locked with a passphrase, so Clean Restore asks for it.</summary>
    public bool BackupUsesPassphrase(string fileName) => _backupService.BackupUsesPassphrase(fileName);

    public void OnGet()
    {
        // Reading TempData marks each value for deletion, so a message set by a POST handler shows
        // once, on the GET that follows its redirect.
        SuccessMessage = TempData["Backup_Success"] as string ?? "";
        WarningMessage = TempData["Backup_Warning"] as string ?? "";
        ErrorMessage = TempData["Backup_Error"] as string ?? "";
        // Recomputed on every request, because the same page can be opened both locally and
        // remotely.
        OnThisComputer = IsRequestFromServerComputer();
        LoadProfilesOn();
        // Order matters. Load reads ProfilesOn to decide AutomaticEncryptionOn, and
        // LoadRecoveryKeyOffers reads both Backups and AutomaticEncryptionOn, which Load sets.
        Load();
        LoadRecoveryUsb();
        LoadRecoveryKeyOffers();
    }

    /// <summary>
    /// Sets ProfilesOn from the persisted settings every page decides the same question.
    /// Unreadable settings read as off, the choice the software starts from until the
    /// viewer turns it on.
    /// </summary>
    private void LoadProfilesOn()
    {
        // This version keeps one household ledger per data folder, with no user profiles.
        ProfilesOn = false;
    }

    /// <summary>
    /// Reads whether a recovery card is attached and, when it is, what its receipt
    /// holds against this data folder, so this page's buttons know which of the two
    /// kits to hand it.
    /// </summary>
    private void LoadRecoveryUsb()
    {
        RecoveryUsb = _recoveryUsb.GetStatus();
    }

    /// <summary>
    /// Finds which of the current backups carry a recovery key and what the backup
    /// itself holds against this computer, so only one that this computer can actually
    /// use is offered a Clean Restore button, and so its backup's own key on this
    /// computer rides behind that button for the viewer to confirm the still-printed
    /// sheet is the same key rather than a different same-week one.
    /// </summary>
    private void LoadRecoveryKeyOffers()
    {
        // Starts empty, so a failure below still leaves the property with a non-null value.
        var offers = new Dictionary<string, BackupRecoveryKeyOffer>();
        try
        {
            foreach (var backup in Backups)
                if (_backupService.RecoveryKeyOfferFor(backup.FileName) is { } offer) offers[backup.FileName] = offer;
        }
        catch (Exception)
        {
            // No keyring, locked keyring, or unreadable key curve here. Page still works for
            // other recovery paths - file-level overlay restore, passphrase mode, station
            // found in device list. The notice on the page explains what to do.
        }
        RecoveryKeyOffers = offers;
        // Computed from the backups alone, so it can be true even when PortableKeyId ends up null.
        var carrying = _backupService.BackupsWithARecoveryKey();
        RecoveryKeysOffered = carrying.Count > 0;
        // Escrow offered after the newest backup leaves nothing here to compare against, so
        // the newest of those backups answers which code a fresh backup would be tied to.
        var newest = carrying.OrderByDescending(b => b.Item1.CreatedAt).Select(b => b.Item2).FirstOrDefault();
        // Null unless automatic encryption is on and at least one backup carries escrow. The
        // newest such backup by CreatedAt decides. The slice drops the first two characters of the
        // returned id, so that id must be at least two characters long. This runs outside the try
        // above, so a failure here is not absorbed the way the offers lookup is.
        PortableKeyId = newest is null || !AutomaticEncryptionOn
            ? null
            : newest;
    }

    private void Load()
    {
        // The backup folders are created before listing, so an empty or first-run data folder
        // lists as empty rather than failing.
        _backupService.EnsurePublicBackupFolders();
        Backups = _backupService.List();
        AllDataExports = _allDataExports.ListExports();
        // Settings are copied onto the model here so the view does not call the services itself.
        AutoBackupOnStartup = _backupService.AutoBackupOnStartup;
        BackupDirectory = _backupService.BackupDirectory;
        ExportDirectory = _allDataExports.ExportDirectory;
        MaxKept = BackupService.MaxKept;
        // The cast truncates, so a 1.5-hour throttle would display as 1.
        AutoBackupThrottleHours = (int)_backupService.AutoBackupThrottle.TotalHours;
        // Automatic encryption is the one whose key this computer's key store keeps.
        AutomaticEncryptionOn = _storageService.EncryptionModeValue == DataService.EncMode.Os;
        PassphraseMode = _storageService.EncryptionModeValue == DataService.EncMode.Passphrase;
        // Keeps the note from the first backup, in the order List returns, whose LinksLeftOutOf
        // yields one. OfType drops the null results, and the whole value is null when no backup
        // has a note.
        LinksLeftOutNote = Backups.Select(b => BackupService.LinksLeftOutOf(b.FullPath)).OfType<LinksLeftOutNote>().FirstOrDefault();

        LedgerTabs = LedgerRoomPresentation.TabsFor("foundation", "/Backup", _storageService.IsRequestScopedToPartner);
    }

    /// <summary>Create a backup on demand. Throttle bypassed.</summary>
    public IActionResult OnPostBackupNow()
    {
        var result = _backupService.BackupNow();
        // The switch has no default branch. Any other outcome leaves TempData unset, and the
        // redirect shows no message.
        switch (result.Outcome)
        {
            case BackupOutcome.Created:
                TempData["Backup_Success"] =
                    $"Backup created: {result.Path}. Open the Backups page any time to see size and timestamp.";
                break;
            case BackupOutcome.NothingToBack:
                TempData["Backup_Error"] =
                    "Nothing to back up yet. Add at least one account or upload one CSV first.";
                break;
            case BackupOutcome.Failed:
                TempData["Backup_Error"] =
                    $"Backup failed: {result.ErrorMessage}";
                break;
        }
        return RedirectToPage();
    }

    /// <summary>
    /// Refreshes an already-connected Recovery USB to match this vault without asking for
    /// its passphrase or kit code again. Owns TempData's three outcomes rather than page
    /// state, because the notice this redirect lands lives on a different page to test
    /// that moment.
    /// </summary>
    public IActionResult OnPostRefreshRecoveryUsb()
    {
        var replace = _recoveryUsb.QuickRefresh();
        // A refresh that did not complete is reported as a warning, carrying the service's own
        // message.
        TempData[replace.Success ? "Backup_Success" : "Backup_Warning"] = replace.Message;
        return RedirectToPage();
    }

    /// <summary>Toggle auto-backup on startup.</summary>
    public IActionResult OnPostToggleAutoBackup(bool enabled)
    {
        _backupService.SetAutoBackupOnStartup(enabled);
        TempData["Backup_Success"] = enabled
            ? "Auto-backup on startup is now ON. Takes effect on next menu open page load."
            : "Auto-backup on startup is now OFF. No startup backups will be created.";
        return RedirectToPage();
    }

    /// <summary>Re-write xlsx + every CSV view from current data.</summary>
    public IActionResult OnPostExportAllViews()
    {
        try
        {
            var results = _allDataExports.CreateExport();
            TempData["Backup_Success"] =
                $"Re-exported {results.StoreCount} view(s) to {results.ZipPath}.";
        }
        catch (Exception ex)
        {
            // Any exception is turned into a page message instead of an error response.
            TempData["Backup_Error"] = $"Export failed: {ex.Message}";
        }
        return RedirectToPage();
    }

    /// <summary>
    /// Builds a sibling export folder containing every active CSV store, a multi-sheet
    /// Excel workbook, raw files, and invoice attachments. Unlike backups, these exports
    /// are intended for examination or handoff outside the db; migration removes that
    /// helper database after writing the folder.
    /// </summary>
    public IActionResult OnPostExportAllData()
    {
        try
        {
            var export = _allDataExports.CreateExport();
            TempData["Backup_Success"] =
                $"All data exported: {export.ZipPath} ({export.FileCount} files, {export.StoreCount} stores). The unencrypted exports/ copy is excluded from backups and left untouched by restore.";
        }
        catch (Exception ex)
        {
            // Any exception is turned into a page message instead of an error response.
            TempData["Backup_Error"] = $"All-data export failed: {ex.Message}";
        }
        return RedirectToPage();
    }

    /// <summary>Stream one backup zip to the browser.</summary>
    public IActionResult OnGetDownload(string fileName)
    {
        var bytes = _backupService.ReadBytes(fileName);
        // Null covers a file removed between the page render and the click.
        if (bytes is null)
        {
            TempData["Backup_Error"] = "That backup file is no longer present.";
            return RedirectToPage();
        }
        // The whole zip is read into memory before it is sent.
        return File(bytes, "application/zip", fileName);
    }

    /// <summary>Stream one all-data export zip to the browser.</summary>
    public IActionResult OnGetDownloadAllDataExport(string fileName)
    {
        var bytes = _allDataExports.ReadBytes(fileName);
        if (bytes is null)
        {
            TempData["Backup_Error"] = $"That ZIP '{fileName}' was not found. The export may not have been created yet, or the file was moved or deleted.";
            return RedirectToPage();
        }
        return File(bytes, "application/zip", fileName);
    }

    /// <summary>
    /// Restores the DataFolder from an overlay backup. Restore walks the data one file
    /// at a time, so a crash mid-way leaves some files from the backup and the rest
    /// exactly as they were before.
    /// </summary>
    public IActionResult OnPostRestore(string fileName, bool confirmed = false, string confirmation = "")
    {
        // The confirmation values are passed through unchanged. Checking them is left to
        // RestoreFrom.
        return ReportRestoreOutcome(_backupService.RestoreFrom(fileName, confirmed, confirmation));
    }

    /// <summary>
    /// Replaces the data folder with exactly the contents of the selected recovery-code
    /// backup after this computer's key curve, held in a key of its own safety snapshot
    /// before anything is touched, can answer for the backups own key. The main viewer
    /// link may open whichever of its backups the paper sheet was found for, but the
    /// revocation-follower link may still not change data.
    /// </summary>
    public IActionResult OnPostRecoveryKeyRestore(string fileName, string keyText, string confirmation = "")
    {
        // The remote check comes before any backup or key material is loaded, so a remote request
        // never reaches the key lookup.
        if (!IsRequestFromServerComputer())
        {
            TempData["Backup_Error"] = "Recovery-key restore needs the recovery key typed on this computer itself, not through a remote link.";
            return RedirectToPage();
        }

        // POST handlers don't run OnGet, so the page state is rebuilt here in the same order OnGet
        // uses. The offer is then looked up from the backups on disk rather than taken from the
        // form.
        LoadProfilesOn();
        Load();
        LoadRecoveryKeyOffers();
        // Null when the posted file name is not one of the backups offered a recovery key. That
        // covers names not in the list and cases where the offers lookup failed and left the
        // dictionary empty.
        var offer = RecoveryKeyOffers.GetValueOrDefault(fileName);
        if (offer is null)
        {
            TempData["Backup_Error"] = "That backup does not carry a recovery key this computer can use.";
            return RedirectToPage();
        }
        return ReportRestoreOutcome(_backupService.RestoreWithRecoveryKey(fileName, keyText, confirmation));
    }

    /// <summary>
    /// Replaces the data folder with exactly the contents of the selected backup, after a safety
    /// snapshot. The typed CLEAN RESTORE confirms it; a backup that lacks files is restored only
    /// with the acknowledgement of what it lacks.
    /// </summary>
    public IActionResult OnPostCleanRestore(string fileName, string confirmation = "", string? backupPassphrase = null, List<string>? acknowledgedOmissions = null)
    {
        if (!string.Equals(confirmation?.Trim(), "CLEAN RESTORE", StringComparison.Ordinal))
        {
            TempData["Backup_Error"] = "Type CLEAN RESTORE to confirm a clean restore.";
            return RedirectToPage();
        }
        var listed = _backupService.List();
        var chosen = listed.FirstOrDefault(b => string.Equals(b.FileName, fileName, StringComparison.Ordinal));
        var acknowledged = chosen is null ? null : BackupService.AcknowledgementFor(chosen, listed, acknowledgedOmissions);
        return ReportRestoreOutcome(_backupService.CleanRestoreFrom(fileName, backupPassphrase, acknowledged));
    }

    /// <summary>The sentence a restore receipt adds on what the passphrase typed for the backup did; empty when none was tried.</summary>
    public static string BackupPassphraseUnlockSentence(bool? unlockedWithBackupPassphrase) =>
        unlockedWithBackupPassphrase switch
        {
            true => " The restored data is unlocked with the passphrase you entered, which is its passphrase from now on.",
            false => " The passphrase you entered did not unlock the restored data; unlock it with that backup's passphrase when BrimeMex asks for it.",
            null => "",
        };

    /// <summary>The warning about links the newest marked backup left out; on this page the list names each one.</summary>
    public static string LinksLeftOutWarning(LinksLeftOutNote note, bool onBackupsPage) =>
        note.NewestUnreadable
            ? $"{note.NewestFileName} recorded links it left out, but that record can't be read."
            : BackupService.LinksLeftOutSentence(note.NewestFileName, note.NewestLinks).Trim()
              + (onBackupsPage ? "" : " Backups names them.");

    /// <summary>
    /// Tells the viewer what a restore actually did with an encrypted overlay backup,
    /// one name and address per backup, still that name's whether the older helper or
    /// this version's fields read the words back out. Spent codes are reasoned here
    /// too, whichever of those two it took. Shared by Clean Restore and a file-level
    /// overlay restore, the two ways a backup rides this page's own Restore button,
    /// so both give the same answer when a code goes unused or a credential does.
    /// </summary>
    private IActionResult ReportRestoreOutcome(RestoreResult outcome)
    {
        // Only the first matching branch is reported, so the order sets priority. A failure hides
        // everything else, and skipped protected files outrank a restored credential,
        // recovery-code results, set-aside unlock files and imperfect files. The plain success
        // message appears only when none of these apply.
        if (!outcome.Success)
        {
            TempData["Backup_Error"] =
                $"Restore failed: {outcome.ErrorMessage}";
        }
        else if (outcome.Imperfect is { Count: > 0 } imperfect)
        {
            TempData["Backup_Warning"] =
                "Restored." + BackupPassphraseUnlockSentence(outcome.UnlockedWithBackupPassphrase) + BackupService.OmittedFilesReceiptSentence(imperfect);
        }
        else
        {
            TempData["Backup_Success"] =
                $"Restored. {outcome.RestoredFiles} file(s) replaced from backup." + BackupPassphraseUnlockSentence(outcome.UnlockedWithBackupPassphrase);
        }
        // On success the activity route value is set to an empty string. On failure it is null,
        // which leaves it out of the redirect's route values entirely.
        return RedirectToPage(new { activity = outcome.Success ? "" : null });
    }
}
