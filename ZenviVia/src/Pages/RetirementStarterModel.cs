using ZenviVia.Services;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace ZenviVia.Pages;

/// <summary>
/// New here? — the plain-English front door. Offers the same "Load demo data" box Settings has
/// while there is no data of the user's own.
/// </summary>
public class RetirementStarterModel : PageModel
{
    private readonly DataService _data;

    public RetirementStarterModel(DataService data)
    {
        _data = data;
    }

    /// <summary>
    /// The demo offer needs both the service's permission and no data of the user's own.
    /// </summary>
    public bool OfferDemoLoad => _data.ShouldOfferDemoLoad() && !_data.HasUserData(true);

    public void OnGet() { }
}
