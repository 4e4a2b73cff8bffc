/*
 * Builds the status text shown after loading or clearing the example household. LoadFailed and
 * ClearFailed read a DataFolderTransitionProgress and pick one message by testing, in order,
 * whether the transition started, whether a safety backup exists and, for loading only, whether a
 * backup was attempted. Most messages are built by concatenation, so the appended pieces (the
 * retry sentences and the backup notes) begin with a space. When no case fits, the fallback
 * message comes from the caller.
 */
using ZenviVia.Services;

namespace ZenviVia.Pages;

public static class ExampleHouseholdTransitionCopy
{
    /// <summary>
    /// Starts with a space so it can follow a sentence that already ends with a period.
    /// </summary>
    public const string LoadRetry = " Check the data folder's free space and permissions, then try again.";
    public const string ClearRetry = " Wait for any other BrimeMex window to finish, check the data folder's free space and permissions, then try again.";

    /// <summary>
    /// The clearing flag only switches the middle sentence between "not cleared, none removed" and
    /// "not loaded, none replaced".
    /// </summary>
    public static string SnapshotPathNotRepresentable(
        BackupPathNotRepresentableException reason,
        bool clearing) =>
        $"BrimeMex couldn't save a complete safety snapshot because {reason.DisplayName} cannot be represented safely in a backup. " +
        (clearing
            ? "The example household was not cleared, and none of its files were removed. "
            : "The example household was not loaded, and none of your files were replaced. ") +
        "Rename that file or folder in your data folder, then try again. " +
        "Your existing backups are still available.";

    /// <summary>
    /// Returns an empty string when there is no snapshot, so callers can append the result without
    /// checking for null.
    /// </summary>
    public static string LoadBackupNote(BackupResult snapshot) =>
        snapshot is null
            ? ""
            : $" Your existing data was backed up first ({snapshot.FileName}); you can restore it from Backups, which keeps the newest 30 backups." +
              BackupService.LinksLeftOutSentence(snapshot.FileName, snapshot.LinksLeftOut);

    public static string ClearBackupNote(BackupResult zip) =>
        zip is null
            ? ""
            : $" Your folder as you left it, example included, was zipped first ({zip.FileName}); you can restore it from Backups, which keeps the newest 30 backups." +
              BackupService.LinksLeftOutSentence(zip.FileName, zip.LinksLeftOut);

    /// <summary>
    /// TransitionStarted is checked first because once files may have been replaced, that warning
    /// matters more than whether a backup was made. A backup that exists but a transition that
    /// never started gives the "none replaced" message.
    /// </summary>
    public static string LoadFailed(DataFolderTransitionProgress progress, string couldNotProtect)
    {
        var snapshot = progress.SafetyBackup;
        if (progress.TransitionStarted)
            return "BrimeMex couldn't finish loading the example household, so some of your files may already have been replaced." +
                LoadBackupNote(snapshot) + LoadRetry;
        if (snapshot is not null)
            return "Your existing data was backed up first (" + snapshot.FileName +
                "), but BrimeMex couldn't start loading the example household, so none of your files were replaced." +
                BackupService.LinksLeftOutSentence(snapshot.FileName, snapshot.LinksLeftOut) + LoadRetry;
        // No backup and no attempt to make one gives a generic message. An attempt that produced
        // no backup falls through to the caller's couldNotProtect text.
        if (!progress.SafetyBackupAttempted)
            return "BrimeMex couldn't load the example household, and none of your files were replaced. " +
                "If this continues, check the data folder's free space and permissions.";
        return couldNotProtect;
    }

    /// <summary>
    /// Unlike LoadFailed, this does not check whether a backup was attempted, so any failure before
    /// the start that has no zip returns couldNotZip.
    /// </summary>
    public static string ClearFailed(DataFolderTransitionProgress progress, string couldNotZip)
    {
        var zip = progress.SafetyBackup;
        if (progress.TransitionStarted)
            return "BrimeMex couldn't finish clearing the example household, so some of its files may already have been removed." +
                ClearBackupNote(zip) + ClearRetry;
        if (zip is not null)
            return "Your folder as you left it, example included, was zipped first (" + zip.FileName +
                "), but BrimeMex couldn't start clearing the example household, so none of its files were removed." +
                BackupService.LinksLeftOutSentence(zip.FileName, zip.LinksLeftOut) + ClearRetry;
        return couldNotZip;
    }
}
