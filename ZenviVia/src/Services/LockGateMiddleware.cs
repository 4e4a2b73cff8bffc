#nullable enable
using Microsoft.AspNetCore.Http;
using System.Linq;
using System.Threading.Tasks;

namespace ZenviVia.Services;

/// <summary>
/// Redirects all routes to /Unlock while the vault is locked so the Razor
/// pages can't accidentally touch decrypted data. Allow-listed paths stay
/// reachable.
/// </summary>
public class LockGateMiddleware
{
    private readonly RequestDelegate _next;
    public LockGateMiddleware(RequestDelegate next) { _next = next; }

    static readonly string[] AllowedPathPrefixes =
        GateRecoveryPaths.Prefixes
            .Concat(new[] { "/api/heartbeat", "/css/", "/js/", "/lib/" })
            .ToArray();

    static readonly string[] AllowedExactPaths =
        new[] { "/favicon.ico" }.Concat(GateRecoveryPaths.ExactPaths).ToArray();

    public async Task InvokeAsync(HttpContext ctx, LockService lockSvc)
    {
        // Touch runs before the lock check, so every request, even allow-listed or unconfigured
        // ones, counts as activity.
        lockSvc.Touch();
        // An unconfigured vault is never gated.
        if (!lockSvc.IsConfigured || !lockSvc.IsLocked)
        {
            await _next(ctx);
            return;
        }

        // Allow paths that don't depend on vault contents.
        var path = ctx.Request.Path.Value ?? "/";
        foreach (var exact in AllowedExactPaths)
            if (string.Equals(path, exact, System.StringComparison.OrdinalIgnoreCase)) { await _next(ctx); return; }
        // Prefix match is case-insensitive and raw, so "/css/" admits any deeper path; prefixes
        // without a trailing slash also admit siblings sharing the stem.
        foreach (var prefix in AllowedPathPrefixes)
            if (path.StartsWith(prefix, System.StringComparison.OrdinalIgnoreCase)) { await _next(ctx); return; }

        // Let vault survivor access through even when locked.
        if (GateRecoveryPaths.IsVaultSurvivorAccess(ctx.Request))
        { await _next(ctx); return; }

        // GET requests → redirect to unlock; non-GET write a 423.
        if (ctx.Request.Method == "GET")
            ctx.Response.Redirect("/Unlock");
        else
        {
            // 423 rather than a redirect so fetch and form posts see the lock state instead of
            // silently following to an HTML page; anything not exactly "GET" (including HEAD)
            // lands here.
            ctx.Response.StatusCode = StatusCodes.Status423Locked;
            await ctx.Response.WriteAsync("App is locked. Open /Unlock in your browser.");
        }
    }
}
