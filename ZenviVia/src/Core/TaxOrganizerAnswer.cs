/*
 * Defines the shared answer codes and a normalizer that returns the input only if it matches one
 * of the allowed codes once trimmed and lowercased.
 */
namespace ZenviVia.Core;

public static class TaxOrganizerAnswer
{
    public const string Yes = "yes";
    public const string No = "no";
    public const string Unsure = "unsure";
    public const string NotApplicable = "not-applicable";
    public const string None = "none";

    public static string Normalize(string? value, params string[] allowed)
    {
        // Null becomes empty, and " YES " becomes "yes"; the match after that is exact, and with
        // no allowed codes every input returns empty.
        var normalized = (value ?? "").Trim().ToLowerInvariant();
        return allowed.Contains(normalized, StringComparer.Ordinal)
            ? normalized
            : "";
    }
}
