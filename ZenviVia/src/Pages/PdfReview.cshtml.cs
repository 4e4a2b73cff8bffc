/*
 * Renders a review page for a captured PDF statement and runs the actions taken from it:
 * prefilling and saving a balance-transfer record, applying a money contract and column mapping to
 * a recovered table, exporting read rows as CSV or Excel, and importing selected rows into the
 * ledger, with a separate authorize-then-replay path for image-only PDFs read by OCR. LoadPage is
 * the shared renderer: it reads the file, fingerprints its bytes, extracts rows, and emits a
 * fingerprint, a rows digest and, after a successful apply, a protected applied-state token.
 * Import and export handlers take those values back from the client and re-read the file,
 * fingerprinting it before and after reading. They then re-extract the rows and refuse unless the
 * fingerprint and digest still match. Refused page posts set a message and call LoadPage again, so
 * the page re-renders from the current file.
 */
using ZenviVia.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace ZenviVia.Pages
{
    /// <summary>
    /// Caps a request at 4096 form values. Each posted include index, mapping entry and append
    /// decision counts as one value, so this bounds how many rows and columns a single submission
    /// can carry.
    /// </summary>
    [RequestFormLimits(ValueCountLimit = 4096)]
    public class PdfReviewModel : PageModel
    {
        private readonly DataService _data;
        private readonly PdfStatementReader _reader;
        private readonly StatementTransactionExportService _statementExporter;
        private readonly ILogger<PdfReviewModel> _log;
        /// <summary>
        /// Mints and verifies the applied-state token that binds a file, its fingerprint, the
        /// contract, date order, mapping and rows digest together.
        /// </summary>
        private readonly PdfAppliedStateTokenCodec _appliedStateCodec;
        /// <summary>
        /// Prepares OCR authorizations and replays an authorized scan for export or import.
        /// </summary>
        private readonly PdfOcrReviewReplayService _ocrReviewReplay;
        /// <summary>
        /// Runs the reviewed ledger append for both the text and OCR import paths; a write counts
        /// as done only when Execute reports IsCommitted.
        /// </summary>
        private readonly PdfLedgerAppendReviewService _ledgerAppendReview;

        /// <summary>
        /// The exporter and OCR service fall back to new instances when not supplied. The codec,
        /// the append review and an OCR service created here all share one protection provider.
        /// When none is injected, an EphemeralDataProtectionProvider is created, and its keys exist
        /// only in memory.
        /// </summary>
        public PdfReviewModel(DataService data, PdfStatementReader reader, ILogger<PdfReviewModel> log, StatementTransactionExportService? statementExporter = null, Microsoft.AspNetCore.DataProtection.IDataProtectionProvider? dataProtectionProvider = null, PdfOcrReviewReplayService? ocrReviewReplay = null)
        {
            _data = data;
            _reader = reader; 
            _statementExporter = statementExporter ?? new StatementTransactionExportService(); 
            _log = log; 
            var protectionProvider = dataProtectionProvider
                ?? new Microsoft.AspNetCore.DataProtection.EphemeralDataProtectionProvider();
            _appliedStateCodec = new PdfAppliedStateTokenCodec(protectionProvider);
            _ocrReviewReplay = ocrReviewReplay ?? new PdfOcrReviewReplayService(protectionProvider);
            _ledgerAppendReview = new PdfLedgerAppendReviewService(_data, protectionProvider);
        }

        /// <summary>
        /// Set only after the name passes the guards and the file exists, so the view sees a
        /// validated name or an empty string.
        /// </summary>
        public string FileName { get; private set; } = "";
        public List<BtSnippet> Snippets { get; private set; } = new();
        public BtActivitySummary ActivitySummary { get; private set; } = new();
        public BtExtractionHint Hint { get; private set; } = new();
        public StatementTransactionResult TxResult { get; private set; } = new();
        public List<Account> ImportAccounts { get; private set; } = new();
        /// <summary>
        /// One entry per recovered generic column, pre-selected in the column editor; it is either
        /// the posted mapping or a clone of the reader's suggestion.
        /// </summary>
        public string[] EditorMapping { get; private set; } = System.Array.Empty<string>();
        /// <summary>
        /// OCR row indices pre-ticked in the scanned review; reset whenever a new authorization or
        /// review is shown.
        /// </summary>
        public IReadOnlySet<int> SelectedOcrTransactionIndices { get; private set; } = new HashSet<int>();
        /// <summary>
        /// Posted back by OnPostSave; LoadPage overwrites only the fields for which the statement
        /// yielded a hint.
        /// </summary>
        [BindProperty] public BtForm Form { get; set; } = new();
        /// <summary>
        /// Bound on text import; when Enabled is false no statement check is built and nothing here
        /// is read further.
        /// </summary>
        [BindProperty] public StatementReconciliationForm StatementReconciliation { get; set; } = new();
        /// <summary>
        /// LoadPage does not clear this, so a message set before calling LoadPage survives the
        /// re-render unless LoadPage replaces it.
        /// </summary>
        public string? ErrorMessage { get; private set; }
        public int CharCount { get; private set; }
        public string? BankHostname { get; private set; }
        public DateTime? CapturedAt { get; private set; }
        public string? PdfReadWarning { get; private set; }
        /// <summary>
        /// Kept in TempData so it survives the redirect after a save.
        /// </summary>
        [TempData] public string? SuccessMessage { get; set; }
        /// <summary>
        /// Zero when no open, visible account's Last4 equals the hinted card digits.
        /// </summary>
        public int SuggestedAccountId { get; private set; }
        /// <summary>
        /// Null on a plain render; an empty set means an earlier selection was discarded because
        /// its rows no longer match.
        /// </summary>
        public IReadOnlySet<int>? SelectedTransactionIndices { get; private set; }
        public int? SelectedImportAccountId { get; private set; }

        /// <summary>Fingerprint of the PDF bytes this page was rendered from. Import and export require it to match the current file.</summary>
        public string? ReviewFingerprint { get; private set; }
        /// <summary>Digest of the candidate rows rendered for review; import and export recompute and compare it.</summary>
        public string? ReviewRowsDigest { get; private set; }

        /// <summary>
        /// Returns a fresh array on every read, so a caller that mutates it cannot change what
        /// later readers see. These are the column roles offered in the mapping editor.
        /// </summary>
        public static string[] GenericFieldTypes => new[]
        {
            "(ignore)", "Date", "Description", "Payee", "Amount (signed)", "Amount (outflow)", "Amount (inflow)"
        };
        /// <summary>The contract whose rows are currently on this page. With the applied
        /// mapping token this is the importable state, not merely a successful mapping POST.</summary>
        public PdfMoneyContract? AppliedMoneyContract { get; private set; }
        /// <summary>
        /// Confirmed only when the requested order reproduced exact rows; cleared on every refusal
        /// branch that resets applied state.
        /// </summary>
        public PdfDateOrder? AppliedDateOrder { get; private set; }
        /// <summary>
        /// The order pre-selected in the editor: the requested order when one was posted and
        /// columns were recovered, otherwise the reader's suggestion.
        /// </summary>
        public PdfDateOrder? EditorDateOrder { get; private set; }
        /// <summary>
        /// Holds the apply or refusal explanation. LoadPage resets it, so handlers that add their
        /// own text set it after calling LoadPage.
        /// </summary>
        public string? MappingMessage { get; private set; }
        /// <summary>
        /// True whenever MappingMessage explains why the rows on the page are not importable.
        /// </summary>
        public bool MappingWasRefused { get; private set; }
        /// <summary>Tamper-evident proof that <see cref="AppliedMoneyContract"/> and <see
        /// cref="EditorMapping"/> are the row-producing state. Import revalidates it and
        /// recomputes the fingerprint before writing.</summary>
        public string? AppliedStateToken { get; private set; }
        /// <summary>The recovered table reports no text layer.</summary>
        public bool IsImageOnlyPdf { get; private set; }

        /// <summary>
        /// The OCR start action needs both an image-only table and an available replay service.
        /// </summary>
        public bool CanStartOcrReview => IsImageOnlyPdf && _ocrReviewReplay.IsAvailable;

        internal PdfOcrAuthorizationReviewPresentation? OcrAuthorization { get; private set; }

        internal PdfOcrReviewPresentation? OcrReview { get; private set; }

        public string? OcrReviewMessage { get; private set; }

        /// <summary>
        /// True when a card-destination OCR import has printed-minus rows and no valid sign answer
        /// was posted.
        /// </summary>
        public bool OcrCardSignQuestionOpen { get; private set; }

        // "positive" or "negative" — the person's answer to the card sign question
        // on this submission; null otherwise. Never model-bound.
        public string? OcrCardSignAnswer { get; private set; }

        // How many approved rows are printed-minus rows — shown in the question's
        // warning copy only; never retained as import state.
        public int OcrCardSignRowCount { get; private set; }

        /// <summary>
        /// Presentation returned by the ledger append service when it stopped for a decision
        /// instead of committing.
        /// </summary>
        internal PdfLedgerAppendReviewPresentation? LedgerAppendReview { get; private set; }

        /// <summary>
        /// Every condition must hold: the page-level contract, order and token exist, they agree
        /// with what the generic reader reports it applied, and at least one row came out. Each
        /// refusal branch in LoadPage breaks one of these, for example by clearing the token or
        /// emptying the rows.
        /// </summary>
        public bool HasAppliedExplicitContract =>
            AppliedMoneyContract is not null
            && AppliedDateOrder is not null
            && !string.IsNullOrEmpty(AppliedStateToken)
            && TxResult.UsedGenericReader
            && TxResult.AppliedMoneyContract == AppliedMoneyContract
            && TxResult.AppliedDateOrder == AppliedDateOrder
            && TxResult.Transactions.Count > 0;

        /// <summary>
        /// Rejects anything that is not a bare file name: a separator, "..", a colon, a rooted
        /// path, or a value Path.GetFileName would shorten. For example "a/b.pdf" fails on the
        /// slash, and "x..pdf" fails the ".." check even though it is a single name.
        /// </summary>
        private static bool IsUnsafePdfFileName(string fileName)
        {
            return fileName.Contains('/', StringComparison.Ordinal)
                || fileName.Contains('\\', StringComparison.Ordinal)
                || fileName.Contains("..", StringComparison.Ordinal)
                || fileName.Contains(':', StringComparison.Ordinal)
                || Path.IsPathRooted(fileName)
                || Path.GetFileName(fileName) != fileName;
        }

        /// <summary>
        /// A plain render carries no requested state, so the reader's own suggestions are shown and
        /// nothing is applied.
        /// </summary>
        public IActionResult OnGet(string? file) => LoadPage(file, null);

        /// <summary>
        /// Rebuilds everything the view needs from the file on disk. requestedState carries a
        /// contract, date order and mapping to apply, and expectedFingerprint is compared with the
        /// bytes read now. With requireReviewedRowsDigest set, rows whose digest differs from
        /// expectedReviewedRowsDigest are refused. Handlers call it for first renders and to
        /// redisplay after refusals, so every failed check must leave the page non-importable.
        /// </summary>
        private IActionResult LoadPage(string? file, GenericReviewState? requestedState, string? expectedFingerprint = null, string? expectedReviewedRowsDigest = null, bool requireReviewedRowsDigest = false)
        {
            // Review state is reset on every call, but ErrorMessage and SelectedTransactionIndices
            // are not, which lets callers set them first and have them shown.
            TxResult = new StatementTransactionResult();
            ReviewFingerprint = null; ReviewRowsDigest = null;
            AppliedStateToken = null;
            // Enum.IsDefined drops numeric values outside the enum. These values are provisional:
            // they are confirmed when the plan reproduces rows, and cleared by the refusal
            // branches further down.
            AppliedMoneyContract = requestedState?.Contract is { } contract && Enum.IsDefined(contract) ? contract : null;
            AppliedDateOrder = requestedState?.DateOrder is { } dateOrder && Enum.IsDefined(dateOrder) ? dateOrder : null;
            EditorDateOrder = AppliedDateOrder;
            EditorMapping = requestedState?.Mapping ?? System.Array.Empty<string>(); MappingMessage = null;
            MappingWasRefused = false;
            IsImageOnlyPdf = false; OcrAuthorization = null; OcrReview = null; OcrReviewMessage = null; LedgerAppendReview = null;
            SelectedOcrTransactionIndices = new HashSet<int>();
            // Each early return leaves FileName empty and no rows, so the page offers nothing to
            // import or export.
            if (string.IsNullOrWhiteSpace(file))
            {
                ErrorMessage = "No PDF is selected yet.";
                return Page();
            }
            // Path-traversal guard: only filenames, no '/' or '..'
            if (IsUnsafePdfFileName(file))
            {
                ErrorMessage = "Invalid filename.";
                return Page();
            }
            // Existence is checked only after the name guard, so the data layer only ever sees
            // bare names.
            if (!_data.CapturedPdfExists(file))
            {
                ErrorMessage = "PDF not found: " + file;
                return Page();
            }

            FileName = file;
            Form.FileName = file;

            // The sidecar may be absent; CapturedPdfSidecarText yields null for a missing object,
            // a missing key or a non-string value.
            var meta = _data.TryReadCapturedPdfSidecar(file);
            BankHostname = CapturedPdfSidecarText(meta, "bank_hostname");
            // DateTime.TryParse uses the current culture; an absent or malformed value leaves
            // CapturedAt null.
            if (DateTime.TryParse(CapturedPdfSidecarText(meta, "captured_at"), out var capAt))
                CapturedAt = capAt;

            try
            {
                // These bytes are fingerprinted and read from here on; the file is read again near
                // the end and compared with this fingerprint.
                var pdf = _data.ReadCapturedPdf(file);
                var reviewedFingerprint = DataService.CapturedPdfHash(pdf);
                // A mismatch drops the requested state, so the current file is read with the
                // reader's own suggestions. The render continues so the person can review the new
                // content, with the error shown.
                if (!string.IsNullOrEmpty(expectedFingerprint)
                    && !string.Equals(expectedFingerprint, reviewedFingerprint, StringComparison.Ordinal))
                {
                    requestedState = null;
                    AppliedMoneyContract = null;
                    EditorMapping = System.Array.Empty<string>();
                    SelectedTransactionIndices = new HashSet<int>();
                    ErrorMessage = "This statement changed since you reviewed it. Nothing was imported — review the current columns and rows again.";
                }
                // Only a hard read error aborts, through the outer catch. Other statuses continue
                // with whatever text came back and surface their UserMessage as a warning.
                var textRead = _reader.TryExtractAllText(pdf);
                if (textRead.Status == PdfReadStatus.ReadError)
                {
                    throw new InvalidOperationException("PDF read failed.", textRead.Exception);
                }
                PdfReadWarning = textRead.UserMessage;
                var text = textRead.Value;
                CharCount = text.Length;
                Snippets = _reader.FindBtSnippets(text);
                ActivitySummary = _reader.ExtractActivitySummary(text);
                Hint = _reader.ExtractHints(text, BankHostname);

                // Hints only overwrite the fields they found. Missing hints leave the form
                // defaults, such as today for TransferDate and twelve months out for PromoEndDate.
                if (!string.IsNullOrEmpty(Hint.CardLast4)) Form.ToCardLast4 = Hint.CardLast4;
                if (!string.IsNullOrEmpty(Hint.CardName)) Form.ToCardName = Hint.CardName;
                if (Hint.PromoEndDate.HasValue) Form.PromoEndDate = Hint.PromoEndDate.Value;
                if (Hint.PostPromoApr.HasValue) Form.PostPromoAPR = Hint.PostPromoApr.Value;
                if (Hint.BtFeePercent.HasValue) Form.FeePercent = Hint.BtFeePercent.Value;
                // One hinted balance prefills both the current balance and the transfer amount.
                if (Hint.CurrentBalance.HasValue) { Form.CurrentBalance = Hint.CurrentBalance.Value; Form.Amount = Hint.CurrentBalance.Value; }
                if (Hint.StatementDate.HasValue) Form.TransferDate = Hint.StatementDate.Value;
                Form.Notes = BuildNotes(file, Hint);

                var lines = new List<string>();
                // When the text read hit a resource limit, the line read is skipped and an empty
                // list is passed on.
                if (!textRead.IsResourceLimited)
                {
                    var linesRead = _reader.TryExtractLines(pdf);
                    // ??= keeps the text-read warning when both reads produce one.
                    PdfReadWarning ??= linesRead.UserMessage;
                    lines = linesRead.Value;
                }
                // A failed table recovery returns null rather than throwing. With no requested
                // order, GetValueOrDefault passes the enum's default value.
                var table = ReadTable(pdf, requestedState?.DateOrder);
                IsImageOnlyPdf = table?.NoTextLayer ?? false;

                PdfMoneyExtractionPlan? appliedPlan = null;
                string? appliedError = null;
                // Any failure here leaves appliedPlan unset and records a reason. The reader then
                // runs without a plan, and the third branch below makes the result non-executable.
                if (requestedState is not null)
                {
                    if (table is null || !table.Found)
                    {
                        appliedError = "We couldn't recover this statement's columns again. Nothing was applied.";
                    }
                    else if (requestedState.Mapping.Length != table.Headers.Length)
                    {
                        appliedError = "That mapping no longer matches the columns recovered from this statement.";
                    }
                    else if (!PdfMoneyExtractionPlan.TryCreate(
                        requestedState.Contract,
                        requestedState.DateOrder,
                        requestedState.Mapping,
                        out appliedPlan,
                        out var planError))
                    {
                        appliedError = planError;
                    }
                }
                // This is the same extraction call that import and export make, so with an
                // unchanged file the rows shown and the rows checked later come from identical
                // inputs.
                TxResult = _reader.ExtractTransactions(text, BankHostname, lines, table, appliedPlan);
                if (TxResult.GenericColumns.Count > 0)
                {
                    // The posted mapping is kept only if its length equals the recovered column
                    // count. Otherwise the reader's suggestion is cloned, so edits on the page
                    // cannot reach the reader's array.
                    if (requestedState is null || requestedState.Mapping.Length != TxResult.GenericColumns.Count)
                        EditorMapping = (string[])TxResult.SuggestedGenericMapping.Clone();
                    else EditorMapping = requestedState.Mapping;
                    EditorDateOrder = requestedState is not null
                        ? requestedState.DateOrder
                        : TxResult.SuggestedDateOrder;
                }
                // A null visible-id set means no visibility filter. Closed accounts are excluded
                // either way, and names are sorted ignoring case.
                var pdfVisIds = _data.CurrentVisibleAccountIds();
                ImportAccounts = _data.LoadAccounts()
                    .Where(a => !a.Closed && (pdfVisIds is null || pdfVisIds.Contains(a.AccountId)))
                    .OrderBy(a => a.AccountName, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                if (!string.IsNullOrEmpty(Hint.CardLast4))
                {
                    // The first account whose Last4 equals the hinted digits becomes the suggested
                    // destination.
                    var match = ImportAccounts.FirstOrDefault(a => a.Last4 == Hint.CardLast4);
                    if (match is not null) SuggestedAccountId = match.AccountId;
                }

                // Re-read the file: the rows shown must come from the same bytes
                // that were fingerprinted above.
                string? setupFinal = ComputePdfFingerprint(file);
                // On a mismatch, all applied state, selections and rows are discarded and the
                // fingerprint is withheld, so no import or export can cite this render.
                if (!string.Equals(reviewedFingerprint, setupFinal, StringComparison.Ordinal))
                {
                    ClearAppliedReviewState(clearSelections: true);
                    TxResult = new StatementTransactionResult();
                    ReviewFingerprint = null;
                    ErrorMessage = "This statement changed while BrimeMex was reading it. Reload it and review the rows again before importing anything.";
                    return Page();
                }
                // Only a fingerprint confirmed by two reads of the file is sent to the page.
                ReviewFingerprint = setupFinal;

                // A completed apply renders the same rows that import validates.
                ReviewRowsDigest = TxResult.Supported && TxResult.Transactions.Count > 0
                    ? PdfReviewedRowDigest.Compute(TxResult.Transactions)
                    : null;
                // Applies when a handler re-renders after its checks. If the fresh rows no longer
                // hash to the reviewed digest, selections are cleared. For generic-reader results
                // the rows are also emptied, the editor falls back to the reader's suggestion, and
                // the digest is withheld so the stale review cannot be resubmitted.
                if (requireReviewedRowsDigest && !ReviewedRowsMatch(expectedReviewedRowsDigest, ReviewRowsDigest))
                {
                    SelectedTransactionIndices = new HashSet<int>();
                    ErrorMessage = "The transaction rows changed since you reviewed them. Nothing was imported or exported — review the current rows and make a new selection.";
                    if (TxResult.UsedGenericReader)
                    {
                        MakeGenericResultNonExecutable(TxResult);
                        ClearAppliedReviewState(clearSelections: false);
                        EditorMapping = (string[])TxResult.SuggestedGenericMapping.Clone();
                        EditorDateOrder = TxResult.SuggestedDateOrder;
                        ReviewRowsDigest = null;
                        MappingWasRefused = true;
                        MappingMessage = "The previously reviewed row positions no longer match this reader. Apply the contract and columns again before importing or exporting.";
                    }
                    return Page();
                }
                // A requested state ends in one of three ways: the validation reason recorded
                // above, an exact match that mints a token, or a valid plan that did not reproduce
                // its own rows.
                if (requestedState is not null && appliedError is not null)
                {
                    MappingWasRefused = true;
                    MappingMessage = appliedError;
                }
                else if (requestedState is not null
                    && appliedPlan is not null
                    && ExactPlanProducedRows(TxResult, requestedState))
                {
                    // The page now reports the requested values as applied, matching what TxResult
                    // says the reader used.
                    AppliedMoneyContract = requestedState.Contract;
                    AppliedDateOrder = requestedState.DateOrder;
                    EditorMapping = requestedState.Mapping;
                    try
                    {
                        // The token binds the file name, the twice-confirmed fingerprint, the
                        // contract, the date order, the mapping and the rows digest. Import and
                        // export check it against a fresh read.
                        AppliedStateToken = _appliedStateCodec.Protect(
                            file,
                            setupFinal,
                            requestedState.Contract,
                            requestedState.DateOrder,
                            requestedState.Mapping,
                            ReviewRowsDigest);
                    }
                    catch (Exception ex)
                    {
                        _log.LogWarning(ex, "Protecting applied PDF review state failed");
                        AppliedStateToken = null;
                        MakeGenericResultNonExecutable(TxResult);
                        MappingWasRefused = true;
                        MappingMessage = "The rows were read, but BrimeMex couldn't bind them to this review safely. Nothing can be imported or exported; apply the mapping again.";
                    }
                }
                else if (requestedState is not null)
                {
                    // Reached when the plan was valid but the reader did not report exactly that
                    // plan with at least one row; the reader's first warning is preferred as the
                    // explanation.
                    MakeGenericResultNonExecutable(TxResult);
                    AppliedMoneyContract = null;
                    AppliedDateOrder = null;
                    ReviewRowsDigest = null;
                    MappingWasRefused = true;
                    MappingMessage = TxResult.Warnings.FirstOrDefault()
                        ?? "That contract and mapping produced no dated transaction rows. Nothing was applied.";
                }
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "PDF read failed");
                ClearAppliedReviewState(clearSelections: false);
                TxResult = new StatementTransactionResult();
                ErrorMessage = ErrorCopy.CouldntFinish(
                    "Reading that PDF",
                    "Reading a statement only looks at the file — nothing was saved or changed, and your data is exactly as it was.",
                    "Open the PDF to confirm it isn't password-protected or damaged, then reload it from the Import page.");
            }

            return Page();
        }

        /// <summary>
        /// Parts are joined with " · "; with no detected bank or offer the note is just "Imported
        /// from " followed by the file name.
        /// </summary>
        private static string BuildNotes(string file, BtExtractionHint hint)
        {
            var parts = new List<string> { "Imported from " + file };
            if (!string.IsNullOrEmpty(hint.DetectedBank)) parts.Add("bank: " + hint.DetectedBank);
            if (!string.IsNullOrEmpty(hint.OfferId)) parts.Add("offer: " + hint.OfferId);
            return string.Join(" · ", parts);
        }

        // Partner-scoped requests are sent back to the home page.
        public override void OnPageHandlerExecuting(Microsoft.AspNetCore.Mvc.Filters.PageHandlerExecutingContext context)
        {
            if (_data.IsRequestScopedToPartner)
                context.Result = RedirectToPage("/Index");
            base.OnPageHandlerExecuting(context);
        }

        /// <summary>
        /// Builds the download from a fresh read rather than from anything the page sent. The
        /// posted fingerprint, token and digest serve only as proofs that the fresh rows are the
        /// reviewed ones. Nothing is written, and failures return 400 or 404 instead of
        /// re-rendering.
        /// </summary>
        public IActionResult OnGetExportTransactions(string? file, string format = "csv", string? appliedStateToken = null, string? reviewFingerprint = null, string? reviewRowsDigest = null)
        {
            if (string.IsNullOrWhiteSpace(file) || IsUnsafePdfFileName(file))
                return BadRequest("Invalid filename.");
            if (!_data.CapturedPdfExists(file))
                return NotFound();

            try
            {
                // Read and fingerprint the snapshot. Nothing is written here.
                if (!TryReadStatement(file, out var pdf, out var statementFingerprint, out var statementFailure))
                {
                    _log.LogWarning(statementFailure, "PDF fingerprint before export failed");
                    return BadRequest("Couldn't verify that PDF before export. Nothing was saved or changed.");
                }

                // The fingerprint is required here, unlike in LoadPage; an empty or differing
                // value ends the request before any extraction.
                if (string.IsNullOrWhiteSpace(reviewFingerprint)
                    || !string.Equals(reviewFingerprint, statementFingerprint, StringComparison.Ordinal))
                {
                    return BadRequest("This statement changed since the export was prepared. Review it again before exporting.");
                }
                PdfAppliedState? appliedState = null;
                PdfMoneyExtractionPlan? plan = null;
                // The token is optional. When present, it must verify against this file and the
                // fingerprint just computed, and it supplies the plan.
                if (!string.IsNullOrWhiteSpace(appliedStateToken)
                    && !TryValidateAppliedState(appliedStateToken, file, statementFingerprint, out appliedState, out plan, out var appliedError))
                {
                    return BadRequest(appliedError);
                }
                // A signed digest from the token wins over the posted one. Without a token, the
                // expected value is the posted digest itself, so the check below only confirms it
                // is well formed. With a token, the posted digest must equal the signed one.
                var expectedReviewedRowsDigest = appliedState?.ReviewedRowDigest ?? reviewRowsDigest;
                if (!ReviewedRowsMatch(reviewRowsDigest, expectedReviewedRowsDigest))
                {
                    return BadRequest("The reviewed transaction rows are missing or invalid. Review the statement again before exporting.");
                }
                var textRead = _reader.TryExtractAllText(pdf);
                // Unlike a page render, a resource-limited read refuses the export outright.
                if (textRead.IsResourceLimited)
                {
                    return BadRequest(textRead.UserMessage ?? "This PDF is unusually large or complex, so we did not auto-read it - you can still enter details by hand.");
                }
                if (textRead.Status == PdfReadStatus.ReadError)
                {
                    throw new InvalidOperationException("PDF read failed.", textRead.Exception);
                }
                var linesRead = _reader.TryExtractLines(pdf);
                if (linesRead.IsResourceLimited)
                {
                    return BadRequest(linesRead.UserMessage ?? "This PDF is unusually large or complex, so we did not auto-read it - you can still enter details by hand.");
                }
                // The table is read with the plan's date order, so dates parse the same way they
                // did when the token was minted.
                var table = ReadTable(pdf, plan?.DateOrder);
                if (appliedState is not null)
                {
                    if (table is null || !table.Found || appliedState.Mapping.Length != table.Headers.Length)
                        return BadRequest("The applied mapping no longer matches the recovered statement columns.");
                }
                var readResult = _reader.ExtractTransactions(textRead.Value, ReadBankHostname(file), linesRead.Value, table, plan);
                // The second fingerprint shows the bytes did not change while being read.
                var exportFingerprintRead = TryComputePdfFingerprint(file, out var exportFingerprint, out var exportFingerprintFailure);
                if (!exportFingerprintRead)
                {
                    _log.LogWarning(exportFingerprintFailure, "PDF fingerprint after export read failed");
                    return BadRequest("Couldn't verify that PDF after reading it. Nothing was saved or changed.");
                }
                if (!string.Equals(statementFingerprint, exportFingerprint, StringComparison.Ordinal))
                {
                    return BadRequest("This statement changed while BrimeMex was reading it. Review it again before exporting.");
                }
                var exportedRowsDigest = readResult.Supported && readResult.Transactions.Count > 0
                    ? PdfReviewedRowDigest.Compute(readResult.Transactions)
                    : null;
                // The freshly read rows must hash to the expected digest; a read with no supported
                // rows yields null, which never matches.
                if (!ReviewedRowsMatch(expectedReviewedRowsDigest, exportedRowsDigest))
                    return BadRequest("The transaction rows changed since this export was prepared. Review them again before exporting.");
                // With a token, the reader must also report exactly the signed contract, order and
                // mapping, and its rows must hash to the signed digest.
                if (appliedState is not null
                    && !ExactPlanProducedRows(readResult, new GenericReviewState(
                        appliedState.Contract,
                        appliedState.DateOrder,
                        appliedState.Mapping,
                        appliedState.ReviewedRowDigest)))
                {
                    return BadRequest("The applied contract did not produce these exact rows. Review the columns again.");
                }
                // A statement that recovered generic columns needs an applied contract; without
                // one nothing is exported.
                if (appliedState is null && readResult.GenericColumns.Count > 0)
                    return BadRequest("Choose and apply a money contract before exporting an uncalibrated statement.");
                if (!readResult.Supported || readResult.Transactions.Count == 0) return NotFound();

                // The format is trimmed and lowercased, and null or empty means CSV. For example
                // "XLSX " selects Excel, and any other value is refused after extraction.
                var export = (format ?? "")
                    .Trim()
                    .ToLowerInvariant() switch
                    {
                        "" or "csv" => _statementExporter.BuildCsv(file, readResult),
                        "xlsx" or "excel" => _statementExporter.BuildExcel(file, readResult),
                        _ => null,
                    };
                if (export is null) return BadRequest("Unsupported export format.");

                return File(export.Bytes, export.ContentType, export.FileName);
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "PDF transaction export failed");
                return BadRequest("Couldn't read that PDF well enough to export its transactions. Nothing was saved or changed.");
            }
        }


        /// <summary>
        /// LoadPage runs first to set IsImageOnlyPdf and ReviewFingerprint. The snapshot is then
        /// read separately and its hash compared with that fingerprint, so the authorization is
        /// prepared for the same bytes the page shows.
        /// </summary>
        public async Task<IActionResult> OnPostStartOcrReviewAsync(string? fileName)
        {
            LoadPage(fileName, null);
            if (!IsImageOnlyPdf) { OcrReviewMessage = "This PDF has readable text, so use the statement rows or column review above."; return Page(); }
            if (!_ocrReviewReplay.IsAvailable) { OcrReviewMessage = "Scanned-PDF review is not enabled in this build yet."; return Page(); }
            if (!TryReadOcrPdfSnapshot(fileName, out var pdfBytes, out var pdfSha256, out var readError)) { OcrReviewMessage = readError; return Page(); }
            if (string.IsNullOrEmpty(ReviewFingerprint) || !string.Equals(ReviewFingerprint, pdfSha256, StringComparison.Ordinal))
            {
                OcrReviewMessage = "This PDF changed while the review page was loading. Reload it before starting OCR."; return Page();
            }

            // The request's abort token is passed, so cancelling the request cancels preparation.
            var authorization = await _ocrReviewReplay
                .PrepareAuthorizationAsync(pdfBytes, HttpContext.RequestAborted)
                .ConfigureAwait(false);
            // A failed preparation shows the service's message and leaves OcrAuthorization null.
            if (!authorization.IsSuccess || authorization.Presentation is null)
            {
                OcrReviewMessage = authorization.UserMessage;
                return Page();
            }

            // Only an authorization is prepared here; no review rows or import
            // choices exist yet.
            OcrAuthorization = authorization.Presentation;
            SelectedOcrTransactionIndices = new HashSet<int>();
            return Page();
        }

        /// <summary>
        /// Turns a prepared authorization plus the person's choices into a review presentation. The
        /// file must still be image-only and hash to the fingerprint rendered just now.
        /// </summary>
        public async Task<IActionResult> OnPostAuthorizeOcrReviewAsync(
            string? fileName, string? ocrAuthorizationToken, string[]? ocrAuthorizationChoice)
        {
            LoadPage(fileName, null);
            if (!IsImageOnlyPdf)
            {
                OcrReviewMessage = "This PDF no longer has the image-only shape that produced the OCR authorization. Nothing can be selected or imported.";
                return Page();
            }
            if (!TryReadOcrPdfSnapshot(fileName, out var pdfBytes, out var pdfSha256, out var readError))
            {
                OcrReviewMessage = readError;
                return Page();
            }
            if (string.IsNullOrEmpty(ReviewFingerprint) || !string.Equals(ReviewFingerprint, pdfSha256, StringComparison.Ordinal))
            {
                OcrReviewMessage = "This PDF changed while BrimeMex was preparing the authorization. Start a fresh scanned-PDF review.";
                return Page();
            }

            // The authorization token and choices are checked by the OCR service against these
            // bytes.
            var outcome = await _ocrReviewReplay
                .AuthorizeAsync(pdfBytes, ocrAuthorizationToken, ocrAuthorizationChoice, HttpContext.RequestAborted)
                .ConfigureAwait(false);
            if (!outcome.IsSuccess || outcome.Presentation is null)
            {
                OcrReviewMessage = outcome.UserMessage;
                return Page();
            }
            OcrReview = outcome.Presentation;
            // No rows start out selected.
            SelectedOcrTransactionIndices = new HashSet<int>();
            return Page();
        }

        /// <summary>
        /// Does not render the page. It validates the format before any read, replays the
        /// authorized scan for the snapshot bytes, and exports only the rows named by ocrInclude.
        /// </summary>
        public async Task<IActionResult> OnPostExportOcrTransactionsAsync(
            string? fileName, int[]? ocrInclude, string? ocrReplayToken, string? ocrAuthorizationGrantToken, string format = "csv")
        {
            if (string.IsNullOrWhiteSpace(fileName) || IsUnsafePdfFileName(fileName))
                return BadRequest("Invalid filename.");
            var normalizedFormat = (format ?? string.Empty).Trim().ToLowerInvariant();
            // Refusing unknown formats first avoids reading and replaying a PDF whose export would
            // be rejected anyway.
            if (normalizedFormat is not ("" or "csv" or "xlsx" or "excel"))
                return BadRequest("Unsupported export format.");
            if (!TryReadOcrPdfSnapshot(fileName, out var pdfBytes, out normalizedFormat, out var replayError))
                return BadRequest(replayError);

            var outcome = await _ocrReviewReplay
                .ReplayAsync(pdfBytes, ocrReplayToken, ocrAuthorizationGrantToken, HttpContext.RequestAborted)
                .ConfigureAwait(false);
            // A missing execution means the tokens did not authorize a replay of these bytes.
            if (!outcome.IsSuccess || outcome.Execution is null)
                return BadRequest(outcome.UserMessage);

            try
            {
                // The selection is validated by the replay execution; an invalid index list
                // returns its message as a 400.
                if (!outcome.Execution.TryCreateExportResult(ocrInclude, out var selected, out var selectionError))
                    return BadRequest(selectionError);

                normalizedFormat = (format ?? string.Empty).Trim().ToLowerInvariant();
                var export = normalizedFormat switch
                {
                    "" or "csv" => _statementExporter.BuildCsv(fileName, selected),
                    "xlsx" or "excel" => _statementExporter.BuildExcel(fileName, selected),
                    _ => null
                };
                return export is null
                    ? BadRequest("Unsupported export format.")
                    : File(export.Bytes, export.ContentType, export.FileName);
            }
            catch (Exception exception)
            {
                // Exceptions from selection or export building all become the same 400 message.
                _log.LogWarning(exception, "OCR PDF transaction export failed");
                return BadRequest("Couldn't replay that scanned statement safely enough to export it. Nothing was saved or changed.");
            }
        }

        /// <summary>
        /// Re-renders the page, checks that the file is still image-only and matches the
        /// fingerprint, then replays the scan and resolves the account. It settles the card sign
        /// question, builds ledger rows, and hands them to the ledger append review, which may stop
        /// for a decision before committing.
        /// </summary>
        public async Task<IActionResult> OnPostImportOcrTransactionsAsync(
            string? fileName,
            int accountId,
            int[]? ocrInclude,
            string? ocrReplayToken,
            string? ocrAuthorizationGrantToken,
            string? ledgerAppendReviewToken = null,
            string[]? ledgerAppendDecisions = null,
            string? ocrCardSign = null)
        {
            LoadPage(fileName, null);
            // Selections and the account are recorded after LoadPage, so a refusal re-renders with
            // them still chosen.
            SelectedOcrTransactionIndices = new HashSet<int>(ocrInclude ?? System.Array.Empty<int>());
            SelectedImportAccountId = accountId;
            if (!IsImageOnlyPdf)
            {
                OcrReviewMessage = "This PDF no longer has the image-only shape that produced the OCR review. Nothing was imported.";
                return Page();
            }
            // Bind import to the snapshot that produced the review.
            // A capacity error here is refused too.
            if (!TryReadOcrPdfSnapshot(fileName, out var pdfBytes, out var pdfSha256, out var readError))
            {
                OcrReviewMessage = readError + " Nothing was imported."; return Page();
            }
            if (string.IsNullOrEmpty(ReviewFingerprint) || !string.Equals(ReviewFingerprint, pdfSha256, StringComparison.Ordinal))
            {
                OcrReviewMessage = "This PDF changed while BrimeMex was preparing the import. Nothing was imported."; return Page();
            }
            var replay = await _ocrReviewReplay
                .ReplayAsync(pdfBytes, ocrReplayToken, ocrAuthorizationGrantToken, HttpContext.RequestAborted)
                .ConfigureAwait(false);
            if (!replay.IsSuccess || replay.Execution is null || replay.Presentation is null)
            {
                OcrReviewMessage = replay.UserMessage + " Nothing was imported.";
                return Page();
            }
            OcrReview = replay.Presentation;

            // Only accounts that LoadPage listed as open and visible can be chosen; any other id
            // is refused.
            var account = ImportAccounts.FirstOrDefault(candidate => candidate.AccountId == accountId);
            if (account is null)
            {
                OcrReviewMessage = "Choose an account to import these verified OCR rows into.";
                return Page();
            }

            // Importing a positive value to a credit card turns a printed purchase
            // into a payment, so for card destinations the person answers the sign
            // question on the submission that imports. For other accounts a printed
            // plus is already money in.
            var cardSignRows = ImportSignConvention.IsCardDestination(account)
                ? replay.Execution.CountPrintedMinusRows(ocrInclude)
                : 0;
            // Printed signs are kept unless the person answers that purchases are printed as
            // positive.
            var invertPrintedSigns = false;
            if (cardSignRows > 0)
            {
                OcrCardSignRowCount = cardSignRows;
                // Only the exact strings "positive" and "negative" count. Anything else, including
                // null, reopens the question and imports nothing.
                OcrCardSignAnswer = ocrCardSign switch { "positive" => "positive", "negative" => "negative", _ => null };
                if (OcrCardSignAnswer is null)
                {
                    OcrCardSignQuestionOpen = true;
                    OcrReviewMessage = "This account is a credit card, so one question has to be answered before these rows are reviewed for import: are purchases shown as positive numbers on this statement? Nothing was imported.";
                    return Page();
                }
                // A "positive" answer means purchases print as positive numbers, so printed signs
                // are inverted when rows are built.
                invertPrintedSigns = OcrCardSignAnswer == "positive";
            }
            // Row creation gets the selection, account, file name and sign choice; a refusal shows
            // its message and writes nothing.
            if (!replay.Execution.TryCreateLedgerTransactions(
                    ocrInclude, account, fileName, out var rows, out var importError, invertPrintedSigns))
            {
                OcrReviewMessage = importError; return Page();
            }

            try
            {
                // A first submission without a review token can come back uncommitted with a
                // presentation to decide on. A later submission that echoes the token and
                // decisions can commit. The OCR path passes no post-append callback.
                var outcome = _ledgerAppendReview.Execute(
                    PdfLedgerAppendDirection.Ocr, pdfSha256, account, rows,
                    ledgerAppendReviewToken, ledgerAppendDecisions, null);
                if (!outcome.IsCommitted)
                {
                    LedgerAppendReview = outcome.Presentation;
                    OcrReviewMessage = outcome.UserMessage;
                    return Page();
                }

                var added = outcome.Added;
                var skipped = outcome.Skipped;
                // Runs only after a commit; failures updating the sidecar are only logged.
                MarkTransactionsImported(fileName, added, account.AccountName);
                // For example, added 3 and skipped 1 reads "Imported 3 verified OCR rows into …, 1
                // skipped as duplicates", and added 0 reports every selected row as already
                // present.
                TempData["Toast"] = added == 0
                    ? $"All {skipped} verified OCR row{(skipped == 1 ? "" : "s")} were already in your ledger — nothing new to import."
                    : skipped > 0
                        ? $"Imported {added} verified OCR row{(added == 1 ? "" : "s")} into {account.AccountName} — {skipped} skipped as duplicates."
                        : $"Imported {added} verified OCR row{(added == 1 ? "" : "s")} into {account.AccountName}.";
                return RedirectToPage("/Transactions");
            }
            catch (PossibleCrossSourceOverlapException exception)
            {
                _log.LogWarning(exception, "Possible cross-source overlap prevented OCR PDF import");
                OcrReviewMessage = PossibleCrossSourceOverlapMessage(exception);
                return Page();
            }
            catch (SourceRowIdentityConflictException exception)
            {
                _log.LogWarning(exception, "OCR source-row identity conflict prevented PDF import");
                // Sorted ascending so that a position in the built rows list can be mapped back to
                // the selected on-screen index.
                var selectedRowIndices = (ocrInclude ?? System.Array.Empty<int>()).OrderBy(index => index).ToArray();
                var conflictRowIndex = -1;
                // The conflicting identity is searched for in the built rows, falling back to the
                // exception's incoming index. Example: ocrInclude [7, 2, 4] sorts to [2, 4, 7], so
                // a conflict at position 1 maps to index 4 and is reported as row 5.
                for (int i = 0; i < rows.Count; i++)
                    if (string.Equals(rows[i].SourceRowIdentity, exception.SourceRowIdentity, StringComparison.Ordinal))
                    {
                        conflictRowIndex = i;
                        break;
                    }
                if (conflictRowIndex < 0)
                    conflictRowIndex = exception.IncomingIndex;
                // An out-of-range position falls back to a message without a row number.
                OcrReviewMessage = conflictRowIndex >= 0 && conflictRowIndex < selectedRowIndices.Length
                    ? $"Row {selectedRowIndices[conflictRowIndex] + 1} disagrees with a row from this scan that is already in your ledger (its date, amount, or account differs). Nothing was imported. Untick row {selectedRowIndices[conflictRowIndex] + 1}, or remove the earlier rows on Transactions."
                    : "A row from this scan disagrees with one already in your ledger (its date, amount, or account differs). Nothing was imported. Untick the row that changed, or remove the earlier rows on Transactions.";
                return Page();
            }
            catch (InvalidOperationException exception)
            {
                // Placed after the two specific catches so those are matched first.
                _log.LogWarning(exception, "OCR source-row identity conflict prevented PDF import");
                OcrReviewMessage = "A previously imported OCR row now disagrees on its date, money, or destination account. Nothing was imported.";
                return Page();
            }
            catch (Exception exception)
            {
                // Any other failure reports that nothing was imported and asks for a fresh
                // comparison.
                _log.LogWarning(exception, "OCR PDF transaction import failed");
                OcrReviewMessage = ErrorCopy.CouldntFinish(
                    "Importing those verified OCR rows",
                    "Nothing was imported — your ledger is unchanged.",
                    "Reload the statement, compare each OCR row again, and retry.");
                return Page();
            }
        }

        /// <summary>
        /// Saves a balance-transfer record from the bound Form without re-reading the PDF. A failed
        /// field check re-renders through OnGet, and ErrorMessage survives because LoadPage does
        /// not clear it.
        /// </summary>
        public IActionResult OnPostSave()
        {
            if (string.IsNullOrWhiteSpace(Form.FileName))
            {
                ErrorMessage = "Form missing file reference. Reload from /Import.";
                return Page();
            }
            // Path-traversal guard: only filenames, no '/' or '..'
            if (IsUnsafePdfFileName(Form.FileName))
            {
                ErrorMessage = "Invalid filename.";
                return Page();
            }
            if (string.IsNullOrWhiteSpace(Form.ToCardLast4) || string.IsNullOrWhiteSpace(Form.ToCardName))
            {
                ErrorMessage = "Card last 4 and card name are required.";
                // OnGet rebuilds the review, which prefills hinted Form fields from the statement
                // again.
                return OnGet(Form.FileName);
            }

            // Non-positive balances are stored as 0, and the fee is derived from the percent:
            // Amount 5000 with FeePercent 3 gives a Fee of 150. BTId goes in as 0, and the success
            // message reads bt.BTId after the save call.
            var bt = new BalanceTransfer
            {
                BTId = 0,
                FromCardLast4 = Form.FromCardLast4 ?? "",
                FromCardName = Form.FromCardName ?? "",
                ToCardLast4 = Form.ToCardLast4,
                ToCardName = Form.ToCardName,
                Amount = Form.Amount,
                CurrentBalance = Form.CurrentBalance > 0 ? Form.CurrentBalance : 0m,
                Fee = Form.Amount * Form.FeePercent / 100m,
                FeePercent = Form.FeePercent,
                TransferDate = Form.TransferDate,
                PromoEndDate = Form.PromoEndDate,
                PostPromoAPR = Form.PostPromoAPR,
                Status = "active",
                Notes = Form.Notes ?? ""
            };
            // The record is written before the sidecar update, so a sidecar failure cannot undo
            // it.
            _data.SaveBalanceTransfer(bt, "balance-transfers.csv");

            try
            {
                // Sidecar failures are only logged; the saved transfer stands.
                _data.UpdateCapturedPdfSidecar(Form.FileName, false, meta =>
                {
                    meta["parsed"] = true;
                    meta["parsed_at"] = DateTime.UtcNow.ToString("o");
                    meta["parsed_bt_id"] = bt.BTId;
                });
            }
            catch (Exception ex) { _log.LogWarning(ex, "Marking the statement's sidecar parsed failed"); }

            // Stored in TempData so it appears after the redirect.
            SuccessMessage = $"Saved balance transfer #{bt.BTId} for {bt.ToCardName} ··{bt.ToCardLast4}.";
            return RedirectToPage("/BalanceTransfers");
        }

        /// <summary>
        /// Validates the posted contract, date order and mapping shape before reading anything.
        /// Each refusal renders the page without a requested state and then sets the mapping
        /// message, because LoadPage resets MappingMessage and MappingWasRefused.
        /// </summary>
        public IActionResult OnPostApplyMapping(string? fileName, PdfMoneyContract? moneyContract, PdfDateOrder? dateOrder, string[]? mapping)
        {
            if (string.IsNullOrWhiteSpace(fileName) || IsUnsafePdfFileName(fileName))
            {
                ErrorMessage = "Invalid file reference. Reload from /Import.";
                return Page();
            }
            if (moneyContract is not { } selectedContract || !Enum.IsDefined(selectedContract))
            {
                var contractRefused = LoadPage(fileName, null);
                MappingWasRefused = true;
                MappingMessage = "Choose how this statement expresses money before applying the columns.";
                return contractRefused;
            }
            if (dateOrder is not { } selectedOrder || !Enum.IsDefined(selectedOrder))
            {
                var orderRefused = LoadPage(fileName, null);
                MappingWasRefused = true;
                MappingMessage = "Choose whether all-numeric dates are month-first or day-first before applying the columns.";
                return orderRefused;
            }
            // The plan is built here only as a shape check; LoadPage builds it again and compares
            // the mapping against the recovered headers.
            if (!PdfMoneyExtractionPlan.TryCreate(selectedContract, selectedOrder, mapping, out _, out var planError))
            {
                var refused = LoadPage(fileName, null);
                MappingWasRefused = true;
                MappingMessage = planError;
                return refused;
            }
            // No digest is attached yet; LoadPage computes one from the rows it reads and seals it
            // into the token.
            var requestedState = new GenericReviewState(selectedContract, selectedOrder, mapping!, null);

            var page = LoadPage(fileName, requestedState);
            // Success is judged by the rendered state, not by the post having been valid.
            if (HasAppliedExplicitContract)
            {
                MappingMessage = "Contract and columns applied — these rows were read again from the PDF. Review them, then choose what to import.";
                MappingWasRefused = false;
            }
            else
            {
                MappingWasRefused = true;
                // ??= keeps the specific reason LoadPage recorded.
                MappingMessage ??= "That contract and mapping produced no dated transaction rows. Nothing was applied.";
            }
            return page;
        }

        /// <summary>
        /// Imports the selected rows of a text PDF. Order: read and fingerprint the file, compare
        /// with the reviewed fingerprint, verify the token, check the digest, and resolve the
        /// account and selection. Then read the text, lines and table, extract, fingerprint again,
        /// compare digests, confirm the exact plan and build the statement check. Rows go through
        /// the reviewed ledger append, and the statement check is attached last. Each refusal
        /// before the append writes nothing.
        /// </summary>
        public IActionResult OnPostImportTransactions(
            string? fileName,
            int accountId,
            int[]? include,
            string? reviewFingerprint = null,
            string? appliedStateToken = null,
            string? reviewRowsDigest = null,
            // The ledger append is reviewed first and written only when a later submission echoes that review's token.
            string? ledgerAppendReviewToken = null,
            string[]? ledgerAppendDecisions = null)
        {
            // Recorded first so that refusals which re-render keep the ticks; some refusals below
            // replace them with an empty set.
            SelectedTransactionIndices = new HashSet<int>(include ?? System.Array.Empty<int>());
            SelectedImportAccountId = accountId;
            if (string.IsNullOrWhiteSpace(fileName) || IsUnsafePdfFileName(fileName))
            {
                ErrorMessage = "Invalid file reference. Reload from /Import."; return Page();
            }
            if (!_data.CapturedPdfExists(fileName))
            {
                ErrorMessage = "PDF not found: " + fileName; return Page();
            }

            // Read and fingerprint the snapshot before anything else.
            if (!TryReadStatement(fileName, out var pdf, out var statementFingerprint, out var readFailure))
            {
                // The read failure is logged, and the page is rebuilt without any requested state.
                _log.LogWarning(readFailure, "PDF fingerprint for import failed");
                ErrorMessage = ErrorCopy.CouldntFinish(
                    "Checking that PDF before import",
                    "Nothing was imported, so your ledger is unchanged.",
                    "Reload the statement and review the rows again.");
                return LoadPage(fileName, null);
            }
            // Validate the reviewed fingerprint before any reader or applied proof.
            if (string.IsNullOrWhiteSpace(reviewFingerprint)
                || !string.Equals(reviewFingerprint, statementFingerprint, StringComparison.Ordinal))
            {
                // Selections made against a different version of the file are dropped.
                SelectedTransactionIndices = new HashSet<int>();
                ErrorMessage = "This statement changed since you reviewed it. Nothing was imported — review the current rows again, then make a new selection.";
                return LoadPage(fileName, null);
            }
            PdfAppliedState? appliedState = null;
            PdfMoneyExtractionPlan? plan = null;
            GenericReviewState? selectedReviewState = null;
            // A present token must verify. On failure, the page is rendered from the current file
            // with the fingerprint just computed, and the token's reason is shown.
            if (!string.IsNullOrWhiteSpace(appliedStateToken))
            {
                if (!TryValidateAppliedState(
                    appliedStateToken,
                    fileName,
                    statementFingerprint,
                    out appliedState,
                    out plan,
                    out var appliedError))
                {
                    SelectedTransactionIndices = new HashSet<int>();
                    var page = LoadPage(fileName, null, statementFingerprint);
                    MappingWasRefused = true;
                    MappingMessage = appliedError + " Nothing was imported.";
                    return page;
                }
                // The authenticated token carries its file, fingerprint, contract,
                // ordered mapping, and reviewed-row digest.
                selectedReviewState = new GenericReviewState(
                    appliedState.Contract,
                    appliedState.DateOrder,
                    appliedState.Mapping,
                    appliedState.ReviewedRowDigest);
            }
            // A signed digest takes precedence over the posted one.
            var expectedReviewedRowsDigest = appliedState?.ReviewedRowDigest ?? reviewRowsDigest;
            // A malformed digest cannot identify a rendered review of these rows.
            if (!ReviewedRowsMatch(reviewRowsDigest, expectedReviewedRowsDigest))
            {
                // The mapping message appears only when a token was involved; the error text is
                // set after LoadPage so it is the one displayed.
                SelectedTransactionIndices = new HashSet<int>();
                var page = LoadPage(fileName, null, statementFingerprint);
                MappingWasRefused = appliedState is not null;
                MappingMessage = appliedState is null
                    ? null
                    : "The protected review no longer matches the submitted rows. Apply the contract and columns again.";
                ErrorMessage = "The reviewed transaction rows are missing or invalid. Nothing was imported — review the rows again.";
                return page;
            }

            // Accounts are looked up from the open, visible accounts only, as in the OCR path.
            var importVisIds = _data.CurrentVisibleAccountIds();
            // Matches the id only among open accounts visible to this request; a null visible set
            // imposes no visibility limit.
            var account = _data.LoadAccounts().FirstOrDefault(a => a.AccountId == accountId
                && !a.Closed && (importVisIds is null || importVisIds.Contains(a.AccountId)));
            if (account is null)
            {
                ErrorMessage = "Choose an account to import these transactions into.";
                // Re-renders with the reviewed state and with the digest required, so an unchanged
                // file shows the same applied rows again.
                return LoadPage(fileName, selectedReviewState, statementFingerprint, expectedReviewedRowsDigest, requireReviewedRowsDigest: true);
            }
            // Null and empty selections are refused before the statement text is read.
            if (include is null || include.Length == 0)
            {
                ErrorMessage = "No transactions were selected to import. Tick the ones you want, then import.";
                return LoadPage(fileName, selectedReviewState, statementFingerprint, expectedReviewedRowsDigest, requireReviewedRowsDigest: true);
            }

            string text;
            try
            {
                // Read the statement text before writing anything. If reading fails, the
                // import must leave the existing ledger untouched.
                var textRead = _reader.TryExtractAllText(pdf);
                // A resource-limited read refuses the import instead of importing from partial
                // text.
                if (textRead.IsResourceLimited)
                {
                    ErrorMessage = textRead.UserMessage;
                    return LoadPage(fileName, selectedReviewState, statementFingerprint, expectedReviewedRowsDigest, requireReviewedRowsDigest: true);
                }
                if (textRead.Status == PdfReadStatus.ReadError)
                {
                    throw new InvalidOperationException("PDF read failed.", textRead.Exception);
                }
                text = textRead.Value;
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "PDF read for import failed");
                ErrorMessage = ErrorCopy.CouldntFinish("Reading that PDF to import its transactions", "Nothing was imported — transactions are saved only after the whole statement is read, and that step didn't finish, so your ledger is unchanged.", "Open the PDF to confirm it isn't password-protected or damaged, then start the import again.");
                return LoadPage(fileName, selectedReviewState, statementFingerprint, expectedReviewedRowsDigest, requireReviewedRowsDigest: true);
            }
            // The bank hostname comes from the sidecar, as in LoadPage, so extraction sees the
            // same input it had at review time.
            var bankHostname = ReadBankHostname(fileName);
            var linesRead = _reader.TryExtractLines(pdf);
            if (linesRead.IsResourceLimited)
            {
                ErrorMessage = linesRead.UserMessage;
                return LoadPage(fileName, selectedReviewState, statementFingerprint, expectedReviewedRowsDigest, requireReviewedRowsDigest: true);
            }
            var lines = linesRead.Value;
            // Read with the signed plan's date order, or the enum default when there is no token.
            var table = ReadTable(pdf, plan?.DateOrder);
            if (appliedState is not null)
            {
                // The recovered column count must still equal the signed mapping's length.
                if (table is null || !table.Found
                    || appliedState.Mapping.Length != table.Headers.Length)
                {
                    SelectedTransactionIndices = new HashSet<int>();
                    var page = LoadPage(fileName, null, statementFingerprint);
                    MappingWasRefused = true;
                    MappingMessage = "The applied mapping no longer matches the recovered statement columns. Nothing was imported.";
                    return page;
                }
            }
            var readResult = _reader.ExtractTransactions(text, bankHostname, lines, table, plan);
            // Second fingerprint, as in export; it must equal the first or nothing is imported.
            var importFingerprintRead = TryComputePdfFingerprint(fileName, out var importFingerprint, out var importFingerprintFailure);
            if (!importFingerprintRead)
            {
                _log.LogWarning(importFingerprintFailure, "PDF fingerprint after import read failed");
                SelectedTransactionIndices = new HashSet<int>();
                ErrorMessage = ErrorCopy.CouldntFinish(
                    "Checking that PDF after reading it",
                    "Nothing was imported, so your ledger is unchanged.",
                    "Reload the statement and review the rows again.");
                // Re-rendered without a requested state, since the file can no longer be
                // confirmed.
                return LoadPage(fileName, null);
            }
            if (!string.Equals(statementFingerprint, importFingerprint, StringComparison.Ordinal))
            {
                SelectedTransactionIndices = new HashSet<int>();
                ErrorMessage = "This statement changed while BrimeMex was reading it. Nothing was imported — review the current rows again, then make a new selection.";
                return LoadPage(fileName, null);
            }
            // Digest of the fresh rows; null when there are none, and null never matches.
            var importedRowsDigest = readResult.Supported && readResult.Transactions.Count > 0
                ? PdfReviewedRowDigest.Compute(readResult.Transactions)
                : null;
            if (!ReviewedRowsMatch(expectedReviewedRowsDigest, importedRowsDigest))
            {
                SelectedTransactionIndices = new HashSet<int>();
                // With requireReviewedRowsDigest set, LoadPage also empties generic rows and
                // clears their applied state when the digest differs.
                var page = LoadPage(fileName, selectedReviewState, importFingerprint, expectedReviewedRowsDigest, requireReviewedRowsDigest: true);
                MappingWasRefused = appliedState is not null;
                MappingMessage = appliedState is null
                    ? null
                    : "The protected review no longer identifies these exact rows. Apply the contract and columns again.";
                ErrorMessage = "The transaction rows changed since you reviewed them. Nothing was imported — review the current rows and make a new selection.";
                return page;
            }
            if (appliedState is not null)
            {
                // selectedReviewState is set together with appliedState, so it is non-null here.
                if (!ExactPlanProducedRows(readResult, selectedReviewState!))
                {
                    SelectedTransactionIndices = new HashSet<int>();
                    var page = LoadPage(
                        fileName,
                        selectedReviewState,
                        importFingerprint,
                        expectedReviewedRowsDigest,
                        requireReviewedRowsDigest: true);
                    MappingWasRefused = true;
                    MappingMessage = "The protected contract did not produce these exact rows. Nothing was imported.";
                    return page;
                }
            }
            else if (readResult.GenericColumns.Count > 0)
            {
                // Never infer a money contract from the numbers themselves; only a
                // server-minted contract can apply a sign or an outflow/inflow pair.
                SelectedTransactionIndices = new HashSet<int>();
                // Rendered without requested state so the editor shows the reader's suggestion.
                var page = LoadPage(fileName, null, importFingerprint);
                MappingWasRefused = true;
                MappingMessage = "Choose and apply a money contract before importing an uncalibrated statement. Nothing was imported.";
                return page;
            }

            // include is deduplicated; indices beyond the row count never match and produce no
            // row.
            var selected = new HashSet<int>(include);
            var rows = new List<LedgerTransaction>();
            // Validate the statement check before any ledger write so a refusal
            // cannot leave a partial import.
            if (!TryBuildUserStatementRegistration(account, fileName, importFingerprint, readResult, out var statementRegistration, out var registrationError))
            {
                // The registration reason is shown with the reviewed state, and nothing has been
                // written yet.
                ErrorMessage = registrationError + " Nothing was imported.";
                return LoadPage(fileName, selectedReviewState, importFingerprint, expectedReviewedRowsDigest, requireReviewedRowsDigest: true);
            }
            // Compares the reader's bank label with one exact name, ordinal and case-sensitive.
            var isFidelity = string.Equals(readResult.Bank, "Fidelity NetBenefits", StringComparison.Ordinal);
            // Rows keep statement order; only selected positions become ledger rows.
            for (int i = 0; i < readResult.Transactions.Count; i++)
            {
                if (selected.Contains(i))
                {
                    var st = readResult.Transactions[i];
                    // Payee is copied from the description, and Source "PDF" plus a note naming
                    // the file identify where the row came from.
                    var row = new LedgerTransaction
                    {
                        Date = st.Date,
                        AccountId = account.AccountId,
                        AccountName = account.AccountName,
                        Amount = st.Amount,
                        Description = st.Description,
                        Payee = st.Description,
                        Source = "PDF",
                        Notes = "Imported from " + fileName
                    };
                    // These statements list both legs of an account-to-account move,
                    // so the rows are marked as transfers. The category is patched in
                    // after the append.
                    if (isFidelity)
                        AccountActivityClassifier.MarkAsAccountTransfer(row, null);
                    rows.Add(row);
                }
            }
            // Every selected index fell outside the rows just read.
            if (rows.Count == 0)
            {
                ErrorMessage = "None of the selected rows matched the statement. Try again.";
                return LoadPage(fileName, selectedReviewState, importFingerprint, expectedReviewedRowsDigest, requireReviewedRowsDigest: true);
            }

            try
            {
                // Same append review as the OCR path, with the text direction and the fingerprint
                // confirmed twice above. Only the single bank checked above gets a callback. It
                // appends a "Transfer" category and stamps that category's id onto the rows it is
                // given.
                var outcome = _ledgerAppendReview.Execute(
                    PdfLedgerAppendDirection.ReadableText, importFingerprint, account, rows,
                    ledgerAppendReviewToken, ledgerAppendDecisions,
                    isFidelity
                        ? new Action<List<LedgerTransaction>>(rows2 =>
                        {
                            // The category id is taken from AppendCategory's result.
                            var transferCategoryId = _data.AppendCategory("Transfer").CategoryId;
                            foreach (var row in rows2)
                                AccountActivityClassifier.MarkAsAccountTransfer(row, transferCategoryId);
                        })
                        : null);
                if (!outcome.IsCommitted)
                {
                    // Show the ledger append review with the same verified rows.
                    var page = LoadPage(fileName, selectedReviewState, importFingerprint, expectedReviewedRowsDigest, requireReviewedRowsDigest: true);
                    // Set after LoadPage, which clears LedgerAppendReview.
                    LedgerAppendReview = outcome.Presentation;
                    ErrorMessage = outcome.UserMessage;
                    return page;
                }
                var added = outcome.Added;
                var skipped = outcome.Skipped;
                // Runs only after a commit; sidecar failures are only logged.
                MarkTransactionsImported(fileName, added, account.AccountName);

                // Attach the statement check only after the whole ledger batch committed.
                ZenviVia.Services.AccountStatementVerification? verification = null;
                string? reconciliationFailure = null;
                // Null when the statement check was turned off.
                if (statementRegistration is not null)
                {
                    try
                    {
                        // The closing balance row is written before
                        // RegisterAndReconcileUserStatement. An exception from either is caught
                        // below, and the imported transactions stay in place.
                        if (StatementReconciliation.RecordClosingBalance)
                        {
                            // Balance is minor units divided by 100, so 123456 becomes 1234.56,
                            // and the note carries the first 12 characters of the statement hash.
                            _data.AppendAccountBalancesForImport(new[]
                            {
                                new AccountBalance
                                {
                                    AccountId = account.AccountId,
                                    AsOfDate = statementRegistration.PeriodEnd,
                                    Balance = statementRegistration.ClosingBalanceMinorUnits / 100m,
                                    Source = "User statement reconciliation:" + statementRegistration.PeriodId,
                                    Notes = "Statement " + statementRegistration.StatementHash[..12]
                                }
                            });
                        }

                        verification = _data.RegisterAndReconcileUserStatement(statementRegistration);
                    }
                    catch (Exception ex)
                    {
                        _log.LogWarning(ex, "User statement reconciliation failed after PDF ledger append");
                        reconciliationFailure = "The reviewed transaction import finished, but BrimeMex could not save the statement check. The account remains Unverified; open this statement and run the check again.";
                    }
                }

                // added 0 reports every row as already present; otherwise the duplicate count is
                // appended only when some rows were skipped.
                var baseMessage = added == 0
                    ? $"All {skipped} transaction{(skipped == 1 ? "" : "s")} on this statement were already in your ledger — nothing new to import."
                    : skipped > 0
                        ? $"Imported {added} transaction{(added == 1 ? "" : "s")} into {account.AccountName} — {skipped} skipped as duplicates already in your ledger."
                        : $"Imported {added} transaction{(added == 1 ? "" : "s")} into {account.AccountName}.";
                // A failed check still redirects to Transactions, with the failure text appended
                // to the result.
                if (reconciliationFailure is not null)
                {
                    TempData["Toast"] = baseMessage + " " + reconciliationFailure;
                    return RedirectToPage("/Transactions");
                }

                // A completed check redirects to Accounts. A "failing" status adds the difference
                // count, "not-eligible" adds the reason, and any other status just ends the
                // sentence.
                if (verification is not null)
                {
                    TempData["Toast"] = baseMessage
                        + $" Statement verification: {verification.VerificationValue}"
                        + (verification.Status == "failing"
                            ? $" — {verification.Differences.Count} difference{(verification.Differences.Count == 1 ? "" : "s")} needs review."
                            : verification.Status == "not-eligible"
                                ? $" ({verification.Reason})."
                                : ".");
                    return RedirectToPage("/Accounts");
                }
                TempData["Toast"] = baseMessage;
                return RedirectToPage("/Transactions");
            }
            catch (PossibleCrossSourceOverlapException exception)
            {
                _log.LogWarning(exception, "Possible cross-source overlap prevented text PDF import");
                ErrorMessage = PossibleCrossSourceOverlapMessage(exception);
                return LoadPage(fileName, selectedReviewState, importFingerprint, expectedReviewedRowsDigest, requireReviewedRowsDigest: true);
            }
        }

        /// <summary>
        /// Returns true with a null registration when the check is off. When it is on, every field
        /// must validate, and a false return carries a message so the caller imports nothing.
        /// </summary>
        private bool TryBuildUserStatementRegistration(Account account, string fileName,
            string statementHash, StatementTransactionResult parsed,
            out AccountStatementRegistration? registration, out string error)
        {
            registration = null;
            error = "";
            if (!StatementReconciliation.Enabled) return true;
            if (!StatementReconciliation.ConfirmCompletePostedTransactionList)
            {
                error = "Confirm that the reviewed rows are the statement's complete posted-transaction list.";
                return false;
            }
            // Dates must be set and carry no time of day, and the end must not precede the start;
            // equal dates give a one-day period.
            if (StatementReconciliation.PeriodStart == default
                || StatementReconciliation.PeriodEnd == default
                || StatementReconciliation.PeriodStart.TimeOfDay != TimeSpan.Zero
                || StatementReconciliation.PeriodEnd.TimeOfDay != TimeSpan.Zero
                || StatementReconciliation.PeriodEnd < StatementReconciliation.PeriodStart)
            {
                error = "Enter the statement's exact inclusive start and end dates.";
                return false;
            }
            // Input is trimmed and uppercased, so "usd " becomes "USD"; only exactly three letters
            // A–Z pass.
            var currency = (StatementReconciliation.CurrencyCode ?? "").Trim().ToUpperInvariant();
            if (currency.Length != 3 || currency.Any(character => character is < 'A' or > 'Z'))
            {
                error = "Enter the statement's three-letter currency code.";
                return false;
            }
            long opening, closing;
            try
            {
                // The exact entered balances never pass through double/decimal.
                opening = DataService.ParseStatementBalanceMinorUnits(StatementReconciliation.OpeningBalance);
                closing = DataService.ParseStatementBalanceMinorUnits(StatementReconciliation.ClosingBalance);
            }
            catch (System.IO.InvalidDataException exception)
            {
                // The parser's own message is shown as the reason.
                error = exception.Message;
                return false;
            }
            // Only a supported, explicitly signed, non-empty result can be reconciled.
            if (!parsed.Supported || parsed.RequiresExplicitMoneyContract
                || parsed.SignConventionUnverified || parsed.Transactions.Count == 0)
            {
                error = "This statement does not have a complete, signed posted-transaction list that can be checked.";
                return false;
            }
            // Every reviewed row must lie within the user-entered inclusive period.
            if (parsed.Transactions.Any(transaction =>
                    transaction.Date.Date < StatementReconciliation.PeriodStart.Date
                    || transaction.Date.Date > StatementReconciliation.PeriodEnd.Date))
            {
                error = "At least one reviewed statement row falls outside the entered period.";
                return false;
            }

            // Every read row becomes statement activity, not only the selected ones, since the
            // person confirmed the list is the complete posted list.
            var activity = parsed.Transactions.Select((transaction, index) =>
            {
                // The identity is SHA-256 over the statement hash, row index, ISO date, G29 amount
                // and description, joined by NUL characters. It is hex-encoded, cut to the first
                // 32 characters and lowercased. Including the index keeps two identical rows on
                // one statement distinct.
                var identity = System.Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                    System.Text.Encoding.UTF8.GetBytes(string.Join(
                        (char)0,
                        statementHash,
                        index.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        transaction.Date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                        transaction.Amount.ToString("G29", System.Globalization.CultureInfo.InvariantCulture),
                        transaction.Description))))[..32].ToLowerInvariant();
                // The amount goes through the account-specific conversion to statement minor
                // units.
                return new AccountStatementActivity(
                    identity,
                    transaction.Date.Date,
                    DataService.LedgerAmountToStatementMinorUnits(account, transaction.Amount),
                    transaction.Description,
                    // Rows the user confirmed as the complete statement list count as sign-resolved.
                    SignResolved: true);
            }).ToList();

            // The period id is derived from the account, the inclusive dates and the statement
            // hash, and coverage spans exactly the entered period.
            registration = new AccountStatementRegistration
            {
                PeriodId = DataService.ComputeAccountStatementPeriodId(
                    account.AccountId, StatementReconciliation.PeriodStart.Date,
                    StatementReconciliation.PeriodEnd.Date, statementHash),
                AccountId = account.AccountId,
                PeriodStart = StatementReconciliation.PeriodStart.Date,
                PeriodEnd = StatementReconciliation.PeriodEnd.Date,
                CurrencyCode = currency,
                StatementHash = statementHash,
                StoredStatementFile = "imports/pdfs/" + fileName,
                SourceKind = "user",
                OpeningBalanceMinorUnits = opening,
                ClosingBalanceMinorUnits = closing,
                CompletePostedTransactionList = true,
                SingleCurrency = true,
                Transactions = activity,
                Coverage = new List<AccountStatementCoverageRange>
                {
                    new AccountStatementCoverageRange(
                        StatementReconciliation.PeriodStart.Date,
                        StatementReconciliation.PeriodEnd.Date)
                }
            };
            return true;
        }

        /// <summary>
        /// Checks the token's integrity, then that it names this file and fingerprint, then
        /// rebuilds the plan from the signed values. state is assigned only when every step passes.
        /// </summary>
        private bool TryValidateAppliedState(
            string token,
            string fileName,
            string reviewFingerprint,
            out PdfAppliedState? state,
            out PdfMoneyExtractionPlan? plan,
            out string error)
        {
            state = null;
            plan = null;
            error = "";
            // A token that fails TryUnprotect or yields no state is refused with a reapply
            // message.
            if (!_appliedStateCodec.TryUnprotect(token, out var protectedState) || protectedState is null)
            {
                error = "The applied PDF review state is missing, expired, or invalid. Apply the columns again.";
                return false;
            }
            if (!string.Equals(protectedState.FileName, fileName, StringComparison.Ordinal)
                || !string.Equals(protectedState.ReviewFingerprint, reviewFingerprint, StringComparison.Ordinal))
            {
                error = "This statement changed since that contract was applied. Review the current columns again.";
                return false;
            }
            // When the plan cannot be rebuilt, TryCreate's own error is returned.
            if (!PdfMoneyExtractionPlan.TryCreate(
                protectedState.Contract,
                protectedState.DateOrder,
                protectedState.Mapping,
                out plan,
                out error))
            {
                return false;
            }
            state = protectedState;
            return true;
        }

        /// <summary>
        /// True only when the generic reader reports exactly this contract, date order and
        /// ordinal-equal mapping, needs no further contract, and returned rows. When the state
        /// carries a digest, those rows must also hash to it.
        /// </summary>
        private static bool ExactPlanProducedRows(
            StatementTransactionResult result,
            GenericReviewState state)
        {
            var mapping = state.Mapping;
            return result.Supported
                && result.UsedGenericReader
                && !result.RequiresExplicitMoneyContract
                && result.Transactions.Count > 0
                && result.AppliedMoneyContract == state.Contract
                && result.AppliedDateOrder == state.DateOrder
                && result.AppliedGenericMapping.SequenceEqual(mapping, StringComparer.Ordinal)
                // A signed token's reviewed-row digest is part of the same authority
                // as its contract/order/mapping; never accept rows whose digest diverges.
                && (state.ReviewedRowsDigest is null
                    || ReviewedRowsMatch(
                        state.ReviewedRowsDigest,
                        PdfReviewedRowDigest.Compute(result.Transactions)));
        }

        /// <summary>
        /// Both values must be well formed, so two nulls or two malformed values never match. Case
        /// is ignored, so upper and lower hex digits compare equal.
        /// </summary>
        private static bool ReviewedRowsMatch(string? expected, string? actual)
        {
            return IsValidReviewedRowsDigest(expected)
                && IsValidReviewedRowsDigest(actual)
                && string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Exactly 64 characters, each a hex digit.
        /// </summary>
        private static bool IsValidReviewedRowsDigest(string? digest)
        {
            return digest is { Length: 64 } && digest.All(Uri.IsHexDigit);
        }

        /// <summary>
        /// Resets only page-level applied state; TxResult is left for the caller to reset or
        /// neutralize.
        /// </summary>
        private void ClearAppliedReviewState(bool clearSelections)
        {
            AppliedMoneyContract = null;
            AppliedDateOrder = null;
            EditorDateOrder = null;
            AppliedStateToken = null;
            ReviewRowsDigest = null;
            EditorMapping = System.Array.Empty<string>();
            MappingMessage = null;
            MappingWasRefused = false;
            if (clearSelections)
                SelectedTransactionIndices = new HashSet<int>();
        }

        /// <summary>
        /// Mutates the result in place, and non-generic results are left untouched. Emptying the
        /// rows makes the digest null and HasAppliedExplicitContract false, so the page offers
        /// nothing to import or export.
        /// </summary>
        private static void MakeGenericResultNonExecutable(StatementTransactionResult result)
        {
            if (!result.UsedGenericReader) return;

            result.Transactions.Clear();
            result.Supported = false;
            result.RequiresExplicitMoneyContract = true;
            result.AppliedMoneyContract = null;
            result.AppliedDateOrder = null;
            result.AppliedGenericMapping = System.Array.Empty<string>();
        }

        /// <summary>
        /// Reads the PDF for OCR and returns its bytes and hash, bounded by the page-render size
        /// limit. Each failure returns empty outputs with a user-facing reason.
        /// </summary>
        private bool TryReadOcrPdfSnapshot(string? fileName, out byte[] pdfBytes, out string pdfSha256, out string error)
        {
            pdfBytes = System.Array.Empty<byte>();
            pdfSha256 = string.Empty;
            error = string.Empty;
            if (string.IsNullOrWhiteSpace(fileName) || IsUnsafePdfFileName(fileName))
            {
                error = "Invalid PDF reference. Reload the statement from Import.";
                return false;
            }
            try
            {
                if (!_data.CapturedPdfExists(fileName))
                {
                    error = "That PDF is no longer available. Reload the statement from Import.";
                    return false;
                }

                byte[] bytes;
                try
                {
                    bytes = _data.ReadCapturedPdf(fileName);
                }
                catch (CapturedPdfTooLargeException)
                {
                    // The data layer's size refusal gets the same message as the explicit check
                    // below.
                    error = "The PDF is empty or exceeds the scanned-PDF review limit.";
                    return false;
                }
                catch (FileNotFoundException)
                {
                    error = "That PDF is no longer available. Reload the statement from Import.";
                    return false;
                }

                var limits = PdfPageRenderLimits.Default;
                // A zero-length file is refused along with an oversized one.
                if (bytes.Length <= 0 || bytes.Length > limits.MaxPdfBytes)
                {
                    error = "The PDF is empty or exceeds the scanned-PDF review limit.";
                    return false;
                }

                pdfBytes = bytes;
                pdfSha256 = DataService.CapturedPdfHash(pdfBytes);
                return true;
            }
            catch (Exception exception)
            {
                // Any other failure is logged, and the outputs are reset to empty values.
                _log.LogWarning(exception, "Reading OCR PDF snapshot failed");
                pdfBytes = System.Array.Empty<byte>();
                pdfSha256 = string.Empty;
                error = "BrimeMex couldn't read that PDF safely. Nothing was imported or exported.";
                return false;
            }
        }

        /// <summary>
        /// Reads the file again on each call, which is what lets callers detect a change between
        /// two reads.
        /// </summary>
        private string ComputePdfFingerprint(string fileName)
        {
            return DataService.CapturedPdfHash(_data.ReadCapturedPdf(fileName));
        }

        /// <summary>
        /// Same fingerprint, but a failure is returned as the exception instead of thrown.
        /// </summary>
        private bool TryComputePdfFingerprint(string fileName, out string fingerprint, out Exception? error)
        {
            try
            {
                fingerprint = ComputePdfFingerprint(fileName);
                error = null;
                return true;
            }
            catch (Exception exception)
            {
                fingerprint = "";
                error = exception;
                return false;
            }
        }

        /// <summary>
        /// Reads the bytes once and hashes those same bytes, so the extraction that follows uses
        /// exactly what was fingerprinted.
        /// </summary>
        private bool TryReadStatement(string fileName, out byte[] pdf, out string fingerprint, out Exception? error)
        {
            try
            {
                pdf = _data.ReadCapturedPdf(fileName);
                fingerprint = DataService.CapturedPdfHash(pdf);
                error = null;
                return true;
            }
            catch (Exception exception)
            {
                pdf = System.Array.Empty<byte>();
                fingerprint = "";
                error = exception;
                return false;
            }
        }

        /// <summary>
        /// Both an unsuccessful result and an exception yield null, which callers treat as no
        /// recovered table.
        /// </summary>
        private PdfTableResult? ReadTable(byte[] pdf, PdfDateOrder? dateOrder = default)
        {
            try
            {
                var table = _reader.TryExtractTable(pdf, dateOrder.GetValueOrDefault());
                return table.IsSuccess ? table.Value : null;
            }
            catch (Exception exception)
            {
                _log.LogWarning(exception, "Generic PDF table recovery failed");
                return null;
            }
        }

        private static string PossibleCrossSourceOverlapMessage(PossibleCrossSourceOverlapException exception)
        {
            static string Describe(LedgerTransaction row)
            {
                // Formats the amount as currency in the current culture.
                var description = string.IsNullOrWhiteSpace(row.Description) ? "No description" : row.Description.Trim();
                return $"{row.Date:MMM d, yyyy} · {row.Amount.ToString("C", System.Globalization.CultureInfo.CurrentCulture)} · {description}";
            }

            // At most three examples are listed; with five possible matches the suffix reads " (+2
            // more)".
            var examples = exception.PossibleMatches.Take(3).Select(Describe).ToArray();
            var more = exception.PossibleMatches.Count > examples.Length
                ? $" (+{exception.PossibleMatches.Count - examples.Length} more)"
                : "";
            return $"A possible cross-source overlap needs review. The selected row {Describe(exception.Candidate)} may be the same transaction as an existing ledger row: {string.Join("; ", examples)}{more}. Nothing was imported. Compare these rows and leave the selected row unchecked if they are the same transaction.";
        }

        /// <summary>
        /// Called only after a commit, so a sidecar failure is logged and the import stands.
        /// </summary>
        private void MarkTransactionsImported(string fileName, int count, string accountName)
        {
            try
            {
                _data.UpdateCapturedPdfSidecar(fileName, false, meta =>
                {
                    meta["transactions_imported"] = true;
                    meta["transactions_imported_count"] = count;
                    meta["transactions_imported_account"] = accountName;
                    meta["transactions_imported_at"] = DateTime.UtcNow.ToString("o");
                });
            }
            catch (Exception ex) { _log.LogWarning(ex, "Marking the statement's sidecar imported failed"); }
        }

        /// <summary>
        /// Same sidecar lookup as in LoadPage, so extraction gets the same hostname.
        /// </summary>
        private string? ReadBankHostname(string fileName)
        {
            var meta = _data.TryReadCapturedPdfSidecar(fileName);
            return CapturedPdfSidecarText(meta, "bank_hostname");
        }

        // Present only for a string-bearing value — never a throw, never an
        // invariant-culture coercion of a number or boolean into text.
        internal static string? CapturedPdfSidecarText(System.Text.Json.Nodes.JsonObject? meta, string key) =>
            meta?[key] is System.Text.Json.Nodes.JsonValue value
            && value.TryGetValue<string>(out var text)
                ? text
                : null;

        // Form binding POCOs
        public class BtForm
        {
            /// <summary>
            /// The captured PDF the form was rendered for; OnPostSave checks it again with the name
            /// guard.
            /// </summary>
            public string FileName { get; set; } = "";
            public string ToCardLast4 { get; set; } = "";
            public string ToCardName { get; set; } = "";
            public string FromCardLast4 { get; set; } = "";
            public string FromCardName { get; set; } = "";
            public decimal Amount { get; set; }
            public decimal CurrentBalance { get; set; }
            /// <summary>
            /// Defaults apply when no statement hint supplies a date.
            /// </summary>
            public DateTime TransferDate { get; set; } = DateTime.Today;
            public DateTime PromoEndDate { get; set; } = DateTime.Today.AddMonths(12);
            public decimal PostPromoAPR { get; set; }
            public decimal FeePercent { get; set; }
            public string Notes { get; set; } = "";
        }

        // Optional user-entered statement check. Exact balance strings are validated
        // by the data layer; no floating-point conversion or default zero is treated
        // as a balance.
        public class StatementReconciliationForm
        {
            /// <summary>
            /// When false, import skips the statement check entirely.
            /// </summary>
            public bool Enabled { get; set; }
            /// <summary>
            /// Must be a midnight value; a time of day is refused.
            /// </summary>
            public DateTime PeriodStart { get; set; }
            public DateTime PeriodEnd { get; set; }
            /// <summary>
            /// Kept as strings so that the exact entered text is parsed into minor units.
            /// </summary>
            public string OpeningBalance { get; set; } = "";
            public string ClosingBalance { get; set; } = "";
            /// <summary>
            /// Defaults to "USD" and is normalized and checked as three letters before use.
            /// </summary>
            public string CurrencyCode { get; set; } = "USD";
            public bool ConfirmCompletePostedTransactionList { get; set; }
            /// <summary>
            /// Read only after a committed import with a built registration.
            /// </summary>
            public bool RecordClosingBalance { get; set; }
        }

        /// <summary>
        /// Immutable request state. The mapping is copied in, and every read of Mapping returns a
        /// fresh clone, so no caller can alter what another reads.
        /// </summary>
        private sealed class GenericReviewState
        {
            private readonly string[] _mapping;

            public GenericReviewState(PdfMoneyContract contract, PdfDateOrder dateOrder, string[] mapping, string? reviewedRowsDigest)
            {
                // A null mapping throws ArgumentNullException.
                System.ArgumentNullException.ThrowIfNull(mapping);
                Contract = contract;
                DateOrder = dateOrder;
                _mapping = (string[])mapping.Clone();
                ReviewedRowsDigest = reviewedRowsDigest;
            }

            public PdfMoneyContract Contract { get; }
            public PdfDateOrder DateOrder { get; }
            public string[] Mapping => (string[])_mapping.Clone();
            // Matches the signed token's reviewed-row digest. Required on an exact-plan replay once a verified applied state carries one.
            public string? ReviewedRowsDigest { get; }
        }
    }
}
