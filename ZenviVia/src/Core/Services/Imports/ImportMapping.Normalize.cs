using System.Text.RegularExpressions;

namespace ZenviVia.Core.Services.Imports;

public sealed partial record ImportMapping
{
    // Direction column vocabulary: header names that carry transaction direction (debit vs. credit)
    // but not sign. The whole header must match; an optional trailing qualifier
    // ("flag", "indicator", "code") is allowed after the body.
    [GeneratedRegex(
        @"^(?:(?:direction(?:s|\(s\))?" +
        @"|(?:transaction|txn|flow)\s+direction(?:s|\(s\))?" +
        // Punctuation-compound variants that pack debit and credit onto one column.
        @"|debit\s*[/\-–—−]\s*credit" +
        @"|credit\s*[/\-–—−]\s*debit" +
        @"|dr\s*/\s*cr" +
        @"|cr\s*/\s*dr" +
        @"|d\s*/\s*c" +
        @"|c\s*/\s*d" +
        @"|inflow\s*/\s*outflow" +
        @"|outflow\s*/\s*inflow" +
        @"|money\s+in\s*/\s*money\s+out" +
        @"|money\s+out\s*/\s*money\s+in" +
        @")(?:\s+(?:flag|indicator|code))?)$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex DirectionHeaderRegex();
}
