using System;
using System.Collections.Generic;
using System.Linq;
using ZenviVia.Core;
using ZenviVia.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace ZenviVia.Pages;

/// <summary>
/// The declared action queue — the app's commitments made concrete, each
/// with a state, a severity and a resolution path. Rows are synced from the
/// live findings at the page level (they resolve themselves when fixed and
/// come back if the underlying fact returns); the separate narrative file is
/// the prose layer (the second opinion's framing).
/// </summary>
public class ActionsModel(DataService data, AppClock? clock = null) : PageModel
{
    private readonly DataService _data = data;
    private readonly AppClock? _clock = clock;

    public List<ActionQueueItem> Open { get; private set; } = [];
    public ActionQueueSlice Slice { get; private set; } = new();
    public List<ActionQueueItem> Snoozed { get; private set; } = [];
    public List<ActionQueueItem> Resolved { get; private set; } = [];
    public List<FollowThroughRule> FollowThroughRules { get; private set; } = [];
    public SignalDigestModel SignalBridge { get; private set; } = new();
    public string NarrativeHtml { get; private set; } = "";
    public bool HasNarrative { get; private set; }

    [TempData]
    public string? FlashMessage { get; set; }

    /// <summary>Queue actions are for the signed-in owner's own folder.</summary>
    public override void OnPageHandlerExecuting(Microsoft.AspNetCore.Mvc.Filters.PageHandlerExecutingContext context)
    {
        // Partner-scoped requests never reach any handler here; setting Result short-circuits the
        // handler and sends them to the home page instead.
        if (_data.IsRequestScopedToPartner)
        {
            context.Result = RedirectToPage("/Index");
        }
        base.OnPageHandlerExecuting(context);
    }

    public void OnGet()
    {
        // An injected clock wins so the queue's dates can be pinned; without one the machine's
        // local date is used.
        var today = _clock?.Today ?? DateTime.Today;
        // Syncing runs before every read, so rows whose underlying fact cleared come back
        // auto-resolved and returning facts reopen on this visit.
        var all = _data.SyncActionQueue(today);
        // Lower SeverityRank sorts first; within a rank, items with no due date sort last because
        // null maps to DateTime.MaxValue.
        Open = all.Where(i => i.Status == "open")
                  .OrderBy(i => i.SeverityRank)
                  .ThenBy(i => i.DueDate ?? DateTime.MaxValue)
                  .ToList();
        Slice = DataService.SliceActionQueue(all, today);
        // Snoozed items with no SnoozeUntil sort after every dated one.
        Snoozed = all.Where(i => i.Status == "snoozed")
                     .OrderBy(i => i.SnoozeUntil ?? DateTime.MaxValue)
                     .ToList();
        // Resolved history: done/dismissed, or auto-cleared in the last 30 days.
        Resolved = all.Where(i => i.Status is "done" or "dismissed" or "auto-resolved")
                      .Where(i => (i.ResolvedAt ?? i.UpdatedAt) >= today.AddDays(-30))
                      .OrderByDescending(i => i.ResolvedAt ?? i.UpdatedAt)
                      .ToList();
        FollowThroughRules = _data.LoadFollowThroughRules();

        // Action Queue is the app's declared workflow; the account-side signals
        // it doesn't carry (stale snapshots, onboarding) go through the cockpit
        // row only.
        var digestSignals = AppSignalService.BuildSignals(new AppSignalContext
        {
            AsOf = today,
            UsesActionQueue = true,
            Queue = Slice
        });
        var bridgeSignals = AppSignalService.BuildActionQueueSignalBridgeSignals(digestSignals);
        // The hidden-signal summary is built from the full bridge list, before dismissals filter
        // it, so the page can offer to show hidden ones again. The bridge is only part of the
        // signal set, so neither call prunes: a snooze made on the home page stays in force.
        var hidden = _data.BuildSignalDismissalSummary(bridgeSignals, today, prune: false);
        var visibleBridge = _data.ApplySignalDismissals(bridgeSignals, today, prune: false);
        SignalBridge = AppSignalService.BuildActionQueueSignalBridge(visibleBridge);
        // Assigned after BuildActionQueueSignalBridge, which would otherwise leave HiddenSignals
        // at whatever that call set.
        SignalBridge.HiddenSignals = hidden;

        HasNarrative = _data.DataFileExists("actions-narrative.md");
        if (HasNarrative)
        {
            NarrativeHtml = _data.ReadMarkdownAsHtml("actions-narrative.md");
        }
    }

    public IActionResult OnPostDone(int id)
    {
        FlashMessage = _data.SetActionItemStatus(id, "done")
            ? "Marked done. It moves to the history below — and won't come back."
            : "Couldn't find that item — it may have already resolved.";
        // The fragment "queue" sends the browser back to the queue section after the
        // post-redirect-get.
        return RedirectToPage(null, null, null, "queue");
    }

    public IActionResult OnPostSnooze(int id, int days = 7)
    {
        // Only 7 and 30 are accepted; any other posted value, including 0 or a negative, falls
        // back to 7.
        if (days != 7 && days != 30) days = 7;
        FlashMessage = _data.SetActionItemStatus(id, "snoozed", null, days)
            ? $"Snoozed for {days} days. It comes back on its own."
            : "Couldn't find that item — it may have already resolved.";
        return RedirectToPage(null, null, null, "queue");
    }

    public IActionResult OnPostDismiss(int id)
    {
        FlashMessage = _data.SetActionItemStatus(id, "dismissed")
            ? "Dismissed. This one stays out of the queue for good."
            : "Couldn't find that item — it may have already resolved.";
        return RedirectToPage(null, null, null, "queue");
    }

    public IActionResult OnPostAddFollowThroughRule(string? actionText)
    {
        var count = _data.SaveFollowThroughRuleAfterNextImport(actionText);
        // A count of zero means nothing was saved, whether the text was empty or the save failed.
        FlashMessage = count > 0
            ? "Saved. It will appear after a newer import lands."
            : "Couldn't save that rule — write the check to bring back after the next import.";
        return RedirectToPage(null, null, null, "follow-through");
    }

    public IActionResult OnPostDeleteFollowThroughRule(int id)
    {
        var outcome = _data.DeleteFollowThroughRule(id);
        FlashMessage = outcome.Deleted
            ? "Removed that rule. It won't come back after the next import."
            : "Couldn't find that rule — it may already be gone.";
        return RedirectToPage(null, null, null, "follow-through");
    }

    public IActionResult OnPostSnoozeSignal(
        string dismissalKey,
        string? recurrenceKey,
        string? dismissalScope,
        string? returnAnchor,
        int days = 7)
    {
        // Same 7-or-30 rule as item snoozes, so a tampered form can't pick an arbitrary hide
        // length.
        if (days != 7 && days != 30) days = 7;
        // This uses DateTime.Today, not the injected clock that OnGet reads, so hide dates follow
        // the machine date.
        FlashMessage = _data.SnoozeSignal(dismissalKey, recurrenceKey, dismissalScope, DateTime.Today, days)
            ? $"Hidden for {days} days. The queue item itself is unchanged."
            : _data.IsSignalDismissalsStoreUnreadable()
                ? "Couldn't change hidden signals: the file that keeps them "
                  + "(signal-dismissals.json) can't be read, so it was left as it is. "
                  + "Signals you hid earlier show again until it can be read. To start fresh, move that file out of your data folder."
                : "Couldn't hide that signal. Refresh and try again.";
        // The return anchor comes from the form, so it goes through SafeAnchor before reaching the
        // redirect fragment.
        return RedirectToPage(null, null, null, SafeAnchor(returnAnchor, "action-signal-bridge-title"));
    }

    public IActionResult OnPostShowSignal(string? dismissalKey, string? returnAnchor)
    {
        FlashMessage = _data.ClearSignalDismissal(dismissalKey)
            ? "Signal shown again. The queue item itself is unchanged."
            : _data.IsSignalDismissalsStoreUnreadable()
                ? "Couldn't change hidden signals: the file that keeps them "
                  + "(signal-dismissals.json) can't be read, so it was left as it is. "
                  + "Signals you hid earlier show again until it can be read. To start fresh, move that file out of your data folder."
                : "Couldn't find that hidden signal. It may already be back.";
        return RedirectToPage(null, null, null, SafeAnchor(returnAnchor, "action-signal-bridge-title"));
    }

    private static string SafeAnchor(string? anchor, string fallback)
    {
        if (string.IsNullOrWhiteSpace(anchor)) return fallback;
        // Only letters, digits, '-' and '_' pass; e.g. "row-12" is kept, while "x#y" or "a b"
        // falls back to the default anchor.
        return anchor.All(c => char.IsLetterOrDigit(c) || c == '-' || c == '_') ? anchor : fallback;
    }
}
