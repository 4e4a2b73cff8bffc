/*
 * Builds the import ledger panel's totals from a sequence of recent imports. It drops in-flight
 * imports, sums the row counts, keeps the newest import time and ranks up to three target labels
 * by how often they appear.
 */
using System.Globalization;
using System.Linq;

namespace ZenviVia.Pages;

/// <summary>Everything the restore/import ledger panel shows about the recent import history: totals and the
/// most frequent import targets.</summary>
public sealed class ImportLedgerSummary
{
    public static readonly ImportLedgerSummary Empty = new();

    public int TotalImports { get; init; }
    public int RowsWritten { get; init; }
    public int RowsSkippedOrRefreshed { get; init; }
    public int RowsUnreadable { get; init; }
    public DateTime? LastImportedAt { get; init; }
    public string TargetMix { get; init; } = "";

    public string LastImportedAtLabel =>
        LastImportedAt is { } at
            ? at.ToLocalTime().ToString("MMM d, yyyy h:mm tt", CultureInfo.InvariantCulture)
            : "Not yet";

    public static ImportLedgerSummary From(IEnumerable<RecentImport> imports)
    {
        // The list is materialized once because it is counted, summed and grouped; if nothing
        // remains, the shared Empty instance with zero totals is returned.
        var all = imports.Where(imported => !imported.IsInFlight).ToList();
        if (all.Count == 0)
        {
            return Empty;
        }

        // Labels differing only by case share one group, keyed by the first spelling seen; equal
        // counts sort alphabetically, so Checking×3, Savings×1, card×1 gives "Checking (3), card
        // (1), Savings (1)".
        var mix = all
            .GroupBy(x => x.TargetLabel, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(g => g.Count())
            .ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
            .Take(3)
            .Select(g => $"{g.Key} ({g.Count():N0})");

        return new ImportLedgerSummary
        {
            TotalImports = all.Count,
            RowsWritten = all.Sum(x => x.RowsWritten),
            RowsSkippedOrRefreshed = all.Sum(x => x.RowsSkipped),
            RowsUnreadable = all.Sum(x => x.RowsUnreadable),
            LastImportedAt = all.Max(x => x.ImportedAt),
            TargetMix = string.Join(", ", mix)
        };
    }
}
