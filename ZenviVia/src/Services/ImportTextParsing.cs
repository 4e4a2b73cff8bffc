using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ZenviVia.Services
{
    /// <summary>
    /// Reads amounts and dates out of the text of an imported file, and folds accents out of names that will be compared.
    /// </summary>
    /// <remarks>
    /// Punctuation in the amount column of an import is not the same punctuation everywhere:
    /// <c>1,376.44</c> is one thousand three hundred and seventy-six dollars, and <c>1.376,44</c> is the same
    /// amount written with a decimal comma. These functions accept comma grouping in threes with a period for
    /// the cents and refuse any other comma; they never decide what a currency's notation means.
    /// </remarks>
    public static class ImportTextParsing
    {
        /// <summary>
        /// Folds accents out of text that will be compared to something. Text that is all ASCII is returned as
        /// it is; otherwise combining marks (U+0300–U+036F) are dropped and the accented Latin-1 vowels, ç and ÿ
        /// are replaced by their base letters. Every other character is kept.
        /// </summary>
        public static string FoldAccents(string text)
        {
            ArgumentNullException.ThrowIfNull(text);
            // Pure ASCII text skips the rebuild and comes back as the same string.
            bool foldable = true;
            foreach (char c in text)
                if (c >= 0x80) { foldable = false; break; }
            if (foldable) return text;
            var sb = new StringBuilder(text.Length);
            foreach (char c in text)
                if (c < 0x300 || c > 0x36F)
                    sb.Append(FoldLetter(c));
            return sb.ToString();
        }

        private static char FoldLetter(char c) => c switch
        {
            'à' or 'á' or 'â' or 'ä' => 'a',
            'À' or 'Á' or 'Â' or 'Ä' => 'A',
            'ç' => 'c',
            'Ç' => 'C',
            'è' or 'é' or 'ê' or 'ë' => 'e',
            'È' or 'É' or 'Ê' or 'Ë' => 'E',
            'ì' or 'í' or 'î' or 'ï' => 'i',
            'Ì' or 'Í' or 'Î' or 'Ï' => 'I',
            'ò' or 'ó' or 'ô' or 'ö' => 'o',
            'Ò' or 'Ó' or 'Ô' or 'Ö' => 'O',
            'ù' or 'ú' or 'û' or 'ü' => 'u',
            'Ù' or 'Ú' or 'Û' or 'Ü' => 'U',
            'ÿ' => 'y',
            'Ÿ' => 'Y',
            _ => c,
        };

        /// <summary>
        /// Grouping must be one to three digits, then one or more groups of exactly three, with an
        /// optional period fraction; "1,376.44" matches, "13,76.44" and "1.376,44" do not.
        /// </summary>
        private static readonly Regex UsGroupedNumber =
            new Regex(@"^[^\d,.]*\d{1,3}(?:,\d{3})+(?:\.\d*)?[^\d,.]*$", RegexOptions.CultureInvariant);

        /// A decimal-comma amount: digits, optionally grouped in threes with periods, then a comma and one or two digits.
        private static readonly Regex DecimalCommaShape =
            new Regex(@"^[^\d,.]*(?:\d{1,3}(?:\.\d{3})+|\d+),\d{1,2}[^\d,.]*$", RegexOptions.CultureInvariant);

        /// <summary>
        /// A date with a time of day after it, and optionally a zone — the date part is captured so that the
        /// time can't move the stored date to the day before or after.
        /// </summary>
        private static readonly Regex TrailingTimeOfDay = new Regex(
            @"^(?<date>.*?\S)(?:T|\s+)(?:\d{1,2}:\d{2}(?::\d{2}(?:[.,]\d+)?)?\s*(?:[AP]\.?M\.?)?|\d{1,2}\s*[AP]\.?M\.?)(?:\s*(?:Z|UTC|GMT|[+-]\d{1,2}(?::?\d{2})?)){0,2}$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// A date with a zone named after it and no time, such as <c>18 May 2025 GMT</c>. Parsed with the zone,
        /// the date could be re-expressed as the day before or after the one written.
        /// </summary>
        private static readonly Regex TrailingZone = new Regex(
            @"^(?<date>.*?\S)\s+(?:Z|UTC|GMT|[+-]\d{1,2}(?::?\d{2})?)$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>Whether the part names its month — every form the prose exports write it in, in any case.</summary>
        private static readonly Regex WrittenMonthName = new Regex(
            @"(?<![A-Za-z])(?:Jan(?:uary)?|Feb(?:ruary)?|Mar(?:ch)?|Apr(?:il)?|May|Jun(?:e)?|Jul(?:y)?|Aug(?:ust)?|Sep(?:t(?:ember)?)?|Oct(?:ober)?|Nov(?:ember)?|Dec(?:ember)?)(?![A-Za-z])",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        private static readonly Regex NumericDate = new Regex(
            @"^(?<a>\d{1,4})(?<sep>[/.\-])(?<b>\d{1,2})\k<sep>(?<c>\d{1,4})$",
            RegexOptions.CultureInvariant);

        private enum FieldOrder { Exact, MonthDayYear, DayMonthYear, YearMonthDay }

        /// <summary>Whether the text has the shape of a decimal-comma amount — <c>1.376,44</c>-shapes only.</summary>
        public static bool LooksLikeDecimalComma(string text)
        {
            // Text with no comma can't be decimal-comma shaped, so the regexes are skipped.
            if (string.IsNullOrWhiteSpace(text) || text.IndexOf(',') < 0) return false;
            string c = text.Trim();
            // A US-grouped number is checked first because a shape like "1,376" fits both patterns
            // and must not be read as one point three seven six.
            return !UsGroupedNumber.IsMatch(c) && DecimalCommaShape.IsMatch(c);
        }

        /// <summary>
        /// Parse an amount tolerating a dollar sign, comma thousands separators and bracket-negatives —
        /// the shapes bank exports actually use — rather than a forgiving .NET parse, which would
        /// happily read <c>1,376.44</c> as <c>1</c> or <c>1376.44</c> depending on the culture.
        /// </summary>
        public static bool TryParseImportMoney(string s, out decimal value)
        {
            value = default;
            if (string.IsNullOrWhiteSpace(s)) return false;
            // The dollar sign and tilde are dropped before grouping is checked, so "$1,376.44" is
            // grouped as "1,376.44".
            string c = s.Trim().Replace("$", "", StringComparison.Ordinal).Replace("~", "", StringComparison.Ordinal).Trim();
            if (!TryRemoveThousandsSeparators(c, out c)) return false;
            // Either bracket alone sends the text here, so a lone bracket is refused rather than
            // ignored.
            if (c.StartsWith('(') || c.EndsWith(')'))
            {
                // A bracket-negative is one opening bracket first and one closing bracket last.
                if (!c.StartsWith('(') || !c.EndsWith(')') ||
                    c.Count(ch => ch == '(') != 1 || c.Count(ch => ch == ')') != 1)
                    return false;
                // "(12.50)" becomes "-12.50".
                c = "-" + c.Substring(1, c.Length - 2).Trim();
            }
            // A bracket anywhere but the ends, such as "1(2)", is refused.
            if (c.Contains('(') || c.Contains(')')) return false;
            // Thousands separators are already gone, so the parse allows no grouping; an invariant
            // period is the only decimal point.
            return decimal.TryParse(c,
                NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Removes the digit-grouping commas from an amount grouped in threes, as <see cref="UsGroupedNumber"/>
        /// vouches for. Text without a comma is returned unchanged; any other comma is refused.
        /// </summary>
        public static bool TryRemoveThousandsSeparators(string text, out string withoutSeparators)
        {
            ArgumentNullException.ThrowIfNull(text);
            if (text.IndexOf(',') < 0) { withoutSeparators = text; return true; }
            // A comma outside three-digit grouping is refused, so "1.376,44" fails here rather
            // than parse as a wrong amount.
            if (!UsGroupedNumber.IsMatch(text)) { withoutSeparators = ""; return false; }
            withoutSeparators = text.Replace(",", "", StringComparison.Ordinal);
            return true;
        }

        /// <summary>
        /// Parses an amount as <see cref="TryParseImportMoney"/> does, and accepts it only when the digits the
        /// file wrote, with at most two after the decimal point (trailing zeros beyond the second aside), are
        /// exactly the digits of the parsed amount.
        /// </summary>
        public static bool TryParseImportTransactionMoney(string text, out decimal value)
        {
            if (!TryParseImportMoney(text, out value)) return false;

            // Every digit after the decimal point joins the fraction until two of them stand after it; a trailing
            // zero beyond the second is dropped, and any other third digit refuses the amount.
            var digits = new StringBuilder();
            int afterSeparator = -1; // count of digits after the decimal point; -1 before any decimal point
            foreach (char c in text)
                if (c == '.') afterSeparator = 0;
                else if (char.IsAsciiDigit(c)) { if (afterSeparator >= 0 && ++afterSeparator > 2) { if (c == '0') continue; value = default; return false; } digits.Append(c); }
            // The written digits are padded to two after the point, so "12" and "12.5" compare as
            // "1200" and "1250".
            for (int i = System.Math.Max(0, afterSeparator); i < 2; i++) digits.Append('0');
            // Leading zeros are trimmed on both sides, so only the significant digits are compared.
            string written = digits.ToString().TrimStart('0');
            // The parsed value is formatted with exactly two decimals and reduced to digits, so
            // "12.50" becomes "1250" to match what was written.
            string expected = new string(value.ToString("0.00", CultureInfo.InvariantCulture).Where(char.IsAsciiDigit).ToArray())
                                  .TrimStart('0');
            // "12.500" passes since the trailing zero is dropped; "12.505" was refused in the loop
            // above.
            if (written == expected) return true;
            value = default;
            return false;
        }

        public static bool TryParseImportDate(string raw, string format, out DateTime date)
        {
            date = default;
            string text = raw?.Trim() ?? "";
            if (text.Length == 0) return false;
            string composedOrder = format?.Trim() ?? "";
            // A blank format, or "auto", leaves the date to be read as written.
            bool isComposed = composedOrder.Length > 0 && !string.Equals(composedOrder, "auto", StringComparison.OrdinalIgnoreCase);
            var order = isComposed ? OrderOf(composedOrder) : FieldOrder.Exact;
            // A format that names its month or carries other letters is tried exactly on the full
            // text first, time included.
            if (isComposed && order == FieldOrder.Exact && TryExact(text, composedOrder, out date)) return true;
            // A trailing time or zone is cut off so it can't shift the stored date across
            // midnight.
            string acceptedText = DatePartAsWritten(text);
            if (!isComposed)
                return TryParseAsWritten(acceptedText, out date);
            var m = NumericDate.Match(acceptedText);
            if (m.Success)
            {
                string a = m.Groups["a"].Value, b0 = m.Groups["b"].Value, c = m.Groups["c"].Value;
                // A four-digit first field is a year, read as year-month-day whatever the format
                // says; the last field must then be a one- or two-digit day.
                if (a.Length == 4) return c.Length <= 2 && TryBuild(a, b0, c, out date);
                // Otherwise the first field is a day or month, and the year must be two or four
                // digits.
                if (a.Length > 2 || (c.Length is not 2 and not 4)) return false;
                return order switch
                {
                    FieldOrder.MonthDayYear => TryBuild(c, a, b0, out date),
                    FieldOrder.DayMonthYear => TryBuild(c, b0, a, out date),
                    FieldOrder.YearMonthDay => false,
                    _ => TryExact(acceptedText, composedOrder, out date),
                };
            }
            // A written month name settles which field is the month, so the order in the format
            // doesn't matter.
            return WrittenMonthName.IsMatch(acceptedText) ? TryParseAsWritten(acceptedText, out date) : TryExact(acceptedText, composedOrder, out date);
        }

        /// <summary>
        /// <paramref name="text"/> without a trailing time of day or zone, and with any trailing comma or space
        /// dropped; the text whole when it carries neither.
        /// </summary>
        private static string DatePartAsWritten(string text)
        {
            var time = TrailingTimeOfDay.Match(text);
            // "5/18/2025, 3:04 PM" yields "5/18/2025"; the trailing comma is trimmed.
            if (time.Success) return time.Groups["date"].Value.TrimEnd(',', ' ');
            var zone = TrailingZone.Match(text);
            return zone.Success ? zone.Groups["date"].Value.TrimEnd(',', ' ') : text;
        }

        /// <summary>
        /// The order of day, month and year in a numeric format; <see cref="FieldOrder.Exact"/> when the format
        /// names the month, holds any other letter, lacks a field or orders them otherwise.
        /// </summary>
        private static FieldOrder OrderOf(string format)
        {
            // "MMM" names the month in words, and any letter other than M, d or y means the format
            // can't be read as a field order.
            if (format.Contains("MMM", StringComparison.Ordinal) ||
                format.Any(ch => char.IsLetter(ch) && ch is not ('M' or 'd' or 'y')))
                return FieldOrder.Exact;
            int day = format.IndexOf('d'), month = format.IndexOf('M'), year = format.IndexOf('y');
            if (day < 0 || month < 0 || year < 0) return FieldOrder.Exact;
            // "yyyy-MM-dd" is year-month-day, "MM/dd/yyyy" month-day-year and "dd.MM.yyyy"
            // day-month-year.
            if (year < month && month < day) return FieldOrder.YearMonthDay;
            if (month < day && day < year) return FieldOrder.MonthDayYear;
            if (day < month && month < year) return FieldOrder.DayMonthYear;
            return FieldOrder.Exact;
        }

        private static bool TryBuild(string yearText, string monthText, string dayText, out DateTime date)
        {
            date = default;
            if (!int.TryParse(yearText, NumberStyles.None, CultureInfo.InvariantCulture, out int year) ||
                !int.TryParse(monthText, NumberStyles.None, CultureInfo.InvariantCulture, out int month) ||
                !int.TryParse(dayText, NumberStyles.None, CultureInfo.InvariantCulture, out int day))
                return false;
            // Four digits are a year, two go through the calendar's two-digit-year window, and any other width is refused.
            if (yearText.Length == 2) year = CultureInfo.InvariantCulture.Calendar.ToFourDigitYear(year);
            else if (yearText.Length != 4) return false;
            // DaysInMonth refuses impossible dates, so 2/30 fails and 2/29 passes only in a leap
            // year.
            if (year is < 1 or > 9999 || month is < 1 or > 12 || day < 1 ||
                day > DateTime.DaysInMonth(year, month))
                return false;
            date = new DateTime(year, month, day);
            return true;
        }

        private static bool TryParseAsWritten(string text, out DateTime date)
        {
            date = default;
            if (!DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces,
                out var parsed))
                return false;
            // The date as written on the wall clock; the offset is dropped.
            date = DateTime.SpecifyKind(parsed.DateTime.Date, DateTimeKind.Unspecified);
            return true;
        }

        private static bool TryExact(string text, string format, out DateTime date)
        {
            date = default;
            if (!DateTimeOffset.TryParseExact(text, format, CultureInfo.InvariantCulture,
                DateTimeStyles.AllowWhiteSpaces, out var parsed)) return false;
            date = DateTime.SpecifyKind(parsed.DateTime.Date, DateTimeKind.Unspecified);
            return true;
        }
    }
}
