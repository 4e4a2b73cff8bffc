namespace ZenviVia.Services;

/// The cycles a recurring charge can have.
public static class RecurrenceFrequency
{
    public const string Weekly = "Weekly";
    public const string Biweekly = "Biweekly";
    public const string Monthly = "Monthly";
    public const string Bimonthly = "Bimonthly";
    public const string Quarterly = "Quarterly";
    public const string Semiannual = "Semiannual";
    public const string Annual = "Annual";

    /// Maps free text onto a cycle. Anything unrecognised becomes null.
    public static string? Normalize(string? text)
    {
        // Letters and digits only, so spelling variants all reduce to one word.
        var key = new string((text ?? "").ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
        // Hyphens and spaces are already gone, so "Bi-weekly" and "every 2 weeks" reach the same
        // arms as "biweekly" and "every2weeks". Here "Bimonthly" means every two months.
        return key switch
        {
            "weekly" or "everyweek" or "onceaweek" => Weekly,
            "biweekly" or "fortnightly" or "every2weeks" or "everyotherweek" or "everytwoweeks" => Biweekly,
            "monthly" or "everymonth" or "onceamonth" => Monthly,
            "bimonthly" or "everytwomonths" or "everyothermonth" or "every2months" => Bimonthly,
            "quarterly" or "every3months" or "everythreemonths" => Quarterly,
            "biannual" or "twiceyearly" or "everysixmonths" or "semiannual" or "biannually" or "halfyearly" or "twiceayear" or "semiannually" or "every6months" => Semiannual,
            "annual" or "yearly" or "everyyear" or "onceayear" or "annually" or "every12months" => Annual,
            _ => null
        };
    }

    /// How many of these charges occur in a year, for annualising a charge.
    public static decimal PerYear(string? text) => Normalize(text) switch
    {
        Weekly => 52m,
        Biweekly => 26m,
        Bimonthly => 6m,
        Quarterly => 4m,
        Semiannual => 2m,
        Annual => 1m,
        _ => 12m
    };

    /// How many months lie between two charges; one for anything that is not a multi-month cycle.
    public static int MonthsBetween(string? text) => Normalize(text) switch
    {
        Bimonthly => 2,
        Quarterly => 3,
        Semiannual => 6,
        Annual => 12,
        _ => 1
    };

    /// The interval in days for a week or a fortnight; zero for any other cycle.
    public static int DaysBetween(string? text) => Normalize(text) switch
    {
        Biweekly => 14,
        Weekly => 7,
        _ => 0
    };

    /// Spreads a charge evenly over the months between its charges — a quarterly charge counts a third
    /// per month, an annual one a twelfth.
    public static decimal MonthlyEquivalent(decimal amount, string? text) => Normalize(text) switch
    {
        Weekly => amount * 52m / 12m,
        Biweekly => amount * 26m / 12m,
        Bimonthly => amount / 2m,
        Quarterly => amount / 3m,
        Semiannual => amount / 6m,
        Annual => amount / 12m,
        _ => amount
    };

    /// The cost of a charge over one year.
    public static decimal AnnualEquivalent(decimal amount, string? text) => amount * PerYear(text);

    /// Infers the cycle from the dates a charge occurred on. Returns null unless the charges are
    /// evenly spaced and the spacing names a cycle.
    public static string? FromChargeDates(IEnumerable<DateTime> dates)
    {
        // Times of day are dropped, so two charges on one day count as a duplicate.
        var ordered = dates.Select(d => d.Date).OrderBy(d => d).ToList();
        var distinct = ordered.Distinct().ToList();
        // A date that occurs twice gives no answer.
        if (distinct.Count != ordered.Count) return null;
        // At least two dates are needed to measure a gap.
        if (distinct.Count < 2) return null;
        // The median gap picks the candidate cycle.
        var gaps = distinct.Zip(distinct.Skip(1), (a, b) => (b - a).TotalDays).OrderBy(g => g).ToList();
        // With an even count this takes the upper of the two middle gaps. Gaps 28, 30, 31 and 90
        // give 31, which is Monthly.
        var spread = gaps[gaps.Count / 2];
        // The bands leave no holes. A spread over 450 days still picks Annual, but then fails the
        // checks below.
        var (cycle, minimum, maximum) = spread switch
        {
            <= 10 => (Weekly, 4d, 10d),
            <= 20 => (Biweekly, 11d, 20d),
            <= 45 => (Monthly, 21d, 45d),
            <= 75 => (Bimonthly, 46d, 75d),
            <= 135 => (Quarterly, 76d, 135d),
            <= 270 => (Semiannual, 136d, 270d),
            _ => (Annual, 271d, 450d)
        };
        // This is the average gap over the whole span. Jan 1, Feb 1 and Mar 1 give 59 / 2 = 29.5
        // days, inside the Monthly band.
        var stride = (distinct[^1] - distinct[0]).TotalDays / gaps.Count;
        var consistent = gaps.Count(gap => gap >= minimum && gap <= maximum);
        // At least 80% of the gaps must sit inside the band. That means both of two gaps, or four
        // of five.
        if (stride < minimum || stride > maximum || consistent < gaps.Count * 0.8) return null;
        if (cycle is Weekly or Biweekly)
        {
            // Weekly and biweekly charges must land every 7 or 14 days from the first date,
            // within two days.
            double period = cycle == Weekly ? 7 : 14;
            // This is the distance to the nearest whole multiple of the period. A charge 15 days
            // after the first is 1 day off the second week, so it passes.
            if (distinct.Skip(1).Count(date => { var offset = (date - distinct[0]).TotalDays; return Math.Abs(offset - Math.Round(offset / period) * period) <= 2; })
                < gaps.Count * 0.8) return null;
        }
        else
        {
            // Every other cycle is anchored to the calendar: the dates must sit near the first
            // date plus a whole number of the cycle's months.
            int periodMonths = MonthsBetween(cycle);
            if (distinct.Skip(1).Count(date => IsNearCalendarCycle(distinct[0], date, periodMonths))
                < gaps.Count * 0.8) return null;
        }
        return cycle;
    }

    /// Whether a charge date lands within a week of the anchored calendar cycle — the first charge
    /// plus a whole number of the cycle's months. The occurrences on either side of the elapsed
    /// count are tried as well.
    private static bool IsNearCalendarCycle(DateTime first, DateTime date, int periodMonths)
    {
        // Whole cycles elapsed, counted by calendar month and truncated. The cycle on either side
        // is tried too, because month-end clamping and the seven-day window can push a date across
        // a month boundary.
        var elapsed = ((date.Year - first.Year) * 12 + date.Month - first.Month) / periodMonths;
        for (int idx = Math.Max(0, elapsed - 1); idx <= elapsed + 1; idx++)
        {
            int monthSpan = idx * periodMonths;
            // The month index counts from January of year 1. 9999 * 12 is the first month past
            // year 9999, where AddMonths would throw.
            int calendarMonth = (first.Year - 1) * 12 + first.Month - 1 + monthSpan;
            // Keeps the shifted date inside the range DateTime can hold.
            if (calendarMonth >= 9999 * 12) continue;
            if (Math.Abs((date - first.AddMonths(monthSpan)).TotalDays) <= 7) return true;
        }
        return false;
    }

    public static IReadOnlyList<string> Cycles { get; } =
        [Weekly, Biweekly, Monthly, Bimonthly, Quarterly, Semiannual, Annual];
}
