using ZenviVia.Core;

namespace ZenviVia.Services;

/// <summary>One fact behind a signal: what it is, its value, where it came from and when.</summary>
public sealed class SignalEvidenceItem
{
    public ProvenanceKind Kind { get; init; }
    public string Label { get; init; } = "";
    public string Value { get; init; } = "";
    public string Source { get; init; } = "";
    public DateTime? AsOf { get; init; }
    public string Href { get; init; } = "";

    public bool HasContent => !string.IsNullOrWhiteSpace(Label) || !string.IsNullOrWhiteSpace(Value);

    /// <summary>"Label: value" (or whichever half there is).</summary>
    public string SummaryText =>
        string.IsNullOrWhiteSpace(Label) ? Value.Trim()
        : string.IsNullOrWhiteSpace(Value) ? Label.Trim()
        : Label.Trim() + ": " + Value.Trim();
}

/// <summary>
/// One thing the app noticed in the household's own data: which room it belongs to, how urgent it is,
/// why it matters, the evidence, the next step, and what makes it go away.
/// </summary>
public sealed class AppSignal
{
    public string Id { get; set; } = "";
    public string Room { get; set; } = "";
    /// <summary>The room that raised the signal (Room may be where it is shown).</summary>
    public string OriginRoom { get; set; } = "";
    public IReadOnlyList<string>? AffectedRooms { get; set; }
    /// <summary>urgent, warn, review or info.</summary>
    public string Severity { get; set; } = "";
    public string Title { get; set; } = "";
    public string Summary { get; set; } = "";
    public string WhyItMatters { get; set; } = "";
    public string Evidence { get; set; } = "";
    public IReadOnlyList<SignalEvidenceItem> EvidenceItems { get; set; } = Array.Empty<SignalEvidenceItem>();
    public string Freshness { get; set; } = "";
    public string NextActionHref { get; set; } = "";
    public string NextActionLabel { get; set; } = "";
    public string Confidence { get; set; } = "";
    public string AutoResolveRule { get; set; } = "";
    public string DismissalKey { get; set; } = "";
    public string DismissalScope { get; set; } = "";
    public string RecurrenceKey { get; set; } = "";
    /// <summary>Where the signal shows: on the overview or only in its room.</summary>
    public string Placement { get; set; } = "";
    public int Rank { get; set; }

    /// <summary>Urgent first, then warn, review and info; anything else last.</summary>
    public int SeverityRank => Severity switch
    {
        "urgent" => 0,
        "warn" => 1,
        "review" => 2,
        "info" => 3,
        _ => 4,
    };
}

/// <summary>Everything the signal layer reads, gathered once by the page that builds the signals.</summary>
public sealed class AppSignalContext
{
    public DateTime AsOf { get; init; } = DateTime.Today;
    public bool PartnerScoped { get; init; }
    public bool UsesActionQueue { get; init; }
    public ActionQueueSlice Queue { get; init; } = new();
    public int TransientActionCount { get; init; }
    public int TransientUrgentCount { get; init; }
    public CaptureSummary Capture { get; init; } = new();
    public DataSanityReport Sanity { get; init; } = new();
    public TransactionReviewReport? TransactionReview { get; init; }
    public IReadOnlyList<BudgetStatus> BudgetAlerts { get; init; } = Array.Empty<BudgetStatus>();
    public bool RetirementConfigured { get; init; }
    public string? RetirementUnavailableReason { get; init; }
    public decimal RetirementAssets { get; init; }
    public HouseholdBasicsSnapshot HouseholdBasics { get; init; } = new();

    /// <summary>The open action-queue items, most pressing first.</summary>
    public IEnumerable<ActionQueueItem> OpenQueueItems => Queue.Urgent.Concat(Queue.ThisWeek).Concat(Queue.Later);
}

/// <summary>One card of the signal digest.</summary>
public sealed class SignalDigestItem
{
    public string Room { get; init; } = "";
    public string Tone { get; init; } = "";
    public string Title { get; init; } = "";
    public string Body { get; init; } = "";
    public string WhyItMatters { get; init; } = "";
    public string Evidence { get; init; } = "";
    public IReadOnlyList<SignalEvidenceItem> EvidenceItems { get; init; } = Array.Empty<SignalEvidenceItem>();
    public string CrossRoomImpact { get; init; } = "";
    public string EvidenceQuality { get; init; } = "";
    public string NextActionHref { get; init; } = "";
    public string NextActionLabel { get; init; } = "";
    public string AutoResolveRule { get; init; } = "";
    public string DismissalKey { get; init; } = "";
    public string DismissalScope { get; init; } = "";
    public string RecurrenceKey { get; init; } = "";
}

/// <summary>The "Start here" digest the overview shows.</summary>
public sealed class SignalDigestModel
{
    public string HeadingId { get; init; } = "";
    public string Eyebrow { get; init; } = "";
    public string Title { get; init; } = "";
    public string Lead { get; init; } = "";
    public IReadOnlyList<SignalDigestItem> Items { get; init; } = Array.Empty<SignalDigestItem>();
    public bool IsNarrated { get; init; }
    public HouseViewModel? House { get; init; }
    /// <summary>What the user snoozed or dismissed, attached by the page after the digest is built.</summary>
    public SignalDismissalSummary? HiddenSignals { get; set; }

    public bool HasItems => Items.Count > 0;
}

/// <summary>How ready a room is, from its highest-ranked signal.</summary>
public sealed class RoomReadiness
{
    public string Room { get; init; } = "";
    public string Tone { get; init; } = "";
    public string Title { get; init; } = "";
    public string NextActionHref { get; init; } = "";
    public string NextActionLabel { get; init; } = "";
    public int SignalCount { get; init; }

    public bool HasSignal => SignalCount > 0;

    /// <summary>The top signal's title, with how many more signals touch the room.</summary>
    public string StatusDetail => SignalCount > 1
        ? $"{Title} (+{SignalCount - 1:N0} more)"
        : Title;

    /// <summary>A room no signal touches: nothing to do there.</summary>
    public static RoomReadiness Ready() => new();

    public static RoomReadiness FromSignal(AppSignal top, int count) => new()
    {
        Room = top.Room,
        Tone = top.Severity,
        Title = top.Title,
        NextActionHref = top.NextActionHref,
        NextActionLabel = top.NextActionLabel,
        SignalCount = count,
    };
}
