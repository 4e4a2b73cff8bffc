using System.Globalization;

namespace ZenviVia.Core;

/// <summary>
/// The US-style culture the process formats money, percentages and dates with, built on the
/// invariant culture so output does not depend on the host's locale data.
/// </summary>
public static class UsCulture
{
    /// <summary>
    /// Built once and read-only, so every thread can share this one instance.
    /// </summary>
    public static CultureInfo Instance { get; } = Build();

    /// <summary>Makes <see cref="Instance"/> the default culture of every thread.</summary>
    public static void ApplyAsProcessDefault()
    {
        CultureInfo.DefaultThreadCurrentCulture = Instance;
        CultureInfo.DefaultThreadCurrentUICulture = Instance;
    }

    public static CultureInfo Build()
    {
        // Cloned from the invariant culture so the result never depends on the host's locale data,
        // and so changing it leaves the shared invariant instance untouched.
        var culture = (CultureInfo)CultureInfo.InvariantCulture.Clone();
        var numbers = culture.NumberFormat;
        numbers.CurrencySymbol = "$";
        // Pattern 1 places the percent sign right after the number with no space, as in "12%" and
        // "-12%".
        numbers.PercentPositivePattern = 1;
        numbers.PercentNegativePattern = 1;
        numbers.PositiveInfinitySymbol = "∞";
        numbers.NegativeInfinitySymbol = "-∞";
        var dates = culture.DateTimeFormat;
        dates.ShortDatePattern = "M/d/yyyy";
        dates.LongDatePattern = "dddd, MMMM d, yyyy";
        dates.ShortTimePattern = "h:mm tt";
        dates.LongTimePattern = "h:mm:ss tt";
        dates.MonthDayPattern = "MMMM d";
        dates.YearMonthPattern = "MMMM yyyy";
        dates.ShortestDayNames = new[] { "S", "M", "T", "W", "T", "F", "S" };
        dates.FullDateTimePattern = "dddd, MMMM d, yyyy h:mm:ss tt";
        // Read-only, so callers cannot change the process-wide default after it is applied.
        return CultureInfo.ReadOnly(culture);
    }

    /// <summary>
    /// The host's en-US culture with the same number conventions and plain spaces in its time
    /// patterns.
    /// </summary>
    public static CultureInfo HostEnUs()
    {
        // False ignores the user's regional overrides, so only the host's stock en-US data is
        // used.
        var culture = new CultureInfo("en-US", false);
        var numbers = culture.NumberFormat;
        // Pattern 0 puts negative currency in parentheses, as in "($5.00)".
        numbers.CurrencyNegativePattern = 0;
        numbers.NumberDecimalDigits = 2;
        numbers.PercentDecimalDigits = 2;
        var dates = culture.DateTimeFormat;
        dates.ShortTimePattern = PlainSpaces(dates.ShortTimePattern);
        dates.LongTimePattern = PlainSpaces(dates.LongTimePattern);
        dates.ShortestDayNames = new[] { "S", "M", "T", "W", "T", "F", "S" };
        dates.FullDateTimePattern = PlainSpaces(dates.FullDateTimePattern);
        return CultureInfo.ReadOnly(culture);
    }

    /// <summary>
    /// Host culture data may put a narrow or regular no-break space before AM/PM; swapping in plain
    /// spaces makes times read like those from Build.
    /// </summary>
    private static string PlainSpaces(string pattern) =>
        pattern.Replace('\u202F', ' ').Replace('\u00A0', ' ');
}
