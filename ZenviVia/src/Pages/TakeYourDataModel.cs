using ZenviVia.Core;
using ZenviVia.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace ZenviVia.Pages;

/// <summary>
/// Take your data — downloads everything stored in the data folder as one ZIP. A partner-scoped
/// request is redirected to <c>/Index</c> before any handler runs, and while exploring the bundled
/// example there is nothing of the person's own to copy.
/// </summary>
public class TakeYourDataModel : PageModel
{
    private readonly AllDataExportService _export;
    private readonly DataService _data;
    private readonly ExploreModeService _explore;
    private readonly ILogger<TakeYourDataModel> _log;

    /// <summary>
    /// Linked-out locations the package would leave out, displayed without opening them.
    /// </summary>
    public IReadOnlyList<string> LinksLeftOut { get; private set; } = [];

    public TakeYourDataModel(AllDataExportService export, DataService data, ExploreModeService explore, ILogger<TakeYourDataModel> log)
    {
        _export = export;
        _data = data;
        _explore = explore;
        _log = log;
    }

    /// <summary>
    /// Folder path shown as read-only text's `value` attribute — copyable, never a write target
    /// from this page.
    /// </summary>
    public string DataFolder => _data.DataFolder;

    public bool IsExploringExample => _explore.IsExploring;
    /// <summary>
    /// Both encrypted modes count as encrypted on disk; any other mode does not.
    /// </summary>
    public bool FilesEncryptedOnDisk => _data.EncryptionModeValue is DataService.EncMode.Os or DataService.EncMode.Passphrase;

    [TempData] public string? ErrorMessage { get; set; }

    /// <summary>
    /// Why such a notice has to exist: the ZIP holds only what is stored in the data folder,
    /// a folder or file arriving by junction or symbolic link stays behind, and a quiet omission
    /// would read as a complete backup. At most five locations are named.
    /// </summary>
    internal static string LinksLeftOutSentence(IReadOnlyList<string> links)
    {
        // Only the first five locations are named, and the rest are counted; seven links print
        // five names followed by ", and 2 more".
        var sample = string.Join(", ", links.Take(5)) + (links.Count > 5 ? $", and {links.Count - 5} more" : "");
        return $"This copy won't hold what {links.Count} linked folder(s) or file(s) in your data folder point to: {sample}. " +
               "A junction or symbolic link makes something stored elsewhere appear inside the data folder, " +
               "and the download copies only the files stored in the data folder itself. " +
               "Copy those locations separately, or move their files into the data folder before you download.";
    }

    public override void OnPageHandlerExecuting(PageHandlerExecutingContext context)
    {
        if (_data.IsRequestScopedToPartner)
        {
            context.Result = RedirectToPage("/Index");
        }
        base.OnPageHandlerExecuting(context);
    }

    public void OnGet()
    {
        // Explore built this folder from the bundled example, never from the person's own books,
        // so no list of links is shown.
        if (IsExploringExample)
        {
            return;
        }
        // Naming the links is diagnostic, not essential: an enumeration failure on a
        // page someone only opened must not take the page down, so it degrades to showing no
        // list rather than escalating.
        try
        {
            LinksLeftOut = _export.LinksTheExportLeavesOut();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log.LogWarning(ex, "Take-your-data could not list the data folder to name the links a download leaves out");
        }
    }

    public IActionResult OnPostDownload()
    {
        // Re-check at the POST — the GET check alone leaves a window where the example can
        // appear between page load and the click.
        if (IsExploringExample)
        {
            ErrorMessage = "This folder holds the example household, so there's nothing of yours to copy.";
            return RedirectToPage();
        }
        try
        {
            // Builds the whole ZIP in memory before sending any bytes — fine at one household's
            // folder.
            AllDataExportPackage package = _export.BuildPackageForDownload();
            // The timestamp uses local time down to the second, so two downloads within the same
            // second get the same filename.
            string filename = $"brimemex-all-data-{DateTime.Now:yyyyMMdd-HHmmss}.zip";
            _log.LogInformation(
                "Take-your-data download built ({Size} bytes, {Stores} stores, {Files} files)",
                package.Bytes.Length,
                package.StoreCount,
                package.FileCount);
            return File(package.Bytes, "application/zip", filename);
        }
        catch (Exception ex) when (ex is IncompleteRestoreWriteRefusedException or SetAsideUnfinishedWriteRefusedException)
        {
            _log.LogWarning(ex, "Take-your-data download refused: a restore in this data folder did not finish");
            ErrorMessage = ex.Message;
        }
        catch (DataFolderChangedDuringBuildException ex)
        {
            _log.LogWarning(ex, "Take-your-data download refused: the data folder was replaced while it was read");
            ErrorMessage = ex.Message;
        }
        catch (DataFileReadRefusedException ex)
        {
            _log.LogWarning(ex, "Take-your-data refused an unavailable source file");
            ErrorMessage = ex.Message;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Take-your-data download failed");
            ErrorMessage = ErrorCopy.CouldntFinish(
                "The copy of your data",
                "Nothing in your data folder changed.",
                "Close any of its files that are open in Excel or another app, then try again.");
        }
        // Every failure path ends in a redirect, so the error reaches the next GET through
        // TempData.
        return RedirectToPage();
    }
}
