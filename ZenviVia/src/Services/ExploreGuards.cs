using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.DependencyInjection;

namespace ZenviVia.Services;

/// <summary>
/// One-line refusals for handlers whose actions must not run in Explore mode.
/// A non-null result means answer with the returned refusal and do nothing
/// else; null means carry on as before.
/// </summary>
public static class ExploreGuards
{
    /// <summary>
    /// Asks the Explore-mode service for its own-data refusal for the given
    /// surface. Null when there is no request, no service provider, or no
    /// Explore-mode service (as in unit tests that instantiate pages directly).
    /// </summary>
    public static IActionResult? ExploreOwnDataBoundary(this PageModel page, string surface)
        => page.PageContext?.HttpContext?.RequestServices?
            .GetService<ExploreModeService>()
            ?.OwnDataBoundary(surface);
}
