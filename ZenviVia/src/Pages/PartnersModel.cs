using System.Linq;
using ZenviVia.Core;
using ZenviVia.FinanceCore;
using ZenviVia.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace ZenviVia.Pages;

// Shape of GET and POST /Partners?handler=save / delete.
public class PartnersModel : PageModel
{
    private readonly DataService _data;
    /// <summary>
    /// Cached notices, built once per request on first read.
    /// </summary>
    private List<string>? _planPartnerNotices;

    public PartnersModel(DataService data) { _data = data; }

    public List<ZenviVia.Services.Partner> All { get; private set; } = new();

    [BindProperty]
    public ZenviVia.Services.Partner Edit { get; set; } = new ZenviVia.Services.Partner();

    [TempData]
    public string SuccessMessage { get; set; } = null!;

    public bool HasRejectedDraft { get; private set; }
    public DataService Data => _data;

    public IReadOnlyList<string> PlanPartnerNotices
    {
        get
        {
            if (_planPartnerNotices is not null) return _planPartnerNotices;
            var plan = _data.LoadRetirementInputs();
            // Notices depend on All, so reading this before All is loaded gives results for an
            // empty list.
            var notices = DataService.ResolvePlanPartners(All, plan.IsSingle).Notices.ToList();
            if (SocialSecurityInputValidation.SpouseTwinNotice(plan) is { } twinNotice) notices.Add(twinNotice);
            // For a single household, issues on Spouse fields are dropped as irrelevant.
            notices.AddRange(plan.HouseholdRecordIssues.Where(issue => !plan.IsSingle
                || !issue.Field.StartsWith("Spouse", StringComparison.Ordinal)).Select(issue => issue.Message));
            return _planPartnerNotices = notices;
        }
    }

    public void OnGet(int? edit = null)
    {
        All = _data.LoadPartners();
        // An unknown or absent edit id opens a blank new-member draft with default ages.
        Edit = All.FirstOrDefault(p => p.PartnerId == edit)
            ?? new ZenviVia.Services.Partner
            {
                PartnerId = 0,
                BirthDate = DateTime.Today.AddYears(-40),
                RetirementAge = 65, DeathAge = 85, SsClaimAge = 67,
                Role = DefaultRoleForNext(All)
            };
    }

    // Pure suggestion (the user can change the dropdown before saving): without a
    // primary, repeat an existing partner/spouse role or else suggest primary; with a
    // primary, a spouse until one exists, then a dependent.
    private static string DefaultRoleForNext(IEnumerable<ZenviVia.Services.Partner> people)
    {
        // Role matching ignores case and surrounding spaces; a null role counts as "".
        var roles = people.Select(p => (p.Role ?? "").Trim().ToLowerInvariant()).ToList();
        if (!roles.Contains("primary"))
        {
            if (roles.Contains("partner")) return "partner";
            if (roles.Contains("spouse")) return "spouse";
            return "primary";
        }
        if (!roles.Contains("spouse") && !roles.Contains("partner")) return "spouse";
        return "dependent";
    }

    public async Task<IActionResult> OnPostSaveAsync()
    {
        // The boundary guard can end the request before any data is read.
        var boundaryResult = ExploreGuards.ExploreOwnDataBoundary(this, "add-partner"); if (boundaryResult is not null) return boundaryResult;
        All         = _data.LoadPartners();
        // Preserve the id through re-binding Edit, because absent checkbox values
        // fall back to Edit's current property values.
        var id = Edit.PartnerId;
        // Starting from the stored partner keeps fields not posted, such as unchecked checkboxes,
        // at their saved values.
        Edit = All.FirstOrDefault(p => p.PartnerId == id) ?? new ZenviVia.Services.Partner { PartnerId = id };
        // The Social Security fields are bound by hand before the listed-field update.
        SocialSecurityFormInput.Bind(Request.Form, ModelState, Edit);
        SocialSecurityFormInput.BindAnnualContribution(Request.Form, ModelState, Edit);
        // Only the listed fields are bound from the "Edit" prefix.
        await TryUpdateModelAsync(Edit, "Edit",
            p => p.Name, p => p.ShortName, p => p.Role, p => p.BirthDate,
            p => p.RetirementAge, p => p.DeathAge, p => p.SsClaimAge, p => p.Notes);
        // Missing Notes are stored as "" and not treated as an error.
        if (string.IsNullOrEmpty(Edit.Notes))
        {
            Edit.Notes = "";
            // Clearing the entry stops a missing Notes value from failing validation.
            ModelState.Remove("Edit.Notes");
        }
        // A member without an email is excused the same way.
        if (string.IsNullOrEmpty(Edit.Email))
        {
            Edit.Email = "";
            ModelState.Remove("Edit.Email");
        }
        if (string.IsNullOrWhiteSpace(Edit.Name) || string.IsNullOrWhiteSpace(Edit.ShortName))
            ModelState.AddModelError("Edit.Name", "Name and short label are required. Nothing was saved.");
        foreach (var issue in DataService.ValidatePartnerSocialSecurity(Edit).Errors)
            ModelState.AddModelError(string.Empty, issue.Message);
        if (!ModelState.IsValid)
        {
            // Rejected posts re-render the page with the draft rather than redirecting, so the
            // entries are not lost.
            return RejectedDraft();
        }

        try { _data.SavePartner(Edit); }
        catch (ArgumentException ex)
        {
            // Rejected input: show the message and keep the draft.
            ModelState.AddModelError(string.Empty, ex.Message);
            return RejectedDraft();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // With a half-finished financial write pending, the user is sent to recovery instead
            // of retrying here.
            if (_data.HasPendingFinancialWrite) return RedirectToPage("/RecoverAccounts");
            // Stay on the page and keep the submitted row visible for retry.
            ModelState.AddModelError(string.Empty, "BrimeMex could not confirm this save. Your entries are still shown below. Close any app using the data files and check that the data folder is writable, then retry. Before leaving this page, copy your entries; reload to check what was saved.");
            return RejectedDraft();
        }
        // A new partner still has id 0 here unless SavePartner assigned one, which picks the
        // "added" message.
        SuccessMessage = Edit.PartnerId > 0
            ? $"✓ Partner {Edit.Name} saved."
            : "✓ Partner added.";
        // The redirect returns to the edit-form fragment; the TempData message survives one
        // request.
        return RedirectToPage(null, null, "edit-form");
    }

    private IActionResult RejectedDraft()
    {
        HasRejectedDraft = true;
        All = _data.LoadPartners();
        return Page();
    }

    public IActionResult OnPostDelete(int id)
    {
        // Success is shown only when the member existed and is gone.
        var existed = _data.LoadPartners().Any(p => p.PartnerId == id);
        _data.DeletePartner(id);
        if (existed && !_data.LoadPartners().Any(p => p.PartnerId == id))
            SuccessMessage = "✓ Household member removed.";
        return RedirectToPage(null, null, "edit-form");
    }
}
