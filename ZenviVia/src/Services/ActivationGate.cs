using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ZenviVia.Services;

/// <summary>
/// Gates the app on activation. Recovery paths, static assets and data take-out
/// stay open while unactivated; exploring visitors browse example data but cannot
/// import or capture. Other pages redirect to /Activate so the money UI is never exposed.
/// </summary>
public class ActivationGateMiddleware
{
    private static readonly string[] AllowedPathPrefixes = [.. GateRecoveryPaths.Prefixes, "/css/", "/js/", "/lib/"];

    private static readonly string[] AllowedExactPaths = [.. new[] { "/favicon.ico" }, .. GateRecoveryPaths.ExactPaths];

    /// <summary>Pages an exploring (example-data) visitor must never see — importing,
    /// review, capture.</summary>
    private static readonly string[] ExploreBlockedPagePrefixes =
        ["/Import", "/AutoImport", "/PdfReview", "/Captured"];

    /// <summary>API routes exploration can't reach: a fetch() bypasses a page
    /// redirect, but a raw 403 stops the save.</summary>
    private static readonly string[] ExploreBlockedApiPrefixes =
        ["/api/import-from-extension", "/api/intake-pdf"];

    private readonly RequestDelegate _next;

    public ActivationGateMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task InvokeAsync(HttpContext ctx, ActivationService activation, ExploreModeService explore, DataService data, AccountSourceRecoveryGate accounts)
    {
        // The activation flag is read once so the folder sync and the pass-through decision use
        // the same value.
        bool activated = activation.IsActivated;
        explore.SyncDataFolder(activated);

        if (activated)
        {
            await _next(ctx);
            return;
        }

        var path = ctx.Request.Path.Value ?? "/";

        foreach (var allowed in AllowedExactPaths)
        {
            if (string.Equals(path, allowed, StringComparison.OrdinalIgnoreCase))
            {
                await _next(ctx);
                return;
            }
        }

        foreach (var prefix in AllowedPathPrefixes)
        {
            if (path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                await _next(ctx);
                return;
            }
        }

        if (GateRecoveryPaths.IsVaultSurvivorAccess(ctx.Request))
        {
            await _next(ctx);
            return;
        }

        // Take Your Data hands back what was put in. It is not a money read, so it
        // serves unactivated.
        if (GateRecoveryPaths.IsTakeYourDataAccess(ctx.Request))
        {
            await _next(ctx);
            return;
        }

        // The data gates send every page, Take Your Data's included, to the page of their hold; it
        // and the exits it renders stay open while that hold is up.
        if (GateRecoveryPaths.IsDataHoldAccess(ctx.Request, data, accounts))
        {
            await _next(ctx);
            return;
        }

        // Exploring visitors are routed here before the extension-capture check, so in that mode
        // the capture API always gets the exploring 403.
        if (explore.IsExploring)
        {
            foreach (var prefix in ExploreBlockedApiPrefixes)
            {
                if (path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    ctx.Response.StatusCode = StatusCodes.Status403Forbidden;
                    await ctx.Response.WriteAsJsonAsync(new
                    {
                        ok = false,
                        error = "exploring_example_data",
                        message = "BrimeMex Money is exploring with example data right now — nothing was saved. Activate the app to bring your own data in; captures work normally after that.",
                    });
                    return;
                }
            }

            foreach (var prefix in ExploreBlockedPagePrefixes)
            {
                if (path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    // 303 — POST handlers on these pages must not replay an import
                    // form into the landing.
                    var loc = "/Activate?boundary=bring-your-own-data";
                    // A GET gets the default redirect; other methods get 303 so the browser
                    // follows with a GET and does not resubmit the form.
                    if (ctx.Request.Method == "GET") ctx.Response.Redirect(loc);
                    else
                    {
                        ctx.Response.StatusCode = StatusCodes.Status303SeeOther;
                        ctx.Response.Headers.Location = loc;
                    }
                    return;
                }
            }

            // Every other page an explorer can reach shows the example data.
            await _next(ctx);
            return;
        }

        // An unactivated extension capture is accepted only where the activation
        // allows captures while locked.
        if (path.StartsWith("/api/import-from-extension", StringComparison.OrdinalIgnoreCase))
        {
            if (activation.CanReceiveExtensionCapturesWhileLocked)
            {
                await _next(ctx);
                return;
            }

            ctx.Response.StatusCode = StatusCodes.Status403Forbidden;
            await ctx.Response.WriteAsJsonAsync(new
            {
                ok = false,
                error = "not_activated",
                message = "Activate BrimeMex Money before capturing bank files. Nothing was saved.",
            });
            return;
        }

        // Unactivated GETs go to /Activate; other methods get 503 since a redirect would drop
        // their body.
        if (ctx.Request.Method == "GET")
        {
            ctx.Response.Redirect("/Activate");
            return;
        }

        ctx.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
        await ctx.Response.WriteAsync("App not activated. Open /Activate in your browser.");
    }
}

public class ActivationReverifyService : BackgroundService
{
    /// <summary>
    /// The wake-up interval is 6 hours, but a re-verify call happens only when the last
    /// verification is missing or at least 7 days old, so at most about one call per week plus up
    /// to 6 hours.
    /// </summary>
    private static readonly TimeSpan CheckEvery = TimeSpan.FromHours(6);

    private readonly ActivationService _activation;
    private readonly Microsoft.Extensions.Logging.ILogger<ActivationReverifyService> _log;
    private readonly LegacyMigrationRecoveryGate? _migration;

    public ActivationReverifyService(ActivationService activation, Microsoft.Extensions.Logging.ILogger<ActivationReverifyService> log,
        LegacyMigrationRecoveryGate? migration = null)
    {
        _activation = activation;
        _log = log;
        _migration = migration;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // While a legacy migration blocks, this pass declines.
        if (_migration?.Blocking == true) return;

        // Give the app a moment to settle before the first check.
        try { await Task.Delay(TimeSpan.FromMinutes(2), stoppingToken); }
        catch (OperationCanceledException) { return; }

        // One failed iteration must not end the loop.
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Re-verify when there is no verification yet or the last one is a week old.
                if (_activation.LastVerifiedAt is null
                    || DateTime.UtcNow - _activation.LastVerifiedAt.Value >= TimeSpan.FromDays(7))
                {
                    // An exception here is logged, and the loop waits the full interval before
                    // trying again.
                    await _activation.ReVerifyAsync(stoppingToken);
                }
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "ActivationReverifyService loop iteration failed");
            }

            try { await Task.Delay(CheckEvery, stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }
}
