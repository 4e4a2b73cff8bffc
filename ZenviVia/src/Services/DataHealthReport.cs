using System.Collections.Generic;

namespace ZenviVia.Services;

/// <summary>
/// Data-health view — read-only values for the Data surface's "here's what's
/// currently in the data folder and whether it's readable" panel.
///
/// The counts are nullable on purpose: null means "couldn't read the table
/// right now", which the page renders as unreadable rather than a wrong zero.
/// </summary>
public class DataHealthReport
{
    // Set when the data folder couldn't be read right now; null otherwise.
    public string? FolderError { get; set; }

    /// <summary>
    /// These folder-level figures are plain values. Only the table counts below tell unreadable
    /// apart from zero.
    /// </summary>
    public int FileCount { get; set; }
    public long TotalBytes { get; set; }
    public DateTime? LastSaveUtc { get; set; }

    // The backup encryption state as reported; "Off" by default.
    public string EncryptionMode { get; set; } = "Off";
    public bool EncryptionLocked { get; set; }
    public bool EncryptionError { get; set; }

    // One shared rendering for all unreadable-vs-zero counts —
    // null → 'Couldn't read', never 0, and N0 digits for the rest.
    public static string CountLabel(int? count) => count?.ToString("N0") ?? "Couldn't read";

    // Null = the table itself doesn't exist yet / couldn't be probed
    // right now (distinct from a real, readable zero).
    public int? AccountCount { get; set; }
    public int? TransactionCount { get; set; }
    public int? HoldingCount { get; set; }
    public int? DuplicateCandidates { get; set; }
    /// <summary>
    /// Nullable like the other counts, so an unreadable table still shows "Couldn't read" rather
    /// than 0.
    /// </summary>
    public int? DuplicateBusinessMonths { get; set; }
    public int? InvoiceCount { get; set; }

    // True when any one of the counts above couldn't be read.
    public bool HasUnreadableCounts =>
        AccountCount is null || TransactionCount is null || HoldingCount is null
        || DuplicateCandidates is null || DuplicateBusinessMonths is null || InvoiceCount is null;

    public IReadOnlyList<UnreadableTaxOrganizer> UnreadableTaxOrganizers { get; set; }

    // Friendly size string, in one of three tiers so a tiny folder
    // shows bytes instead of a rounded fraction of a kilobyte.
    public string TotalSizeFormatted => FormatBytes(TotalBytes);
    /// <summary>
    /// Uses 1024-based units. 1023 stays "1023 B", 1536 gives "1.5 KB", and 1048576 gives "1 MB"
    /// because the 0.# format drops a trailing .0.
    /// </summary>
    public static string FormatBytes(long b) =>
        b >= 1024 * 1024 ? $"{b / 1024.0 / 1024.0:0.#} MB"
        : b >= 1024 ? $"{b / 1024.0:0.#} KB"
        : $"{b} B";

    public string DataFolder { get; set; } = "";
}
