/*
 * Razor page handlers that list, add, edit and remove tax-document records for one tax year. The
 * GET handler and each failed save call LoadAsync, which fills Report from the readiness service
 * and, for a new entry, presets the form's year, status and category. Save trims and checks the
 * bound form, then stores the fields as encrypted JSON. A positive DocumentId updates that row and
 * any other value inserts a new one. Save and delete both redirect back to the year with a message
 * in TempData.
 */
using System.Text.Json;
using ZenviVia.Data;
using ZenviVia.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace ZenviVia.Pages;

public sealed class TaxDocumentsModel : PageModel
{
    private readonly ZenviViaDb _db;
    private readonly HouseholdReadinessService _readinessService;
    private readonly HouseholdEncryption _encryption;
    private readonly AdminService _adminService;

    public TaxDocumentsModel(
        ZenviViaDb db,
        HouseholdReadinessService readinessService,
        HouseholdEncryption encryption,
        AdminService adminService)
    {
        _db = db;
        _readinessService = readinessService;
        _encryption = encryption;
        _adminService = adminService;
    }

    /// <summary>
    /// Starts empty so the page can render before LoadAsync replaces it.
    /// </summary>
    public TaxDocumentOrganizerReport Report { get; private set; } = new();
    [BindProperty]
    public TaxDocumentOrganizerForm Form { get; set; } = new();
    /// <summary>
    /// Non-null only while an existing record is being edited; null means the form adds a new
    /// document.
    /// </summary>
    public int? EditingDocumentId { get; private set; }
    public string? FlashMessage { get; private set; }
    public string? ErrorMessage { get; private set; }

    public async Task<IActionResult> OnGetAsync(int? year, int? editId, CancellationToken ct)
    {
        await LoadAsync(year, ct);
        // An edit id that is not in this year's records leaves the blank add form.
        if (Report.Records.FirstOrDefault(r => r.DocumentId == editId) is { } record)
        {
            EditingDocumentId = record.DocumentId;
            /// <summary>
            /// ReceivedDate becomes yyyy-MM-dd text, or an empty string when missing, so it parses
            /// back through ParseDateOrNull on save.
            /// </summary>
            Form = new TaxDocumentOrganizerForm
            {
                DocumentId = record.DocumentId,
                TaxYear = record.TaxYear,
                Name = record.Name,
                Category = record.Category,
                Status = record.Status,
                Source = record.Source,
                ReceivedDateText = record.ReceivedDate?.ToString("yyyy-MM-dd") ?? "",
                DocumentLocation = record.DocumentLocation,
                Notes = record.Notes
            };
        }
        return Page();
    }

    public async Task<IActionResult> OnPostSaveAsync(CancellationToken ct)
    {
        // The year is checked first; when it fails, nothing else is validated and the page reloads
        // with a null year. For a new entry LoadAsync then replaces the entered year, say 1999,
        // with Report.TaxYear.
        if (Form.TaxYear is < 2000 or > 2100)
        {
            ModelState.AddModelError("Form.TaxYear", "Use a four-digit tax year.");
            await LoadAsync((int?)null, ct);
            return Page();
        }

        // Nulls become defaults before validation, so the checks below can use Length and Contains
        // safely; a null category becomes "Other", which passes only if the catalog lists it.
        Form.Name = Form.Name?.Trim() ?? "";
        Form.Category = Form.Category?.Trim() ?? "Other";
        Form.Status = Form.Status?.Trim() ?? "Needed";
        Form.Source = Form.Source?.Trim() ?? "";
        Form.DocumentLocation = Form.DocumentLocation?.Trim() ?? "";
        Form.Notes = Form.Notes?.Trim() ?? "";
        // ReceivedDate is null both for blank text and for text that fails to parse; the check on
        // ReceivedDateText below tells the two apart.
        Form.ReceivedDate = WeeklyCheckRecord.ParseDateOrNull(Form.ReceivedDateText);

        if (Form.Name.Length == 0)
            ModelState.AddModelError("Form.Name", "Give the document a name.");
        if (Form.Name.Length > 160)
            ModelState.AddModelError("Form.Name", "Use 160 characters or fewer.");
        // The match ignores case, so "needed" passes, but the value is stored as typed rather than
        // in the catalog's casing.
        if (!TaxDocumentOrganizerCatalog.Categories.Contains(Form.Category, StringComparer.OrdinalIgnoreCase))
            ModelState.AddModelError("Form.Category", "Pick a listed category.");
        if (!TaxDocumentOrganizerCatalog.Statuses.Contains(Form.Status, StringComparer.OrdinalIgnoreCase))
            ModelState.AddModelError("Form.Status", "Pick a listed status.");
        if (Form.Source.Length > 180)
            ModelState.AddModelError("Form.Source", "Use 180 characters or fewer.");
        if (Form.DocumentLocation.Length > 240)
            ModelState.AddModelError("Form.DocumentLocation", "Use 240 characters or fewer.");
        if (!string.IsNullOrWhiteSpace(Form.ReceivedDateText) && Form.ReceivedDate is null)
            ModelState.AddModelError("Form.ReceivedDateText", "Use YYYY-MM-DD or leave it blank.");
        if (Form.Notes.Length > 2000)
            ModelState.AddModelError("Form.Notes", "Keep notes under 2,000 characters.");

        // A positive DocumentId keeps the page in edit mode and keeps the user's year, status and
        // category. For a new entry, LoadAsync resets those three fields to their defaults.
        if (!ModelState.IsValid)
        {
            EditingDocumentId = Form.DocumentId > 0 ? Form.DocumentId : null;
            await LoadAsync(Form.TaxYear, ct);
            return Page();
        }

        // Only the tax year has its own column; all other fields go into one JSON payload that is
        // encrypted as a single blob.
        var payload = new TaxDocumentPayload(
            Form.Name,
            Form.Category,
            Form.Status,
            Form.Source,
            Form.ReceivedDate,
            Form.DocumentLocation,
            Form.Notes);

        await _db.WriteAsync(async conn =>
        {
            if (Form.DocumentId is int id && id > 0)
            {
                await conn.ExecuteAsync(
                    """
                    update tax_document_record
                    set tax_year = @year,
                        payload_blob = @blob
                    where tax_document_record_id = @id
                    """,
                    new { id, year = Form.TaxYear, blob = _encryption.EncryptString(JsonSerializer.Serialize(payload)) },
                    ct);
            }
            else
            {
                // created_on is written only on insert, as UTC in round-trip "O" format; an update
                // leaves it unchanged.
                await conn.ExecuteAsync(
                    """
                    insert into tax_document_record (tax_year, payload_blob, created_on)
                    values (@year, @blob, @created)
                    """,
                    new
                    {
                        year = Form.TaxYear,
                        blob = _encryption.EncryptString(JsonSerializer.Serialize(payload)),
                        created = DateTime.UtcNow.ToString("O")
                    },
                    ct);
            }
        }, ct);

        // The message survives the redirect in TempData and is picked up by LoadAsync on the next
        // GET.
        TempData["Flash"] = Form.DocumentId is > 0
            ? "Document updated."
            : "Document added to the tax-year organizer.";
        return RedirectToPage(new { year = Form.TaxYear });
    }

    /// <summary>
    /// year is used only to redirect back to the same organizer year.
    /// </summary>
    public async Task<IActionResult> OnPostDeleteAsync(int id, int year, CancellationToken ct)
    {
        await _db.WriteAsync(conn => conn.ExecuteAsync(
            "delete from tax_document_record where tax_document_record_id = @id",
            new { id },
            ct), ct);
        TempData["Flash"] = "Document removed.";
        return RedirectToPage(new { year });
    }

    private async Task LoadAsync(int? year, CancellationToken ct)
    {
        Report = await _readinessService.LoadTaxDocumentOrganizerAsync(_db, year, ct);

        // Only a new entry (DocumentId zero or less) gets defaults. Its category is the first
        // checklist item's category, or the first catalog category when the checklist is empty.
        if (Form.DocumentId <= 0)
        {
            Form.TaxYear = Report.TaxYear;
            Form.Status = "Needed";
            Form.Category = Report.Checklist.FirstOrDefault()?.Category ?? TaxDocumentOrganizerCatalog.Categories[0];
        }

        // Values that are not strings give null. Reading a message marks it for removal, so it
        // shows once.
        FlashMessage = TempData.TryGetValue("Flash", out var flash) ? flash as string : null;
        ErrorMessage = TempData.TryGetValue("Error", out var error) ? error as string : null;
    }
}
