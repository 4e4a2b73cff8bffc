using ZenviVia.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace ZenviVia.Pages;

public class SetupPhase
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Intro { get; set; } = "";
    public List<SetupStep> Steps { get; set; } = new();
    /// <summary>
    /// Counts every step marked done, required or optional, while the required counts below ignore
    /// optional steps.
    /// </summary>
    public int DoneCount => Steps.Count(s => s.Status == "done");
    public int RequiredCount => Steps.Count(s => s.IsRequired);
    public int RequiredDone => Steps.Count(s => s.IsRequired && s.Status == "done");
    /// <summary>
    /// A stage with no required steps is never complete, however many optional steps are done.
    /// </summary>
    public bool IsComplete => RequiredCount > 0 && RequiredDone == RequiredCount;
}

public class SetupStep
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";

    /// <summary>
    /// The "why" behind the step — the benefit the user gets for doing it, in
    /// plain English.
    /// </summary>
    public string WhyThisMatters { get; set; } = "";

    /// <summary>
    /// Which stage the step belongs to.
    /// </summary>
    public string PhaseId { get; set; } = "";
    public bool IsRequired { get; set; }
    public string CurrentState { get; set; } = "";
    /// <summary>
    /// Any value other than done, partial or skipped falls through to the to-do badge and colour.
    /// </summary>
    public string Status { get; set; } = "todo"; // done | partial | todo | skipped

    /// <summary>
    /// Short badge text derived from <see cref="Status"/>.
    /// </summary>
    public string BadgeText => Status switch
    {
        "done" => "✓ Done",
        "partial" => "⏳ In progress",
        "skipped" => "⏭ Optional",
        _ => IsRequired ? "● To do" : "○ Optional"
    };

    /// <summary>
    /// Colour token derived from <see cref="Status"/>.
    /// </summary>
    public string BadgeColor => Status switch
    {
        "done" => "var(--green)",
        "partial" => "var(--amber)",
        "skipped" => "var(--ink-4)",
        _ => IsRequired ? "var(--accent)" : "var(--ink-4)"
    };

    public string Link { get; set; } = "";
    /// <summary>
    /// Defaults keep a step renderable when its data leaves these fields unset.
    /// </summary>
    public string Sharpens { get; set; } = "the picture";
    public string Icon { get; set; } = "•";
}
