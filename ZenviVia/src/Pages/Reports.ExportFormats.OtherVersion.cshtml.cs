/*
 * Sets the report export format from the request's format value, keeping the helper-normalized
 * value only when the CSV check accepts it.
 */
using ZenviVia.Core;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace ZenviVia.Pages;

public class ReportsModel : PageModel
{
    public string ExportFormat { get; private set; } = "pdf";

    public void OnGet(string? format)
    {
        // Any value the CSV check rejects falls back to "pdf".
        ExportFormat = FileIoHelpers.IsCsvExportFormat(format)
            ? FileIoHelpers.GetNormalizedReportExportFormat(format)
            : "pdf";
    }
}
