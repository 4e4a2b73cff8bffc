/*
 * Shows and changes this copy's licence state. GET only reads: every display property reads
 * through to the activation and licence services on each render. Each POST handler does one
 * action, puts its outcome in FlashMessage and redirects back to this page, so a refresh repeats
 * the GET and not the action. Activate first saves the key and email, then asks activation to run.
 * Renew and Upgrade ask billing for a checkout session and send the browser to it when one is
 * made.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using ZenviVia.Services;

namespace ZenviVia.Pages;

/// <summary>
/// /License: this copy's activation state, activating with a key, removing another device's
/// activation, and the renewal and upgrade checkouts the billing service mints. The nav, the
/// business-tier redirects (?from=business) and the trust cards land here.
/// </summary>
public class LicenseModel : PageModel
{
    private readonly ActivationService _activation;
    private readonly LicenseService _license;
    private readonly BillingService _billing;

    public LicenseModel(ActivationService activation, LicenseService license, BillingService billing)
    {
        _activation = activation;
        _license = license;
        _billing = billing;
    }

    /// <summary>Which redirect brought the visitor here ("business" from the business-tier gate).</summary>
    [BindProperty(SupportsGet = true)]
    public string? From { get; set; }

    /// <summary>
    /// TempData carries the message across the redirect that every handler returns, and the next
    /// GET reads it once.
    /// </summary>
    [TempData] public string? FlashMessage { get; set; }

    /// <summary>
    /// None of these is a copy; each reads the current value from the activation or licence
    /// service, so the page reflects any change made during the POST.
    /// </summary>
    public ActivationState State => _activation.State;
    public bool IsActivated => _activation.IsActivated;
    public string? LastError => _activation.LastError;
    public bool HasSavedKey => _activation.HasSavedLicenseKey;
    public string Email => _license.Email;
    public string Tier => _activation.Tier;
    public BusinessAccess BusinessAccess => _activation.BusinessAccess;
    public int SlotsUsed => _activation.SlotsUsed;
    public int SlotsTotal => _activation.SlotsTotal;
    public IReadOnlyList<ActivationEntry> Activations => _activation.Activations;
    public string ThisDeviceId => _activation.DeviceId;
    public DateTime? LastVerifiedAt => _activation.LastVerifiedAt;
    public DateTime? GraceExpiresAt => _activation.GraceExpiresAt;

    public void OnGet()
    {
    }

    /// <summary>
    /// When SaveLicense rejects the input with an ArgumentException, its message becomes the flash
    /// and no activation is tried. Otherwise activation runs with the request's abort token. The
    /// flash then shows success, then LastError, and only when neither applies the generic "saved
    /// but not activated" line.
    /// </summary>
    public async Task<IActionResult> OnPostActivateAsync(string licenseKey, string email)
    {
        try
        {
            _license.SaveLicense(licenseKey, email);
        }
        catch (ArgumentException ex)
        {
            FlashMessage = ex.Message;
            return RedirectToPage();
        }
        await _activation.EnsureActivatedAsync(HttpContext.RequestAborted);
        FlashMessage = _activation.IsActivated ? "This copy is activated." : _activation.LastError ?? "The key was saved but not activated.";
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostDeactivateAsync(string deviceId)
    {
        var outcome = await _activation.DeactivateAsync(deviceId, HttpContext.RequestAborted);
        FlashMessage = outcome.Message;
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostRenewAsync()
    {
        var result = await _billing.CreateMaintenanceRenewalSessionAsync(HttpContext.RequestAborted);
        // The handler relies on Url being set whenever Success is true. On failure the visitor
        // stays here and sees the billing error.
        if (result.Success) return Redirect(result.Url!);
        FlashMessage = result.Error;
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostUpgradeAsync()
    {
        var result = await _billing.CreateUpgradeSessionAsync(HttpContext.RequestAborted);
        if (result.Success) return Redirect(result.Url!);
        FlashMessage = result.Error;
        return RedirectToPage();
    }
}
