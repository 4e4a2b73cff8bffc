using ZenviVia.Services;

namespace ZenviVia.Core;

/// <summary>
/// One line of the net worth tie-out.
/// </summary>
public sealed record NetWorthTieOutLine
{
    public required string Label { get; init; }

    public required TieOutGroup Group { get; init; }

    /// <summary>
    /// Sign already applied: a liability carries a negative value here so the lines sum straight to
    /// net worth.
    /// </summary>
    public required decimal Signed { get; init; }

    public required bool IsLiability { get; init; }

    public string Detail { get; init; } = "";

    public string Source { get; init; } = "";

    /// <summary>
    /// Null when no dated reading exists, which goes with MissingReading.
    /// </summary>
    public DateTime? AsOf { get; init; }

    /// <summary>
    /// The account has no loaded reading.
    /// </summary>
    public bool MissingReading { get; init; }
}
