using System.Security.Cryptography;

namespace ZenviVia.Services;

/// <summary>One file of the data folder, read once so the export is built from exactly these bytes.</summary>
public sealed record ExportFileSnapshot(string RelativePath, string Extension, byte[] Bytes, DateTime LastWriteUtc)
{
    public long SizeBytes => Bytes.LongLength;
    public string Sha256Hex { get; } = Convert.ToHexString(SHA256.HashData(Bytes)).ToLowerInvariant();
    public bool IsCsv => string.Equals(Extension, ".csv", StringComparison.OrdinalIgnoreCase);
}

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
public sealed record AllDataExportInfo(string FileName, string FullPath, DateTime CreatedAt, long SizeBytes)
{
    public string SizeFormatted => BackupService.FormatBytes(SizeBytes);
}
