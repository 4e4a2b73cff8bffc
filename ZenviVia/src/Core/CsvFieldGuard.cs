namespace ZenviVia.Core;

/// <summary>
/// Guards CSV export fields against spreadsheet formula execution and RFC 4180
/// field corruption. Values beginning with =, +, -, or @ (including after
/// leading whitespace or control characters) are prefixed with a single quote
/// so spreadsheet applications (Excel, Sheets) treat them as literal text.
/// Fields containing commas, double-quotes, or newlines are quoted per RFC 4180.
/// </summary>
public static class CsvFieldGuard
{
    /// <summary>
    /// Any of these characters forces RFC 4180 quoting.
    /// </summary>
    private static readonly char[] QuoteTriggers = [',', '"', '\n', '\r'];

    /// <summary>
    /// Formula-guards then quotes a single CSV field in one step.
    /// Prefixes formula-injection-prone values with a leading quote, then wraps
    /// any field containing RFC 4180 triggers in double-quotes with doubled inner quotes.
    /// </summary>
    public static string Escape(string? value)
    {
        string v = value ?? "";
        // The guard is applied before quoting, so the added apostrophe ends up inside any
        // surrounding quotes.
        if (NeedsFormulaGuard(v)) v = "'" + v;
        return Quote(v);
    }

    /// <summary>
    /// RFC 4180 quoting only: wraps the value in double-quotes if it contains
    /// a comma, double-quote, newline, or carriage return; doubles inner quotes.
    /// Does not apply formula guarding — use <see cref="Escape"/> for new call sites.
    /// </summary>
    public static string Quote(string? value)
    {
        string v = value ?? "";
        // An empty value is an empty field, never "".
        if (v.Length == 0) return "";
        if (v.IndexOfAny(QuoteTriggers) < 0) return v;
        return "\"" + v.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>Returns true if the value begins with a character that some
    /// spreadsheet applications interpret as a formula introducer.</summary>
    private static bool NeedsFormulaGuard(string text)
    {
        if (text.Length == 0) return false;
        // A leading tab, \n or \r is always guarded.
        char lead = text[0];
        // A leading tab or line break is guarded even when non-space text follows it.
        if (lead == '\t' || lead == '\n' || lead == '\r') return true;
        // After stripping any leading whitespace, check for formula chars.
        foreach (char c in text)
        {
            if (!char.IsWhiteSpace(c))
                return c is '+' or '-' or '=' or '@';
        }
        return false;
    }
}
