namespace ZenviVia.Services;

/// <summary>
/// What a desktop reminder counts, and what it says about those bills.
/// </summary>
/// <remarks>
/// Kept free of the clock, the notifier, and the settings file. Bills are recognised with
/// <see cref="BillWeekPlanner.IsBill"/>, so the number that reaches the window matches what
/// the Calendar shows rather than a separate copy of its criteria that could drift.
/// </remarks>
public static class DesktopBillReminderPlan
{
    /// <summary>The first local hour a reminder is eligible to be handed over.</summary>
    public const int ShowHourLocal = 9;

    /// <summary>The title of the notice, the same on every day so it is recognisable as one notice each morning.</summary>
    public const string Title = "Bills due soon";

    /// <summary>
    /// Bills falling due today and the day after, counted over <paramref name="events"/>.
    /// </summary>
    public static DueCount Count(IEnumerable<CalendarEvent> events, DateTime today)
    {
        var day = today.Date;
        var tomorrow = day.AddDays(1);
        int todayCount = 0, tomorrowCount = 0;
        foreach (var ev in events)
        {
            // The bill rule is shared with the Calendar so the counts agree with it. Comparing
            // only the date part drops the time of day.
            if (!BillWeekPlanner.IsBill(ev)) continue;
            if (ev.Date.Date == day) todayCount++;
            else if (ev.Date.Date == tomorrow) tomorrowCount++;
        }
        return new DueCount(todayCount, tomorrowCount);
    }

    /// <summary>One line for the notice: short, names the count, no amounts, no account names.</summary>
    public static string Body(DueCount due)
    {
        // The count is written in the invariant culture, so the digits look the same whatever the
        // machine's locale.
        string Bills(int n) => n == 1 ? "1 bill" : n.ToString(System.Globalization.CultureInfo.InvariantCulture) + " bills";
        string Verb(int n) => n == 1 ? "is" : "are";

        string when;
        // The second count has no noun or verb of its own. With 2 today and 1 tomorrow the notice
        // reads "2 bills on your Calendar are due today and 1 tomorrow."
        if (due.Today > 0 && due.Tomorrow > 0)
            when = $"{Bills(due.Today)} on your Calendar {Verb(due.Today)} due today and {due.Tomorrow.ToString(System.Globalization.CultureInfo.InvariantCulture)} tomorrow.";
        else if (due.Today > 0)
            when = $"{Bills(due.Today)} on your Calendar {Verb(due.Today)} due today.";
        else
            when = $"{Bills(due.Tomorrow)} on your Calendar {Verb(due.Tomorrow)} due tomorrow.";

        return when + " Open BrimeMex to see which.";
    }

    /// <summary>How many bills fall due today and the day after, as the notice words it.</summary>
    public readonly record struct DueCount(int Today, int Tomorrow)
    {
        public bool Any => Today > 0 || Tomorrow > 0;
    }
}
