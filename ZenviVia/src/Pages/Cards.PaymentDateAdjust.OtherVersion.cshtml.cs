using System.Globalization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using ZenviVia.Services;

namespace ZenviVia.Pages;

/// <summary>Credit-card portfolio page showing cards, utilization, and projection settings.</summary>
public partial class CardsModel : PageModel
{
    /// <summary>Card summary assembled for this page.</summary>
    public CreditCardSummary Summary { get; private set; } = new();
    /// <summary>Perk summary assembled for this page.</summary>
    public CardPerksSummary PerksSummary { get; private set; } = new();
    /// <summary>Prefilled total balance being paid.</summary>
    public string PaymentTotal { get; set; } = "";
    /// <summary>Panel element whose provenance explanation is currently displayed.</summary>
    public string? ProvenanceFocusKey { get; private set; }

    /// <summary>Displays the selected card's row provenance without hiding the dashboard.</summary>
    public Task OnGetRowProvenanceAsync(string cardRow, CancellationToken cancellationToken = default)
    {
        // The focus key only picks which explanation to open; the full page data still loads, so
        // the dashboard stays visible.
        ProvenanceFocusKey = CardPanelLinks.RowFocusKey(cardRow);
        return OnGetAsync(null, cancellationToken);
    }

    /// <summary>Displays one compact card/rule metric's provenance.</summary>
    public Task OnGetProvenanceAsync(string field, string? card, CancellationToken cancellationToken = default)
    {
        ProvenanceFocusKey = CardPanelLinks.FocusKey(field, card);
        return OnGetAsync(null, cancellationToken);
    }

    /// <summary>Loads transient page data from the current HTTP request.</summary>
    public async Task OnGetAsync(int? fromAccount = null, CancellationToken cancellationToken = default)
    {
        LoadCardForm(fromAccount);
        await LoadDataAsync(cancellationToken);
    }

    /// <summary>Sets a relative appointment date after the displayed absolute date.</summary>
    public async Task<IActionResult> OnPostAdjustPaymentDateAsync(int cardRow, string target, string? current, int days, CancellationToken cancellationToken = default)
    {
        // Any target other than "payment" or "statement" yields an empty name, so the post saves
        // nothing but still redirects.
        string fieldName = target == "payment" ? "Next Payment Date" : target == "statement" ? "Next Due Date" : "";
        if (fieldName.Length > 0)
        {
            var config = await _data.GetOperationalForecastConfigAsync(cancellationToken);
            // Only an exact yyyy-MM-dd value is accepted; anything else, including null, falls
            // back to today minus the final-review lead days. With a lead of 3 and days of 7, the
            // saved date is today plus 4.
            DateTime baseDate = DateTime.TryParseExact(current, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var exactDate)
                ? exactDate
                : DateTime.Today.AddDays(-config.FinalReviewDaysBeforeDeadline);
            // Saved in the same yyyy-MM-dd form the parse above accepts, so the next
            // adjustment starts from this date.
            await _data.UpdateCardFieldAsync(cardRow, fieldName, baseDate.AddDays(days).ToString("yyyy-MM-dd"), cancellationToken);
        }
        // The fragment returns the browser to the edited card's row.
        return Redirect($"/Cards#credit-card-{cardRow}");
    }

    /// <summary>Loads data for the current page request.</summary>
    private async Task LoadDataAsync(CancellationToken cancellationToken)
    {
        Summary = await _data.GetCardSummaryAsync(cancellationToken);
        PerksSummary = await _data.GetCardPerksSummaryAsync(cancellationToken);
        PaymentTotal = await _data.GetSettingAsync(GpSettingKeys.PaymentPlanTotal, cancellationToken);
    }
}
