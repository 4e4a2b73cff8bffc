/*
 * Turns one MoneyStateInputs snapshot into a MoneyStateViewModel for a dated Money State card.
 * Build returns early when the action-queue flag is off or no data exists. Otherwise it picks at
 * most one decision from the urgent queue, counts active review sources and derives a single
 * status string, which then drives the summary, the primary action and the receipt lines. Sections
 * are appended in a fixed order: changes, decision, safe-to-ignore, receipts. Only the last is
 * always present. The future echo is built once and shared by the view model and the receipts.
 */
using System.Globalization;
// Money State Source
// Money State names the local dated anchor, takes sections from already-owned inputs, and surfaces the one action-queue
// decision. The change, decision, and safe-to-ignore sections are informational pointers that carry their own
// destination hrefs.
namespace ZenviVia.Core;

public static class MoneyStatePresentation
{
    /// <summary>
    /// All candidate change lines are collected first and then trimmed to this cap. Safe To Ignore
    /// lists up to SafeToIgnoreLineCap routes plus one overflow line, so that section can hold four
    /// lines.
    /// </summary>
    public const int ChangedLineCap = 5;
    public const int SafeToIgnoreLineCap = 3;
    /// <summary>
    /// The status strings are matched by value in the switch expressions and in the receipt
    /// branches, so each one serves as both display text and case key.
    /// </summary>
    public const string CaughtUpStatus = "Caught up for now";
    public const string OneDecisionStatus = "One decision waiting";
    public const string ReviewNeededStatus = "Review needed";
    public const string StartingSnapshotStatus = "Starting snapshot ready";
    public const string OrientationLine = "A dated brief of what your files, close history, and receipts let BrimeMex understand.";

    public static MoneyStateViewModel Build(MoneyStateInputs inputs)
    {
        // Returns the shared Empty instance, whose ShouldRender is false, so the card is not shown
        // at all.
        if (!inputs.UsesActionQueue)
        {
            return MoneyStateViewModel.Empty;
        }

        // Dropping the time part keeps the period label, the boundary line and the current-close
        // check on calendar dates.
        var asOf = inputs.AsOf.Date;
        if (!inputs.HasAnyData)
        {
            // The first-run card has no status, sections or future echo, only the setup link as
            // its primary action.
            return new MoneyStateViewModel
            {
                ShouldRender = true,
                IsFirstRun = true,
                PeriodLabel = PeriodLabel(asOf),
                FreshnessLine = "No local data is loaded yet.",
                OrientationLine = OrientationLine,
                SummaryLine = "Add a few local facts before BrimeMex builds a dated Money State.",
                PrimaryHref = "/Setup#quick-start",
                PrimaryLabel = "Build your first Money State"
            };
        }

        // Null unless exactly one open urgent item exists.
        var decision = SelectDecision(inputs.Queue);
        var reviewCount = ReviewSourceCount(inputs, decision);
        // A starting snapshot needs no close, no transactions, at least one recorded balance and a
        // nonzero net worth, e.g. two balances netting to 5,000 with nothing imported.
        var startingSnapshot = inputs.LatestClose == null
            && inputs.TransactionCount == 0
            && inputs.RecordedBalanceCount > 0
            && inputs.KnownNetWorth != 0;
        // The precedence is decision, then starting snapshot, then review, then caught up. An open
        // decision therefore hides a starting snapshot, and a snapshot hides active review
        // sources.
        var status = decision != null ? OneDecisionStatus :
            (startingSnapshot ? StartingSnapshotStatus : (reviewCount > 0 ? ReviewNeededStatus : CaughtUpStatus));
        var currentClose = HasCurrentClose(inputs.LatestClose, asOf);
        var futureEcho = BuildFutureEcho(inputs.Drills, inputs.LatestCloseLines);
        var sections = new List<MoneyStateSection>();

        var changedLines = ChangedLines(inputs);
        if (changedLines.Count > 0)
        {
            sections.Add(new MoneyStateSection("Changed Since Last Close", changedLines));
        }

        if (decision != null)
        {
            // The intro and the detail text are each cleaned to end in punctuation. Empty parts
            // are dropped before joining so no stray spaces appear. Both parts are also passed
            // separately on the line.
            var intro = CleanSentence(decision.Reason);
            var details = new List<string>();
            if (decision.DueDate is { } dueDate)
            {
                // The due date is formatted with the current culture, e.g. "due Mar 5."
                details.Add($"due {dueDate:MMM d}.");
            }
            if (!string.IsNullOrWhiteSpace(decision.ClearsWhen))
            {
                details.Add(CleanSentence(decision.ClearsWhen));
            }

            var detailText = string.Join(" ", details);
            var description = string.Join(" ", new[] { intro, detailText }.Where(part => !string.IsNullOrWhiteSpace(part)));
            sections.Add(new MoneyStateSection("One Decision", new[]
            {
                new MoneyStateLine(
                    decision.SourceLabel,
                    description,
                    string.IsNullOrWhiteSpace(decision.PrimaryActionHref) ? "/Actions" : decision.PrimaryActionHref,
                    intro,
                    detailText)
            }));
        }

        var quietLines = SafeToIgnoreLines(inputs.QuietRoutes);
        if (quietLines.Count > 0)
        {
            sections.Add(new MoneyStateSection("Safe To Ignore", quietLines));
        }

        // quietCount is the full route count, not the number of lines shown in Safe To Ignore.
        sections.Add(new MoneyStateSection("Receipts", ReceiptLines(inputs, status, decision, reviewCount, inputs.QuietRoutes.Count, futureEcho)));

        return new MoneyStateViewModel
        {
            ShouldRender = true,
            IsStartingSnapshot = startingSnapshot,
            KnownNetWorth = inputs.KnownNetWorth,
            RecordedBalanceCount = inputs.RecordedBalanceCount,
            PeriodLabel = PeriodLabel(asOf),
            StatusLabel = status,
            BoundaryLine = BoundaryLine(inputs.LatestClose, asOf),
            FutureEcho = futureEcho,
            FreshnessLine = FreshnessLine(inputs.Receipt),
            OrientationLine = OrientationLine,
            SummaryLine = SummaryLine(status, decision, reviewCount),
            PrimaryHref = PrimaryHref(status, decision, currentClose),
            PrimaryLabel = PrimaryLabel(status, decision, currentClose),
            SecondaryHref = startingSnapshot ? "/Import?returnTo=%2F" : "",
            SecondaryLabel = startingSnapshot ? "Add transactions when ready" : "",
            Sections = sections
        };
    }

    /// <summary>
    /// Keeps urgent items whose status is "open" (any case), ordered by severity rank, then due
    /// date with undated items last, then id. Two are taken only to tell "exactly one" apart from
    /// "more than one". For example, three open items give null.
    /// </summary>
    private static ActionQueueItem? SelectDecision(ActionQueueSlice queue)
    {
        var urgentIds = queue.Urgent
            .Where(i => string.Equals(i.Status, "open", StringComparison.OrdinalIgnoreCase))
            .OrderBy(i => i.SeverityRank)
            .ThenBy(i => i.DueDate ?? DateTime.MaxValue)
            .ThenBy(i => i.Id)
            .Take(2)
            .ToList();
        return urgentIds.Count == 1 ? urgentIds[0] : null;
    }

    /// <summary>
    /// Counts sources, not items. Each of the four checks adds at most one, so the result ranges
    /// from 0 to 4. The urgent check counts every urgent item whatever its status and excuses one
    /// slot when a decision was picked. With a decision and three urgent items, 3 &gt; 1 adds one.
    /// </summary>
    private static int ReviewSourceCount(MoneyStateInputs inputs, ActionQueueItem? decision)
    {
        var count = 0;
        if (inputs.SignalDigestHasItems)
        {
            count++;
        }

        if (inputs.Queue.Urgent.Count > (decision == null ? 0 : 1))
        {
            count++;
        }

        if (inputs.Capture.NeedsReview)
        {
            count++;
        }

        if (inputs.Sanity.WarningCount > 0)
        {
            count++;
        }

        return count;
    }

    /// <summary>
    /// Without a close, only continuity lines are produced, because the import and queue lines need
    /// the close's archive time. With a close, continuity lines appear only when the note's last
    /// close date falls on the same day as that close.
    /// </summary>
    private static List<MoneyStateLine> ChangedLines(MoneyStateInputs inputs)
    {
        var lines = new List<MoneyStateLine>();
        var continuity = inputs.Continuity;

        if (inputs.LatestClose == null)
        {
            AddContinuityLines(lines, continuity, "Since last recorded balance");
            return lines;
        }

        var close = inputs.LatestClose;
        if (continuity.LastCloseDate?.Date == close.CloseDate.Date)
        {
            AddContinuityLines(lines, continuity, $"Since the {close.CloseDate:MMM d} close");
        }

        // Only imports that wrote rows and are later than the close's archive time count. They are
        // sorted newest first so index 0 feeds the "newest" date.
        var newImports = inputs.RecentImports
            .Where(item => item.RowsWritten > 0)
            .Select(item => LocalImportTime(item.ImportedAt))
            .Where(importedAt => importedAt > close.ArchivedAtLocal)
            .OrderByDescending(importedAt => importedAt)
            .ToList();
        if (newImports.Count > 0)
        {
            lines.Add(new MoneyStateLine(
                "Imports",
                $"{newImports.Count:N0} since the close, newest {newImports[0]:MMM d}.",
                "/Import#import-coverage"));
        }

        // Both counts come from QueueItems, not the Queue slice. An item created and resolved
        // after the close counts in both.
        var resolved = inputs.QueueItems.Count(item => item.ResolvedAt.HasValue && item.ResolvedAt.Value > close.ArchivedAtLocal);
        var created = inputs.QueueItems.Count(item => item.CreatedAt > close.ArchivedAtLocal);
        if (resolved > 0 || created > 0)
        {
            lines.Add(new MoneyStateLine("Queue", $"{resolved:N0} resolved, {created:N0} new since the close.", "/Actions"));
        }

        // Continuity adds up to three lines, imports one and queue one, so at most five candidates
        // reach this cap.
        return lines.Take(ChangedLineCap).ToList();
    }

    /// <summary>
    /// Only UTC values are converted. Local and unspecified times are used as they are.
    /// </summary>
    private static DateTime LocalImportTime(DateTime importedAt)
        => importedAt.Kind == DateTimeKind.Utc ? importedAt.ToLocalTime() : importedAt;

    /// <summary>
    /// Blank notes are skipped. The lines keep the order anchor, flow note, threshold, and all link
    /// to the monthly change report.
    /// </summary>
    private static void AddContinuityLines(List<MoneyStateLine> lines, ContinuityNote continuity, string anchorLabel)
    {
        if (!string.IsNullOrWhiteSpace(continuity.SinceLastCloseLine))
        {
            lines.Add(new MoneyStateLine(anchorLabel, continuity.SinceLastCloseLine, "/Reports#report-monthly-change"));
        }

        if (!string.IsNullOrWhiteSpace(continuity.WinNote))
        {
            lines.Add(new MoneyStateLine("Flow note", continuity.WinNote, "/Reports#report-monthly-change"));
        }

        if (!string.IsNullOrWhiteSpace(continuity.CrossingLine))
        {
            lines.Add(new MoneyStateLine("Threshold", continuity.CrossingLine, "/Reports#report-monthly-change"));
        }
    }

    /// <summary>
    /// Sorted by rank, then title ignoring case. For example, five routes give three route lines
    /// plus "…and 2 more quiet routes in the Trust Center."
    /// </summary>
    private static List<MoneyStateLine> SafeToIgnoreLines(IReadOnlyList<HouseholdBasicsQuietRoute> quietRoutes)
    {
        var ordered = quietRoutes
            .OrderBy(r => r.Rank)
            .ThenBy(r => r.Title, StringComparer.OrdinalIgnoreCase)
            .ToList();
        var lines = ordered
            .Take(SafeToIgnoreLineCap)
            .Select(r => new MoneyStateLine(
                "Quiet for now",
                QuietRouteText(r),
                "/TrustCenter#household-basics"))
            .ToList();
        var hiddenCount = ordered.Count - lines.Count;
        if (hiddenCount > 0)
        {
            lines.Add(new MoneyStateLine(
                "More quiet routes",
                $"…and {hiddenCount:N0} more quiet route{(hiddenCount == 1 ? "" : "s")} in the Trust Center.",
                "/TrustCenter#household-basics"));
        }

        return lines;
    }

    /// <summary>
    /// Falls back from Summary to Evidence to Title. If all three are blank, CleanSentence yields
    /// an empty string.
    /// </summary>
    private static string QuietRouteText(HouseholdBasicsQuietRoute route)
        => CleanSentence(!string.IsNullOrWhiteSpace(route.Summary)
            ? route.Summary
            : !string.IsNullOrWhiteSpace(route.Evidence)
                ? route.Evidence
                : route.Title);

    /// <summary>
    /// Local files and last import always lead. The change anchor prefers the archived close over
    /// the continuity date. Exactly one source line follows, checked in the same precedence as the
    /// status, with the last branch covering caught up.
    /// </summary>
    private static IReadOnlyList<MoneyStateLine> ReceiptLines(
        MoneyStateInputs inputs,
        string status,
        ActionQueueItem? decision,
        int reviewCount,
        int quietCount,
        FutureEchoModel? futureEcho)
    {
        var lines = new List<MoneyStateLine>
        {
            new("Local files", inputs.Receipt.LocalFileText, "/TrustCenter"),
            new(inputs.Receipt.LastImportLabel, inputs.Receipt.LastImportText, "/Import#import-coverage")
        };

        if (inputs.LatestClose != null)
        {
            lines.Add(new MoneyStateLine("Change anchor", $"Compared with the {inputs.LatestClose.CloseDate:MMM d, yyyy} close.", "/MonthlyClose#money-state-close"));
        }
        else if (inputs.Continuity.LastCloseDate.HasValue)
        {
            lines.Add(new MoneyStateLine("Change anchor", $"Compared with {inputs.Continuity.LastCloseDate.Value:MMM d, yyyy}.", "/Reports#report-monthly-change"));
        }

        if (inputs.LatestClose != null)
        {
            lines.Add(new MoneyStateLine("Archived close", ArchivedCloseLine(inputs.LatestClose), "/MonthlyClose#money-state-close"));
        }

        if (decision != null)
        {
            lines.Add(new MoneyStateLine("Decision source", $"Action Queue item {decision.Id} is open.", "/Actions"));
        }
        else if (status == StartingSnapshotStatus)
        {
            // Pluralizes both words: one balance reads "1 recorded balance nets to", three read "3
            // recorded balances net to". The amount uses currency format with no decimals in the
            // current culture.
            lines.Add(new MoneyStateLine("Starting source", $"{inputs.RecordedBalanceCount:N0} recorded balance{(inputs.RecordedBalanceCount == 1 ? "" : "s")} net{(inputs.RecordedBalanceCount == 1 ? "s" : "")} to {inputs.KnownNetWorth:C0}.", "/Accounts"));
        }
        else if (status == ReviewNeededStatus)
        {
            lines.Add(new MoneyStateLine("Review sources", $"{reviewCount:N0} active source{(reviewCount == 1 ? "" : "s")} fed this state.", "/Actions"));
        }
        else
        {
            lines.Add(new MoneyStateLine("State source", "No overview signal or urgent queue item is active.", "/Actions"));
        }

        if (quietCount > 0)
        {
            // The threshold comes from the first route in input order with a nonblank value, not
            // from the ranked order used in Safe To Ignore.
            var threshold = inputs.QuietRoutes.Select(route => route.Threshold).FirstOrDefault(threshold => !string.IsNullOrWhiteSpace(threshold));
            var quietReceipt = $"{quietCount:N0} active local fact{(quietCount == 1 ? "" : "s")} kept a route in Safe To Ignore.";
            if (!string.IsNullOrWhiteSpace(threshold))
            {
                quietReceipt += " " + CleanSentence(threshold);
            }

            lines.Add(new MoneyStateLine("Quiet source", quietReceipt, "/TrustCenter#household-basics"));
        }

        // Drill receipts are added even when the echo is only a waiting or review message. The
        // echo anchor line appears only for a delta against the last close.
        if (inputs.Drills != null && futureEcho != null)
        {
            lines.AddRange(inputs.Drills.Receipts.Select(receipt =>
                new MoneyStateLine(receipt.Label, $"{receipt.Source}: {receipt.Detail}", "/FireDrills")));
            if (futureEcho.IsDelta)
            {
                lines.Add(new MoneyStateLine("Echo anchor", "Compared with the latest archived close.", "/MonthlyClose#money-state-close"));
            }
        }

        return lines;
    }

    /// <summary>
    /// The month name and its order follow the current culture.
    /// </summary>
    private static string PeriodLabel(DateTime asOf) => asOf.ToString("MMMM yyyy", CultureInfo.CurrentCulture);

    /// <summary>
    /// Uses the last import time when known. Otherwise it points to the local files.
    /// </summary>
    private static string FreshnessLine(MoneyStateReceiptInput receipt)
        => receipt.LastImportLocal is { } imported
            ? $"As of {imported:MMM d, h:mm tt}."
            : "As of the local files on this device.";

    /// <summary>
    /// The default branch serves Review needed, where reviewCount is at least 1. A decision's
    /// source label is lowercased into the sentence.
    /// </summary>
    private static string SummaryLine(string status, ActionQueueItem? decision, int reviewCount) => status switch
    {
        CaughtUpStatus => "No overview signal or urgent queue item is active.",
        OneDecisionStatus => "The top open item is " + (decision?.SourceLabel.ToLowerInvariant() ?? "from the Action Queue") + ".",
        StartingSnapshotStatus => "That is enough for a starting picture. Transaction history can add spending, cash-flow, and category detail later.",
        _ => reviewCount == 1 ? "One review source is active." : $"{reviewCount:N0} review sources are active."
    };

    /// <summary>
    /// A decision without its own link falls to the default queue link. When caught up, a close in
    /// the current month leads to the statement; otherwise it leads to the close flow.
    /// </summary>
    private static string PrimaryHref(string status, ActionQueueItem? decision, bool hasCurrentClose) => status switch
    {
        OneDecisionStatus when decision != null && !string.IsNullOrWhiteSpace(decision.PrimaryActionHref) => decision.PrimaryActionHref,
        StartingSnapshotStatus => "/Accounts?add=account#add-account",
        CaughtUpStatus => hasCurrentClose ? "/Statement" : "/MonthlyClose#money-state-close",
        _ => "/Actions"
    };

    /// <summary>
    /// Mirrors PrimaryHref case by case so each label matches its link, e.g. a decision with no
    /// link gets "Open queue" with /Actions.
    /// </summary>
    private static string PrimaryLabel(string status, ActionQueueItem? decision, bool hasCurrentClose) => status switch
    {
        StartingSnapshotStatus => "Add another balance",
        CaughtUpStatus => hasCurrentClose ? "Open statement" : "Close this state",
        OneDecisionStatus => string.IsNullOrWhiteSpace(decision?.PrimaryActionHref) ? "Open queue" : "Open the item",
        _ => "Open queue"
    };

    /// <summary>
    /// Matches year and month only. A March 31 close counts as current for any March date but not
    /// for April 1.
    /// </summary>
    private static bool HasCurrentClose(MoneyStateCloseRecord? latestClose, DateTime asOf)
        => latestClose != null &&
           latestClose.CloseDate.Year == asOf.Year &&
           latestClose.CloseDate.Month == asOf.Month;

    /// <summary>
    /// Past the guard latestClose is non-null, since HasCurrentClose returns false for null. An
    /// older close gives "Live view — April has no archived close yet." for an April date.
    /// </summary>
    private static string BoundaryLine(MoneyStateCloseRecord? latestClose, DateTime asOf)
    {
        if (!HasCurrentClose(latestClose, asOf))
        {
            return $"Live view — {asOf:MMMM} has no archived close yet.";
        }

        return $"Live view since the {latestClose!.CloseDate:MMM d} close.";
    }

    /// <summary>
    /// Returns null only when drills are null. A drill set that cannot model, or has a stale or
    /// undated oldest liquid balance, gets an explanatory message with no assumption and no delta.
    /// Otherwise it states the modeled runway, possibly rewritten as a change against the last
    /// close.
    /// </summary>
    internal static FutureEchoModel? BuildFutureEcho(FireDrillSet? drills, IReadOnlyList<MoneyStateCloseLine> latestCloseLines)
    {
        if (drills == null)
        {
            return null;
        }

        if (!drills.CanModel)
        {
            var missing = string.IsNullOrWhiteSpace(drills.MissingInputsLabel) ? "the missing inputs" : drills.MissingInputsLabel;
            return new FutureEchoModel("Future echo waiting: add " + missing + " before BrimeMex can model runway.", "", false);
        }

        if (drills.HasStaleLiquidBalance || drills.OldestLiquidBalanceDate == null)
        {
            var oldest = drills.OldestLiquidBalanceDate == null
                ? "no counted liquid balance date is available"
                : $"oldest counted liquid balance is {drills.OldestLiquidBalanceDate.Value:MMM d}";
            return new FutureEchoModel($"Future echo needs review: {oldest}.", "", false);
        }

        var runway = drills.RunwayMonths;
        var text = $"Future echo: liquid runway is modeled at {runway:0.#} months at planned outflows";
        // Names any tracked debt minimums the recurring plan leaves uncovered, formatted as whole
        // currency.
        var assumption = drills.UncoveredDebtMinimums > 0
            ? "Assumes planned outflows stay the same. Planned outflows include "
                + drills.UncoveredDebtMinimums.ToString("C0", CultureInfo.CurrentCulture)
                + " of tracked debt minimums the recurring plan does not cover."
            : "Assumes planned outflows stay the same.";
        // The archived figure comes from the "Runway at close" fact. The two figures share a basis
        // when the close also recorded a "Runway basis" fact, or when there are no uncovered
        // minimums to make them differ.
        var basis = latestCloseLines.FirstOrDefault(line => line.Section == "Close Facts" && line.Label == "Runway at close");
        var sameBasis = latestCloseLines.Any(line => line.Section == "Close Facts" && line.Label == "Runway basis")
            || drills.UncoveredDebtMinimums <= 0;

        // On a basis mismatch, only the note is added. The parse here just requires the archived
        // text to be readable.
        if (basis != null && TryParseRunwayMonths(basis.Text, out var prior) && !sameBasis)
        {
            assumption += " Not compared with the last close, which counted the recurring plan only.";
        }

        if (basis != null && sameBasis && TryParseRunwayMonths(basis.Text, out var archivedRunway))
        {
            // Only the current runway is rounded, to one decimal away from zero. For example, 4.26
            // becomes 4.3, and against 4.0 gives "improved by 0.3 months". A runway of 4.04 rounds
            // to 4.0, gives a delta of 0, and keeps the modeled text.
            var delta = decimal.Round(runway, 1, MidpointRounding.AwayFromZero) - archivedRunway;
            if (Math.Abs(delta) >= 0.1m)
            {
                text = delta > 0
                    ? $"Future echo: liquid runway improved by {Math.Abs(delta):0.#} months since the last close"
                    : $"Future echo: liquid runway narrowed by {Math.Abs(delta):0.#} months since the last close";
            }
        }

        // Only the improved and narrowed texts contain this phrase, so the flag is true exactly
        // when a delta was stated. The balance date suffix is added after this check.
        var isDelta = text.Contains("since the last close", StringComparison.Ordinal);
        var confidence = drills.LatestLiquidBalanceDate == null
            ? "."
            : $", based on balances through {drills.LatestLiquidBalanceDate.Value:MMM d}.";
        return new FutureEchoModel(text + confidence, assumption, isDelta);
    }

    /// <summary>
    /// Requires the exact " mo" suffix, then parses the rest with the current culture. "4.5 mo"
    /// gives 4.5, while "4.5 months" fails and leaves months at 0.
    /// </summary>
    private static bool TryParseRunwayMonths(string? text, out decimal months)
    {
        months = 0;
        const string suffix = " mo";
        if (string.IsNullOrWhiteSpace(text) || !text.EndsWith(suffix, StringComparison.Ordinal))
        {
            return false;
        }

        return decimal.TryParse(text[..^suffix.Length], NumberStyles.Number, CultureInfo.CurrentCulture, out months);
    }

    private static string ArchivedCloseLine(MoneyStateCloseRecord close)
    {
        // Any status other than "Recorded" in any case, including null, reads as skipped.
        var decision = string.Equals(close.DecisionStatus, "Recorded", StringComparison.OrdinalIgnoreCase)
            ? "decision recorded"
            : "decision skipped";
        return $"Closed {close.CloseDate:MMM d, yyyy}; {decision}.";
    }

    /// <summary>
    /// Trims the text and returns an empty string for null or blank input. Otherwise it appends a
    /// period unless the text already ends in ".", "?" or "!". "Pay rent" becomes "Pay rent."
    /// </summary>
    private static string CleanSentence(string? value)
    {
        var text = (value ?? "").Trim();
        if (text.Length == 0)
        {
            return "";
        }

        return text.EndsWith(".", StringComparison.Ordinal)
            || text.EndsWith("?", StringComparison.Ordinal)
            || text.EndsWith("!", StringComparison.Ordinal)
            ? text
            : text + ".";
    }
}

/// <summary>
/// Collections default to empty and nested inputs to new instances, so Build reads them without
/// null checks. LatestClose and Drills stay nullable because their absence selects branches. AsOf
/// defaults to today's date when the object is created.
/// </summary>
public sealed class MoneyStateInputs
{
    public bool UsesActionQueue { get; init; }
    public bool HasAnyData { get; init; }
    public DateTime AsOf { get; init; } = DateTime.Today;
    public decimal KnownNetWorth { get; init; }
    public int RecordedBalanceCount { get; init; }
    public int TransactionCount { get; init; }
    public bool SignalDigestHasItems { get; init; }
    public ActionQueueSlice Queue { get; init; } = new();
    public IReadOnlyList<ActionQueueItem> QueueItems { get; init; } = [];
    public MoneyStateReceiptInput Receipt { get; init; } = new();
    public MoneyStateCloseRecord? LatestClose { get; init; }
    public ContinuityNote Continuity { get; init; } = new();
    public FireDrillSet? Drills { get; init; }
    public IReadOnlyList<HouseholdBasicsQuietRoute> QuietRoutes { get; init; } = [];
    public CaptureSummary Capture { get; init; } = new();
    public DataSanityReport Sanity { get; init; } = new();
    public IReadOnlyList<MoneyStateCloseLine> LatestCloseLines { get; init; } = [];
    public IReadOnlyList<MoneyStateImportEvent> RecentImports { get; init; } = [];
}

/// <summary>
/// These defaults appear verbatim in the receipt lines when the caller supplies no receipt data.
/// </summary>
public sealed class MoneyStateReceiptInput
{
    public string LocalFileText { get; init; } = "0 local files";
    public DateTime? LastImportLocal { get; init; }
    public string LastImportText { get; init; } = "last import not recorded";
    public string LastImportLabel { get; init; } = "Last import";
}

/// <summary>
/// Empty has ShouldRender false and every string empty. The primary and secondary action flags each
/// require both a link and a label.
/// </summary>
public sealed class MoneyStateViewModel
{
    public static readonly MoneyStateViewModel Empty = new();

    public bool ShouldRender { get; init; }
    public bool IsFirstRun { get; init; }
    public bool IsStartingSnapshot { get; init; }
    public decimal KnownNetWorth { get; init; }
    public int RecordedBalanceCount { get; init; }
    public string PeriodLabel { get; init; } = "";
    public string StatusLabel { get; init; } = "";
    public string BoundaryLine { get; init; } = "";
    public FutureEchoModel? FutureEcho { get; init; }
    public string FreshnessLine { get; init; } = "";
    public string OrientationLine { get; init; } = "";
    public string SummaryLine { get; init; } = "";
    public string PrimaryHref { get; init; } = "";
    public string PrimaryLabel { get; init; } = "";
    public string SecondaryHref { get; init; } = "";
    public string SecondaryLabel { get; init; } = "";
    public IReadOnlyList<MoneyStateSection> Sections { get; init; } = [];
    public bool HasStatus => !string.IsNullOrWhiteSpace(StatusLabel);
    public bool HasFutureEcho => FutureEcho != null;
    public bool HasPrimaryAction => !string.IsNullOrWhiteSpace(PrimaryHref) && !string.IsNullOrWhiteSpace(PrimaryLabel);
    public bool HasSecondaryAction => !string.IsNullOrWhiteSpace(SecondaryHref) && !string.IsNullOrWhiteSpace(SecondaryLabel);
}
