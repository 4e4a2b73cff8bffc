/*
 * Turns a caller-supplied return link into a restricted internal link, and from it builds the
 * return, Spending and Cash Flow links for a categorization task. NormalizeReturn is the single
 * gate. Categorization and ToCategorization both pass input through it and fall back to
 * /TransactionReview when it returns null. Categorization then reads Scope and Months back out of
 * that already-filtered link.
 */
using Microsoft.AspNetCore.WebUtilities;

namespace ZenviVia.Services;

/// <summary>
/// Carries one review queue through its follow-up analysis and back again.
/// Only allow-listed internal pages and their known filters are kept as the return.
/// </summary>
public sealed record TaskContinuation(string ReturnHref, string ReturnLabel,
    string SpendingHref, string CashFlowHref, int Remaining)
{
    /// <summary>Build the continuation for a categorization task from its return link.</summary>
    public static TaskContinuation Categorization(string? returnTo, int remaining)
    {
        // The normalized path is always a Destinations key, so the label lookup in the return
        // statement cannot miss.
        var normalized = NormalizeReturn(returnTo) ?? "/TransactionReview";
        var returnPath = normalized.Split(['?', '#'])[0];
        // Only the part before any fragment is parsed. Scope and Months can survive normalization
        // only on /Spending or /CashFlow, so other return pages get the defaults.
        var query = QueryHelpers.ParseQuery(normalized.Split('#')[0].Contains('?')
            ? normalized.Split('#')[0].Split('?', 2)[1] : "");
        var scope = query.TryGetValue("Scope", out var s) ? s.ToString() : "Personal";
        var months = query.TryGetValue("Months", out var m) ? m.ToString() : "24";
        var analysis = new Dictionary<string, string>
        {
            ["Scope"] = scope,
            ["Months"] = months
        };
        // The Cash Flow link already has a query, so AddQueryString appends Scope and Months after
        // view=actual. A negative remaining count is clamped to zero.
        return new(normalized,
            "Return to " + Destinations[returnPath],
            QueryHelpers.AddQueryString("/Spending", analysis),
            QueryHelpers.AddQueryString("/CashFlow?view=actual", analysis),
            Math.Max(0, remaining));
    }

    /// <summary>Accept only a known internal surface and its known safe filters.</summary>
    public static string? NormalizeReturn(string? value)
    {
        // Rejects anything that is not a single-slash local path. A "//" prefix would be
        // protocol-relative, and backslashes or control characters are refused outright.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 2048 ||
            !value.StartsWith('/') || value.StartsWith("//") ||
            value.Contains('\\') || value.Any(char.IsControl))
            return null;
        var path = value.Split(['?', '#'])[0];
        if (!Destinations.ContainsKey(path)) return null;
        // Replaces the caller's casing with the canonical key, so "/spending" becomes "/Spending".
        path = Destinations.Keys.First(p => p.Equals(path, StringComparison.OrdinalIgnoreCase));
        var raw = value.Split('#')[0];
        var parsed = QueryHelpers.ParseQuery(raw.Contains('?') ? raw.Split('?', 2)[1] : "");
        var query = new Dictionary<string, string>();
        foreach (var item in parsed)
        {
            // Repeated keys, values over 300 characters, and values containing control characters
            // are dropped rather than failing the whole link.
            if (item.Value.Count != 1 || item.Value.ToString().Length > 300 ||
                item.Value.ToString().Any(char.IsControl)) continue;
            var key = item.Key;
            var text = item.Value.ToString();
            // Numeric Months values are reformatted with the invariant culture. For example, "012"
            // becomes "12", while "0" and "121" are discarded.
            if (path is "/Spending" or "/CashFlow")
            {
                if (key.Equals("Scope", StringComparison.OrdinalIgnoreCase) &&
                    new[] { "Personal", "Business", "All" }.Contains(text, StringComparer.OrdinalIgnoreCase))
                    query["Scope"] = text;
                else if (key.Equals("Months", StringComparison.OrdinalIgnoreCase) &&
                         int.TryParse(text, out var months) && months is >= 1 and <= 120)
                    query["Months"] = months.ToString(System.Globalization.CultureInfo.InvariantCulture);
                else if (path == "/CashFlow" && key.Equals("view", StringComparison.OrdinalIgnoreCase) &&
                         new[] { "plan", "actual", "gap" }.Contains(text, StringComparer.OrdinalIgnoreCase))
                    query["view"] = text;
            }
            else if (path == "/Transactions" && LedgerFilters.Contains(key))
            {
                // Ledger filter values are not validated here, only their keys. Paths other than
                // these three keep no query at all.
                query[key] = text;
            }
        }
        var target = QueryHelpers.AddQueryString(path, query);
        var fragment = value.Contains('#') ? value.Split('#', 2)[1] : "";
        // The fragment must be 1–64 ASCII letters, digits, '-' or '_'. "#top" is kept, while "#a
        // b" is dropped.
        if (fragment.Length is > 0 and <= 64 && fragment.All(c =>
            char.IsAsciiLetterOrDigit(c) || c is '-' or '_'))
            target += "#" + fragment;
        return target;
    }

    /// <summary>Attach its context to internal categorization handoffs.</summary>
    public static string ToCategorization(string task, string? returnTo) =>
        QueryHelpers.AddQueryString(task == "/CategorizeAi" ? task : "/Uncategorized",
            "returnTo", NormalizeReturn(returnTo) ?? "/TransactionReview");

    /// <summary>
    /// Case-insensitive list of allowed return paths, mapped to the label shown after "Return to".
    /// </summary>
    private static readonly Dictionary<string, string> Destinations = new(StringComparer.OrdinalIgnoreCase)
    {
        ["/"] = "Home",
        ["/TransactionReview"] = "transaction health",
        ["/Spending"] = "Spending",
        ["/CashFlow"] = "Cash Flow",
        ["/Transactions"] = "transactions",
        ["/Import"] = "Import"
    };

    private static readonly HashSet<string> LedgerFilters = new(StringComparer.OrdinalIgnoreCase)
    {
        "Q", "ReviewPayee", "ReviewDescription", "ReviewAccount", "Category", "Account",
        "AccountIds", "MinAbs", "Since", "Until", "Flow", "Sort", "IncludeExcluded",
        "ExcludeTransfers", "Usage", "PageNum", "MinMonths", "TolerancePct"
    };
}
