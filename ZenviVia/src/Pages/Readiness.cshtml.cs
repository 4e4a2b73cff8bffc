/*
 * Shows the household readiness report and the experience-fragility audit to the household owner
 * only. A partner-scoped request is redirected to /Index before any handler runs. The two static
 * helpers map status and severity values to CSS class names for the view.
 */
using ZenviVia.Core;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using ZenviVia.Services;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace ZenviVia.Pages;

public class ReadinessModel : PageModel
{
    private readonly DataService _data;

    public HouseholdReadinessReport Report { get; private set; } = new();

    public ExperienceFragilityReport Fragility { get; private set; } = new();
    public ReadinessModel(DataService data)
    {
        _data = data;
    }

    public override void OnPageHandlerExecuting(PageHandlerExecutingContext context)
    {
        if (_data.IsRequestScopedToPartner)
            context.Result = RedirectToPage("/Index");
        base.OnPageHandlerExecuting(context);
    }

    public void OnGet()
    {
        Report = _data.GetHouseholdReadiness();
        Fragility = _data.GetExperienceFragilityAudit();
    }

    /// <summary>
    /// Any status outside the four listed falls back to the "partial" style, just as RiskClass
    /// treats anything below Medium as "low".
    /// </summary>
    public static string StatusClass(ReadinessStatus status) => status switch
    {
        ReadinessStatus.Strong => "strong",
        ReadinessStatus.Partial => "partial",
        ReadinessStatus.NeedsData => "needs",
        ReadinessStatus.Optional => "optional",
        _ => "partial",
    };

    public static string RiskClass(FragilitySeverity severity) => severity switch
    {
        FragilitySeverity.High => "high",
        FragilitySeverity.Medium => "medium",
        _ => "low",
    };
}
