/*
 * Shows the household's hand-tracked subscriptions and lets the owner add them, change their
 * status, mark them reviewed or delete them. GET loads the summary from DataService, derives the
 * provenance footer's freshness date, and builds the merchant and category lists that feed the add
 * form. Each POST handler first sends partner-scoped requests back without changing anything, then
 * calls one DataService write. It then redirects to the page, so the result reaches the next GET
 * through SuccessMessage in TempData.
 */
using System.Text.Json;
using ZenviVia.Core;
using ZenviVia.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace ZenviVia.Pages;

public class SubscriptionsModel : PageModel
{
    private readonly DataService _data;
    public SubscriptionSummary Summary { get; private set; } = new();
    public List<string> MerchantSuggestions { get; private set; } = new();
    public List<string> CategorySuggestions { get; private set; } = new();

    public SubscriptionsModel(DataService data) => _data = data;

    /// <summary>
    /// The summary's footer provenance — "Totaled from the subscriptions you track here by hand"
    /// plus the longest-unreviewed active entry's review date, shown only when every active
    /// subscription has been reviewed.
    /// </summary>
    public ProvenanceInfo SummaryProvenance { get; private set; }

    public void OnGet()
    {
        Summary = _data.GetSubscriptionSummary();
        // The footer date is the oldest review among active entries, and it is set only when the
        // list is non-empty and every entry has a review date. For example, entries reviewed 10
        // and 40 days ago give the date from 40 days ago. If either had never been reviewed, the
        // date would be null.
        DateTime? latestUnreviewed = Summary.Active.Count > 0 && Summary.Active.All(s => s.LastReviewedDate.HasValue)
            ? Summary.Active.Min(s => s.LastReviewedDate!.Value)
            : null;
        SummaryProvenance = ProvenanceBadge.ForDerived(
            "Totaled from the subscriptions you track here by hand, across the ones marked Active.",
            asOf: latestUnreviewed,
            today: DateTime.Today,
            isDemo: _data.IsDemoData(),
            caveats:
            [
                "Each bill is annualized at its own cadence — monthly ×12, quarterly ×4, yearly ×1 — never a blind monthly ×12.",
                "Freshness is your longest-unreviewed active subscription — if any has never been reviewed, no date shows until you \"Mark reviewed\"."
            ]);
        // Detected payees come before tracked merchants, and Distinct keeps the first spelling it
        // meets. So a detected "netflix" hides a tracked "Netflix" before the sort.
        MerchantSuggestions = Summary.Detected.Select(d => d.Payee)
            .Concat(Summary.All.Select(s => s.Merchant))
            .Where(m => !string.IsNullOrWhiteSpace(m))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(m => m, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // This list is not sorted. The canonical names come first in their listed order, followed
        // by any user categories that are not already present under another casing.
        CategorySuggestions = CanonicalCategories
            .Concat(Summary.All.Select(s => s.Category))
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    [BindProperty]
    public SubscriptionEdit Edit { get; set; } = new();

    private static readonly string[] CanonicalCategories =
    [
        "Streaming",
        "News",
        "Membership",
        "Software",
        "Cloud storage",
        "Auto-ship",
        "Warranties & clubs",
        "Domain & hosting",
        "Fitness",
        "Gaming"
    ];

    [TempData]
    public string? SuccessMessage { get; set; }

    public IActionResult OnPostAdd()
    {
        // A partner-scoped POST must not add to owner-scoped data.
        if (_data.IsRequestScopedToPartner) return RedirectToPage();
        // A non-null result from the explore boundary is returned as is, which ends the add before
        // any validation or write.
        var boundary = ExploreGuards.ExploreOwnDataBoundary(this, "add-subscription");
        if (boundary is not null) return boundary;

        if (string.IsNullOrWhiteSpace(Edit.Merchant))
        {
            SuccessMessage = "⚠️ Merchant name is required.";
            // A null page name targets this same page, and the "add-form" fragment scrolls the
            // browser back to the form.
            return RedirectToPage(null, null, null, "add-form");
        }
        // Zero and negative prices are both rejected. A price field that fails to bind also leaves
        // the decimal at 0 and lands here.
        if (Edit.PostPromoPrice <= 0m)
        {
            SuccessMessage = "⚠️ Post-promo price must be greater than 0.";
            return RedirectToPage(null, null, null, "add-form");
        }
        // An unrecognised billing cycle normalises to null and falls back to "Monthly". Every new
        // entry starts as Active.
        _data.AppendSubscription(new Subscription
        {
            Merchant = Edit.Merchant,
            Category = Edit.Category ?? "",
            StartDate = Edit.StartDate,
            PromoEndDate = Edit.PromoEndDate,
            PromoPrice = Edit.PromoPrice,
            PostPromoPrice = Edit.PostPromoPrice,
            BillingCycle = RecurrenceFrequency.Normalize(Edit.BillingCycle) ?? "Monthly",
            CancelByDate = Edit.CancelByDate,
            Status = "Active",
            Notes = Edit.Notes ?? ""
        });
        SuccessMessage = $"✓ {Edit.Merchant} tracked. We'll surface it before any rollover.";
        return RedirectToPage();
    }

    public IActionResult OnPostUpdateStatus(int id, string status)
    {
        // A partner-scoped POST must not change owner-scoped data.
        if (_data.IsRequestScopedToPartner) return RedirectToPage();
        // The status is one the form offers (Active, Watched or Cancelled), the only ones the save
        // keeps, and the message echoes it back.
        _data.UpdateSubscriptionStatus(id, status);
        SuccessMessage = $"✓ Subscription marked {status}.";
        return RedirectToPage();
    }

    public IActionResult OnPostMarkReviewed(int id)
    {
        // A partner-scoped POST must not change owner-scoped data.
        if (_data.IsRequestScopedToPartner) return RedirectToPage();
        _data.MarkSubscriptionReviewed(id);
        SuccessMessage = "✓ Marked as reviewed today.";
        return RedirectToPage();
    }

    public IActionResult OnPostDelete(int id)
    {
        // A partner-scoped POST must not delete owner-scoped data.
        if (_data.IsRequestScopedToPartner) return RedirectToPage();
        // The removal reports whether a row was actually deleted. A repeated delete of the same
        // id, such as a second click, gets the "already gone" message instead.
        var removal = _data.DeleteSubscription(id);
        SuccessMessage = removal.Deleted
            ? $"✓ Removed {removal.Label}. It no longer counts toward what you're paying, and any reminder for it clears on its own."
            : "⚠️ That subscription is already gone — nothing changed.";
        return RedirectToPage();
    }

}

/// <summary>
/// Form-bind shape for the add subscription form.
/// </summary>
public class SubscriptionEdit
{
    public string Merchant { get; set; } = "";
    public string Category { get; set; } = "";
    /// <summary>
    /// The default is evaluated when the form object is built, so a fresh form starts on the
    /// current day.
    /// </summary>
    public DateTime StartDate { get; set; } = DateTime.Today;
    public DateTime? PromoEndDate { get; set; }
    public decimal? PromoPrice { get; set; }
    public decimal PostPromoPrice { get; set; }
    public string BillingCycle { get; set; } = "Monthly";
    public DateTime? CancelByDate { get; set; }
    public string Notes { get; set; } = "";
}
