namespace ZenviVia.Services;

/// <summary>A link or button a shared partial shows: its label, where it goes and its tone ("primary" or plain).</summary>
public sealed class UiActionLink
{
    public string Label { get; set; } = "";
    public string Href { get; set; } = "";
    public string? Tone { get; set; }
}

/// <summary>What the _PageHeader partial shows at the top of a page.</summary>
public sealed class PageHeaderModel
{
    public string? Eyebrow { get; set; }
    public string Title { get; set; } = "";
    public string? Lead { get; set; }
    public bool ShowLightpathScene { get; set; }
}

/// <summary>A message box for the _Notice partial: tone ("good", "watch", "danger"), optional kicker, title, body and links.</summary>
public sealed class NoticeModel
{
    public string Tone { get; set; } = "";
    public string? Kicker { get; set; }
    public string? Title { get; set; }
    public string? Body { get; set; }
    /// <summary>ARIA role, e.g. "alert" for errors; "status" when not set.</summary>
    public string? Role { get; set; }
    public string? CssClass { get; set; }
    public IReadOnlyList<UiActionLink> Actions { get; set; } = Array.Empty<UiActionLink>();
}

/// <summary>What the _EmptyState partial shows where a list has nothing yet.</summary>
public sealed class EmptyStateModel
{
    public string? Icon { get; set; }
    public string Title { get; set; } = "";
    public string? Hint { get; set; }
    public IReadOnlyList<UiActionLink> Actions { get; set; } = Array.Empty<UiActionLink>();
}
