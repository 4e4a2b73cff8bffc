/*
 * Lists a tax year's documents and checklist and lets the owner add, edit or remove records.
 * Partner-scoped requests are redirected before any handler runs, so both GET and POST handlers
 * are covered. GET and a failed save both go through Load, which fetches the organizer report for
 * the year and fills Form either with the record being edited or with a fresh default. A
 * successful save or delete redirects with the year, so the list reopens on that year.
 */
using ZenviVia.Core;
using ZenviVia.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace ZenviVia.Pages;

public class TaxDocumentsModel : PageModel
{
    private readonly DataService _data;
    public TaxDocumentOrganizerReport Report { get; private set; } = new();
    [BindProperty]
    public TaxDocumentRecord Form { get; set; } = new();
    public int? EditingDocumentId { get; private set; }
    [TempData]
    public string? FlashMessage { get; set; }
    [TempData]
    public string? ErrorMessage { get; set; }

    public TaxDocumentsModel(DataService data)
    {
        _data = data;
    }

    public override void OnPageHandlerExecuting(PageHandlerExecutingContext context)
    {
        if (_data.IsRequestScopedToPartner)
        {
            context.Result = RedirectToPage("/Index");
        }
        base.OnPageHandlerExecuting(context);
    }

    public void OnGet(int? year = null, int? editId = null)
    {
        Load(year, editId);
    }

    public IActionResult OnPostSave()
    {
        // The explore boundary is applied only when adding; edits of an existing id skip it.
        if (Form.DocumentId <= 0)
        {
            var boundary = ExploreGuards.ExploreOwnDataBoundary(this, "add-tax-document");
            if (boundary is not null) return boundary;
        }

        // If today falls in year Y, tax years 2000 through Y+1 are accepted.
        if (Form.TaxYear < 2000 || Form.TaxYear > DateTime.Today.Year + 1)
        {
            ModelState.AddModelError("Form.TaxYear", "Use a reasonable tax year.");
        }

        if (string.IsNullOrWhiteSpace(Form.Category))
        {
            ModelState.AddModelError("Form.Category", "Choose a category.");
        }

        if (string.IsNullOrWhiteSpace(Form.Name))
        {
            ModelState.AddModelError("Form.Name", "Name the document.");
        }

        if (!ModelState.IsValid)
        {
            // The page is returned rather than redirected, so ModelState errors reach the view. A
            // zero year or id is passed as null, letting the report pick its own year.
            Load(Form.TaxYear > 0 ? Form.TaxYear : null, Form.DocumentId > 0 ? Form.DocumentId : null);
            ErrorMessage = "Check the highlighted fields and try again.";
            return Page();
        }

        // The save gives a new document its id, so whether it was new is read before it.
        bool added = Form.DocumentId <= 0;
        _data.SaveTaxDocument(Form);
        FlashMessage = added ? "Tax document added." : "Tax document updated.";
        return RedirectToPage(new { year = Form.TaxYear });
    }

    public IActionResult OnPostDelete(int id, int year)
    {
        var deleted = _data.DeleteTaxDocument(id);
        // Nothing is flashed when no record matched the id; the page just reloads.
        if (deleted)
        {
            FlashMessage = "Tax document removed.";
        }
        return RedirectToPage(new { year });
    }

    private void Load(int? year, int? editId)
    {
        Report = _data.GetTaxDocumentOrganizer(year);
        EditingDocumentId = editId;

        if (editId.HasValue)
        {
            // An edit id that no record in this year matches yields a blank record for the
            // report's year.
            Form = Report.Records.FirstOrDefault(d => d.DocumentId == editId.Value)
                   ?? new TaxDocumentRecord { TaxYear = Report.TaxYear };
            return;
        }

        // The report's own year is used rather than the year argument, so a null year still gets
        // the year the organizer settled on.
        if (Form.DocumentId == 0)
        {
            Form = new TaxDocumentRecord
            {
                TaxYear = Report.TaxYear,
                Category = Report.Checklist.FirstOrDefault()?.Category ?? "Tax starter",
                Status = "Needed"
            };
        }
    }
}
