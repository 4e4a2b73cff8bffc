using System;
using ZenviVia.Core;
using ZenviVia.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Logging;

namespace ZenviVia.Pages;

/// <summary>
/// Creates, confirms and removes the data recovery key. The user makes a key
/// and is shown its sheet once. The user then types the two groups back from
/// the printed sheet, and only after that is the key set up.
/// </summary>
public class RecoveryKeyModel : PageModel
{
    private readonly DataService _data;
    private readonly RecoveryKeySetupService _setup;
    private readonly RecoveryKeyFeature _feature;
    private readonly ILogger<RecoveryKeyModel> _log;

    public RecoveryKeyModel(DataService data, RecoveryKeySetupService setup,
        RecoveryKeyFeature feature, ILogger<RecoveryKeyModel> log)
    {
        _data = data;
        _setup = setup;
        _feature = feature;
        _log = log;
    }

    /// <summary>True when this request did not come from the strict loopback
    /// host, so the form must not be rendered at all.</summary>
    public bool NotOnThisComputer { get; private set; }

    /// <summary>The sheet text for the freshly created key, shown once.</summary>
    public string? SheetText { get; private set; }

    /// <summary>The key awaiting the two confirmation groups, if one exists.</summary>
    public RecoveryKeySetupService.PendingView? Pending { get; private set; }

    /// <summary>What the user needs to know when the last action didn't work.</summary>
    public string? Error { get; private set; }

    /// <summary>
    /// Whether this build lets a user create a key through the normal pages at
    /// all.
    /// </summary>
    public bool KeysOffered => _feature.UserFacingEnabled;

    public override void OnPageHandlerExecuting(PageHandlerExecutingContext context)
    {
        // The page can show the one-time sheet text, so neither the browser nor a proxy may keep a
        // copy.
        Response.Headers.CacheControl = "no-store";
        Response.Headers.Pragma = "no-cache";
        // Partner-scoped sessions are redirected before the loopback check, so they never see even
        // the "not on this computer" page.
        if (_data.IsRequestScopedToPartner)
            context.Result = RedirectToPage("/Index");
        else if (!StrictLoopback.IsStrictLoopback(HttpContext))
        {
            NotOnThisComputer = true;
            context.Result = Page();
        }
        base.OnPageHandlerExecuting(context);
    }

    public void OnGet()
    {
        // With keys off, Pending and SheetText stay null and the page shows nothing to confirm.
        if (!_feature.UserFacingEnabled) return;
        Pending = _setup.Current(_data);
        // The sheet is shown only the first time the waiting key is seen.
        if (Pending is { SheetShown: false })
        {
            // TakeSheetText marks the sheet as shown, so Current is read again to pick up the
            // changed state. A reload will not show the sheet a second time.
            SheetText = _setup.TakeSheetText(_data);
            Pending = _setup.Current(_data);
        }
    }

    public IActionResult OnPostCreate()
    {
        // Refused inside an explore own data copy before anything could be written.
        if (ExploreGuards.ExploreOwnDataBoundary(this, "data-recovery-key") is { } explore) return explore;
        if (!_feature.UserFacingEnabled) return Refused();
        // Any outcome other than NotAvailable redirects to a fresh GET, which shows the new sheet
        // once and keeps a refresh from posting Create again.
        if (_setup.Create(_data) == RecoveryKeySetupService.CreateOutcome.NotAvailable)
        {
            Error = "A recovery key can be created only while Automatic encryption is on and finished setting up. Check Data security, then try again.";
            return Page();
        }
        return RedirectToPage("/RecoveryKey");
    }

    /// <summary>
    /// The wording used when a confirmation could not be verified and the
    /// key is no longer waiting here.
    /// </summary>
    public static string ConfirmUnconfirmedNoLongerPending(string keyId)
        => "BrimeMex couldn't confirm whether "
           + (String.IsNullOrEmpty(keyId) ? "the recovery key" : "recovery key " + keyId)
           + " was set up, and that key is no longer waiting here. "
           + "Data security shows which recovery key, if any, is set up.";

    /// <summary>
    /// True only when the stored recovery key is ready and has this key id.
    /// </summary>
    private bool MarkerHolds(string? keyId)
    {
        if (String.IsNullOrEmpty(keyId)) return false;
        var row = _data.RecoveryKeyInfo();
        return row.State == EncryptionMarkerRecovery.State.Supported
               && String.Equals(row.KeyId, keyId, StringComparison.Ordinal);
    }

    public IActionResult OnPostConfirm(string? firstGroup, string? secondGroup, string? keyId)
    {
        if (ExploreGuards.ExploreOwnDataBoundary(this, "data-recovery-key") is { } explore) return explore;
        if (!_feature.UserFacingEnabled) return Refused();
        // Captured before Confirm runs, since a confirm that fails partway may leave no key
        // waiting afterwards; the receipt and the recheck below then still name the key the user
        // typed against.
        var pendingKeyIdBeforeConfirm = _setup.Current(_data)?.KeyId;
        switch (_setup.Confirm(_data, firstGroup, secondGroup))
        {
            case RecoveryKeySetupService.ConfirmOutcome.Saved:
                return ToDataSecurity(DataSecurityModel.RecoveryKeySavedReceipt(pendingKeyIdBeforeConfirm ?? ""));
            // The held key is kept: fixing typos should not need a new key.
            case RecoveryKeySetupService.ConfirmOutcome.Mismatch:
                Error = "Those groups don't match this key. Check them against your printed sheet. The letters O, I and L are read as 0, 1 and 1.";
                break;
            case RecoveryKeySetupService.ConfirmOutcome.Stale:
                Error = "This data's encryption settings changed after this key was made, so it wasn't set up. Create a new one.";
                break;
            case RecoveryKeySetupService.ConfirmOutcome.NoPendingKey:
                // The posted key may already have been set up by an earlier request.
                if (MarkerHolds(keyId))
                    return ToDataSecurity(DataSecurityModel.RecoveryKeySavedReceipt(keyId ?? ""));
                Error = "This key expired or was cancelled, so it wasn't set up. Create a new one.";
                break;
            // The key is still waiting, so the user can type the groups again.
            case RecoveryKeySetupService.ConfirmOutcome.Unconfirmed:
                Error = ConfirmUnconfirmed;
                break;
            // Only the key id held before confirming counts here, not the posted one.
            case RecoveryKeySetupService.ConfirmOutcome.UnconfirmedNoLongerPending:
                // Saved when the marker is Supported under the key id held before confirming. A keyId
                // posted from the form is not trusted for this case.
                if (MarkerHolds(pendingKeyIdBeforeConfirm))
                    return ToDataSecurity(DataSecurityModel.RecoveryKeySavedReceipt(pendingKeyIdBeforeConfirm ?? ""));
                Error = ConfirmUnconfirmedNoLongerPending(pendingKeyIdBeforeConfirm ?? "");
                break;
            default:
                Error = "The key wasn't set up. Create a new one from Data security.";
                break;
        }
        // Read again after Confirm, so the page shows whether a key is still waiting. This can be
        // null after Stale or NoPendingKey.
        Pending = _setup.Current(_data);
        return Page();
    }

    /// <summary>Leaving without confirming simply finishes: nothing was ever
    /// written, so there is nothing to undo here.</summary>
    public IActionResult OnPostCancel()
    {
        // No explore or feature check runs here, since clearing the held key is the only effect.
        _setup.Clear();
        return RedirectToPage("/DataSecurity");
    }

    public IActionResult OnPostRemove()
    {
        // From an explore own data copy this action never runs.
        if (ExploreGuards.ExploreOwnDataBoundary(this, "data-recovery-key") is { } explore) return explore;
        // Kept off the normal UI, but an already stored key may still be
        // retired from here.
        if (!_feature.UserFacingEnabled
            && _data.RecoveryKeyInfo().State == EncryptionMarkerRecovery.State.None)
            return Refused();
        RecoveryKeySaveOutcome outcome;
        try
        {
            var binding = _data.RecoveryKeySetupBinding();
            // With no setup binding there is nothing to remove against, so this counts as not
            // removed and no backend call is made.
            outcome = binding is null
                ? RecoveryKeySaveOutcome.Unavailable
                : _data.RemoveRecoveryKey(binding);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Removing the recovery key failed; its outcome is not known");
            outcome = RecoveryKeySaveOutcome.BackendUnknown;
        }
        // BackendUnknown is not Unavailable: removal may have committed without
        // this request knowing.
        if (outcome == RecoveryKeySaveOutcome.BackendUnknown)
        {
            Error = _feature.UserFacingEnabled ? RemoveUnconfirmed : RemoveUnconfirmedDark;
            return Page();
        }
        if (outcome != RecoveryKeySaveOutcome.Saved)
        {
            Error = "The recovery key wasn't removed. Check Data security, then try again.";
            return Page();
        }
        // The held key is dropped only after a confirmed removal; on any failure it stays as it
        // was.
        _setup.Clear();
        return ToDataSecurity("removed");
    }

    /// <summary>Drops any held key and shows the page.</summary>
    private IActionResult Refused()
    {
        // Any key left waiting from before is dropped, so it can't be confirmed while keys are
        // off.
        _setup.Clear();
        return Page();
    }

    private IActionResult ToDataSecurity(string receipt)
    {
        // TempData carries the receipt across the redirect and is read once on the Data security
        // page.
        TempData["RecoveryKeyReceipt"] = receipt;
        return RedirectToPage("/DataSecurity");
    }

    public const string NotAvailableYet
        = "Data recovery keys aren't available in this version of BrimeMex.";

    /// <summary>Shown when a confirmation could not be verified and the key is still waiting.</summary>
    public const string ConfirmUnconfirmed
        = "BrimeMex couldn't confirm whether the recovery key was set up. "
          + "The key is still waiting here: type the two groups again to check. "
          + "Keep your printed sheet either way.";

    /// <summary>Shown when a removal could not be verified.</summary>
    public const string RemoveUnconfirmed
        = "BrimeMex couldn't confirm whether the recovery key was removed, "
          + "so backups made now may still be restorable with that key's printed sheet. "
          + "Data security shows whether a key is set up. Check there, then remove it again if one is.";

    /// <summary>The same, when keys aren't offered through the normal pages.</summary>
    public const string RemoveUnconfirmedDark
        = "BrimeMex couldn't confirm whether the recovery key was removed. "
          + "Data security shows whether one is still recorded. Check there, then remove it again if one is.";

    /// <summary>Today's date, formatted for the page.</summary>
    public string CreatedOn { get; } = DateTime.Now.ToString("MMMM d, yyyy");
}
