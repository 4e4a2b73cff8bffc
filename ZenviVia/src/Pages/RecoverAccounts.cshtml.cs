/*
 * Serves the page shown while the account-source recovery gate is blocking ordinary requests. A
 * GET sends the user home once the gate allows requests again; otherwise Describe copies the
 * gate's state into the view properties. Retry takes an exclusive exit lease, resets the gate and
 * reruns recovery, then goes home on success or redisplays the page with RetryFailed set. Every
 * handler is first diverted to /RestoreIncomplete while a keyed restore is unfinished in the data
 * folder.
 */
using ZenviVia.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Logging;

namespace ZenviVia.Pages;

public class RecoverAccountsModel : PageModel
{
    public IReadOnlyList<string> FailedPlanHashes { get; private set; } = Array.Empty<string>();
    public bool FailureIsRetryable { get; private set; } = true;
    private readonly AccountSourceRecoveryGate _gate;
    private readonly DataService _data;
    private readonly ILogger<RecoverAccountsModel>? _log;
    private readonly UnfinishedChangeSetAside? _setAside;
    public bool LockedWithUnfinishedRestore { get; private set; }
    public string? FailureMessage { get; private set; }
    public bool RetryFailed { get; private set; }
    public bool WaitingForUnlock { get; private set; }
    public bool BlockedByAnotherWindow { get; private set; }
    public bool FileAccessRetryOnly => _gate.FailureIsMarkerInspectionUnavailable;

    public RecoverAccountsModel(AccountSourceRecoveryGate gate, DataService data,
        ILogger<RecoverAccountsModel>? log = null,
        UnfinishedChangeSetAside? setAside = null)
    {
        _gate = gate;
        _data = data;
        _log = log;
        _setAside = setAside;
    }

    /// <summary>
    /// Runs before both handlers, so an unfinished keyed restore takes precedence over any recovery
    /// state on this page.
    /// </summary>
    public override void OnPageHandlerExecuting(PageHandlerExecutingContext context)
    {
        if (BackupService.HasUnfinishedKeyedRestoreIn(_data.DataFolder))
            context.Result = Redirect("/RestoreIncomplete");
        base.OnPageHandlerExecuting(context);
    }

    public bool FailureFoundChangedFile { get; private set; }
    public bool Failed { get; private set; }

    /// <summary>
    /// True when recovery failed on the phone-balance hold and the continuity
    /// record still holds writes (or could not be read), so the page points to
    /// finishing or setting aside that review first.
    /// </summary>
    public bool ContinuityHoldFirst { get; private set; }

    /// <summary>
    /// True when recovery failed on the phone-balance hold but the continuity
    /// record no longer holds writes.
    /// </summary>
    public bool ContinuityHoldCleared { get; private set; }

    /// <summary>
    /// Set-aside results carried across the redirect so they render on the
    /// following GET.
    /// </summary>
    [TempData]
    public string? SetAsideMessage { get; set; }

    [TempData]
    public string? SetAsideSnapshotBlockedBy { get; set; }

    [TempData]
    public string? SetAsideSnapshotBlockedByKind { get; set; }

    public IActionResult OnGet()
    {
        if (_gate.AllowsOrdinaryRequests)
            return Redirect("/");
        Describe();
        return Page();
    }

    public IActionResult OnPostRetry()
    {
        // The lease is declared outside the try so the using block below can dispose it. A busy
        // lease surfaces as IOException and is reported as a failed retry without resetting the
        // gate.
        AccountSourceRecoveryGate.ExclusiveExit? lease = null;
        try
        {
            lease = _gate.BeginExclusiveExit(_data);
        }
        catch (IOException ex)
        {
            _log?.LogWarning(ex,
                "Recovery exit lease was busy on retry");
            RetryFailed = true;
            Describe();
            return Page();
        }

        using (lease)
        {
            // Eligible or not, the gate is reset and recovery rerun while the lease is still held.
            // A gate that then allows ordinary requests sends the user home.
            if (!lease.IsEligible)
            {
                _gate.ResetForRetry();
                _gate.EnsureRecovered(_data, _log);
                if (_gate.AllowsOrdinaryRequests)
                    return Redirect("/");
                RetryFailed = true;
                Describe();
                return Page();
            }

            _gate.ResetForRetry();
            _gate.EnsureRecovered(_data, _log);
            if (_gate.AllowsOrdinaryRequests)
                return Redirect("/");
        }
        // Reached only when recovery ran under an eligible lease and the gate still blocks. The
        // using block has already disposed the lease before the page is described.
        RetryFailed = true;
        Describe();
        return Page();
    }

    private void Describe()
    {
        WaitingForUnlock = _gate.State == AccountSourceRecoveryState.NotRun;
        BlockedByAnotherWindow = _gate.State == AccountSourceRecoveryState.BlockedByAnotherWindow;
        FailureMessage = _gate.FailureMessage;
        FailedPlanHashes = _gate.FailedPlanHashes;
        FailureIsRetryable = _gate.FailureIsRetryable;
        FailureFoundChangedFile = _gate.FailureFoundChangedFile;
        Failed = _gate.State == AccountSourceRecoveryState.Failed;
        // The continuity record is read only for these two phone-balance hold messages, matched by
        // their exact text. A different wording from the gate skips this check and leaves both
        // hold flags false.
        if (Failed && _gate.FailureMessage is
            "A phone balance you accepted has not finished saving, so BrimeMex is holding desktop changes. Open Review a phone balance to finish it or set it aside."
            or "BrimeMex can't read the phone balance review list, so it is holding desktop changes. Open Review a phone balance to set that list aside.")
        {
            bool held;
            try
            {
                held = _data.ReadContinuityHold(
                    leaseWait: ContinuityHold.ChromeLeaseWait).HoldsWrites;
            }
            catch (Exception)
            {
                // An unreadable continuity record counts as still holding
                // writes.
                held = true;
            }

            // After a matching hold failure exactly one of these is true; the unreadable-record
            // case lands on ContinuityHoldFirst.
            ContinuityHoldFirst = held;
            ContinuityHoldCleared = !held;
        }

        // Without an injected set-aside service this stays false, even while waiting for unlock.
        LockedWithUnfinishedRestore = WaitingForUnlock
            && (_setAside?.OffersLockedRestoreWitnessSetAside ?? false);
    }
}
