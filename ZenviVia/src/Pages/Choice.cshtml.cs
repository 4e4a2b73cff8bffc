/*
 * Saves whether a room's detail section is expanded into preferences, then redirects back; GET
 * returns 405, so only a posted form changes it.
 */
using ZenviVia.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace ZenviVia.Pages;

public class ChoiceDetailModel : PageModel
{
    private readonly PreferencesService _prefs;

    public ChoiceDetailModel(PreferencesService prefs) => _prefs = prefs;

    public IActionResult OnGet() => StatusCode(StatusCodes.Status405MethodNotAllowed);

    public IActionResult OnPost(string room, bool expanded, string returnUrl)
    {
        var slug = ChoiceLoadPresentation.NormalizeRoomSlug(room);
        // An empty normalized slug gets 400 before preferences change.
        if (string.IsNullOrEmpty(slug))
        {
            return BadRequest();
        }

        _prefs.Update(p => ChoiceLoadPresentation.SetRoomDetailExpanded(p, slug, expanded));

        // Non-local or missing return URLs fall back to the index page.
        return Url.IsLocalUrl(returnUrl) ? LocalRedirect(returnUrl) : RedirectToPage("/Index");
    }
}
