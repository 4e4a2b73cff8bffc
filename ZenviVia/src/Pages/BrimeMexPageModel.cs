using Microsoft.AspNetCore.Mvc.RazorPages;
using ZenviVia.Services;

namespace ZenviVia.Pages;

/// <summary>
/// The base of the data-safety pages: the data folder's service and whether the request comes
/// from this computer itself rather than through a remote link.
/// </summary>
public abstract class BrimeMexPageModel : PageModel
{
    /// <summary>The service over the data folder, from the request's services.</summary>
    protected DataService _storageService => HttpContext.RequestServices.GetRequiredService<DataService>();

    /// <summary>True only for a request from this computer's own loopback, not forwarded.</summary>
    protected bool IsRequestFromServerComputer() => StrictLoopback.IsStrictLoopback(HttpContext);
}
