using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace ZenviVia.Services;

/// <summary>
/// A production crash, restart, or series of restarts can occur in the
/// middle of an account merge/split after the DataService constructor and
/// before ASP.NET accepts requests. This type remembers whether recovery
/// has completed so the middleware and page can retry without replaying a
/// plan that was already committed.
/// </summary>
public sealed class AccountSourceRecoveryGate
{
    private readonly object _sync = new();
    private AccountSourceRecoveryState _state = AccountSourceRecoveryState.NotRun;
    private string? _failureMessage;
    private IReadOnlyList<string> _failedPlanHashes = [];
    private bool _failureIsRetryable = true;
    private int _recoveredCount;
    private readonly List<Action> _whenRecovered = [];

    private bool _failureIsMarkerInspectionUnavailable;
    private bool _failureFoundChangedFile;
    private bool _failedOnRestoreWitness;

    private int _exitWaiters;

    /// <summary>
    /// Acquires the recovery exit lease and records, under it, whether an
    /// interrupted account-source change is still pending.
    /// </summary>
    public ExclusiveExit BeginExclusiveExit(DataService data)
    {
        // The counter rises before the lease call and falls in finally, so ExitWaiters counts
        // callers blocked inside it and returns to zero even when the lease call throws.
        Interlocked.Increment(ref _exitWaiters);
        IDisposable lease;
        try
        {
            lease = data.AcquireAccountSourceRecoveryExitLease();
        }
        finally
        {
            Interlocked.Decrement(ref _exitWaiters);
        }
        try
        {
            // If the pending check throws, the lease is released before the exception leaves, so a
            // failed probe never keeps the exit held.
            return new ExclusiveExit(lease, data.AccountSourceRecoveryStillPending());
        }
        catch
        {
            lease.Dispose();
            throw;
        }
    }

    /// <summary>How many callers are currently waiting to acquire the recovery exit lease.</summary>
    public int ExitWaiters => Volatile.Read(ref _exitWaiters);

    public AccountSourceRecoveryState State
    {
        get { lock (_sync) { return _state; } }
    }

    public string? FailureMessage
    {
        get { lock (_sync) { return _failureMessage; } }
    }

    public IReadOnlyList<string> FailedPlanHashes
    {
        get { lock (_sync) { return _failedPlanHashes; } }
    }

    public bool FailureIsRetryable
    {
        get { lock (_sync) { return _failureIsRetryable; } }
    }

    public bool FailureIsMarkerInspectionUnavailable
    {
        get { lock (_sync) { return _failureIsMarkerInspectionUnavailable; } }
    }

    public bool FailureFoundChangedFile
    {
        get { lock (_sync) { return _failureFoundChangedFile; } }
    }

    public int RecoveredCount
    {
        get { lock (_sync) { return _recoveredCount; } }
    }

    public bool AllowsOrdinaryRequests => State == AccountSourceRecoveryState.Completed;

    /// <summary>Runs once the ledger is trustworthy, including when startup had
    /// already finished before the registration happened.</summary>
    public void WhenRecovered(Action action, ILogger? logger = null)
    {
        // The check and the Add share one lock with the drain in EnsureRecovered, so an action
        // registered during completion either lands in the list before the drain or sees Completed
        // and runs here, never neither.
        lock (_sync)
        {
            if (_state != AccountSourceRecoveryState.Completed)
            {
                _whenRecovered.Add(action);
                return;
            }
        }
        // The action runs outside the lock so a consumer that reads gate state or registers again
        // cannot deadlock; its failure is logged and never reaches the caller.
        try { action(); }
        catch (Exception ex) { logger?.LogError(ex, "A post-recovery consumer failed"); }
    }

    /// <summary>
    /// Callers hold _sync; the copy lets the actions run after the lock is released, each exactly
    /// once.
    /// </summary>
    private Action[] DrainWhenRecovered()
    {
        var actions = _whenRecovered.ToArray();
        _whenRecovered.Clear();
        return actions;
    }

    /// <param name="logger">Nullable so tests and tools can call the
    /// recovery directly without a host. Production hook sites always
    /// pass the logger so the catches that keep folders openable are
    /// not silent where an operator looks first.</param>
    public void EnsureRecovered(DataService data, ILogger? logger = null)
    {
        // State and witness are read together under the lock so the settled check sees one
        // consistent pair.
        bool failedOnRestoreWitness;
        AccountSourceRecoveryState preState;
        lock (_sync)
        {
            preState = _state;
            failedOnRestoreWitness = _failedOnRestoreWitness;
        }
        // A Completed gate counts as settled only while no pending financial write
        // or incomplete-restore marker needs a look.
        if (IsSettled(preState, failedOnRestoreWitness, data))
        {
            return;
        }
        // A Failed gate may release only after the disk markers it trusted remain settled.
        // The retained failure reason alone is never enough to let ordinary work resume.

        IDisposable? exitLease;
        try
        {
            // Settlement is checked first so a settled gate costs no lease; the lease is taken
            // outside _sync because acquiring it can block or throw.
            exitLease = data.AcquireAccountSourceRecoveryExitLease();
        }
        catch (Exception ex)
        {
            // Another window holds the recovery exit, which is the normal answer
            // to overlapping requests: answer blocked and let the next request,
            // after the window's redirect, acquire then.
            logger?.LogWarning(ex, "Another window holds the recovery exit; retrying on a later request");
            lock (_sync)
            {
                // Only NotRun, or a Failed or Blocked gate that is no longer settled, becomes
                // Blocked; a settled Failed or a Completed gate keeps its reason.
                if (_state == AccountSourceRecoveryState.NotRun
                    || (_state is AccountSourceRecoveryState.Failed or AccountSourceRecoveryState.BlockedByAnotherWindow
                        && !IsSettled(_state, _failedOnRestoreWitness, data)))
                {
                    _state = AccountSourceRecoveryState.BlockedByAnotherWindow;
                    _failedOnRestoreWitness = false;
                }
            }
            return;
        }

        // The lease stays held through the whole recovery and the consumer calls below, and is
        // released on every return path.
        using var exit = exitLease;
        Action[] recovered = [];
        lock (_sync)
        {
            // Another request may have filled the gate while this one waited: a
            // second full pass with the same working set runs every store's full
            // validation again for nothing, and a late Fail would overwrite the
            // settled success with a retryable one.
            if (IsSettled(_state, _failedOnRestoreWitness, data))
            {
                return;
            }
            try
            {
                // These early returns leave the state untouched (NotRun stays NotRun), so ordinary
                // requests stay blocked and a later request tries again.
                if (data.SetAsideUnfinished)
                {
                    return;
                }
                // A locked or erroring encryption state returns only when no pending save needs
                // inspection recovery; otherwise recovery proceeds to reach that save.
                if ((data.EncryptionLocked || data.EncryptionError)
                    && !data.PendingFinancialSaveNeedsInspectionRecovery)
                {
                    return;
                }
                if (data.EncryptionMigrationPending
                    && !data.HasAccountSourceRestoreIncompleteMarker
                    && !data.EncryptionKeyIsSessionOnly)
                {
                    return;
                }
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, "Could not determine encryption state before account source recovery");
                return;
            }
            // Witness and failure flags are cleared before each pass so a previous failure's
            // details cannot leak into this result.
            _failedOnRestoreWitness = false;
            _failureFoundChangedFile = false;
            _failureIsMarkerInspectionUnavailable = false;
            // The witness is not in the ledger recovery's input, so deciding
            // inside RecoverPendingAccountSourceMutationsIndependently would capture it
            // after a plan's own Recover step has landed, and then restart
            // clean over already-recovered files.
            try
            {
                // Pending financial writes are recovered before the marker is read, and both
                // before the ledger plans run.
                data.RecoverPendingFinancialWrites();
                var markerMessage = data.ReadAccountSourceRestoreIncompleteMarker();
                if (markerMessage is not null)
                {
                    // A marker makes the failure non-retryable and records the witness, so
                    // IsSettled keeps this Failed state only while the marker file still exists.
                    _state = AccountSourceRecoveryState.Failed;
                    _failureMessage = markerMessage;
                    _failedPlanHashes = [];
                    _failureIsRetryable = false;
                    _failedOnRestoreWitness = true;
                    logger?.LogError("A previous restore did not finish, so money stays closed: {Reason}", markerMessage);
                    return;
                }
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, "Could not finish financial recovery or read the incomplete-restore marker");
                _state = AccountSourceRecoveryState.Failed;
                var hasPendingWrite = data.HasPendingFinancialWrite;
                var markerPathNow = Path.Combine(data.DataFolder, "account-source-restore-incomplete.json");
                // Retryable only when a write is pending, no marker exists on disk, and the error
                // is an access fault (IO or permission) rather than invalid data; note the
                // precedence: the `is not InvalidDataException` test is applied before the or.
                var ledgerNeedsInspectionRecovery = hasPendingWrite
                    && !File.Exists(markerPathNow)
                    && ex is not InvalidDataException
                    && ex is IOException or UnauthorizedAccessException;
                _failureIsRetryable = ledgerNeedsInspectionRecovery;
                _failureIsMarkerInspectionUnavailable = ledgerNeedsInspectionRecovery
                    && ex is MarkerSafetyInspectionUnavailableException;
                // The flag comes from a key in the exception's Data dictionary, set by whoever
                // threw.
                _failureFoundChangedFile = ex.Data.Contains("BrimeMex.FileChangedOutside");
                _failureMessage = hasPendingWrite
                    ? _failureIsRetryable
                        ? "An interrupted financial save could not access its files. Close other apps using the data folder, check that it is writable and has free space, then retry. Your saved recovery record is preserved. " + ex.Message
                        : "An interrupted financial save could not finish. Preserve the data folder and restore a known-good backup. " + ex.Message
                    : "BrimeMex could not confirm that the last restore finished.";
                _failedPlanHashes = [];
                return;
            }

            try
            {
                // Each plan reports its own outcome, so one failed plan does not prevent the
                // others from recovering; the count covers successes only.
                var outcomes = data.RecoverPendingAccountSourceMutationsIndependently();
                var failedOutcomes = outcomes.Where(outcome => !outcome.Recovered).ToArray();
                _recoveredCount = outcomes.Count(outcome => outcome.Recovered);
                if (failedOutcomes.Length == 0)
                {
                    _state = AccountSourceRecoveryState.Completed;
                    _failureMessage = null;
                    _failedPlanHashes = [];
                    // Draining happens inside the lock, in the same step that sets Completed, so
                    // WhenRecovered cannot add an action that would be missed.
                    recovered = DrainWhenRecovered();
                }
                else
                {
                    _state = AccountSourceRecoveryState.Failed;
                    _failureMessage = string.Join("; ",
                        failedOutcomes.Select(failure => failure.FailureMessage));
                    _failedPlanHashes = failedOutcomes.Select(failure => failure.PlanHash).ToArray();
                    // The whole failure is retryable only if every failed plan is.
                    _failureIsRetryable = failedOutcomes.All(failure => failure.Retryable);
                    _failureFoundChangedFile = failedOutcomes.Any(failure => failure.FileChangedOutside);
                    logger?.LogError("{FailedCount} interrupted account merge/split operation(s) could not be finished: {Failures}",
                        failedOutcomes.Length, _failureMessage);
                }
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, "Account source mutation recovery could not run");
                _state = AccountSourceRecoveryState.Failed;
                _failureMessage = ex.Message;
                _failedPlanHashes = [];
                _failureIsRetryable = true;
            }
        }
        // Consumers run after the lock is released but before the using block releases the exit
        // lease.
        foreach (var action in recovered)
        {
            try { action(); }
            catch (Exception ex) { logger?.LogError(ex, "A post-recovery consumer failed"); }
        }
    }

    private static bool LedgerNeedsALook(DataService data)
        => data.HasPendingFinancialWrite || data.HasAccountSourceRestoreIncompleteMarker;

    /// <summary>
    /// Completed counts only while no pending write or marker exists. Failed counts unless it came
    /// from the witness and that marker has since gone, which forces a fresh pass. NotRun and
    /// Blocked are never settled.
    /// </summary>
    private static bool IsSettled(AccountSourceRecoveryState state, bool failedOnRestoreWitness, DataService data)
        => state switch
        {
            AccountSourceRecoveryState.Completed => !LedgerNeedsALook(data),
            AccountSourceRecoveryState.Failed => !failedOnRestoreWitness || data.HasAccountSourceRestoreIncompleteMarker,
            _ => false,
        };

    /// <summary>Used after a user-initiated retry has made another attempt possible.</summary>
    public void ResetForRetry()
    {
        lock (_sync)
        {
            // Only a Failed gate resets; Completed, NotRun and Blocked gates are left as they are.
            if (_state != AccountSourceRecoveryState.Failed)
            {
                return;
            }

            _state = AccountSourceRecoveryState.NotRun;
            _failureMessage = null;
            _failedPlanHashes = [];
            _failureIsRetryable = true;
            _failureFoundChangedFile = false;
            _failureIsMarkerInspectionUnavailable = false;
            _failedOnRestoreWitness = false;
        }
    }

    /// <summary>Called after an interrupted restore so a completed gate
    /// re-evaluates recovery on the next request.</summary>
    public void ReconsiderAfterInterruptedRestore()
    {
        lock (_sync)
        {
            // A Failed gate is reasoned and must not lose its reason to a restore.
            if (_state == AccountSourceRecoveryState.Completed)
            {
                _state = AccountSourceRecoveryState.NotRun;
            }
        }
    }

    public sealed class ExclusiveExit : IDisposable
    {
        private readonly IDisposable _lease;
        private bool _released;

        internal ExclusiveExit(IDisposable lease, bool isEligible)
        {
            _lease = lease;
            IsEligible = isEligible;
        }

        public bool IsEligible { get; }

        public void Dispose()
        {
            if (_released)
            {
                return;
            }
            _released = true;
            _lease.Dispose();
        }
    }
}

public class AccountSourceRecoveryGateMiddleware
{
    /// <summary>
    /// Both arrays are fixed at type load; IsPageView reuses them so assets and recovery paths
    /// never claim the Data Health landing.
    /// </summary>
    private static readonly string[] AllowedPathPrefixes = [.. GateRecoveryPaths.Prefixes, "/css/", "/js/", "/lib/"];

    private static readonly string[] AllowedExactPaths = [.. new[] { "/favicon.ico", "/favicon.svg", "/apple-touch-icon.png" }, .. GateRecoveryPaths.ExactPaths];

    private readonly RequestDelegate _next;

    public AccountSourceRecoveryGateMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task InvokeAsync(
        HttpContext ctx,
        AccountSourceRecoveryGate gate,
        DataService data,
        ILogger<AccountSourceRecoveryGateMiddleware> logger)
    {
        // Once recovery completes, this is a single state read and an immediate
        // pipeline pass-through.
        gate.EnsureRecovered(data, logger);
        var path = ctx.Request.Path.Value ?? "/";

        if (gate.AllowsOrdinaryRequests)
        {
            // The first page view claims a pending Data Health landing itself,
            // before any banner renders. Every other request shape leaves the
            // page to the visit that renders it.
            if (IsPageView(ctx, path))
            {
                var aside = ctx.RequestServices?.GetService(typeof(UnfinishedChangeSetAside)) as UnfinishedChangeSetAside;
                // The landing is taken at most once, and only by a page view, so the redirect
                // happens on the visit that renders the banner.
                if (aside is not null && aside.TryTakePendingDataHealthLanding())
                {
                    ctx.Response.Redirect("/DataHealth#set-aside");
                    return;
                }
            }
            await _next(ctx);
            return;
        }

        // The Import exit is only a plain GET with no handler, or a POST with handler=Cancel.
        var importCancellationExit = string.Equals(path, "/Import", StringComparison.OrdinalIgnoreCase)
            && ((Microsoft.AspNetCore.Http.HttpMethods.IsGet(ctx.Request.Method)
                    && ctx.Request.Query["handler"].Count == 0)
                || (Microsoft.AspNetCore.Http.HttpMethods.IsPost(ctx.Request.Method)
                    && string.Equals((string?)ctx.Request.Query["handler"], "Cancel", StringComparison.OrdinalIgnoreCase)));
        if (importCancellationExit
            && gate.State == AccountSourceRecoveryState.NotRun
            && data.ImportCancellationCanPassUnreadableRegistry())
        {
            var noPendingChange = false;
            // If the pending check throws, noPendingChange stays false and the request falls
            // through to the blocking rules below.
            try { noPendingChange = !data.AccountSourceRecoveryStillPending(); }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                logger.LogWarning(ex, "Could not prove the Import Cancel exit has no interrupted account change");
            }
            if (noPendingChange)
            {
                await _next(ctx);
                return;
            }
        }
        // A key held only in the static (a just-finished recovery drain) proves
        // no durable root; its disk marker is a session-fencing cover that
        // presents exactly like a dead process's leftover and must never reach
        // a recovery exit.
        if (gate.State == AccountSourceRecoveryState.NotRun
            && path.StartsWith("/DataSecurity", StringComparison.OrdinalIgnoreCase)
            && data.EncryptionMigrationPending
            && !data.HasAccountSourceRestoreIncompleteMarker
            && !data.EncryptionKeyIsSessionOnly)
        {
            await _next(ctx);
            return;
        }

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

        // The recovery page itself is always served, so the exit cannot be removed.
        if (path.StartsWith("/RecoverAccounts", StringComparison.OrdinalIgnoreCase))
        {
            await _next(ctx);
            return;
        }

        if (GateRecoveryPaths.IsLedgerRestoreAccess(ctx.Request))
        {
            await _next(ctx);
            return;
        }

        // The path is read again from the request before this comparison.
        path = ctx.Request.Path.Value ?? "/";
        if (string.Equals(path, "/SetAsideUnfinishedChange", StringComparison.OrdinalIgnoreCase))
        {
            await _next(ctx);
            return;
        }
        // The continuity hold's exit stays open while the hold is up and no
        // incomplete-restore marker fences it. An unreadable hold file serves
        // no exit.
        if (GateRecoveryPaths.IsContinuityHoldExitAccess(ctx.Request)
            && !data.HasAccountSourceRestoreIncompleteMarker
            && ContinuityHoldIsUp(data))
        {
            await _next(ctx);
            return;
        }

        if (GateRecoveryPaths.IsVaultSurvivorAccess(ctx.Request))
        {
            await _next(ctx);
            return;
        }

        // The keyed-restore witness picks which restore pages open and where blocked GETs go,
        // /RestoreIncomplete instead of /RecoverAccounts.
        var keyedRestoreWitness = BackupService.HasUnfinishedKeyedRestoreIn(data.DataFolder);
        // Only a keyed-restore witness opens the keyed-restore recovery pages.
        if (keyedRestoreWitness && GateRecoveryPaths.IsKeyedRestoreRecoveryAccess(ctx.Request))
        {
            await _next(ctx);
            return;
        }

        // Without a witness, the locked-data restore page is reachable while the
        // data is locked.
        if (!keyedRestoreWitness && GateRecoveryPaths.IsLockedDataRestoreAccess(ctx.Request)
            && data.EncryptionLocked)
        {
            await _next(ctx);
            return;
        }

        // Blocked GETs redirect to a recovery page; every other method gets 409 with no redirect,
        // so a form post is never replayed.
        if (ctx.Request.Method == "GET")
        {
            ctx.Response.Redirect(keyedRestoreWitness ? "/RestoreIncomplete" : "/RecoverAccounts");
            return;
        }

        ctx.Response.StatusCode = StatusCodes.Status409Conflict;
        // Extension upload paths get a JSON refusal body instead of plain text.
        if (ExtensionUploadRefusal.IsExtensionUploadPath(ctx.Request.Path))
        {
            await ctx.Response.WriteAsJsonAsync(ExtensionUploadRefusal.NotSaved());
            return;
        }

        await ctx.Response.WriteAsync(
            "BrimeMex is finishing an interrupted financial change and cannot change money until it is resolved. Open /RecoverAccounts in your browser to see what failed and the ways to resolve it.");
    }

    /// <summary>True while the continuity hold holds writes. An unreadable
    /// hold file cannot certify that a restore would own the exit bytes, so the
    /// continuity answer stays fail-closed.</summary>
    internal static bool ContinuityHoldIsUp(DataService data)
    {
        // Any exception reads as no hold, which keeps the continuity exit closed.
        try { return data.ReadContinuityHold(null, ContinuityHold.ChromeLeaseWait).HoldsWrites; }
        catch (Exception) { return false; }
    }

    private static bool IsPageView(HttpContext ctx, string path)
    {
        // GET only: POST handlers are mutations and may each own their landing.
        if (!HttpMethods.IsGet(ctx.Request.Method)) return false;
        // A document request, not a bare fetch the page makes of ITS OWN
        // surface: the visit that claims the landing must be the one carrying
        // the banner (a surface's refresh-after-write fetch renders nothing and
        // would burn the claim), and the recovery pages dismissed above must not
        // bounce to a second page over the surface they named.
        var accept = ctx.Request.Headers.Accept;
        if (!accept.ToString().Contains("text/html", StringComparison.OrdinalIgnoreCase)) return false;
        if (path.StartsWith("/DataHealth", StringComparison.OrdinalIgnoreCase)
            || path.StartsWith("/api/", StringComparison.OrdinalIgnoreCase)
            || Path.HasExtension(path)) return false;
        foreach (var allowed in AllowedExactPaths)
            if (string.Equals(path, allowed, StringComparison.OrdinalIgnoreCase)) return false;
        foreach (var prefix in AllowedPathPrefixes)
            if (path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return false;
        return true;
    }
}
