using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Hosting;
using ZenviVia.Services;

namespace ZenviVia.Pages;

public class VaultModel : PageModel
{
    private readonly DataService _data;
    private readonly VaultService _vault;
    private readonly RecoveryUsbService? _recoveryUsb;
    private readonly LockService? _lock;
    private readonly AccountSourceRecoveryGate? _accountRecovery;

    public HouseholdHandoffReport Report { get; private set; } = new();
    public IReadOnlyList<VaultEntry> SealedEntries { get; private set; } = Array.Empty<VaultEntry>();
    public RecoveryUsbStatus RecoveryStatus { get; private set; } = RecoveryUsbStatus.Empty;
    public IReadOnlyList<string> SuggestedRecoveryLocations { get; private set; } = Array.Empty<string>();
    public IReadOnlyList<VaultContinuationItem> ContinuationChecklist { get; private set; } = Array.Empty<VaultContinuationItem>();

    [BindProperty] public HouseholdHandoffItem Form { get; set; } = new();
    [BindProperty] public VaultEntry EntryForm { get; set; } = new();
    [BindProperty] public string? RecoveryLocation { get; set; } = "";
    [BindProperty] public string? RecoveryPassphrase { get; set; } = "";

    public VaultModel(DataService data, VaultService vault,
        RecoveryUsbService? recoveryUsb = null,
        ActivationService? activation = null,
        IWebHostEnvironment? environment = null,
        LockService? lockService = null,
        AccountSourceRecoveryGate? accountRecovery = null)
    {
        _data = data;
        _vault = vault;
        _recoveryUsb = recoveryUsb;
        _lock = lockService;
        _accountRecovery = accountRecovery;
        // Survivor mode applies only when an activation service is supplied and reports not
        // activated. Under the Development environment it stays off unless
        // ZENVIVIA_FORCE_ACTIVATION is exactly "1". A missing environment counts as
        // non-development.
        IsSurvivorMode = activation is { IsActivated: false }
            && (environment is null
                || !environment.IsDevelopment()
                || Environment.GetEnvironmentVariable("ZENVIVIA_FORCE_ACTIVATION") == "1");
    }

    public int? EditingItemId { get; private set; }
    public bool SealedCreated => _vault.IsCreated;
    public bool SealedUnlocked => _vault.IsUnlocked;
    public bool LocalKitAvailable => _vault.LocalKitAvailable;
    public bool SheetView { get; private set; }
    public string DataFolderPath => _data.DataFolder;
    /// <summary>True while the data layer's encryption is locked.</summary>
    public bool DataLayerLocked => _data.EncryptionLocked;
    public bool IsSurvivorMode { get; }

    /// <summary>Which degraded mode, if any, the page is in. Survivor takes
    /// precedence, then a locked data layer, then an unresolved account change.</summary>
    public enum VaultDegradedCause { None, DataLocked, Survivor, AccountRecovery }
    /// <summary>
    /// The order sets precedence when several causes hold at once: survivor first, then a locked
    /// data layer, then an unresolved account change.
    /// </summary>
    public VaultDegradedCause DegradedCause =>
        IsSurvivorMode ? VaultDegradedCause.Survivor
        : DataLayerLocked ? VaultDegradedCause.DataLocked
        : AccountRecoveryUnresolved ? VaultDegradedCause.AccountRecovery
        : VaultDegradedCause.None;

    /// <summary>Which shell wraps the page: the ordinary layout on a healthy
    /// install, the survivor layout in survivor mode, and the recovery layout
    /// for every other degraded cause.</summary>
    public string LayoutName => DegradedCause is VaultDegradedCause.None ? "_Layout"
        : DegradedCause is VaultDegradedCause.Survivor ? "_SurvivorLayout"
        : "_RecoveryLayout";

    /// <summary>Only a healthy install permits sealed-vault editing.</summary>
    private static bool PermitsSealedEdits(VaultDegradedCause cause)
        => cause == VaultDegradedCause.None;

    /// <summary>False in survivor mode and while a configured lock is engaged.</summary>
    private bool HolderAtOwnKeyboard =>
        !IsSurvivorMode && _lock is not { IsConfigured: true, IsLocked: true };

    /// <summary>Whether showing the sheet would expose the kit code to someone
    /// other than the holder at their own keyboard; the sheet view is refused then.</summary>
    public bool SheetWouldExposeKitCode => !HolderAtOwnKeyboard;

    /// <summary>Whether the source-data editing surface is hidden: while the
    /// lock is engaged (<see cref="LockService.IsLocked"/>), and always in degraded mode.</summary>
    public bool ReadOnlyView => !PermitsSealedEdits(DegradedCause) || _lock is { IsConfigured: true, IsLocked: true };

    /// <summary>Shows the handoff-readiness panels once a vault exists and the
    /// holder is at their own keyboard.</summary>
    public bool ShowHandoffReadiness => HolderAtOwnKeyboard && SealedCreated;

    /// <summary>Recovery USB panel: shown once the vault is sealed, hidden while
    /// the page is read-only.</summary>
    public bool ShowRecoveryUsbPanel => !ReadOnlyView && SealedCreated;

    /// <summary>Whether an unresolved account-source change is blocking ordinary
    /// operation.</summary>
    public bool AccountRecoveryUnresolved => _accountRecovery is { AllowsOrdinaryRequests: false };

    /// <summary>Editing the survivor checklist is source-data editing, so it
    /// follows the same rule as <see cref="ReadOnlyView"/>: hidden while the
    /// lock is engaged and always in a degraded mode.</summary>
    public bool ShowContinuationChecklist => !ReadOnlyView && HandoffReportAvailable;

    /// <summary>Whether the checklist inputs can be read: only when no
    /// degraded mode applies.</summary>
    public bool HandoffReportAvailable => DegradedCause == VaultDegradedCause.None;

    /// <summary>Cause-specific explanation for why the handoff checklist cannot
    /// be shown right now.</summary>
    public string? HandoffUnavailableCopy => DegradedCause switch
    {
        VaultDegradedCause.DataLocked =>
            "These live in the day-to-day records, which are locked on this computer right now — an earlier printed sheet may list them.",
        VaultDegradedCause.AccountRecovery =>
            "An unfinished account change is still being repaired, so these cannot be read yet — nothing has been lost, and an earlier printed sheet may list them.",
        VaultDegradedCause.Survivor =>
            "These live in the day-to-day records, which need the household passphrase — an earlier printed sheet may list them.",
        _ => "These cannot be shown right now. Nothing has been lost, and an earlier printed sheet may list them.",
    };

    public bool TryRenderLocalKitCode(out string? kitCode) => _vault.TryGetLocalKitCode(out kitCode);

    [BindProperty] public bool KeepRecoveryPassphraseSeparate { get; set; }

    public int? EditingEntryId { get; private set; }
    [TempData] public string? FlashMessage { get; set; }
    [TempData] public string? ErrorMessage { get; set; }
    public string? FreshKitCode { get; private set; }
    public string? SheetKitCode { get; private set; }

    /// <summary>
    /// Setting a result here short-circuits the handler, so partner-scoped requests never reach any
    /// GET or POST below.
    /// </summary>
    public override void OnPageHandlerExecuting(PageHandlerExecutingContext context)
    {
        // A partner window has no vault of their own work to do here.
        if (_data.IsRequestScopedToPartner)
            context.Result = RedirectToPage("/Index");
        base.OnPageHandlerExecuting(context);
    }

    public void OnGet(int? editId = null, int? editEntryId = null, string? view = null)
    {
        // The sheet view is granted only when the holder is at their own keyboard. Any other value
        // of view, or none, leaves the normal page.
        SheetView = !SheetWouldExposeKitCode && string.Equals(view, "sheet", StringComparison.OrdinalIgnoreCase);
        // This takes the pending kit code, unlike the peek in Load, so a second visit to the sheet
        // view may no longer show it.
        if (SheetView) SheetKitCode = _vault.TakePendingSheetCode();
        // Touch runs on every GET, including the sheet view, before the page data is loaded.
        _vault.Touch();
        Load(editId, editEntryId);
    }

    public IActionResult OnPostSave()
    {
        if (HolderOnly() is { } g) return g;
        // Adding a new checklist item passes the explore-mode boundary;
        // editing an existing one does not.
        if (Form.ItemId <= 0)
        {
            // Only a new item, with ItemId zero or below, is checked against the explore-mode
            // boundary.
            if (ExploreGuards.ExploreOwnDataBoundary(this, "add-household-handoff") is { } exploreAdd) return exploreAdd;
        }
        if (string.IsNullOrWhiteSpace(Form.Section)) ModelState.AddModelError($"{nameof(Form)}.{nameof(Form.Section)}", "Choose a section.");
        if (string.IsNullOrWhiteSpace(Form.Title)) ModelState.AddModelError($"{nameof(Form)}.{nameof(Form.Title)}", "Name the item.");
        if (!ModelState.IsValid)
        {
            // The handoff form is reloaded so the page can re-render with the model errors instead
            // of redirecting and losing them.
            Load(Form.ItemId > 0 ? Form.ItemId : null, null);
            ErrorMessage = "Check the highlighted fields and try again.";
            return Page();
        }
        // The save gives a new item its id, so whether it was new is read before saving.
        bool added = Form.ItemId <= 0;
        _data.SaveHouseholdHandoffItem(Form);
        FlashMessage = added ? "Checklist item added." : "Checklist item updated.";
        return RedirectToPage();
    }

    public IActionResult OnPostDelete(int id)
    {
        if (HolderOnly() is { } g) return g;
        if (_data.DeleteHouseholdHandoffItem(id)) FlashMessage = "Checklist item removed.";
        return RedirectToPage();
    }

    public IActionResult OnPostSeal(string passphrase, string passphraseConfirm)
    {
        if (HolderOnly() is { } g) return g;
        if (ExploreGuards.ExploreOwnDataBoundary(this, "seal-household-vault") is { } exploreSeal) return exploreSeal;
        // Sealing an existing vault is a silent no-op, so the passphrase is never replaced through
        // this path.
        if (_vault.IsCreated) return RedirectToPage();
        // The 8-character minimum counts UTF-16 characters, and whitespace-only input is rejected
        // as well.
        if (string.IsNullOrWhiteSpace(passphrase) || passphrase.Length < 8)
        {
            ErrorMessage = "The family passphrase needs at least 8 characters.";
            return RedirectToPage();
        }
        // The comparison is ordinal, so entries differing only in case or culture-equal forms do
        // not match.
        if (!string.Equals(passphrase, passphraseConfirm, StringComparison.Ordinal))
        {
            ErrorMessage = "The two passphrase entries don't match.";
            return RedirectToPage();
        }
        _vault.Create(passphrase);
        FlashMessage = "The vault is sealed. Open and print the Survivor Sheet now — the printed page is the kit code's home.";
        return RedirectToPage();
    }

    public IActionResult OnPostUnlock(string passphrase, string? kitCode = null)
    {
        // A blank or whitespace kit code is passed as null, so the vault falls back to the local
        // kit.
        var code = string.IsNullOrWhiteSpace(kitCode) ? null : kitCode;
        if (_vault.Unlock(passphrase ?? "", code)) FlashMessage = "Vault unlocked. It re-seals on its own after a quiet stretch.";
        else ErrorMessage = code is null && !_vault.LocalKitAvailable
            ? "This computer doesn't hold the local kit — enter the kit code from the printed sheet along with the passphrase."
            : "That didn't open the vault. Check the passphrase" + (code != null ? " and the kit code" : "") + ", then try again.";
        return RedirectToPage();
    }

    public IActionResult OnPostLock()
    {
        _vault.Relock();
        FlashMessage = "Vault sealed.";
        return RedirectToPage();
    }

    public IActionResult OnPostSaveEntry()
    {
        if (HolderOnly() is { } g) return g;
        // Entry changes need both an unlocked vault and a non-read-only page. The unlock and
        // relock handlers have neither check.
        if (!_vault.IsUnlocked) { ErrorMessage = "Unlock the vault first."; return RedirectToPage(); }
        if (string.IsNullOrWhiteSpace(EntryForm.Title)) { ErrorMessage = "Name the sealed entry."; return RedirectToPage(); }
        var entries = _vault.LoadEntries().ToList();
        if (EntryForm.Id > 0)
        {
            var existing = entries.FirstOrDefault(e => e.Id == EntryForm.Id);
            if (existing is null) { ErrorMessage = "That entry no longer exists."; return RedirectToPage(); }
            // The old copy is removed and the rebuilt one appended, so an edited entry moves to
            // the end of the saved list. Fields not set below are not carried over from it.
            entries.Remove(existing);
        }
        var saved = new VaultEntry
        {
            Id = EntryForm.Id > 0 ? EntryForm.Id : (entries.Count == 0 ? 1 : entries.Max(e => e.Id) + 1),
            Section = string.IsNullOrWhiteSpace(EntryForm.Section) ? "Access" : EntryForm.Section,
            Title = EntryForm.Title.Trim(),
            Detail = (EntryForm.Detail ?? "").Trim(),
            Notes = (EntryForm.Notes ?? "").Trim(),
            UpdatedUtc = DateTime.UtcNow,
        };
        entries.Add(saved);
        _vault.SaveEntries(entries);
        FlashMessage = EntryForm.Id > 0 ? "Sealed entry updated." : "Sealed entry added.";
        return RedirectToPage();
    }

    public IActionResult OnPostDeleteEntry(int id)
    {
        if (HolderOnly() is { } g) return g;
        if (!_vault.IsUnlocked) { ErrorMessage = "Unlock the vault first."; return RedirectToPage(); }
        // An id that matches nothing still rewrites the full list and reports success.
        var entries = _vault.LoadEntries().Where(e => e.Id != id).ToList();
        _vault.SaveEntries(entries);
        FlashMessage = "Sealed entry removed.";
        return RedirectToPage();
    }

    public IActionResult OnPostChangePassphrase(string current, string next, string nextConfirm)
    {
        if (HolderOnly() is { } g) return g;
        if (!_vault.IsUnlocked) { ErrorMessage = "Unlock the vault first."; return RedirectToPage(); }
        if (string.IsNullOrWhiteSpace(next) || next.Length < 8)
        { ErrorMessage = "The new passphrase needs at least 8 characters."; return RedirectToPage(); }
        if (!string.Equals(next, nextConfirm, StringComparison.Ordinal))
        { ErrorMessage = "The two new-passphrase entries don't match."; return RedirectToPage(); }
        // A null current passphrase is treated as empty, which fails verification rather than
        // throwing.
        if (_vault.ChangePassphrase(current ?? "", next))
        {
            FlashMessage = "Passphrase changed. Any handwritten passphrase on an older printed sheet is now out of date — print a fresh sheet and update the envelope.";
        }
        else ErrorMessage = "The current passphrase didn't verify, so nothing changed.";
        return RedirectToPage();
    }

    public IActionResult OnPostRegenerateKit(string current)
    {
        if (HolderOnly() is { } g) return g;
        if (!_vault.IsUnlocked) { ErrorMessage = "Unlock the vault first."; return RedirectToPage(); }
        // A null result means verification failed and the existing kit code stays valid.
        if (_vault.RegenerateKit(current ?? "") is null)
        {
            ErrorMessage = "The current passphrase didn't verify, so nothing changed — the existing kit code and Survivor Sheet still work.";
            // The fourth argument is the URL fragment, which returns the holder to the
            // sealed-vault section.
            return RedirectToPage(null, null, null, "sealed-vault");
        }
        // Re-opens the page in Survivor-Sheet mode so the fresh code appears
        // where the holder can print or save it now.
        FlashMessage = "The old kit code no longer opens the vault on this computer. Print the new Survivor Sheet, then rebuild your Recovery USB — until then the stick still holds the older copy that the old code can read.";
        // The sheet view is requested explicitly, so OnGet takes the fresh code. That only happens
        // if the holder is still at their own keyboard.
        return RedirectToPage("/Vault", new { view = "sheet" });
    }

    public IActionResult OnPostCreateRecoveryUsb()
    {
        if (HolderOnly() is { } g) return g;
        // Without the service, creation reports an error, while refresh below just redirects
        // quietly.
        if (_recoveryUsb is null) { ErrorMessage = "Recovery USB creation is not available in this build."; return RedirectToPage(); }
        var result = _recoveryUsb.Create(RecoveryLocation, RecoveryPassphrase, KeepRecoveryPassphraseSeparate);
        if (result.Success) FlashMessage = result.Message;
        else ErrorMessage = result.Message;
        // The passphrase is cleared from the bound property once the service has used it.
        RecoveryPassphrase = "";
        return RedirectToPage(null, null, null, "recovery-usb");
    }

    public IActionResult OnPostRefreshRecoveryUsb()
    {
        if (HolderOnly() is { } g) return g;
        if (_recoveryUsb is null) return RedirectToPage();
        var result = _recoveryUsb.QuickRefresh();
        if (result.Success) FlashMessage = result.Message;
        else ErrorMessage = result.Message;
        return RedirectToPage(null, null, null, "recovery-usb");
    }

    public IActionResult OnPostConfirmSurvivorSheet()
    {
        if (HolderOnly() is { } g) return g;
        // A missing recovery USB service is reported the same way as a failed save.
        if (_recoveryUsb?.ConfirmSurvivorSheet() == true)
            FlashMessage = "Survivor Sheet marked as printed or securely saved.";
        else
            ErrorMessage = "BrimeMex could not save that confirmation. Nothing about the vault changed; check that the data folder is writable, then try again.";
        return RedirectToPage(null, null, null, "recovery-readiness");
    }

    private void Load(int? editId, int? editEntryId)
    {
        // A freshly created kit code is only peeked here, not consumed, and
        // is not shown on a read-only page.
        FreshKitCode = ReadOnlyView ? null : _vault.PeekPendingSheetCode();

        // Handoff data is read only when no degraded cause applies. Otherwise Report stays empty
        // and HandoffUnavailableCopy explains why.
        if (HandoffReportAvailable)
        {
            Report = _data.GetHouseholdHandoff();
            EditingItemId = editId;
            if (editId.HasValue) Form = Report.Items.FirstOrDefault(i => i.ItemId == editId.Value) ?? new HouseholdHandoffItem();
            else if (Form.ItemId == 0) Form = new HouseholdHandoffItem { Section = "Access", Status = "Needs update" };
        }

        if (_vault.IsUnlocked)
        {
            SealedEntries = _vault.LoadEntries();
            EditingEntryId = editEntryId;
            // An edit id that matches no entry falls back to a blank form.
            if (editEntryId.HasValue) EntryForm = SealedEntries.FirstOrDefault(e => e.Id == editEntryId.Value) ?? new VaultEntry();
        }

        // Status is read whenever the holder is at their own keyboard, even in the read-only
        // recovery causes. That keeps it available to the readiness panels.
        if (HolderAtOwnKeyboard && _recoveryUsb is not null) RecoveryStatus = _recoveryUsb.GetStatus();
        if (!ReadOnlyView && _recoveryUsb is not null)
        {
            SuggestedRecoveryLocations = _recoveryUsb.SuggestedLocations();
            // A previously saved location wins, then the first suggestion, then an empty string.
            RecoveryLocation = RecoveryStatus.SavedLocation ?? SuggestedRecoveryLocations.FirstOrDefault() ?? "";
        }

        if (ShowContinuationChecklist)
            ContinuationChecklist = VaultContinuationChecklist.Build(_data);
    }

    /// <summary>
    /// Every mutating handler that calls this gets a 403 while the page is read-only: any degraded
    /// cause, or an engaged configured lock.
    /// </summary>
    private IActionResult? HolderOnly() => ReadOnlyView ? StatusCode(403) : null;
}
