using ZenviVia.Services;

namespace ZenviVia.Pages;

/// <summary>One room card on the Overview room guide: what the room is for, where it opens, and
/// the readiness and quiet-fact cues Index attaches to it.</summary>
public sealed class RoomGuideItem
{
    public string Kicker { get; set; } = "";
    public string Name { get; set; } = "";
    public string Body { get; set; } = "";
    public string Href { get; set; } = "/";
    public string CtaLabel { get; set; } = "Open";
    public string Tone { get; set; } = "";
    /// <summary>Ready until Index applies the room's readiness read.</summary>
    public RoomReadiness Readiness { get; set; } = RoomReadiness.Ready();
    public bool IsSuggested { get; set; }
    public string? QuietStatusLabel { get; set; }
    public string? QuietReason { get; set; }
    public string? QuietInspectHref { get; set; }
    public string? QuietInspectLabel { get; set; }
}

/// <summary>The Overview room guide: its heading and the rooms in display order.</summary>
public sealed class RoomGuideModel
{
    public string HeadingId { get; set; } = "";
    public string Eyebrow { get; set; } = "";
    public string Title { get; set; } = "";
    public string Lead { get; set; } = "";
    public IReadOnlyList<RoomGuideItem> Rooms { get; set; } = Array.Empty<RoomGuideItem>();
}
