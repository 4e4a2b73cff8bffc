/*
 * Packages the user's data folder into one zip that holds the same data in several forms.
 * BuildSnapshot walks the folder without following links and keeps the paths that ShouldInclude
 * accepts. It reads each kept file into memory and records one manifest entry per file, parsing
 * CSV files into header and row tables. BuildExportPackage loads those bytes and rows into a
 * private in-memory SQLite database, models the invoice, business and expense-receipt stores as
 * relational tables, and has WriteZip read all of it back out as zip entries and an XLSX workbook.
 * CreateExport and BuildPackageForDownload wrap the build in a generation check under the data
 * write lease, so a result is only accepted once the folder is confirmed unchanged.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using ClosedXML.Excel;
using CsvHelper;
using CsvHelper.Configuration;
using Dapper;
using ZenviVia.Core;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using SQLitePCL;

namespace ZenviVia.Services;

/// <summary>
/// Builds the all-data export as a zip: exact copies of the CSV stores, relational CSV modeled
/// through a transient in-memory SQLite database, the other data files, invoice attachments and
/// expense receipts, a multi-sheet XLSX workbook and a manifest with row counts and hashes.
/// </summary>
public sealed class AllDataExportService
{
    /// <summary>
    /// The zip MIME type that goes with the bytes of an export.
    /// </summary>
    public const string ExportContentType = "application/zip";
    /// <summary>
    /// Indented so manifest.json is readable, and also used for each row_json value; the web
    /// defaults camel-case the properties of records such as the nested smoke result, while
    /// dictionary rows keep their CSV header keys as written.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    // Top-level folders that are application work product or backups, not user financial data.
    private static readonly string[] ExcludedRootFolders = { "backups", "exports", "decrypted-export", "_staging" };
    // Files that must never appear in a user-facing export.
    private static readonly HashSet<string> ExcludedFileNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "activation.dat", "app-password.dat", "cf-access.dat", "cf-access.json", "data-encryption.json",
        "device.json", "glide-key.dat", "legal-acceptance.dat", "license.dat", "license.json",
        "schema-state.json", "schema-v1-migration.json"
    };
    // Extensions counted as user data files worth exporting (everything else is left out by design).
    private static readonly HashSet<string> IncludedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".csv", ".json", ".md", ".txt", ".pdf", ".png", ".jpg", ".jpeg", ".webp", ".gif", ".heic",
        ".docx", ".xlsx", ".eml"
    };

    /// <summary>
    /// _data supplies the data folder path, file reads, the generation and write-lease protocol and
    /// the CSV helpers; _invoices supplies the invoice store that is modeled into the invoice
    /// tables.
    /// </summary>
    private readonly DataService _data;
    private readonly InvoiceService _invoices;
    private readonly ILogger<AllDataExportService> _log;

    public AllDataExportService(DataService data, InvoiceService invoices, ILogger<AllDataExportService> log)
    {
        _data = data;
        _invoices = invoices;
        _log = log;
    }

    /// <summary>Folder under the data folder where exports are kept.</summary>
    public string ExportDirectory => Path.Combine(_data.DataFolder, "exports");

    /// <summary>
    /// Builds one export and writes it to the export folder once the data folder is confirmed
    /// unchanged. A file that cannot be read is skipped with a warning; a refused read stops the export.
    /// </summary>
    public AllDataExportResult CreateExport(DateTime? now = null)
    {
        // A caller-supplied time fixes the timestamp in both the file name and the result; local
        // time is used here, while the manifest and README take their own UTC timestamps later in
        // the build.
        var generatedAt = now ?? DateTime.Now;
        // Example name: brimemex-all-data-20240131-142501-1a2b3c4d.zip. The prefix and the .zip
        // ending are exactly what IsExportFileName requires, so changing either hides exports from
        // ListExports.
        var fileName = $"brimemex-all-data-{generatedAt:yyyyMMdd-HHmmss}-{Guid.NewGuid().ToString("N")[..8]}.zip";
        // The final name is only reached through a move, so a partly written zip never carries the
        // .zip ending that ListExports enumerates and IsExportFileName accepts.
        var fullPath = Path.Combine(ExportDirectory, fileName);
        // The .tmp sibling sits in the same folder, so the move below stays within one directory.
        var tempZip = fullPath + ".tmp";
        // The write runs inside the confirmation callback: it happens only after the folder is
        // confirmed unchanged and while the write lease is still held, so an attempt that gets
        // rebuilt never leaves a file behind.
        var package = BuildOneVersionOfTheFolder(built =>
        {
            // Created on first use, so the export folder need not exist until something is saved;
            // ListExports treats a missing folder as no exports.
            Directory.CreateDirectory(ExportDirectory);
            try
            {
                File.WriteAllBytes(tempZip, built.Bytes);
                // Overwrite replaces a same-named file; the random eight-hex suffix makes a clash
                // unlikely even for two exports in the same second.
                File.Move(tempZip, fullPath, overwrite: true);
            }
            catch
            {
                // A failed write or move tries to remove the partial temp file, then rethrows so
                // the failure reaches the caller of CreateExport through
                // BuildOneVersionOfTheFolder.
                TryDelete(tempZip);
                throw;
            }
        });
        // The size is read back from the file on disk after the move, which gives the byte length
        // of the zip that was written.
        var info = new FileInfo(fullPath);
        _log.LogInformation("All-data export wrote {File} ({Size} bytes, {Stores} stores, {Files} files)",
            fileName, info.Length, package.StoreCount, package.FileCount);
        return new AllDataExportResult(fullPath, fileName, generatedAt, info.Length,
            package.StoreCount, package.FileCount, package.WarningCount);
    }

    /// <summary>
    /// Builds one export for an immediate download, under the same guarantee as
    /// <see cref="CreateExport"/>: the folder is not changed while the export reads it.
    /// </summary>
    public AllDataExportPackage BuildPackageForDownload() =>
        BuildOneVersionOfTheFolder(null);

    /// <summary>
    /// Optimistic read: capture the folder's generation, build the whole package without a lock,
    /// then take the write lease and ask whether the folder changed since the capture. A folder
    /// replaced once triggers one rebuild, a second replacement throws, and an unfinished restore
    /// throws at once. Any other change value is accepted. Holding the lease through both the check
    /// and the callback keeps writers out between confirmation and persistence.
    /// </summary>
    private AllDataExportPackage BuildOneVersionOfTheFolder(Action<AllDataExportPackage>? onConfirmed)
    {
        // The loop has no condition, but the second attempt either returns or throws, so at most
        // two builds run.
        for (var attempt = 1; ; attempt++)
        {
            // Captured before any read, so any change made while the build reads the folder shows
            // up in the check afterwards.
            var generation = _data.CaptureDataFolderGeneration();
            // The build runs without the lease; writers may run at the same time and are caught by
            // the check below.
            var package = BuildExportPackage();
            // The lease is released when this block exits, including when the check or the
            // callback throws.
            using (_data.AcquireDataWriteLease(null))
            {
                var change = _data.DataFolderChangedSince(generation);
                if (change == DataFolderChange.RestoreDidNotFinish)
                {
                    throw new IncompleteRestoreWriteRefusedException();
                }
                if (change == DataFolderChange.Replaced)
                {
                    if (attempt >= 2)
                    {
                        throw DataFolderChangedDuringBuildException.ReplacedTwice();
                    }
                    _log.LogInformation("All-data export rebuilding: the data folder was replaced while it was read");
                    continue;
                }

                // For CreateExport this writes the zip file while the lease is still held; for a
                // download the callback is null and the package is only returned.
                onConfirmed?.Invoke(package);
                return package;
            }
        }
    }

    /// <summary>
    /// Builds one package without the generation check; callers that need a consistent folder go
    /// through BuildOneVersionOfTheFolder. The order of steps matters: export_flat_files must be
    /// filled before export_flat_csv_rows because of the foreign key between them. WriteZip then
    /// reads both the flat tables and the modeled tables back from the same connection.
    /// </summary>
    public AllDataExportPackage BuildExportPackage()
    {
        var snapshot = BuildSnapshot();
        // The in-memory database exists only while this connection is open; disposing it at the
        // end of the method discards every table.
        using var db = OpenTransientDatabase();
        CreateSchema(db);
        PopulateFlatFiles(db, snapshot.Files);
        PopulateFlatCsvRows(db, snapshot.StoreManifests);
        // The business and invoice tables are read through _data and _invoices at this point, not
        // from the snapshot bytes; the expense-receipt tables are parsed from the snapshot.
        PopulateBusinessSchema(db);
        PopulateInvoiceSchema(db);
        PopulateExpenseReceiptSchema(db, snapshot);

        // leaveOpen keeps the MemoryStream usable after the archive is disposed; disposing the
        // archive is what finishes the zip, so ToArray must come after the inner using block.
        using var stream = new MemoryStream();
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
        {
            WriteZip(db, snapshot, zip);
        }

        // StoreCount and FileCount are equal, because BuildSnapshot adds exactly one manifest
        // entry for every file it keeps.
        return new AllDataExportPackage(
            stream.ToArray(),
            snapshot.StoreManifests.Count,
            snapshot.Files.Count,
            snapshot.Warnings.Count);
    }

    /// <summary>The bytes of one export in the export folder; null when the name is no export's or the file is gone.</summary>
    public byte[]? ReadBytes(string fileName)
    {
        // The name is checked before any path is built, so a name with separators or '..' never
        // reaches Path.Combine.
        if (!IsExportFileName(fileName)) return null;
        var path = Path.Combine(ExportDirectory, fileName);
        // A file that is gone returns null instead of throwing, the same answer a rejected name
        // gets.
        return File.Exists(path) ? File.ReadAllBytes(path) : null;
    }

    public IReadOnlyList<AllDataExportInfo> ListExports()
    {
        // No export folder means nothing has been saved yet; an empty list is returned instead of
        // an enumeration error.
        if (!Directory.Exists(ExportDirectory))
        {
            return Array.Empty<AllDataExportInfo>();
        }

        // Any other .zip in the folder that lacks the export prefix is filtered out; the remaining
        // exports are listed newest first by last write time.
        return Directory.EnumerateFiles(ExportDirectory, "*.zip")
            .Where(f => IsExportFileName(Path.GetFileName(f)))
            .Select(f => new FileInfo(f))
            .OrderByDescending(f => f.LastWriteTime)
            .Select(f => new AllDataExportInfo(f.Name, f.FullName, f.LastWriteTime, f.Length))
            .ToList();
    }

    /// <summary>
    /// Decides whether a name refers to a saved export. A name with the export prefix and a '.ZIP'
    /// ending passes, since the ending is compared ignoring case while the prefix is compared
    /// exactly. A name with a separator fails, as does one such as 'x..y.zip' that contains '..'
    /// anywhere.
    /// </summary>
    public static bool IsExportFileName(string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
        {
            return false;
        }
        // Checked in addition to the explicit separator and '..' tests below.
        if (!BackupService.IsPlainFileName(fileName))
        {
            return false;
        }
        if (fileName.Contains('/') || fileName.Contains('\\') || fileName.Contains(".."))
        {
            return false;
        }
        return fileName.StartsWith("brimemex-all-data-", StringComparison.Ordinal)
            && fileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Opens its own throwaway in-memory connection, writes one row and reads it back, and reports
    /// whether the same text came back, together with the engine's version and source id. WriteZip
    /// runs it once per build and records the result in the README, manifest.json and the manifest
    /// table.
    /// </summary>
    public static SqliteNativeSmokeResult RunNativeLoadSmoke()
    {
        // Registers the native SQLite provider before the first connection opens.
        EnsureSqliteInitialized();
        using var conn = new SqliteConnection("Data Source=:memory:");
        conn.Open();
        conn.Execute("PRAGMA foreign_keys = ON;");
        conn.Execute("CREATE TABLE smoke (id INTEGER PRIMARY KEY, value TEXT NOT NULL);");
        conn.Execute("INSERT INTO smoke (value) VALUES (@value);", new { value = "sqlite3mc-load-ok" });
        // The id is 1 because the table is new and an INTEGER PRIMARY KEY gives the first inserted
        // row the value 1.
        var value = conn.ExecuteScalar<string>("SELECT value FROM smoke WHERE id = 1;");
        // Falls back to an empty string so the result never carries a null version or source id.
        var version = conn.ExecuteScalar<string>("SELECT sqlite_version();") ?? "";
        var source = conn.ExecuteScalar<string>("SELECT sqlite_source_id();") ?? "";
        return new SqliteNativeSmokeResult(value == "sqlite3mc-load-ok", version, source);
    }

    /// <summary>
    /// Reads every included file into memory once and derives the manifest entries from those
    /// bytes, so later stages work from this snapshot rather than from the disk. Any read failure
    /// other than a refused read becomes a warning. The warnings list is shared with TryParseCsv
    /// and the receipt checks, and it ends up in the README, manifest.json and csv/_warnings.csv.
    /// </summary>
    private ExportSnapshot BuildSnapshot()
    {
        var files = new List<ExportFileSnapshot>();
        var manifests = new List<ExportStoreManifest>();
        var warnings = new List<string>();

        // With no data folder the snapshot is empty, and the build goes on with no files.
        if (!Directory.Exists(_data.DataFolder))
        {
            return new ExportSnapshot(files, manifests, warnings);
        }

        // The walk's callback fills this list as a side effect, so it is only complete once ToList
        // has run through the whole walk.
        var linksLeftOut = new List<string>();
        // Case-insensitive ordering gives files, manifest entries and zip entries the same order
        // on every run over the same folder contents.
        var filePaths = FilesNotFollowingLinks(linksLeftOut)
            .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Skipped links are reported in sorted order ahead of any read warnings.
        foreach (var link in linksLeftOut.Order(StringComparer.OrdinalIgnoreCase))
        {
            warnings.Add(link + ": a link to another location, which the export does not follow; what it points to is not in this export.");
        }
        foreach (var fullPath in filePaths)
        {
            // Relative paths use forward slashes and no leading slash: 'imports\bank.csv' becomes
            // 'imports/bank.csv'. That form is the key used by ShouldInclude, the flat-files table
            // and the zip entry names.
            var relativePath = NormalizeRelativePath(Path.GetRelativePath(_data.DataFolder, fullPath));
            if (!ShouldInclude(relativePath))
            {
                continue;
            }

            byte[] bytes;
            try
            {
                // A file that disappears between enumeration and read comes back empty rather
                // than throwing. Whatever it returns is exported as it stands.
                bytes = _data.ReadDataBytes(relativePath);
            }
            catch (DataFileReadRefusedException)
            {
                // A refused read stops the export instead of leaving the file out.
                throw;
            }
            catch (Exception ex)
            {
                // Only the exception's type name goes into the warning, not its message; the file
                // is left out and the loop continues.
                warnings.Add(relativePath + ": could not be read (" + ex.GetType().Name + ").");
                continue;
            }

            // The last write time is read from disk separately from the bytes that were read
            // above.
            var snapshot = new ExportFileSnapshot(
                relativePath,
                Path.GetExtension(relativePath),
                bytes,
                new FileInfo(fullPath).LastWriteTimeUtc);
            files.Add(snapshot);

            // Each kept file gets exactly one manifest entry, as a parsed CSV, an attachment or a
            // raw file, in that order of checks; a CSV under invoice-attachments/ is therefore
            // treated as CSV.
            if (snapshot.IsCsv)
            {
                // A CSV that fails to parse comes back null and still gets a 'csv' entry, with no
                // headers, zero rows and a zero amount sum; its exact bytes are still exported.
                var table = TryParseCsv(snapshot, warnings);
                // Store names come from the path, for example 'imports/bank-feed.csv' becomes
                // 'imports_bank_feed'. The amount sum adds every money-like cell in cents across
                // all parsed rows.
                manifests.Add(new ExportStoreManifest(
                    StoreName: StoreNameFromPath(snapshot.RelativePath),
                    SourcePath: snapshot.RelativePath,
                    Kind: "csv",
                    Headers: table?.Headers ?? Array.Empty<string>(),
                    Rows: table?.Rows ?? Array.Empty<IReadOnlyDictionary<string, string>>(),
                    RowCount: table?.Rows.Count ?? 0,
                    AmountCentsSum: SumLikelyMoneyCents(table?.Rows ?? Array.Empty<IReadOnlyDictionary<string, string>>()),
                    SizeBytes: snapshot.SizeBytes,
                    Sha256Hex: snapshot.Sha256Hex));
            }
            else if (relativePath.StartsWith("invoice-attachments/", StringComparison.OrdinalIgnoreCase))
            {
                // An attachment counts as one row and carries no amount; files in the
                // expense-receipts subfolder get their own store name, separate from other invoice
                // attachments.
                manifests.Add(new ExportStoreManifest(
                    StoreName: relativePath.StartsWith("invoice-attachments/expense-receipts/", StringComparison.OrdinalIgnoreCase)
                        ? "expense_receipt_file" : "invoice_attachment_file",
                    SourcePath: snapshot.RelativePath,
                    Kind: "attachment",
                    Headers: Array.Empty<string>(),
                    Rows: Array.Empty<IReadOnlyDictionary<string, string>>(),
                    RowCount: 1,
                    AmountCentsSum: 0,
                    SizeBytes: snapshot.SizeBytes,
                    Sha256Hex: snapshot.Sha256Hex));
            }
            else
            {
                // Every other kept file is recorded as a single raw row with no headers and no
                // amount.
                manifests.Add(new ExportStoreManifest(
                    StoreName: StoreNameFromPath(snapshot.RelativePath),
                    SourcePath: snapshot.RelativePath,
                    Kind: "raw",
                    Headers: Array.Empty<string>(),
                    Rows: Array.Empty<IReadOnlyDictionary<string, string>>(),
                    RowCount: 1,
                    AmountCentsSum: 0,
                    SizeBytes: snapshot.SizeBytes,
                    Sha256Hex: snapshot.Sha256Hex));
            }
        }

        // Runs after the loop because each receipt's stored file has to be looked up in the
        // complete file list.
        ValidateExpenseReceiptSnapshot(files, warnings);
        // Compared ordinally, so receipt ids match case-sensitively here, unlike the
        // case-insensitive path comparisons elsewhere in this class.
        var linkedReceiptIds = new HashSet<string>(StringComparer.Ordinal);
        // The receipts are read through _data rather than from the snapshot bytes; a JSON or
        // data-format failure adds a warning instead of stopping the export.
        try { foreach (var receipt in _data.LoadExpenseReceipts()) if (_data.ExpenseReceiptBelongsToCurrentLedger(receipt)) linkedReceiptIds.Add(receipt.Id); }
        catch (Exception ex) when (ex is InvalidDataException or JsonException)
        { warnings.Add("Receipt identities could not be reconciled. No modeled receipt row is claimed linked to the current ledger; original files are retained."); }

        // The linked ids travel with the snapshot so PopulateExpenseReceiptSchema can set
        // linked_to_current_ledger without reading again.
        return new ExportSnapshot(files, manifests, warnings) { LinkedExpenseReceiptIds = linkedReceiptIds };
    }

    /// <summary>
    /// The order of tests matters: the exclusions for empty paths, '..', excluded root folders,
    /// excluded names and .dat files run before the folder-wide inclusions, so a .dat or excluded
    /// file inside imports/ or invoice-attachments/ is still left out. For example,
    /// 'exports/old.zip' fails at the root test, 'imports/statement.ofx' passes through imports/,
    /// and 'notes.xml' fails the extension list.
    /// </summary>
    private static bool ShouldInclude(string relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath))
        {
            return false;
        }
        // '..' anywhere fails, even inside a single name such as 'a..b.csv'.
        if (relativePath.Contains("..", StringComparison.Ordinal))
        {
            return false;
        }

        // Backslashes are turned into slashes so the same test also works for paths passed in
        // through IsUserDataFile.
        var normalized = relativePath.Replace('\\', '/');
        var firstSegment = normalized.IndexOf('/');
        // A file directly in the data folder has no slash, so its whole name is compared with the
        // root folder list; a top-level file named 'backups' is excluded like the folder.
        var root = firstSegment < 0 ? normalized : normalized[..firstSegment];
        if (ExcludedRootFolders.Contains(root, StringComparer.OrdinalIgnoreCase))
        {
            return false;
        }

        // Excluded names match at any depth, not only at the top level.
        var fileName = Path.GetFileName(normalized);
        if (ExcludedFileNames.Contains(fileName))
        {
            return false;
        }

        var ext = Path.GetExtension(fileName);
        // Binary secrets and encrypted blobs are never included.
        if (ext.Equals(".dat", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Invoice attachments are user data even when the file has an unfamiliar or no extension.
        if (normalized.StartsWith("invoice-attachments/", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Imported source documents are included whatever their extension.
        if (normalized.StartsWith("imports/", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // The extension compare ignores case; a name with no extension gives an empty string and
        // is left out unless one of the two folders above accepted it.
        return IncludedExtensions.Contains(ext);
    }

    /// <summary>Relative paths of links the export does not follow although they would hold exported data, with nothing on disk changed.</summary>
    public IReadOnlyList<string> LinksTheExportLeavesOut()
    {
        // Without a data folder there is nothing to walk and nothing to report.
        if (!Directory.Exists(_data.DataFolder))
        {
            return Array.Empty<string>();
        }

        var leftOut = new List<string>();
        foreach (var unused in FilesNotFollowingLinks(leftOut))
        {
            // Consumed fully so the links and folders that are solely links get recorded too.
        }
        // Sorted the same way BuildSnapshot orders its link warnings.
        leftOut.Sort(StringComparer.OrdinalIgnoreCase);
        return leftOut;
    }

    /// <summary>
    /// The callback receives each link entry the walk reports; only links sitting where the export
    /// would have picked up their target are recorded, so a link inside backups/ is passed over
    /// without a warning.
    /// </summary>
    private IEnumerable<string> FilesNotFollowingLinks(List<string> linksLeftOut) =>
        DataFolderWalk.FilesNotFollowingLinks(_data.DataFolder, link =>
        {
            var relativePath = NormalizeRelativePath(Path.GetRelativePath(_data.DataFolder, link.FullName));
            // Whether the link counts as a folder comes from the link entry's own attributes.
            if (LinkWouldHoldExportedData(relativePath, (link.Attributes & FileAttributes.Directory) != 0))
            {
                linksLeftOut.Add(relativePath);
            }
        });

    /// <summary>Whether a link sits where the export would have picked up its target.</summary>
    private static bool LinkWouldHoldExportedData(string relativePath, bool isFolder)
    {
        // A file link is judged exactly as a file at that path would be.
        if (!isFolder)
        {
            return ShouldInclude(relativePath);
        }

        // A folder link is judged only by its top-level segment, since any file beneath it could
        // qualify: 'imports/scans' counts, 'backups/old' does not.
        if (string.IsNullOrWhiteSpace(relativePath) || relativePath.Contains("..", StringComparison.Ordinal))
        {
            return false;
        }

        var segment = relativePath.IndexOf('/');
        var root = segment < 0 ? relativePath : relativePath[..segment];
        return !ExcludedRootFolders.Contains(root, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Whether a data-folder file belongs in the export — the same test the writer uses, for other callers.</summary>
    public static bool IsUserDataFile(string relativePath) => ShouldInclude(relativePath);

    /// <summary>
    /// A memory-mode connection with a private cache gives a database that no other connection can
    /// see; it lives only as long as this connection.
    /// </summary>
    private SqliteConnection OpenTransientDatabase()
    {
        EnsureSqliteInitialized();
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = ":memory:",
            Mode = SqliteOpenMode.Memory,
            Cache = SqliteCacheMode.Private,
        };
        var connection = new SqliteConnection(builder.ToString());
        connection.Open();
        connection.Execute("PRAGMA foreign_keys = ON;");
        return connection;
    }

    /// <summary>
    /// Both paths that open a connection call this first.
    /// </summary>
    private static void EnsureSqliteInitialized() => Batteries_V2.Init();

    /// <summary>
    /// The flat tables hold every file and every parsed CSV row; the rest are the modeled tables
    /// named in ModeledTableNames. Amounts are stored as integer cents in *_cents columns, which
    /// ReadSqliteTable and SumCentsColumns find by that suffix. Quantities and percentages are
    /// stored as TEXT so they keep their decimal digits. invoices references recurring_templates,
    /// which is created later in the script; SQLite accepts this because references are checked
    /// when rows are written, not when tables are created.
    /// </summary>
    private static void CreateSchema(SqliteConnection connection)
    {
        connection.Execute("""
CREATE TABLE export_flat_files (
    path TEXT PRIMARY KEY,
    extension TEXT NOT NULL,
    size_bytes INTEGER NOT NULL,
    sha256_hex TEXT NOT NULL,
    last_write_utc TEXT NOT NULL,
    content BLOB NOT NULL
);

CREATE TABLE export_flat_csv_rows (
    file_path TEXT NOT NULL REFERENCES export_flat_files(path) ON DELETE CASCADE,
    row_number INTEGER NOT NULL,
    row_json TEXT NOT NULL,
    PRIMARY KEY (file_path, row_number)
);

CREATE TABLE export_warnings (
    id INTEGER PRIMARY KEY,
    message TEXT NOT NULL
);

CREATE TABLE clients (
    id TEXT PRIMARY KEY,
    name TEXT NOT NULL,
    name_key TEXT NOT NULL,
    details TEXT NOT NULL DEFAULT '',
    email TEXT NOT NULL DEFAULT '',
    imported_notes TEXT NOT NULL DEFAULT '',
    created_at_utc TEXT NOT NULL,
    updated_at_utc TEXT NOT NULL,
    CHECK (length(name) > 0)
);
CREATE UNIQUE INDEX ux_clients_name_key ON clients(name_key);

CREATE TABLE invoices (
    id TEXT PRIMARY KEY,
    kind TEXT NOT NULL,
    number INTEGER NOT NULL,
    client_id TEXT NOT NULL REFERENCES clients(id) ON DELETE RESTRICT,
    client_name_snapshot TEXT NOT NULL DEFAULT '',
    client_details_snapshot TEXT NOT NULL DEFAULT '',
    issue_date TEXT NOT NULL,
    due_date TEXT,
    reference TEXT NOT NULL DEFAULT '',
    terms TEXT NOT NULL DEFAULT '',
    status TEXT NOT NULL,
    paid_date TEXT,
    tax_label TEXT NOT NULL DEFAULT 'Tax',
    tax_rate_pct TEXT NOT NULL DEFAULT '0',
    notes TEXT NOT NULL DEFAULT '',
    imported_history_notes TEXT,
    created_at_utc TEXT NOT NULL,
    recurring_template_id TEXT REFERENCES recurring_templates(id) ON DELETE SET NULL,
    recurring_issue_date TEXT,
    converted_to_invoice_id TEXT REFERENCES invoices(id) ON DELETE SET NULL,
    linked_transaction_id INTEGER,
    CHECK (kind IN ('Invoice','Estimate')),
    CHECK (number > 0)
);
CREATE UNIQUE INDEX ux_invoices_kind_number ON invoices(kind, number);
CREATE INDEX ix_invoices_client ON invoices(client_id);
CREATE INDEX ix_invoices_status ON invoices(kind, status);

CREATE TABLE invoice_line_items (
    id INTEGER PRIMARY KEY,
    invoice_id TEXT NOT NULL REFERENCES invoices(id) ON DELETE CASCADE,
    line_order INTEGER NOT NULL,
    item_name TEXT NOT NULL DEFAULT '',
    description TEXT NOT NULL DEFAULT '',
    quantity TEXT NOT NULL DEFAULT '1',
    rate_cents INTEGER NOT NULL DEFAULT 0
);
CREATE INDEX ix_line_items_invoice ON invoice_line_items(invoice_id, line_order);

CREATE TABLE invoice_payments (
    id TEXT PRIMARY KEY,
    invoice_id TEXT NOT NULL REFERENCES invoices(id) ON DELETE CASCADE,
    amount_cents INTEGER NOT NULL,
    paid_on TEXT NOT NULL,
    note TEXT NOT NULL DEFAULT '',
    -- The bank deposit that settled THIS payment, when it has been matched. Nullable: an
    -- unmatched payment is a normal state, not missing data. Without this column the modeled
    -- export silently dropped the match — raw-files/invoices.json still carried it, so nothing
    -- was destroyed, but a consumer of csv/sqlite/invoice_payments.csv could not reconstruct
    -- which deposit settled which payment. A modeled view that omits a field is a wrong answer,
    -- not a smaller one.
    linked_transaction_id INTEGER,
    CHECK (amount_cents > 0)
);
CREATE INDEX ix_payments_invoice ON invoice_payments(invoice_id);

CREATE TABLE expense_receipt_bindings (
    receipt_id TEXT PRIMARY KEY, transaction_id INTEGER NOT NULL, transaction_revision TEXT NOT NULL
);
CREATE TABLE expense_receipts (
    id TEXT PRIMARY KEY, transaction_id INTEGER NOT NULL, original_file_name TEXT NOT NULL,
    content_type TEXT NOT NULL, size_bytes INTEGER NOT NULL, sha256 TEXT NOT NULL,
    created_at_utc TEXT NOT NULL, state TEXT NOT NULL, replaces_id TEXT NOT NULL,
    transaction_revision TEXT NOT NULL, fingerprint TEXT NOT NULL, stored_filename TEXT NOT NULL,
    linked_to_current_ledger INTEGER NOT NULL
);
CREATE TABLE invoice_attachments (
    id TEXT PRIMARY KEY,
    invoice_id TEXT NOT NULL REFERENCES invoices(id) ON DELETE CASCADE,
    original_filename TEXT NOT NULL,
    stored_filename TEXT NOT NULL,
    content_type TEXT NOT NULL DEFAULT 'application/octet-stream',
    size_bytes INTEGER NOT NULL,
    uploaded_at_utc TEXT NOT NULL
);
CREATE INDEX ix_attachments_invoice ON invoice_attachments(invoice_id);

CREATE TABLE recurring_templates (
    id TEXT PRIMARY KEY,
    source_invoice_id TEXT REFERENCES invoices(id) ON DELETE SET NULL,
    name TEXT NOT NULL DEFAULT 'Recurring invoice',
    cadence TEXT NOT NULL DEFAULT 'Monthly',
    start_date TEXT NOT NULL,
    next_issue_date TEXT NOT NULL,
    due_in_days INTEGER NOT NULL DEFAULT 14,
    is_paused INTEGER NOT NULL DEFAULT 0,
    client_id TEXT REFERENCES clients(id) ON DELETE SET NULL,
    client_name_snapshot TEXT NOT NULL DEFAULT '',
    client_details_snapshot TEXT NOT NULL DEFAULT '',
    tax_label TEXT NOT NULL DEFAULT 'Tax',
    tax_rate_pct TEXT NOT NULL DEFAULT '0',
    reference TEXT NOT NULL DEFAULT '',
    terms TEXT NOT NULL DEFAULT '',
    notes TEXT NOT NULL DEFAULT '',
    created_at_utc TEXT NOT NULL,
    updated_at_utc TEXT NOT NULL,
    last_generated_at_utc TEXT
);
CREATE INDEX ix_rec_templates_next ON recurring_templates(is_paused, next_issue_date);

CREATE TABLE recurring_template_lines (
    id INTEGER PRIMARY KEY,
    template_id TEXT NOT NULL REFERENCES recurring_templates(id) ON DELETE CASCADE,
    line_order INTEGER NOT NULL,
    item_name TEXT NOT NULL DEFAULT '',
    description TEXT NOT NULL DEFAULT '',
    quantity TEXT NOT NULL DEFAULT '1',
    rate_cents INTEGER NOT NULL DEFAULT 0
);
CREATE INDEX ix_rec_lines_template ON recurring_template_lines(template_id, line_order);

CREATE TABLE invoice_profile (
    id INTEGER PRIMARY KEY CHECK (id = 1),
    business_name TEXT NOT NULL DEFAULT '',
    details TEXT NOT NULL DEFAULT '',
    payment_instructions TEXT NOT NULL DEFAULT '',
    currency_symbol TEXT NOT NULL DEFAULT '$',
    logo_filename TEXT NOT NULL DEFAULT '',
    accent_color TEXT NOT NULL DEFAULT '#b85225',
    number_prefix TEXT NOT NULL DEFAULT '',
    number_padding INTEGER NOT NULL DEFAULT 0,
    page_size TEXT NOT NULL DEFAULT 'Letter',
    next_invoice_number INTEGER NOT NULL DEFAULT 1001,
    next_estimate_number INTEGER NOT NULL DEFAULT 1001
);

CREATE TABLE business_1099_payments (
    id INTEGER PRIMARY KEY,
    paid_on TEXT NOT NULL,
    vendor TEXT NOT NULL,
    amount_cents INTEGER NOT NULL,
    purpose TEXT NOT NULL DEFAULT '',
    notes TEXT NOT NULL DEFAULT ''
);
CREATE INDEX ix_1099_vendor ON business_1099_payments(vendor);

CREATE TABLE business_assets (
    asset_id INTEGER PRIMARY KEY,
    acquired_date TEXT NOT NULL,
    description TEXT NOT NULL DEFAULT '',
    cost_cents INTEGER NOT NULL DEFAULT 0,
    method TEXT NOT NULL DEFAULT 'Section179',
    disposed_date TEXT,
    notes TEXT NOT NULL DEFAULT '',
    vehicle_class TEXT NOT NULL DEFAULT 'None',
    business_use_pct TEXT NOT NULL DEFAULT '100'
);

CREATE TABLE business_mileage (
    id INTEGER PRIMARY KEY,
    trip_date TEXT NOT NULL,
    start_location TEXT NOT NULL DEFAULT '',
    end_location TEXT NOT NULL DEFAULT '',
    purpose TEXT NOT NULL DEFAULT '',
    miles TEXT NOT NULL DEFAULT '0',
    notes TEXT NOT NULL DEFAULT ''
);

CREATE TABLE business_monthly (
    month TEXT PRIMARY KEY,
    revenue_cents INTEGER NOT NULL DEFAULT 0,
    expenses_cents INTEGER NOT NULL DEFAULT 0,
    net_cash_margin_cents INTEGER NOT NULL DEFAULT 0,
    notes TEXT NOT NULL DEFAULT ''
);

CREATE TABLE business_settings (
    key TEXT PRIMARY KEY COLLATE NOCASE,
    value TEXT NOT NULL DEFAULT '',
    notes TEXT NOT NULL DEFAULT ''
);

CREATE TABLE schedule_c_mapping (
    category_id INTEGER PRIMARY KEY,
    schedule_c_line TEXT NOT NULL,
    line_label TEXT NOT NULL DEFAULT '',
    section TEXT NOT NULL DEFAULT 'Expense',
    category_name TEXT NOT NULL DEFAULT '',
    notes TEXT NOT NULL DEFAULT ''
);
""");
    }

    /// <summary>
    /// Copies every snapshot file, bytes included, so WriteZip can read every entry back from the
    /// database. The last write time is stored as round-trip ISO 8601 text.
    /// </summary>
    private static void PopulateFlatFiles(SqliteConnection connection, IReadOnlyList<ExportFileSnapshot> files)
    {
        // Each Execute is given tx because Microsoft.Data.Sqlite requires commands on a connection
        // with a pending transaction to be enlisted in it.
        using var tx = connection.BeginTransaction();
        foreach (var file in files)
        {
            connection.Execute("""
INSERT INTO export_flat_files (path, extension, size_bytes, sha256_hex, last_write_utc, content)
VALUES (@path, @extension, @size_bytes, @sha256_hex, @last_write_utc, @content);
""", new
            {
                path = file.RelativePath,
                extension = file.Extension,
                size_bytes = file.SizeBytes,
                sha256_hex = file.Sha256Hex,
                last_write_utc = file.LastWriteUtc.ToString("O", CultureInfo.InvariantCulture),
                content = file.Bytes
            }, tx);
        }

        // One commit covers all files instead of one per insert.
        tx.Commit();
    }

    /// <summary>
    /// Only 'csv' entries carry rows. Each row is stored as JSON keyed by header and numbered from
    /// 1 within its file in parse order, after blank rows were dropped. Every file_path has a
    /// matching row in export_flat_files, since both come from the same snapshot path.
    /// </summary>
    private static void PopulateFlatCsvRows(SqliteConnection connection, IReadOnlyList<ExportStoreManifest> stores)
    {
        using var tx = connection.BeginTransaction();
        foreach (var store in stores.Where(s => s.Kind == "csv"))
        {
            // Row numbers restart at 1 for each file; together with file_path they form the
            // primary key.
            var rowNumber = 1;
            foreach (var row in store.Rows)
            {
                connection.Execute("""
INSERT INTO export_flat_csv_rows (file_path, row_number, row_json)
VALUES (@file_path, @row_number, @row_json);
""", new
                {
                    file_path = store.SourcePath,
                    row_number = rowNumber++,
                    row_json = JsonSerializer.Serialize(row, JsonOptions)
                }, tx);
            }
        }

        // Committing here ends the transaction before the business inserts, which run without one.
        tx.Commit();
    }

    /// <summary>
    /// Each helper reads one named CSV through _data.ReadCsv and fills one table; these tables have
    /// no references to each other, so the order of the calls does not matter.
    /// </summary>
    private void PopulateBusinessSchema(SqliteConnection connection)
    {
        Insert1099Payments(connection);
        InsertBusinessAssets(connection);
        InsertBusinessMileage(connection);
        InsertBusinessMonthly(connection);
        InsertBusinessSettings(connection);
        InsertScheduleCMapping(connection);
    }

    /// <summary>
    /// Invoices live in their own JSON store rather than CSV, so the export models every table of
    /// that schema — profile, clients, the documents, their line items, payments and attachments,
    /// and the recurring templates with their lines.
    /// </summary>
    private void PopulateInvoiceSchema(SqliteConnection connection)
    {
        // The invoice store is taken from the invoice service at this moment, not from the
        // snapshot copy of its file.
        var store = _invoices.Get(true);
        // One UTC time fills every missing created or updated time in this pass, so reconstructed
        // rows share the same value.
        var now = DateTime.UtcNow;

        using var tx = connection.BeginTransaction();

        // Templates and documents point at each other, so foreign keys are checked at commit.
        // References inside the set are resolved explicitly rather than trusting the store, so
        // an orphaned pointer becomes NULL instead of failing the insert.
        connection.Execute("PRAGMA defer_foreign_keys = ON;", transaction: tx);

        // The id is fixed at 1 to satisfy the single-row CHECK. A stored padding of 20 is clamped
        // to 12, and a next number of 0 or below becomes 1001.
        connection.Execute("""
INSERT INTO invoice_profile (
    id, business_name, details, payment_instructions, currency_symbol, logo_filename,
    accent_color, number_prefix, number_padding, page_size, next_invoice_number, next_estimate_number)
VALUES (1, @business_name, @details, @payment_instructions, @currency_symbol, @logo_filename,
    @accent_color, @number_prefix, @number_padding, @page_size, @next_invoice_number, @next_estimate_number);
""", new
        {
            business_name = store.Profile.BusinessName ?? "",
            details = store.Profile.Details ?? "",
            payment_instructions = store.Profile.PaymentInstructions ?? "",
            currency_symbol = string.IsNullOrWhiteSpace(store.Profile.CurrencySymbol) ? "$" : store.Profile.CurrencySymbol,
            logo_filename = store.Profile.LogoFileName ?? "",
            accent_color = store.Profile.AccentColor ?? "#b85225",
            number_prefix = store.Profile.NumberPrefix ?? "",
            number_padding = Math.Clamp(store.Profile.NumberPadding, 0, 12),
            page_size = store.Profile.PageSize ?? "Letter",
            next_invoice_number = store.NextInvoiceNumber <= 0 ? 1001 : store.NextInvoiceNumber,
            next_estimate_number = store.NextEstimateNumber <= 0 ? 1001 : store.NextEstimateNumber
        }, tx);

        // The id lookup ignores case. A later client whose id differs only in case replaces the
        // earlier one, and clients with blank ids are not added to the map.
        var clientsById = new Dictionary<string, InvoiceClient>(StringComparer.OrdinalIgnoreCase);
        foreach (var client in store.Clients.Where(c => !string.IsNullOrWhiteSpace(c.Id)))
        {
            clientsById[client.Id] = client;
        }

        // Invoices may still point at a client record that was deleted, and very old imported
        // documents may have a blank client. Invoices.client_id is NOT NULL, so those documents
        // get a reconstructed client row — matched by normalized name first, so the same person
        // is not recreated once per invoice. A document with no client name at all is grouped
        // under "Unspecified client" rather than producing an empty name.
        var invoiceClientIdByInvoice = new Dictionary<Invoice, string>();
        // Templates are resolved after all invoices, so a client reconstructed for an invoice can
        // be reused by a template whose client has the same normalized name.
        var templateClientIdByTemplate = new Dictionary<RecurringInvoiceTemplate, string>();
        foreach (var invoice in store.Invoices)
        {
            invoiceClientIdByInvoice[invoice] = EnsureInvoiceClient(invoice, clientsById, now);
        }

        foreach (var template in store.RecurringTemplates)
        {
            templateClientIdByTemplate[template] = EnsureTemplateClient(template, clientsById, now);
        }

        // INSERT OR IGNORE skips a second client with the same normalized name key, which the
        // unique index would otherwise reject. The first client by name wins, and a reference to
        // the one that was skipped is pointed at the kept client instead.
        var keptClientIdBySkipped = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Ordering by name makes the 'first by name' rule deterministic: among clients whose keys
        // collide, the one whose name sorts first keeps its row, and ties keep map order because
        // OrderBy is stable.
        foreach (var client in clientsById.Values.OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase))
        {
            // Execute returns the number of affected rows, which is 0 when OR IGNORE skipped the
            // insert.
            var insertedClients = connection.Execute("""
INSERT OR IGNORE INTO clients (id, name, name_key, details, email, imported_notes, created_at_utc, updated_at_utc)
VALUES (@id, @name, @name_key, @details, @email, @imported_notes, @created_at_utc, @updated_at_utc);
""", new
            {
                id = CleanId(client.Id),
                name = string.IsNullOrWhiteSpace(client.Name) ? "Unspecified client" : client.Name.Trim(),
                name_key = InvoiceService.NormalizeClientKey(client.Name),
                details = client.Details ?? "",
                email = client.Email ?? "",
                imported_notes = client.ImportedNotes ?? "",
                created_at_utc = ToIsoDateTime(client.CreatedAtUtc == default ? now : client.CreatedAtUtc),
                updated_at_utc = ToIsoDateTime(client.UpdatedAtUtc == default ? now : client.UpdatedAtUtc)
            }, tx);
            if (insertedClients == 0)
            {
                // The kept row is found by the same normalized key, and the skipped id is mapped
                // to it so the invoice and template client_id values below point at a row that
                // exists.
                var keptId = connection.ExecuteScalar<string>("SELECT id FROM clients WHERE name_key = @name_key;",
                    new { name_key = InvoiceService.NormalizeClientKey(client.Name) }, tx);
                // Without a kept row there is nothing to redirect to, and the skipped id is used
                // as it stands.
                if (keptId != null) keptClientIdBySkipped[CleanId(client.Id)] = keptId;
            }
        }

        // These sets remove duplicates across the whole store: a payment or attachment id seen
        // under one invoice is skipped under any later invoice.
        var insertedTemplateIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var insertedInvoiceIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var acceptedDocumentNumbers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var insertedPaymentIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var insertedAttachmentIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var acceptedInvoices = new List<(Invoice Invoice, string Id)>();
        // Invoices sort before estimates (false before true), then by number. A stable sort means
        // two documents numbered 1005 keep the one that comes first in the store, and an invoice
        // and an estimate sharing an id keep the invoice.
        var orderedInvoices = store.Invoices
            .OrderBy(invoice => invoice.IsEstimate)
            .ThenBy(invoice => invoice.Number)
            .ToList();
        // This pass only decides which documents are accepted. Nothing is inserted yet, because
        // templates need the accepted invoice ids for source_invoice_id, and invoices need the
        // inserted template ids.
        foreach (var invoice in orderedInvoices)
        {
            var id = CleanId(invoice.Id);
            var kind = InvoiceKind.Normalize(invoice.Kind);
            // For example 'Invoice|1005': the normalized kind plus the invariant number, matching
            // the unique index on (kind, number).
            var documentNumber = $"{kind}|{invoice.Number.ToString(CultureInfo.InvariantCulture)}";

            if (insertedInvoiceIds.Contains(id) || acceptedDocumentNumbers.Contains(documentNumber))
            {
                continue;
            }

            insertedInvoiceIds.Add(id);
            acceptedDocumentNumbers.Add(documentNumber);
            acceptedInvoices.Add((invoice, id));
        }

        // Templates go in first; their source_invoice_id points at invoice rows that do not exist
        // yet, which deferred foreign keys allow until commit.
        foreach (var template in store.RecurringTemplates)
        {
            var id = CleanId(template.Id);
            // Add returns false for a repeated id, which skips the duplicate template together
            // with its lines.
            if (!insertedTemplateIds.Add(id))
            {
                continue;
            }

            // client_id takes the template's resolved id and follows keptClientIdBySkipped when
            // that client's row was skipped. A template without a client name resolves to an empty
            // id, which becomes NULL. DueInDays is clamped to 0 through 365.
            connection.Execute("""
INSERT INTO recurring_templates (
    id, source_invoice_id, name, cadence, start_date, next_issue_date, due_in_days, is_paused,
    client_id, client_name_snapshot, client_details_snapshot, tax_label, tax_rate_pct,
    reference, terms, notes,
    created_at_utc, updated_at_utc, last_generated_at_utc)
VALUES (
    @id, @source_invoice_id, @name, @cadence, @start_date, @next_issue_date, @due_in_days, @is_paused,
    @client_id, @client_name_snapshot, @client_details_snapshot, @tax_label, @tax_rate_pct,
    @reference, @terms, @notes,
    @created_at_utc, @updated_at_utc, @last_generated_at_utc);
""", new
            {
                id,
                source_invoice_id = ResolveReference(template.SourceInvoiceId, insertedInvoiceIds),
                name = string.IsNullOrWhiteSpace(template.Name) ? "Recurring invoice" : template.Name.Trim(),
                cadence = RecurringInvoiceCadence.Normalize(template.Cadence),
                start_date = ToIsoDate(template.StartDate),
                next_issue_date = ToIsoDate(template.NextIssueDate),
                due_in_days = Math.Clamp(template.DueInDays, 0, 365),
                is_paused = template.IsPaused ? 1 : 0,
                client_id = EmptyToNull(keptClientIdBySkipped.GetValueOrDefault(templateClientIdByTemplate.GetValueOrDefault(template, ""), templateClientIdByTemplate.GetValueOrDefault(template, ""))),
                client_name_snapshot = template.ClientName ?? "",
                client_details_snapshot = template.ClientDetails ?? "",
                tax_label = string.IsNullOrWhiteSpace(template.TaxLabel) ? "Tax" : template.TaxLabel,
                tax_rate_pct = DecimalText(template.TaxRatePercent),
                reference = template.Reference ?? "",
                terms = template.Terms ?? "",
                notes = template.Notes ?? "",
                created_at_utc = ToIsoDateTime(template.CreatedAtUtc == default ? now : template.CreatedAtUtc),
                updated_at_utc = ToIsoDateTime(template.UpdatedAtUtc == default ? now : template.UpdatedAtUtc),
                last_generated_at_utc = ToIsoDateTimeOrNull(template.LastGeneratedAtUtc)
            }, tx);

            // Line order counts from 0 in the template's stored order.
            var order = 0;
            foreach (var line in template.Lines)
            {
                connection.Execute("""
INSERT INTO recurring_template_lines (template_id, line_order, item_name, description, quantity, rate_cents)
VALUES (@template_id, @line_order, @item_name, @description, @quantity, @rate_cents);
""", new
                {
                    template_id = id,
                    line_order = order++,
                    item_name = line.Name ?? "",
                    description = line.Description ?? "",
                    quantity = DecimalText(line.Quantity),
                    rate_cents = ToCents(line.Rate)
                }, tx);
            }
        }

        // Accepted invoices go in sorted order; recurring_template_id resolves only to a template
        // inserted above, and anything else becomes NULL.
        foreach (var (invoice, id) in acceptedInvoices)
        {
            var kind = InvoiceKind.Normalize(invoice.Kind);

            // client_id is never empty, because EnsureInvoiceClient always returns an id; it is
            // redirected to the kept client when that client's row was skipped. A missing status
            // becomes 'Draft'.
            connection.Execute("""
INSERT INTO invoices (
    id, kind, number, client_id, client_name_snapshot, client_details_snapshot, issue_date,
    due_date, reference, terms, status, paid_date, tax_label, tax_rate_pct, notes, imported_history_notes, created_at_utc,
    recurring_template_id, recurring_issue_date, converted_to_invoice_id, linked_transaction_id)
VALUES (
    @id, @kind, @number, @client_id, @client_name_snapshot, @client_details_snapshot, @issue_date,
    @due_date, @reference, @terms, @status, @paid_date, @tax_label, @tax_rate_pct, @notes, @imported_history_notes, @created_at_utc,
    @recurring_template_id, @recurring_issue_date, @converted_to_invoice_id, @linked_transaction_id);
""", new
            {
                id,
                kind,
                number = invoice.Number,
                client_id = keptClientIdBySkipped.GetValueOrDefault(invoiceClientIdByInvoice.GetValueOrDefault(invoice, ""), invoiceClientIdByInvoice.GetValueOrDefault(invoice, "")),
                client_name_snapshot = invoice.ClientName ?? "",
                client_details_snapshot = invoice.ClientDetails ?? "",
                issue_date = ToIsoDate(invoice.IssueDate),
                due_date = ToIsoDateOrNull(invoice.DueDate),
                reference = invoice.Reference ?? "",
                terms = invoice.Terms ?? "",
                status = invoice.Status ?? "Draft",
                paid_date = ToIsoDateOrNull(invoice.PaidDate),
                tax_label = string.IsNullOrWhiteSpace(invoice.TaxLabel) ? "Tax" : invoice.TaxLabel,
                tax_rate_pct = DecimalText(invoice.TaxRatePercent),
                notes = invoice.Notes ?? "",
                imported_history_notes = invoice.ImportedHistoryNotes,
                created_at_utc = ToIsoDateTime(invoice.CreatedAt == default ? now : invoice.CreatedAt),
                recurring_template_id = ResolveReference(invoice.RecurringTemplateId, insertedTemplateIds),
                recurring_issue_date = ToIsoDateOrNull(invoice.RecurringIssueDate),
                converted_to_invoice_id = EmptyToNull(""),
                linked_transaction_id = invoice.LinkedTransactionId
            }, tx);

            // Line order counts from 0 for each invoice, matching the template lines.
            var order = 0;
            foreach (var line in invoice.Lines)
            {
                connection.Execute("""
INSERT INTO invoice_line_items (invoice_id, line_order, item_name, description, quantity, rate_cents)
VALUES (@invoice_id, @line_order, @item_name, @description, @quantity, @rate_cents);
""", new
                {
                    invoice_id = id,
                    line_order = order++,
                    item_name = line.Name ?? "",
                    description = line.Description ?? "",
                    quantity = DecimalText(line.Quantity),
                    rate_cents = ToCents(line.Rate)
                }, tx);
            }

            // Each payment keeps its matched deposit in linked_transaction_id; the table's CHECK
            // requires amount_cents above zero, so a payment that rounds to zero or less raises a
            // SQLite error that ends the build.
            foreach (var payment in invoice.Payments)
            {
                var paymentId = CleanId(payment.Id);
                if (!insertedPaymentIds.Add(paymentId))
                {
                    continue;
                }

                connection.Execute("""
INSERT INTO invoice_payments (id, invoice_id, amount_cents, paid_on, note, linked_transaction_id)
VALUES (@id, @invoice_id, @amount_cents, @paid_on, @note, @linked_transaction_id);
""", new
                {
                    id = paymentId,
                    invoice_id = id,
                    amount_cents = ToCents(payment.Amount),
                    paid_on = ToIsoDate(payment.Date),
                    note = payment.Note ?? "",
                    linked_transaction_id = payment.LinkedTransactionId
                }, tx);
            }

            // stored_filename is normalized to forward slashes with no leading slash, so WriteZip
            // can match it against snapshot paths.
            foreach (var attachment in invoice.Attachments)
            {
                var attachmentId = CleanId(attachment.Id);
                if (!insertedAttachmentIds.Add(attachmentId))
                {
                    continue;
                }

                connection.Execute("""
INSERT INTO invoice_attachments (
    id, invoice_id, original_filename, stored_filename, content_type, size_bytes, uploaded_at_utc)
VALUES (
    @id, @invoice_id, @original_filename, @stored_filename, @content_type, @size_bytes, @uploaded_at_utc);
""", new
                {
                    id = attachmentId,
                    invoice_id = id,
                    original_filename = attachment.OriginalFileName ?? "",
                    stored_filename = NormalizeRelativePath(attachment.StoredFileName ?? ""),
                    content_type = string.IsNullOrWhiteSpace(attachment.ContentType) ? "application/octet-stream" : attachment.ContentType,
                    size_bytes = attachment.SizeBytes,
                    uploaded_at_utc = ToIsoDateTime(attachment.UploadedAtUtc == default ? now : attachment.UploadedAtUtc)
                }, tx);
            }
        }

        // Deferred foreign keys for the whole pass are checked here.
        tx.Commit();
    }

    /// <summary>
    /// Returns the id as spelled in the inserted set, so a reference that differs in case or
    /// surrounding spaces still points at a real row. Example: ' ABC ' trims to 'ABC', finds 'abc'
    /// in the case-insensitive set and returns 'abc'. A blank or unknown reference returns null.
    /// </summary>
    private static string? ResolveReference(string? value, HashSet<string> insertedIds)
    {
        var clean = EmptyToNull(value);
        return clean != null && insertedIds.TryGetValue(clean, out var canonical)
            ? canonical
            : null;
    }

    /// <summary>
    /// Resolution order: the invoice's client id if that client exists, then any client with the
    /// same normalized name, and otherwise a new client. The new client is added to the shared map,
    /// so later invoices and templates reuse it. It keeps the invoice's own client id when one is
    /// set and gets a random id otherwise.
    /// </summary>
    private static string EnsureInvoiceClient(Invoice invoice, Dictionary<string, InvoiceClient> clients, DateTime now)
    {
        if (!string.IsNullOrWhiteSpace(invoice.ClientId) && clients.TryGetValue(invoice.ClientId, out var canonical))
        {
            return CleanId(canonical.Id);
        }

        // A blank name falls back to 'Unspecified client', so every nameless document joins the
        // same client.
        var desiredName = string.IsNullOrWhiteSpace(invoice.ClientName) ? "Unspecified client" : invoice.ClientName.Trim();
        // Scans all clients for each invoice, comparing normalized keys on both sides.
        var match = clients.Values.FirstOrDefault(c =>
            InvoiceService.NormalizeClientKey(c.Name) == InvoiceService.NormalizeClientKey(desiredName));
        if (match != null)
        {
            return CleanId(match.Id);
        }

        var client = new InvoiceClient
        {
            Id = string.IsNullOrWhiteSpace(invoice.ClientId) ? Guid.NewGuid().ToString("N") : invoice.ClientId,
            Name = desiredName,
            Details = invoice.ClientDetails ?? "",
            CreatedAtUtc = invoice.CreatedAt == default ? now : invoice.CreatedAt,
            UpdatedAtUtc = now
        };
        // Adding to the shared map is what lets later lookups by id or name find this client.
        clients[client.Id] = client;
        return CleanId(client.Id);
    }

    /// <summary>
    /// Unlike invoices, a template without a client name gets an empty id, which becomes a NULL
    /// client_id. That check comes before the id lookup, so a template whose client id exists still
    /// gets no client when its name is blank. Otherwise the same three-step resolution applies.
    /// </summary>
    private static string EnsureTemplateClient(RecurringInvoiceTemplate template, Dictionary<string, InvoiceClient> clients, DateTime now)
    {
        if (string.IsNullOrWhiteSpace(template.ClientName))
        {
            return "";
        }

        if (!string.IsNullOrWhiteSpace(template.ClientId) && clients.TryGetValue(template.ClientId, out var canonical))
        {
            return CleanId(canonical.Id);
        }

        var match = clients.Values.FirstOrDefault(c =>
            InvoiceService.NormalizeClientKey(c.Name) == InvoiceService.NormalizeClientKey(template.ClientName));
        if (match != null)
        {
            return CleanId(match.Id);
        }

        var client = new InvoiceClient
        {
            Id = string.IsNullOrWhiteSpace(template.ClientId) ? Guid.NewGuid().ToString("N") : template.ClientId,
            Name = template.ClientName.Trim(),
            Details = template.ClientDetails ?? "",
            CreatedAtUtc = template.CreatedAtUtc == default ? now : template.CreatedAtUtc,
            UpdatedAtUtc = now
        };
        clients[client.Id] = client;
        return CleanId(client.Id);
    }

    /// <summary>
    /// Rows get sequential ids from 1 in file order. Amounts go through _data.ParseMoney and are
    /// rounded to cents, so a parsed 12.345 becomes 1235.
    /// </summary>
    private void Insert1099Payments(SqliteConnection connection)
    {
        var rows = _data.ReadCsv("business-1099-payments.csv");
        var id = 1;
        foreach (var row in rows)
        {
            connection.Execute("""
INSERT INTO business_1099_payments (id, paid_on, vendor, amount_cents, purpose, notes)
VALUES (@id, @paid_on, @vendor, @amount_cents, @purpose, @notes);
""", new
            {
                id = id++,
                paid_on = row.GetValueOrDefault("Date", ""),
                vendor = row.GetValueOrDefault("Vendor", ""),
                amount_cents = ToCents(_data.ParseMoney(row.GetValueOrDefault("Amount", ""))),
                purpose = row.GetValueOrDefault("Purpose", ""),
                notes = row.GetValueOrDefault("Notes", "")
            });
        }
    }

    /// <summary>
    /// Rows without a positive integer AssetId, or repeating one already inserted, are skipped; the
    /// first occurrence of an id wins.
    /// </summary>
    private void InsertBusinessAssets(SqliteConnection connection)
    {
        var inserted = new HashSet<int>();
        var rows = _data.ReadCsv("business-assets.csv");
        foreach (var row in rows)
        {
            var assetId = IntValue(row.GetValueOrDefault("AssetId", ""));
            if (assetId <= 0 || !inserted.Add(assetId))
            {
                continue;
            }

            // GetValueOrDefault's default only covers a missing column, so a present but blank
            // cell is reset to 'None' separately; BusinessUsePct gets the same treatment with
            // '100'.
            var vehicleClass = row.GetValueOrDefault("VehicleClass", "None");
            if (string.IsNullOrWhiteSpace(vehicleClass))
            {
                vehicleClass = "None";
            }

            var businessUsePct = row.GetValueOrDefault("BusinessUsePct", "100");
            if (string.IsNullOrWhiteSpace(businessUsePct))
            {
                businessUsePct = "100";
            }

            // A blank DisposedDate becomes NULL. Method's default only applies when the column is
            // absent, so a blank cell stays blank.
            connection.Execute("""
INSERT INTO business_assets (asset_id, acquired_date, description, cost_cents, method, disposed_date, notes, vehicle_class, business_use_pct)
VALUES (@asset_id, @acquired_date, @description, @cost_cents, @method, @disposed_date, @notes, @vehicle_class, @business_use_pct);
""", new
            {
                asset_id = assetId,
                acquired_date = row.GetValueOrDefault("AcquiredDate", ""),
                description = row.GetValueOrDefault("Description", ""),
                cost_cents = ToCents(_data.ParseMoney(row.GetValueOrDefault("Cost", ""))),
                method = row.GetValueOrDefault("Method", "Section179"),
                disposed_date = EmptyToNull(row.GetValueOrDefault("DisposedDate", "")),
                notes = row.GetValueOrDefault("Notes", ""),
                vehicle_class = vehicleClass,
                business_use_pct = businessUsePct
            });
        }
    }

    /// <summary>
    /// Miles are re-rendered through ParseDecimal and DecimalText: '12.50' becomes '12.5', and
    /// unparsable text becomes '0'.
    /// </summary>
    private void InsertBusinessMileage(SqliteConnection connection)
    {
        var id = 1;
        var rows = _data.ReadCsv("business-mileage.csv");
        foreach (var row in rows)
        {
            connection.Execute("""
INSERT INTO business_mileage (id, trip_date, start_location, end_location, purpose, miles, notes)
VALUES (@id, @trip_date, @start_location, @end_location, @purpose, @miles, @notes);
""", new
            {
                id = id++,
                trip_date = row.GetValueOrDefault("Date", ""),
                start_location = row.GetValueOrDefault("StartLocation", ""),
                end_location = row.GetValueOrDefault("EndLocation", ""),
                purpose = row.GetValueOrDefault("Purpose", ""),
                miles = DecimalText(ParseDecimal(row.GetValueOrDefault("Miles", ""))),
                notes = row.GetValueOrDefault("Notes", "")
            });
        }
    }

    /// <summary>
    /// Blank months are skipped, and for a repeated month only the first row is inserted.
    /// </summary>
    private void InsertBusinessMonthly(SqliteConnection connection)
    {
        var inserted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in _data.ReadCsv("business-monthly.csv"))
        {
            var month = row.GetValueOrDefault("Month", "");
            if (string.IsNullOrWhiteSpace(month) || !inserted.Add(month.Trim()))
            {
                continue;
            }

            connection.Execute("""
INSERT INTO business_monthly (month, revenue_cents, expenses_cents, net_cash_margin_cents, notes)
VALUES (@month, @revenue_cents, @expenses_cents, @net_cash_margin_cents, @notes);
""", new
            {
                month,
                revenue_cents = ToCents(_data.ParseMoney(row.GetValueOrDefault("Revenue", ""))),
                expenses_cents = ToCents(_data.ParseMoney(row.GetValueOrDefault("Expenses", ""))),
                net_cash_margin_cents = ToCents(_data.ParseMoney(row.GetValueOrDefault("Net Cash Margin", ""))),
                notes = row.GetValueOrDefault("Notes", "")
            });
        }
    }

    /// <summary>
    /// The first row for each key wins, compared ignoring case; this matches the NOCASE primary
    /// key, so the insert cannot collide.
    /// </summary>
    private void InsertBusinessSettings(SqliteConnection connection)
    {
        var inserted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in _data.ReadCsv("business-settings.csv"))
        {
            var key = row.GetValueOrDefault("Key", "");
            if (string.IsNullOrWhiteSpace(key) || !inserted.Add(key))
            {
                continue;
            }

            connection.Execute("""
INSERT INTO business_settings (key, value, notes)
VALUES (@key, @value, @notes);
""", new
            {
                key,
                value = row.GetValueOrDefault("Value", ""),
                notes = row.GetValueOrDefault("Notes", "")
            });
        }
    }

    /// <summary>
    /// Same rule as the assets: a category id must be a positive integer, and only its first row is
    /// kept.
    /// </summary>
    private void InsertScheduleCMapping(SqliteConnection connection)
    {
        var inserted = new HashSet<int>();
        foreach (var row in _data.ReadCsv("schedule-c-mapping.csv"))
        {
            var categoryId = IntValue(row.GetValueOrDefault("CategoryId", ""));
            if (categoryId <= 0 || !inserted.Add(categoryId))
            {
                continue;
            }

            connection.Execute("""
INSERT INTO schedule_c_mapping (category_id, schedule_c_line, line_label, section, category_name, notes)
VALUES (@category_id, @schedule_c_line, @line_label, @section, @category_name, @notes);
""", new
            {
                category_id = categoryId,
                schedule_c_line = row.GetValueOrDefault("ScheduleCLine", ""),
                line_label = row.GetValueOrDefault("LineLabel", ""),
                section = row.GetValueOrDefault("Section", "Expense"),
                category_name = row.GetValueOrDefault("CategoryName", ""),
                notes = row.GetValueOrDefault("Notes", "")
            });
        }
    }

    /// <summary>
    /// Entry layout: the README, manifest.json and the manifest and reconciliation CSVs first;
    /// exact CSV bytes under csv/flat-files/; one CSV per modeled table under csv/sqlite/; other
    /// files outside invoice-attachments/ under raw-files/; attachment and receipt files under
    /// attachments/; then the workbook. File bytes are read back from export_flat_files, so the zip
    /// carries what the snapshot captured.
    /// </summary>
    private static void WriteZip(SqliteConnection connection, ExportSnapshot snapshot, ZipArchive zip)
    {
        // The smoke test runs once per zip, and its result is shared by the README, the manifests
        // and the workbook.
        var native = RunNativeLoadSmoke();
        WriteUtf8Entry(zip, "README.txt", BuildReadme(snapshot, native));
        WriteUtf8Entry(zip, "manifest.json", JsonSerializer.Serialize(BuildManifest(snapshot, native), JsonOptions));
        WriteTableCsvEntry(zip, "csv/_manifest.csv", BuildManifestTable(snapshot, native));
        WriteTableCsvEntry(zip, "csv/_reconciliation.csv", BuildReconciliationTable(connection, snapshot));
        WriteWarnings(zip, snapshot);

        // CSV files go here even when they sit under invoice-attachments/.
        foreach (var file in snapshot.Files.Where(f => f.IsCsv))
        {
            WriteEntry(zip, "csv/flat-files/" + file.RelativePath, ReadFileBytesFromDb(connection, file.RelativePath));
        }

        foreach (var tableName in ModeledTableNames())
        {
            // Decimal mode turns, for example, an amount_cents value of 1999 into an 'amount'
            // column holding '19.99'.
            WriteTableCsvEntry(zip, "csv/sqlite/" + tableName + ".csv", ReadSqliteTable(connection, tableName, moneyAsDecimal: true));
        }

        // Files under invoice-attachments/ are skipped here; the loops below write them under
        // attachments/ instead.
        foreach (var file in snapshot.Files.Where(f => !f.IsCsv && !f.RelativePath.StartsWith("invoice-attachments/", StringComparison.OrdinalIgnoreCase)))
        {
            WriteEntry(zip, "raw-files/" + file.RelativePath, ReadFileBytesFromDb(connection, file.RelativePath));
        }

        // Read in cents mode off, so the column names match the schema. Each row whose
        // stored_filename matches a snapshot path, ignoring case, copies that file.
        foreach (var attachment in ReadSqliteTable(connection, "invoice_attachments", moneyAsDecimal: false).Rows)
        {
            var stored = attachment.GetValueOrDefault("stored_filename", "");
            if (!string.IsNullOrWhiteSpace(stored))
            {
                var file = snapshot.Files.FirstOrDefault(f => string.Equals(f.RelativePath, stored, StringComparison.OrdinalIgnoreCase));
                if (file != null) WriteEntry(zip, "attachments/" + file.RelativePath, ReadFileBytesFromDb(connection, file.RelativePath));
            }
        }

        // Expense receipt files go under attachments/ beside the modeled rows that index them.
        foreach (var file in snapshot.Files.Where(f => f.RelativePath.StartsWith("invoice-attachments/expense-receipts/", StringComparison.OrdinalIgnoreCase)))
            WriteEntry(zip, "attachments/" + file.RelativePath, ReadFileBytesFromDb(connection, file.RelativePath));

        // The workbook is built last, from the same connection and snapshot.
        WriteWorkbookEntry(zip, "BrimeMex-AllData.xlsx", connection, snapshot, native);
    }

    /// <summary>
    /// Sheets come in this order: manifest, reconciliation, one sheet per parsed CSV store sorted
    /// by store name, then one per modeled table. The manifest and reconciliation tables are
    /// rebuilt here rather than reused from the CSV entries, so generated_at_utc can differ
    /// slightly between the two.
    /// </summary>
    private static void WriteWorkbookEntry(ZipArchive zip, string entryName, SqliteConnection connection, ExportSnapshot snapshot, SqliteNativeSmokeResult native)
    {
        using var workbook = new XLWorkbook();
        AddWorksheet(workbook, "_manifest", BuildManifestTable(snapshot, native));
        AddWorksheet(workbook, "_reconciliation", BuildReconciliationTable(connection, snapshot));

        // Stores whose parse failed or gave no header row are skipped, since their Headers list is
        // empty.
        foreach (var store in snapshot.StoreManifests.Where(s => s.Kind == "csv" && s.Headers.Count > 0).OrderBy(s => s.StoreName, StringComparer.OrdinalIgnoreCase))
        {
            AddWorksheet(workbook, SheetName(store.StoreName), new ExportTable(store.Headers, store.Rows));
        }

        foreach (var tableName in ModeledTableNames())
        {
            AddWorksheet(workbook, SheetName(tableName), ReadSqliteTable(connection, tableName, moneyAsDecimal: true));
        }

        // The workbook is saved to memory and stored as a single zip entry.
        using var stream = new MemoryStream();
        workbook.SaveAs(stream);
        WriteEntry(zip, entryName, stream.ToArray());
    }

    /// <summary>
    /// Row 1 holds the headers and data start at row 2. A cell becomes a number only when its text
    /// parses as an invariant decimal and its header looks numeric, so a code like '00123' under a
    /// non-numeric header keeps its leading zeros.
    /// </summary>
    private static void AddWorksheet(XLWorkbook workbook, string sheetName, ExportTable table)
    {
        var worksheet = workbook.Worksheets.Add(UniqueSheetName(workbook, sheetName));
        for (var c = 0; c < table.Headers.Count; c++)
        {
            worksheet.Cell(1, c + 1).Value = table.Headers[c];
        }

        for (var r = 0; r < table.Rows.Count; r++)
        {
            var row = table.Rows[r];
            for (var c = 0; c < table.Headers.Count; c++)
            {
                var raw = row.GetValueOrDefault(table.Headers[c], "");
                if (decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out var number)
                    && IsNumericLike(table.Headers[c]))
                {
                    worksheet.Cell(r + 2, c + 1).Value = number;
                }
                else
                {
                    worksheet.Cell(r + 2, c + 1).Value = raw;
                }
            }
        }

        // Column widths are fitted from row 1 up to row 200 at most, which limits the cost on
        // large sheets.
        worksheet.Columns().AdjustToContents(1, Math.Min(table.Rows.Count + 1, 200));
    }

    /// <summary>
    /// Worksheet names must be unique ignoring case and at most 31 characters long. A clash appends
    /// -2, -3 and so on, cutting the base so the result still fits: a 31-character name that
    /// clashes once becomes its first 29 characters plus '-2'.
    /// </summary>
    private static string UniqueSheetName(XLWorkbook workbook, string preferred)
    {
        var baseName = SheetName(preferred);
        var name = baseName;
        var suffix = 2;
        while (workbook.Worksheets.Any(ws => string.Equals(ws.Name, name, StringComparison.OrdinalIgnoreCase)))
        {
            var suffixText = "-" + suffix++;
            name = baseName.Length + suffixText.Length <= 31
                ? baseName + suffixText
                : baseName[..(31 - suffixText.Length)] + suffixText;
        }
        return name;
    }

    /// <summary>
    /// Replaces the characters a worksheet name cannot hold with '-', falls back to 'sheet' when
    /// the result is blank, and truncates to 31 characters; 'Q1/Q2' becomes 'Q1-Q2'.
    /// </summary>
    private static string SheetName(string value)
    {
        char[] invalid = { ':', '\\', '/', '?', '*', '[', ']' };
        var safe = new string(value.Select(ch => invalid.Contains(ch) ? '-' : ch).ToArray()).Trim();
        if (string.IsNullOrWhiteSpace(safe))
        {
            safe = "sheet";
        }
        return safe.Length <= 31 ? safe : safe[..31];
    }

    /// <summary>
    /// One row per store, sorted by source path; the generation time and the smoke result are
    /// repeated on every row.
    /// </summary>
    private static ExportTable BuildManifestTable(ExportSnapshot snapshot, SqliteNativeSmokeResult native)
    {
        var headers = new[]
        {
            "generated_at_utc",
            "store_name",
            "source_path",
            "kind",
            "row_count",
            "amount_cents_sum",
            "size_bytes",
            "sha256_hex",
            "sqlite_native_loaded",
            "sqlite_version"
        };

        // Taken each time the table is built, in UTC round-trip format.
        var generated = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
        var rows = snapshot.StoreManifests
            .OrderBy(s => s.SourcePath, StringComparer.OrdinalIgnoreCase)
            .Select(s => Row(
                ("generated_at_utc", generated),
                ("store_name", s.StoreName),
                ("source_path", s.SourcePath),
                ("kind", s.Kind),
                ("row_count", s.RowCount.ToString(CultureInfo.InvariantCulture)),
                ("amount_cents_sum", s.AmountCentsSum.ToString(CultureInfo.InvariantCulture)),
                ("size_bytes", s.SizeBytes.ToString(CultureInfo.InvariantCulture)),
                ("sha256_hex", s.Sha256Hex),
                ("sqlite_native_loaded", native.Loaded ? "true" : "false"),
                ("sqlite_version", native.SqliteVersion)))
            .ToList();

        return new ExportTable(headers, rows);
    }

    /// <summary>
    /// For CSV stores, export_rows counts the rows actually stored in export_flat_csv_rows, to set
    /// against the parsed count in source_rows. Other stores report their manifest count in both
    /// columns. Modeled tables report their row count twice and sum their raw integer *_cents
    /// columns, which is why cents mode is off here.
    /// </summary>
    private static ExportTable BuildReconciliationTable(SqliteConnection connection, ExportSnapshot snapshot)
    {
        var headers = new[]
        {
            "store_name",
            "source_path",
            "source_rows",
            "export_rows",
            "amount_cents_sum"
        };

        var rows = new List<IReadOnlyDictionary<string, string>>();

        foreach (var store in snapshot.StoreManifests.OrderBy(s => s.SourcePath, StringComparer.OrdinalIgnoreCase))
        {
            // A COUNT query by file path, so a row lost between parsing and insertion would show
            // up as a difference from source_rows.
            var exportRows = store.Kind == "csv"
                ? connection.ExecuteScalar<int>("SELECT COUNT(*) FROM export_flat_csv_rows WHERE file_path = @path;", new { path = store.SourcePath })
                : store.RowCount;

            rows.Add(Row(
                ("store_name", store.StoreName),
                ("source_path", store.SourcePath),
                ("source_rows", store.RowCount.ToString(CultureInfo.InvariantCulture)),
                ("export_rows", exportRows.ToString(CultureInfo.InvariantCulture)),
                ("amount_cents_sum", store.AmountCentsSum.ToString(CultureInfo.InvariantCulture))));
        }

        foreach (var tableName in ModeledTableNames())
        {
            var table = ReadSqliteTable(connection, tableName, moneyAsDecimal: false);
            rows.Add(Row(
                ("store_name", tableName),
                ("source_path", "sqlite/" + tableName),
                ("source_rows", table.Rows.Count.ToString(CultureInfo.InvariantCulture)),
                ("export_rows", table.Rows.Count.ToString(CultureInfo.InvariantCulture)),
                ("amount_cents_sum", SumCentsColumns(table).ToString(CultureInfo.InvariantCulture))));
        }

        return new ExportTable(headers, rows);
    }

    /// <summary>
    /// Serialized to manifest.json. Each store keeps its row count, amount sum, size and SHA-256
    /// hex, and the warnings list is included as it stands.
    /// </summary>
    private static object BuildManifest(ExportSnapshot snapshot, SqliteNativeSmokeResult native) => new
    {
        generated_at_utc = DateTime.UtcNow,
        sqlite_native_smoke = native,
        store_count = snapshot.StoreManifests.Count,
        file_count = snapshot.Files.Count,
        warnings = snapshot.Warnings,
        stores = snapshot.StoreManifests.Select(s => new
        {
            store_name = s.StoreName,
            source_path = s.SourcePath,
            kind = s.Kind,
            row_count = s.RowCount,
            amount_cents_sum = s.AmountCentsSum,
            size_bytes = s.SizeBytes,
            sha256_hex = s.Sha256Hex
        })
    };

    /// <summary>
    /// Plain text listing the zip's folders and the smoke result; any snapshot warnings follow at
    /// the end, one per line.
    /// </summary>
    private static string BuildReadme(ExportSnapshot snapshot, SqliteNativeSmokeResult native)
    {
        var builder = new StringBuilder();
        builder.AppendLine("BrimeMex Money all-data export");
        builder.AppendLine();
        builder.AppendLine("This ZIP was produced from the local data folder through a transient SQLite database.");
        builder.AppendLine("Flat files remain the source of truth in this app version; no user data was migrated.");
        builder.AppendLine();
        builder.AppendLine("Contents:");
        builder.AppendLine("- csv/flat-files/: exact CSV stores as BrimeMex read them.");
        builder.AppendLine("- csv/sqlite/: modeled relational exports for invoices and business stores.");
        builder.AppendLine("- raw-files/: non-CSV files that are part of your BrimeMex data.");
        builder.AppendLine("- attachments/: invoice attachment bytes referenced by invoice_attachments.csv, and expense receipt files indexed by expense_receipts.csv. Retained/pending receipt states are preserved; linked_to_current_ledger distinguishes current identity from historical parent IDs. Missing or changed files are named in warnings. Receipt contents and tax deductibility are not verified.");
        builder.AppendLine("- BrimeMex-AllData.xlsx: multi-sheet workbook view of the same stores.");
        builder.AppendLine("- manifest.json and csv/_manifest.csv: row counts, hashes, and native SQLite smoke status.");
        builder.AppendLine();
        // Prints 'failed' when the smoke round trip did not return the row it wrote.
        builder.AppendLine($"SQLite native smoke: {(native.Loaded ? "loaded" : "failed")} / SQLite {native.SqliteVersion}");

        if (snapshot.Warnings.Count > 0)
        {
            builder.AppendLine();
            builder.AppendLine("Warnings:");
            foreach (var warning in snapshot.Warnings)
            {
                builder.AppendLine("- " + warning);
            }
        }

        return builder.ToString();
    }

    private static void WriteWarnings(ZipArchive zip, ExportSnapshot snapshot)
    {
        // csv/_warnings.csv is only written when there is at least one warning.
        if (snapshot.Warnings.Count == 0)
        {
            return;
        }

        var table = new ExportTable(
            new[] { "warning" },
            snapshot.Warnings.Select(w => Row(("warning", w))).ToList());
        WriteTableCsvEntry(zip, "csv/_warnings.csv", table);
    }

    /// <summary>
    /// A path missing from the table yields an empty entry rather than an error.
    /// </summary>
    private static byte[] ReadFileBytesFromDb(SqliteConnection connection, string path)
    {
        return connection.ExecuteScalar<byte[]>("SELECT content FROM export_flat_files WHERE path = @path;", new { path })
            ?? Array.Empty<byte>();
    }

    private static ExportTable ReadSqliteTable(SqliteConnection connection, string tableName, bool moneyAsDecimal = false)
    {
        var sourceColumns = new List<string>();
        using (var cmd = connection.CreateCommand())
        {
            cmd.CommandText = "PRAGMA table_info(" + QuoteIdentifier(tableName) + ");";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // Only the name column of table_info is used.
                sourceColumns.Add(reader.GetString(reader.GetOrdinal("name")));
            }
        }

        // In decimal mode a *_cents column is shown as a dollar amount under a header without the suffix.
        var columns = moneyAsDecimal
            ? sourceColumns.Select(ModeledExportHeader).ToList()
            : sourceColumns;

        var rows = new List<IReadOnlyDictionary<string, string>>();
        using (var cmd = connection.CreateCommand())
        {
            cmd.CommandText = "SELECT * FROM " + QuoteIdentifier(tableName) + " ORDER BY rowid;";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var c = 0;
                foreach (var source in sourceColumns)
                {
                    var col = columns[c++];
                    // Values are looked up by the source column name even when the output header
                    // was renamed.
                    var value = reader[source];
                    // For example, rate_cents 1999 becomes '19.99' under the header 'rate', and
                    // NULL becomes an empty string.
                    row[col] = value is DBNull
                        ? ""
                        : moneyAsDecimal && IsCentsColumn(source) ? CentsToDecimalText(value) : Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
                }
                rows.Add(row);
            }
        }

        return new ExportTable(columns, rows);
    }

    private static bool IsCentsColumn(string header) =>
        header.EndsWith("_cents", StringComparison.OrdinalIgnoreCase);

    /// <summary>Dollar-named header for an integer-cents column the export shows as dollars.</summary>
    private static string ModeledExportHeader(string header) =>
        IsCentsColumn(header) ? header[..^"_cents".Length] : header;

    /// <summary>Integer cents → plain dollar amount ("19.99"); non-integer values pass through as text.</summary>
    private static string CentsToDecimalText(object value)
    {
        // SQLite integers come back from the reader as long. Any other value is parsed as text, so
        // '250' becomes '2.50', and text that does not parse is returned unchanged.
        if (value is long cents)
        {
            return ((decimal)cents / 100m).ToString("0.00", CultureInfo.InvariantCulture);
        }
        return long.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
            ? ((decimal)parsed / 100m).ToString("0.00", CultureInfo.InvariantCulture)
            : Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
    }

    /// <summary>
    /// Embedded double quotes are doubled: a"b becomes "a""b".
    /// </summary>
    private static string QuoteIdentifier(string value) => "\"" + value.Replace("\"", "\"\"") + "\"";

    private static void WriteTableCsvEntry(ZipArchive zip, string entryName, ExportTable table)
    {
        WriteUtf8Entry(zip, entryName, ToCsv(table.Headers, table.Rows));
    }

    /// <summary>
    /// Headers go through DataService.CsvEscape. Each cell is looked up by header, so a row missing
    /// a column gets an empty cell. AppendLine ends every line with the platform newline.
    /// </summary>
    private static string ToCsv(IReadOnlyList<string> headers, IReadOnlyList<IReadOnlyDictionary<string, string>> rows)
    {
        var builder = new StringBuilder();
        builder.AppendLine(string.Join(",", headers.Select(DataService.CsvEscape)));
        foreach (var row in rows)
        {
            builder.AppendLine(string.Join(
                ",",
                headers.Select(h => ExportCell(row.GetValueOrDefault(h, "")))));
        }
        return builder.ToString();
    }

    /// <summary>
    /// Text that parses as an invariant decimal, such as '-12.50', goes through
    /// CsvFieldGuard.Quote, and everything else through CsvFieldGuard.Escape.
    /// </summary>
    private static string ExportCell(string value)
    {
        return decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out _)
            ? CsvFieldGuard.Quote(value)
            : CsvFieldGuard.Escape(value);
    }

    private static void WriteUtf8Entry(ZipArchive zip, string entryName, string text)
    {
        WriteEntry(zip, entryName, Encoding.UTF8.GetBytes(text));
    }

    /// <summary>
    /// Entry names are normalized to forward slashes with no leading slash, and the fastest
    /// compression level is used.
    /// </summary>
    private static void WriteEntry(ZipArchive zip, string entryName, byte[] bytes)
    {
        var normalized = NormalizeRelativePath(entryName);
        var entry = zip.CreateEntry(normalized, CompressionLevel.Fastest);
        using var stream = entry.Open();
        stream.Write(bytes);
    }

    /// <summary>
    /// Parses with CsvHelper after stripping a BOM, unifying line endings and removing leading '#'
    /// lines. Missing fields and bad data are tolerated instead of thrown, values are trimmed, and
    /// rows whose values are all blank are dropped. Example: '# note', 'Name,Amount', 'Rent,1200'
    /// gives headers Name and Amount and one row. Any exception becomes a warning and a null table.
    /// </summary>
    private static CsvTable? TryParseCsv(ExportFileSnapshot file, List<string> warnings)
    {
        try
        {
            // Leading "#" comment lines come before the header row and are skipped.
            var lines = DataService.StripBom(Encoding.UTF8.GetString(file.Bytes)).Replace("\r\n", "\n").Replace('\r', '\n').Split('\n').ToList();
            // Only comment lines before the first other line are removed; a '#' line further down
            // is read as data.
            while (lines.Count > 0 && lines[0].TrimStart().StartsWith("#", StringComparison.Ordinal))
                lines.RemoveAt(0);
            var csv = string.Join("\n", lines);
            // An empty or comment-only file gives an empty table, not a warning.
            if (string.IsNullOrWhiteSpace(csv))
            {
                return new CsvTable(Array.Empty<string>(), Array.Empty<IReadOnlyDictionary<string, string>>());
            }

            var config = new CsvConfiguration(CultureInfo.InvariantCulture)
            {
                HasHeaderRecord = true,
                MissingFieldFound = null,
                BadDataFound = null,
                TrimOptions = TrimOptions.Trim,
            };

            using var reader = new StringReader(csv);
            using var parser = new CsvReader(reader, config, leaveOpen: false);
            // Read followed by ReadHeader is how CsvHelper takes the first record as the header
            // row.
            if (!parser.Read())
            {
                return new CsvTable(Array.Empty<string>(), Array.Empty<IReadOnlyDictionary<string, string>>());
            }

            parser.ReadHeader();
            var headers = parser.HeaderRecord?.ToList() ?? new List<string>();
            var rows = new List<IReadOnlyDictionary<string, string>>();

            while (parser.Read())
            {
                var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var header in headers)
                {
                    // Every header gets a key in each row, so a short row holds empty strings
                    // rather than missing keys.
                    row[header] = parser.GetField(header) ?? "";
                }

                // A row counts only when at least one value is not blank, which keeps trailing
                // empty lines out of the row counts.
                if (!row.Values.All(string.IsNullOrWhiteSpace))
                {
                    rows.Add(row);
                }
            }

            return new CsvTable(headers, rows);
        }
        catch (Exception ex)
        {
            warnings.Add(file.RelativePath + ": CSV parse failed (" + ex.GetType().Name + "); exact file copy still exported.");
            return null;
        }
    }

    /// <summary>
    /// Adds every cell whose header IsMoneyLike accepts and whose text TryParseMoney can read, in
    /// cents. Example: a row with Amount '$1,200.50' and Cost '(30)' adds 120050 and -3000. A blank
    /// or non-numeric cell adds nothing.
    /// </summary>
    private static long SumLikelyMoneyCents(IReadOnlyList<IReadOnlyDictionary<string, string>> rows)
    {
        long total = 0;
        foreach (var row in rows)
        {
            foreach (var (key, value) in row)
            {
                if (!IsMoneyLike(key))
                {
                    continue;
                }
                if (!TryParseMoney(value, out var amount))
                {
                    continue;
                }
                total += ToCents(amount);
            }
        }

        return total;
    }

    /// <summary>
    /// Sums the raw integer text in *_cents columns. It needs a table read in cents mode off, since
    /// decimal mode renames those headers and reformats their values.
    /// </summary>
    private static long SumCentsColumns(ExportTable table)
    {
        var cents = table.Headers
            .Where(h => h.EndsWith("_cents", StringComparison.OrdinalIgnoreCase))
            .ToList();

        long total = 0;
        foreach (var row in table.Rows)
        {
            foreach (var col in cents)
            {
                if (long.TryParse(row.GetValueOrDefault(col, ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
                {
                    total += value;
                }
            }
        }
        return total;
    }

    /// <summary>
    /// The header is lowercased, with underscores, spaces and slashes removed, before matching, so
    /// 'Net Cash Margin', 'net_cash_margin' and 'NetCashMargin' all match.
    /// </summary>
    private static bool IsMoneyLike(string key)
    {
        var k = key.Replace("_", "").Replace(" ", "").Replace("/", "").ToLowerInvariant();
        return k is "amount" or "balance" or "revenue" or "currentbalance" or "monthlypayment" or "totalplanvalue"
            or "costbasistotal" or "availablecredit" or "startingbalance" or "loanoutstanding" or "creditlimit"
            or "cost" or "expenses" or "netcashmargin" or "vestedbalance" or "pricepershare" or "targetamount"
            or "originalprincipal" or "price";
    }

    /// <summary>
    /// Used only by AddWorksheet to decide whether a parseable cell is stored as a number;
    /// row_count, size_bytes and amount_cents all qualify.
    /// </summary>
    private static bool IsNumericLike(string key)
    {
        return key.EndsWith("_cents", StringComparison.OrdinalIgnoreCase)
               || IsMoneyLike(key)
               || key.EndsWith("count", StringComparison.OrdinalIgnoreCase)
               || key.EndsWith("bytes", StringComparison.OrdinalIgnoreCase)
               || key.EndsWith("number", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Removes $, commas and ~, and reads an outer pair of parentheses as a minus sign:
    /// '(1,250.00)' becomes -1250.00 and '~$40' becomes 40.
    /// </summary>
    private static bool TryParseMoney(string value, out decimal amount)
    {
        amount = 0m;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var normalized = value.Replace("$", "", StringComparison.Ordinal)
            .Replace(",", "", StringComparison.Ordinal)
            .Replace("~", "", StringComparison.Ordinal)
            .Trim();

        if (normalized.StartsWith("(", StringComparison.Ordinal)
            && normalized.EndsWith(")", StringComparison.Ordinal))
        {
            normalized = "-" + normalized[1..^1];
        }

        return decimal.TryParse(normalized, NumberStyles.Any, CultureInfo.InvariantCulture, out amount);
    }

    /// <summary>
    /// Rounds half away from zero, so 0.005 becomes 1 cent and -0.005 becomes -1; a value beyond
    /// the range of long throws OverflowException.
    /// </summary>
    private static long ToCents(decimal value) => (long)Math.Round(value * 100m, 0, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Unparsable text becomes 0 rather than an error.
    /// </summary>
    private static decimal ParseDecimal(string value) =>
        decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var amount) ? amount : 0m;

    /// <summary>
    /// Blank or non-integer text becomes 0, which both callers treat as an id to skip.
    /// </summary>
    private static int IntValue(string value) =>
        int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0;

    /// <summary>
    /// Up to 29 fractional digits, with trailing zeros dropped and no exponent: 1.50 becomes '1.5'
    /// and 3 becomes '3'.
    /// </summary>
    private static string DecimalText(decimal value) =>
        value.ToString("0.#############################", CultureInfo.InvariantCulture);

    /// <summary>
    /// An unset date becomes an empty string rather than year one.
    /// </summary>
    private static string ToIsoDate(DateTime value) =>
        value == default ? "" : value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Keeps null distinct from an unset date, which becomes an empty string.
    /// </summary>
    private static string? ToIsoDateOrNull(DateTime? value) => value.HasValue ? ToIsoDate(value.Value) : null;

    /// <summary>
    /// Unset values become the current UTC time. Others are converted with ToUniversalTime, which
    /// treats a value of Unspecified kind as local time.
    /// </summary>
    private static string ToIsoDateTime(DateTime value) =>
        (value == default ? DateTime.UtcNow : value.ToUniversalTime()).ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// Null stays null, so a missing time reaches the database as NULL.
    /// </summary>
    private static string? ToIsoDateTimeOrNull(DateTime? value) => value.HasValue ? ToIsoDateTime(value.Value) : null;

    /// <summary>
    /// Blank text becomes null; anything else is trimmed.
    /// </summary>
    private static string? EmptyToNull(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>The trimmed identifier, or a fresh one when it is blank.</summary>
    private static string CleanId(string? value) =>
        string.IsNullOrWhiteSpace(value) ? Guid.NewGuid().ToString("N") : value.Trim();

    /// <summary>
    /// Keys ignore case, matching how ToCsv and AddWorksheet look cells up by header; a repeated
    /// key throws.
    /// </summary>
    private static IReadOnlyDictionary<string, string> Row(params (string Key, string Value)[] pairs) =>
        pairs.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// 'imports/bank-feed.csv' becomes 'imports_bank_feed'; other extensions are kept, so
    /// 'notes/read-me.md' becomes 'notes_read_me.md'.
    /// </summary>
    private static string StoreNameFromPath(string relativePath)
    {
        var name = relativePath.Replace('\\', '/');
        if (name.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
        {
            name = name[..^".csv".Length];
        }
        return name.Replace('/', '_').Replace('-', '_');
    }

    /// <summary>
    /// '/a\b//c' becomes 'a/b/c'. The loop is needed because one pass of Replace turns '///' into
    /// '//'.
    /// </summary>
    private static string NormalizeRelativePath(string path)
    {
        var normalized = path.Replace('\\', '/').TrimStart('/');
        while (normalized.Contains("//", StringComparison.Ordinal))
        {
            normalized = normalized.Replace("//", "/", StringComparison.Ordinal);
        }
        return normalized;
    }

    /// <summary>
    /// One list drives the csv/sqlite entries, the workbook sheets and the reconciliation rows, in
    /// this order. The flat tables and export_warnings are not in it, so they get no CSV or sheet
    /// of their own.
    /// </summary>
    private static IReadOnlyList<string> ModeledTableNames() =>
        new[]
        {
            "invoice_profile",
            "clients",
            "invoices",
            "invoice_line_items",
            "invoice_payments",
            "invoice_attachments",
            "expense_receipts",
            "expense_receipt_bindings",
            "recurring_templates",
            "recurring_template_lines",
            "business_1099_payments",
            "business_assets",
            "business_mileage",
            "business_monthly",
            "business_settings",
            "schedule_c_mapping"
        };

    /// <summary>
    /// Any error is swallowed so that the caller's original exception is the one rethrown.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // best effort
        }
    }

    /// <summary>
    /// Parses the register from the snapshot bytes, so the receipt rows describe the same content
    /// that is exported. A missing or unparsable register yields no rows;
    /// ValidateExpenseReceiptSnapshot has already warned about a parse failure.
    /// </summary>
    private static IReadOnlyList<ExpenseReceipt> ExpenseReceiptsFromSnapshot(ExportSnapshot snapshot)
    {
        var file = snapshot.Files.FirstOrDefault(f => string.Equals(f.RelativePath, "expense-receipts.json", StringComparison.OrdinalIgnoreCase));
        if (file == null) return Array.Empty<ExpenseReceipt>();
        try { return DataService.ParseExpenseReceiptStore(Encoding.UTF8.GetString(file.Bytes)).Receipts; }
        catch (Exception ex) when (ex is JsonException or InvalidDataException) { return Array.Empty<ExpenseReceipt>(); }
    }

    /// <summary>
    /// The bindings and the receipt register both come from the snapshot. The INSERT statements
    /// list values by position, so their parameter order has to follow the column order in
    /// CreateSchema.
    /// </summary>
    private static void PopulateExpenseReceiptSchema(SqliteConnection connection, ExportSnapshot snapshot)
    {
        // The bindings file is optional; without it the bindings table stays empty.
        var bindings = snapshot.Files.FirstOrDefault(f => string.Equals(f.RelativePath, "expense-receipt-bindings.csv", StringComparison.OrdinalIgnoreCase));
        if (bindings != null)
        {
            try { foreach (var b in DataService.ParseExpenseReceiptBindings(Encoding.UTF8.GetString(bindings.Bytes))) connection.Execute("INSERT INTO expense_receipt_bindings VALUES (@ReceiptId,@TransactionId,@TransactionRevision);", b); }
            catch (InvalidDataException) { /* original file is already captured as a raw file */ }
        }
        // stored_filename is blank for receipts in the 'missing' state, and
        // linked_to_current_ledger is 1 only for ids collected in BuildSnapshot.
        foreach (var r in ExpenseReceiptsFromSnapshot(snapshot))
            connection.Execute("INSERT INTO expense_receipts VALUES (@Id,@TransactionId,@OriginalFileName,@ContentType,@SizeBytes,@Sha256,@Created,@State,@ReplacesId,@TransactionRevision,@Fingerprint,@Stored,@Linked);",
                new { r.Id, r.TransactionId, r.OriginalFileName, r.ContentType, r.SizeBytes, r.Sha256, Created = r.CreatedAtUtc.ToString("O", CultureInfo.InvariantCulture), r.State, r.ReplacesId, r.TransactionRevision, r.Fingerprint, Stored = r.State == "missing" ? "" : DataService.ExpenseReceiptStoredFileName(r), Linked = snapshot.LinkedExpenseReceiptIds.Contains(r.Id) ? 1 : 0 });
    }

    /// <summary>
    /// Checks receipts in the attached, retained or pending state: the expected stored file must be
    /// in the snapshot with the recorded size and a SHA-256 that matches ignoring case, or a
    /// warning names the receipt. Receipts in other states are not checked. A register that cannot
    /// be parsed produces one warning and ends the check.
    /// </summary>
    private static void ValidateExpenseReceiptSnapshot(IReadOnlyList<ExportFileSnapshot> files, List<string> warnings)
    {
        var register = files.FirstOrDefault(f => string.Equals(f.RelativePath, "expense-receipts.json", StringComparison.OrdinalIgnoreCase));
        if (register == null) return;
        IReadOnlyList<ExpenseReceipt> receipts;
        try { receipts = DataService.ParseExpenseReceiptStore(Encoding.UTF8.GetString(register.Bytes)).Receipts; }
        catch (Exception ex) when (ex is JsonException or InvalidDataException) { warnings.Add("Expense receipt register could not be modeled. Its original bytes are retained in raw-files; resolve it before relying on receipt links."); return; }
        foreach (var receipt in receipts.Where(r => r.State is "attached" or "retained" or "pending"))
        {
            var expected = DataService.ExpenseReceiptStoredFileName(receipt);
            var file = files.FirstOrDefault(f => string.Equals(f.RelativePath, expected, StringComparison.OrdinalIgnoreCase));
            if (file == null || file.SizeBytes != receipt.SizeBytes || !string.Equals(file.Sha256Hex, receipt.Sha256, StringComparison.OrdinalIgnoreCase))
                warnings.Add($"Expense receipt {receipt.Id}: the expected file is missing or changed; its receipt link is not verified by this export.");
        }
    }
}
