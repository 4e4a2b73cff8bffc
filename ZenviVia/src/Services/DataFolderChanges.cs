namespace ZenviVia.Services;

/// <summary>
/// The identity of the data folder's contents the moment a multi-step
/// decision was made: the folder's path, and the ticket of its most recent
/// successful restore (empty when it has never been restored). Equality is
/// computed by the language from the fields, so a page can never disagree
/// with the check made at the moment of an action.
/// </summary>
public readonly record struct DataFolderGeneration(string Folder, string Stamp);

/// <summary>
/// Thrown when the data folder's contents were replaced while an export was
/// being built, so nothing half-read is handed out.
/// </summary>
public sealed class DataFolderChangedDuringBuildException : InvalidOperationException
{
    /// <summary>
    /// The message is shown directly to the user, so it is written as plain advice.
    /// </summary>
    public DataFolderChangedDuringBuildException(string message) : base(message)
    {
    }

    /// <summary>
    /// Both factories start with "Nothing was exported." so the user knows no partial file went
    /// out.
    /// </summary>
    public static DataFolderChangedDuringBuildException ReplacedTwice() =>
        new("Nothing was exported. The files in this data folder were replaced twice while BrimeMex was reading them, by a restore or by example data being loaded or cleared, so the result would have mixed two versions of your data. Try again once that has finished.");

    /// <summary>
    /// Sends the user to /RecoverAccounts, because balances stay closed until a restore finishes
    /// cleanly.
    /// </summary>
    public static DataFolderChangedDuringBuildException RestoreDidNotFinish() =>
        new("Nothing was exported. A restore in this data folder did not finish, so BrimeMex is keeping balances and totals closed until a restore finishes cleanly. Open /RecoverAccounts to see what happened.");
}

/// <summary>
/// Implemented by every outcome of a two-step action that re-creates the
/// folder's contents — a restore or a sample load. The /Data surface reads
/// this to decide, from the outcome BEFORE anything is discarded, whether
/// the data folder is still exactly what the admin saw.
/// </summary>
public interface IDataFolderTransitionOutcome
{
    // A file-system race during the stage-and-swap is reported as a failed
    // outcome rather than thrown by these services, so "the transition ended
    // somewhere the folder still is" is not the same as Success.
    bool Success { get; }

    // The guard stopped work before any folder changed, so the folder is
    // exactly what it was before the call.
    bool ChangedNothing { get; }
}
