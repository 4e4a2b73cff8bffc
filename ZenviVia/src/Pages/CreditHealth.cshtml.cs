/*
 * Shows a credit health report with a provenance badge for card utilization, and lets the user log
 * and delete credit score entries. OnGet only reads; the two POST handlers write through the data
 * service, put the outcome in the TempData message and redirect back to the page's "score-log"
 * anchor. A POST in a partner-scoped request is redirected before any handler runs.
 */
using ZenviVia.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace ZenviVia.Pages;

public class CreditHealthModel : PageModel
{
    private readonly DataService _data;
    public CreditHealthReport Ch { get; private set; } = new();

    [BindProperty] public ScoreEntryInput ScoreInput { get; set; } = new();

    public CreditHealthModel(DataService data) => _data = data;

    public ProvenanceInfo UtilizationProvenance { get; private set; } = null!;
    [TempData] public string? SuccessMessage { get; set; }

    public void OnGet()
    {
        Ch = _data.GetCreditHealth();
        // The badge is built from the credit card summary, today's date and whether the demo data
        // is loaded.
        UtilizationProvenance = ProvenanceBadge.ForCreditUtilization(_data.GetCreditCardSummary(), DateTime.Today, _data.IsDemoData());
    }

    // Logging a credit score is a write — a request scoped to the partner must not be able to record one.
    public override void OnPageHandlerExecuting(Microsoft.AspNetCore.Mvc.Filters.PageHandlerExecutingContext context)
    {
        if (_data.IsRequestScopedToPartner && HttpMethods.IsPost(context.HttpContext.Request.Method))
        {
            // Setting Result here short-circuits the handler, so neither OnPost method runs; GET
            // requests pass through untouched.
            context.Result = RedirectToPage();
        }

        base.OnPageHandlerExecuting(context);
    }

    public IActionResult OnPostAddScore()
    {
        // A non-null guard result is returned as is, before any validation or save.
        if (ExploreGuards.ExploreOwnDataBoundary(this, "add-credit-score") is { } block) return block;
        // The range is inclusive: 300 and 850 are accepted, 299 or 851 are refused without saving.
        if (ScoreInput.Score < 300 || ScoreInput.Score > 850)
        {
            SuccessMessage = "⚠️ A credit score runs 300–850 — double-check the number.";
            // The fourth argument is the URL fragment, so the browser lands on the score log
            // section.
            return RedirectToPage(null, null, null, "score-log");
        }

        _data.SaveCreditScore(new CreditScoreEntry
        {
            Date = ScoreInput.Date == default ? DateTime.Today : ScoreInput.Date,
            Score = ScoreInput.Score,
            Model = string.IsNullOrWhiteSpace(ScoreInput.Model) ? "FICO Score 8" : ScoreInput.Model,
            Source = ScoreInput.Source ?? ""
        });
        SuccessMessage = $"✓ Logged a score of {ScoreInput.Score}. We'll trend it against your utilization.";
        return RedirectToPage(null, null, null, "score-log");
    }

    public IActionResult OnPostDeleteScore(DateTime date, int score, string model, string source, string notes)
    {
        // The entry is matched on all five values; the returned label names it in either message.
        var result = _data.DeleteCreditScore(date, score, model, source, notes);
        SuccessMessage = result.Deleted
            ? "✓ Removed the " + result.Label + " entry from your score log."
            : "⚠️ No " + result.Label + " entry is in the log — nothing changed.";
        return RedirectToPage(null, null, null, "score-log");
    }
}

/// <summary>Binding target for the "log a score" form.</summary>
public class ScoreEntryInput
{
    public DateTime Date { get; set; } = DateTime.Today;
    public int Score { get; set; }
    public string Model { get; set; } = "FICO Score 8";
    public string Source { get; set; } = "";
}
