using System.Collections.Generic;

namespace ZenviVia.Services;

/// <summary>
/// Outcome of loading the bundled demo data into the data folder.
/// </summary>
public class DemoLoadResult : IDataFolderTransitionOutcome
{
    /// <summary>
    /// As with clearing, a failed load can still have changed the folder, so read ChangedNothing
    /// before relying on it.
    /// </summary>
    public bool Success { get; set; }

    // True when the guard stopped the run before anything was copied. In that
    // case the folder is exactly as it was and /Data may keep its own folder
    // checks. A failure that happens after copying started is the opposite:
    // ChangedNothing is false, so the caller must treat the folder as
    // possibly changed.
    public bool ChangedNothing { get; set; }

    /// <summary>
    /// File counts for this run. A nonzero Copied means the folder changed even if Success is
    /// false.
    /// </summary>
    public int Copied { get; set; }
    public int Skipped { get; set; }
    public string Message { get; set; } = "";

    // The anchor date the bundled history was aligned to.
    // Null when no history was aligned this run.
    public DateTime? ChronologyAnchorDate { get; set; }

    // The month the load aligned through. Null with ChronologyAnchorDate.
    public DateTime? AlignedThrough { get; set; }

    // Whole days shifted and the number of values that moved.
    public int ChronologyShiftDays { get; set; }
    /// <summary>
    /// Stays 0 together with ChronologyShiftDays when no history was aligned.
    /// </summary>
    public int ChronologyValuesShifted { get; set; }

    public bool RefusedOverLinks { get; set; }

    public List<string> Errors { get; set; } = new();
}
