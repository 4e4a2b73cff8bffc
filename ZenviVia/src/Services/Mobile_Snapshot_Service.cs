using System.Text.Json;
using System.Text.Json.Serialization;
using ZenviVia.Core;

namespace ZenviVia.Services;

/// <summary>
/// The phone app's window onto the money: a single small JSON document the trusted web host
/// renders for the app to read, without the app ever opening Finance.sqlite.
///
/// The snapshot is a frozen reading of what the desktop would show right now, so the phone
/// and desktop can be compared side by side.
///
/// Nothing in this file touches the network.
/// </summary>
public class MobileSnapshot
{
    /// <summary>
    /// Readers can check this to tell which snapshot shape they were given.
    /// </summary>
    public int SchemaVersion { get; set; }
    public DateTime GeneratedAtUtc { get; set; }
    public DateTime AsOf { get; set; }
    public string Source { get; set; } = ""; // identifies which adapter produced this shape

    public string Greeting { get; set; } = ""; // first name only; empty until the owner is named

    public MobileTrustState Trust { get; set; } = new();
    public MobileFreshness Freshness { get; set; } = new();
    public MobileSnapshotBrief Brief { get; set; } = new();
    public MobileChangeSummary WhatChanged { get; set; } = new();
    public MobileLearnCard LearnPlan { get; set; } = new();
    public MobileSnapshotAction OneAction { get; set; } = new();
    public MobileCaptureSummary Capture { get; set; } = new();
    public MobileSnapshotPrivacyBoundary Privacy { get; set; } = new();
}

public class MobileTrustState
{
    /// <summary>ready | partial | needs_review | stale — the same vocabulary Home already speaks.</summary>
    public string State { get; set; } = "partial";

    public string Label { get; set; } = "Partial";
    public string Reason { get; set; } = "";
    public string NextStepLabel { get; set; } = "";
    public string NextStepHref { get; set; } = "";
}

public class MobileFreshness
{
    public DateTime? LatestTransactionDate { get; set; }
    public int? DaysSinceLatestTransaction { get; set; }
    public string Label { get; set; } = "";
}

public class MobileSnapshotBrief
{
    public string Kicker { get; set; } = "";
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
    public string Tone { get; set; } = "watch";
    public bool IsDoneForToday { get; set; }
    public string DoneNote { get; set; } = "";

    /// <summary>
    /// DoneNote is not copied and stays empty, so callers set it themselves when they need it.
    /// </summary>
    public static MobileSnapshotBrief From(DailyTrustBrief brief) => new()
    {
        Kicker = brief.Kicker,
        Title = brief.Title,
        Body = brief.Body,
        Tone = brief.Tone,
        IsDoneForToday = brief.IsDoneForToday,
    };
}

public class MobileChangeSummary
{
    public string ThisSpanLabel { get; set; } = "";
    public string PriorSpanLabel { get; set; } = "";
    public List<MobileChangeItem> Items { get; set; } = new();
    public string Explainer { get; set; } = "";
    public string WinNote { get; set; } = "";
}

public class MobileChangeItem
{
    public string Kind { get; set; } = "";
    public string Title { get; set; } = "";
    public string Detail { get; set; } = "";
    public string Tone { get; set; } = "watch";
    public string Href { get; set; } = "";
}

public class MobileLearnCard
{
    public string Topic { get; set; } = "";
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
    public string Href { get; set; } = "";
}

public class MobileSnapshotAction
{
    public string Label { get; set; } = "";
    public string Reason { get; set; } = "";
    public string Href { get; set; } = "";
    public string Tone { get; set; } = "watch";
    public MobileActionPolicy Policy { get; set; } = new();
}

/// <summary>
/// Per-action mobile policy. Kept separate from the snapshot's action itself so the shape
/// can grow without rewriting the snapshot contract.
///
/// By default every field the phone has to display is read-only, and any "go do this"
/// target opens on the desktop. The phone shows its policy so the owner can see what the
/// app is allowed to do.
/// </summary>
public class MobileActionPolicy
{
    public string Mode { get; set; } = "view_only"; // view_only | review_on_desktop | light_action_later
    public bool CanMutateOfficialRecord { get; set; }
    public bool RequiresDesktopReview { get; set; }
    public List<string> AllowedMobileActions { get; set; } = new() { "view" };
    public string Explanation { get; set; } = "This phone view is read-only. The desktop is where record changes get confirmed, so the mobile read stays trustworthy.";
    public string DeferredActionNote { get; set; } = "";

    /// <summary>
    /// A null href is treated as empty, which never matches a prefix and so falls through to
    /// view_only.
    /// </summary>
    public static MobileActionPolicy ForHref(string? href)
    {
        href = href ?? "";
        // Research Actions are the only place that may get a light local action
        // (mark-done / snooze); every other surface stays desktop-only.
        if (href.StartsWith("/Actions", StringComparison.OrdinalIgnoreCase))
            return new()
            {
                Mode = "light_action_later",
                CanMutateOfficialRecord = false,
                RequiresDesktopReview = false,
                AllowedMobileActions = new() { "view", "snooze", "mark_done" },
                DeferredActionNote = "Light actions like mark done and snooze belong in a later phase, after encrypted sync earns them.",
            };

        // Any href beginning with one of these prefixes, in any letter case, sends the owner to
        // the desktop to review. Anything else stays plain view_only.
        var reviewPrefixes = new[]
        {
            "/Captured", "/Import", "/MonthlyClose", "/Backup",
            "/DataHealth", "/DataSecurity", "/Setup", "/Business", "/Invoices",
        };
        // Prefix matching means "/ImportHistory" also counts as "/Import"; the prefix list has to
        // stay narrow enough for that.
        var mode = reviewPrefixes.Any(p => href.StartsWith(p, StringComparison.OrdinalIgnoreCase))
            ? "review_on_desktop"
            : "view_only";
        // Whatever the mode, the phone is never allowed to change the official record here, and it
        // only gets the "view" action.
        return new()
        {
            Mode = mode,
            CanMutateOfficialRecord = false,
            RequiresDesktopReview = mode == "review_on_desktop",
            AllowedMobileActions = new() { "view" },
        };
    }
}

public class MobileCaptureSummary
{
    public int InboxCount { get; set; }
    public int PdfCount { get; set; }
    public int ReviewItemCount { get; set; }
    public DateTime? LastCaptureUtc { get; set; }
    public string Status { get; set; } = "clear"; // clear | needs_review

    /// <summary>
    /// The PDF list is flattened to a count, so the snapshot carries no file names or contents.
    /// </summary>
    public static MobileCaptureSummary From(CaptureSummary capture) => new()
    {
        InboxCount = capture.InboxCount,
        PdfCount = capture.Pdfs.Count,
        ReviewItemCount = capture.ReviewItemCount,
        LastCaptureUtc = capture.LastCaptureUtc,
        Status = capture.NeedsReview ? "needs_review" : "clear",
    };
}

/// <summary>
/// An explicit, machine-readable statement of what the snapshot does and does not carry.
/// Checks can assert these booleans without parsing prose, and the phone can show them
/// next to the rest of the state.
/// </summary>
public class MobileSnapshotPrivacyBoundary
{
    public string Summary { get; set; } = "";
    public List<string> IncludedDataClasses { get; set; } = new();
    public bool IncludesRawTransactions { get; set; }
    public bool IncludesAccountLevelBalances { get; set; }
    public bool IncludesAccountNumbers { get; set; }
    public bool IncludesPayeeList { get; set; }
    public bool IntendedForEncryptedSync { get; set; }

    /// <summary>
    /// Every read builds a fresh instance, so a caller that edits its lists cannot change the
    /// default for other snapshots. Each flag must stay false while its data class is absent from
    /// the list.
    /// </summary>
    public static MobileSnapshotPrivacyBoundary Default => new()
    {
        Summary = "This snapshot carries summaries only — no raw transactions, no account numbers, no payee lists. The full picture lives on your desktop.",
        IncludedDataClasses = new()
        {
            "trust_state", "daily_brief", "change_summary", "one_action", "learning_prompt",
            "capture_counts", "greeting_first_name",
        },
        IncludesRawTransactions = false,
        IncludesAccountLevelBalances = false,
        IncludesAccountNumbers = false,
        IncludesPayeeList = false,
        IntendedForEncryptedSync = true,
    };
}
