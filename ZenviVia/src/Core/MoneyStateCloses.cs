/*
 * Two data shapes for monthly closes. MoneyStateCloseRecord holds one archived close with its
 * decision, notes and snapshot count. MoneyStateCloseLine holds one display line tied to a close
 * date, with a section, a sort order and a link. Every property is init-only, so instances cannot
 * change after they are built.
 */
namespace ZenviVia.Core;

public sealed class MoneyStateCloseRecord
{
    public DateTime CloseDate { get; init; }
    public string PeriodLabel { get; init; } = string.Empty;
    public DateTime ArchivedAtLocal { get; init; }
    /// <summary>
    /// Defaults to "Skipped" when no decision status is given.
    /// </summary>
    public string DecisionStatus { get; init; } = "Skipped";
    public string DecisionNote { get; init; } = string.Empty;
    public string CloseNote { get; init; } = string.Empty;
    public string CloseMark { get; init; } = string.Empty;
    public string LocalFileText { get; init; } = string.Empty;
    public int SnapshotCount { get; init; }
    public string LastImportText { get; init; } = string.Empty;
}

public sealed class MoneyStateCloseLine
{
    public DateTime CloseDate { get; init; }
    public DateTime ArchivedAtLocal { get; init; }
    public int SortOrder { get; init; }
    public string Section { get; init; } = string.Empty;
    public string Label { get; init; } = string.Empty;
    public string Text { get; init; } = string.Empty;
    public string Href { get; init; } = string.Empty;
}
