using System.Globalization;

namespace ZenviVia.Services;

/// <summary>
/// Which months an average's honesty calls whole — every part-month sentence in the app
/// goes through this one class, so they cannot drift apart. Two kinds of month are never
/// whole: the month in progress (and any later month), and a partial first month whose
/// records do not cover its opening banking days, unless a statement period covers it.
/// </summary>
public sealed class AverageMonthBasis
{
    /// <summary>
    /// Keys compare ignoring case and hold dates with the time of day dropped, so a record at 09:00
    /// on the first banking day still counts as covering it.
    /// </summary>
    private readonly Dictionary<string, DateTime> _firstRecordByScope;
    private readonly Dictionary<string, List<(DateTime PeriodFrom, DateTime PeriodTo)>> _statementPeriodsByScope;

    public const string NoWholeMonthSentence =
        "No whole month is recorded yet, so there is no monthly average. One appears once a full month of records has closed.";

    public AverageMonthBasis(
        DateTime today,
        IReadOnlyDictionary<string, DateTime>? firstRecordByScope = null,
        IReadOnlyDictionary<string, List<(DateTime PeriodFrom, DateTime PeriodTo)>>? statementPeriodsByScope = null)
    {
        // Time of day is dropped so month comparisons below work on whole dates; CurrentMonth is
        // the first of today's month.
        Today = today.Date;
        CurrentMonth = new DateTime(Today.Year, Today.Month, 1);
        _firstRecordByScope = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        if (firstRecordByScope is not null)
            foreach (var (scope, first) in firstRecordByScope)
                _firstRecordByScope[scope] = first.Date;
        _statementPeriodsByScope = new Dictionary<string, List<(DateTime PeriodFrom, DateTime PeriodTo)>>(
            StringComparer.OrdinalIgnoreCase);
        if (statementPeriodsByScope is not null)
            foreach (var (scope, periods) in statementPeriodsByScope)
                _statementPeriodsByScope[scope] = periods
                    .Select(p => (p.PeriodFrom.Date, p.PeriodTo.Date))
                    .ToList();
    }

    /// <summary>The month's first weekday that is not an early-month bank holiday.</summary>
    public static DateTime FirstBankingDay(DateTime month)
    {
        var day = new DateTime(month.Year, month.Month, 1);
        // Walks forward from the 1st past weekends and early-month holidays; for example, a month
        // starting on a Saturday gives Monday the 3rd, unless that Monday is a holiday.
        while (day.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday || IsEarlyMonthBankHoliday(day))
            day = day.AddDays(1);
        return day;
    }

    /// <summary>
    /// Only holidays that can fall in a month's first days matter here: 1 January, 2 January when
    /// it is a Monday, and the first Monday of September.
    /// </summary>
    private static bool IsEarlyMonthBankHoliday(DateTime day)
        => (day.Month == 1 && day.Day == 1)
            || (day.Month == 1 && day.Day == 2 && day.DayOfWeek == DayOfWeek.Monday)
            || (day.Month == 9 && day.Day <= 7 && day.DayOfWeek == DayOfWeek.Monday);

    public DateTime Today { get; }

    public DateTime CurrentMonth { get; }

    /// <summary>Earliest spending record for the scope, or null with none.</summary>
    public DateTime? FirstRecordDate(string scope)
    {
        // The all scope takes the earliest first record across every scope, and it is null only
        // when no scope has a record.
        if (string.Equals(scope, CategorySummary.AllScope, StringComparison.OrdinalIgnoreCase))
            return _firstRecordByScope.Count == 0 ? null : _firstRecordByScope.Values.Min();
        return _firstRecordByScope.TryGetValue(scope, out var first) ? first : null;
    }

    /// <summary>
    /// The scope's partial first month, or null: the month whose records begin after
    /// its first banking day, so records do not cover its opening days. A statement
    /// period that covers the month makes it whole again.
    /// </summary>
    public DateTime? PartialFirstMonth(string scope)
    {
        if (FirstRecordDate(scope) is not { } first)
            return null;
        var month = new DateTime(first.Year, first.Month, 1);
        // Records starting on or before the first banking day cover the month's opening, so the
        // month counts as whole without statement evidence.
        if (first <= FirstBankingDay(month))
            return null;
        // A statement period whose start and end dates enclose the first of that month makes the
        // month whole again.
        if (StatementPeriods(scope).Any(p => p.PeriodFrom <= month && month <= p.PeriodTo))
            return null;
        return month;
    }

    /// <summary>
    /// Whether records beginning on this date leave the first month's opening banking
    /// days uncovered, so only a statement could make that month whole.
    /// </summary>
    public static bool FirstMonthNeedsStatementEvidence(DateTime firstRecord)
        => firstRecord.Date > FirstBankingDay(new DateTime(firstRecord.Year, firstRecord.Month, 1));

    private IEnumerable<(DateTime PeriodFrom, DateTime PeriodTo)> StatementPeriods(string scope)
    {
        if (!string.Equals(scope, CategorySummary.AllScope, StringComparison.OrdinalIgnoreCase))
            return _statementPeriodsByScope.TryGetValue(scope, out var periods)
                ? periods
                : Enumerable.Empty<(DateTime, DateTime)>();
        // For the all scope, any scope's statement periods can make the partial first month whole.
        return _statementPeriodsByScope.Values.SelectMany(p => p);
    }

    /// <summary>The month is in progress until its last day has passed.</summary>
    public bool IsInProgress(DateTime month)
        => month >= CurrentMonth;

    /// <summary>Complete and whole — the only months an average may count.</summary>
    public bool IsWhole(DateTime month, string scope)
    {
        var start = new DateTime(month.Year, month.Month, 1);
        // The current month and any later month are never whole, whatever the records show.
        if (start >= CurrentMonth)
            return false; // still in progress
        // Only the single partial first month is left out for history; every earlier closed month
        // counts as whole.
        return PartialFirstMonth(scope) is not { } partial || start != partial;
    }

    /// <summary>Months the averages may count, oldest to newest.</summary>
    public List<DateTime> WholeMonths(IEnumerable<DateTime> months, string scope)
        => months.Where(month => IsWhole(month, scope)).Distinct().OrderBy(month => month).ToList();

    /// <summary>Months of the scope's history the averages leave out, oldest to newest.</summary>
    public List<DateTime> PartMonths(IEnumerable<DateTime> months, string scope)
        => months.Where(month => !IsWhole(month, scope)).Distinct().OrderBy(month => month).ToList();

    /// <summary>
    /// Why a part-month is shown alongside the averages — "in progress", "records start
    /// ...", "not reached yet" — or null for a whole month.
    /// </summary>
    public string? PartMonthReason(DateTime month, string scope)
    {
        if (IsWhole(month, scope))
            return null;
        // A month that is not whole and not in progress can only be the partial first month, so a
        // first record date exists on the line below.
        if (IsInProgress(month))
            return month == CurrentMonth ? "in progress" : "not reached yet";
        var first = FirstRecordDate(scope)!.Value;
        return "records start " + first.ToString("MMM d", CultureInfo.InvariantCulture);
    }

    /// <summary>"leaves out Feb 2026 (records start Feb 11) and Apr 2026 (in progress)."</summary>
    public string LeftOutSentence(IEnumerable<DateTime> months, string scope)
    {
        var labels = PartMonths(months, scope).Select(month
            => month.ToString("MMM yyyy", CultureInfo.InvariantCulture) + " (" + PartMonthReason(month, scope) + ")").ToList();
        // An empty string, not a sentence, when nothing is left out, so callers can skip showing
        // it.
        if (labels.Count == 0)
            return "";
        // Joins labels as "A", "A and B", or "A, B and C".
        var list = labels.Count == 1
            ? labels[0]
            : string.Join(", ", labels.Take(labels.Count - 1)) + " and " + labels[^1];
        return "Averages count whole months only, so they leave out " + list + ".";
    }
}
