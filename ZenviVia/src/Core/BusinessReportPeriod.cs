using System;
using System.Linq;
using ZenviVia.FinanceCore;

namespace ZenviVia.Core
{
    /// <summary>
    /// Canonical report period for profit estimate, home office, and assets.
    /// Built from an explicit year.
    /// </summary>
    public sealed record BusinessReportPeriod(DateTime Start, DateTime End)
    {
        /// <summary>
        /// Covers the whole calendar year with no time of day, so the End date is midnight at the
        /// start of 31 December.
        /// </summary>
        public static BusinessReportPeriod ForYear(int year) =>
            new(new DateTime(year, 1, 1), new DateTime(year, 12, 31));

        /// <summary>
        /// Prints just the year only for an exact calendar year; any other span prints both dates,
        /// for example "2024-03-01 to 2024-12-31".
        /// </summary>
        public string Label =>
            Start == new DateTime(Start.Year, 1, 1)
            && End == new DateTime(Start.Year, 12, 31)
                ? Start.Year.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : $"{Start:yyyy-MM-dd} to {End:yyyy-MM-dd}";
    }
}
