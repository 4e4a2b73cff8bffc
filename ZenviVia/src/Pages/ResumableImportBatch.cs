namespace ZenviVia.Pages;

/// <summary>One batch the wizard can resume.</summary>
public sealed record ResumableImportBatch(
    string BatchId,
    string Label,
    DateTime UploadedAtUtc,
    int ReadyCount,
    int FailedCount,
    string PrivateRefreshSiteName,
    bool IsActive);
