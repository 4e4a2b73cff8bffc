namespace ZenviVia.Services;

public partial class BackupService
{
    /// <summary>
    /// The locked screen's way out of an unfinished ordinary restore: restores a listed backup with
    /// its recovery key over the folder as it is. It records no safety snapshot of the half-restored
    /// folder, and the omitted files go only with the acknowledgment posted for this backup.
    /// </summary>
    public KeyedRestoreResult RecoveryRestoreWithRecoveryKey(string fileName, string typedKey, string? acknowledgedOmissions) =>
        RunKeyedTransition(() => KeyedRestoreLocked(fileName, null, typedKey, null,
            recoveryExit: true, acknowledgedOmissions: acknowledgedOmissions));
}
