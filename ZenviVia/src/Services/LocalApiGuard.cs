using System.Net;
using System.Net.Sockets;

namespace ZenviVia.Services;

// Origin/Referer predicates for the local API. The local browser UI uses the
// same app port as the API. The string-based predicates have no ASP.NET
// dependencies so they can be exercised without a running host; the
// HttpRequest wrappers only read the relevant headers and connection data.
public static class LocalApiGuard
{
    // Convenience wrapper for upload endpoints. Callers with no browser origin
    // and browser extension origins are admitted; any other web origin must
    // be a loopback host.
    public static bool IsAllowedUploadCaller(HttpRequest request)
    {
        // StringValues joins repeated headers with commas, so a doubled Origin fails the URI parse
        // below and is rejected.
        var origin = request.Headers["Origin"].ToString();
        var referer = request.Headers["Referer"].ToString();
        return IsAllowedUpload(origin, referer);
    }

    public static bool IsAllowedUpload(string origin, string referer)
    {
        // Prefer Origin when the browser supplied it; Referer only matters
        // when Origin is absent.
        if (!string.IsNullOrEmpty(origin))
            return IsAllowed(origin);
        // With neither header the caller is treated as non-browser and admitted.
        if (string.IsNullOrEmpty(referer))
            return true;
        return IsAllowed(referer);
    }

    // Pure predicate. Returns true when the value is null/empty (non-browser
    // caller) or when its scheme/host combination qualifies as a trusted path.
    public static bool IsAllowed(string originOrReferer)
    {
        if (string.IsNullOrWhiteSpace(originOrReferer)) return true;
        // A relative or malformed value is rejected rather than treated as absent.
        if (!Uri.TryCreate(originOrReferer, UriKind.Absolute, out var uri)) return false;
        var scheme = uri.Scheme.ToLowerInvariant();
        // Extension origins are admitted without looking at their host.
        if (scheme == "chrome-extension" || scheme == "moz-extension" || scheme == "extension")
            return true;
        if (scheme == "http" || scheme == "https")
        {
            // Uri.Host keeps brackets on IPv6 literals, so "[::1]" is the form that actually
            // matches.
            var host = uri.Host.ToLowerInvariant();
            // Only loopback hosts qualify.
            return host == "localhost" || host == "127.0.0.1" || host == "::1" || host == "[::1]";
        }
        return false;
    }

    // API guard. Browser Origin is authoritative; when absent, Referer stands
    // in for it. Without either header the caller is not a browser and is
    // admitted. Extension origins and loopback origins are admitted. Any other
    // web origin must match the request's host and be a loopback host, an
    // own app domain, or a private network address reached from a
    // non-loopback connection.
    public static bool IsAllowedApiCaller(HttpRequest request)
    {
        // A missing remote address counts as non-loopback.
        IPAddress? remoteIp = request.HttpContext.Connection.RemoteIpAddress;
        bool isLoopbackRemote = remoteIp is not null && IPAddress.IsLoopback(remoteIp);
        var origin = request.Headers["Origin"].ToString();
        var referer = request.Headers["Referer"].ToString();
        return IsAllowedApi(origin, referer, request.Host.Host, isLoopbackRemote);
    }

    public static bool IsAllowedApi(
        string origin, string referer,
        string requestHost, bool isLoopbackRemote)
    {
        // Referer is a full page URL, but only its scheme and host are compared, so path and query
        // never matter.
        var hdr = !string.IsNullOrEmpty(origin) ? origin : referer;
        if (string.IsNullOrEmpty(hdr)) return true;
        if (!Uri.TryCreate(hdr, UriKind.Absolute, out var uri)) return false;
        var scheme = uri.Scheme.ToLowerInvariant();
        if (scheme == "chrome-extension" || scheme == "moz-extension" || scheme == "extension")
            return true;
        if (scheme == "http" || scheme == "https")
        {
            var originHost = uri.Host.ToLowerInvariant();
            var hostHeader = requestHost?.ToLowerInvariant();
            // A loopback origin is admitted whatever Host header the request carries.
            if (IsLoopbackHost(originHost))
                return true;
            // From here the origin must name exactly the host the request was sent to. Neither
            // side includes a port, so a page on another port of the same host still passes.
            if (string.IsNullOrEmpty(hostHeader)
                || !string.Equals(originHost, hostHeader, StringComparison.Ordinal))
                return false;
            if (IsLoopbackHost(hostHeader) || IsOwnAppDomain(hostHeader))
                return true;
            if (!isLoopbackRemote && IsPrivateIpHost(hostHeader))
                return true;
            return false;
        }
        return false;
    }

    private static bool IsLoopbackHost(string host)
        => host == "localhost" || host == "127.0.0.1" || host == "::1" || host == "[::1]";

    // True when host is a literal RFC-1918 (10/8, 172.16/12, 192.168/16) /
    // IPv4 link-local (169.254/16) or IPv6 link-local / unique-local address.
    private static bool IsPrivateIpHost(string host)
    {
        if (string.IsNullOrEmpty(host)) return false;
        // Brackets are stripped so an IPv6 literal can be parsed. "[]" becomes empty and fails the
        // parse.
        if (host[0] == '[' && host[^1] == ']')
            host = host[1..^1];
        if (!IPAddress.TryParse(host, out var ip)) return false;
        if (ip.AddressFamily == AddressFamily.InterNetwork)
        {
            byte[] b = ip.GetAddressBytes();
            if (b[0] == 10) return true;
            if (b[0] == 172 && b[1] >= 16 && b[1] <= 31) return true;
            if (b[0] == 192 && b[1] == 168) return true;
            if (b[0] == 169 && b[1] == 254) return true;
            return false;
        }
        if (ip.AddressFamily == AddressFamily.InterNetworkV6)
        {
            if (ip.IsIPv6LinkLocal) return true;
            byte[] b = ip.GetAddressBytes();
            // fc00::/7. Masking the low bit of the first byte accepts both 0xFC and 0xFD.
            return (b[0] & 0xFE) == 0xFC;
        }
        return false;
    }

    /// <summary>
    /// The caller passes a lowercased host. The leading dot means only subdomains match, not the
    /// bare name or names like xfirstparty.example.
    /// </summary>
    private static bool IsOwnAppDomain(string host)
        => host is not null && host.EndsWith(".firstparty.example", StringComparison.Ordinal);
}
