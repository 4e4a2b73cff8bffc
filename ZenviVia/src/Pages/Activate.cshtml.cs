using System;
using System.Threading.Tasks;
using ZenviVia.Core;
using ZenviVia.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Logging;

namespace ZenviVia.Pages;

/// <summary>
/// Activation page — the screen a fresh install lands on when it has no
/// license, and the device-management surface for customers who've hit
/// their device cap.
/// </summary>
public class ActivateModel : PageModel
{
    private readonly ActivationService _activation;
    private readonly DeviceFingerprintService _device;
    private readonly LicenseService _license;
    private readonly DataService _data;
    private readonly ExploreModeService _explore;
    private readonly BackupService _backup;
    private readonly ExtensionImportStaging _staging;
    private readonly ExtensionImportService _importer;
    private readonly LegalAcceptanceService _acceptance;
    private readonly ILogger<ActivateModel> _log;

    public ActivateModel(
        ActivationService activation,
        DeviceFingerprintService device,
        LicenseService license,
        DataService data,
        ExploreModeService explore,
        BackupService backup,
        ExtensionImportStaging staging,
        ExtensionImportService importer,
        LegalAcceptanceService acceptance,
        ILogger<ActivateModel> log)
    {
        _activation = activation;
        _device = device;
        _license = license;
        _data = data;
        _explore = explore;
        _backup = backup;
        _staging = staging;
        _importer = importer;
        _acceptance = acceptance;
        _log = log;
    }

    public ActivationService Activation => _activation;
    public string ThisDeviceId => _device.DeviceId;
    public string ThisDeviceName => _device.DeviceName;
    public bool HasLicenseKey => _license.IsActivated;
    public string LicenseKeyMasked => Mask(_license.LicenseKey);

    [TempData] public string? FlashMessage { get; set; }

    public string DataFolder => _data.DataFolder;

    /// <summary>
    /// Customers without a license still need a fallback exit ramp,
    /// otherwise they're stuck on a screen that can't help them. Shown while
    /// the install isn't activated and no example household is running or
    /// available to start.
    /// </summary>
    public bool ShowTakeYourData => Activation.State != ActivationState.Activated && !IsExploring && !CanStartExploring;

    /// <summary>True while this install is running on the shipped example household.</summary>
    public bool IsExploring => _explore.IsExploring;

    /// <summary>True when the shipped example household is available to start.</summary>
    public bool CanStartExploring => _explore.CanStartExploring;

    /// <summary>True while an isolated pre-start explore session is active.</summary>
    public bool IsExploringIsolated => _explore.IsExploringIsolated;

    /// <summary>True while the example data is loaded (any shipped household).</summary>
    public bool IsDemoLoaded => _data.IsDemoData();

    /// <summary>Name of the shipped household currently loaded (default household by default) — "Start fresh" shows it so a customer knows exactly which example they're clearing.</summary>
    public string CurrentDemoName
        => (DemoHouseholds.ById(_data.CurrentDemoHouseholdId()) ?? DemoHouseholds.Default).DisplayName;

    /// <summary>
    /// Optional in-app explanation carried by a redirect (for example the
    /// return URL SessionGateFilter attaches when it times the page out
    /// mid-edit). Null on a plain visit, which renders the page exactly as before.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public string? Boundary { get; set; }

    /// <summary>
    /// A GET re-checks only in states that may have changed since the last check; an activated or
    /// otherwise settled state makes no network call.
    /// </summary>
    public async Task OnGetAsync()
    {
        // Re-check if state is unknown or stale
        if (Activation.State == ActivationState.Unknown ||
            Activation.State == ActivationState.NetworkError ||
            Activation.State == ActivationState.DeviceCapReached)
        {
            // Failures are logged and the page still renders from the current state; cancellation
            // propagates when the browser disconnects.
            try { await _activation.EnsureActivatedAsync(HttpContext.RequestAborted); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            { _log.LogWarning(ex, "The activation check on /Activate didn't finish"); }
        }
    }

    /// <summary>
    /// Ensure activation without losing the action already performed. A key
    /// save deliberately does no network I/O; the immediate server check is what
    /// makes a typo or revocation visible in the same request. Timeouts and DNS
    /// failures are data/network errors, not crashes, and the rendered page
    /// already tells the buyer which state to fix. Cancellation is rethrown
    /// rather than swallowed.
    /// </summary>
    private async Task<bool> TryEnsureActivatedAsync(string handler, string? doneFirst = null)
    {
        try
        {
            await _activation.EnsureActivatedAsync(HttpContext.RequestAborted);
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogWarning(ex, "The activation check after {Handler} didn't finish", handler);
            // The optional prefix reports what already succeeded, e.g. "Your key was saved. "
            // before the check-failed text.
            FlashMessage = (doneFirst is null ? "" : doneFirst + " ")
                + ErrorCopy.CouldntFinish(
                    "Checking the license",
                    "Your records weren't changed.",
                    "Wait a moment, then try again.");
            return false;
        }
    }

    /// <summary>Retries activation — used after pasting a license key.</summary>
    public async Task<IActionResult> OnPostRetryAsync()
    {
        // On a failed check the flash is already set by TryEnsureActivatedAsync, so this just
        // redirects back.
        if (!await TryEnsureActivatedAsync("Retry"))
        {
            return RedirectToPage();
        }

        if (_activation.IsActivated)
        {
            return Redirect(LandingAfterActivation());
        }

        return RedirectToPage();
    }

    /// <summary>
    /// Where a now-activated install should land. Reconcile the
    /// shipped/explore isolation state first; a folder still holding example
    /// data stays on this page, a normal folder lands on Home.
    /// </summary>
    private string LandingAfterActivation()
    {
        // Syncing the explore folder must happen before IsDemoData is read, since it can switch
        // which folder that call inspects.
        _explore.SyncDataFolder(_activation.IsActivated);
        return _data.IsDemoData() ? "/Activate" : "/";
    }

    /// <summary>Buyer-paste path: they already have a key, just need the app to store it.</summary>
    public async Task<IActionResult> OnPostProvideKeyAsync(string licenseKey, string email)
    {
        try
        {
            // SaveLicense signals bad input through ArgumentException; ParamName picks which field
            // the message names.
            _license.SaveLicense(licenseKey, email);
        }
        catch (ArgumentException ex)
        {
            // Name the specific problem; the two fields need different fixes
            _log.LogWarning(ex, "In-app activation rejected {Field}", ex.ParamName ?? "input");
            // Any ParamName other than "licenseKey", including null, is treated as an email
            // problem.
            FlashMessage = string.Equals(ex.ParamName, "licenseKey", StringComparison.OrdinalIgnoreCase)
                ? "That license key doesn't look right. Copy it straight from your welcome email, including the gp_live_ prefix."
                : "Enter the email address you used at checkout. It should be in the same welcome email as the key.";
            return RedirectToPage();
        }

        if (!await TryEnsureActivatedAsync("ProvideKey", "Your key was saved."))
        {
            return RedirectToPage();
        }

        if (_activation.IsActivated)
        {
            return Redirect(LandingAfterActivation());
        }

        return RedirectToPage();
    }

    /// <summary>
    /// Sandbox entry — unactivated installs start example data in an isolated
    /// folder created on first explore, leaving the default data folder
    /// untouched until activation and migration.
    /// </summary>
    public IActionResult OnPostExplore(string? household = null)
    {
        // Checked before touching any folder, so an install with its own data never gets example
        // data written into it.
        if (!_explore.CanStartExploring)
        {
            FlashMessage = "Exploring isn't available right now — this install either has data of its own or no example data shipped with it.";
            return RedirectToPage();
        }

        DemoLoadResult result;
        try
        {
            // Any exception is caught here so a failed start redirects with a message and never
            // leaves the user on an error page.
            result = _data.StartExploreInIsolatedFolder(household);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Isolated explore start failed");
            FlashMessage = "Exploring couldn't start, and your data folder was left alone. " +
                           "Wait for any other BrimeMex window to finish, then try again.";
            return RedirectToPage();
        }

        if (!result.Success)
        {
            FlashMessage = result.Message;
            return RedirectToPage();
        }

        // Success goes to Home, which then reads from the isolated explore folder.
        return Redirect("/");
    }

    /// <summary>
    /// Remove ONLY the example data. An isolated explore folder is discarded
    /// outright; otherwise the example household is cleared behind a safety
    /// backup.
    /// </summary>
    public async Task<IActionResult> OnPostStartFreshAsync()
    {
        // Isolated explore on an unactivated install only:
        // discard the throwaway folder, leaving whatever was already in the
        // customer's default data folder (nothing, for a fresh install) untouched.
        if (!_data.IsRequestScopedToPartner && _data.IsExploreFolderActive)
        {
            _explore.StopExploringIsolated();
            FlashMessage = "The example household was removed. It lived in its own folder, " +
                           "so the financial files in your data folder were never touched.";
            return Activation.IsActivated ? Redirect("/") : RedirectToPage();
        }

        // Partner scope or a non-example folder is refused, so this handler never clears real
        // data.
        if (_data.IsRequestScopedToPartner || !_data.IsDemoData())
        {
            FlashMessage = "Nothing to clear — this folder isn't example data.";
            return RedirectToPage();
        }

        var transition = new DataFolderTransitionProgress();
        DataFolderTransitionResult<DemoClearResult> run;
        try
        {
            // The clear runs only inside the transition, after the "pre-clear-" snapshot; when the
            // snapshot fails, RefuseDemoClear supplies the result instead of clearing.
            run = _backup.RunDataFolderTransition("pre-clear-", () => true,
                () => _data.ClearDemoData(), transition,
                refuseBeforeSnapshot: () => _data.RefuseDemoClear());
        }
        catch (BackupPathNotRepresentableException ex)
        {
            _log.LogWarning(ex, "Protected start-fresh snapshot refused a data-folder name");
            FlashMessage = ExampleHouseholdTransitionCopy.SnapshotPathNotRepresentable(ex, clearing: true);
            return RedirectToPage();
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Protected start-fresh transition failed");
            FlashMessage = ExampleHouseholdTransitionCopy.ClearFailed(transition,
                "We couldn't take a safety backup first, so nothing was deleted. Wait for any other BrimeMex " +
                "window to finish, check the data folder's free space and permissions, then try again.");
            return RedirectToPage();
        }

        var result = run.Result;
        // The backup note and the left-out-links sentence are appended to the message whether the
        // clear succeeded or not.
        var borrowedBookWarning = ExampleHouseholdTransitionCopy.ClearBackupNote(run.SafetyBackup)
            + BackupService.LinksLeftOutSentence(result.PreDemoBackupNamed, _backup.LinksLeftOutBy(result.PreDemoBackupNamed));
        FlashMessage = (result.Success ? result.Message : result.Message) + borrowedBookWarning;
        if (!result.Success) return RedirectToPage();

        // Files captured while this request was still running belong to the
        // folder the buyer now has, so drain them before the redirect and
        // land on Import when any need review.
        var reviewCount = 0;
        // Drained captures are imported only for the owner's folder, and only while the legal
        // terms are currently accepted.
        if (!_data.IsRequestScopedToPartner && _acceptance.IsCurrentlyAccepted)
        {
            try
            {
                var drain = await _staging.DrainAsync(_importer);
                reviewCount = drain.NeedsReview;
                // The summary is logged only when the drain did something, to keep empty runs out
                // of the log.
                if (drain.Drained > 0 || drain.NeedsReview > 0 || drain.Failed > 0 || drain.Expired > 0)
                {
                    _log.LogInformation(
                        "ExtensionImportStaging review promotion post-start-fresh: needs_review={NeedsReview} failed={Failed} expired={Expired} orphans_cleaned={Orphans}",
                        drain.NeedsReview, drain.Failed, drain.Expired, drain.OrphansCleaned);
                }
            }
            catch (Exception ex)
            {
                // A drain failure must not break start fresh; staged captures stay on disk.
                _log.LogError(ex, "ExtensionImportStaging.DrainAsync threw post-start-fresh; staged captures remain for next try");
            }
        }

        // The Import review page is offered only to an activated install; otherwise the usual
        // landing applies.
        if (reviewCount > 0 && _activation.IsActivated)
        {
            return Redirect($"/Import?extensionReviewCount={reviewCount}#downloads");
        }
        return Activation.IsActivated ? Redirect("/") : RedirectToPage();
    }

    /// <summary>Removes an obsolete key that the buyer chose not to recover.</summary>
    public async Task<IActionResult> OnPostClearKeyAsync()
    {
        // Only a saved key that failed to activate can be removed here; with no key, or one that
        // already activated, this is refused.
        if (!_license.IsActivated || _activation.IsActivated)
        {
            FlashMessage = "There's no unactivated key to remove here.";
            return RedirectToPage();
        }

        _license.ClearSavedKey();
        // Re-checking after the clear updates the activation state to match the now-missing key.
        if (!await TryEnsureActivatedAsync("ClearKey", "That key was removed."))
        {
            return RedirectToPage();
        }

        FlashMessage = "That key was removed. Paste the corrected key from your welcome email.";
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostDeactivateAsync(string deviceId)
    {
        if (string.IsNullOrWhiteSpace(deviceId))
        {
            FlashMessage = "No device selected.";
            return RedirectToPage();
        }

        // Compared case-insensitively, so the current device is refused whatever case the posted
        // id uses.
        if (string.Equals(deviceId, _device.DeviceId, StringComparison.OrdinalIgnoreCase))
        {
            // The button on this device's own row shouldn't reach here, but
            // someone curl'ing the form might — refuse and explain.
            FlashMessage = "Pick a different device — that's this one.";
            return RedirectToPage();
        }

        var result = await _activation.DeactivateAsync(deviceId, HttpContext.RequestAborted);
        if (!result.Success)
        {
            FlashMessage = result.Message;
            return RedirectToPage();
        }

        // This message is overwritten when the re-check fails, and on success the redirect goes
        // elsewhere.
        FlashMessage = "Device removed. Re-activating this device… Your local data was not changed.";
        if (!await TryEnsureActivatedAsync("Deactivate", "That device was removed."))
        {
            return RedirectToPage();
        }

        if (_activation.IsActivated)
        {
            return Redirect(LandingAfterActivation());
        }

        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostRenameAsync(string deviceName)
    {
        // A blank or whitespace name is ignored with no message, keeping the current name.
        if (!string.IsNullOrWhiteSpace(deviceName))
        {
            _device.DeviceName = deviceName.Trim();
            if (_activation.IsActivated)
            {
                // Pick up the new name on the server right away.
                await _activation.ReVerifyAsync(HttpContext.RequestAborted);
            }
            FlashMessage = "Device name updated.";
        }
        return RedirectToPage();
    }

    /// <summary>Shows a human-recognisable hint without printing the whole key.</summary>
    private static string Mask(string? key)
    {
        if (string.IsNullOrEmpty(key))
        {
            return "(none)";
        }

        // Keys up to 12 characters are shown whole; longer ones keep the first 12 and last 4, e.g.
        // a 30-character key shows 12 characters, "…", then 4.
        return key.Length <= 12 ? key : key[..12] + "…" + key[^4..];
    }

    /// <summary>Where a buyer goes to recover a lost key.</summary>
    public const string RecoverKeyUrl = "https://license-help.example/recover/";
}
