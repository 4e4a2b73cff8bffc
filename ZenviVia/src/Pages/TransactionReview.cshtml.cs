using ZenviVia.FinanceCore;
using ZenviVia.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.ViewFeatures;

namespace ZenviVia.Pages;

/// <summary>
/// Actions behind the read-only transaction review report. Two narrow writes:
/// confirm a seeded detected-import label, and exclude a seller-only transfer
/// candidate.
/// </summary>
public class TransactionReviewModel : PageModel
{
    private readonly DataService _data;
    public TransactionReviewReport Report { get; private set; } = new();

    /// <summary>One-shot receipt from the last action; surfaces at the page top.</summary>
    [TempData]
    public string? Toast { get; set; }

    /// <summary>
    /// The undo window for a transfer exclusion. Null until a review action
    /// arms it; re-read on every GET.
    /// </summary>
    public ReviewExclusionUndo? Undo { get; private set; }

    public TransactionReviewModel(DataService data)
    {
        _data = data;
    }

    public bool CanReviewMutate => true;

    /// <summary>
    /// Undo is offered only for the receipt it was minted with, so an
    /// unrelated GET cannot surface a stale offer and an undo redirect does
    /// not seed another one.
    /// </summary>
    public bool ShowUndo => Undo is not null && Undo.IsReceipt(Toast) && !_data.IsRequestScopedToPartner;

    public ProvenanceInfo ScoreProvenance { get; private set; }

    public void OnGet()
    {
        // Peek rather than Read, so reloading the page within the window keeps the offer alive.
        // ShowUndo still hides it unless the toast matches.
        Undo = ReviewExclusionUndo.Peek(TempData);
        LoadPage();
    }

    public IActionResult OnPostConfirmImport(string payeeKey, string categoryKey)
    {
        var result = _data.ConfirmTransactionReviewImportLabel(payeeKey, categoryKey);
        // Only the row count is pluralised, and N0 groups thousands, giving for example "1,204
        // rows" or "1 row".
        Toast = result.Success
            ? $"{result.DisplayPayee} confirmed as {result.CategoryName} on {result.UpdatedRows:N0} row{(result.UpdatedRows == 1 ? "" : "s")}. The label now counts as human-reviewed."
            : "⚠ " + result.FailureMessage;
        // Redirecting after the post lets a refresh repeat a GET instead of the write. The toast
        // reaches that GET through TempData.
        return Redirect("/TransactionReview#imports");
    }

    public IActionResult OnPostExcludeTransfer(string payeeKey)
    {
        var result = _data.ExcludeTransactionReviewTransferCandidate(payeeKey);
        Toast = result.Success
            ? $"{(string.IsNullOrWhiteSpace(result.Warning) ? "" : result.Warning + " ")}{result.DisplayPayee} excluded from budgets and reports, including Schedule C and the P&L, on {result.UpdatedRows:N0} row{(result.UpdatedRows == 1 ? "" : "s")}. "
                + "The rows stay searchable in the ledger. To reverse it, use Undo below or on the Transactions page, or edit a row and choose Include in budgets and reports."
            : "⚠ " + result.FailureMessage;
        // No undo is saved without a mutation id. The stored receipt is the exact toast text,
        // which is what IsReceipt compares against.
        if (result.Success && !string.IsNullOrWhiteSpace(result.MutationId))
            new ReviewExclusionUndo(result.MutationId!, result.DisplayPayee, DateTime.UtcNow, Toast).Save(TempData);
        return Redirect("/TransactionReview#transfers");
    }

    private void LoadPage()
    {
        Report = _data.GetTransactionReviewReport();
        ScoreProvenance = ProvenanceBadge.ForDerived(
            "Scored from your ledger's own records: freshness, missing categories, category source labels, recurring patterns, same-description rows filed under different categories, and payment-shaped rows that could inflate spending. No modeling — just arithmetic over the rows.",
            null,
            DateTime.Today,
            _data.IsDemoData());
    }
}

/// <summary>
/// The session handle for the review page's undo of its one destructive act.
/// It carries the mutation receipt, the payee, when it was saved, and the
/// toast it belongs to, in TempData; the offer to reverse the last thing you
/// did lapses after <see cref="Lifetime"/>.
/// </summary>
public sealed record ReviewExclusionUndo(string MutationId, string Payee, DateTime SavedAtUtc, string Receipt)
{
    public const string TempDataKey = "ReviewExclusionUndo";
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(30);

    /// <summary>
    /// The unit-separator control character is unlikely in payee or toast text, which keeps the
    /// four fields splittable.
    /// </summary>
    private const char Separator = '\u001F';

    public bool IsReceipt(string? toast)
        => string.Equals(toast, Receipt, StringComparison.Ordinal);

    public void Save(ITempDataDictionary tempData)
        => tempData[TempDataKey] = string.Join(Separator,
            MutationId, Clean(Payee), SavedAtUtc.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture), Receipt);

    /// <summary>
    /// Peek leaves the value in TempData, so the offer survives further GETs until it expires. Read
    /// marks it for deletion at the end of the request.
    /// </summary>
    public static ReviewExclusionUndo? Peek(ITempDataDictionary tempData, DateTime? utcNow = null)
        => Current(tempData, tempData?.Peek(TempDataKey) as string, utcNow);

    public static ReviewExclusionUndo? Read(ITempDataDictionary tempData, DateTime? utcNow = null)
        => Current(tempData, tempData?[TempDataKey] as string, utcNow);

    public static void Clear(ITempDataDictionary tempData)
    {
        tempData?.Remove(TempDataKey);
    }

    private static string Clean(string? text)
        => (text ?? "").Replace(Separator, ' ');

    private static ReviewExclusionUndo? Current(ITempDataDictionary tempData, string? stored, DateTime? utcNow)
    {
        var parsed = Parse(stored);
        // A missing or unparsable value comes back as null without touching TempData. Only a
        // well-formed offer older than Lifetime is removed. An offer exactly 30 minutes old is
        // still current.
        if (parsed is null || (utcNow ?? DateTime.UtcNow) - parsed.SavedAtUtc <= Lifetime)
            return parsed;
        Clear(tempData);
        return null;
    }

    private static ReviewExclusionUndo? Parse(string? stored)
    {
        // The split is capped at four parts, so a receipt that contains the separator stays whole
        // in the last part. A payee containing it would shift the fields, which is why Save cleans
        // only the payee.
        var parts = (stored ?? "").Split(Separator, 4);
        if (parts.Length != 4 || string.IsNullOrWhiteSpace(parts[0])) return null;
        // NumberStyles.None rejects signs, spaces and separators. The range check keeps new
        // DateTime from throwing on tampered or corrupt TempData.
        if (!long.TryParse(parts[2], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var ticks)
            || ticks < DateTime.MinValue.Ticks || ticks > DateTime.MaxValue.Ticks) return null;
        return new ReviewExclusionUndo(parts[0], parts[1], new DateTime(ticks, DateTimeKind.Utc), parts[3]);
    }
}
