using System.Globalization;

namespace ZenviVia.Services;

/// <summary>
/// Reads a money cell from an imported file. A comma is read only as a thousands separator
/// (1,234.56); a currency sign, surrounding spaces, parentheses or a leading or trailing minus
/// are accepted, and parentheses or a minus make the amount negative.
/// </summary>
public static class MoneyParsing
{
    public static bool TryParseImportMoney(string? text, out decimal value)
    {
        value = 0m;
        var s = (text ?? "").Trim().Replace("$", "").Replace(" ", "");
        if (s.Length == 0) return false;
        bool negative = false;
        if (s.StartsWith('(') && s.EndsWith(')')) { negative = true; s = s[1..^1]; }
        if (s.EndsWith('-')) { negative = !negative; s = s[..^1]; }
        if (!decimal.TryParse(s, NumberStyles.AllowLeadingSign | NumberStyles.AllowThousands | NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture, out var parsed))
            return false;
        value = negative ? -parsed : parsed;
        return true;
    }
}
