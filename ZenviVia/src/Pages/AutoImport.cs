using ZenviVia.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace ZenviVia.Pages;

/// <summary>Removed legacy upload endpoint retained as a bounded compatibility page route.</summary>
public class AutoImportModel(DataService data, ILogger<AutoImportModel> log) : PageModel
{
    public List<UploadedFileInfo> RecentImports { get; private set; } = new();
    [TempData] public string? SuccessMessage { get; set; }
    [TempData] public string? ErrorMessage { get; set; }

    /// <summary>True when there is legacy RSU data on disk that still needs to be moved onto the
    /// Equity page's own store (see <see cref="OnPostNormalizeLegacyEquity"/>). Computed in
    /// <see cref="OnGet"/> so the page can show, or hide, the bring-it-over control
    /// rather than always rendering it.</summary>
    public bool HasLegacyEquity { get; private set; }

    /// <summary>Exposed for the page's own copy.</summary>
    public DataService Data => data;

    /// <summary>
    /// Runs before every handler, both the GET and the two POSTs. Setting context.Result
    /// short-circuits the handler, so a partner-scoped request is sent to /Index and never reaches
    /// the listing or the migration.
    /// </summary>
    public override void OnPageHandlerExecuting(PageHandlerExecutingContext context)
    {
        if (data.IsRequestScopedToPartner)
            context.Result = RedirectToPage("/Index");
        base.OnPageHandlerExecuting(context);
    }

    public void OnGet()
    {
        var importsDir = Path.Combine(data.DataFolder, "imports");
        // On a data folder with no imports subfolder, RecentImports stays the empty list.
        if (Directory.Exists(importsDir))
        {
            // An inventory, not a safety transaction. Show only real visible files,
            // including inside subfolders, without following links.
            RecentImports = DataFolderWalk.FilesNotFollowingLinks(importsDir)
                .Select(f => new FileInfo(f))
                .OrderByDescending(f => f.LastWriteTime)
                .Take(15)
                .Select(f => new UploadedFileInfo
                {
                    Name = f.Name,
                    SizeBytes = f.Length,
                    LastWriteTime = f.LastWriteTime,
                    Subfolder = Path.GetRelativePath(importsDir, f.DirectoryName ?? "") ?? "",
                    DetectedType = DetectFileType(f.Name)
                })
                .ToList();
        }

        // "Bring my legacy RSU data over" is only offered when there is actually something sitting
        // in the old location to bring - otherwise the control would be a button that does nothing.
        HasLegacyEquity = data.LoadRsuForecast("imports/PotentialIncomeForecastExport.csv").Events.Count > 0
            || data.LoadVestedRsuLedger().Lots.Count > 0;
    }

    /// <summary>
    /// One-shot repair for RSU data entered in the legacy location:
    /// copies the PotentialIncomeForecastExport.csv forecast and the vested ledger into the equity store under
    /// <paramref name="legacyTicker"/>. Never deletes the legacy file.
    /// </summary>
    public IActionResult OnPostNormalizeLegacyEquity(string? legacyTicker)
    {
        // Null becomes empty, so a missing or whitespace-only ticker takes the error branch.
        // Upper-casing makes "msft" and "MSFT" the same symbol.
        var symbol = (legacyTicker ?? "").Trim().ToUpperInvariant();
        if (string.IsNullOrWhiteSpace(symbol))
        {
            ErrorMessage = "Enter the stock symbol these RSUs are in (your employer's ticker).";
            return RedirectToPage();
        }

        try
        {
            // This path must stay the same literal that OnGet checks for HasLegacyEquity.
            // Otherwise the button would be offered for data this handler never reads, or hidden
            // for data it would import.
            var f1 = data.ImportRsuForecastToStore(data.LoadRsuForecast("imports/PotentialIncomeForecastExport.csv"), symbol);
            var f2 = data.ImportVestedLedgerToStore(data.LoadVestedRsuLedger(), symbol);
            var grants = f1.GrantsAdded + f2.GrantsAdded;
            var vests = f1.VestsAdded + f2.VestsAdded;
            // Only the vested-ledger import reports sales; the forecast result carries no sale
            // count.
            var sales = f2.SalesAdded;
            var skip = f1.Skipped + f2.Skipped;
            // Zero additions has two causes, which get different messages: everything is already
            // in the store (skip > 0), or there was nothing to bring.
            if (grants == 0 && vests == 0 && sales == 0)
            {
                SuccessMessage = skip > 0
                    ? $"Your legacy RSU data is already on the Equity page — nothing new to add ({skip} already present)."
                    : "No legacy RSU forecast or vested-ledger data was found to bring over.";
            }
            else
            {
                SuccessMessage =
                    $"✓ Brought your legacy RSU data into the Equity page: {grants} grant(s), {vests} vesting event(s)" +
                    (sales > 0 ? $", {sales} sale(s)" : "") +
                    (skip > 0 ? $" · {skip} already present (skipped)." : ".");
            }
        }
        catch (Exception ex)
        {
            // Both imports run inside one try, so a failure in the vested ledger can leave the
            // forecast already copied. The message relies on the import methods skipping items
            // that are already present when the user runs it again.
            log.LogWarning(ex, "Legacy RSU migration failed");
            ErrorMessage = ErrorCopy.CouldntFinish(
                "Bringing your legacy RSU data over",
                "Some of it may already be on your Equity page — running this again won't create duplicates, because anything already there is skipped.",
                "Run it again to pick up where it left off. If a grant then shows 0 shares, open it and set the total-share count by hand — the vesting dates and values are already correct.",
                offsiteBackupReminder: true);
        }

        // The messages travel in TempData across this redirect, so refreshing the page doesn't
        // post the migration again.
        return RedirectToPage();
    }

    /// <summary>
    /// The default POST never accepts files; it only sets a message and redirects.
    /// </summary>
    public IActionResult OnPost()
    {
        ErrorMessage = "This legacy upload route is retired. Choose the files again in Import so " +
            "BrimeMex can stage and review their actual contents before anything changes.";
        return RedirectToPage("/Import");
    }

    /// <summary>
    /// Names match on prefix plus extension, case-insensitively, and the first match wins.
    /// Unrecognised names give null.
    /// </summary>
    private static FileTypeInfo? DetectFileType(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;

        // Simplifi exports (e.g. SimplifiAccounts_…csv)
        if (name.StartsWith("Simplifi", StringComparison.OrdinalIgnoreCase) && name.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
            return new FileTypeInfo(name, "Simplifi", "Simplifi export");
        // Quarterly statements — a one-off PDF
        if (name.StartsWith("PlanStmt_", StringComparison.OrdinalIgnoreCase) && name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
            return new FileTypeInfo(name, "401(k)", "401(k) quarterly statement");
        // 401(k) transaction exports
        if (name.StartsWith("401k_", StringComparison.OrdinalIgnoreCase) && name.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
            return new FileTypeInfo(name, "401(k)", "401(k) activity export");
        // Fidelity RSU workbooks — two distinct exports: the award summary and the planned-vest forecast.
        if (name.StartsWith("YourAwardSummary_", StringComparison.OrdinalIgnoreCase) && name.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
            return new FileTypeInfo(name, "Equity plan", "RSU award summary");
        // There is no underscore after this prefix, so "PotentialIncomeForecastExport (1).csv"
        // matches as well.
        if (name.StartsWith("PotentialIncomeForecastExport", StringComparison.OrdinalIgnoreCase) && name.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
            return new FileTypeInfo(name, "Equity plan", "RSU vest forecast");
        // Fidelity brokerage CSVs
        if (name.StartsWith("SettledActivity_", StringComparison.OrdinalIgnoreCase) && name.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
            return new FileTypeInfo(name, "Brokerage", "Brokerage settled activity");
        // A broad prefix: any .csv whose name starts with ExportData, such as "ExportData_2.csv",
        // is labelled a brokerage export.
        if (name.StartsWith("ExportData", StringComparison.OrdinalIgnoreCase) && name.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
            return new FileTypeInfo(name, "Brokerage", "Performance / activity export");
        return null;
    }
}

/// <summary>
/// DetectFileType fills Pattern with the actual file name, not a pattern.
/// </summary>
public record FileTypeInfo(string Pattern, string Category, string Description);

public class UploadedFileInfo
{
    public string Name { get; set; } = "";
    public long SizeBytes { get; set; }
    public DateTime LastWriteTime { get; set; }
    public string Subfolder { get; set; } = "";
    public FileTypeInfo? DetectedType { get; set; }
    /// <summary>
    /// 512 gives "512 B". 1,536 gives "1 KB" because integer division truncates. 1,572,864 gives
    /// "1.5 MB", with at most one decimal.
    /// </summary>
    public string SizeFormatted => SizeBytes >= 1024
        ? (SizeBytes >= 1024*1024 ? $"{SizeBytes/1024.0/1024:0.#} MB" : $"{SizeBytes/1024} KB")
        : $"{SizeBytes} B";
}
