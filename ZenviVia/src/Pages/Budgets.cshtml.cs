/*
 * Backs a monthly budget page. A GET resolves the requested month, loads its plan from
 * DataService, copies each plan line into editable PlanRows, and checks whether the prior month
 * has an explicit plan. The save and copy-prior POST handlers validate the month, call
 * DataService, store a success or warning message in TempData, and redirect back to the month.
 * Before any handler runs, a POST from a partner-scoped request is redirected so nothing is
 * changed.
 */
using System.Globalization;
using ZenviVia.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace ZenviVia.Pages;

public class BudgetsModel : PageModel
{
    /// <summary>
    /// These bounds match the 1900–2200 year range in TryParseMonth and limit how far the previous
    /// and next month links go.
    /// </summary>
    private static readonly DateTime MinimumMonth = new(1900, 1, 1);
    private static readonly DateTime MaximumMonth = new(2200, 12, 1);
    private readonly DataService _data;

    public BudgetsModel(DataService data) => _data = data;

    [BindProperty(SupportsGet = true)] public string? Month { get; set; }
    [BindProperty] public List<MonthlyBudgetInput> PlanRows { get; set; } = new();
    [BindProperty] public bool ReplaceExisting { get; set; }
    [TempData] public string? Toast { get; set; }
    public MonthlyBudgetPlan Plan { get; private set; } = new();
    public DateTime SelectedMonth { get; private set; }
    public string SelectedMonthKey => SelectedMonth.ToString("yyyy-MM", CultureInfo.InvariantCulture);
    /// <summary>
    /// Gives the last day of the selected month, e.g. 2024-02-01 plus one month is 2024-03-01,
    /// minus one day is 2024-02-29.
    /// </summary>
    public string SelectedMonthEndKey => SelectedMonth.AddMonths(1).AddDays(-1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    public bool CanOpenPreviousMonth => SelectedMonth > MinimumMonth;
    public bool CanOpenNextMonth => SelectedMonth < MaximumMonth;
    /// <summary>
    /// At a boundary, the previous and next keys fall back to the selected month, so the link stays
    /// on the same month.
    /// </summary>
    public string PreviousMonthKey => CanOpenPreviousMonth ? SelectedMonth.AddMonths(-1).ToString("yyyy-MM", CultureInfo.InvariantCulture) : SelectedMonthKey;
    public string NextMonthKey => CanOpenNextMonth ? SelectedMonth.AddMonths(1).ToString("yyyy-MM", CultureInfo.InvariantCulture) : SelectedMonthKey;
    public bool IsPartnerReadOnly => _data.IsRequestScopedToPartner;
    public bool PriorMonthHasPlan { get; private set; }
    public IReadOnlyList<string> GroupOptions => DataService.MonthlyBudgetGroups;

    public override void OnPageHandlerExecuting(PageHandlerExecutingContext context)
    {
        // Read-only partners: block any POST outright.
        if (_data.IsRequestScopedToPartner && HttpMethods.IsPost(context.HttpContext.Request.Method))
            context.Result = RedirectToPage(new { month = Month });

        base.OnPageHandlerExecuting(context);
    }

    public void OnGet() => LoadPlan();

    public IActionResult OnPostSave()
    {
        // A non-null result from the guard is returned at once, before the month is parsed or any
        // data is touched.
        var actionResult = ExploreGuards.ExploreOwnDataBoundary(this, "edit-budgets");
        if (actionResult is not null) return actionResult;
        if (!TryParseMonth(Month, out var month)) return InvalidMonthRedirect();
        // A null PlanRows binding is saved as an empty row list.
        var result = _data.SaveMonthlyBudgetPlan(month, PlanRows ?? new List<MonthlyBudgetInput>());
        Toast = (result.Success ? "✓ " : "⚠️ ") + result.Message;
        return RedirectToPage(new { month = month.ToString("yyyy-MM", CultureInfo.InvariantCulture) });
    }

    public IActionResult OnPostCopyPrior()
    {
        var actionResult = ExploreGuards.ExploreOwnDataBoundary(this, "edit-budgets");
        if (actionResult is not null) return actionResult;
        if (!TryParseMonth(Month, out var month)) return InvalidMonthRedirect();
        // For 1900-01, AddMonths(-1) would give December 1899, which is outside the supported
        // range, so the copy is refused.
        if (month <= MinimumMonth)
        {
            Toast = "⚠️ January 1900 is the earliest supported budget month; there is no prior month to copy.";
            return RedirectToPage(new { month = month.ToString("yyyy-MM", CultureInfo.InvariantCulture) });
        }
        var result = _data.CopyMonthlyBudgetPlan(month.AddMonths(-1), month, ReplaceExisting);
        Toast = (result.Success ? "✓ " : "⚠️ ") + result.Message;
        return RedirectToPage(new { month = month.ToString("yyyy-MM", CultureInfo.InvariantCulture) });
    }

    private void LoadPlan()
    {
        SelectedMonth = ParseMonth(Month);
        // Rewrites Month to the month actually shown, so a bad or missing query value becomes the
        // current month's key.
        Month = SelectedMonth.ToString("yyyy-MM", CultureInfo.InvariantCulture);
        Plan = _data.BuildMonthlyBudgetPlan(SelectedMonth);
        PlanRows = Plan.Lines.Select(line => new MonthlyBudgetInput
        {
            Category = line.Category,
            Group = line.Group,
            Target = line.Target,
            Rollover = line.Rollover,
            Notes = line.Notes
        }).ToList();
        // The CanOpenPreviousMonth check keeps January 1900 from building a plan for December
        // 1899.
        PriorMonthHasPlan = CanOpenPreviousMonth && _data.BuildMonthlyBudgetPlan(SelectedMonth.AddMonths(-1)).HasExplicitPlan;
    }

    // Invalid, out-of-range or empty Month input lands on the current month.
    private static DateTime ParseMonth(string? value)
    {
        return TryParseMonth(value, out var month) ? month : CurrentMonth();
    }

    private static bool TryParseMonth(string? value, out DateTime month)
    {
        // Both the exact "yyyy-MM" format and the year range must pass, e.g. "2024-13" fails
        // parsing and "1899-12" fails the year check.
        if (DateTime.TryParseExact(value, "yyyy-MM", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed) &&
            parsed.Year is >= 1900 and <= 2200)
        {
            // Rebuilt as the first of the month, so comparisons with the month bounds are by month
            // only.
            month = new DateTime(parsed.Year, parsed.Month, 1);
            return true;
        }
        month = default;
        return false;
    }

    private IActionResult InvalidMonthRedirect()
    {
        var currentMonth = CurrentMonth();
        Toast = "⚠️ Choose a valid budget month from January 1900 through December 2200. Nothing was changed.";
        return RedirectToPage(new { month = currentMonth.ToString("yyyy-MM", CultureInfo.InvariantCulture) });
    }

    private static DateTime CurrentMonth()
    {
        // Uses DateTime.Today, so the current month follows the server's local date.
        return new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
    }
}
