/*
 * Shows, adds, edits and removes a household's personal recurring plan items, with every read and
 * write going through DataService. Each rendered page reloads the plan through Load. The Version
 * read on GET is posted back with each save or removal, and a PersonalRecurringConflictException
 * turns saving off. A successful post sets a TempData toast and redirects. A failure reloads the
 * plan and shows the form again with model errors. Partner-scoped requests are redirected on GET
 * and forbidden on posts.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding.Validation;
using Microsoft.AspNetCore.Mvc.RazorPages;
using System.ComponentModel.DataAnnotations;
using ZenviVia.Services;

namespace ZenviVia.Pages;

public class PersonalRecurringModel : PageModel
{
    public PersonalRecurringModel(DataService data)
    {
        _data = data;
        Version = "";
        Input = new PersonalRecurringInput();
        // An empty plan, so the page can still render when Load cannot read the real one.
        Plan = new PersonalRecurringPlan("", []);
        CanSave = true;
    }
    // null = add a new item. Otherwise the list position being edited —
    // cross-checked against the plan version so it can't go stale.
    [BindProperty(SupportsGet = true)] public int? Edit { get; set; }
    /// <summary>
    /// Filled from Plan.Version on GET and sent back unchanged to SavePersonalRecurring and
    /// RemovePersonalRecurring.
    /// </summary>
    [BindProperty] public string Version { get; set; }
    /// <summary>
    /// ValidateNever skips Input's data-annotation checks during binding, so they never make
    /// ModelState.IsValid false in OnPostSave.
    /// </summary>
    [BindProperty, ValidateNever] public PersonalRecurringInput Input { get; set; }
    [BindProperty] public bool ConfirmRemove { get; set; }
    [TempData] public string? Toast { get; set; }

    public PersonalRecurringPlan Plan { get; private set; }
    /// <summary>
    /// Turned off after a conflict or an unreadable plan, and on GET when the requested index has
    /// no row.
    /// </summary>
    public bool CanSave { get; private set; }

    /// <summary>Amount entered for the item in edit, for the calculation affordance.</summary>
    public decimal? ExistingMonthly => Plan.Rows.FirstOrDefault(r => r.Index == Edit)?.Monthly;

    public IActionResult OnGet()
    {
        if (_data.IsRequestScopedToPartner) return RedirectToPage("/CashFlow");
        Load();
        Version = Plan.Version;
        // For example, Edit=3 with no row whose Index is 3 adds a page error, turns saving off and
        // leaves Input empty.
        if (Edit is { } index)
        {
            var row = Plan.Rows.FirstOrDefault(r => r.Index == index);
            if (row is null)
            {
                CanSave = false;
                ModelState.AddModelError("", "That personal plan item is no longer available. Open it again from the list.");
            }
            else Input = row.Input;
        }
        return Page();
    }

    public IActionResult OnPostSave()
    {
        if (_data.IsRequestScopedToPartner) return Forbid();
        // Adding new personal plan items needs the household's own data.
        if (!Edit.HasValue)
        {
            // Only adds are checked against the own-data boundary; a non-null result is returned
            // at once, so nothing is saved.
            var boundary = ExploreGuards.ExploreOwnDataBoundary(this, "add-personal-recurring");
            if (boundary is not null) return boundary;
        }
        if (!ModelState.IsValid)
        {
            // Plan is filled only by Load, so it must run before the page can redisplay.
            Load();
            return Page();
        }
        try
        {
            var monthly = _data.SavePersonalRecurring(Version, Edit, Input);
            // A status that counts toward totals shows the monthly amount returned by the save;
            // any other status says the item is excluded.
            Toast = DataService.RecurringCountsTowardTotals(Input.Status)
                ? $"Saved {Input.Item.Trim()}: {monthly:C2} per month in your recurring plan."
                : $"Saved {Input.Item.Trim()} as {Input.Status.ToLowerInvariant()}. " +
                  $"It is excluded from plan totals.";
            return RedirectToPage();
        }
        catch (PersonalRecurringConflictException ex)
        {
            // A conflict also stops further saves from this stale form.
            CanSave = false;
            ModelState.AddModelError("", ex.Message);
        }
        catch (ArgumentException ex)
        {
            ModelState.AddModelError("", ex.Message);
        }
        catch (IOException)
        {
            ModelState.AddModelError("", "The plan could not be saved. Your draft is still here. " +
                "Try again once the data folder is available.");
        }
        Load();
        return Page();
    }

    public IActionResult OnPostRemove()
    {
        if (_data.IsRequestScopedToPartner) return Forbid();
        // Both the checkbox and an edited index are required; the error makes ModelState invalid,
        // so the removal below is skipped.
        if (!ConfirmRemove || Edit is null)
            ModelState.AddModelError("", "Confirm removal of this plan item first. " +
                "You can pause it instead to keep its details.");
        if (ModelState.IsValid)
        {
            try
            {
                // Edit cannot be null here, because that case added a model error above.
                _data.RemovePersonalRecurring(Version, Edit!.Value);
                Toast = "Removed the recurring plan item. Recorded transactions and tracked debts are unchanged.";
                return RedirectToPage();
            }
            catch (PersonalRecurringConflictException ex)
            {
                CanSave = false;
                ModelState.AddModelError("", ex.Message);
            }
            catch (ArgumentException ex)
            {
                ModelState.AddModelError("", ex.Message);
            }
            catch (IOException)
            {
                ModelState.AddModelError("", "The plan could not be changed. Try again once the data folder is available.");
            }
        }
        Load();
        return Page();
    }

    private void Load()
    {
        // On failure Plan keeps its previous value, which is the constructor's empty plan on a
        // fresh request.
        try { Plan = _data.GetPersonalRecurringPlan(); }
        catch (ArgumentException ex)
        {
            CanSave = false;
            ModelState.AddModelError("", ex.Message);
        }
        catch (IOException)
        {
            CanSave = false;
            ModelState.AddModelError("", "The plan could not be read. " +
                "Try again once the data folder is available.");
        }
    }

    // One place for the frequency labels.
    public static string FrequencyLabel(string value) => value switch
    {
        "Biweekly" => "Every two weeks",
        "Bimonthly" => "Every two months",
        "Semiannual" => "Twice a year",
        "Annual" => "Yearly",
        _ => value,
    };

    // Income plus the planned outflow types.
    public static IReadOnlyList<string> Types { get; } =
        ["Income", .. DataService.PlannedOutflowTypes];

    /// <summary>
    /// Injected once and shared by every handler and by Load.
    /// </summary>
    private readonly DataService _data;
}
