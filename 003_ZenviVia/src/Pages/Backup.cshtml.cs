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
    private readonly AutoRoutingService _autoRoutingService;
    private readonly RoomReadService _roomReads;

    /// <summary>Every ledger tab's door opener plus the loading topology's status sentence.</summary>
    public IReadOnlyList<PageHeaderModel> LedgerTabs { get; private set; } = [];

    /// <summary>The Foundation floor's read, shared by its ledger tabs.</summary>
    public RoomRead RoomRead { get; private set; }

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
    public RecoveryCard.UsbState RecoveryUsb { get; private set; }
        = new(RecoveryCard.FolderMatch.Unverifiable, RecoveryCard.UsbStatus.Absent, new DateTime(0), true, false, false);
    /// <summary>
    /// Whether user profiles are on for this computer's data: the one fork that decides which
    /// backup a profile's own data comes back from when the USB's vault is older than the backups
    /// here, under `per-profile` mode's own snapshots or under the calendar month every mode
    /// otherwise shares.
    /// </summary>
    public bool ProfilesOn { get; set; }

    public BackupModel(IBackupService backupService, AutoRoutingService autoRoutingService, RoomReadService roomReads)
    {
        _backupService = backupService;
        _autoRoutingService = autoRoutingService;
        _roomReads = roomReads;
    }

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
        var profile = ResolveProfileActivity();
        var main = LedgerMainAt(profile?.ProfileId);
        // Because of the && short-circuit, the legacy escrow check runs only when automatic
        // encryption is on. Otherwise the entry records "unsealed".
        Track.Enter(Manifest, "backup", new Dictionary<string, string?>
        {
            ["page"] = "backup",
            ["automatic_encryption"] = AutomaticEncryptionOn ? "enabled" : "disabled",
            ["legacy_automatic_recovery_escrow"] = AutomaticEncryptionOn
                                                 && AutomaticEncryption.RecoveryEscrowLegacySealed(main)
                                                    ? "sealed" : "unsealed",
            ["recovery_usb_match"] = RecoveryUsb.Match.ToString(),
            ["recovery_usb_status"] = RecoveryUsb.Status.ToString(),
            ["post_profiles_primary"] = HouseholdProfiles.PostProfilesPrimaryEvidence(main).ToString(),
        });
    }

    /// <summary>
    /// Sets ProfilesOn from the persisted settings every page decides the same question.
    /// Unreadable settings read as off, the choice the software starts from until the
    /// viewer turns it on.
    /// </summary>
    private void LoadProfilesOn()
    {
        var settings = Path.Combine(_storageService.DataFolder, "settings.json");
        try
        {
            var exists = DataPrivacyService.FileExists(settings);
            // This blocks on the async read because the handler is synchronous. A missing file
            // that throws FileNotFoundException is an IOException and lands in the catch below.
            var text = DataPrivacyService.ReadFileAsync(settings, CancellationToken.None).GetAwaiter().GetResult();
            // On only when the file exists and Read returns exactly true. A null or false from
            // Read counts as off.
            ProfilesOn = exists && UserProfilePolicy.Read(text) == true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ProfilesOn = false;
        }
    }

    /// <summary>
    /// Reads whether a recovery card is attached and, when it is, what its receipt
    /// holds against this data folder, so this page's buttons know which of the two
    /// kits to hand it.
    /// </summary>
    private void LoadRecoveryUsb()
    {
        Track.Prepare();
        RecoveryUsb = RecoveryCard.ReadUsb(_storageService.DataFolder, Filters);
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
            var storage = new StorageService(_storageService.DataFolder, _passphraseCache, FileFilters);
            offers = AutomaticEncryption.RecoveryKeyOffers(Backups, storage);
        }
        catch (Exception)
        {
            // No keyring, locked keyring, or unreadable key curve here. Page still works for
            // other recovery paths - file-level overlay restore, passphrase mode, station
            // found in device list. The notice on the page explains what to do.
        }
        RecoveryKeyOffers = offers;
        // Computed from the backups alone, so it can be true even when PortableKeyId ends up null.
        RecoveryKeysOffered = AutomaticEncryption.AnyCarriesRecoveryEscrow(Backups);
        // Escrow offered after the newest backup leaves nothing here to compare against, so
        // the newest of those backups answers which code a fresh backup would be tied to.
        var newest = Backups.OrderByDescending(b => b.CreatedAt).FirstOrDefault(b => b.CarriesRecoveryEscrow);
        // Null unless automatic encryption is on and at least one backup carries escrow. The
        // newest such backup by CreatedAt decides. The slice drops the first two characters of the
        // returned id, so that id must be at least two characters long. This runs outside the try
        // above, so a failure here is not absorbed the way the offers lookup is.
        PortableKeyId = newest is null || !AutomaticEncryptionOn
            ? null
            : AutomaticEncryption.RecoveryEscrowKeyId(_passphraseCache.ReadEscrow(newest.FilePath, new StorageService(_storageService.DataFolder, _passphraseCache, FileFilters)))[2..];
    }

    private void Load()
    {
        // The backup folders are created before listing, so an empty or first-run data folder
        // lists as empty rather than failing.
        _backupService.EnsurePublicBackupFolders();
        Backups = _backupService.List();
        var storage = new StorageService(_storageService.DataFolder, _passphraseCache, FileFilters);
        var allDataExportService = new AllDataExportService(storage);
        AllDataExports = allDataExportService.List();
        // Settings are copied onto the model here so the view does not call the services itself.
        AutoBackupOnStartup = _backupService.AutoBackupOnStartup;
        BackupDirectory = _backupService.BackupDirectory;
        ExportDirectory = storage.DataFolder;
        MaxKept = BackupService.MaxBackupsKept;
        // The cast truncates, so a 1.5-hour throttle would display as 1.
        AutoBackupThrottleHours = (int)BackupService.AutoBackupThrottle.TotalHours;
        var readRouting = MasterRouting();
        var loadedProfile = AutoRoutingService.ExactManualProfileContext(readRouting);
        var main = LedgerMainAt(loadedProfile.ProfileId);
        // Reads as off whenever profiles are on and the loaded profile is a named one, even if the
        // main ledger has automatic encryption on.
        AutomaticEncryptionOn = AutomaticEncryption.IsOn(main) && !(ProfilesOn && loadedProfile.IsNamedProfile);
        PassphraseMode = new EncryptionSettingsStore(storage).Load().Mode == DataEncryptionMode.Passphrase;
        // Keeps the note from the first backup, in the order List returns, whose LinksLeftOutOf
        // yields one. OfType drops the null results, and the whole value is null when no backup
        // has a note.
        LinksLeftOutNote = Backups.Select(b => BackupService.LinksLeftOutOf(b.FilePath)).OfType<LinksLeftOutNote>().FirstOrDefault();

        // The room openers for every ledger tab, plus the topology's status sentence, so
        // the active station files settle and the rooms say where they stand.
        LedgerTabs = PageHeaderModel.LedgerSet("Backups", HomeSpine.TabDoorSub["backup"]);
        RoomRead = _roomReads.Loaded("foundation");
    }

    /// <summary>
    /// Loads a window backup into the current vault as a temporary profile room.
    /// The manual master predecessor remains the fixed Clean Restore repair path.
    /// </summary>
    public IActionResult OnPostLoadAsProfileSession(string fileName, string name, string passphrase = "")
    {
        OnThisComputer = IsRequestFromServerComputer();
        // A remote request is redirected with no message and with the profile activity cleared,
        // before any routing is read.
        if (!OnThisComputer)
            return RedirectToPage(new { activity = "" });

        var routing = MasterRouting();
        var result = _autoRoutingService.LoadBackupAsProfileSession(routing, fileName, name, passphrase);
        TempData[result.Loaded ? "Backup_Success" : "Backup_Error"] = result.Message;
        // On success the redirect opens the newly loaded profile. On failure the activity is
        // cleared.
        return RedirectToPage(new { activity = result.Loaded ? result.ProfileId : "" });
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
        var replace = RecoveryCard.RefreshReceiptOf(_storageService.DataFolder, Filters.EncryptionFilters);
        // Null means no connected USB receipt belongs to this vault, as distinct from a refresh
        // that ran and did not complete.
        if (replace == null)
        {
            TempData["Backup_Error"] = "No connected Recovery USB receipt belongs to this vault. Plug in the disk you set up on the Household vault page.";
            return RedirectToPage();
        }
        // A receipt that was found but not refreshed is reported as a warning, carrying the
        // service's own message.
        TempData[replace.Refreshed ? "Backup_Success" : "Backup_Warning"] = replace.Message;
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
            var results = _backupService.ExportAllViews();
            TempData["Backup_Success"] =
                $"Re-exported {results.Count} view(s) to {ExportDirectory}/.";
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
            var storage = new StorageService(_storageService.DataFolder, _passphraseCache, FileFilters);
            var export = new AllDataExportService(storage).CreateFolderExport();
            TempData["Backup_Success"] =
                $"All data exported: {export.ZipPath} ({export.FileCount} files, {export.SheetCount} workbook sheets). The unencrypted exports/ copy is excluded from backups and left untouched by restore.";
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
        var storage = new StorageService(_storageService.DataFolder, _passphraseCache, FileFilters);
        var service = new AllDataExportService(storage);
        var bytes = service.ReadBytes(fileName);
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
            TempData["Backup_Error"] = RemoteActionLock.Message("Recovery-key restore", "Release.1.29 backups needs Recovery Code Sheet input on this computer");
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
        var looked = RecoveryKey.From(keyText);
        // Any outcome other than Found is mapped to its own entry message, and nothing is
        // restored.
        if (looked.Outcome != RecoveryKey.LookOutcome.Found)
        {
            TempData["Backup_Error"] = RecoveryKeyEntryCopy.MessageFor(looked.Outcome);
            return RedirectToPage();
        }
        // Only the one sheet location from this backup's offer is passed, tied to that backup's
        // own key on this computer.
        var curve = RecoveryKeyIntake.Assemble(looked.StationId, [offer.SheetLocation], offer.KeyForCurve);
        // Stops before any restore is attempted when the assembled key cannot open this backup
        // here.
        if (curve.CannotOpenHere)
        {
            TempData["Backup_Error"] = RecoveryKeyEntryCopy.BackupCannotOpenMessage;
            return RedirectToPage();
        }

        return ReportRestoreOutcome(_backupService.RestoreFromDecoded(fileName, curve.Decode, confirmation));
    }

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
        // The cached credentials are dropped whenever the restore got past the point where risks
        // would block it before a snapshot, unless the restore brought a credential back itself.
        // This runs before the success check, so a restore that fails after that point also clears
        // the cache.
        if (!outcome.RisksBlockedBeforeSnapshot && !outcome.CredentialRestored)
            CredentialLockService.ForgetCachedCredentials(fresh: true);

        // Only the first matching branch is reported, so the order sets priority. A failure hides
        // everything else, and skipped protected files outrank a restored credential,
        // recovery-code results, set-aside unlock files and imperfect files. The plain success
        // message appears only when none of these apply.
        if (!outcome.Success)
        {
            TempData["Backup_Error"] =
                $"Restore failed: {outcome.ErrorMessage}";
        }
        else if (outcome.SkippedProtectedFiles > 0)
        {
            TempData["Backup_Warning"] =
                $"Restored {outcome.RestoredFiles} protected local safety file(s); later import/backup snapshots, automatic-recovery key material, and Mobile sync device trust stayed in place.";
        }
        else if (outcome.CredentialRestored)
        {
            TempData["Backup_Warning"] =
                "Restored. This backup also restored the app-lock password saved when it was made, so also restored. "
                + "An app-lock password, license activation or other setting saved on another computer or user account "
                + "isn't on disk here to read back, so the one on this computer was kept; use whichever is correct.";
        }
        else if (outcome.GuaranteedViaRecoveryCode is { Count: > 0 } guaranteed)
        {
            TempData["Backup_Warning"] =
                RestoreOutcomeWords.GuaranteedViaRecoveryCode("Restored now.", guaranteed);
        }
        else if (outcome.MissedReplacement is { Count: > 0 } missed)
        {
            TempData["Backup_Warning"] =
                RestoreOutcomeWords.MissedReplacement("Restored.", missed);
        }
        else if (outcome.RefusedCodes is { Count: > 0 } refused)
        {
            TempData["Backup_Warning"] =
                RestoreOutcomeWords.RefusedCode("Restored.", refused);
        }
        else if (outcome.IsCleanRestore && outcome.RefusedUnlockFiles.Count > 0)
        {
            TempData["Backup_Warning"] =
                "Restored. Clean Restore set these local files aside without deleting them; BrimeMex can restore your settings, but these can only be read again with the backup, recovery resource, or company install that made them:\n• "
                + RestoreOutcomeWords.LostToReplacedCodes(outcome.RefusedUnlockFiles);
        }
        else if (outcome.IsCleanRestore && outcome.SkippedUnlockFiles.Count > 0)
        {
            TempData["Backup_Warning"] =
                "Restored. Clean Restore left these local files in place because they may hold the only readable copy of an encryption code:\n• "
                + RestoreOutcomeWords.LostToReplacedCodes(outcome.SkippedUnlockFiles);
        }
        else if (outcome.Imperfect is { Count: > 0 } imperfect)
        {
            TempData["Backup_Warning"] =
                RestoreOutcomeWords.Imperfectly("Restored.", imperfect);
        }
        else
        {
            TempData["Backup_Success"] =
                $"Restored. {outcome.RestoredFiles} file(s) replaced from backup.";
        }
        // On success the activity route value is set to an empty string. On failure it is null,
        // which leaves it out of the redirect's route values entirely.
        return RedirectToPage(new { activity = outcome.Success ? "" : null });
    }

    /// <summary>Stream one settings-only descriptive export to the browser.</summary>
    public IActionResult OnGetDownloadSettingsExport(string fileName)
    {
        var bytes = _backupService.ReadSettingsBytes(fileName);
        // Unlike the other downloads, a missing settings export returns 404 instead of redirecting
        // with a message.
        if (bytes is null) return NotFound();
        return File(bytes, "application/zip", fileName);
    }

    /// <summary>
    /// Creates one timestamped settings-only export from the running settings and
    /// legacy descriptive snapshot. This is not a restore path and ignores the
    /// regular backup automatic-backup toggle.
    /// </summary>
    public IActionResult OnPostExportSettingsSnapshot()
    {
        var result = _backupService.ExportSettingsSnapshot();
        switch (result.Outcome)
        {
            case BackupOutcome.Created:
                TempData["Backup_Success"] =
                    $"Settings export created: {result.Path}";
                break;
            case BackupOutcome.NothingToBack:
                TempData["Backup_Error"] =
                    "Nothing to export yet. Adjust a setting or set your income and expenses first.";
                break;
            case BackupOutcome.Failed:
                TempData["Backup_Error"] =
                    $"Settings export failed: {result.ErrorMessage}";
                break;
        }
        return RedirectToPage();
    }

    /// <summary>
    /// Restores the descriptive running snapshot from a settings-only export zip.
    /// This repopulates the Settings page for cross-machine transfer, but it does
    /// not replace the current settings.json restore path. Post-profile recovery
    /// restores only the export's master room.
    /// </summary>
    public IActionResult OnPostRestoreSettingsSnapshot(string fileName)
    {
        var result = _backupService.RestoreSnapshotFrom(fileName);
        if (!result.Success)
        {
            TempData["Backup_Error"] =
                $"Descriptive restore failed: {result.ErrorMessage}";
        }
        else
        {
            // Success is reported as a warning, because settings.json is deliberately left
            // unchanged.
            TempData["Backup_Warning"] =
                $"Restored descriptive snapshot into Settings. Current settings.json was not changed by this export restore.";
        }
        return RedirectToPage();
    }
}
