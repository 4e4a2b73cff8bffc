using ZenviVia.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace ZenviVia.Pages;

/// <summary>
/// The survivor handoff: one Monday-readable page that stitches together what the app already knows
/// and adds a short household-written checklist for whatever the app does not know (where the
/// paperwork lives, who to call, what to do first). The details that need protecting live in the
/// sealed vault on the same page, which opens with the family passphrase plus the printed kit code.
/// </summary>
public partial class VaultModel : PageModel
{
    public string Title => "Household vault";

    /// <summary>Tier 1: sealed entries and their encrypted file.</summary>
    public SealedVault? Sealed { get; private set; }
    public List<SealedVaultEntry> SealedEntries => Sealed?.Data.Entries ?? [];
    public bool SealedCreated => Sealed?.Exists ?? false;
    public bool SealedUnlocked => Sealed?.HasSession ?? false;
    /// <summary>The app's own data is locked, so the survivor page is the thing in front of us.</summary>
    public bool DataLayerLocked { get; private set; }
    public string? FreshKitCode { get; private set; }
    public bool FreshKitReveal { get; private set; }
    public bool ConfirmSheetExposureRequested => Request.Query["confirmSheetExposure"] == "1";
    public VaultViewMode ViewMode { get; private set; }
    public string LayoutName => ViewMode.LayoutName;
    public bool IsSurvivorMode => ViewMode.AudienceMode == GuidanceAudienceMode.Survivor;
    public bool ShowHandoffReadiness => ViewMode.ShowHandoffReadiness;
    public bool SheetView => ViewMode.SheetView;
    public bool ReadOnlyView => ViewMode.ReadOnlyView;
    public bool SheetWouldExposeKitCode => ViewMode.SheetWouldExposeKitCode;
    public bool LocalKitAvailable { get; private set; }
    /// <summary>
    /// Only the sheet view reads this. Outside it the fresh code stays in FreshKitCode and is shown
    /// in the "Print the Survivor Sheet now" panel.
    /// </summary>
    public string? SheetKitCode => SheetWouldExposeKitCode ? FreshKitCode : null;

    [TempData] public string? FlashMessage { get; set; }
    [TempData] public string? ErrorMessage { get; set; }

    /// <summary>Handoff checklist (breadcrumbs).</summary>
    public HouseholdHandoffReport? Report { get; private set; }
    public bool HandoffReportAvailable { get; private set; }
    public string HandoffUnavailableCopy { get; private set; } =
        "Unavailable until BrimeMex can read its internal records. Seal a vault entry, create a Recovery USB, or unlock the app to create vault state.";
    public List<HouseholdHandoffItem> Items => Report?.Items ?? [];

    public HouseholdHandoffItem? EditingItem { get; private set; }
    public Guid? EditingItemId { get; private set; }
    public Guid? EditingEntryId { get; private set; }
    /// <summary>
    /// All-false placeholder so the view can read RecoveryStatus even if loadHandoffAsync never
    /// replaced it.
    /// </summary>
    public RecoveryUsbStatus RecoveryStatus { get; private set; } = new(false, false, false, "", false, false, false, "", false, false, "");
    public bool ShowRecoveryUsbPanel { get; private set; }
    public List<VaultContinuationItem> ContinuationChecklist { get; private set; } = [];
    public bool ShowContinuationChecklist { get; private set; }

    public async Task<IActionResult> OnGetAsync(CancellationToken cancellationToken)
    {
        ViewMode = VaultViewMode.FromRequest(Request);

        // The parse result is ignored; a missing or bad id leaves EditingEntryId at its default,
        // so the form shows "Add sealed entry".
        SealedEntryEditor.TryParseEntryId(Request.Query["editEntryId"], out var editEntryId);
        EditingEntryId = editEntryId;

        Sealed = SealedVaultExtensions.FromLocalAppData(
            HttpContext.RequestServices.GetRequiredService<ILogger<SealedVault>>(),
            WebPaths.ContentRootPath);
        DataLayerLocked = hasEncryptedDatabase();

        // A cookie takes priority over the query value. The cookie's own content decides whether
        // the code is still shown; once it no longer should be, the cookie is deleted.
        if (Request.Cookies.TryGetValue(FreshKitCookieName, out var freshKitCookie))
        {
            var parsed = SealedKitCode.TryParse(freshKitCookie);
            FreshKitCode = parsed?.ToString();
            FreshKitReveal = SurvivorKitHandoff.ShouldReveal(freshKitCookie);
            if (!FreshKitReveal)
                Response.Cookies.Delete(FreshKitCookieName, survivorCookieOptions());
        }
        else if (Request.Query.TryGetValue(FreshKitQueryName, out var fragmentKit))
        {
            FreshKitCode = SealedKitCode.TryParse(fragmentKit.FirstOrDefault())?.ToString();
            // A code arriving in the query is revealed only if it parses as a kit code.
            FreshKitReveal = FreshKitCode is not null;
        }

        // Re-issue the cookie unless the sheet-exposure confirmation is in the query. While the
        // code is still revealed, the cookie carries the code itself; otherwise it carries only
        // the delivered marker.
        if (FreshKitCode is not null && !ConfirmSheetExposureRequested)
        {
            Response.Cookies.Append(FreshKitCookieName, FreshKitReveal ? FreshKitCode : SurvivorKitHandoff.DeliveredCookie, survivorCookieOptions());
        }

        await loadHandoffAsync(cancellationToken);

        // Sealed was assigned above, so it is not null here. Touching the session on every page
        // view keeps an open vault from re-sealing while someone is on this page.
        SealedSessions.Touch(Sealed.VaultPath);

        // The unlock form lives on this same page, so a request sent here to unlock first gets a
        // banner above that form.
        if (!Sealed.HasSession && Request.Query["needed"].Count > 0 && FlashMessage is null)
        {
            // An exact, case-sensitive "checklist" gets the checklist-specific banner; any other
            // value gets the generic one.
            ErrorMessage = string.Equals(Request.Query["needed"], "checklist", StringComparison.Ordinal)
                ? "Sealed fields live in the sealed vault below — unlock it before saving checklist changes."
                : "Unlock the sealed vault below to keep going.";
        }

        // A non-GUID editId is ignored. A GUID that matches no checklist item leaves EditingItemId
        // null, so the form falls back to adding a new item.
        if (Request.Query.TryGetValue("editId", out var edit) && Guid.TryParse(edit, out var id))
        {
            EditingItem = Items.FirstOrDefault(item => item.ItemId == id);
            EditingItemId = EditingItem?.ItemId;
        }

        // The sheet can print the kit code, so it is marked no-store.
        if (SheetView)
            writeNoStore();

        return Page();
    }

    async Task loadHandoffAsync(CancellationToken cancellationToken)
    {
        ShowContinuationChecklist = true;
        Report = await HouseholdHandoffStore.LoadAsync(cancellationToken);
        HandoffReportAvailable = Report.StatusAvailable;
        HandoffUnavailableCopy = Report.UnavailableReason ??
            "Unavailable until BrimeMex can read its internal records. Seal a vault entry, create a Recovery USB, or unlock the app to create vault state.";
        // The USB panel shows when a local kit exists and the vault is unlocked, or when the query
        // resolves to a Recovery USB.
        ShowRecoveryUsbPanel = (LocalKitAvailable && Sealed?.HasSession == true) ||
            RecoveryUsb.TryResolve(Request.Query) is not null;
        RecoveryStatus = await RecoveryCredentialStatus.ReadAsync(HttpContext.RequestAborted, sealed_: Sealed);
        ContinuationChecklist = (await HouseholdHandoffStore.LoadContinuationChecklistAsync(HttpContext.RequestAborted)).ToList();
    }
}
