/*
 * Backs the About Razor page with a page model whose asynchronous GET handler is empty, so it
 * loads no data and sets no state before the page renders.
 */
using System.Diagnostics.CodeAnalysis;
using ZenviVia.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace ZenviVia.Pages
{
#pragma warning disable IDE1006 // Razor-generated class and base naming conventions.
    [SuppressMessage("Naming", "ASP0002:Non-ASP.NET method matches configured action method naming convention", Justification = "Razor Pages lifecycle method.")]
    public class AboutModel : PageModel
    {
        public async Task OnGetAsync()
        {
        }
    }
#pragma warning restore IDE1006
}
