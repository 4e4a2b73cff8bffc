/*
 * Saves "single" or "joint" as the tax filing status only when none is set yet, then redirects to
 * returnUrl if it is local, or to "/" otherwise. GET returns 405. Partner-scoped requests are
 * redirected without saving anything.
 */
using ZenviVia.Services;

namespace ZenviVia.Pages;

public class FilingStatusModel : PageModel
{
    private readonly DataService _data;
    public FilingStatusModel(DataService data) => _data = data;

    protected virtual bool IsRequestScopedToPartner => _data.IsRequestScopedToPartner;

    public IActionResult OnGet() =>
        new StatusCodeResult(StatusCodes.Status405MethodNotAllowed);

    public IActionResult OnPost(string status, string returnUrl)
    {
        string destination = Url.IsLocalUrl(returnUrl) ? returnUrl : "/";
        if (IsRequestScopedToPartner) return LocalRedirect(destination); // no owner-only facts
        // For example, " Joint " becomes "joint". Anything other than the two values gets a 400.
        string normalized = (status ?? "").Trim().ToLowerInvariant();
        if (normalized is not ("single" or "joint")) return BadRequest();
        _data.SaveTaxFilingStatusIfUnset(normalized);
        return LocalRedirect(destination);
    }
}
