using ZenviVia.FinanceCore;

namespace ZenviVia.Services;

/// <summary>The per-user weekly cadence for the digest and bill-reminder emails, evaluated on the
/// user's local clock at or after the send hour. The digest goes out on the user's local Sunday or
/// Monday, at most once per <see cref="MinDaysBetweenDigests"/> days. The bill reminder goes out once
/// per Sunday–Saturday week. Pure date math: the caller supplies "local now".</summary>
public static class WeeklySendSchedule
{
    /// <summary>Send hour in the user's local clock.</summary>
    public const int SendHourLocal = 9;

    /// <summary>The minimum spacing, in days, between two digests to the same user.</summary>
    public const int MinDaysBetweenDigests = 6;

    /// <summary>The Sunday on which the Sunday–Saturday week of <paramref name="date"/> starts.</summary>
    public static DateTime WeekStart(DateTime date) => date.Date.AddDays(-(int)date.DayOfWeek);

    /// <summary>Which emails are owed right now. Before the send hour the plan is empty.
    /// <paramref name="digestSentFallback"/> and <paramref name="billsHandledFallback"/> are checked
    /// alongside the dates recorded in the preferences.</summary>
    public static SendPlan Plan(AppPreferences prefs, DateTime now, string? digestSentFallback = null, string? billsHandledFallback = null)
    {
        // Before 9:00 local time nothing is owed, so a run at 08:59 returns an empty plan and a
        // later run the same day can still send.
        if (now.Hour < SendHourLocal) return default;
        // The six-day spacing lets a Monday send follow the previous Sunday's never, yet a Sunday
        // send follows the prior Monday's: Monday to Sunday is six days, which is not fewer than
        // six.
        bool digest = prefs.WeeklyDigestEmailEnabled
            && (now.DayOfWeek == DayOfWeek.Sunday || now.DayOfWeek == DayOfWeek.Monday)
            && !RecordedWithin(prefs.LastWeeklyDigestSentDate, now, MinDaysBetweenDigests)
            && !RecordedWithin(digestSentFallback, now, MinDaysBetweenDigests);
        // Either recorded date, the preference or the fallback, marks the current Sunday–Saturday
        // week as handled; an unparseable date counts as not handled.
        bool bills = prefs.BillReminderEmailEnabled
            && !HandledThisWeek(prefs.LastBillReminderHandledDate, now)
            && !HandledThisWeek(billsHandledFallback, now);
        return new SendPlan(digest, bills);
    }

    /// <summary>True when the date parses and lies fewer than <paramref name="days"/> days before
    /// <paramref name="now"/>.</summary>
    private static bool RecordedWithin(string? isoDate, DateTime now, int days)
        => TryParseIso(isoDate, out var d) && (now.Date - d.Date).TotalDays < days;

    /// <summary>
    /// A date later than today does not count as handled, so a future-dated record never suppresses
    /// this week's reminder.
    /// </summary>
    private static bool HandledThisWeek(string? isoDate, DateTime now)
        => TryParseIso(isoDate, out var d) && d.Date >= WeekStart(now) && d.Date <= now.Date;

    /// <summary>
    /// Only the exact yyyy-MM-dd form parses; null, empty or any other layout yields false and is
    /// treated as no record.
    /// </summary>
    private static bool TryParseIso(string? s, out DateTime d) =>
        DateTime.TryParseExact(s, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out d);

    /// <summary>Which emails a run should send.</summary>
    public readonly record struct SendPlan(bool Digest, bool Bills)
    {
        public bool Any => Digest || Bills;
    }
}
