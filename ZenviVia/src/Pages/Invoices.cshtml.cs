/*
 * Backs the page that lists, edits and exports invoices and estimates, which share one document
 * type and one store. A GET request loads the store into sorted lists, summary counts and one
 * filtered, searched list for the active kind tab. Download handlers render PDFs, an email draft,
 * CSV exports, the logo and attachments. POST handlers validate the bound form fields, write
 * through the invoice service, and redirect with a one-shot Toast and a fragment naming the page
 * section. The income panel links a paid invoice, or each of its payments, to a ledger deposit
 * through the data service, and the history handlers preview, commit or cancel an imported CSV
 * history by token.
 */
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using ZenviVia.Core;
using ZenviVia.Services;

namespace ZenviVia.Pages;

/// <summary>
/// Caps the whole request and any multipart body at 30,000,000 bytes. The int.MaxValue buffer
/// threshold keeps form bodies in memory up to that cap instead of spilling them to disk. The logo
/// and each history CSV have their own smaller checks below.
/// </summary>
[RequestSizeLimit(30_000_000L)]
[RequestFormLimits(MultipartBodyLengthLimit = 30_000_000L,
    MemoryBufferThreshold = int.MaxValue,
    BufferBodyLengthLimit = 30_000_000L)]
public class InvoicesModel : Microsoft.AspNetCore.Mvc.RazorPages.PageModel
{
    /// <summary>
    /// Injected services. Each request gets a fresh page model, so nothing here carries over
    /// between requests except the TempData Toast.
    /// </summary>
    private readonly InvoiceService _invoices;
    private readonly InvoicePdfService _pdf;
    private readonly InvoiceEmailDraftService _emailDrafts;
    private readonly ClientStatementPdfService _statementPdf;
    private readonly DataService _data;
    private readonly BusinessReportService _businessReports;

    /// <summary>
    /// Starts as an empty profile so Money and DisplayNumber still work before Load runs. Handlers
    /// that format money without calling Load set it first.
    /// </summary>
    public InvoiceProfile Profile { get; private set; } = new();
    /// <summary>
    /// Placeholder until Load copies the store's real next number.
    /// </summary>
    public int NextInvoiceNumber { get; private set; } = 1001;
    /// <summary>
    /// Holds both kinds. Load orders invoices before estimates and, within each kind, by descending
    /// number. Invoices and Estimates are filtered slices of this list.
    /// </summary>
    public List<Invoice> AllDocuments { get; private set; } = new();
    public List<Invoice> Invoices { get; private set; } = new();
    public List<Invoice> Estimates { get; private set; } = new();
    public List<InvoiceClient> Clients { get; private set; } = new();
    public List<InvoiceClientSummary> ClientSummaries { get; private set; } = new();
    public List<RecurringInvoiceTemplate> RecurringTemplates { get; private set; } = new();
    /// <summary>
    /// The list shown under the active kind tab after the status filter and the search query are
    /// applied.
    /// </summary>
    public List<Invoice> FilteredInvoices { get; private set; } = new();
    public List<InvoiceAgingBucket> AgingBuckets { get; private set; } = new();

    /// <summary>
    /// Pairs one payment that has no live deposit link with the deposits it may still be linked to.
    /// </summary>
    public sealed record PaymentDepositMatch(InvoicePayment Payment, List<DepositCandidate> Candidates);

    /// <summary>
    /// Default tabs. Load rebuilds them with the real request path and the partner-scope flag.
    /// </summary>
    public LedgerTabsModel LedgerTabs { get; private set; } =
        LedgerRoomPresentation.TabsFor("business", "/Invoices", false);

    /// <summary>
    /// Replaced by Load with a read built from this request's metrics.
    /// </summary>
    public LedgerRoomRead RoomRead { get; private set; } = LedgerRoomRead.Empty;
    public string ActiveKind { get; private set; } = "Invoice";
    /// <summary>
    /// "active" is also the value NormalizeFilter falls back to for any filter the active kind does
    /// not accept.
    /// </summary>
    public string ActiveFilter { get; private set; } = "active";
    public string SearchQuery { get; private set; } = "";

    /// <summary>Every eligible deposit per unmatched payment, so payments
    /// paid the same day are never offered the same deposit twice.</summary>
    public List<PaymentDepositMatch> PaymentMatches { get; private set; } = new();

    /// <summary>Combined-total deposits for an invoice that has more than
    /// one payment.</summary>
    public List<DepositCandidate> AggregateCandidates { get; private set; } = new();

    /// <summary>
    /// Receives every service through the constructor. The invoice service owns documents, clients,
    /// templates, logo and attachments, and the data service owns ledger transactions, categories
    /// and accounts.
    /// </summary>
    public InvoicesModel(InvoiceService invoices, InvoicePdfService pdf, InvoiceEmailDraftService emailDrafts,
        ClientStatementPdfService statementPdf, DataService data, BusinessReportService businessReports)
    {
        _invoices = invoices;
        _pdf = pdf;
        _emailDrafts = emailDrafts;
        _statementPdf = statementPdf;
        _data = data;
        _businessReports = businessReports;
    }

    /// <summary>
    /// Runs before every handler on this page. A partner-scoped request is sent to /Index whatever
    /// it asked for. Setting context.Result short-circuits the handler, so nothing below runs for
    /// that request.
    /// </summary>
    public override void OnPageHandlerExecuting(Microsoft.AspNetCore.Mvc.Filters.PageHandlerExecutingContext context)
    {
        if (_data.IsRequestScopedToPartner)
        {
            context.Result = RedirectToPage("/Index");
        }
        else
        {
            // The plain OnGet has no handler name. Every other handler here has one, including the
            // named GET downloads such as Pdf and RegisterCsv, so all of them count as writes in
            // the check below.
            var name = context.HandlerMethod?.Name;
            // Example: a POST to SaveInvoice, or a GET to ?handler=Pdf, while the store cannot be
            // read is redirected to the bare page. That page's OnGet then sets StoreUnreadable and
            // skips recurring generation.
            var isWrite = (!string.IsNullOrEmpty(name)) || !HttpMethods.IsGet(Request.Method);
            if (isWrite && _invoices.IsStoreUnreadable())
            {
                context.Result = RedirectToPage("/Invoices");
            }
        }
        // The base filter hook still runs after a Result has been set.
        base.OnPageHandlerExecuting(context);
    }

    /// <summary>
    /// Only OnGet sets this flag. Every other handler leaves it false.
    /// </summary>
    public bool StoreUnreadable { get; private set; }

    // ---------- Downloads ----------

    public IActionResult OnGetPdf(string id)
    {
        // An unknown id returns 404 before any profile or logo is read.
        var invoice = _invoices.GetInvoice(id);
        if (invoice == null) return NotFound();
        var profile = _invoices.GetProfile();
        // The logo bytes may be null when no logo is stored. The PDF renderer receives them as
        // they are.
        var bytes = _pdf.Render(invoice, profile, _invoices.GetLogoBytes());
        // Download names carry the kind, the prefix, and the zero padding —
        // exactly what the document shows as its number.
        var base_ = $"{DocumentLabel(invoice)}-{FileStem(InvoiceNumberFormatter.Format(profile, invoice.Number))}";
        // Example: an estimate whose formatted number comes out as "EST 0042" gets the name
        // Estimate-EST-0042.pdf, because FileStem turns the space into a dash.
        return File(bytes, "application/pdf", $"{base_}.pdf");
    }

    public IActionResult OnGetEmailDraft(string id)
    {
        // The draft is stamped with the current local time. A null result, when the id is unknown
        // or the draft can't be built, becomes a 404.
        var draft = _emailDrafts.Build(id, DateTimeOffset.Now);
        if (draft == null) return NotFound();

        // Tells the browser to keep the declared message/rfc822 type instead of guessing one from
        // the content.
        Response.Headers["X-Content-Type-Options"] = "nosniff";

        return File(
            draft.Content,
            "message/rfc822",
            draft.FileName);
    }

    /// <summary>
    /// Serves the stored logo so the page can show it. The content type comes from the stored file
    /// name's extension, not from the bytes.
    /// </summary>
    public IActionResult OnGetLogo()
    {
        var bytes = _invoices.GetLogoBytes();
        if (bytes == null) return NotFound();
        // The extension is lowercased, so LOGO.PNG and logo.png both map to image/png. Any
        // extension missing from the switch falls back to application/octet-stream.
        var ext = Path.GetExtension(_invoices.GetProfile().LogoFileName).ToLowerInvariant();
        var contentType = ext switch
        {
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".webp" => "image/webp",
            ".gif" => "image/gif",
            _ => "application/octet-stream",
        };
        return File(bytes, contentType);
    }

    public IActionResult OnGetRegisterCsv()
    {
        // Loading with the "all" filter fills Invoices with every invoice. The filter only narrows
        // FilteredInvoices, and the export reads Invoices.
        Load("all");
        var csv = BuildInvoiceRegisterCsv(Invoices);
        // The file name carries today's date as yyyyMMdd, so exports taken on different days don't
        // overwrite each other.
        return CsvFile(csv, $"BrimeMex-InvoiceRegister-{DateTime.Today:yyyyMMdd}.csv");
    }

    public IActionResult OnGetAgingCsv()
    {
        // Same load as the register. The aging builder then keeps only sent or partial invoices.
        Load("all");
        var csv = BuildInvoiceAgingCsv(Invoices);
        return CsvFile(csv, $"BrimeMex-InvoiceAging-{DateTime.Today:yyyyMMdd}.csv");
    }

    public IActionResult OnGetClientStatementPdf(string clientId)
    {
        // A null statement, for example for an unknown client id, becomes a 404.
        var statement = _invoices.BuildClientStatement(clientId);
        if (statement == null) return NotFound();

        var bytes = _statementPdf.Render(statement, _invoices.GetProfile(), _invoices.GetLogoBytes());
        // The client's name passes through FileStem, so punctuation and spaces become single
        // dashes, capped at 80 characters.
        var filename = $"BrimeMex-ClientStatement-{FileStem(statement.Client.Name)}-{DateTime.Today:yyyyMMdd}.pdf";
        return File(bytes, "application/pdf", filename);
    }

    public IActionResult OnGetBusinessLedgerCsv(int? year = null)
    {
        // A missing year means this year. Any year before 2000 or later than next year is replaced
        // by this year. Example: in 2025, year=2030 becomes 2025, while 2026 is kept.
        var selectedYear = year ?? DateTime.Today.Year;
        if (selectedYear < 2000 || selectedYear > DateTime.Today.Year + 1)
            selectedYear = DateTime.Today.Year;

        return CsvFile(BuildBusinessLedgerCsv(selectedYear), $"BrimeMex-BusinessLedger-{selectedYear}.csv");
    }

    public IActionResult OnGetAttachment(string id, string attachmentId)
    {
        // Two separate 404s: one when the invoice has no attachment with that id, one when the
        // record exists but its stored bytes can't be read.
        var attachment = _invoices.GetAttachment(id, attachmentId);
        if (attachment == null) return NotFound();

        var bytes = _invoices.GetAttachmentBytes(attachment);
        if (bytes == null) return NotFound();

        // The stored content type comes from the upload. nosniff stops the browser from guessing a
        // different type.
        Response.Headers["X-Content-Type-Options"] = "nosniff";
        return File(bytes, attachment.ContentType, attachment.OriginalFileName);
    }

    // ---------- Summaries ----------

    public decimal OutstandingTotal { get; private set; }
    public decimal PaidTotal { get; private set; }
    /// <summary>
    /// Filled by Load from the invoice list only. Estimates never add to these counts or totals.
    /// </summary>
    public int OverdueCount { get; private set; }
    public int DraftCount { get; private set; }
    public int SentCount { get; private set; }
    public int PartialCount { get; private set; }
    public int DueSoonCount { get; private set; }
    public int MissingDueDateCount { get; private set; }
    public int NeedsIncomeMatchCount { get; private set; }
    public int InvoiceCount { get; private set; }
    public int EstimateCount { get; private set; }
    public int RecurringTemplateCount { get; private set; }
    public int RecurringDueCount { get; private set; }
    public decimal OverdueTotal { get; private set; }

    /// <summary>
    /// Every ActiveDocument* label and the route word below come from ActiveKind alone. Changing
    /// how kinds normalise changes all of them together.
    /// </summary>
    public bool ActiveKindIsEstimate => InvoiceKind.IsEstimate(ActiveKind);
    /// <summary>
    /// The lowercase word used in kind= query strings. The handlers pass the same two words through
    /// KindRouteFor.
    /// </summary>
    public string ActiveKindRoute => ActiveKindIsEstimate ? "estimate" : "invoice";
    public string ActiveDocumentLabel => ActiveKindIsEstimate ? "Estimate" : "Invoice";
    public string ActiveDocumentLabelLower => ActiveKindIsEstimate ? "estimate" : "invoice";
    public string ActiveDocumentLabelPlural => ActiveKindIsEstimate ? "Estimates" : "Invoices";
    public int ActiveDocumentCount => ActiveKindIsEstimate ? EstimateCount : InvoiceCount;

    /// <summary>
    /// Set by OnGet from the edit and view query values, after Load. Both may be set on one
    /// request.
    /// </summary>
    public Invoice? Editing { get; private set; }
    public Invoice? Viewing { get; private set; }
    /// <summary>
    /// Only set on the panel path for an invoice not yet recorded as income. Null there means
    /// income tracking has no category, which also stops candidate matching.
    /// </summary>
    public int? GrossReceiptsCategoryId { get; private set; }
    /// <summary>
    /// Only set for an invoice already recorded as income, and only when its linked transaction is
    /// still in the ledger.
    /// </summary>
    public LedgerTransaction? LinkedDeposit { get; private set; }
    public ProvenanceInfo? LinkedDepositProvenance { get; private set; }

    /// <summary>When a deposit matched to an invoice no longer counts for it,
    /// the reason, so the page can say so.</summary>
    public string? DeadLinkNotice { get; private set; }

    /// <summary>True when a dead deposit is not part of a transfer pair, so the
    /// page can point the owner at a fix instead of only explaining.</summary>
    public bool DeadLinkDepositFixable { get; private set; }

    /// <summary>True when the dead link is a paired transfer, which no button
    /// can repair: the page must explain it instead of offering a safe fix.</summary>
    public bool DeadLinkDepositPairedAsTransfer { get; private set; }

    /// <summary>A "show me this transaction" link, so the owner is never left
    /// to find it by hand; it filters the transactions to the deposit's date.</summary>
    public string? DeadLinkDepositHref { get; private set; }

    /// <summary>What to do about the dead deposit: a negative one needs its
    /// amount put back, a split needs removing first.</summary>
    public string? DeadLinkFixHint { get; private set; }

    /// <summary>Set when any document's deposit links could not be checked.</summary>
    public bool DepositLinksUnchecked { get; private set; }

    /// <summary>Set when the income panel's data could not be read, so the invoice
    /// can neither be matched nor corrected.</summary>
    public bool IncomePanelUnchecked { get; private set; }

    // ---------- Form bindings ----------

    [TempData] public string? Toast { get; set; }

    /// <summary>
    /// The invoice editor's fields. FormId is empty for a new document and holds the id when
    /// editing one.
    /// </summary>
    [BindProperty] public string? FormId { get; set; }
    [BindProperty] public string? Kind { get; set; }
    [BindProperty] public string? ClientId { get; set; }
    [BindProperty] public string? ClientName { get; set; }
    [BindProperty] public string? ClientDetails { get; set; }
    [BindProperty] public DateTime? IssueDate { get; set; }
    [BindProperty] public DateTime? DueDate { get; set; }
    [BindProperty] public string? Reference { get; set; }
    [BindProperty] public string? Terms { get; set; }
    [BindProperty] public string? PaymentLink { get; set; }
    [BindProperty] public string? TaxLabel { get; set; }
    [BindProperty] public decimal? TaxRatePercent { get; set; }
    [BindProperty] public string? Notes { get; set; }
    /// <summary>
    /// Four parallel columns, one entry per editor row. They can arrive with different lengths, and
    /// OnPostSaveInvoice pads the short ones.
    /// </summary>
    [BindProperty] public List<string>? LineName { get; set; }
    [BindProperty] public List<string>? LineDescription { get; set; }
    [BindProperty] public List<decimal>? LineQuantity { get; set; }
    [BindProperty] public List<decimal>? LineRate { get; set; }

    /// <summary>
    /// The business profile form, read only by OnPostSaveProfile.
    /// </summary>
    [BindProperty] public string? BizName { get; set; }
    [BindProperty] public string? BizDetails { get; set; }
    [BindProperty] public string? BizPayment { get; set; }
    [BindProperty] public string? BizPaymentLink { get; set; }
    [BindProperty] public string? BizCurrency { get; set; }
    [BindProperty] public string? BizAccent { get; set; }
    [BindProperty] public string? BizPrefix { get; set; }
    /// <summary>
    /// OnPostSaveProfile clamps padding to 0–12. A missing next number is sent to validation as 0.
    /// </summary>
    [BindProperty] public int? BizNumberPadding { get; set; }
    [BindProperty] public int? BizNextInvoiceNumber { get; set; }
    [BindProperty] public string? BizPageSize { get; set; }
    /// <summary>
    /// When RemoveLogo is set, any upload sent with it is ignored.
    /// </summary>
    [BindProperty] public IFormFile? LogoUpload { get; set; }
    [BindProperty] public bool RemoveLogo { get; set; }

    /// <summary>
    /// The client form. An empty ClientFormId is passed through as it is to SaveClient.
    /// </summary>
    [BindProperty] public string? ClientFormId { get; set; }
    [BindProperty] public string? ClientFormName { get; set; }
    [BindProperty] public string? ClientFormDetails { get; set; }
    [BindProperty] public string? ClientFormEmail { get; set; }

    /// <summary>
    /// The recurring template forms. The source invoice id names the invoice whose lines the
    /// template copies.
    /// </summary>
    [BindProperty] public string? RecurringSourceInvoiceId { get; set; }
    [BindProperty] public string? RecurringTemplateId { get; set; }
    [BindProperty] public string? RecurringName { get; set; }
    [BindProperty] public string? RecurringCadence { get; set; }
    [BindProperty] public DateTime? RecurringStartDate { get; set; }
    [BindProperty] public int? RecurringDueInDays { get; set; }
    [BindProperty] public bool RecurringPaused { get; set; }

    /// <summary>Runs an invoice-store write. On a refusal it sets the notice to say
    /// why, instead of letting the failure escape this page.</summary>
    /// <param name="sideEffectNote">Said after a refusal, so the notice states what
    /// was or wasn't already saved.</param>
    private bool TryInvoiceWrite(Action write, string sideEffectNote = "Nothing was changed.")
    {
        // Only InvoiceSaveException is caught. Any other exception still escapes to the framework.
        // Callers redirect straight away on false, so the Toast set here is the one shown.
        // Example: message "Disk full." with the default note gives "⚠ Disk full. Nothing was
        // changed.", and Trim drops the trailing space when the note is empty.
        try
        {
            write();
            return true;
        }
        catch (InvoiceSaveException e)
        {
            Toast = $"⚠ {e.Message} {sideEffectNote}".Trim();
            return false;
        }
    }

    /// <summary>
    /// One file per request. OnPostAddAttachment reads it fully into memory before storing it.
    /// </summary>
    [BindProperty] public IFormFile? AttachmentUpload { get; set; }

    // ---------- Actions ----------

    public void OnGet(string? edit, string? view, string? filter, string? q, string? kind = null)
    {
        // Starts empty, so the created-drafts message below sees a count of zero when generation
        // is skipped or refused.
        var generatedRecurring = new RecurringGenerationResult(Array.Empty<Invoice>());
        // The store is checked first because generating recurring drafts writes to it.
        StoreUnreadable = _invoices.IsStoreUnreadable();
        // A refused generation sets the Toast itself, and that Toast then wins over the messages
        // below.
        if (!StoreUnreadable)
            TryInvoiceWrite(() => generatedRecurring = _invoices.GenerateDueRecurringInvoices(), "Your existing invoices are unaffected.");

        // One-shot: a refusal stored by an earlier migration.
        var refusedMigration = _invoices.TakePendingMigrationRefusal();
        // A Toast carried over from a redirect, or set by a refused generation, takes precedence.
        // The refusal is then not shown on this request.
        if (refusedMigration != null && string.IsNullOrWhiteSpace(Toast))
            Toast = $"⚠ {refusedMigration} Your invoices are unchanged and still listed below.";

        // Example: 1 gives "Created 1 recurring draft invoice." and 3 gives "Created 3 recurring
        // draft invoices."
        if (generatedRecurring.Count > 0 && string.IsNullOrWhiteSpace(Toast))
            Toast = $"✓ Created {generatedRecurring.Count} recurring draft invoice{(generatedRecurring.Count == 1 ? "" : "s")}.";

        // When both are given, edit wins over view. The focused document's own kind picks the tab,
        // so opening an estimate shows the estimates list even if kind says invoice.
        var focused = !string.IsNullOrEmpty(edit) ? _invoices.GetInvoice(edit)
            : !string.IsNullOrEmpty(view) ? _invoices.GetInvoice(view)
            : null;
        // Load runs before Editing and Viewing are set. FormKind and the income panel read state
        // that Load fills.
        Load(filter, q, focused?.Kind ?? kind);
        if (!string.IsNullOrEmpty(edit))
            Editing = _invoices.GetInvoice(edit);
        if (!string.IsNullOrEmpty(view))
            Viewing = _invoices.GetInvoice(view);

        // The panel is prepared only for an invoice, not an estimate, that is either waiting for a
        // deposit match or already recorded as income. Only read failures the data service
        // recognises are caught here.
        if (Viewing is { IsInvoice: true } &&
            (Viewing.NeedsDepositMatch || Viewing.IsRecordedAsIncome))
            try
            {
                PrepareIncomePanel(Viewing);
            }
            catch (Exception ex) when (DataService.IsDataReadFailure(ex))
            {
                // Every panel property is reset, so a read that failed halfway through never shows
                // a partial panel next to the unchecked notice.
                IncomePanelUnchecked = true;
                LinkedDeposit = null;
                LinkedDepositProvenance = null;
                PaymentMatches = new List<PaymentDepositMatch>();
                AggregateCandidates = new List<DepositCandidate>();
                DeadLinkNotice = null;
                DeadLinkDepositFixable = false;
                DeadLinkDepositPairedAsTransfer = false;
                DeadLinkDepositHref = null;
                DeadLinkFixHint = null;
            }
    }

    /// <summary>
    /// Has two paths. A recorded invoice only looks up its linked deposit and a provenance badge,
    /// then returns. Any other invoice resolves the income category, builds a dead-link notice with
    /// a repair hint, and then lists candidate deposits for each unmatched payment and for the
    /// combined total.
    /// </summary>
    private void PrepareIncomePanel(Invoice inv)
    {
        if (inv.IsRecordedAsIncome)
        {
            // Read only the committed category. Resolving it here would
            // create a fallback and start mutating on a read-only view.
            LinkedDeposit = _data.LoadLedgerTransactions()
                .FirstOrDefault(t => t.TransactionId == inv.LinkedTransactionId);
            // A linked id that is no longer in the ledger leaves both LinkedDeposit and its
            // provenance null.
            if (LinkedDeposit is { } deposit)
            {
                LinkedDepositProvenance = ProvenanceBadge.ForDerived(
                    "This paid invoice is matched to the business-account deposit that settled it, so it's counted once in your Schedule C gross receipts.",
                    deposit.Date,
                    DateTime.Today,
                    _data.IsDemoData(),
                    Array.Empty<string>());
            }
            return;
        }

        // Null means income tracking has no category yet. The dead-link block below still runs,
        // but the check after it stops before any candidates are gathered.
        GrossReceiptsCategoryId = _data.ResolveGrossReceiptsCategoryId();

        // A dead link looks identical to "no deposit recorded" on its own, so
        // say what actually happened and that the money has left gross receipts.
        if (inv.HasDeadDepositLink)
        {
            var reasons = inv.DeadDepositLinkReasons();
            // Picks one of four notices. Every reason is an amount change, or every reason keeps
            // its activity, or only some do, or none do. An empty reason list takes the first
            // branch, since All is true when there are no elements.
            DeadLinkNotice = reasons.All(r => r.StartsWith("the deposit's amount changed", StringComparison.Ordinal))
                ? "A deposit matched to this invoice earlier no longer matches its payment — "
                  + string.Join("; ", reasons)
                  + ". This invoice isn't recorded as business income until the amount is corrected "
                  + "or the payment is matched to a deposit again."
                : reasons.All(DataService.ReasonKeepsLineOneActivity)
                    ? "A deposit matched to this invoice earlier no longer counts for it — "
                      + string.Join("; ", reasons)
                      + ". This invoice isn't recorded as business income until that deposit is corrected "
                      + "or the payment is matched to a deposit again."
                    : reasons.Any(DataService.ReasonKeepsLineOneActivity)
                        ? "Deposits matched to this invoice earlier no longer count for it — "
                          + string.Join("; ", reasons)
                          + ". This invoice isn't recorded as business income until those deposits are "
                          + "corrected or its payments are matched again."
                        : "A deposit matched to this invoice earlier no longer counts as business income — "
                          + string.Join("; ", reasons)
                          + ". Its money is off your Schedule C gross receipts until that deposit counts "
                          + "again or the payment is matched to a deposit again.";

            // Only a deposit that still exists can be shown and repaired, so
            // the owner is never left hunting for the transaction.
            var deadDepositIds = new int?[] { inv.LinkedTransactionId }
                .Concat(inv.Payments.Select(p => p.LinkedTransactionId))
                .OfType<int>()
                .Where(id => !inv.DepositLinkIsLive(id))
                .Distinct()
                .ToList();

            // Grouping by id and keeping the last row means a transaction id that appears more
            // than once resolves to the last row loaded.
            var transactions = _data.LoadLedgerTransactions();
            var ledgerById = transactions.GroupBy(t => t.TransactionId)
                .ToDictionary(g => g.Key, g => g.Last());

            // Dead ids that are no longer in the ledger are dropped, because there is nothing left
            // to show or repair.
            var deadDeposits = deadDepositIds
                .Where(ledgerById.ContainsKey)
                .Select(id => ledgerById[id])
                .ToList();
            // The first dead deposit outside any transfer group is the one offered for repair.
            // Example: one transfer deposit and one plain deposit give fixable = the plain one and
            // paired = false. No surviving dead deposits leave both flags false.
            var fixable = deadDeposits.FirstOrDefault(t => string.IsNullOrWhiteSpace(t.TransferGroupId));
            DeadLinkDepositFixable = fixable != null;
            DeadLinkDepositPairedAsTransfer = deadDeposits.Count > 0 && fixable == null;
            if (fixable != null)
            {
                // Invariant yyyy-MM-dd with the same Since and Until limits the list to that one
                // day. IncludeExcluded keeps a deposit that was excluded from reports in view.
                var date = fixable.Date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                DeadLinkDepositHref = $"/Transactions?Since={date}&Until={date}&IncludeExcluded=true";

                // The reason the link stopped working says what the repair is.
                DeadLinkFixHint = DeadDepositFixHint(fixable, inv.DeadDepositLinks[fixable.TransactionId]);
            }
        }

        // Matching needs both a resolved category and money already paid. A draft or unpaid
        // invoice ends here with empty match lists.
        if (GrossReceiptsCategoryId is not int || inv.AmountPaid <= 0m) return;

        // Loaded once so every candidate is checked against the same snapshot of every invoice's
        // links.
        var allInvoices = _invoices.GetInvoices();
        // Each payment is matched on its own amount and date. A candidate stays only when
        // RejectionReason finds no conflict with links held by this or any other invoice.
        PaymentMatches = inv.UnmatchedPayments
            .Select(p => new PaymentDepositMatch(
                p,
                _data.FindInvoiceDepositMatches(p.Amount, inv.IssueDate, p.Date)
                    .Where(candidate => InvoiceDepositLinks.RejectionReason(
                        allInvoices, inv, p, candidate.TransactionId) == null)
                    .ToList()))
            .ToList();
        // A combined-total link is offered only with more than one payment. It matches on
        // AmountPaid and PaidDate, and passes a null payment so the rejection check treats it as
        // an invoice-level link.
        if (inv.Payments.Count > 1 && InvoiceDepositLinks.AggregateLinkAvailable(inv))
            AggregateCandidates = _data.FindInvoiceDepositMatches(
                    inv.AmountPaid, inv.IssueDate, inv.PaidDate)
                .Where(candidate => InvoiceDepositLinks.RejectionReason(
                    allInvoices, inv, null, candidate.TransactionId) == null)
                .ToList();
    }

    /// <summary>
    /// Says what to do about a matched deposit that stopped counting, in the
    /// state it's in: a split must be removed before its amount can be edited,
    /// and a negative deposit needs its amount put back as money coming in.
    /// </summary>
    private string DeadDepositFixHint(LedgerTransaction row, string reason)
    {
        // Scans every split for this transaction id to decide whether it is split.
        var split = _data.LoadAllSplits().Any(s => s.TransactionId == row.TransactionId);
        // Zero counts as negative here, so a deposit whose amount was set to zero is also told to
        // put the bank amount back.
        var negative = row.Amount <= 0m;
        string deposit;

        // An amount change is handled first and returns. Any other reason falls through to the
        // exclusion, account and category checks below, in that order.
        if (reason.StartsWith("the deposit's amount changed", StringComparison.Ordinal))
        {
            deposit = "set its amount back to "
                      + (negative ? "the deposit your bank recorded, as money coming in" : "at least the payment it was matched to")
                      + ", and its category back to business income if that changed too";

            return split
                ? "open its split and remove it first (a split row's amount can't be edited), then edit it and " + deposit
                : "edit it and " + deposit;
        }

        // Appended only for negative deposits, so each hint below also asks for the amount to be
        // restored when that is needed too.
        var andAmount = negative ? ", and set its amount back to the deposit your bank recorded, as money coming in" : "";

        // The account is looked up by the deposit's account id. No match is treated the same as a
        // non-business account below.
        var account = _data.LoadAccounts().FirstOrDefault(a => a.AccountId == row.AccountId);

        // An explicit report-exclusion override wins over the budget flag.
        if (row.ReportExclusionOverride is true || (row.ReportExclusionOverride is null && row.ExcludedFromBudget))
            return "edit it and choose Include in budgets and reports" + andAmount;
        // Reached only when the deposit is not excluded from reports. A positive deposit may
        // instead be split so only the payment's share is business.
        if (account == null || !DataService.CountsInBusinessHistory(account))
            return negative
                ? "edit it and move it back to a business account" + andAmount
                : "edit it and move it back to a business account, or split it and mark the payment's share as business";

        // By here the deposit is included and sits on a business account, so only its category,
        // its amount or its split can be what changed.
        return split
            ? negative
                ? "open its split and remove it first (a split row's amount can't be edited), then edit it and set its amount back to the deposit your bank recorded, as money coming in, and its category back to business income"
                : "open its split and put the payment's amount back on a business-income category"
            : "edit it and set its category, and its amount if that changed, back to the business income it was matched as";
    }

    /// <summary>
    /// Fills every list, count and total the page shows from one read of the store. The history
    /// handlers pass readOnly=true, and the store read passes true unless readOnly is set.
    /// </summary>
    private void Load(string? filter = null, string? q = null, string? kind = null, bool readOnly = false)
    {
        // Tabs use the live request path, falling back to /Invoices when there is none.
        LedgerTabs = LedgerRoomPresentation.TabsFor("business",
            CurrentPathOr("/Invoices"), _data.IsRequestScopedToPartner);

        var store = _invoices.Get(!readOnly);
        Profile = store.Profile;
        NextInvoiceNumber = store.NextInvoiceNumber;
        // Example: invoices 1003, 1001 and estimate 1002 come out as 1003, 1001, then estimate
        // 1002.
        AllDocuments = store.Invoices
            .OrderBy(i => i.IsEstimate ? 1 : 0)
            .ThenByDescending(i => i.Number)
            .ToList();
        Invoices = AllDocuments.Where(i => i.IsInvoice).ToList();
        // True when any document, of either kind, reports its deposit links as unchecked.
        DepositLinksUnchecked = AllDocuments.Any(i => i.DepositLinksUnchecked);
        Estimates = AllDocuments.Where(i => i.IsEstimate).ToList();
        // Case-insensitive ordinal ordering, so "acme" and "Acme" sort next to each other.
        Clients = store.Clients.OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase).ToList();
        // Active templates come before paused ones, then by next issue date, then by name without
        // regard to case.
        RecurringTemplates = store.RecurringTemplates
            .OrderBy(t => t.IsPaused ? 1 : 0)
            .ThenBy(t => t.NextIssueDate)
            .ThenBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        ClientSummaries = BuildClientSummaries(Clients, AllDocuments);
        InvoiceCount = Invoices.Count;
        EstimateCount = Estimates.Count;
        RecurringTemplateCount = RecurringTemplates.Count;
        // Only unpaused templates whose next issue date is today or earlier count as due.
        RecurringDueCount = RecurringTemplates.Count(t => !t.IsPaused && t.NextIssueDate.Date <= DateTime.Today);
        AgingBuckets = InvoiceService.GetAgingBucketsFor(AllDocuments);
        // Outstanding counts only sent or partial invoices. Paid total sums every payment,
        // including those on partial and overdue invoices.
        OutstandingTotal = Invoices.Where(IsReceivable).Sum(i => i.Balance);
        PaidTotal = Invoices.Sum(i => i.AmountPaid);
        OverdueCount = Invoices.Count(i => i.IsOverdue);
        OverdueTotal = Invoices.Where(i => i.IsOverdue).Sum(i => i.Balance);
        // Exact, case-sensitive status strings. A status stored in other casing falls into none of
        // these counts.
        DraftCount = Invoices.Count(i => i.Status == "Draft");
        SentCount = Invoices.Count(i => i.Status == "Sent");
        PartialCount = Invoices.Count(i => i.Status == "Partial");
        // Uses the same 0–14 day window as the due-soon filter.
        DueSoonCount = Invoices.Count(i => IsSentDueSoon(i, DateTime.Today));
        MissingDueDateCount = Invoices.Count(i => IsReceivable(i) && i.DueDate == null);
        NeedsIncomeMatchCount = Invoices.Count(i => i.NeedsDepositMatch);

        // The page gives no readiness figure here: -1 with ReadinessKnown false, and attention
        // fixed at 0. Open receivables are sent plus partial invoices.
        RoomRead = LedgerRoomPresentation.BuildBusinessRead(new BusinessRoomMetrics(
            HasAnyActivity: AllDocuments.Count > 0 || Clients.Count > 0 || RecurringTemplates.Count > 0,
            OutstandingReceivables: OutstandingTotal,
            OpenReceivableCount: SentCount + PartialCount,
            OverdueInvoiceCount: OverdueCount,
            ReadinessCount: -1,
            AttentionCount: 0,
            RecurringDraftsDue: RecurringDueCount,
            PaidInvoicesNeedingDepositMatch: NeedsIncomeMatchCount,
            ReadinessKnown: false));

        // The kind is normalised first because the set of valid filters depends on it.
        ActiveKind = InvoiceKind.Normalize(kind);
        ActiveFilter = NormalizeFilter(filter, ActiveKind);
        SearchQuery = (q ?? "").Trim();
        // Only the active kind's list is filtered and searched. The other kind's list stays as
        // Load built it.
        FilteredInvoices = ApplyInvoiceFilter(ActiveKindIsEstimate ? Estimates : Invoices, ActiveFilter, SearchQuery, ActiveKind);
    }

    /// <summary>
    /// Trims and lowercases, then keeps the value only if this kind offers it. Example: " Overdue "
    /// becomes "overdue" for invoices, while "paid" with an estimate kind falls back to "active".
    /// </summary>
    private static string NormalizeFilter(string? filter, string kind)
    {
        var f = (filter ?? "active").Trim().ToLowerInvariant();
        var valid = InvoiceKind.IsEstimate(kind)
            ? f is "all" or "active" or "draft" or "sent" or "accepted" or "declined" or "converted"
            : f is "all" or "active" or "draft" or "sent" or "paid" or "partial" or "current" or "overdue" or "due-soon" or "needs-match";
        return valid ? f : "active";
    }

    /// <summary>
    /// Any filter the switch doesn't name means "active". For estimates that is Draft, Sent or
    /// Accepted. For invoices it is anything not Paid, so overdue and partial invoices stay in
    /// view.
    /// </summary>
    private static List<Invoice> ApplyInvoiceFilter(IEnumerable<Invoice> invoices, string filter, string q, string kind)
    {
        var today = DateTime.Today;
        var filtered = InvoiceKind.IsEstimate(kind) ? filter switch
        {
            "all" => invoices,
            "draft" => invoices.Where(i => i.Status == "Draft"),
            "sent" => invoices.Where(i => i.Status == "Sent"),
            "accepted" => invoices.Where(i => i.Status == "Accepted"),
            "declined" => invoices.Where(i => i.Status == "Declined"),
            "converted" => invoices.Where(i => i.Status == "Converted"),
            _ => invoices.Where(i => i.Status == "Draft" || i.Status == "Sent" || i.Status == "Accepted"),
        } : filter switch
        {
            "all" => invoices,
            "draft" => invoices.Where(i => i.Status == "Draft"),
            "sent" => invoices.Where(i => i.Status == "Sent"),
            "partial" => invoices.Where(i => i.Status == "Partial"),
            "current" => invoices.Where(i => IsSentCurrent(i, today)),
            "overdue" => invoices.Where(i => i.IsOverdue),
            "due-soon" => invoices.Where(i => IsSentDueSoon(i, today)),
            "paid" => invoices.Where(i => i.Status == "Paid"),
            "needs-match" => invoices.Where(i => i.NeedsDepositMatch),
            _ => invoices.Where(i => i.Status != "Paid"), // active
        };
        // The search is case-insensitive and matches client, details, notes, line descriptions,
        // attachment names and the bare number. Example: "10" matches numbers 1010 and 2100. Line
        // names are not searched.
        if (!string.IsNullOrWhiteSpace(q))
        {
            filtered = filtered.Where(i =>
                Contains(i.ClientName, q) ||
                Contains(i.ClientDetails, q) ||
                Contains(i.Notes, q) ||
                i.Number.ToString(System.Globalization.CultureInfo.InvariantCulture).Contains(q, StringComparison.OrdinalIgnoreCase) ||
                i.Lines.Any(l => Contains(l.Description, q)) ||
                i.Attachments.Any(a => Contains(a.OriginalFileName, q)));
        }
        // Open documents come first: estimates by status rank, invoices with Paid last. Then the
        // most days past due, then the earliest due date with no date last, then the highest
        // number.
        return filtered
            .OrderBy(i => InvoiceKind.IsEstimate(kind) ? EstimateStatusRank(i.Status) : (i.Status == "Paid" ? 1 : 0))
            .ThenByDescending(i => InvoiceAgingBucket.DaysPastDue(i, today))
            .ThenBy(i => i.DueDate ?? DateTime.MaxValue)
            .ThenByDescending(i => i.Number)
            .ToList();
    }

    /// <summary>
    /// A null or whitespace field never matches, so an empty client detail can't match any query.
    /// </summary>
    private static bool Contains(string? value, string needle)
        => !string.IsNullOrWhiteSpace(value) && value.Contains(needle, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Accepted estimates sort first as the ones closest to billing. Any unlisted status sorts
    /// after Converted.
    /// </summary>
    private static int EstimateStatusRank(string status) => status switch
    {
        "Accepted" => 0,
        "Sent" => 1,
        "Draft" => 2,
        "Declined" => 3,
        "Converted" => 4,
        _ => 5,
    };

    /// <summary>
    /// Falls back when there is no HTTP context, for example when the model is built outside a
    /// request.
    /// </summary>
    private string CurrentPathOr(string fallback) => PageContext?.HttpContext?.Request.Path.Value ?? fallback;

    /// <summary>An invoice still waiting on payment — sent or partially paid — as
    /// opposed to a draft or a finished, paid one.</summary>
    private static bool IsReceivable(Invoice invoice) =>
        invoice.IsInvoice && invoice.Status is "Sent" or "Partial";

    /// <summary>
    /// Both ends are inclusive. Example: today June 1 counts due dates June 1 through June 15. An
    /// invoice already past due, or one without a due date, is not due soon.
    /// </summary>
    private static bool IsSentDueSoon(Invoice invoice, DateTime today)
    {
        return IsReceivable(invoice)
               && invoice.DueDate.HasValue
               && invoice.DueDate.Value.Date >= today.Date
               && invoice.DueDate.Value.Date <= today.Date.AddDays(14);
    }

    /// <summary>
    /// "current" is the aging key for a receivable that isn't past due. It also covers a receivable
    /// with no due date, which AgingLabel shows as "No due date".
    /// </summary>
    private static bool IsSentCurrent(Invoice invoice, DateTime today)
    {
        return IsReceivable(invoice)
               && InvoiceAgingBucket.KeyFor(invoice, today) == "current";
    }

    /// <summary>
    /// The order keeps failures cheap. The next number and payment link are validated before any
    /// logo file is touched, the logo is written or removed next, and the profile save runs last.
    /// </summary>
    public IActionResult OnPostSaveProfile()
    {
        if (ExploreGuards.ExploreOwnDataBoundary(this, "invoice-profile") is { } guarded) return guarded;

        var p = _invoices.GetProfile();
        var accent = (BizAccent ?? "").Trim();
        // A missing number is sent to validation as 0 rather than skipped, so the validator
        // decides whether 0 is acceptable.
        var nextNumber = BizNextInvoiceNumber ?? 0;
        var nextNumberError = _invoices.ValidateNextInvoiceNumber(nextNumber);
        if (nextNumberError != null)
        {
            Toast = $"⚠ {nextNumberError}";
            return RedirectToPage(null, null, "profile");
        }
        var paymentLink = (BizPaymentLink ?? "").Trim();
        if (!InvoicePaymentLink.Validate(paymentLink, out var paymentLinkError))
        {
            Toast = $"⚠ {paymentLinkError}";
            return RedirectToPage(null, null, "profile");
        }
        // Blank currency becomes "$". An accent that isn't #rrggbb is replaced by the default
        // colour. Example: "#ABC" fails the six-digit pattern and is replaced. Any page size other
        // than exactly "A4" becomes Letter.
        var profile = new InvoiceProfile
        {
            BusinessName = (BizName ?? "").Trim(),
            Details = (BizDetails ?? "").Trim(),
            PaymentInstructions = (BizPayment ?? "").Trim(),
            PaymentLink = paymentLink,
            CurrencySymbol = string.IsNullOrWhiteSpace(BizCurrency) ? "$" : BizCurrency.Trim(),
            AccentColor = Regex.IsMatch(accent, "^#[0-9a-fA-F]{6}$") ? accent : "#b85225",
            NumberPrefix = (BizPrefix ?? "").Trim(),
            NumberPadding = Math.Clamp(BizNumberPadding ?? 0, 0, 12),
            PageSize = BizPageSize == "A4" ? "A4" : "Letter",
            LogoFileName = p.LogoFileName,
        };

        // Every later failure names ONLY what was saved before it.
        var savedBeforeFailure = "Nothing was changed.";

        // Removal is checked first, so a form with both a removal request and an upload only
        // removes the logo.
        if (RemoveLogo)
        {
            // The logo file may already be gone before a later save fails, so
            // the notice names exactly that amount of success.
            _invoices.DeleteLogoFiles();
            profile.LogoFileName = "";
            savedBeforeFailure = "Your logo file was already removed, but your other details were not saved.";
        }
        else if (LogoUpload is { Length: > 0 })
        {
            // Size is checked before type. Either failure redirects before anything is written,
            // leaving the current logo in place.
            if (LogoUpload.Length > 2_000_000L)
            {
                Toast = "⚠ Logo must be under 2 MB.";
                return RedirectToPage(null, null, "profile");
            }
            // The extension comes from the declared content type, not from the uploaded file name.
            // Example: image/jpeg always gives ".jpg".
            if (!LogoExt.TryGetValue(LogoUpload.ContentType, out var ext))
            {
                Toast = "⚠ Logo must be a PNG, JPG, WEBP, or GIF image.";
                return RedirectToPage(null, null, "profile");
            }

            // The whole upload, under 2 MB by this point, is buffered in memory.
            using var ms = new MemoryStream();
            LogoUpload.CopyTo(ms);
            var bytes = ms.ToArray();

            // Decoding with the same image loader the PDF uses confirms the
            // bytes are an image it can draw, not a file that only claims to be one.
            using (var decoded = InvoiceLogoImage.TryDecode(bytes))
            {
                // The decoded image is disposed at the end of the using block. It is used only to
                // prove the bytes decode.
                if (decoded is null)
                {
                    Toast = "⚠ That file is not an image BrimeMex can read, so your current logo was kept. Upload a PNG, JPG, WEBP, or GIF.";
                    return RedirectToPage(null, null, "profile");
                }
            }

            // The service returns the stored name, which replaces the one copied from the old
            // profile.
            profile.LogoFileName = _invoices.WriteLogoFile(bytes, ext);
            savedBeforeFailure = "Your new logo file was already written and the old one removed, but your other details were not saved.";
        }

        try
        {
            // The save can still refuse the next number, for example if it changed since
            // validation, so its result is checked again below.
            nextNumberError = _invoices.SaveProfile(profile, nextNumber);
        }
        catch (InvoiceSaveException e)
        {
            Toast = $"⚠ {e.Message} {savedBeforeFailure}".Trim();
            return RedirectToPage(null, null, "profile");
        }

        // By this point any new logo file has already been written, and this notice does not
        // mention it.
        if (nextNumberError != null)
        {
            Toast = $"⚠ {nextNumberError}";
            return RedirectToPage(null, null, "profile");
        }

        Toast = "✓ Saved your business details.";
        return RedirectToPage(null, null, "profile");
    }

    /// <summary>
    /// A null result from the service means the name was missing, and that is reported as such.
    /// </summary>
    public IActionResult OnPostSaveClient()
    {
        if (ExploreGuards.ExploreOwnDataBoundary(this, "business-client") is { } guarded) return guarded;

        InvoiceClient? saved;
        try
        {
            // A null email is passed as "", while a null name or id is passed through as it is.
            saved = _invoices.SaveClient(ClientFormId, ClientFormName, ClientFormDetails, ClientFormEmail ?? "");
        }
        catch (InvoiceSaveException e)
        {
            Toast = $"⚠ {e.Message}";
            return RedirectToPage(null, null, "clients");
        }

        Toast = saved == null
            ? "⚠ Client name is required."
            : $"✓ Saved client {saved.Name}.";
        return RedirectToPage(null, null, "clients");
    }

    public IActionResult OnPostSaveRecurringTemplate()
    {
        if (ExploreGuards.ExploreOwnDataBoundary(this, "recurring-invoice-template") is { } guarded) return guarded;

        // A missing start date means today. The due offset defaults to 14 days and is clamped to
        // 0–365. Example: 400 becomes 365.
        var start = (RecurringStartDate ?? DateTime.Today).Date;
        var dueDays = Math.Clamp(RecurringDueInDays ?? 14, 0, 365);
        RecurringInvoiceTemplate? saved;
        try
        {
            saved = _invoices.SaveRecurringTemplateFromInvoice(
                RecurringSourceInvoiceId, RecurringName, RecurringCadence, start, dueDays);
        }
        catch (InvoiceSaveException e)
        {
            Toast = $"⚠ {e.Message}";
            return RedirectToPage(null, null, "recurring");
        }

        // A null template means the source invoice was missing or had no line items.
        Toast = saved == null
            ? "⚠ Open an invoice with line items before saving a recurring template."
            : $"✓ Saved recurring template: {saved.Name}.";
        return RedirectToPage(null, null, "recurring");
    }

    public IActionResult OnPostSetRecurringTemplatePaused()
    {
        var ok = false;
        // The id defaults to "", which no template is expected to match, and that gives the
        // not-found message.
        if (!TryInvoiceWrite(() => ok = _invoices.SetRecurringTemplatePaused(RecurringTemplateId ?? "", RecurringPaused)))
            return RedirectToPage(null, null, "recurring");
        // The message follows the requested state, not a state read back after the write.
        Toast = ok
            ? (RecurringPaused ? "✓ Recurring template paused." : "✓ Recurring template resumed.")
            : "⚠ Recurring template not found.";
        return RedirectToPage(null, null, "recurring");
    }

    public IActionResult OnPostDeleteRecurringTemplate()
    {
        var ok = false;
        if (!TryInvoiceWrite(() => ok = _invoices.DeleteRecurringTemplate(RecurringTemplateId ?? "")))
            return RedirectToPage(null, null, "recurring");
        // Deleting a template leaves the drafts it already generated in place.
        Toast = ok
            ? "✓ Recurring template deleted. Draft invoices it already created stay in the register."
            : "⚠ Recurring template not found.";
        return RedirectToPage(null, null, "recurring");
    }

    public IActionResult OnPostSaveInvoice()
    {
        // Checks run in order: client name, payment link, then line items. Each failure redirects
        // to the create section, and nothing is saved.
        var client = (ClientName ?? "").Trim();
        if (string.IsNullOrEmpty(client))
        {
            Toast = "⚠ Client name is required.";
            return RedirectToPage(null, null, "create");
        }

        var paymentLink = (PaymentLink ?? "").Trim();
        if (!InvoicePaymentLink.Validate(paymentLink, out var paymentLinkError))
        {
            Toast = $"⚠ {paymentLinkError}";
            return RedirectToPage(null, null, "create");
        }

        var names = LineName ?? new List<string>();
        var descs = LineDescription ?? new List<string>();
        var qtys = LineQuantity ?? new List<decimal>();
        var rates = LineRate ?? new List<decimal>();
        var lines = new List<InvoiceLine>();
        // Rows run to the longest column, and missing cells become empty text or zero. Example:
        // three names and two rates make the third row's rate 0.
        var rows = Math.Max(names.Count, Math.Max(descs.Count, Math.Max(qtys.Count, rates.Count)));
        for (var i = 0; i < rows; i++)
        {
            var item = i < names.Count ? (names[i] ?? "").Trim() : "";
            var description = i < descs.Count ? (descs[i] ?? "").Trim() : "";
            var qty = i < qtys.Count ? qtys[i] : 0m;
            var rate = i < rates.Count ? rates[i] : 0m;
            // Keep a row the user typed anything into — even a zero-amount line
            // can carry a real description — and drop only a fully-blank one.
            if (!string.IsNullOrEmpty(item) || !string.IsNullOrEmpty(description) || qty != 0m || rate != 0m)
                lines.Add(new InvoiceLine { Name = item, Description = description, Quantity = qty, Rate = rate });
        }
        // Every row was blank, so the form is rejected rather than saving a document without
        // lines.
        if (lines.Count == 0)
        {
            Toast = "⚠ Add at least one line item.";
            return RedirectToPage(null, null, "create");
        }

        // An id that no longer matches a document is treated as a new document, and so passes
        // through the new-document guard.
        Invoice? existingInvoice = string.IsNullOrEmpty(FormId) ? null : _invoices.GetInvoice(FormId);
        if (existingInvoice is null)
        {
            var guarded = ExploreGuards.ExploreOwnDataBoundary(this, "new-invoice");
            if (guarded != null) return guarded;
        }
        var invoice = existingInvoice ?? new Invoice();
        // Editing never changes what a document IS: if the row vanished, fall
        // back to the kind the create form carried, not to the active filter.
        invoice.Kind = existingInvoice?.Kind ?? InvoiceKind.Normalize(Kind);
        // Free-text fields are trimmed. A blank tax label becomes "Tax", and the tax rate is
        // clamped to 0–100 percent. Example: 120 becomes 100.
        invoice.ClientId = (ClientId ?? "").Trim();
        invoice.ClientName = client;
        invoice.ClientDetails = (ClientDetails ?? "").Trim();
        // A missing issue date means today. The due date stays null when it isn't given.
        invoice.IssueDate = IssueDate ?? DateTime.Today;
        invoice.DueDate = DueDate;
        invoice.Reference = (Reference ?? "").Trim();
        invoice.Terms = (Terms ?? "").Trim();
        invoice.PaymentLink = paymentLink;
        invoice.TaxLabel = string.IsNullOrWhiteSpace(TaxLabel) ? "Tax" : TaxLabel.Trim();
        invoice.TaxRatePercent = Math.Clamp(TaxRatePercent ?? 0m, 0m, 100m);
        invoice.Notes = (Notes ?? "").Trim();
        invoice.Lines = lines;

        Invoice saved;
        try
        {
            // The returned document is used for the message and redirect because the service may
            // assign its number.
            saved = _invoices.SaveInvoice(invoice);
        }
        catch (InvoiceSaveException e)
        {
            Toast = $"⚠ {e.Message}";
            // Returns to the editor, with the same kind, for the document that failed to save.
            return RedirectToPage(null, null, new { kind = KindRouteFor(invoice), edit = invoice.Id }, "create");
        }

        var label = DocumentLabelLower(saved);
        var savedNumber = InvoiceNumberFormatter.Format(_invoices.GetProfile(), saved.Number);
        Toast = existingInvoice is null
            ? $"✓ Created {label} #{savedNumber}."
            : $"✓ Updated {label} #{savedNumber}.";
        // Opens the saved document in view, under its own kind's tab.
        return RedirectToPage(null, null, new { kind = KindRouteFor(saved), view = saved.Id }, "view");
    }

    public IActionResult OnPostSetStatus(string id, string status)
    {
        // Read before the change, so the label and kind in the messages and redirects come from
        // the document's prior state and survive a failed change.
        var invoice = _invoices.GetInvoice(id);
        var ok = false;
        if (!TryInvoiceWrite(() => ok = _invoices.SetStatus(id, status)))
            return RedirectToPage(null, null, new { kind = KindRouteFor(invoice), view = id }, "view");
        // Marking an invoice Paid also records its remaining balance as a payment, which the
        // success message says.
        Toast = ok
            ? (invoice?.IsInvoice == true && status == "Paid"
                ? "✓ Marked paid and recorded the remaining balance as received."
                : $"✓ Marked {status}.")
            : (invoice?.IsInvoice == true
                ? "⚠ Could not change that invoice status. Draft invoices cannot receive payments, and paid/partial invoices follow their payment history."
                : $"⚠ {DocumentLabel(invoice)} not found or that status is not allowed.");
        return RedirectToPage(null, null, new { kind = KindRouteFor(invoice), view = id }, "view");
    }

    public IActionResult OnPostRecordPayment(string id, decimal amount, DateTime? date, string? note)
    {
        // The profile is loaded so Money uses the business's currency symbol. The rest of the page
        // is not loaded here.
        Profile = _invoices.GetProfile();
        var ok = false;
        // A missing date means today. A false result covers amounts outside the allowed range and
        // invoices that aren't sent.
        if (!TryInvoiceWrite(() => ok = _invoices.RecordPayment(id, amount, date ?? DateTime.Today, note)))
            return RedirectToPage(null, null, new { kind = "invoice", view = id }, "view");
        Toast = ok
            ? $"✓ Recorded payment of {Money(amount)}."
            : "⚠ Enter a payment from $0.01 up to the remaining balance on a sent invoice.";
        return RedirectToPage(null, null, new { kind = "invoice", view = id }, "view");
    }

    public IActionResult OnPostRemovePayment(string id, string paymentId)
    {
        var ok = false;
        if (!TryInvoiceWrite(() => ok = _invoices.RemovePayment(id, paymentId)))
            return RedirectToPage(null, null, new { kind = "invoice", view = id }, "view");
        // Status is recalculated by the service, and the message reports that.
        Toast = ok ? "✓ Payment removed and invoice status recalculated." : "⚠ Payment not found.";
        return RedirectToPage(null, null, new { kind = "invoice", view = id }, "view");
    }

    public IActionResult OnPostIssueCredit(string id, decimal amount, DateTime? date, string? reason)
    {
        // Loaded for the currency symbol, as in OnPostRecordPayment.
        Profile = _invoices.GetProfile();
        var ok = false;
        // A credit note lowers the balance without adding a payment, so it does not add to
        // AmountPaid.
        if (!TryInvoiceWrite(() => ok = _invoices.IssueCreditNote(id, amount, date ?? DateTime.Today, reason)))
            return RedirectToPage(null, null, new { kind = "invoice", view = id }, "view");
        Toast = ok
            ? $"✓ Issued a credit note for {Money(amount)} — it lowers the balance without recording cash."
            : "⚠ Enter a credit from $0.01 up to the remaining balance on a sent invoice.";
        return RedirectToPage(null, null, new { kind = "invoice", view = id }, "view");
    }

    public IActionResult OnPostRemoveCredit(string id, string creditId)
    {
        var ok = false;
        if (!TryInvoiceWrite(() => ok = _invoices.RemoveCreditNote(id, creditId)))
            return RedirectToPage(null, null, new { kind = "invoice", view = id }, "view");
        // Mirrors OnPostRemovePayment for credit notes.
        Toast = ok ? "✓ Credit note removed and invoice status recalculated." : "⚠ Credit note not found.";
        return RedirectToPage(null, null, new { kind = "invoice", view = id }, "view");
    }

    public IActionResult OnPostConvertEstimate(string id)
    {
        // Fetched before converting so the success message can name the estimate's own number.
        var estimate = _invoices.GetInvoice(id);
        Invoice? invoice = null;
        if (!TryInvoiceWrite(() => invoice = _invoices.ConvertEstimateToInvoice(id)))
            return RedirectToPage(null, null, new { kind = "estimate", view = id }, "view");

        // Null means the estimate wasn't accepted, was already converted, or wasn't found.
        if (invoice == null)
        {
            Toast = "⚠ Only an accepted estimate can be converted, and each estimate converts once.";
            return RedirectToPage(null, null, new { kind = "estimate", view = id }, "view");
        }

        var profile = _invoices.GetProfile();
        Toast = $"✓ Converted estimate #{InvoiceNumberFormatter.Format(profile, estimate?.Number ?? 0)} " +
                $"to draft invoice #{InvoiceNumberFormatter.Format(profile, invoice.Number)}.";
        // Opens the new draft invoice in the editor rather than the estimate.
        return RedirectToPage(null, null, new { kind = "invoice", edit = invoice.Id }, "create");
    }

    public IActionResult OnPostEnableIncomeTracking(string id)
    {
        // Sets up the income category so the income panel can resolve it on the next view. No
        // invoice is changed here.
        _data.EnableInvoiceIncomeTracking();
        Toast = "✓ Income tracking is set up. Now pick the deposit that paid this invoice.";
        return RedirectToPage(null, null, new { view = id }, "view");
    }

    /// <summary>
    /// Links one deposit to an invoice as a whole, or to one payment when paymentId is given. The
    /// deposit is categorised as business income first, and then the link is saved on the invoice.
    /// </summary>
    public IActionResult OnPostRecordIncome(string id, int txId, string? paymentId = null)
    {
        var invoice = _invoices.GetInvoice(id);
        if (invoice == null)
        {
            Toast = "⚠ Invoice not found.";
            return RedirectToPage();
        }
        if (!invoice.IsInvoice)
        {
            Toast = "⚠ Estimates are not business income.";
            return RedirectToPage(null, null, new { kind = "estimate", view = id }, "view");
        }

        Profile = _invoices.GetProfile();
        var grossReceiptsCategoryId = _data.ResolveGrossReceiptsCategoryId();
        if (grossReceiptsCategoryId is not int categoryId)
        {
            Toast = "⚠ Set up income tracking first.";
            return RedirectToPage(null, null, new { view = id }, "view");
        }

        // An empty paymentId means an invoice-level link that covers the whole amount paid.
        InvoicePayment? selected = string.IsNullOrEmpty(paymentId)
            ? null
            : invoice.Payments.Find(p => p.Id == paymentId);
        if (!string.IsNullOrEmpty(paymentId) && selected == null)
        {
            Toast = "⚠ That payment is no longer on this invoice.";
            return RedirectToPage(null, null, new { view = id }, "view");
        }

        // Uses the same amount and date as the income panel for the same choice, so a deposit
        // offered there is found again here unless the ledger has changed.
        var candidates = selected == null
            ? _data.FindInvoiceDepositMatches(invoice.AmountPaid, invoice.IssueDate, invoice.PaidDate)
            : _data.FindInvoiceDepositMatches(selected.Amount, invoice.IssueDate, selected.Date);
        // The posted txId must be among the current candidates. A tampered or stale id finds
        // nothing.
        var proposed = candidates.FirstOrDefault(m => m.TransactionId == txId);

        if (proposed == null)
        {
            Toast = "⚠ That deposit no longer matches this invoice. "
                    + "Split deposits need their allocations corrected before matching. "
                    + "Pick an eligible deposit.";
            return RedirectToPage(null, null, new { view = id }, "view");
        }

        // The candidate query already restricts which deposits are offered;
        // this is the explicit check against the other invoices' links.
        var rejection = InvoiceDepositLinks.RejectionReason(
            _invoices.GetInvoices(), invoice, selected, txId);
        if (rejection != null)
        {
            Toast = $"⚠ {rejection}";
            return RedirectToPage(null, null, new { view = id }, "view");
        }

        // The amount and dates are passed again so the data layer can refuse a deposit that
        // changed between candidate lookup and categorising.
        if (!_data.TryCategorizeInvoiceDeposit(
                txId, selected?.Amount ?? invoice.AmountPaid, invoice.IssueDate,
                selected?.Date ?? invoice.PaidDate, categoryId))
        {
            Toast = "⚠ That deposit changed or has split allocations. "
                    + "Nothing was recorded; review the deposit before matching again.";
            return RedirectToPage(null, null, new { view = id }, "view");
        }

        // An invoice-level link clears only payment links that are already dead. Live per-payment
        // links are kept alongside it.
        if (selected == null)
        {
            invoice.LinkedTransactionId = txId;
            foreach (var p in invoice.Payments)
                if (p.LinkedTransactionId is int existing
                    && !invoice.DepositLinkIsLive(existing))
                    p.LinkedTransactionId = null;
        }
        else
        {
            // A payment-level link clears the invoice-level link only when that link is dead.
            selected.LinkedTransactionId = txId;

            if (invoice.LinkedTransactionId is int existing
                && !invoice.DepositLinkIsLive(existing))
                invoice.LinkedTransactionId = null;
        }

        // The category write and the invoice save are separate, so a failure
        // between the two is possible; report it instead of a page error.
        try
        {
            _invoices.SaveInvoice(invoice);
        }
        catch (InvoiceSaveException e)
        {
            // Say exactly which half failed: the deposit now counts as business
            // income while the invoice has no record of that, and an owner must
            // not be left thinking nothing happened.
            Toast = "⚠ The transaction was categorised, but the link to this "
                    + "invoice could not be saved, so it is not recorded. "
                    + e.Message;
            return RedirectToPage(null, null, new { view = id }, "view");
        }

        // Counted from the stored copy when one exists, falling back to the in-memory invoice.
        var remaining = (_invoices.GetInvoice(id) ?? invoice).UnmatchedPayments.Count;
        // Example: two payments still unmatched gives "2 more payments still needs its deposit",
        // and the plural only changes "payment".
        Toast = remaining != 0
            ? $"✓ Recorded {Money(proposed.Amount)}. {remaining} more payment{(remaining == 1 ? "" : "s")} still needs its deposit."
            : $"✓ Recorded {Money(proposed.Amount)} as business income on your Schedule C.";
        return RedirectToPage(null, null, new { view = id }, "view");
    }

    public IActionResult OnPostDuplicate(string id)
    {
        Invoice? copy = null;
        // Any refusal returns to the list without a kind, so the page opens on its default kind
        // tab.
        if (!TryInvoiceWrite(() => copy = _invoices.Duplicate(id))) return RedirectToPage();
        // "invoice" is used when the source wasn't found, so the not-found message reads
        // naturally.
        var noun = copy == null ? "invoice" : DocumentLabelLower(copy);
        Toast = copy != null
            ? $"✓ Duplicated to draft {noun} " +
              $"#{InvoiceNumberFormatter.Format(_invoices.GetProfile(), copy.Number)}."
            : "⚠ Invoice not found.";

        if (copy == null)
        {
            return RedirectToPage();
        }

        // The copy opens in the editor under its own kind, ready to change before sending.
        return RedirectToPage(null, null, new { kind = KindRouteFor(copy), edit = copy.Id }, "create");
    }

    public IActionResult OnPostAddAttachment(string id)
    {
        var guarded = ExploreGuards.ExploreOwnDataBoundary(this, "invoice-attachment");
        if (guarded != null) return guarded;

        // A missing or zero-length upload is rejected before anything is read or stored.
        if (AttachmentUpload == null || AttachmentUpload.Length == 0)
        {
            Toast = "⚠ Choose a file to attach.";
            return RedirectToPage(null, null, new { view = id }, "attachments");
        }

        // The upload is buffered in full so its bytes can be handed to the service in one call.
        using var ms = new MemoryStream();
        AttachmentUpload.CopyTo(ms);
        // The failure placeholder is replaced by the service's result whenever the write runs.
        var result = InvoiceAttachmentResult.Fail("Choose a file to attach.");
        if (!TryInvoiceWrite(
                () => result = _invoices.AddAttachment(id, AttachmentUpload.FileName, AttachmentUpload.ContentType, ms.ToArray()),
                "The uploaded file was already stored, but it is not attached to the invoice — attach it again."))
            return RedirectToPage(null, null, new { view = id }, "attachments");

        // A failed result carries its own message, for example a rejected file type or size.
        Toast = result.Success
            ? $"✓ Attached {result.Attachment.OriginalFileName}."
            : $"⚠ {result.Message}";

        // The kind is read after the write, so the redirect uses the document's current kind.
        return RedirectToPage(null, null, new { kind = KindRouteFor(_invoices.GetInvoice(id)), view = id }, "attachments");
    }

    public IActionResult OnPostDeleteAttachment(string id, string attachmentId)
    {
        var ok = false;
        if (!TryInvoiceWrite(() => ok = _invoices.DeleteAttachment(id, attachmentId)))
            return RedirectToPage(null, null, new { kind = KindRouteFor(_invoices.GetInvoice(id)), view = id }, "attachments");

        Toast = ok ? "✓ Attachment removed." : "⚠ Attachment not found.";
        // Read again after the deletion to choose the kind tab for the redirect.
        var inv = _invoices.GetInvoice(id);
        return RedirectToPage(null, null, new { kind = KindRouteFor(inv), view = id }, "attachments");
    }

    public IActionResult OnPostDelete(string id)
    {
        // Fetched before deleting, so the label and kind tab are still known once the document is
        // gone.
        var invoice = _invoices.GetInvoice(id);
        var ok = false;
        if (!TryInvoiceWrite(() => ok = _invoices.Delete(id))) return RedirectToPage(null, null, new { kind = KindRouteFor(invoice) }, "list");
        // A document deleted by an earlier request reports "Invoice not found" whichever kind it
        // was.
        Toast = ok ? $"✓ {DocumentLabel(invoice)} deleted." : "⚠ Invoice not found.";
        return RedirectToPage(null, null, new { kind = KindRouteFor(invoice) }, "list");
    }

    // ---------- Style helpers ----------

    public string Money(decimal d)
    {
        // The currency symbol, then a number grouped in thousands with two decimals in invariant
        // culture. Example: 1234.5 with "$" gives "$1,234.50", and a negative value gives
        // "$-12.00".
        return Profile.CurrencySymbol + d.ToString("N2", System.Globalization.CultureInfo.InvariantCulture);
    }

    public string DisplayNumber(Invoice i)
    {
        // Uses the page's Profile, so its prefix and padding match whatever Load or the handler
        // last set.
        return InvoiceNumberFormatter.Format(Profile, i.Number);
    }

    /// <summary>
    /// Needs both a stored name and readable bytes, so a dangling file name shows no logo.
    /// </summary>
    public bool HasLogo => !string.IsNullOrEmpty(Profile.LogoFileName) && _invoices.GetLogoBytes() != null;

    // These links ARE the controls for the status and kind tabs, and each URL
    // has to open exactly that one view. A shape the page ignores either loads
    // whatever filter was left behind or quietly throws the search away, and
    // the number under the tab then describes a list nobody is looking at.
    public string FilterHref(string filter)
    {
        // The query is escaped. Example: a search of "a&b" becomes q=a%26b, so it can't split into
        // a second parameter.
        return string.IsNullOrWhiteSpace(SearchQuery)
            ? $"/Invoices?kind={ActiveKindRoute}&filter={filter}#list"
            : $"/Invoices?kind={ActiveKindRoute}&filter={filter}&q={Uri.EscapeDataString(SearchQuery)}#list";
    }

    public string KindHref(string kind)
    {
        var route = InvoiceKind.IsEstimate(kind) ? "estimate" : "invoice";
        // The current filter carries over only when the target kind accepts it. Example: "overdue"
        // switching to estimates becomes "active".
        var filter = NormalizeFilter(ActiveFilter, InvoiceKind.Normalize(kind));
        return string.IsNullOrWhiteSpace(SearchQuery)
            ? $"/Invoices?kind={route}&filter={filter}#list"
            : $"/Invoices?kind={route}&filter={filter}&q={Uri.EscapeDataString(SearchQuery)}#list";
    }

    /// <summary>
    /// These links always carry the document's own kind, so the tab matches the document being
    /// opened.
    /// </summary>
    public string ViewHref(Invoice invoice) => $"/Invoices?kind={KindRouteFor(invoice)}&view={invoice.Id}#view";

    public string EditHref(Invoice invoice) => $"/Invoices?kind={KindRouteFor(invoice)}&edit={invoice.Id}#create";

    /// <summary>
    /// Opens a blank editor for the active kind. FormKind then reads ActiveKind because Editing is
    /// null.
    /// </summary>
    public string CreateHref => "/Invoices?kind=" + ActiveKindRoute + "#create";

    public string ClearFiltersHref => "/Invoices?kind=" + ActiveKindRoute + "#list";

    /// <summary>The document being edited keeps its own kind; a fresh form
    /// creates whatever document page the owner came from.</summary>
    public string FormKind => Editing?.Kind ?? ActiveKind;

    /// <summary>
    /// A null document is labelled and routed as an invoice.
    /// </summary>
    public string DocumentLabel(Invoice? invoice) => invoice?.IsEstimate == true ? "Estimate" : "Invoice";

    public string DocumentLabelLower(Invoice? invoice) => invoice?.IsEstimate == true ? "estimate" : "invoice";

    public string KindRouteFor(Invoice? invoice) => invoice?.IsEstimate == true ? "estimate" : "invoice";

    /// <summary>
    /// Example: issued March 1 and due March 31 gives 30. A due date before the issue date gives 0.
    /// No due date gives 14, the same default OnPostSaveRecurringTemplate uses.
    /// </summary>
    public int DefaultRecurringDueDays(Invoice invoice)
    {
        if (!invoice.DueDate.HasValue) return 14;
        return Math.Clamp((invoice.DueDate.Value.Date - invoice.IssueDate.Date).Days, 0, 365);
    }

    public string RecurringCadenceLabel(string? cadence) => RecurringInvoiceCadence.Label(cadence);

    /// <summary>
    /// Counts are taken over the whole list of the active kind and ignore the search query. A count
    /// can therefore exceed the length of a searched list.
    /// </summary>
    public int FilterCount(string filter)
    {
        return filter switch
        {
            "active" => ActiveKindIsEstimate ? Estimates.Count(i => i.Status is "Draft" or "Sent" or "Accepted") : Invoices.Count(i => i.Status != "Paid"),
            "draft" => ActiveKindIsEstimate ? Estimates.Count(i => i.Status == "Draft") : DraftCount,
            "sent" => ActiveKindIsEstimate ? Estimates.Count(i => i.Status == "Sent") : SentCount,
            "accepted" => ActiveKindIsEstimate ? Estimates.Count(i => i.Status == "Accepted") : Invoices.Count,
            "declined" => ActiveKindIsEstimate ? Estimates.Count(i => i.Status == "Declined") : Invoices.Count,
            "converted" => ActiveKindIsEstimate ? Estimates.Count(i => i.Status == "Converted") : Invoices.Count,
            "partial" => PartialCount,
            "current" => Invoices.Count(i => IsSentCurrent(i, DateTime.Today)),
            "overdue" => OverdueCount,
            "due-soon" => DueSoonCount,
            "paid" => Invoices.Count(i => i.Status == "Paid"),
            "needs-match" => NeedsIncomeMatchCount,
            _ => ActiveKindIsEstimate ? Estimates.Count : Invoices.Count,
        };
    }

    /// <summary>
    /// Estimates show their status. Paid invoices show "Paid". The "current" key becomes "Current"
    /// or "No due date", and any other aging key is put in front of "days past due".
    /// </summary>
    public string AgingLabel(Invoice invoice)
    {
        if (invoice.IsEstimate) return invoice.Status;
        if (invoice.Status == "Paid") return "Paid";
        var bucket = InvoiceAgingBucket.KeyFor(invoice, DateTime.Today);
        return bucket == "current"
            ? (invoice.DueDate.HasValue ? "Current" : "No due date")
            : $"{bucket} days past due";
    }

    /// <summary>
    /// Order matters. Paid and Partial come before Overdue, so an overdue partial invoice shows
    /// Partial, and Overdue comes before Sent. Any other status shows as Draft.
    /// </summary>
    public (string Label, string CssClass) StatusBadge(Invoice i)
    {
        if (i.Status == "Paid") return ("Paid", "badge--green");
        if (i.Status == "Partial") return ("Partial", "badge--accent");
        if (i.Status == "Accepted") return ("Accepted", "badge--green");
        if (i.Status == "Declined") return ("Declined", "badge--muted");
        if (i.Status == "Converted") return ("Converted", "badge--ink");
        if (i.IsOverdue) return ("Overdue", "badge--accent");
        if (i.Status == "Sent") return ("Sent", "badge--ink");
        return ("Draft", "badge--muted");
    }

    public string AttachmentSize(InvoiceAttachment attachment) => FormatBytes(attachment.SizeBytes);

    public string AttachmentKind(InvoiceAttachment attachment)
    {
        // Example: "scan.final.pdf" gives "PDF". A name with no extension gives "File".
        var ext = Path.GetExtension(attachment.OriginalFileName).TrimStart('.').ToUpperInvariant();
        return string.IsNullOrWhiteSpace(ext) ? "File" : ext;
    }

    public string AttachmentUploadedAt(InvoiceAttachment attachment)
    {
        // A default timestamp marks an attachment stored without an upload time. Other times are
        // converted from UTC to server-local time.
        return attachment.UploadedAtUtc == default
            ? "Saved before upload dates were tracked"
            : attachment.UploadedAtUtc.ToLocalTime().ToString("MMM d, yyyy", System.Globalization.CultureInfo.InvariantCulture);
    }

    public string ClientActivityLabel(DateTime? date)
    {
        // A null date means the client has no documents.
        return date?.ToString("MMM d, yyyy", System.Globalization.CultureInfo.InvariantCulture) ?? "No documents yet";
    }

    /// <summary>
    /// A document belongs to a client when its client id matches, or when it has no client id and
    /// its name normalises to the same key. Clients are ordered by open balance, then most recent
    /// activity, then name.
    /// </summary>
    private static List<InvoiceClientSummary> BuildClientSummaries(
        IReadOnlyList<InvoiceClient> clients,
        IReadOnlyList<Invoice> documents)
    {
        return clients
            .Select(client =>
            {
                var key = InvoiceService.NormalizeClientKey(client.Name);
                var clientDocuments = documents
                    .Where(d => d.ClientId == client.Id ||
                                (string.IsNullOrWhiteSpace(d.ClientId) &&
                                 InvoiceService.NormalizeClientKey(d.ClientName) == key))
                    .ToList();
                // Takes the latest issue date or payment date across the client's documents, or
                // null when there are none.
                var lastActivity = clientDocuments
                    .SelectMany(d => d.Payments.Select(p => (DateTime?)p.Date).Append(d.IssueDate))
                    .OrderByDescending(d => d)
                    .FirstOrDefault();

                return new InvoiceClientSummary
                {
                    Client = client,
                    InvoiceCount = clientDocuments.Count(d => d.IsInvoice),
                    EstimateCount = clientDocuments.Count(d => d.IsEstimate),
                    OpenBalance = clientDocuments.Where(IsReceivable).Sum(d => d.Balance),
                    LastActivity = lastActivity,
                };
            })
            .OrderByDescending(c => c.OpenBalance)
            .ThenByDescending(c => c.LastActivity)
            .ThenBy(c => c.Client.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private FileContentResult CsvFile(string csv, string filename)
    {
        // Encoding.UTF8.GetBytes adds no byte-order mark, while the content type declares UTF-8.
        var bytes = System.Text.Encoding.UTF8.GetBytes(csv);
        return File(bytes, "text/csv; charset=utf-8", filename);
    }

    private string BuildInvoiceRegisterCsv(IEnumerable<Invoice> invoices)
    {
        var inv_ = System.Globalization.CultureInfo.InvariantCulture;
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("InvoiceNumber,Client,IssueDate,DueDate,PaidDate,Status,AgingBucket,DaysPastDue,Subtotal,Tax,Total,AmountPaid,Balance,RecordedAsIncome,LinkedTransactionId,AttachmentCount,AttachmentNames,Notes");
        // Only invoices, newest number first, whatever order the list arrived in.
        foreach (var inv in invoices.Where(i => i.IsInvoice).OrderByDescending(i => i.Number))
        {
            // Attachment names are sorted without regard to case and joined with "; " into one
            // escaped cell.
            var attachments = string.Join("; ",
                inv.Attachments.OrderBy(a => a.OriginalFileName, StringComparer.OrdinalIgnoreCase)
                    .Select(a => a.OriginalFileName));
            // Text cells go through CsvEsc. Dates use yyyy-MM-dd and amounts use invariant 0.00,
            // so exports don't vary with server culture.
            var cells = new[]
            {
                CsvEsc(DisplayNumber(inv)),
                CsvEsc(inv.ClientName),
                inv.IssueDate.ToString("yyyy-MM-dd", inv_),
                inv.DueDate?.ToString("yyyy-MM-dd", inv_) ?? "",
                inv.PaidDate?.ToString("yyyy-MM-dd", inv_) ?? "",
                CsvEsc(inv.Status),
                CsvEsc(AgingLabel(inv)),
                InvoiceAgingBucket.DaysPastDue(inv, DateTime.Today).ToString(inv_),
                inv.Subtotal.ToString("0.00", inv_),
                inv.TaxAmount.ToString("0.00", inv_),
                inv.Total.ToString("0.00", inv_),
                inv.AmountPaid.ToString("0.00", inv_),
                inv.Balance.ToString("0.00", inv_),
                inv.IsRecordedAsIncome ? "Yes" : "No",
                inv.LinkedTransactionId?.ToString(inv_) ?? "",
                inv.Attachments.Count.ToString(inv_),
                CsvEsc(attachments),
                CsvEsc(inv.Notes),
            };
            sb.AppendLine(string.Join(',', cells));
        }
        return sb.ToString();
    }

    private string BuildInvoiceAgingCsv(IEnumerable<Invoice> invoices)
    {
        var inv_ = System.Globalization.CultureInfo.InvariantCulture;
        var today = DateTime.Today;
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("Bucket,InvoiceNumber,Client,IssueDate,DueDate,DaysPastDue,Status,Balance");
        // Only sent or partial invoices, ordered the same way as the on-page list: most days past
        // due, earliest due date, then highest number.
        foreach (var inv in invoices
                     .Where(IsReceivable)
                     .OrderByDescending(i => InvoiceAgingBucket.DaysPastDue(i, today))
                     .ThenBy(i => i.DueDate ?? DateTime.MaxValue)
                     .ThenByDescending(i => i.Number))
        {
            var cells = new[]
            {
                CsvEsc(AgingLabel(inv)),
                CsvEsc(DisplayNumber(inv)),
                CsvEsc(inv.ClientName),
                inv.IssueDate.ToString("yyyy-MM-dd", inv_),
                inv.DueDate?.ToString("yyyy-MM-dd", inv_) ?? "",
                InvoiceAgingBucket.DaysPastDue(inv, today).ToString(inv_),
                CsvEsc(inv.Status),
                inv.Balance.ToString("0.00", inv_),
            };
            sb.AppendLine(string.Join(',', cells));
        }
        return sb.ToString();
    }

    private string BuildBusinessLedgerCsv(int year)
    {
        // Delegates the whole export to the report service for the calendar year.
        return _businessReports.BuildBusinessLedgerCsv(BusinessReportPeriod.ForYear(year));
    }

    private static string CsvEsc(string? value) => CsvFieldGuard.Escape(value);

    /// <summary>
    /// Example: 1023 gives "1023 B", 1536 gives "1.5 KB", and 5,242,880 gives "5 MB". Values at or
    /// above 1024 MB still print as MB.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes < 1024) return $"{bytes} B";
        double value = bytes / 1024d;
        if (value < 1024d) return $"{value:0.#} KB";
        return $"{value / 1024d:0.#} MB";
    }

    private static string FileStem(string value)
    {
        // Every character that isn't a letter or digit becomes a dash, edge dashes are trimmed,
        // and runs of dashes collapse. Example: "Acme & Co." becomes "Acme---Co" and then
        // "Acme-Co". An empty result becomes "Client", and the length is capped at 80.
        var safe = new string((value ?? "Client").Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray()).Trim('-');
        while (safe.Contains("--", StringComparison.Ordinal))
            safe = safe.Replace("--", "-");
        return string.IsNullOrWhiteSpace(safe) ? "Client" : safe[..Math.Min(safe.Length, 80)];
    }

    // ---------- History migration ----------

    private static readonly Dictionary<string, string> LogoExt = new()
    {
        ["image/png"] = ".png",
        ["image/jpeg"] = ".jpg",
        ["image/webp"] = ".webp",
        ["image/gif"] = ".gif",
    };

    /// <summary>
    /// Set by the preview handler and rendered on the same response, since that handler returns
    /// Page instead of redirecting.
    /// </summary>
    public ZenviVia.Services.InvoiceHistoryPreview? HistoryPreview { get; private set; }
    public string? HistoryError { get; private set; }

    public async Task<IActionResult> OnPostPreviewHistoryAsync()
    {
        if (ExploreGuards.ExploreOwnDataBoundary(this, "invoice-history") is { } guarded) return guarded;

        try
        {
            // The form is read directly so the three named files can be fetched by name.
            var form = await Request.ReadFormAsync();

            async Task<string> ReadCsv(string name)
            {
                var file = form.Files.GetFile(name);
                // Each file must be present, non-empty and at most 2,097,152 bytes. One missing
                // file fails the whole preview with this message.
                if (file == null || file.Length == 0 || file.Length > 2_097_152L)
                    throw new InvalidDataException("Choose all three original CSV reports, each no larger than 2 MB.");
                await using var stream = file.OpenReadStream();

                // A decoder that throws on invalid bytes turns a non-UTF-8 file into
                // DecoderFallbackException instead of text with replacement characters. A
                // byte-order mark, if present, chooses the decoding.
                using var reader = new StreamReader(stream, new System.Text.UTF8Encoding(false, true), true);
                return await reader.ReadToEndAsync();
            }

            // The files are read in order, invoices, payments, then clients, and the preview is
            // built only after all three decode.
            HistoryPreview = _invoices.PreviewHistory(
                await ReadCsv("invoiceHistory"),
                await ReadCsv("paymentHistory"),
                await ReadCsv("clientHistory"));
        }
        catch (Exception ex) when (ex is InvalidDataException
                                       or System.Text.DecoderFallbackException
                                       or InvoiceSaveException)
        {
            // A decoding failure gets its own message. Validation and save errors show their own
            // text.
            HistoryError = ex is System.Text.DecoderFallbackException
                ? "Reports must use UTF-8 text. Export the original CSV files again."
                : ex.Message;
        }
        // A read-only load refills the page behind the preview. It runs whether the preview
        // succeeded or failed.
        Load("all", readOnly: true);
        return Page();
    }

    public IActionResult OnPostCommitHistory(string historyToken, bool acknowledgeExcludedIncome = false)
    {
        if (ExploreGuards.ExploreOwnDataBoundary(this, "invoice-history") is { } guarded) return guarded;

        try
        {
            // A null token is passed as "". The flag records whether the owner accepted the
            // excluded income the preview reported.
            var count = _invoices.CommitHistory(historyToken ?? "", acknowledgeExcludedIncome);
            Toast = $"✓ Imported {count} new historical invoice(s). Existing records were preserved; no bank transactions were created.";
            // Redirects to the full list so the imported documents are visible under the "all"
            // filter.
            return RedirectToPage("/Invoices", new { filter = "all" });
        }
        catch (Exception ex) when (ex is InvalidDataException or InvoiceSaveException)
        {
            // Errors stay on this response with a read-only load, so the message appears without a
            // redirect.
            HistoryError = ex.Message;
            Load("all", readOnly: true);
            return Page();
        }
    }

    public IActionResult OnPostCancelHistory(string historyToken)
    {
        if (ExploreGuards.ExploreOwnDataBoundary(this, "invoice-history") is { } guarded) return guarded;

        // The discard message is shown through HistoryError on this same response.
        _invoices.CancelHistory(historyToken ?? "");
        Load("all", readOnly: true);
        HistoryError = "Preview discarded. No history was imported.";
        return Page();
    }

}
