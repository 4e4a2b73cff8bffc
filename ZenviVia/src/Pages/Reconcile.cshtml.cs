using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace ZenviVia.Pages;

public class ReconcileModel : PageModel
{
    // Reconciliation moved into the Accounts hub: the actionability of an
    // account and its difference check read best side by side. Old links
    // land on that card.
    public IActionResult OnGet() =>
        RedirectToPage("/Accounts", null, new { highlight = "reconcile" }, "account-details");
}
