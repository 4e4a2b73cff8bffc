// The parts of BackupModel (Backup.cshtml.cs) written for another version of the program, moved here
// unchanged, hunk by hunk, where Backup.cshtml.cs was fitted to this tree's BackupService: profile rooms
// (AutoRoutingService), settings-only snapshots, usage tracking, the user-profile switch, the recovery-USB
// receipt and the restore-outcome fields this version's restore does not produce. Listed out of the build.

// was at line 25
    private readonly AutoRoutingService _autoRoutingService;
    private readonly RoomReadService _roomReads;
// was at line 28
    /// <summary>Every ledger tab's door opener plus the loading topology's status sentence.</summary>
    public IReadOnlyList<PageHeaderModel> LedgerTabs { get; private set; } = [];
// was at line 32
    public RoomRead RoomRead { get; private set; }
// was at line 98
    public RecoveryCard.UsbState RecoveryUsb { get; private set; }
        = new(RecoveryCard.FolderMatch.Unverifiable, RecoveryCard.UsbStatus.Absent, new DateTime(0), true, false, false);
// was at line 108
    public BackupModel(IBackupService backupService, AutoRoutingService autoRoutingService, RoomReadService roomReads)
// was at line 111
        _autoRoutingService = autoRoutingService;
        _roomReads = roomReads;
// was at line 114
// was at line 131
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
// was at line 155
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
// was at line 179
        Track.Prepare();
        RecoveryUsb = RecoveryCard.ReadUsb(_storageService.DataFolder, Filters);
// was at line 196
            var storage = new StorageService(_storageService.DataFolder, _passphraseCache, FileFilters);
            offers = AutomaticEncryption.RecoveryKeyOffers(Backups, storage);
// was at line 207
        RecoveryKeysOffered = AutomaticEncryption.AnyCarriesRecoveryEscrow(Backups);
// was at line 210
        var newest = Backups.OrderByDescending(b => b.CreatedAt).FirstOrDefault(b => b.CarriesRecoveryEscrow);
// was at line 217
            : AutomaticEncryption.RecoveryEscrowKeyId(_passphraseCache.ReadEscrow(newest.FilePath, new StorageService(_storageService.DataFolder, _passphraseCache, FileFilters)))[2..];
// was at line 226
        var storage = new StorageService(_storageService.DataFolder, _passphraseCache, FileFilters);
        var allDataExportService = new AllDataExportService(storage);
        AllDataExports = allDataExportService.List();
// was at line 232
        ExportDirectory = storage.DataFolder;
        MaxKept = BackupService.MaxBackupsKept;
// was at line 235
        AutoBackupThrottleHours = (int)BackupService.AutoBackupThrottle.TotalHours;
        var readRouting = MasterRouting();
        var loadedProfile = AutoRoutingService.ExactManualProfileContext(readRouting);
        var main = LedgerMainAt(loadedProfile.ProfileId);
        // Reads as off whenever profiles are on and the loaded profile is a named one, even if the
        // main ledger has automatic encryption on.
        AutomaticEncryptionOn = AutomaticEncryption.IsOn(main) && !(ProfilesOn && loadedProfile.IsNamedProfile);
        PassphraseMode = new EncryptionSettingsStore(storage).Load().Mode == DataEncryptionMode.Passphrase;
// was at line 246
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
// was at line 266
        var routing = MasterRouting();
        var result = _autoRoutingService.LoadBackupAsProfileSession(routing, fileName, name, passphrase);
        TempData[result.Loaded ? "Backup_Success" : "Backup_Error"] = result.Message;
        // On success the redirect opens the newly loaded profile. On failure the activity is
        // cleared.
        return RedirectToPage(new { activity = result.Loaded ? result.ProfileId : "" });
// was at line 306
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
// was at line 335
            var results = _backupService.ExportAllViews();
// was at line 337
                $"Re-exported {results.Count} view(s) to {ExportDirectory}/.";
// was at line 357
            var storage = new StorageService(_storageService.DataFolder, _passphraseCache, FileFilters);
            var export = new AllDataExportService(storage).CreateFolderExport();
// was at line 360
                $"All data exported: {export.ZipPath} ({export.FileCount} files, {export.SheetCount} workbook sheets). The unencrypted exports/ copy is excluded from backups and left untouched by restore.";
// was at line 387
        var storage = new StorageService(_storageService.DataFolder, _passphraseCache, FileFilters);
        var service = new AllDataExportService(storage);
        var bytes = service.ReadBytes(fileName);
// was at line 423
            TempData["Backup_Error"] = RemoteActionLock.Message("Recovery-key restore", "Release.1.29 backups needs Recovery Code Sheet input on this computer");
// was at line 442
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
// was at line 457
            TempData["Backup_Error"] = RecoveryKeyEntryCopy.BackupCannotOpenMessage;
// was at line 460

        return ReportRestoreOutcome(_backupService.RestoreFromDecoded(fileName, curve.Decode, confirmation));
// was at line 463
// was at line 474
        // The cached credentials are dropped whenever the restore got past the point where risks
        // would block it before a snapshot, unless the restore brought a credential back itself.
        // This runs before the success check, so a restore that fails after that point also clears
        // the cache.
        if (!outcome.RisksBlockedBeforeSnapshot && !outcome.CredentialRestored)
            CredentialLockService.ForgetCachedCredentials(fresh: true);

// was at line 490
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
// was at line 532
                RestoreOutcomeWords.Imperfectly("Restored.", imperfect);
// was at line 543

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
