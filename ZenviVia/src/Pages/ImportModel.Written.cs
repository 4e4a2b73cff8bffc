using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Logging;
using ZenviVia.Services;

namespace ZenviVia.Pages;

/// <summary>
/// ImportModel members its pieces call and no piece holds, written from those callers: the CSV
/// entry of the staged parser, the import log (import-log.json, a list of <see cref="RecentImport"/>),
/// the manual account inventory's state and the batches the wizard can resume.
/// </summary>
public partial class ImportModel : PageModel
{
    /// <summary>The account kinds the manual account inventory offers.</summary>
    public static IReadOnlyList<Account.AccountKindChoice> ManualAccountInventoryTypeChoices => Account.InventoryAccountKindChoices;

    /// <summary>True while the manual account inventory form is open for editing.</summary>
    public bool IsEditingManualAccountInventory { get; private set; }

    /// <summary>A .csv upload is the comma-delimited case of the staged delimited parser.</summary>
    private static Task<StagedFile> ParseCsvToStagedFile(IFormFile file) =>
        ParseDelimitedToStagedFile(file, ",", "csv");

    private static readonly JsonSerializerOptions ImportLogJson = new() { WriteIndented = true };

    /// <summary>
    /// The import log, newest first. An unreadable log reads as empty so the page still opens;
    /// scoped removals left pending are reconciled and the log rewritten when that changed it.
    /// </summary>
    List<RecentImport> LoadRecentImports()
    {
        lock (ImportLogGate)
        {
            var imports = ReadImportLog();
            if (imports.Count > 0 && ReconcileScopedRollbackPendingImports(imports))
                WriteImportLog(imports);
            return imports.OrderByDescending(i => i.ImportedAt).ToList();
        }
    }

    /// <summary>Adds one entry to the import log.</summary>
    void AppendImportLog(RecentImport entry)
    {
        lock (ImportLogGate)
        {
            var imports = ReadImportLog();
            imports.Add(entry);
            WriteImportLog(imports);
        }
    }

    /// <summary>
    /// Replaces the log entry of the same reviewed package (or, for an import without a package,
    /// the same ledger source), so a pending entry becomes its committed one; otherwise adds it.
    /// </summary>
    void UpsertImportLog(RecentImport entry)
    {
        lock (ImportLogGate)
        {
            var imports = ReadImportLog();
            int index = entry.ImportReviewPackageId.Length > 0
                ? imports.FindIndex(i => string.Equals(i.ImportReviewPackageId, entry.ImportReviewPackageId, StringComparison.Ordinal))
                : imports.FindIndex(i => i.ImportReviewPackageId.Length == 0 && entry.ImportSource.Length > 0
                                         && string.Equals(i.ImportSource, entry.ImportSource, StringComparison.Ordinal));
            if (index >= 0) imports[index] = entry;
            else imports.Add(entry);
            WriteImportLog(imports);
        }
    }

    private List<RecentImport> ReadImportLog()
    {
        if (!System.IO.File.Exists(LogPath)) return new List<RecentImport>();
        try
        {
            return JsonSerializer.Deserialize<List<RecentImport>>(System.IO.File.ReadAllText(LogPath)) ?? new List<RecentImport>();
        }
        catch (JsonException)
        {
            return new List<RecentImport>();
        }
    }

    private void WriteImportLog(List<RecentImport> imports) =>
        DurableFile.WriteAllTextAtomic(LogPath, JsonSerializer.Serialize(imports, ImportLogJson));

    /// <summary>The manual account inventory opens for editing only when asked to.</summary>
    private void LoadManualAccountInventoryState(string? batch, bool editManualInventory)
    {
        IsEditingManualAccountInventory = editManualInventory;
        // A draft reopened for editing (Adjust unlocks it) fills the form with its saved rows.
        var draft = StagedBatch?.Items.FirstOrDefault(item => item.WorkflowKind == ManualAccountInventoryWorkflowKind && item.Status == "ready");
        if (editManualInventory && draft is not null && LoadStaged(draft.StagingId) is { } staged)
            ManualAccountInventoryRows = ParseManualAccountInventoryRows(staged);
    }

    /// <summary>
    /// The staged batches that still hold work (a ready, pending or failed item), newest first;
    /// the one being shown is marked active.
    /// </summary>
    private void LoadResumableImportBatches(string? currentBatch)
    {
        var batches = new List<ResumableImportBatch>();
        foreach (var path in _data.EnumerateDataFilesRecursive("_staging"))
        {
            var name = Path.GetFileName(path);
            if (!name.EndsWith(".batch.json", StringComparison.Ordinal)) continue;
            var batchId = name[..^".batch.json".Length];
            if (LoadStagedBatch(batchId) is not { } batch) continue;
            int ready = batch.Items.Count(i => i.Status == StagedImportBatchItem.Ready);
            int failed = batch.Items.Count(i => i.Status == StagedImportBatchItem.Failed);
            int pending = batch.Items.Count(i => i.Status is StagedImportBatchItem.Pending or StagedImportBatchItem.CapturedPdf);
            if (ready + failed + pending == 0) continue;
            batches.Add(new ResumableImportBatch(
                batchId,
                batch.Items.Count == 1 ? batch.Items[0].FileName : $"{batch.Items.Count} files",
                batch.UploadedAt,
                ready,
                failed,
                "",
                string.Equals(batchId, currentBatch, StringComparison.Ordinal)));
        }
        ResumableImportBatches = batches.OrderByDescending(b => b.UploadedAtUtc).ToList();
    }

    /// <summary>
    /// The commit-receipt storage read for the receipt-storage card; null when it cannot be read
    /// just now, so the page still opens.
    /// </summary>
    private ImportReviewCommitReceiptStorageStatus? TryInspectReceiptStorage()
    {
        try
        {
            return _data.InspectImportReviewCommitReceiptStorage();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            _log.LogWarning(ex, "Import receipt storage could not be inspected");
            return null;
        }
    }

    /// <summary>The stored commit receipt of a package whose receipt cannot be read, if one is listed.</summary>
    private ImportReviewCommitReceiptSummary? FindUnreadableCommitReceipt(string packageId) =>
        _data.ListImportReviewCommitReceipts()
            .FirstOrDefault(summary => !summary.IsReadable
                                       && string.Equals(summary.PackageId, packageId, StringComparison.Ordinal));

    /// <summary>A value from the file, quoted for a sentence.</summary>
    private static string QuoteValue(string value) => "\"" + value + "\"";

    /// <summary>True when a saved profile is for these exact headers and maps them the same way.</summary>
    private static bool ProfileMatches(ImportProfile profile, string[] fieldMapping, string[] headers) =>
        string.Equals(profile.HeaderFingerprint, string.Join("|", headers), StringComparison.Ordinal)
        && profile.FieldMapping.AsSpan().SequenceEqual(fieldMapping, StringComparer.Ordinal);
}
