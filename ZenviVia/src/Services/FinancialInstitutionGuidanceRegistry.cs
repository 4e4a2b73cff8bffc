namespace ZenviVia.Services;

/// <summary>What a Private Refresh needs to know about an institution: who it is and which hosts its downloads come from.</summary>
public sealed record InstitutionRefreshGuidance(string InstitutionId, string Name, IReadOnlyList<string> HostSuffixes, string ExportHint);

/// <summary>
/// Refresh guidance for the institutions the import presets know by their sites (ImportPresets' URL
/// patterns); any other site gets generic guidance bound to its own host.
/// </summary>
public sealed class FinancialInstitutionGuidanceRegistry
{
    public InstitutionRefreshGuidance Resolve(string? loginUrl)
    {
        var host = Host(loginUrl);
        if (host.Length > 0)
        {
            foreach (var preset in ImportPresets.All)
            {
                if (preset.UrlPatterns is not { Length: > 0 } patterns) continue;
                if (patterns.Any(p => host == p || host.EndsWith("." + p, StringComparison.Ordinal)))
                    return new InstitutionRefreshGuidance(Slug(preset.Name), preset.Name, patterns, preset.Description);
            }
        }
        return new InstitutionRefreshGuidance("generic", host, host.Length > 0 ? [host] : Array.Empty<string>(),
            "Download the transactions export (CSV, OFX or QFX) from the site's activity or statements page.");
    }

    /// <summary>The lower-case host of an absolute http(s) address, without a trailing dot or "www."; "" otherwise.</summary>
    public static string Host(string? url)
    {
        if (!Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
            return "";
        var host = uri.IdnHost.TrimEnd('.').ToLowerInvariant();
        return host.StartsWith("www.", StringComparison.Ordinal) ? host[4..] : host;
    }

    private static string Slug(string name)
        => string.Concat(name.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '-')).Trim('-');
}
