using System.Security.Cryptography;

namespace ZenviVia.Services;

/// <summary>One file of the data folder, read once so the export is built from exactly these bytes.</summary>
public sealed record ExportFileSnapshot(string RelativePath, string Extension, byte[] Bytes, DateTime LastWriteUtc)
{
    public long SizeBytes => Bytes.LongLength;
    public string Sha256Hex { get; } = Convert.ToHexString(SHA256.HashData(Bytes)).ToLowerInvariant();
    public bool IsCsv => string.Equals(Extension, ".csv", StringComparison.OrdinalIgnoreCase);
}

/// <summary>What the export says about one store: where it came from, its rows, and their checks.</summary>
public sealed record ExportStoreManifest(
    string StoreName,
    string SourcePath,
    string Kind,
    IReadOnlyList<string> Headers,
    IReadOnlyList<IReadOnlyDictionary<string, string>> Rows,
    int RowCount,
    long AmountCentsSum,
    long SizeBytes,
    string Sha256Hex);

/// <summary>The data folder as the export read it: its files, a manifest per store, and what could not be read cleanly.</summary>
public sealed record ExportSnapshot(
    IReadOnlyList<ExportFileSnapshot> Files,
    IReadOnlyList<ExportStoreManifest> StoreManifests,
    IReadOnlyList<string> Warnings)
{
    /// <summary>Expense receipts that belong to the ledger being exported.</summary>
    public IReadOnlySet<string> LinkedExpenseReceiptIds { get; init; } = new HashSet<string>(StringComparer.Ordinal);
}

/// <summary>A table for a workbook sheet: its headers and rows.</summary>
public sealed record ExportTable(IReadOnlyList<string> Headers, IReadOnlyList<IReadOnlyDictionary<string, string>> Rows);

/// <summary>A parsed CSV store: headers and the non-blank rows keyed by header.</summary>
public sealed record CsvTable(IReadOnlyList<string> Headers, IReadOnlyList<IReadOnlyDictionary<string, string>> Rows);

/// <summary>Whether the native SQLite library loaded and round-tripped a row, and which SQLite it is.</summary>
public sealed record SqliteNativeSmokeResult(bool Loaded, string SqliteVersion, string SourceId);

/// <summary>An export built in memory for download, with its counts.</summary>
public sealed record AllDataExportPackage(byte[] Bytes, int StoreCount, int FileCount, int WarningCount);

/// <summary>An export written to the exports folder.</summary>
public sealed record AllDataExportResult(string ZipPath, string FileName, DateTime GeneratedAt, long SizeBytes,
    int StoreCount, int FileCount, int WarningCount);

/// <summary>One export on disk.</summary>
public sealed record AllDataExportInfo(string FileName, string FullPath, DateTime CreatedAt, long SizeBytes);
