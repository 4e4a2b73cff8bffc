using System.Text.Json;
using System.Text.RegularExpressions;

namespace ZenviVia.Services;

/// <summary>
/// Summary for the extension-capture inbox: ledger transactions sourced from the
/// browser extension, plus captured PDFs awaiting import.
/// </summary>
public class CaptureSummary
{
    public int ExtensionTxnCount { get; set; }
    public int UncategorizedCount { get; set; }
    public List<InboxGroupInfo> InboxGroups { get; set; } = new();
    public List<CapturedPdfInfo> Pdfs { get; set; } = new();
    /// <summary>Recent import batches (grouped by source string), newest first.</summary>
    public List<RecentImportBatch> RecentBatches { get; set; } = new();
    /// <summary>UTC instant of the most recent thing captured (most recent batch OR captured-PDF), or null when there is no inbox state at all.</summary>
    public DateTime? LastCaptureUtc { get; set; }
}

/// <summary>A single import batch identified by its source string.</summary>
public class RecentImportBatch
{
    public RecentImportBatch(string label, int count, DateTime? when, string accountName, bool accountMissing)
    {
        Label = label; Count = count; When = when; AccountName = accountName; AccountMissing = accountMissing;
    }

    /// <summary>Short title for the batch, taken from the bank named in the source string.</summary>
    public string Label { get; }
    public int Count { get; }
    /// <summary>UTC time the batch was stamped ("@ yyyy-MM-ddTHH:mm:ssZ"), or null when the source string carried no timestamp (older imports).</summary>
    public DateTime? When { get; }
    public string AccountName { get; }
    public bool AccountMissing { get; }
}

/// <summary>A group of inbox transactions.</summary>
public class InboxGroupInfo
{
    public string GroupKey { get; set; } = "generic";
    public string GroupName { get; set; } = "";
    public List<InboxCaptureEntry> Items { get; set; } = new();
    public int Count => Items.Count;
}

/// <summary>Display info for a captured PDF awaiting import.</summary>
public class CapturedPdfInfo
{
    public CapturedPdfInfo(string fileName, long size, DateTime capturedAt, string? bankName)
    {
        FileName = fileName;
        Size = size;
        CapturedAt = capturedAt;
        BankName = bankName;
    }
    public string FileName { get; }
    public long Size { get; }
    public DateTime CapturedAt { get; }
    public string? BankName { get; }
}

public partial class DataService
{
    /// <summary>
    /// One-spot summary of extension-capture state: ledger transactions tagged as
    /// captured by the browser extension, plus captured PDFs awaiting import.
    /// </summary>
    public CaptureSummary GetCaptureSummary()
    {
        // Capture state belongs to the account holder, so a partner gets an empty summary with no
        // counts, groups or PDFs.
        if (IsRequestScopedToPartner)
            return new CaptureSummary();

        var allTrans = LoadLedgerTransactions();
        var cats = LoadCategories();
        // Null when no category is named "Uncategorized". Then only rows with no category at all
        // count as uncategorized.
        var uncatId = cats.FirstOrDefault(c => string.Equals(c.Name, "Uncategorized", StringComparison.OrdinalIgnoreCase))?.CategoryId;

        var extensionTxns = allTrans.Where(t =>
            t.Source != null && t.Source.StartsWith("extension:", StringComparison.OrdinalIgnoreCase)).ToList();

        var groups = GetInboxTransactionGroups();

        // This counts across the whole ledger, not just extension-sourced rows.
        var uncategorizedCount = allTrans.Count(t =>
            !t.CategoryId.HasValue || (uncatId.HasValue && t.CategoryId.Value == uncatId.Value));

        var pdfs = GetCapturedPdfsLite();

        // Most recent import batches, grouped by source string.
        var recentBatches = extensionTxns
            .GroupBy(t => t.Source!)
            .Select(g =>
            {
                // Transactions sharing one source string form one batch. Account name and
                // missing-account flag come from the batch's first row only.
                var bank = ExtractFromSource(g.Key, "bank");
                return new RecentImportBatch(
                    label: string.IsNullOrWhiteSpace(bank) ? "Bank export" : bank,
                    count: g.Count(),
                    when: ParseImportTime(g.Key),
                    accountName: g.First().AccountName ?? "",
                    accountMissing: g.First().AccountId == 0);
            })
            .OrderByDescending(b => b.When ?? DateTime.MinValue)
            .Take(8)
            .ToList();

        // Last-capture = max of (most recent import batch timestamp, captured-PDF CapturedAt). Null when there is no inbox state at all.
        DateTime? lastCapture = null;
        // Untimed batches don't count toward the last capture. With no timed batches and no PDFs,
        // it stays null.
        var batchTimes = recentBatches.Where(b => b.When.HasValue).Select(b => b.When!.Value).ToList();
        if (batchTimes.Count > 0) lastCapture = batchTimes.Max();
        if (pdfs.Count > 0)
        {
            var pdfMax = pdfs.Max(p => p.CapturedAt.ToUniversalTime());
            if (!lastCapture.HasValue || pdfMax > lastCapture.Value) lastCapture = pdfMax;
        }

        return new CaptureSummary
        {
            ExtensionTxnCount = extensionTxns.Count,
            InboxGroups = groups,
            UncategorizedCount = uncategorizedCount,
            Pdfs = pdfs,
            RecentBatches = recentBatches,
            LastCaptureUtc = lastCapture
        };
    }

    /// <summary>Reads captured PDFs from imports/pdfs, skipping dismissed ones, newest first.</summary>
    private List<CapturedPdfInfo> GetCapturedPdfsLite()
    {
        var dir = Path.Combine(DataFolder, "imports", "pdfs");
        var result = new List<CapturedPdfInfo>();
        if (!Directory.Exists(dir)) return result;
        foreach (var file in Directory.GetFiles(dir, "*.pdf"))
        {
            var fi = new FileInfo(file);
            string? bank = null;
            // The file creation time is the fallback when the metadata has no parseable
            // captured_at.
            var capturedAt = fi.CreationTime;
            bool dismissed = false;
            var metaPath = file + ".meta.json";
            if (File.Exists(metaPath))
            {
                try
                {
                    using var doc = JsonDocument.Parse(File.ReadAllText(metaPath));
                    if (doc.RootElement.TryGetProperty("bank_hostname", out var bEl)) bank = bEl.GetString();
                    // This parse uses the current culture and default styles, so a "Z" value comes
                    // back as local time. Batch times are parsed as UTC instead.
                    if (doc.RootElement.TryGetProperty("captured_at", out var atEl) && DateTime.TryParse(atEl.GetString(), out var parsedAt)) capturedAt = parsedAt;
                    // Only a JSON true hides the PDF. A string "true" or any other value leaves it
                    // listed.
                    if (doc.RootElement.TryGetProperty("dismissed", out var disEl) && disEl.ValueKind == JsonValueKind.True) dismissed = true;
                }
                catch { }
            }
            if (dismissed) continue;
            result.Add(new CapturedPdfInfo(fi.Name, fi.Length, capturedAt, bank));
        }
        return result.OrderByDescending(p => p.CapturedAt).ToList();
    }

    /// <summary>Pulls the "@ yyyy-MM-ddTHH:mm:ssZ" timestamp from a captured-txns source string. Null when absent/unparseable (older imports predate the timestamp).</summary>
    private static DateTime? ParseImportTime(string source)
    {
        if (string.IsNullOrEmpty(source)) return null;
        // Example: "extension:... @ 2024-01-31T09:15:00Z" yields 09:15 UTC. A time with fractional
        // seconds or no Z does not match.
        var m = Regex.Match(source, @"@\s*(\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2}Z)");
        return m.Success && DateTime.TryParse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var t)
            ? t
            : null;
    }
}
