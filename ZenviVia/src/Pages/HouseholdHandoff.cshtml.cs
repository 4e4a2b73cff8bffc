using ZenviVia.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace ZenviVia.Pages;

// An older saved handoff link keeps its stable /HouseholdHandoff URL
// but lands permanently on the Vault.
public class HouseholdHandoffModel : PageModel
{
    /// <summary>
    /// Permanent (301/308) redirect, so clients may cache it and never revisit this URL.
    /// </summary>
    public IActionResult OnGet() => RedirectToPagePermanent("/Vault");
}
