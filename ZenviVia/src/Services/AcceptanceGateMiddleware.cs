using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace ZenviVia.Services;

/// <summary>
/// Blocks every request until the current privacy statement is accepted —
/// EXCEPT requests to the minimal allow-list below. Register right after routing.
/// Explore mode also passes through.
///
/// Allow-listed paths:
///   /css/, /js/, /lib/            — static assets
///   /favicon.ico                   — noise reduction only
///   /api/import-from-extension    — browser extension import
///   plus the recovery paths from GateRecoveryPaths
///
/// Everything else redirects to /Accept (or returns 503 for non-GET requests).
/// </summary>
public class AcceptanceGateMiddleware
{
    private readonly RequestDelegate _next;

    public AcceptanceGateMiddleware(RequestDelegate next) => _next = next;

    private static readonly string[] AllowedPathPrefixes =
        GateRecoveryPaths
            .Prefixes
            .Concat(["/css/", "/js/", "/lib/", "/api/import-from-extension"])
            .ToArray();

    private static readonly string[] AllowedExactPaths =
        new[] { "/favicon.ico" }
            .Concat(GateRecoveryPaths.ExactPaths)
            .ToArray();

    public async Task InvokeAsync(
        HttpContext ctx,
        LegalAcceptanceService acceptance,
        ExploreModeService explore)
    {
        if (acceptance.IsCurrentlyAccepted)
        {
            await _next(ctx);
            return;
        }

        if (explore.IsExploring)
        {
            await _next(ctx);
            return;
        }

        var path = ctx.Request.Path.Value ?? "/";

        // Allow-list: exact paths first, then prefixes.
        foreach (var exact in AllowedExactPaths)
        {
            // Exact paths compare case-insensitively, so "/FAVICON.ICO" also passes.
            if (string.Equals(path, exact, StringComparison.OrdinalIgnoreCase))
            {
                await _next(ctx);
                return;
            }
        }

        // Prefix match is case-insensitive and unanchored beyond the prefix, so any path starting
        // "/api/import-from-extension" passes, including longer names.
        foreach (var prefix in AllowedPathPrefixes)
        {
            if (path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                await _next(ctx);
                return;
            }
        }

        // Vault survivor access bypasses the gate.
        if (GateRecoveryPaths.IsVaultSurvivorAccess(ctx.Request))
        {
            await _next(ctx);
            return;
        }

        // Only exact "GET" redirects; HEAD and every other method fall through to 503.
        if (ctx.Request.Method == "GET")
        {
            ctx.Response.Redirect("/Accept");
            return;
        }

        // Non-GET callers such as API clients get a status code and text instead of a redirect
        // they might follow with a changed method.
        ctx.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
        await ctx.Response.WriteAsync(
            "Legal acceptance required. Open /Accept in your browser.");
    }
}
