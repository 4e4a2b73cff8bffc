namespace ZenviVia.Services;

/// <summary>What the Backups page asks of the backup service.</summary>
public interface IBackupService
{
    string BackupDirectory { get; }
    bool AutoBackupOnStartup { get; }
    /// <summary>The least time between two startup backups.</summary>
    TimeSpan AutoBackupThrottle { get; }
    void EnsurePublicBackupFolders();
    IReadOnlyList<BackupInfo> List();
    BackupResult BackupNow();
    void SetAutoBackupOnStartup(bool enabled);
    byte[]? ReadBytes(string fileName);
    bool BackupUsesPassphrase(string fileName);
    RestoreResult RestoreFrom(string fileName, bool confirmed, string confirmation);
    RestoreResult CleanRestoreFrom(string fileName, string? backupPassphrase, string? acknowledgedOmissions);
    RestoreResult RestoreWithRecoveryKey(string fileName, string keyText, string confirmation);
    BackupRecoveryKeyOffer? RecoveryKeyOfferFor(string fileName);
    IReadOnlyList<(BackupInfo, string)> BackupsWithARecoveryKey();
}

public partial class BackupService : IBackupService
{
    bool IBackupService.AutoBackupOnStartup => _preferences?.Get().AutoBackupOnStartup ?? false;

    TimeSpan IBackupService.AutoBackupThrottle => TimeSpan.FromHours(Math.Max(0, _preferences?.Get().AutoBackupMinHoursBetween ?? 0));

    void IBackupService.EnsurePublicBackupFolders() => Directory.CreateDirectory(BackupDirectory);

    IReadOnlyList<BackupInfo> IBackupService.List() => ListBackups();

    void IBackupService.SetAutoBackupOnStartup(bool enabled) => _preferences?.Update(p => p.AutoBackupOnStartup = enabled);

    /// <summary>A backup made on demand; nothing to back up when the data folder holds no file yet.</summary>
    BackupResult IBackupService.BackupNow()
    {
        if (!Directory.Exists(_data.DataFolder) || !Directory.EnumerateFiles(_data.DataFolder).Any())
            return new BackupResult { Outcome = BackupOutcome.NothingToBack };
        try
        {
            return CreateBackup();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            _log.LogWarning(ex, "Backup now failed");
            return new BackupResult { Outcome = BackupOutcome.Failed, ErrorMessage = ex.Message };
        }
    }

    byte[]? IBackupService.ReadBytes(string fileName)
    {
        if (!IsBackupFileName(fileName)) return null;
        var path = ContainedBackupPath(fileName);
        return File.Exists(path) ? File.ReadAllBytes(path) : null;
    }

    /// <summary>An overlay restore: a safety snapshot first, then the backup's files over the live ones.</summary>
    RestoreResult IBackupService.RestoreFrom(string fileName, bool confirmed, string confirmation) =>
        Restoring(fileName, RestoreMode.Overlay, () => RestoreFromBackup(fileName, RestoreMode.Overlay));

    RestoreResult IBackupService.CleanRestoreFrom(string fileName, string? backupPassphrase, string? acknowledgedOmissions) =>
        Restoring(fileName, RestoreMode.Clean, () => RestoreFromBackup(fileName, RestoreMode.Clean,
            backupPassphrase: string.IsNullOrEmpty(backupPassphrase) ? null : backupPassphrase, acknowledgedOmissions: acknowledgedOmissions));

    /// <summary>A Clean Restore of a backup this computer can't open, with the recovery key typed for it.</summary>
    RestoreResult IBackupService.RestoreWithRecoveryKey(string fileName, string keyText, string confirmation)
    {
        if (!string.Equals(confirmation?.Trim(), "CLEAN RESTORE", StringComparison.Ordinal))
            return RestoreResult.Failed(fileName, RestoreMode.Clean, "Type CLEAN RESTORE to confirm.");
        return Restoring(fileName, RestoreMode.Clean, () =>
        {
            var keyed = RunKeyedTransition(() => KeyedRestoreLocked(fileName, null, keyText ?? "", null));
            return keyed.Outcome is KeyedRestoreOutcome.Restored or KeyedRestoreOutcome.RestoredSessionOnly
                ? new RestoreResult { RestoredFrom = fileName, Mode = RestoreMode.Clean, FilesRestored = keyed.FilesRestored, SafetyBackupFileName = keyed.SafetyBackupFileName, OmittedFiles = keyed.OmittedFiles }
                : RestoreResult.Failed(fileName, RestoreMode.Clean, $"the recovery key did not open this backup ({keyed.Outcome}).");
        });
    }

    /// <summary>Runs a restore, turning the reasons it stops into a failed result the page can show.</summary>
    private RestoreResult Restoring(string fileName, RestoreMode mode, Func<RestoreResult> restore)
    {
        try
        {
            return restore();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException or InvalidDataException)
        {
            _log.LogWarning(ex, "Restore from {File} stopped", fileName);
            return RestoreResult.Failed(fileName, mode, ex.Message);
        }
    }

    /// <summary>The refusal for a backup that conflicts with what the folder's restore began with.</summary>
    public static string ArchiveConflictRefusal(string conflict, bool forAnotherFolder) =>
        $"That backup holds {conflict} so it wasn't restored"
        + (forAnotherFolder ? " into the other data folder." : " here.");

    /// <summary>The refusal for a backup whose completeness could not be proven.</summary>
    public static string UnprovenArchiveRefusal(string unproven, bool forAnotherFolder) =>
        $"BrimeMex couldn't prove that backup is complete ({unproven}), so it wasn't restored"
        + (forAnotherFolder ? " into the other data folder." : " here.");

    /// <summary>
    /// The note about links a backup left out, from its archive comment; null when it recorded none.
    /// </summary>
    public static LinksLeftOutNote? LinksLeftOutOf(string zipPath)
    {
        var record = ReadLinksLeftOut(zipPath);
        return record.State switch
        {
            LinksLeftOutState.Recorded when record.Count > 0 => new LinksLeftOutNote(Path.GetFileName(zipPath), record.Links, 0),
            LinksLeftOutState.Unreadable => new LinksLeftOutNote(Path.GetFileName(zipPath), Array.Empty<string>(), 0, NewestUnreadable: true),
            _ => null
        };
    }
}
