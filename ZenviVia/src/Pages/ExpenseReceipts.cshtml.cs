/*
 * Page model for the receipt files of one expense, or, when no transaction is chosen, of the
 * retained receipts and those from other ledgers. OnGet loads under a data write lease, asks
 * DataService for an intent, and stores it in Intent as JSON protected by a data protector. Every
 * post handler and the download read that intent back through ReadIntent and act on its
 * TransactionId. ExpectedRefusal limits which exceptions become toasts, a 503 or a 404.
 * Partner-scoped requests are redirected to /Index before any handler runs.
 */
using System.Security.Cryptography;
using System.Text.Json;
using ZenviVia.Services;
using Microsoft.AspNetCore.DataProtection;

namespace ZenviVia.Pages;

/// <summary>
/// The 30,000,000-byte request limit is above the 15,728,640-byte file cap, so files between the
/// two reach the handler and get its message. MemoryBufferThreshold at int.MaxValue keeps buffered
/// form data in memory instead of spilling it to disk.
/// </summary>
[RequestSizeLimit(30_000_000L)]
[RequestFormLimits(
    MultipartBodyLengthLimit = 30_000_000L,
    MemoryBufferThreshold = int.MaxValue,
    BufferBodyLengthLimit = 30_000_000L)]
public sealed class ExpenseReceiptsModel : PageModel
{
    /// <summary>
    /// 15 × 1024 × 1024 = 15,728,640 bytes.
    /// </summary>
    private const long MaximumFileBytes = 15L * 1024 * 1024;
    private readonly IDataProtector _protector;
    public ExpenseReceiptsModel(DataService data, IDataProtectionProvider protection)
    {
        // A payload protected under a different purpose string fails Unprotect with a
        // CryptographicException, which ExpectedRefusal counts as a refusal.
        _protector = protection.CreateProtector("ZenviVia.ExpenseReceiptIntent.v1");
        Data = data;
        // Non-null starting values for the bound strings.
        Intent = ""; ResumeId = ""; ReplacesId = ""; AttachmentId = "";
        Receipts = [];
    }
    public DataService Data { get; }
    [BindProperty(SupportsGet = true)] public int TransactionId { get; set; }
    [BindProperty(SupportsGet = true)] public string Intent { get; set; }
    [BindProperty(SupportsGet = true)] public string ResumeId { get; set; }
    [BindProperty] public IFormFile Document { get; set; }
    [BindProperty] public string ReplacesId { get; set; }
    [BindProperty] public string AttachmentId { get; set; }
    [BindProperty] public bool Missing { get; set; }
    [BindProperty] public bool ConfirmRemoval { get; set; }
    [TempData] public string Toast { get; set; }
    public string Error { get; private set; }
    public LedgerTransaction Transaction { get; private set; }
    public ExpenseReceipt ResumingReceipt { get; private set; }
    public IReadOnlyList<ExpenseReceipt> Receipts { get; private set; }
    /// <summary>
    /// Attaching is allowed only for outflows (a negative amount) that have no transfer group. A
    /// null Transaction gives false.
    /// </summary>
    public bool CanAttach => Transaction is { Amount: < 0m } && string.IsNullOrEmpty(Transaction.TransferGroupId);
    /// <summary>
    /// Runs before every handler, so a partner-scoped request never reaches OnGet or any post.
    /// </summary>
    public override void OnPageHandlerExecuting(Microsoft.AspNetCore.Mvc.Filters.PageHandlerExecutingContext context)
    {
        if (Data.IsRequestScopedToPartner) context.Result = RedirectToPage("/Index");
        base.OnPageHandlerExecuting(context);
    }
    public IActionResult OnGet()
    {
        try
        {
            // The lease is disposed at the end of the try block, so it covers loading, filtering
            // and intent preparation.
            using var _ = Data.AcquireDataWriteLease();
            var all = Data.LoadLedgerTransactions();
            // A TransactionId of 0 or less means the page lists receipts that are not tied to a
            // transaction in the current view.
            Transaction = TransactionId > 0 ? all.SingleOrDefault(t => t.TransactionId == TransactionId) : null;
            if (TransactionId > 0 && Transaction is null)
            {
                Toast = "⚠ That transaction is no longer available. Its receipt files remain in retained receipts.";
                return RedirectToPage(new { transactionId = 0 });
            }
            // Removed receipts are always excluded. With a transaction, only its receipts in the
            // current ledger are kept. Without one, retained receipts and those from other ledgers
            // are kept. Results are sorted newest first.
            Receipts = Data.LoadExpenseReceipts()
                .Where(r => r.State != "removed" && (TransactionId > 0
                    ? r.TransactionId == TransactionId && Data.ExpenseReceiptBelongsToCurrentLedger(r)
                    : r.State == "retained" || !Data.ExpenseReceiptBelongsToCurrentLedger(r)))
                .OrderByDescending(r => r.CreatedAtUtc).ToArray();
            var intent = Data.PrepareExpenseReceiptIntent(TransactionId, ResumeId);
            // Single throws InvalidOperationException when the resume id is not among the filtered
            // receipts. Because ResumeId is set in that case, the catch turns it into a toast and
            // a redirect.
            ResumingReceipt = ResumeId.Length > 0 ? Receipts.Single(r => r.Id == ResumeId) : null;
            if (ResumingReceipt is not null) ReplacesId = ResumingReceipt.ReplacesId;
            // Any change to the protected string makes Unprotect fail, so the values that come
            // back in posts are the ones issued here.
            Intent = _protector.Protect(JsonSerializer.Serialize(intent, ExpenseReceiptJsonContext.Default.ExpenseReceiptIntent));
        }
        catch (Exception ex) when (ExpectedRefusal(ex))
        {
            // A failure while resuming goes back to the transaction with a toast. Any other
            // expected failure renders the page with the error and a 503 status.
            if (ResumeId.Length > 0) { Toast = "⚠ " + ex.Message; return RedirectToPage(new { transactionId = TransactionId }); }
            Error = "Receipt files are unavailable. " + ex.Message;
            Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
        }
        return Page();
    }
    public async Task<IActionResult> OnPostAttachAsync()
    {
        // A non-null result from the explore guard ends the request with that result.
        if (ExploreGuards.ExploreOwnDataBoundary(this, "expense-receipt") is { } reject) return reject;
        try
        {
            var intent = ReadIntent();
            // The redirect target comes from the intent, not from a bound value, so it matches the
            // transaction the form was issued for.
            TransactionId = intent.TransactionId;
            // This checks the declared length. The loop below checks the bytes actually read.
            if (Document is null || Document.Length <= 0 || Document.Length > MaximumFileBytes)
                throw new ArgumentException("Choose a nonempty PDF, PNG or JPEG file up to 15 MiB.");
            using var buffer = new MemoryStream();
            using (var source = Document.OpenReadStream())
            {
                var chunk = new byte[64 * 1024]; int read;
                while ((read = await source.ReadAsync(chunk)) > 0)
                {
                    // The check runs before writing, so the buffer never goes over the cap. For
                    // example, a buffer 10 bytes short of 15 MiB plus a 64 KiB chunk throws.
                    if (buffer.Length + read > MaximumFileBytes) throw new ArgumentException("The receipt file is larger than 15 MiB.");
                    buffer.Write(chunk, 0, read);
                }
            }
            Data.AttachExpenseReceipt(intent, Document.FileName, buffer.ToArray(), ReplacesId);
            // An empty or null ReplacesId means a new attachment. Otherwise the old file is kept
            // but detached.
            Toast = string.IsNullOrEmpty(ReplacesId) ? "Receipt attached." : "Receipt replaced. The previous file is retained, detached from coverage.";
        }
        catch (Exception ex) when (ExpectedRefusal(ex)) { Toast = "⚠ The receipt was not confirmed attached. " + ex.Message; }
        return RedirectToPage(new { transactionId = TransactionId });
    }
    /// <summary>
    /// Detach, Remove and Missing all go through Change, which handles reading the intent, the
    /// toast and the redirect.
    /// </summary>
    public IActionResult OnPostDetach() => ExploreGuards.ExploreOwnDataBoundary(this, "expense-receipt") is { } reject
        ? reject
        : Change(intent => Data.DetachExpenseReceipt(intent, AttachmentId), "Receipt detached. Its file is kept in retained receipts.");
    public IActionResult OnPostRemove() => ExploreGuards.ExploreOwnDataBoundary(this, "expense-receipt") is { } reject
        ? reject
        : Change(intent =>
    {
        // An ArgumentException thrown inside the delegate reaches Change as an expected refusal
        // and is shown as a toast.
        if (!ConfirmRemoval) throw new ArgumentException("Confirm removal of this receipt file first.");
        Data.RemoveExpenseReceipt(intent, AttachmentId);
    }, "Receipt file removed.");
    public IActionResult OnPostMissing() => ExploreGuards.ExploreOwnDataBoundary(this, "expense-receipt") is { } reject
        ? reject
        : Change(intent => Data.DeclareExpenseReceiptMissing(intent, Missing),
        Missing ? "Missing receipt recorded. This does not change the expense." : "Missing-receipt declaration cleared.");
    /// <summary>
    /// The download also needs the protected intent. Any expected refusal becomes a 404 with a
    /// fixed message.
    /// </summary>
    public IActionResult OnGetDownload(string attachmentId)
    {
        try
        {
            var (receipt, bytes) = Data.OpenExpenseReceipt(ReadIntent(), attachmentId);
            return File(bytes, receipt.ContentType, receipt.OriginalFileName);
        }
        catch (Exception ex) when (ExpectedRefusal(ex))
        { return NotFound("The receipt file could not be opened. Reload this page, unlock your data, or restore/replace the file."); }
    }
    private IActionResult Change(Action<ExpenseReceiptIntent> change, string success)
    {
        // TransactionId is set before the change runs, so a failed change still redirects to the
        // intent's transaction. If ReadIntent itself fails, the bound value is used.
        try { var intent = ReadIntent(); TransactionId = intent.TransactionId; change(intent); Toast = success; }
        catch (Exception ex) when (ExpectedRefusal(ex)) { Toast = "⚠ The receipt change was not completed. " + ex.Message; }
        return RedirectToPage(new { transactionId = TransactionId });
    }
    private ExpenseReceiptIntent ReadIntent()
    {
        // The 16 KiB limit rejects oversized input before Unprotect is called.
        if (string.IsNullOrEmpty(Intent) || Intent.Length > 16 * 1024)
            throw new ArgumentException("Reload the receipt form.");
        // JSON "null" deserializes to null and is refused the same way.
        return JsonSerializer.Deserialize(_protector.Unprotect(Intent), ExpenseReceiptJsonContext.Default.ExpenseReceiptIntent)
            ?? throw new ArgumentException("Reload the receipt form.");
    }
    /// <summary>
    /// Only these exception types are shown to the user as refusals. Any other exception propagates
    /// out of the handler.
    /// </summary>
    private static bool ExpectedRefusal(Exception ex) => ex is IOException or InvalidDataException or ArgumentException
        or InvalidOperationException or JsonException or UnauthorizedAccessException or CryptographicException;
}
