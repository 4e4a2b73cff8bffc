/*
 * Holds plain data objects for figures and report cards. Each is a set of settable properties
 * whose strings start empty, links start at the root path and the call-to-action label starts as
 * "Open". The page model's GET handler does no work, so its page renders without loading any
 * state.
 */
using System;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace ZenviVia.Pages;

public class WaterfallStep
{
    public decimal Amount { get; set; }
    public string Label { get; set; } = "";
    public string Kind { get; set; } = "";
}

public class DebtPaydownItem
{
    public decimal Balance { get; set; }
    public decimal MonthlyPayment { get; set; }
    public int MonthsToPayoff { get; set; }
    /// <summary>
    /// PayoffDate and PayoffUnavailableReason are both nullable, and nothing in this class ties a
    /// value in one to a value in the other.
    /// </summary>
    public DateTime? PayoffDate { get; set; }
    public string? PayoffUnavailableReason { get; set; }
    public string Name { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Apr { get; set; } = "";
}

public class NetWorthProjectionPoint
{
    public DateTime Date { get; set; }
    public decimal NetWorth { get; set; }
}

public class CategorySpend
{
    public decimal Amount { get; set; }
    public string Category { get; set; } = "";
}

public class ReportDestinationCard
{
    public bool Ready { get; set; }
    public string Kicker { get; set; } = "";
    public string Title { get; set; } = "";
    public string Purpose { get; set; } = "";
    public string Source { get; set; } = "";
    public string Href { get; set; } = "/";
    public string CtaLabel { get; set; } = "Open";
    public string Status { get; set; } = "";
}

public class ReportBriefItem
{
    public string Label { get; set; } = "";
    public string Title { get; set; } = "";
    public string Detail { get; set; } = "";
    public string Href { get; set; } = "/";
    /// <summary>
    /// Tone starts as "review" rather than empty text.
    /// </summary>
    public string Tone { get; set; } = "review";
}

public class ResourcesModel : PageModel
{
    public void OnGet()
    {
    }
}
