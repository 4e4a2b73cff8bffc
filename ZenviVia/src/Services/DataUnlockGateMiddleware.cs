namespace ZenviVia.Services;

/// <summary>
/// Gates every request on the data's encryption state. A keyed restore left unfinished in the
/// data folder sends everything but its recovery routes to /RestoreIncomplete (or answers 409).
/// When the data is locked, or an interrupted encryption migration is pending, pages redirect to
/// /UnlockData, /RecoverAccounts or /DataSecurity and other requests get 423; static assets and
/// the recovery routes stay reachable.
/// </summary>
public class DataUnlockGateMiddleware
{
    /// <summary>
    /// This is built once from GateRecoveryPaths.Prefixes plus the static asset folders, so pages
    /// can still load their CSS and JS while the gate blocks everything else. The matching is a
    /// case-insensitive StartsWith. That means a prefix without a trailing slash would also admit
    /// every path that begins with the same text.
    /// </summary>
    private static readonly string[] AllowedPathPrefixes = GateRecoveryPaths.Prefixes.Concat(new[]
    {
        "/css/", "/js/", "/lib/"
    }).ToArray();

    /// <summary>Icons and the gate's recovery pages stay reachable. /RecoverAccounts is this gate's
    /// landing only while recovery is ready; locked data and a pending migration have pages of their own.</summary>
    private static readonly string[] AllowedExactPaths = new[]
    {
        "/favicon.ico", "/favicon.svg", "/apple-touch-icon.png"
    }.Concat(GateRecoveryPaths.ExactPaths).Where(p => p != "/RecoverAccounts").ToArray();

    private readonly RequestDelegate _next;

    public DataUnlockGateMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task InvokeAsync(HttpContext ctx, DataService data)
    {
        // A keyed restore left unfinished in this folder blocks every route except the
        // recovery ones.
        if (BackupService.HasUnfinishedKeyedRestoreIn(data.DataFolder))
        {
            // An empty path is treated as "/", and "/" is in neither allow list, so such a request
            // falls through to the redirect or refusal below.
            var blockedPath = ctx.Request.Path.Value ?? "/";
            if (IsAllowed(blockedPath) || GateRecoveryPaths.IsKeyedRestoreRecoveryAccess(ctx.Request) || GateRecoveryPaths.IsVaultSurvivorAccess(ctx.Request))
            {
                await _next(ctx);
                return;
            }
            // Plain GETs get a redirect, and so do restore or set-aside form posts aimed at this
            // folder. Those posts are sent to /RestoreIncomplete instead of getting a bare 409, so
            // the browser ends up on a page that explains the unfinished restore.
            if (ctx.Request.Method == "GET" || GateRecoveryPaths.IsLedgerRestoreAccess(ctx.Request) || GateRecoveryPaths.IsLockedDataRestoreAccess(ctx.Request)
                || (HttpMethods.IsPost(ctx.Request.Method)
                    && string.Equals(blockedPath, "/SetAsideUnfinishedChange", StringComparison.OrdinalIgnoreCase)))
            {
                ctx.Response.Redirect("/RestoreIncomplete");
                return;
            }
            // Any other method gets 409 and a readable explanation. Uploads from the browser
            // extension get a JSON body it can parse instead.
            ctx.Response.StatusCode = 409;
            if (ExtensionUploadRefusal.IsExtensionUploadPath(ctx.Request.Path))
            {
                // A structured refusal for the browser extension's uploads.
                await ctx.Response.WriteAsJsonAsync(ExtensionUploadRefusal.NotSaved());
            }
            else
            {
                await ctx.Response.WriteAsync("A restore didn't finish in this data folder. Open /RestoreIncomplete in your browser to see the ways to finish or end it.");
            }
            return;
        }

        var setAsideUnfinished = data.SetAsideUnfinished;
        var path = ctx.Request.Path.Value ?? "/";
        // This is only the POST choice on the set-aside page. It is excluded from the content
        // re-check below, so making the choice never triggers a fresh inspection first.
        var setAsideChoice = HttpMethods.IsPost(ctx.Request.Method)
            && string.Equals(path, "/SetAsideUnfinishedChange", StringComparison.OrdinalIgnoreCase);
        var importPreviewChoice = HttpMethods.IsPost(ctx.Request.Method)
            && string.Equals(path, "/Import", StringComparison.OrdinalIgnoreCase)
            && string.Equals((string?)ctx.Request.Query["handler"], "Preview", StringComparison.OrdinalIgnoreCase);
        // True for any GET without a handler query, on any path. It only means "the import page
        // load" after importVarietyChoice combines it with the /Import path check.
        bool importLoadChoice =
            HttpMethods.IsGet(ctx.Request.Method) && ctx.Request.Query["handler"].Count == 0;
        // The import page's own GET, or its Cancel post.
        bool importVarietyChoice =
            (string.Equals(path, "/Import", StringComparison.OrdinalIgnoreCase)
                && (importLoadChoice
                    || (HttpMethods.IsPost(ctx.Request.Method)
                        && string.Equals((string?)ctx.Request.Query["handler"], "Cancel", StringComparison.OrdinalIgnoreCase))));
        // /UnlockData is explicitly carved out of the allow list here. The reason is that it has
        // to pass through the re-check and the recoveryReady redirect below, even though IsAllowed
        // admits it later in this method.
        bool isAllowed = IsAllowed(path) && !string.Equals(path, "/UnlockData", StringComparison.OrdinalIgnoreCase);

        // When data is set aside, the encryption state is not re-derived at all, and locked stays
        // true regardless of what is on disk. Import cancel and import preview each get their own
        // narrow re-proof. Only other non-recovery requests run the full inspection plus the
        // by-content re-proof.
        if (!setAsideUnfinished)
        {
            if (importVarietyChoice)
            {
                data.ReproveEncryptionStateForImportCancellation();
            }
            else if (importPreviewChoice)
            {
                data.ReproveEncryptionStateForImportPreview();
            }
            else if (!isAllowed && !GateRecoveryPaths.IsLedgerRestoreAccess(ctx.Request) && !setAsideChoice)
            {
                // Inspection runs before the by-content re-proof. Both update the state that
                // EncryptionLocked and the other properties report, and those properties are read
                // just below.
                data.InspectEncryptionAdmission();
                data.ReproveEncryptionStateByContent();
            }
        }

        // Set-aside data always counts as locked. recoveryReady requires real locked data, not
        // set-aside data, and a pending financial save that needs inspection recovery.
        bool locked = setAsideUnfinished || data.EncryptionLocked;
        bool recoveryReady = !setAsideUnfinished && data.EncryptionLocked && data.PendingFinancialSaveNeedsInspectionRecovery;
        // When the registry is unreadable, an import cancel or import load may pass through while
        // the data is locked, so that it can finish its handoff. This is only allowed when the
        // data service confirms it.
        bool cancelHandoffClear = !setAsideUnfinished
            && importVarietyChoice
            && data.EncryptionLocked
            && data.ImportCancellationCanPassUnreadableRegistry();
        // A session-only key, or a marker saying an account-source restore is incomplete,
        // suppresses the migration gate. In those cases an interrupted migration does not force
        // /DataSecurity.
        bool pendingMigration = data.EncryptionMigrationPending
            && !data.HasAccountSourceRestoreIncompleteMarker && !data.EncryptionKeyIsSessionOnly;
        if ((!locked || cancelHandoffClear) && !pendingMigration)
        {
            await _next(ctx);
            return;
        }

        var gatePath = ctx.Request.Path.Value ?? "/";
        // When recovery is ready, a bare GET of /UnlockData (with or without a trailing slash) is
        // sent to /RecoverAccounts instead. Any handler query skips this redirect.
        if (recoveryReady && HttpMethods.IsGet(ctx.Request.Method))
        {
            if (ctx.Request.Query["handler"].Count == 0
                && (string.Equals(gatePath, "/UnlockData", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(gatePath, "/UnlockData/", StringComparison.OrdinalIgnoreCase)))
            {
                ctx.Response.Redirect("/RecoverAccounts");
                return;
            }
        }
        // Allow-listed paths pass here, including /UnlockData, which was excluded only from the
        // re-check decision above, and /RecoverAccounts when recovery is ready, as this gate sends there.
        if (IsAllowed(gatePath) || (recoveryReady && string.Equals(gatePath, "/RecoverAccounts", StringComparison.OrdinalIgnoreCase)))
        { await _next(ctx); return; }
        if (!setAsideUnfinished && data.EncryptionLocked
            && (GateRecoveryPaths.IsLockedDataRestoreAccess(ctx.Request)
                || (recoveryReady && GateRecoveryPaths.IsLedgerRestoreAccess(ctx.Request))))
        {
            await _next(ctx);
            return;
        }
        // A pending migration on unlocked data is finished from /DataSecurity.
        if (pendingMigration && !locked && gatePath.StartsWith("/DataSecurity", StringComparison.OrdinalIgnoreCase))
        {
            await _next(ctx);
            return;
        }
        // This lets the set-aside choice through when data is really locked, but never when the
        // encryption mode is Error (the state could not be read).
        if (data.EncryptionLocked && !data.SetAsideUnfinished
            && HttpMethods.IsPost(ctx.Request.Method) && string.Equals(gatePath, "/SetAsideUnfinishedChange", StringComparison.OrdinalIgnoreCase)
            && data.EncryptionModeValue != DataService.EncMode.Error)
        {
            await _next(ctx);
            return;
        }
        if (GateRecoveryPaths.IsVaultSurvivorAccess(ctx.Request))
        {
            await _next(ctx);
            return;
        }

        // Only GETs are redirected, since a redirect from a POST would lose the body. The order of
        // choice is recovery first, then unlock, and then /DataSecurity for a migration pending on
        // unlocked data.
        if (ctx.Request.Method == "GET")
        {
            ctx.Response.Redirect(recoveryReady
                ? "/RecoverAccounts"
                : locked ? "/UnlockData" : "/DataSecurity");
            return;
        }
        // 423 Locked applies both to locked data and to a pending migration. The text says which
        // of the two happened.
        ctx.Response.StatusCode = 423;
        if (ExtensionUploadRefusal.IsExtensionUploadPath(ctx.Request.Path))
        {
            await ctx.Response.WriteAsJsonAsync(locked
                ? ExtensionUploadRefusal.DataLocked()
                : ExtensionUploadRefusal.EncryptionMigrationPending());
        }
        else
        {
            await ctx.Response.WriteAsync(locked
                ? "Your data is encrypted and locked. Open /UnlockData in your browser."
                : "BrimeMex is finishing an interrupted encryption migration. Open /DataSecurity, close any data file held by another program, and retry there.");
        }
    }

    private static bool IsAllowed(string path)
    {
        foreach (var exact in AllowedExactPaths)
        {
            if (string.Equals(path, exact, StringComparison.OrdinalIgnoreCase)) return true;
        }
        foreach (var prefix in AllowedPathPrefixes)
        {
            if (path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }
}
