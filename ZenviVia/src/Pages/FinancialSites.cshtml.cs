/*
 * Manages saved financial-institution login sites: add or edit, open, start a Private Refresh,
 * mark as imported and delete. Save checks the name and URL. Open and Refresh re-check the stored
 * URL before redirecting off-site, and record the visit. Refresh also needs an https URL, an
 * enabled and armed downloads watcher, and a coordinator. It then begins a refresh intent carrying
 * guidance resolved from the URL. The watcher, coordinator and guidance are optional constructor
 * arguments, and a missing guidance registry is replaced by a new default one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZenviVia.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace ZenviVia.Pages;

public class FinancialSitesModel : PageModel
{
    private readonly DataService _data;
    private readonly DownloadsWatcherService _watcher;
    private readonly PrivateRefreshIntentCoordinator _privateRefresh;
    private readonly FinancialInstitutionGuidanceRegistry _guidance;

    public List<FinancialSite> Sites { get; private set; } = new();
    [BindProperty] public FinancialSite Form { get; set; } = new();
    public int? EditingSiteId { get; private set; }
    /// <summary>
    /// False whenever the watcher or the coordinator was not supplied.
    /// </summary>
    public bool CanStartPrivateRefresh => _watcher?.Enabled == true && _watcher.IsArmed && _privateRefresh is not null;
    [TempData] public string? FlashMessage { get; set; }
    [TempData] public string? ErrorMessage { get; set; }

    public FinancialSitesModel(
        DataService data,
        DownloadsWatcherService? watcher = null,
        PrivateRefreshIntentCoordinator? privateRefresh = null,
        FinancialInstitutionGuidanceRegistry? guidance = null)
    {
        _data = data;
        _watcher = watcher;
        _privateRefresh = privateRefresh;
        _guidance = guidance ?? new FinancialInstitutionGuidanceRegistry();
    }

    public override void OnPageHandlerExecuting(Microsoft.AspNetCore.Mvc.Filters.PageHandlerExecutingContext context)
    {
        if (_data.IsRequestScopedToPartner) context.Result = RedirectToPage("/Index");
        base.OnPageHandlerExecuting(context);
    }

    public void OnGet(int? editId = null) => Load(editId);

    public IActionResult OnPostSave()
    {
        // Only new sites (SiteId 0 or less) go through the explore guard. Edits to existing sites
        // skip it.
        if (Form.SiteId <= 0)
        {
            if (ExploreGuards.ExploreOwnDataBoundary(this, "add-financial-site") is { } reject) return reject;
        }

        // Drops any binding or validation errors for these four free-text fields, so they never
        // block a save.
        ModelState.Remove(nameof(Form) + "." + nameof(FinancialSite.UsernameHint));
        ModelState.Remove(nameof(Form) + "." + nameof(FinancialSite.MfaNotes));
        ModelState.Remove(nameof(Form) + "." + nameof(FinancialSite.ExportNotes));
        ModelState.Remove(nameof(Form) + "." + nameof(FinancialSite.Notes));

        if (string.IsNullOrWhiteSpace(Form.Name)) ModelState.AddModelError(nameof(FinancialSite.Name), "Name is required.");
        // The scheme and user-info check below is also applied again when a site is opened.
        if (!IsAllowedLoginUrl(Form.LoginUrl)) ModelState.AddModelError(nameof(FinancialSite.LoginUrl), "Use a full http:// or https:// login URL.");

        if (!ModelState.IsValid)
        {
            // Reloads the site list so the page can be shown again, marking the site being edited
            // when it already exists.
            Load(Form.SiteId > 0 ? Form.SiteId : null);
            ModelState.AddModelError(string.Empty, "Check the highlighted fields and try again.");
            return Page();
        }

        // The save gives a new site its id, so whether it was new is read before saving.
        bool added = Form.SiteId <= 0;
        _data.SaveFinancialSite(Form);
        FlashMessage = added ? "Financial site saved." : "Financial site updated.";
        return RedirectToPage();
    }

    public IActionResult OnPostOpen(int id)
    {
        var site = _data.FindFinancialSite(id);
        // The stored URL is checked again because a redirect to it leaves the app.
        if (site is null || !IsAllowedLoginUrl(site.LoginUrl))
        {
            ErrorMessage = "That login URL is missing or invalid.";
            return RedirectToPage();
        }
        _data.MarkFinancialSiteVisited(id);
        return Redirect(site.LoginUrl);
    }

    public IActionResult OnPostRefresh(int id)
    {
        var site = _data.FindFinancialSite(id);
        // Stricter than Open: only https is accepted, and embedded credentials are still rejected.
        if (site is null || !IsHttpsLoginUrl(site.LoginUrl))
        {
            ErrorMessage = "Private Refresh requires the institution's full https:// login URL with no embedded username or password.";
            return RedirectToPage();
        }
        if (_watcher?.Enabled != true || !_watcher.IsArmed || _privateRefresh is null)
        {
            ErrorMessage = "Turn on import-folder watching before starting Private Refresh. Nothing was opened or imported.";
            // Goes to the downloads section of the Import page (fragment "downloads").
            return RedirectToPage("/Import", null, null, "downloads");
        }

        var guidance = _guidance.Resolve(site.LoginUrl);
        // The intent records the site id, name, current UTC time, URL and guidance before the
        // browser is sent to the login page.
        _privateRefresh.Begin(
            site.SiteId,
            site.Name,
            DateTime.UtcNow,
            site.LoginUrl,
            guidance);
        _data.MarkFinancialSiteVisited(id);
        return Redirect(site.LoginUrl);
    }

    public IActionResult OnPostImported(int id)
    {
        // The flash message is set only when the data service reports success. Otherwise the page
        // reloads silently.
        if (_data.MarkFinancialSiteImported(id))
            FlashMessage = "Marked as imported.";
        return RedirectToPage();
    }

    public IActionResult OnPostDelete(int id)
    {
        if (_data.DeleteFinancialSite(id))
            FlashMessage = "Financial site removed.";
        return RedirectToPage();
    }

    public static string HostLabel(string loginUrl) =>
        Uri.TryCreate(loginUrl, UriKind.Absolute, out var uri) ? uri.Host.Replace("www.", "", StringComparison.OrdinalIgnoreCase) : loginUrl;

    /// <summary>
    /// Converts to local time and formats it as month abbreviation, day, year and 12-hour time.
    /// Null shows "Not yet".
    /// </summary>
    public static string When(DateTime? value) => value is null ? "Not yet" : value.Value.ToLocalTime().ToString("MMM d, yyyy h:mm tt");

    public InstitutionRefreshGuidance GuidanceFor(FinancialSite site) => _guidance.Resolve(site.LoginUrl);

    /// <summary>
    /// A matching editId loads that site into Form, and an unknown editId gives a blank form.
    /// Without an editId, the bound Form is kept and only replaced if it is null.
    /// </summary>
    private void Load(int? editId)
    {
        Sites = _data.LoadFinancialSites();
        EditingSiteId = editId;
        if (editId is not null)
        {
            Form = Sites.FirstOrDefault(s => s.SiteId == editId.Value) ?? new FinancialSite();
        }
        else if (Form is null)
        {
            Form = new FinancialSite();
        }
    }

    private static bool IsAllowedLoginUrl(string url)
    {
        if (!Uri.TryCreate((url ?? "").Trim(), UriKind.Absolute, out var uri)) return false;
        return (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)
            && string.IsNullOrEmpty(uri.UserInfo);
    }

    private static bool IsHttpsLoginUrl(string url)
    {
        return Uri.TryCreate((url ?? "").Trim(), UriKind.Absolute, out var uri)
            && uri.Scheme == Uri.UriSchemeHttps
            && string.IsNullOrEmpty(uri.UserInfo);
    }
}
