namespace ZenviVia.Services;

// ---- Value types ----

public class CaptureSummary
{
    public int ExtensionTxnCount { get; set; }
    public int UncategorizedCount { get; set; }
    public DateTime? LastCaptureUtc { get; set; }
    /// <summary>
    /// Recomputed from InboxGroups on every read, so it always agrees with the group list and is
    /// zero when there are none.
    /// </summary>
    public int InboxCount => InboxGroups.Sum(g => g.Count);
    public List<InboxGroupInfo> InboxGroups { get; set; } = new();
    public List<CapturedPdfInfo> Pdfs { get; set; } = new();
    public List<RecentImportBatch> RecentBatches { get; set; } = new();

    /// <summary>True when there are inbox statements or captured PDFs needing review.</summary>
    public bool NeedsReview => InboxCount > 0 || Pdfs.Count > 0;
    /// <summary>Total count of capture-review items — inbox statements plus captured PDFs.</summary>
    public int ReviewItemCount => InboxCount + Pdfs.Count;
}

public record CapturedPdfInfo(string FileName, long SizeBytes, DateTime CapturedAt, string BankHostname);
