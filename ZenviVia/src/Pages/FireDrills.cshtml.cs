/*
 * Shows the fire drills built by DataService with the money ledger tabs, and saves a
 * follow-through check that comes back after a newer import. Partner-scoped requests are
 * redirected to /Index before any handler runs.
 */
using ZenviVia.Core;
using ZenviVia.Services;

namespace ZenviVia.Pages;

public class FireDrillsModel : PageModel
{
    private readonly DataService _data;
    public FireDrillSet DrillSet { get; private set; } = new();
    /// <summary>Set in OnGet; a default keeps direct construction safe.</summary>
    public LedgerTabsModel MoneyTabs { get; private set; } = LedgerRoomPresentation.TabsFor("money", "/FireDrills", false);
    public FireDrillsModel(DataService data) => _data = data;
    [TempData] public string? FlashMessage { get; set; }

    public override void OnPageHandlerExecuting(Microsoft.AspNetCore.Mvc.Filters.PageHandlerExecutingContext context)
    {
        if (_data.IsRequestScopedToPartner) context.Result = RedirectToPage("/Index");
        base.OnPageHandlerExecuting(context);
    }

    public void OnGet() => Load();

    public IActionResult OnPostFollowThrough(string actionText)
    {
        int occurrence = _data.SaveFireDrillFollowThroughRuleAfterNextImport(actionText);
        // A positive occurrence means the rule was saved. Zero or less means there was no text to
        // save.
        FlashMessage = occurrence > 0
            ? "Saved. It will return after a newer import lands."
            : "Write the check to bring back after the next import.";
        // Redirects back to the page's "fire-drills" fragment.
        return RedirectToPage(null, null, null, "fire-drills");
    }

    private void Load()
    {
        DrillSet = _data.BuildFireDrills();
        // The current request path marks the active tab and falls back to "/FireDrills" when the
        // path is null.
        MoneyTabs = LedgerRoomPresentation.TabsFor("money", HttpContext.Request.Path.Value ?? "/FireDrills", _data.IsRequestScopedToPartner);
    }
}
