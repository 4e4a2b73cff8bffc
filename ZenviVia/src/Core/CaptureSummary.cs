/*
 * Data holders for a capture dashboard: counts of captured transactions, inbox groups, captured
 * PDFs and recent import batches. Computed properties combine these lists into the totals that
 * decide whether anything needs review.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZenviVia.Core;

public class CaptureSummary
{
    public int ExtensionTxnCount { get; set; }
    public int UncategorizedCount { get; set; }
    public DateTime? LastCaptureUtc { get; set; }
    public List<InboxGroupInfo> InboxGroups { get; set; } = [];
    /// <summary>
    /// Recomputed on every read by summing each group's Count, so an empty list gives 0.
    /// </summary>
    public int InboxCount { get { return InboxGroups.Sum(delegate(InboxGroupInfo g) { return g.Count; }); } }
    public List<CapturedPdfInfo> Pdfs { get; set; } = [];
    public List<RecentImportBatch> RecentBatches { get; set; } = [];
    /// <summary>
    /// True when any inbox row or any PDF exists. ReviewItemCount adds the same two numbers, so
    /// groups of 3 and 2 plus one PDF give 6.
    /// </summary>
    public bool NeedsReview { get { return InboxCount > 0 || Pdfs.Count > 0; } }
    public int ReviewItemCount { get { return InboxCount + Pdfs.Count; } }
}

public record CapturedPdfInfo(string FileName, long SizeBytes, DateTime CapturedAt, string BankHostname);

public record RecentImportBatch(string Bank, int Count, DateTime? When, string AccountName, bool InInbox);

public class InboxGroupInfo
{
    public string InboxName { get; set; } = "";
    public int Count { get; set; }
    public DateTime EarliestDate { get; set; }
    public DateTime LatestDate { get; set; }
    public List<string> TopPayees { get; set; } = [];
    public string PageTitle { get; set; } = "";
    public string BankAccountId { get; set; } = "";
}
