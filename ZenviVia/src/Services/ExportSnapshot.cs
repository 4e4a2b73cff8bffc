/*
 * Immutable records carry an export: header-keyed row tables, per-store manifests with row count,
 * cent sum, byte size and SHA-256 hex, plus warnings.
 */
using System.Collections.Generic;

namespace ZenviVia.Services;

internal sealed record ExportTable(
    IReadOnlyList<string> Headers,
    IReadOnlyList<IReadOnlyDictionary<string, string>> Rows);

internal sealed record ExportStoreManifest(
    string StoreName,
    string SourcePath,
    string Kind,
    IReadOnlyList<string> Headers,
    IReadOnlyList<IReadOnlyDictionary<string, string>> Rows,
    int RowCount,
    long AmountCentsSum,
    long SizeBytes,
    string Sha256Hex);

internal sealed record ExportSnapshot(
    IReadOnlyList<ExportFileSnapshot> Files,
    IReadOnlyList<ExportStoreManifest> StoreManifests,
    IReadOnlyList<string> Warnings)
{
    /// <summary>
    /// Defaults to an empty set with ordinal, case-sensitive matching, so receipt ids differing
    /// only in case stay distinct.
    /// </summary>
    public IReadOnlySet<string> LinkedExpenseReceiptIds { get; init; } = new HashSet<string>(StringComparer.Ordinal);
}
