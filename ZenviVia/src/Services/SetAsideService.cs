namespace ZenviVia.Services;

/// <summary>
/// Outcome of one set-aside attempt. Failure holds any exception that was caught, and
/// SnapshotLinksLeftOut defaults to empty rather than null.
/// </summary>
public sealed record SetAsideResult(
    string? SnapshotFileName,
    string FolderName,
    string FolderPath,
    IReadOnlyList<string> MovedFiles,
    Exception? Failure)
{
    /// <summary>Names of snapshots left out of the set-aside. Empty when nothing was left out.</summary>
    public IReadOnlyList<string> SnapshotLinksLeftOut { get; init; } = [];
}

/// <summary>
/// What a set-aside folder carries with it: the files that moved, and where
/// they came from and when.
/// </summary>
public sealed record SetAsideRecord(
    string FolderName,
    string FolderPath,
    DateTime SetAsideAtUtc,
    string? SnapshotFileName,
    IReadOnlyList<SetAsideKind> Kinds,
    IReadOnlyList<string> Files,
    bool TakenWithoutSnapshot = false)
{
    /// <summary>
    /// Seeded from the positional parameter so the constructor value is kept and a with expression
    /// can still change it.
    /// </summary>
    public bool TakenWithoutSnapshot { get; init; } = TakenWithoutSnapshot;

    public bool SnapshotMissing { get; init; }

    /// <summary>True when the files were set aside while the household was locked.</summary>
    public bool SetAsideWhileLocked { get; init; }

    public IReadOnlyList<int> AccountIds { get; init; } = [];

    /// <summary>Names of snapshots left out of the set-aside.</summary>
    public IReadOnlyList<string> SnapshotLinksLeftOut { get; init; } = [];
}
