using System.Globalization;

namespace ZenviVia.Pages
{
    public partial class ImportModel
    {
        /// <summary>Format a spreadsheet number as invariant "G15" text. When that comes out in
        /// scientific notation, the money parser would misread it, so the cell's own displayed
        /// text is used instead.</summary>
        internal static string XlsxNumberText(double number, string fullText)
        {
            var general = number.ToString("G15", CultureInfo.InvariantCulture);
            // For example 1234.5 gives "1234.5", but 1E+20 gives text with an E, so the cell's
            // displayed text is used instead.
            return general.Contains('E', StringComparison.OrdinalIgnoreCase) ? fullText : general;
        }
    }
}
