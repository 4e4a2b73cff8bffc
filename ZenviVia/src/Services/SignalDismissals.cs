namespace ZenviVia.Services;

/// <summary>
/// A short-term snooze for an advisor read. The stable recurrence key lets us
/// hide the same unresolved condition without suppressing a new instance of a
/// monthly Bills read.
/// </summary>
public class SignalDismissalRecord
{
    public string DismissalKey { get; set; } = "";
    public string RecurrenceKey { get; set; } = "";
    public string DismissalScope { get; set; } = "condition";
    public string Status { get; set; } = "snoozed";
    public DateTime DismissedAt { get; set; }
    public DateTime? SnoozeUntil { get; set; }

    /// <summary>
    /// This is a shallow copy. Every field is a string, DateTime or nullable DateTime, so the copy
    /// shares nothing that can be mutated.
    /// </summary>
    public SignalDismissalRecord Clone() => (SignalDismissalRecord)MemberwiseClone();
}

public class SignalDismissalSummary
{
    public int HiddenCount { get; set; }
    public IReadOnlyList<SignalDismissalNotice> Items { get; set; } = [];
    /// <summary>
    /// This counts hidden signals beyond the listed items and is never negative. For example, 7
    /// hidden with 5 listed gives 2.
    /// </summary>
    public int HiddenOverflowCount => Math.Max(0, HiddenCount - Items.Count);
    /// <summary>
    /// The earliest snooze end among listed items, with time of day dropped. It is null when no
    /// listed item has a snooze end.
    /// </summary>
    public DateTime? NextReturnDate => Items
        .Where(i => i.SnoozeUntil.HasValue)
        .Select(i => i.SnoozeUntil!.Value.Date)
        .OrderBy(d => d).Cast<DateTime?>().FirstOrDefault();
    /// <summary>
    /// Both counts must be positive, so a positive HiddenCount with an empty Items list shows
    /// nothing.
    /// </summary>
    public bool HasItems => HiddenCount > 0 && Items.Count > 0;
}

public class SignalDismissalNotice
{
    public string DismissalKey { get; set; } = "";
    public string RecurrenceKey { get; set; } = "";
    public string DismissalScope { get; set; } = "condition";
    public string Room { get; set; } = "";
    public string Title { get; set; } = "";
    public string Status { get; set; } = "snoozed";
    public DateTime? SnoozeUntil { get; set; }
}
