/*
 * Serves the payee rename rules page. GET loads the saved rules, the heuristic coverage and the
 * starter-category count. The POST handlers seed starter categories, add or update a rule, or
 * delete one. Each sets a TempData Toast and redirects, so the message shows on the following GET.
 * A handler-executing override turns every POST into a plain redirect when the request is scoped
 * to a partner.
 */
using ZenviVia.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace ZenviVia.Pages;

// Shape of /PayeeRenames and its add/seed/delete POST handlers. POSTs are redirected
// back without changes while the request is scoped to a partner.
public class PayeeRenamesModel : PageModel
{
    private readonly DataService _data;

    public PayeeRenamesModel(DataService data) { _data = data; }

    public List<PayeeRename> Renames { get; private set; } = new();
    public DataService.HeuristicCoverage Coverage { get; private set; } = null!;
    public int CategorySeedSize { get; private set; }

    [BindProperty]
    public string? NewPattern { get; set; }
    [BindProperty]
    public string? NewDisplayName { get; set; }

    [TempData]
    public string? Toast { get; set; }

    public void OnGet()
    {
        Renames = _data.LoadPayeeRenames();
        Coverage = _data.ComputeHeuristicCoverage();
        CategorySeedSize = DataService.SeedCategoryCount;
    }

    public override void OnPageHandlerExecuting(Microsoft.AspNetCore.Mvc.Filters.PageHandlerExecutingContext context)
    {
        // Setting context.Result here skips the selected handler, so seed, add and delete change
        // nothing for a partner-scoped request. GET still runs normally.
        if (_data.IsRequestScopedToPartner && HttpMethods.IsPost(context.HttpContext.Request.Method))
            context.Result = RedirectToPage();
        base.OnPageHandlerExecuting(context);
    }

    public IActionResult OnPostSeedCategories()
    {
        var result = _data.SeedCommonCategories();
        // Uses "category" for a count of 1 and "categories" otherwise, and lists up to six names,
        // adding "…" when more were added. When nothing was added, it reports how many already
        // existed.
        Toast = result.Added > 0
            ? $"✓ Added {result.Added} starter categor{(result.Added == 1 ? "y" : "ies")}: " +
                $"{string.Join(", ", result.AddedNames.Take(6))}{(result.AddedNames.Count > 6 ? "…" : "")}. " +
                $"The built-in heuristics now have more targets to light up."
            : $"All {result.AlreadyExisted} starter categories already exist in your list — nothing to add.";
        return RedirectToPage();
    }

    public IActionResult OnPostAdd()
    {
        var pattern = (NewPattern ?? "").Trim();
        var display = (NewDisplayName ?? "").Trim();
        // Both values are trimmed first, so whitespace-only input counts as empty and nothing is
        // saved.
        if (string.IsNullOrEmpty(pattern) || string.IsNullOrEmpty(display))
        {
            Toast = "⚠ Pattern and display name are both required.";
            return RedirectToPage(null, null, "add-rule"); // keep the form open
        }
        // The returned flag selects the toast wording: true gives "Added", false gives "Updated
        // existing rule".
        var isNew = _data.UpsertPayeeRename(pattern, display);
        Toast = isNew
            ? $"✓ Added \"{pattern}\" → \"{display}\". Refresh /Transactions to see it applied."
            : $"✓ Updated existing rule for \"{pattern}\" → \"{display}\".";
        return RedirectToPage(null, null, "add-rule");
    }

    public IActionResult OnPostDelete(string pattern)
    {
        // A blank pattern redirects with no toast and without calling DeletePayeeRename.
        if (string.IsNullOrWhiteSpace(pattern)) return RedirectToPage(null, null, "add-rule");
        var removed = _data.DeletePayeeRename(pattern);
        Toast = removed ? $"✓ Deleted rule for \"{pattern}\"." : "⚠ Rule not found.";
        return RedirectToPage(null, null, "add-rule");
    }
}
