using Microsoft.AspNetCore.Http;
using System.Net;

namespace ZenviVia.Services;

/// <summary>
/// The one shared, strict loopback test used wherever "is this really the local owner, not a spoofable
/// forwarded request?" must be answered.
/// </summary>
public static class StrictLoopback
{
    public const string RefusalMessage =
        "Recovery keys can be created, replaced, removed or entered only on this computer itself, not through a remote link. Open BrimeMex on this computer.";

    public const string RefusalMessageDark =
        "A recovery key can be removed only on this computer itself, not through a remote link. Open BrimeMex on this computer.";

    private static readonly string[] ForwardingHeaders =
    [
        "Forwarded",
        "X-Forwarded-For",
        "X-Forwarded-Host",
        "X-Forwarded-Proto",
        "X-Forwarded-Port",
        "X-Forwarded-Prefix",
        "X-Forwarded-Server",
        "X-Real-IP",
        "True-Client-IP",
        "CF-Connecting-IP",
        "CF-Ray",
        "CF-Visitor",
        "Cf-Warp-Tag-Id",
        "CF-IPCountry",
        "CDN-Loop"
    ];

    private static readonly string[] LoopbackHostNames = ["localhost", "127.0.0.1", "[::1]", "::1"];

    /// <summary>
    /// True only when the socket peer is loopback and no proxy/CDN forwarding header is present
    /// (headers are spoofable, so their presence fails the check), AND the request's Host header
    /// itself is a genuine loopback name pointed at this listener's own local port. Checking the address
    /// alone would not be enough — DNS rebinding can point an arbitrary name at 127.0.0.1 while keeping
    /// that name in the Host header.
    /// </summary>
    public static bool IsStrictLoopback(HttpContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        var connection = context.Connection;
        var remote = connection.RemoteIpAddress;
        // A missing remote address fails the check as well.
        if (remote is null || !IsLoopback(remote))
            return false;
        // Prefix matching catches X-Forwarded-* and CF-* variants that are not listed; the list
        // still covers headers such as Forwarded and X-Real-IP.
        foreach (var header in context.Request.Headers.Keys)
            if (header.StartsWith("X-Forwarded-", StringComparison.OrdinalIgnoreCase)
                || header.StartsWith("CF-", StringComparison.OrdinalIgnoreCase)
                || ForwardingHeaders.Contains(header, StringComparer.OrdinalIgnoreCase))
                return false;

        var host = context.Request.Host;
        if (!host.HasValue || string.IsNullOrEmpty(host.Host))
            return false;
        if (!LoopbackHostNames.Contains(host.Host, StringComparer.OrdinalIgnoreCase))
            return false;

        int hostPort = host.Port
            ?? (string.Equals(context.Request.Scheme, "https", StringComparison.OrdinalIgnoreCase) ? 443 : 80);
        // A local port of 0 is treated as unknown and always fails.
        return connection.LocalPort > 0 && hostPort == connection.LocalPort;
    }

    private static bool IsLoopback(IPAddress address)
        => IPAddress.IsLoopback(address) || (address.IsIPv4MappedToIPv6 && IPAddress.IsLoopback(address.MapToIPv4()));
}
