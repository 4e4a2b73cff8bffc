/*
 * Lets the household owner manage mobile sync from the desktop. Every handler first passes
 * OnPageHandlerExecuting, which returns 404 when the feature gate is off and sends partner-scoped
 * requests to the index page. The GET handler reads paired devices, active pairings and the last
 * push status from the workflow and snapshot producer. Each POST handler runs one workflow,
 * producer or reset operation, stores a message in Flash, and redirects back here, so the
 * following GET reloads the lists and shows the message. The two static builders compose the
 * messages after pairing, activation and revocation.
 */
using System.ComponentModel.DataAnnotations;
using System.Threading;
using System.Threading.Tasks;
using ZenviVia.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Logging;

namespace ZenviVia.Pages;

/// <summary>
/// Desktop-to-phone mobile-sync pairing: list paired phones, create a short-lived pairing code,
/// poll that code for its encrypted reveal, confirm the SAS, burn a side, revoke a phone,
/// retry a phone's activation, push a snapshot, or reset the local mobile link.
/// </summary>
public class MobileSyncModel : PageModel
{
    private readonly MobileSyncFeatureGate _gate;
    private readonly MobileSyncWorkflow _workflow;
    private readonly MobileSnapshotProducer _producer;
    private readonly MobileSyncLocalTrustResetService _localTrustReset;
    private readonly DataService _data;
    private readonly ILogger<MobileSyncModel> _log;

    /// <summary>
    /// Defaults to an empty array so the view can render even when OnGet catches the legacy-trust
    /// exception before the lists are loaded.
    /// </summary>
    public IReadOnlyList<MobilePairedDeviceRecord> Devices { get; private set; } =
        Array.Empty<MobilePairedDeviceRecord>();

    public IReadOnlyList<MobilePairingSessionView> ActivePairings { get; private set; } =
        Array.Empty<MobilePairingSessionView>();

    public MobileSyncModel(
        MobileSyncFeatureGate gate,
        MobileSyncWorkflow workflow,
        MobileSnapshotProducer producer,
        MobileSyncLocalTrustResetService localTrustReset,
        DataService data,
        ILogger<MobileSyncModel> log)
    {
        _gate = gate;
        _workflow = workflow;
        _producer = producer;
        _localTrustReset = localTrustReset;
        _data = data;
        _log = log;
    }

    /// <summary>
    /// Flash is TempData, so a message set by a POST handler survives the redirect and is read on
    /// the next GET.
    /// </summary>
    [TempData]
    public string? Flash { get; set; }

    /// <summary>
    /// These are bound from the posted form, and each handler reads only the ones it needs. Any
    /// field that was not posted stays null, which is why the handlers pass `?? ""` to the
    /// workflow.
    /// </summary>
    [BindProperty] public string? DeviceName { get; set; }
    [BindProperty] public string? PairingId { get; set; }
    [BindProperty] public string? SasCode { get; set; }
    [BindProperty] public string? DeviceId { get; set; }
    [BindProperty] public string? ResetMobileLinkConfirmation { get; set; }

    /// <summary>
    /// Set only when OnGet catches MobileSyncLegacyTrustStateException.
    /// </summary>
    public bool LocalTrustResetRequired { get; private set; }
    public MobileSnapshotPushStatus? LastPush { get; private set; }

    /// <summary>Human-readable age of the last snapshot push, e.g. "4 min ago" / "2 hr ago" / "just
    /// now". Derived from the persisted outcome's signed timestamp, so it stays accurate across the
    /// Post/Redirect/Get cycle instead of being tied to a short-lived TempData notice.</summary>
    public string LastPushAgeLabel
    {
        get
        {
            var status = LastPush;
            // There is no label when nothing has been pushed yet or the status carries no signed
            // timestamp.
            if (status?.SignedAtUtc is not { } signed) return "";

            // Each cast truncates. For example, 45 seconds gives "just now", 90 minutes (1.5
            // hours) gives "1 hr ago", and 36 hours gives "1 day ago". A timestamp in the future
            // gives a negative age, so it also shows "just now".
            var age = DateTimeOffset.UtcNow - signed;
            if (age.TotalMinutes < 1)
            {
                return "just now";
            }

            if (age.TotalHours < 1)
            {
                return $"{(int)age.TotalMinutes:N0} min ago";
            }

            if (age.TotalDays < 1)
            {
                return $"{(int)age.TotalHours:N0} hr ago";
            }

            var days = (int)age.TotalDays;
            return days == 1 ? "1 day ago" : $"{days:N0} days ago";
        }
    }

    // The feature gate applies to every handler; the partner-scope guard rides the same hook so each
    // inner OnGet/OnPost handler stays free of repeated boilerplate.
    public override void OnPageHandlerExecuting(PageHandlerExecutingContext context)
    {
        if (!_gate.Enabled)
        {
            // Setting Result stops the chosen handler from running, so the page returns 404 while
            // the gate is disabled.
            context.Result = new NotFoundResult();
            return;
        }

        // Mobile sync is strictly an owner/steward action. A spouse seat is scoped to one
        // household resource, so pairing, revoking, or pushing would be the owner's decision
        // made in someone else's view. Re-homed back to the global workspace; the page itself
        // stays hidden from the partner nav so this is a deep-link guard, not a UX path.
        if (_data.IsRequestScopedToPartner)
        {
            // A partner-scoped request is redirected before any handler runs, so none of the
            // pairing, revoking or pushing actions apply.
            context.Result = RedirectToPage("/Index");
            return;
        }
    }

    public void OnGet()
    {
        try
        {
            // Only the legacy-trust exception is caught here, and it turns into the reset prompt.
            // Any other exception from the workflow or producer propagates.
            LoadStatusLists();
        }
        catch (MobileSyncLegacyTrustStateException ex)
        {
            LocalTrustResetRequired = true;
            Flash = ex.Message;
        }
    }

    public IActionResult OnPostResetLocalMobileLink()
    {
        try
        {
            // A missing confirmation is passed as an empty string, and Reset decides whether to
            // accept it. A failure is logged and its message is shown in the flash.
            _localTrustReset.Reset(ResetMobileLinkConfirmation ?? "");
            Flash = "The local mobile link was reset. Every phone must be paired again before mobile sync can be used.";
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Local mobile trust reset failed");
            Flash = ex.Message;
        }

        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostStartPairingAsync(CancellationToken ct)
    {
        try
        {
            await _workflow.StartPairingAsync(DeviceName, ct);
            Flash = "Pairing code created.";
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Mobile pairing start failed");
            Flash = ex.Message;
        }

        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostPollPairingAsync(CancellationToken ct)
    {
        try
        {
            var view = await _workflow.PollPairingRevealAsync(PairingId ?? "", ct);
            // A null view and a view that is not SasReady both produce the waiting message.
            Flash = view?.SasReady == true
                ? "Phone reveal received. Type the six digits shown on the phone."
                : "Still waiting for the phone.";
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Mobile pairing poll failed");
            Flash = ex.Message;
        }

        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostConfirmSasAsync(CancellationToken ct)
    {
        try
        {
            var result = await _workflow.ConfirmSasAsync(PairingId ?? "", SasCode ?? "", ct);
            // The snapshot warning is appended only when the phone actually paired.
            Flash = FirstSnapshotGateMessage(result.Paired, result.Message);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Mobile pairing SAS confirm failed");
            Flash = ex.Message;
        }

        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostCancelPairingAsync(CancellationToken ct)
    {
        try
        {
            await _workflow.BurnPairingAsync(PairingId ?? "", ct);
            Flash = "Pairing stopped.";
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Mobile pairing cancel failed");
            Flash = ex.Message;
        }

        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostPushSnapshotAsync(CancellationToken ct)
    {
        // This handler has no catch block. The flash shows whatever message the producer's outcome
        // reports.
        var outcome = await _producer.ProduceAndUploadAsync(ct);
        Flash = outcome.Message;
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostRevokeDeviceAsync(CancellationToken ct)
    {
        try
        {
            var result = await _workflow.RevokeDeviceAsync(DeviceId ?? "", ct);
            Flash = RevocationSnapshotGateMessage(result);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Mobile device revoke failed");
            Flash = ex.Message;
        }

        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostRetryDeviceActivationAsync(CancellationToken ct)
    {
        try
        {
            var result = await _workflow.RetryDeviceActivationAsync(DeviceId ?? "", ct);
            Flash = FirstSnapshotGateMessage(result.Activated, result.Message);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Mobile device activation retry failed");
            Flash = ex.Message;
        }

        return RedirectToPage();
    }

    private void LoadStatusLists()
    {
        Devices = _workflow.Devices;
        ActivePairings = _workflow.ActivePairings;
        LastPush = _producer.LastStatus;
    }

    /// <summary>
    /// When linked is true, the caller's message gets the push-snapshot caution appended. For
    /// example, "Paired." becomes "Paired. Its first/current snapshot is not ready yet…". When
    /// linked is false, the message is returned unchanged.
    /// </summary>
    internal static string FirstSnapshotGateMessage(bool linked, string message)
        => linked
            ? message + " Its first/current snapshot is not ready yet. Press Push snapshot before opening or relying on the phone."
            : message;

    internal static string RevocationSnapshotGateMessage(MobileDeviceRevocationResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        // The two flags choose one of four messages. The retry-only branches report only the relay
        // deny state, and the other two branches report the rotation epoch and how many phones
        // were re-wrapped.
        var rotationMessage = result.RelayDenyRetryOnly
            ? result.RelayDenyConfirmed
                ? "Relay deny confirmed. The phone was already revoked locally; no second key rotation was performed."
                : "Relay deny is still pending. Try again when the relay is reachable; no additional key rotation was performed."
            : result.RelayDenyConfirmed
                ? $"Phone revoked. Epoch {result.RotationEpoch} re-wrapped {result.RewrappedDeviceCount} remaining phone(s)."
                : $"Phone revoked locally. Epoch {result.RotationEpoch} re-wrapped {result.RewrappedDeviceCount} remaining phone(s). Relay denial is pending; use Retry relay deny when the relay is reachable.";
        // The stale-snapshot warning is added only after a fresh revocation that re-wrapped at
        // least one phone. A retry-only result or a re-wrap count of 0 returns just the rotation
        // message.
        return result.RelayDenyRetryOnly || result.RewrappedDeviceCount <= 0
            ? rotationMessage
            : rotationMessage + " The prior snapshot is no longer current for the remaining phone(s). Press Push snapshot before opening or relying on them.";
    }
}
