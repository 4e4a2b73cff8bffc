using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ZenviVia.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Logging;

namespace ZenviVia.Pages;

/// <summary>
/// Legal-acceptance gate. Renders the doc-acceptance prompt when
/// LegalAcceptanceService reports any pending doc; posts back to record
/// acceptance for every pending doc, then redirects to the home page (or to
/// the Import review queue when staged extension captures need review).
/// </summary>
public class AcceptModel : PageModel
{
    private readonly LegalAcceptanceService _acceptance;
    private readonly ExtensionImportStaging _staging;
    private readonly ExtensionImportService _importer;
    private readonly DataService _data;
    private readonly ILogger<AcceptModel> _log;

    /// <summary>
    /// Starts empty rather than null, so the page can enumerate it on any path that returns before
    /// it is assigned.
    /// </summary>
    public IReadOnlyList<LegalAcceptanceService.PendingDoc> Pending { get; private set; } =
        Array.Empty<LegalAcceptanceService.PendingDoc>();

    public bool IsFirstAcceptance { get; private set; }

    [BindProperty] public bool AgreedToAll { get; set; }

    public AcceptModel(LegalAcceptanceService acceptance,
                       ExtensionImportStaging staging,
                       ExtensionImportService importer,
                       DataService data,
                       ILogger<AcceptModel> log)
    {
        _acceptance = acceptance;
        _staging = staging;
        _importer = importer;
        _data = data;
        _log = log;
    }

    /// <summary>
    /// Marketing-site origin used by the Accept page's links to the published
    /// copies of the documents.
    /// </summary>
    public string MarketingBase => "https://marketing-site.example";

    /// <summary>
    /// If the current document versions are already accepted the user has
    /// nothing to do here, so redirect straight to Home; otherwise show the
    /// pending set.
    /// </summary>
    public IActionResult OnGet()
    {
        if (_acceptance.IsCurrentlyAccepted)
        {
            return Redirect("/");
        }

        Pending = _acceptance.PendingDocs();
        // "First acceptance" copy variant only applies to fresh installs;
        // an upgrader who already accepted at least one doc gets the standard copy.
        IsFirstAcceptance = !_acceptance.HasAnyAcceptance;
        return Page();
    }

    public async Task<IActionResult> OnPostAsync()
    {
        // Re-fetch the pending set here rather than relying on what OnGet()
        // showed, so the recorded acceptance matches the moment the user
        // clicks Continue.
        var pending = _acceptance.PendingDocs();

        if (!AgreedToAll)
        {
            // Required checkbox not checked. Re-render with error.
            Pending = pending;
            // Recomputed on every re-render, since this is a fresh page model with nothing kept
            // from OnGet.
            IsFirstAcceptance = !_acceptance.HasAnyAcceptance;
            ModelState.AddModelError("AgreedToAll", "Please check the box to confirm you've read and agree to the documents.");
            return Page();
        }

        // Reached only after the checkbox check, so an unchecked box with nothing pending still
        // shows the error rather than redirecting.
        if (pending.Count == 0)
        {
            return Redirect("/");
        }

        try
        {
            // Records the current version of each doc in the re-fetched set, so a version
            // published after the page loaded is still included.
            await _acceptance.RecordAcceptanceAsync(
                pending.Select(p => (p.Type, p.CurrentVersion)));
        }
        catch (Exception ex)
        {
            // Log + re-render the form with the pending set intact.
            _log.LogError(ex, "RecordAcceptanceAsync threw; user remains in pending state");
            // Pending is re-fetched after the failure instead of reusing the earlier list, so the
            // form shows the state after the failed write.
            Pending = _acceptance.PendingDocs();
            IsFirstAcceptance = !_acceptance.HasAnyAcceptance;
            ModelState.AddModelError(string.Empty,
                "Couldn't record your acceptance. Please try again, or contact support@vendor.example if this persists.");
            return Page();
        }

        // After the user accepts, drain any captures the browser extension
        // staged while the gate was active. User-scope only; partner / demo
        // data is skipped.
        var pendingReviewCount = 0;
        // Draining runs only for the user's own data; partner-scoped requests and demo data skip
        // it, and pendingReviewCount stays zero so they land on Home.
        if (!_data.IsRequestScopedToPartner && !_data.IsMarkedDemoData())
        {
            try
            {
                var drainSummary = await _staging.DrainAsync(_importer);
                pendingReviewCount = drainSummary.NeedsReview;
                // For example, Drained=0, NeedsReview=0, Failed=1, Expired=0 still logs; all zeros
                // does not.
                if (drainSummary.Drained > 0 || drainSummary.NeedsReview > 0
                    || drainSummary.Failed > 0 || drainSummary.Expired > 0)
                {
                    // The log fires when any counter is non-zero, though Drained itself is not
                    // logged; an empty drain writes nothing.
                    _log.LogInformation(
                        "ExtensionImportStaging review promotion post-/Accept: needs_review={NeedsReview} failed={Failed} expired={Expired} orphans_cleaned={Orphans}",
                        drainSummary.NeedsReview,
                        drainSummary.Failed,
                        drainSummary.Expired,
                        drainSummary.OrphansCleaned);
                }
            }
            catch (Exception drainEx)
            {
                // Drain is best-effort: an error here must not undo the
                // acceptance already recorded. Log + carry on.
                _log.LogError(drainEx, "ExtensionImportStaging.DrainAsync threw post-/Accept; staged captures remain for next try");
            }
        }

        // Only the NeedsReview count picks the destination; failed or expired captures alone send
        // the user Home.
        if (pendingReviewCount > 0)
        {
            // Route to the Import page's downloads section so the user sees
            // the captured statements awaiting review.
            return Redirect($"/Import?extensionReviewCount={pendingReviewCount}#downloads");
        }

        return Redirect("/");
    }
}
