/*
 * Builds the text for the opening sheet: a finish-line card, a three-line re-entry recap and a
 * yearly check-in count. Every fallback chain goes through FirstNonBlank, which returns the first
 * value that is not null or whitespace, trimmed, or an empty string if none qualifies.
 * BuildReentryRecap picks up to three queue items relative to the prior opening date and passes
 * them to the line builders in a fixed order: appeared, resolved, ahead. RecordCheckIn changes the
 * preferences it is given and leaves saving them to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZenviVia.Core;

namespace ZenviVia.Services;

public static class Wave1Presentation
{
    public static readonly IReadOnlyList<string> FinishLineStrings = new[]
    {
        "Finish line",
        "Caught up for now.",
        "No local signal is asking for attention in this read.",
        "1 quieter item waits in its room — nothing is pressing.",
        "{0} quieter items wait in their rooms — nothing is pressing."
    };

    public static readonly IReadOnlyList<string> CheckInStrings = new[]
    {
        "{0} check-ins this year"
    };

    public static readonly IReadOnlyList<string> QuietViewStrings = new[]
    {
        "View", "Standard", "Quiet", "Shows less at once"
    };

    /// <summary>
    /// BuildAheadLine formats index 6 with a date, so reordering this list changes the Ahead
    /// fallback text.
    /// </summary>
    public static readonly IReadOnlyList<string> ReentryRecapStrings = new[]
    {
        "Appeared", "Still open", "Current", "Cleared", "Steady", "Ahead",
        "No tracked calendar item is dated through {0}."
    };

    public static readonly IReadOnlyList<string> Wave1BannedPhrases = new[]
    {
        "you should", "recommend", "behind", "you missed", "fell behind",
        "it's been", "days since", "away for", "day streak", "streak",
        "don't worry", "hurry", "research", "only "
    };

    public const string FinishLineTitle = "Caught up for now.";
    public const string FinishLineKicker = "Finish line";
    public const string DefaultFinishLineBody = "No local signal is asking for attention in this read.";
    public const string QuietViewStorageKey = "gpm.quietView";
    public const string QuietViewStandard = "standard";
    public const string QuietViewQuiet = "quiet";

    /// <summary>
    /// A positive count wins over steadyLine, and zero or a negative count falls through to
    /// steadyLine and then the default body; a count of 3 gives "3 quieter items wait in their
    /// rooms — nothing is pressing."
    /// </summary>
    public static OpeningSheetFinishLine BuildFinishLine(int quietItemCount, string steadyLine)
    {
        var body = quietItemCount > 0
            ? QuietItemsBody(quietItemCount)
            : FirstNonBlank(steadyLine, DefaultFinishLineBody);
        return new OpeningSheetFinishLine(FinishLineKicker, FinishLineTitle, body);
    }

    public static OpeningSheetReentryRecap? BuildReentryRecap(
        DateTime? priorOpenedUtc,
        IEnumerable<ActionQueueItem> rawItems,
        HouseholdCalendarRadar radar,
        ContinuityNote continuity,
        BadDayOverviewRead read)
    {
        // No recap is built unless the read is flagged as re-entry and a prior open time exists.
        if (!read.IsReentry || priorOpenedUtc is null)
            return null;

        // The comparison uses the local calendar date, so items created or resolved on the prior
        // opening day itself still count as new.
        var priorOpen = priorOpenedUtc.Value.ToLocalTime().Date;
        // The list is built once because the three queries below each walk it.
        var items = rawItems.Select(i => i.Clone()).ToList();
        // The top open item created since the prior open: lowest SeverityRank first, then earliest
        // due date with undated items last, then Id to break ties.
        var appeared = items
            .Where(i => i.Status == "open" && i.CreatedAt.Date >= priorOpen)
            .OrderBy(i => i.SeverityRank)
            .ThenBy(i => i.DueDate ?? DateTime.MaxValue)
            .ThenBy(i => i.Id)
            .FirstOrDefault();
        // When something appeared, stillOpen is that same item; otherwise it is the top open item
        // of any age, ranked the same way.
        var stillOpen = appeared
            ?? items
                .Where(i => i.Status == "open")
                .OrderBy(i => i.SeverityRank)
                .ThenBy(i => i.DueDate ?? DateTime.MaxValue)
                .ThenBy(i => i.Id)
                .FirstOrDefault();
        // The most recently cleared item since the prior open, using UpdatedAt when ResolvedAt is
        // missing; ties go to lower SeverityRank, then to higher Id.
        var resolved = items
            .Where(i => i.Status is "done" or "auto-resolved")
            .Where(i => (i.ResolvedAt ?? i.UpdatedAt).Date >= priorOpen)
            .OrderByDescending(i => i.ResolvedAt ?? i.UpdatedAt)
            .ThenBy(i => i.SeverityRank)
            .ThenByDescending(i => i.Id)
            .FirstOrDefault();

        var lines = new[]
        {
            BuildAppearedLine(appeared, stillOpen, read),
            BuildResolvedLine(resolved, continuity, read),
            BuildAheadLine(radar, continuity, read)
        };
        // Without an anchor line, the anchor reads "Since" followed by the abbreviated month and
        // day of the prior open.
        return new OpeningSheetReentryRecap(
            FirstNonBlank(read.AnchorLine, $"Since {priorOpen:MMM d}:"), lines);
    }

    /// <summary>"3 check-ins this year" when the count is meaningful; empty otherwise.</summary>
    public static string CheckInText(int checkInCount) =>
        checkInCount >= 2 ? $"{checkInCount:N0} check-ins this year" : "";

    /// <summary>
    /// Records one genuine check-in (the first opening per household-local calendar
    /// date), resetting the count at the new year. Caller saves preferences.
    /// </summary>
    public static void RecordCheckIn(AppPreferences preferences, DateTime localDate)
    {
        var date = localDate.Date;
        // A second opening on the same date leaves the count unchanged.
        if (preferences.LastCheckInDate is { } last && last.Date == date)
            return;
        // A year change resets the count before this check-in is added, so the first check-in of a
        // year leaves the count at 1.
        if (preferences.CheckInYear != date.Year)
        {
            preferences.CheckInYear = date.Year;
            preferences.CheckInCount = 0;
        }
        preferences.CheckInCount++;
        preferences.LastCheckInDate = date;
    }

    /// <summary>
    /// N0 adds group separators, so 1200 renders as "1,200" in cultures that use commas.
    /// </summary>
    private static string QuietItemsBody(int quietItemCount)
        => quietItemCount == 1
            ? "1 quieter item waits in its room — nothing is pressing."
            : $"{quietItemCount:N0} quieter items wait in their rooms — nothing is pressing.";

    private static OpeningSheetReentryLine BuildAppearedLine(
        ActionQueueItem? appeared,
        ActionQueueItem? stillOpen,
        BadDayOverviewRead read)
    {
        // The order of preference is a newly appeared item, then the top still-open item, then a
        // link-less "Current" line.
        if (appeared is not null)
            return new OpeningSheetReentryLine("appeared", "Appeared", QueueFact(appeared), appeared.PrimaryActionHref);
        if (stillOpen is not null)
            return new OpeningSheetReentryLine("appeared", "Still open", QueueFact(stillOpen), stillOpen.PrimaryActionHref);
        return new OpeningSheetReentryLine(
            "appeared",
            "Current",
            FirstNonBlank(read.SteadyLine, DefaultFinishLineBody),
            "");
    }

    private static OpeningSheetReentryLine BuildResolvedLine(
        ActionQueueItem? resolved,
        ContinuityNote continuity,
        BadDayOverviewRead read)
    {
        // The item's resolution reason is preferred over its queue fact.
        if (resolved is not null)
        {
            return new OpeningSheetReentryLine(
                "resolved",
                "Cleared",
                FirstNonBlank(resolved.ResolutionReason, QueueFact(resolved)),
                resolved.PrimaryActionHref);
        }

        return new OpeningSheetReentryLine(
            "resolved",
            "Steady",
            FirstNonBlank(
                continuity.WinNote,
                continuity.CrossingLine,
                continuity.SinceLastCloseLine,
                DefaultFinishLineBody,
                read.SteadyLine),
            "");
    }

    private static OpeningSheetReentryLine BuildAheadLine(
        HouseholdCalendarRadar radar,
        ContinuityNote continuity,
        BadDayOverviewRead read)
    {
        // With a next event the text reads like "Title is dated" plus the abbreviated month and
        // day, using "Next dated item" when the title is blank.
        if (radar.NextEvent is { } next)
        {
            return new OpeningSheetReentryLine(
                "ahead",
                "Ahead",
                $"{FirstNonBlank(next.Title, "Next dated item")} is dated {next.Date:MMM d}.",
                next.Href);
        }

        // An unset WindowEnd is treated as 90 days after AsOf.
        var windowEnd = radar.WindowEnd == default ? radar.AsOf.AddDays(90) : radar.WindowEnd;
        return new OpeningSheetReentryLine(
            "ahead",
            "Ahead",
            FirstNonBlank(
                continuity.CrossingLine,
                continuity.WinNote,
                string.Format(ReentryRecapStrings[6], windowEnd.ToString("MMM d")),
                read.SteadyLine,
                DefaultFinishLineBody),
            "");
    }

    /// <summary>
    /// Falls back from Reason to SourceLabel to the fixed text "Queue item", so the result is never
    /// empty.
    /// </summary>
    private static string QueueFact(ActionQueueItem item)
        => FirstNonBlank(item.Reason, item.SourceLabel, "Queue item");

    private static string FirstNonBlank(params string?[] values)
        => values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim() ?? "";
}

public sealed record OpeningSheetFinishLine(string Kicker, string Title, string Body);

public sealed record OpeningSheetReentryRecap(
    string Anchor,
    IReadOnlyList<OpeningSheetReentryLine> Lines);

/// <summary>
/// Kind is one of the fixed keys used above (appeared, resolved, ahead) while Label is the shown
/// text; Href is empty when the line has no link target.
/// </summary>
public sealed record OpeningSheetReentryLine(string Kind, string Label, string Text, string Href);
