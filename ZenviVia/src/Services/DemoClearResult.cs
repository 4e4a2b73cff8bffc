
namespace ZenviVia.Services;

/// <summary>
/// Outcome of clearing the demo data: the demo accounts, their transactions
/// and the uploaded demo statements.
/// </summary>
public class DemoClearResult : IDataFolderTransitionOutcome
{
    /// <summary>
    /// Success being false does not mean the folder is untouched. ChangedNothing answers that.
    /// </summary>
    public bool Success { get; set; }

    // True when the guard stopped the run before anything was deleted:
    // Deleted is 0 and the demo rows are untouched. A COMPLETED partial
    // delete is the opposite — Deleted > 0 and ChangedNothing false — and
    // /Data must clear its folder checks for that one.
    public bool ChangedNothing { get; set; }

    /// <summary>
    /// Rows removed. A 0 here together with ChangedNothing means the guard stopped the run, but a 0
    /// alone does not mean that.
    /// </summary>
    public int Deleted { get; set; }
    public string Message { get; set; } = "";

    // Name of the safety backup taken before clearing. Null when it did not
    // run; PreDemoBackupNamed is set only when it ran.
    public string? PreDemoBackupNamed { get; set; }
}
