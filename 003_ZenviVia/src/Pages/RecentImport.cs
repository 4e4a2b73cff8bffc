namespace ZenviVia.Pages;

/// <summary>One receipt in import-log.json as the Overview reads it: when it was imported and
/// whether its commit finished ("committed").</summary>
public sealed class RecentImport
{
    public string? CommitState { get; set; }
    public DateTime ImportedAt { get; set; }
}
