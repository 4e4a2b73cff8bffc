using System.Linq;

namespace ZenviVia.Core;

public static class RecurringInvoiceCadence
{
    public const string Weekly = "Weekly";
    public const string Monthly = "Monthly";
    public const string Quarterly = "Quarterly";
    public const string Yearly = "Yearly";

    /// <summary>
    /// Weekly, Monthly, Quarterly and Yearly are the supported cadences.
    /// Unknown values fall back to Monthly rather than throwing, so a
    /// bad template value cannot stop the rest of the saved schedule loading.
    /// </summary>
    public static string Normalize(string? cadence)
        => Canonical(cadence, Weekly, Monthly, Quarterly, Yearly) ?? Monthly;

    /// <summary>
    /// Works on the date part only, so any time of day is dropped.
    /// </summary>
    public static DateTime Advance(DateTime issueDate, string? cadence) => Normalize(cadence) switch
    {
        Weekly => issueDate.Date.AddDays(7),
        Quarterly => issueDate.Date.AddMonths(3),
        Yearly => issueDate.Date.AddYears(1),
        _ => issueDate.Date.AddMonths(1)
    };

    /// <summary>
    /// Advances a schedule keeping the original anchor day, so a schedule
    /// started on the 31st lands on month-end in short months rather than
    /// drifting (31 January → 28 February → 31 March, not 28 March).
    /// </summary>
    public static DateTime Advance(DateTime issueDate, string? cadence, int anchorDay)
    {
        var raw = Advance(issueDate, cadence);
        // Weekly schedules ignore the anchor day.
        if (Normalize(cadence) == Weekly) return raw;
        // Clamps to the target month's length. An anchor of 31 landing in April gives the 30th,
        // and an anchor below 1 gives the 1st.
        var day = Math.Clamp(anchorDay, 1, DateTime.DaysInMonth(raw.Year, raw.Month));
        return new DateTime(raw.Year, raw.Month, day);
    }

    public static string Label(string? cadence) => Normalize(cadence) switch
    {
        Weekly => Weekly,
        Quarterly => Quarterly,
        Yearly => Yearly,
        _ => Monthly
    };

    private static string? Canonical(string? value, params string[] allowed)
    {
        // Input is trimmed and matched without regard to case, and the canonical spelling is
        // returned. No match gives null.
        var trimmed = (value ?? "").Trim();
        return allowed.FirstOrDefault(s => string.Equals(s, trimmed, StringComparison.OrdinalIgnoreCase));
    }
}
