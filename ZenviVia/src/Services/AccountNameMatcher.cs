using System.Text.RegularExpressions;

namespace ZenviVia.Services;

/// <summary>
/// Matches account names that refer to the same account after institution naming drifts
/// ("Payment Account" vs "Fidelity Payment Account",
/// "Total Checking" vs "CCU Total Checking Share Draft Account").
/// Deliberately conservative: an empty/generic result never matches, and a match needs
/// at least two shared meaningful words (one shared word such as "checking" or "ira"
/// is far too weak a signal).
/// </summary>
public static class AccountNameMatcher
{
    /// <summary>
    /// Trademark signs become spaces, and the text is split on whitespace and punctuation. Numbers,
    /// with or without a leading x, and one-letter tokens are dropped. For example, "Fidelity®
    /// Payment Account (x1234)" gives {fidelity, payment, account}.
    /// </summary>
    public static HashSet<string> NormalizeTokens(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return new HashSet<string>();
        var lower = name.ToLowerInvariant().Replace("®", " ").Replace("™", " ").Replace("©", " ");
        return Regex.Split(lower, @"[\s\-\(\)\,\/\.\+]+")
            .Where(t => !string.IsNullOrWhiteSpace(t))
            .Where(t => !Regex.IsMatch(t, @"^x?\d+$"))      // pure numbers, 4567x
            .Where(t => t.Length >= 2)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    public static int? TryFindUniqueMatch(string? stubName, IEnumerable<(int Id, string RealName)> candidates)
    {
        var stub = NormalizeTokens(stubName);
        if (stub.Count < 2) return null;   // too generic to identify confidently

        var hits = new List<int>();
        foreach (var (id, realName) in candidates)
        {
            var real = NormalizeTokens(realName);
            if (real.Count < 2) continue;
            var shared = stub.Intersect(real, StringComparer.OrdinalIgnoreCase).Count();
            // Need 2+ genuinely shared meaningful words AND one side's tokens to be a subset
            // of the other's, so "Total Checking" vs "CCU Total Checking Account" still qualifies
            // (stub is a subset) while "Fidelity Payment Account" vs "... Ending Index"
            // sharing only "fidelity" does not.
            if (shared >= 2 && (stub.IsSubsetOf(real) || real.IsSubsetOf(stub)))
            {
                hits.Add(id);
            }
        }

        // Zero or several qualifying candidates both give null. An id listed twice counts as two
        // hits.
        return hits.Count == 1 ? hits[0] : null;
    }
}
