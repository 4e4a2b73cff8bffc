using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace ZenviVia.Pages;

/// <summary>
/// /About on the local app is a redirect to the Settings page.
/// </summary>
public class AboutModel : PageModel
{
    public IActionResult OnGet()
    {
        // Redirects rather than rendering, so /About never shows its own view.
        return RedirectToPage("/Settings");
    }
}
