namespace ZenviVia.Services;

// Resolves the port piece of the app's loopback URL from a bound port, a
// startup URL list, or a fallback. DefaultPort is used when nothing else
// yields a usable port.
public static class LocalEndpoint
{
    public const int DefaultPort = 5000;

    /// <summary>
    /// Returns the first usable literal port from the startup URL string,
    /// otherwise the fallback port (or DefaultPort when the fallback is not
    /// a valid port).
    /// </summary>
    public static int StartupPortFromUrls(string urlsList, int fallbackPort = DefaultPort)
    {
        var fromUrls = ExtractFirstUsablePort(urlsList);
        // An out-of-range fallback such as 0 or 70000 is replaced by DefaultPort 5000.
        return fromUrls ?? SafePortOrDefault(fallbackPort);
    }

    public static int ResolveUsablePort(int? boundPort, int startupPort,
        int fallbackPort = DefaultPort)
    {
        // A bound port takes priority over the startup one. Zero, negative or above-65535 values
        // fall through.
        if (boundPort is > 0 and <= 65535) return boundPort.Value;
        if (startupPort is > 0 and <= 65535) return startupPort;
        return SafePortOrDefault(fallbackPort);
    }

    /// <summary>
    /// Builds the http://localhost:PORT address for the given port.
    /// </summary>
    public static string LoopbackUrl(int port)
        => $"http://localhost:{ResolveUsablePort(null, port)}";

    // Pull the first usable port from a `;`-delimited URL list such as
    // `http://localhost:5000`, `http://0.0.0.0:5001`, or the usual
    // `ASPNETCORE_URLS` format.
    public static int? ExtractFirstUsablePort(string urlsList)
    {
        if (string.IsNullOrWhiteSpace(urlsList)) return null;
        foreach (var raw in urlsList.Split(
                     ';',
                     StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // A URI without an explicit port yields the scheme default, e.g. 80 for http. Entries
            // that Uri rejects, such as wildcard hosts, fall to the manual parse.
            if (TryExtractUriPort(raw, out var port)) return port;
            if (TryExtractWildcardPort(raw, out port)) return port;
        }
        return null;
    }

    private static bool TryExtractUriPort(string raw, out int port)
    {
        port = 0;
        if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri)) return false;
        return IsUsablePort(uri.Port, out port);
    }

    private static bool TryExtractWildcardPort(string raw, out int port)
    {
        port = 0;
        var schemeIdx = raw.IndexOf("://", StringComparison.Ordinal);
        if (schemeIdx < 0) return false;
        var afterScheme = schemeIdx + 3;
        // The authority ends at the first path, query or fragment delimiter after the scheme.
        var authorityEnd = raw.IndexOfAny(['/', '?', '#'], afterScheme);
        if (authorityEnd < 0) authorityEnd = raw.Length;
        var authority = raw[afterScheme..authorityEnd];
        // LastIndexOf so that a bracketed IPv6 authority like [::1]:5000 yields 5000.
        var colon = authority.LastIndexOf(':');
        // A trailing colon with no digits is not a port.
        if (colon < 0 || colon == authority.Length - 1) return false;
        return int.TryParse(authority[(colon + 1)..], out var candidate)
               && IsUsablePort(candidate, out port);
    }

    private static int SafePortOrDefault(int port)
        => port is > 0 and <= 65535 ? port : DefaultPort;

    private static bool IsUsablePort(int candidate, out int port)
    {
        if (candidate is > 0 and <= 65535)
        {
            port = candidate;
            return true;
        }
        port = 0;
        return false;
    }
}
