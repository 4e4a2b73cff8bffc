using Microsoft.AspNetCore.Http;

namespace ZenviVia.Services;

/// <summary>
/// Holds ordinary web routes once old one-file data needs recovery. The result
/// is the same singleton <see cref="Program.Main"/> printed while acquiring the
/// data-folder lock. Cancel analysis preserves <see cref="Result"/> so post-run
/// disposal still releases the opened source database, shadow owner first.
/// </summary>
public sealed class LegacyMigrationRecoveryGate
{
    /// <summary>Serializes decisive state transition against request recheck.</summary>
    internal object ExitLock { get; } = new();
    /// <summary>
    /// Guards _current, because Record can run on one thread while requests read Result or Resolved
    /// on others.
    /// </summary>
    private readonly object _sync = new();
    private MigrationResult _current;

    public LegacyMigrationRecoveryGate(MigrationResult result)
    {
        // StartupResult is get-only, so Blocking is fixed for the life of the process. Recording a
        // later result changes Result and Resolved, never Blocking.
        StartupResult = result;
        _current = result;
    }

    public MigrationResult StartupResult { get; }
    public MigrationResult Result { get { lock (_sync) return _current; } }
    /// <summary>True while analysis cannot produce a safe live ledger.</summary>
    public bool Blocking => StartupResult.RecoveryRequired;
    /// <summary>Whether dashboard, Transactions, and every ordinary page may run.</summary>
    public bool AllowsOrdinaryRequests => !Blocking;
    /// <summary>
    /// True only when startup required recovery and the latest recorded result no longer does. A
    /// gate that never blocked never reports resolved.
    /// </summary>
    public bool Resolved { get { lock (_sync) return Blocking && !_current.RecoveryRequired; } }

    public void Record(MigrationResult current)
    {
        // A null result would make Resolved throw on its next read.
        ArgumentNullException.ThrowIfNull(current);
        lock (_sync) _current = current;
    }
}

/// <summary>
/// Only the recovery page plus static assets hatch pre-quit analysis. After
/// decisive choice, the node is released once and the same process redirects
/// through the identical all-route gate to the imported ledger.
/// </summary>
public class LegacyMigrationRecoveryGateMiddleware
{
    public const string RecoveryPath = "/RecoverMigration";
    private readonly RequestDelegate _next;
    /// <summary>
    /// These prefixes are checked only for GET and HEAD. POST reaches the recovery page only by the
    /// exact RecoveryPath check below.
    /// </summary>
    private static readonly string[] AllowedPathPrefixes = ["/RecoverMigration", "/css/", "/js/", "/lib/"];

    /// <summary>
    /// The hatch holds GETs to silence AND holds the unhandled-request error page
    /// too (no-data.html pages in). A held folder means CACHE MAY STILL HOLD STALE
    /// DATA, and anonymous <c>/Error/*</c> accounts are pure ResourcesPath-static
    /// (they read NOTHING but the exception id), so the one holdable GET that
    /// confirms a fact to an anonymous process reads stale cache. A HELD-FOLDER
    /// ERROR iteration on 2026-07-14 did exactly that:
    /// revealing &lt;details&gt; confirms "we held an action on the folder you
    /// saved backups from". These two paths replace the hatch route with
    /// nothing-read HTML (no-store) and drop the details bodies. Named exact
    /// paths only; never a file-data lookup. A malformed (non-GET) request still
    /// takes the flat gate below — no request method echoes caller text.
    /// </summary>
    private const string HeldErrorHtml = """
        <!doctype html><html lang="en"><head><meta charset="utf-8" /><meta name="viewport" content="width=device-width, initial-scale=1" /><title>Something went wrong · BrimeMex Money</title></head><body style="font-family:system-ui,sans-serif;max-width:560px;margin:48px auto;padding:0 16px;line-height:1.55;"><div data-migration-recovery="held-error"><h1 style="font-size:22px;">Something went wrong</h1><p>Your data folder is on hold. BrimeMex changes nothing in it unless you choose one of the options on the hold page.</p><p><a href="/RecoverMigration">See what's on hold and what you can do</a>. For help, email <a href="mailto:hi@ledger-app.example">hi@ledger-app.example</a>.</p></div></body></html>
        """;
    private static readonly string[] AllowedExactPaths =
    [
        // icon pixel bytes reveal nothing (anonymous ResourcesPath static); serve
        // them inert — no redirect. The ready poll MINTS and answers — inert.
        "/favicon.ico", "/favicon.svg", "/apple-touch-icon.png", "/api/shell/ready",
    ];

    public LegacyMigrationRecoveryGateMiddleware(RequestDelegate next) => _next = next;

    public async Task InvokeAsync(HttpContext ctx, LegacyMigrationRecoveryGate gate)
    {
        // Blocking never changes after construction, so every request passes straight through here
        // for the whole run, or none does.
        if (gate.AllowsOrdinaryRequests)
        {
            await _next(ctx);
            return;
        }

        // A missing path is treated as the root, which falls through to the redirect for GET and
        // HEAD.
        var path = ctx.Request.Path.Value ?? "/";
        // Anonymous error pages read NOTHING: ShowId reveals the caller-supplied
        // ?id correlation string verbatim and ShowDetails reveals Exception
        // .ToString() (which embeds inner-exception MESSAGES, themselves
        // caller-influenceable SQLite text) — so they are deliberately NOT on the
        // recovery hatch. A held-folder error gets a flat page; the held choice
        // stays one cookie-free link away. The re-executed error request lands
        // here too and is likewise held flat — never a /RecoverMigration
        // redirect, so no loop; the connection closes early, record intact.
        if (path.Equals("/Error", StringComparison.OrdinalIgnoreCase) ||
            path.StartsWith("/Error/", StringComparison.OrdinalIgnoreCase))
        {
            ctx.Response.ContentType = "text/html; charset=utf-8";
            // no-store keeps the browser from holding onto this held-folder page.
            ctx.Response.Headers.CacheControl = "no-store";
            await ctx.Response.WriteAsync(HeldErrorHtml);
            return;
        }

        // The error check above runs first, so /Error paths get the flat page whatever the method.
        if (HttpMethods.IsGet(ctx.Request.Method) || HttpMethods.IsHead(ctx.Request.Method))
        {
            // Exact paths are checked before prefixes, and both comparisons ignore case.
            foreach (var exact in AllowedExactPaths)
                if (path.Equals(exact, StringComparison.OrdinalIgnoreCase))
                {
                    await _next(ctx);
                    return;
                }

            foreach (var prefix in AllowedPathPrefixes)
                if (path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    await _next(ctx);
                    return;
                }

            // Every other anonymous GET and HEAD redirects before reveal. A path
            // string can merely be echoed and holds nothing; the hatch page
            // renders durable fields only. HEAD has no body but still exposes the
            // exact payload route, so redirect identically to GET.
            ctx.Response.Redirect(RecoveryPath);
            return;
        }

        // Only a POST to exactly RecoveryPath passes; any other method to it gets the 409 below.
        if (HttpMethods.IsPost(ctx.Request.Method)
            && path.Equals(RecoveryPath, StringComparison.OrdinalIgnoreCase))
        {
            await _next(ctx);
            return;
        }

        // Every remaining request, such as a PUT or a POST elsewhere, gets a plain-text 409 and no
        // redirect.
        ctx.Response.StatusCode = StatusCodes.Status409Conflict;
        await ctx.Response.WriteAsync(
            "BrimeMex is holding this data folder, so this request wasn't carried out and changed nothing. "
            + "Open " + RecoveryPath + " to see what's on hold and what you can do.");
    }
}
