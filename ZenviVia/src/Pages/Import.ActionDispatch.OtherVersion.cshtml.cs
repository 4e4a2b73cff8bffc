/*
 * Runs the historical import page. OnGet prepares route, backup and restorable-account state.
 * OnPostAsync handles each posted action through delegates from the caller that stage uploads,
 * commit rows and read a ledger update signal. A typical path stages an upload (ImportFile), may
 * open a duplicate review stored in _duplicateReviews, checks layout and overlaps (Confirm), then
 * saves (Create or SubmitDuplicateDecisions). Each saving path takes a backup, reads the signal,
 * snapshots account state and accepts decisions before commit, and any early exit reports that
 * nothing was saved. BuildHistoricalPreview turns staged results into the view model each render
 * uses.
 */
using System.Security.Cryptography;
using System.Text.Json;
using ZenviVia.Core;
using ZenviVia.FinanceCore;
using Microsoft.AspNetCore.Mvc;

namespace ZenviVia.Pages;

public partial class ImportModel : ZenviVia.Pages.BasePortalPage
{
    /// <summary>
    /// Sets the navigation key this page reports to the base portal page.
    /// </summary>
    public override string? ActiveNav => "Import";

    /// <summary>
    /// Upload for the ImportFile action; a null or zero-length file is rejected before any backup
    /// is taken.
    /// </summary>
    [BindProperty] public IFormFile? File { get; set; }
    /// <summary>
    /// Staging and batch ids travel back and forth in hidden fields; Confirm, Create and
    /// SubmitDuplicateDecisions treat either one being empty as an expired session.
    /// </summary>
    [BindProperty] public string? StagingId { get; set; }
    [BindProperty] public string? BatchId { get; set; }
    /// <summary>
    /// Also bound from the query string; SubmitDuplicateDecisions finds its stored review by this
    /// token, and in OnGet a non-empty value makes a resolved route show its own label.
    /// </summary>
    [BindProperty(SupportsGet = true)] public string? DuplicateResolution { get; set; }
    /// <summary>
    /// Token of a stored review to reopen; it is honoured only when that review belongs to the
    /// current ledger user.
    /// </summary>
    [BindProperty(SupportsGet = true)] public string? ResumeDuplicateReview { get; set; }
    [BindProperty] public string? AccountId { get; set; }
    /// <summary>
    /// Raw save target; every comparison with TransactionSaveTarget values first passes it through
    /// NormalizeImportTarget.
    /// </summary>
    [BindProperty] public string? ImportTarget { get; set; }
    [BindProperty] public string? DateFormat { get; set; }
    [BindProperty] public string? TargetType { get; set; }
    [BindProperty] public string? EquityShape { get; set; }
    [BindProperty] public bool SaveProfile { get; set; }
    [BindProperty] public string? ProfileName { get; set; }
    [BindProperty(SupportsGet = true)] public string? ReturnTo { get; set; }
    [BindProperty(SupportsGet = true)] public string? Intent { get; set; }
    [BindProperty] public bool BusinessQuickStart { get; set; }
    /// <summary>
    /// Repeated fieldMapping form values in posted order; NormalizeFieldMapping is applied before
    /// validation, commit and stored review contexts.
    /// </summary>
    [BindProperty] public List<string> FieldMapping { get; set; } = new();
    /// <summary>
    /// OnGet fills these four from the first two routeNames and routeTargets query values, and
    /// ImportPreviewFormFields posts them back as paired hidden fields.
    /// </summary>
    [BindProperty] public string? RouteNames1 { get; set; }
    [BindProperty] public string? RouteTargets1 { get; set; }
    [BindProperty] public string? RouteNames2 { get; set; }
    [BindProperty] public string? RouteTargets2 { get; set; }
    [BindProperty] public bool CreateBusinessAccount { get; set; }
    [BindProperty] public string? NewBusinessAccountName { get; set; }
    [BindProperty] public string? NewBusinessInstitution { get; set; }
    [BindProperty] public bool ConfirmSourceAccount { get; set; }
    [BindProperty] public bool ConfirmSourceHistory { get; set; }
    /// <summary>
    /// BuildHistoricalPreview compares this with the accepted review trust's token; the posted
    /// AccountId feeds route presentation only when the two match.
    /// </summary>
    [BindProperty] public string? LedgerRevisionToken { get; set; }
    [BindProperty] public bool OverlapDecisionsReviewed { get; set; }
    /// <summary>
    /// Binds the crossSourceDecisions selects, each posted as "keep|" or "skip|" followed by an
    /// overlap's decision key.
    /// </summary>
    [BindProperty] public string? CrossSourceDecisions { get; set; }

    /// <summary>
    /// View model of the staged rows; null when nothing is staged or the staged result has no
    /// transactions.
    /// </summary>
    public ImportPreviewVm? Preview { get; set; }
    public string BatchSummary { get; private set; } = "";
    public string? ErrorMessage { get; set; }
    public string? LocalOnlyAction { get; set; }
    public bool CompletedImport { get; set; }
    public string? CompletedImportProfileName { get; set; }
    public int? CompletedImportTransactionCount { get; set; }
    public string? DuplicateReviewMessage { get; set; }
    /// <summary>
    /// OnGet fills this with at most five backups that are not the current ledger backup.
    /// </summary>
    public List<LedgerValueBackup> LedgerValueBackups { get; } = [];
    public LedgerBackupBundle? ReplaceableLedgerBackup { get; set; }
    public ImportReviewPackage? AdvancedReviewPackage { get; set; }
    /// <summary>
    /// Init-only, so these two can be set only while the model is being constructed.
    /// </summary>
    public bool ReviewPackageIntegrityError { get; init; }
    public string? ReviewPackageIntegrityErrorMessage { get; init; }

    /// <summary>
    /// Progress reporter signature taking a message and a percentage.
    /// </summary>
    public delegate string? ImportProgressCallback(string progress, int percentage);

    /// <summary>
    /// Signals the browser that an import updated the ledger.
    /// </summary>
    public void MarkLedgerUpdated(string? source = null)
    {
        // Blank or whitespace sources fall back to "Locked source import", and other sources are
        // trimmed, so " Existing-account import " becomes "Existing-account import".
        var cause = string.IsNullOrWhiteSpace(source)
            ? "Locked source import"
            : source.Trim();
        // htmx reads the HX-Trigger response header as JSON that names client events, here
        // {"ledgerUpdated":{"source":...}}, so listeners on ledgerUpdated can react. Assigning
        // through the indexer replaces any value set earlier on this response.
        Response.Headers["HX-Trigger"] = System.Text.Json.JsonSerializer.Serialize(new
        {
            ledgerUpdated = new { source = cause }
        });
    }

    public void OnGet()
    {
        // Query keys may repeat; nulls are dropped and only the first two of each list are kept,
        // e.g. routeNames=a&routeNames=b&routeNames=c keeps a and b.
        var routeNames = Request.Query["routeNames"].Where(name => name is not null).ToArray();
        var routeTargets = Request.Query["routeTargets"].Where(target => target is not null).ToArray();
        RouteNames1 = routeNames.ElementAtOrDefault(0);
        RouteNames2 = routeNames.ElementAtOrDefault(1);
        RouteTargets1 = routeTargets.ElementAtOrDefault(0);
        RouteTargets2 = routeTargets.ElementAtOrDefault(1);
        // True when the request comes back from a duplicate review, either submitting decisions or
        // resuming one.
        var executeSelectedBankRoute = !string.IsNullOrWhiteSpace(DuplicateResolution) ||
                                       !string.IsNullOrWhiteSpace(ResumeDuplicateReview);
        // A remembered continuation route marks the source-format step as pending only when no
        // account id is set. After a review the route's own label is shown; otherwise a generic
        // prompt.
        if (!AccountId.HasValue()
            && SourceRouteDefinition.ResolveContinuation(RouteNames1, RouteTargets1,
                   RouteNames2, RouteTargets2, FitTransactionSource.MoneySource) is { } route)
        {
            SourceFormatRoutePending = true;
            SourceFormatRouteLabel = executeSelectedBankRoute
                ? route.Label
                : "Review the remembered transaction-export layout.";
        }
        // When CurrentUser returns null the ledger user is "dev", the same fallback used in every
        // user comparison on this page.
        ReplaceableLedgerBackup = LedgerBackupService.FindReplaceableCurrentBackup(CurrentUser() ?? "dev");
        // Current ledger backups are filtered out before Take(5), so up to five other backups are
        // listed in the order GetAvailableBackups returns them.
        var available = LedgerBackupService.GetAvailableBackups()
            .Where(backup => !LedgerBackupService.IsCurrentLedgerBackup(backup))
            .Take(5);
        LedgerValueBackups.AddRange(available.Select(backup =>
        {
            // The two flags passed below are complements of each other: a backup either carries
            // other ledger values or it does not.
            var hasOtherValues = LedgerBackupService.HasOtherLedgerValues(backup);
            // Marks the entry whose source path matches the replaceable current backup; false
            // whenever no replaceable backup exists.
            var autoBackupDisplay = ReplaceableLedgerBackup is not null
                && backup.SourcePath == ReplaceableLedgerBackup.SourcePath;
            return new LedgerValueBackup(
                backup.SourcePath,
                Path.GetFileName(backup.SourcePath),
                backup.BackupType,
                backup.TransactionCount,
                backup.CreatedAtUtc,
                hasOtherValues,
                !hasOtherValues,
                autoBackupDisplay);
        }));

        // Active manual accounts are always listed. Inactive ones are listed only while existing
        // records still reference their id or their source set. A null masking pattern becomes an
        // empty string.
        var accountUsage = Db.GetAccountRecordUsage();
        ViewBag.RestorableAccounts = Db.GetAllManualAccountsUnfiltered()
            .Where(account => account.IsActive
                || accountUsage.ExistingAccountIds.Contains(account.Id)
                || accountUsage.ExistingSourceSets.Contains(account.SourceSet))
            .Select(account => new RestorableAccountVm(
                account.Id,
                account.DisplayName,
                account.MaskingPattern ?? "",
                account.SourceSet,
                account.IsActive))
            .ToList();
    }

    /// <summary>
    /// The delegate performs the discard and returns an error message, or null on success; a blank
    /// package id fails before the delegate is called.
    /// </summary>
    public string? OnPostDiscardAdvancedReviewPackage(
        string packageId, Func<string?, string?> discardReviewPackage)
    {
        if (string.IsNullOrWhiteSpace(packageId))
            return ReturnAdvancedReviewPackageMessage("No advanced reconciliation review was selected.", "error");

        var error = discardReviewPackage(packageId);
        // A null error yields the success message with status "success"; any error text is shown
        // as it is with status "error".
        return ReturnAdvancedReviewPackageMessage(
            error
            ?? "Advanced reconciliation review discarded. No ledger change was saved.",
            error is null ? "success" : "error");
    }

    /// <summary>
    /// Handles one posted action. Staging, committing and ledger-version reads come in as
    /// delegates: processFile stages an upload, commit saves staged rows, and getLedgerUpdateSignal
    /// is read right after each backup. Only OperationCanceledException is caught; other exceptions
    /// leave the method.
    /// </summary>
    public async Task<IActionResult> OnPostAsync(string action,
        Func<IFormFile, string?, Task<ImportResult>> processFile,
        ImportProgressCallback? progress,
        Func<string, string, string, string, decimal, decimal, int, bool, IReadOnlyList<string>, ImportResult?> commit,
        Func<string, SavedFileProfile> saveProfile,
        Func<long> getLedgerUpdateSignal,
        Func<string, string, bool, bool, ImportResult?> commitAdvanced,
        Func<string, string, bool, string, string?, AdvancedReconciliationImportPreview> prepareAdvanced,
        Func<string, int?, IReadOnlyList<string>?, int?, int?, string?> commitReviewed)
    {
        // SimulateTransaction is answered before the try block, so a cancellation there is not
        // turned into an import failure.
        if (action == "SimulateTransaction")
            return new JsonResult(SimulateTransaction());

        // Success JSON carries only the flag and the locked-transaction count; the result's
        // message text is not sent.
        static IActionResult ImportSuccessResult(ImportResult result)
            => new JsonResult(new
            {
                success = true,
                lockedTransactions = result.LockedTransactions
            });

        try
        {
            switch (action)
            {
                case "ImportFile":
                {
                    if (AccountId.HasValue() && NormalizeImportTarget(ImportTarget) == TransactionSaveTarget.Ledger)
                        return new JsonResult(new { success = false, message = "Choose a real account before saving transactions." });

                    ZenviVia.CodeWarmer.WarmInBackground();

                    if (File is null || File.Length == 0)
                        return ImportFailure(ActiveImportWorkflow.Historical,
                            new ImportResult { Success = false, Message = "No file uploaded." });
                    // TryCreateImportBackup returns null once the backup is taken and an error
                    // message otherwise. The upload is not processed without a backup, and the
                    // message is also passed as the third argument.
                    var checkpointMessage = TryCreateImportBackup();
                    if (checkpointMessage is not null)
                        return ImportFailure(ActiveImportWorkflow.Historical,
                            new ImportResult { Success = false, Message = checkpointMessage },
                            checkpointMessage);

                    // processFile stages and parses the upload for the normalized target; a failed
                    // result is reported without storing any review.
                    var result = await processFile(File, NormalizeImportTarget(ImportTarget));
                    if (!result.Success)
                        return ImportFailure(ActiveImportWorkflow.Historical, result);
                    // Unresolved duplicates get a stored review context that captures the current
                    // form state so later posts can restore it. The review starts at Candidates
                    // when HasHistoricalReviewRows finds rows to compare, otherwise at
                    // RouteChoice.
                    if (result.HasUnresolvedDuplicateChoices)
                    {
                        var needsCandidateScreen = HasHistoricalReviewRows(result);
                        await _duplicateReviews.CreateAsync(new DuplicateImportReviewContext(
                            ActiveImportWorkflow.Historical, result.StagingId, result.BatchId,
                            CurrentUser() ?? "dev", AccountId, NormalizeImportTarget(ImportTarget),
                            DateFormat, null, TargetType, EquityShape, false, null,
                            NormalizeFieldMapping(FieldMapping), null, null, ReturnTo, null,
                            BusinessQuickStart, CreateBusinessAccount, NewBusinessAccountName,
                            NewBusinessInstitution, CanonicalBankIdentity.Source,
                            ConfirmSourceAccount, ConfirmSourceHistory,
                            needsCandidateScreen ? DuplicateImportStage.Candidates
                                : DuplicateImportStage.RouteChoice));
                    }
                    // The preview page is rendered whether or not a review was stored.
                    Preview = BuildHistoricalPreview(result);
                    BuildSummary(result);
                    return Page();
                }

                case "ResumeDuplicateReview":
                {
                    // The lookup is limited to the historical workflow; an error or a missing
                    // context ends here with the lookup's own error text.
                    var resumeValidation = await _duplicateReviews.GetAsync(ResumeDuplicateReview ?? "", ActiveImportWorkflow.Historical);
                    if (resumeValidation.Error is not null || resumeValidation.Context is null)
                        return DuplicateContinuationFailure(resumeValidation.Error ?? "Review session missing",
                            resumeValidation.Context);
                    // A review owned by another ledger user gets the same "Review session missing"
                    // text and no context, so it looks exactly like a missing session.
                    if (resumeValidation.Context.LedgerUser != (CurrentUser() ?? "dev"))
                        return DuplicateContinuationFailure("Review session missing", null);
                    var resumeContext = resumeValidation.Context;
                    // Rebuilds the preview from the stored staging id, batch id, headers and
                    // mapping, not from the posted form fields.
                    var resumed = HistoricalImportService.ResumeDuplicateReview(
                        resumeContext.StagingId, resumeContext.BatchId,
                        resumeContext.MappedHeaders, resumeContext.FieldMapping);
                    if (!resumed.Success)
                        return ImportFailure(ActiveImportWorkflow.Historical, resumed);
                    Preview = BuildHistoricalPreview(resumed);
                    BuildSummary(resumed);
                    DuplicateReviewMessage = "Source-change review reopened. Resolve every unresolved row before applying it.";
                    return Page();
                }

                case "SubmitDuplicateDecisions":
                {
                    // Posted staging and batch ids must be present, and IsDuplicateReviewMatch
                    // checks them against the stored review's workflow, ids and ledger user; any
                    // mismatch asks for a re-upload.
                    if (string.IsNullOrEmpty(StagingId) || string.IsNullOrEmpty(BatchId))
                        return ImportFailure(ActiveImportWorkflow.Historical,
                            new ImportResult { Success = false, Message = "Session expired - please re-upload the file." });
                    var reviewValidation = await _duplicateReviews.GetAsync(DuplicateResolution ?? "");
                    if (reviewValidation.Error is not null || reviewValidation.Context is null
                        || !IsDuplicateReviewMatch(reviewValidation.Context, ActiveImportWorkflow.Historical,
                            StagingId, BatchId, CurrentUser() ?? "dev"))
                        return ImportFailure(ActiveImportWorkflow.Historical, new ImportResult
                        {
                            Success = false,
                            Message = reviewValidation.Error ?? "Source-duplicate review session mismatch — please re-upload the file."
                        });
                    // Runs before any decision is applied, so a request that fails here stops
                    // before ApplyDuplicateCandidateDecisions.
                    var preDecisionValidation = HistoricalImportService.ValidateCreateRequest(
                        AccountId ?? "", ParsedTargetType(), NormalizeImportTarget(ImportTarget), BatchId,
                        NormalizeFieldMapping(FieldMapping));
                    if (!preDecisionValidation.Success)
                        return ImportFailure(ActiveImportWorkflow.Historical, preDecisionValidation);
                    // Decision fields are read under the prefix plus the stored batch id;
                    // invalidDecision names a row that lacks a valid either-or choice.
                    var decisions = ParseDuplicateDecisions(
                        HistoricalImportService.DuplicateDecisionPrefix
                        + reviewValidation.Context.BatchId,
                        out var invalidDecision);
                    if (invalidDecision is not null)
                        return ImportFailure(ActiveImportWorkflow.Historical, new ImportResult
                        {
                            Success = false,
                            Message = $"Row {invalidDecision} needs an explicit either-or choice before import."
                        });
                    var reviewResult = HistoricalImportService.ApplyDuplicateCandidateDecisions(
                        reviewValidation.Context.StagingId,
                        reviewValidation.Context.BatchId, decisions);
                    if (!reviewResult.Success)
                        return ImportFailure(ActiveImportWorkflow.Historical, reviewResult);
                    // A route escalation means the source itself changed. The review is not
                    // consumed here; ContinueFromDuplicateEscalationAsync restages the file
                    // instead of committing.
                    if (HistoricalImportService.IsRouteEscalation(reviewResult))
                        return await ContinueFromDuplicateEscalationAsync(reviewValidation.Context, reviewResult);

                    // Read before the context is consumed. It later picks the return path, decides
                    // whether history confirmation carries over, and decides which overlaps go
                    // into the account snapshot.
                    var keepsCompleteHistory = HistoricalImportService.ReviewKeepsCompleteSourceHistory(reviewResult);
                    // Consumed before the remaining validation and commit steps run; the form
                    // state below is then restored from this context.
                    await _duplicateReviews.ConsumeAsync(reviewValidation.Context);
                    // The stored context, not the posted form, supplies the account and the
                    // business setup values; CreateBusinessAccount survives only when quick start
                    // was on.
                    AccountId = reviewValidation.Context.AccountId;
                    var reviewBusinessQuickStart = reviewValidation.Context.BusinessQuickStart;
                    var reviewCreateBusinessAccount = reviewBusinessQuickStart && reviewValidation.Context.CreateBusinessAccount;
                    var reviewNewBusinessAccountName = reviewValidation.Context.NewBusinessAccountName;
                    var reviewNewBusinessInstitution = reviewValidation.Context.NewBusinessInstitution;
                    // TryApplyTargetContext receives the four business values by ref so it can
                    // change them, and it reports failure text through reviewTargetError.
                    if (!TryApplyTargetContext(
                            keepsCompleteHistory ? Preview?.TargetType : reviewValidation.Context.DecisionReturnPath,
                            reviewResult,
                            ref reviewBusinessQuickStart,
                            ref reviewCreateBusinessAccount,
                            ref reviewNewBusinessAccountName,
                            ref reviewNewBusinessInstitution,
                            out var reviewTargetError))
                        return ImportFailure(ActiveImportWorkflow.Historical, new ImportResult
                        {
                            Success = false,
                            Message = reviewTargetError
                        });
                    BusinessQuickStart = reviewBusinessQuickStart;
                    CreateBusinessAccount = reviewCreateBusinessAccount;
                    NewBusinessAccountName = reviewNewBusinessAccountName;
                    NewBusinessInstitution = reviewNewBusinessInstitution;
                    ConfirmSourceAccount = reviewValidation.Context.SourceAccountConfirmed;
                    // Complete-history confirmation carries over only when the review keeps the
                    // complete source history.
                    ConfirmSourceHistory = keepsCompleteHistory
                        && reviewValidation.Context.SourceHistoryConfirmed;
                    ProfileName = reviewValidation.Context.ProfileName;
                    ReturnTo = reviewValidation.Context.ReturnTo;
                    DuplicateResolution = null;
                    ResumeDuplicateReview = null;
                    DuplicateReviewMessage = null;

                    // Validated again because AccountId now comes from the stored context rather
                    // than from the form.
                    var reviewValidationResult = HistoricalImportService.ValidateCreateRequest(
                        AccountId ?? "", ParsedTargetType(), NormalizeImportTarget(ImportTarget), BatchId,
                        NormalizeFieldMapping(FieldMapping));
                    if (!reviewValidationResult.Success)
                        return ImportFailure(ActiveImportWorkflow.Historical, reviewValidationResult);

                    // Intentional duplicate choices may stage exact rows that we still do
                    // not learn to recognise. Remove that hidden account-setup blocker.
                    var acceptedCreateResult = HistoricalImportService.AcceptCurrentViewForCreate(
                        StagingId, BatchId, ParsedTargetType(), NormalizeImportTarget(ImportTarget));
                    if (!acceptedCreateResult.Success)
                        return ImportFailure(ActiveImportWorkflow.Historical, acceptedCreateResult);

                    // A rule error stops the request before any backup is taken.
                    var ruleError = TryPrepareTypedRuleContext();
                    if (ruleError is not null)
                        return ImportFailure(ActiveImportWorkflow.Historical,
                            new ImportResult { Success = false, Message = ruleError });

                    // The signal is read right after this backup and passed into the continuity
                    // request as the version that follows it.
                    var decisionBackup = TryCreateImportBackup();
                    if (decisionBackup is not null)
                        return ImportFailure(ActiveImportWorkflow.Historical,
                            new ImportResult { Success = false, Message = decisionBackup },
                            decisionBackup);
                    var afterCreateBackupVersion = getLedgerUpdateSignal();
                    // When complete history is kept, only overlaps whose decision key is
                    // "keep-both" (any letter case) go into the snapshot; otherwise none do.
                    var decisionAccountSnapshot = await Db.GetManualAccountStatesAsync(
                        keepsCompleteHistory
                            ? reviewResult.PossibleOverlaps.Where(row =>
                                string.Equals(row.DecisionKey, "keep-both",
                                    StringComparison.OrdinalIgnoreCase)).ToList()
                            : null,
                        AccountId);
                    // Commits with zero numeric arguments and no profile save; the date format
                    // defaults to "MDY" when none was posted.
                    var result = commit(AccountId ?? "", ParsedTargetType(), DateFormat ?? "MDY",
                        NormalizeImportTarget(ImportTarget), 0, 0, 0, false,
                        NormalizeFieldMapping(FieldMapping));
                    // Prepend turns a null result into a failure that carries only this message.
                    if (result == null || !result.Success)
                        return ImportFailure(ActiveImportWorkflow.Historical, Prepend(result,
                            "Import failed after choices, but the account profile was not created. No ledger change was saved."));

                    // Audits the applied decisions against the committed batch, using the posted
                    // batch id when the result has none; any returned text fails the request.
                    var decisionValidation = await Db.ValidateDuplicateDecisionAuditAsync(
                        reviewResult.Transactions, result.BatchId ?? BatchId, CurrentUser());
                    if (decisionValidation is not null)
                        return ImportFailure(ActiveImportWorkflow.Historical, Prepend(result,
                            $"Import failed after choices: {decisionValidation}"));
                    // Quick start uses fixed checking-account metadata instead of reading the new
                    // account's saved profile.
                    var metadata = reviewBusinessQuickStart
                        ? new AccountMetadata("Checking", false, false, true, BusinessUsage.Spending)
                        : AccountProfileService.GetMetadata(result.AccountId!);
                    // Appends either the fixed local-only sentence or the continuity text. A null
                    // continuity result adds nothing and Trim removes the spare space, e.g.
                    // "Saved." + " " + null becomes "Saved.".
                    result.Message = (result.Message ?? "") + " " + (result.LocalOnlyCompleted
                        ? "Original local authenticated this account without changing source-beneficiary history."
                        : await EstablishAccountContinuityAsync(new BankAccountContinuityRequest(
                            result.AccountId!, metadata.TargetType, metadata.IsHysa,
                            metadata.CanBeDrawn, result.BatchId ?? BatchId,
                            result.StagingId ?? StagingId ?? "", NormalizeImportTarget(ImportTarget),
                            CurrentUser() ?? "dev", afterCreateBackupVersion, AccountId ?? "",
                            true, keepsCompleteHistory, true,
                            decisionAccountSnapshot), getLedgerUpdateSignal)).Trim();
                    // Transfer linking and rule promotion run only when the commit produced a
                    // backup token; the signal is re-read after continuity so promotions get the
                    // newer value.
                    if (result.BackupToken is not null)
                    {
                        var afterReconciliationSignal = getLedgerUpdateSignal();
                        var detector = new ImportReconciliationDetector();
                        // The linked count is appended to the message, e.g. 3 gives " Linked 3
                        // transfer rows.".
                        var (_, count) = detector.DetectAndLink(result.AccountId!, result.BatchId!);
                        result.Message += $" Linked {count} transfer rows.";
                        var promotionError = await ApplyImportRulePromotionsAsync(
                            result, keepsCompleteHistory, afterReconciliationSignal);
                        if (promotionError is not null)
                            return ImportFailure(ActiveImportWorkflow.Historical, Prepend(result,
                                $"{result.Message} {promotionError}"));
                    }

                    AccountId = result.AccountId;
                    // Tells the browser about this save under the "Locked source import" source
                    // before returning JSON.
                    MarkLedgerUpdated("Locked source import");
                    return ImportSuccessResult(result);
                }

                case "Confirm":
                {
                    if (string.IsNullOrEmpty(StagingId) || string.IsNullOrEmpty(BatchId))
                        return ImportFailure(ActiveImportWorkflow.Historical,
                            new ImportResult { Success = false, Message = "Session expired - please re-upload the file." });

                    // Validate the selected transaction layout against its account before
                    // duplicate review so stale identity cannot be confirmed. Account and
                    // route choices may still be missing here.
                    var layoutValidation = HistoricalImportService.ValidateMappedLayout(
                        AccountId ?? "", ImportMappingFields.JoinFields(FieldMapping),
                        NormalizeImportTarget(ImportTarget));
                    if (!layoutValidation.Success)
                        return ImportFailure(ActiveImportWorkflow.Historical, layoutValidation);

                    // Incoming rows are checked against existing ledger rows from other source
                    // types, and any overlap found stops the flow at a Decisions-stage review
                    // before anything is accepted.
                    var duplicateReview = HistoricalImportService.ProposeCreateDuplicatesForReview(
                        StagingId, BatchId, NormalizeImportTarget(ImportTarget));
                    if (!duplicateReview.Success)
                        return ImportFailure(ActiveImportWorkflow.Historical, duplicateReview);
                    var possibleOverlaps = duplicateReview.PossibleOverlaps;

                    // With overlaps, the stored context keeps the form state, and the response is
                    // a page built from a result that carries only the ids and those overlaps.
                    if (possibleOverlaps.Count > 0)
                    {
                        DuplicateReviewMessage =
                            $"{possibleOverlaps.Count} row(s) resemble existing ledger transactions from another source type. Answer each row before creating the account.";
                        await _duplicateReviews.CreateAsync(new DuplicateImportReviewContext(
                            ActiveImportWorkflow.Historical, StagingId, BatchId,
                            CurrentUser() ?? "dev", AccountId, NormalizeImportTarget(ImportTarget),
                            DateFormat, null, TargetType, EquityShape, false, null,
                            NormalizeFieldMapping(FieldMapping), null, null, ReturnTo, null,
                            BusinessQuickStart, CreateBusinessAccount, NewBusinessAccountName,
                            NewBusinessInstitution, CanonicalBankIdentity.Source,
                            ConfirmSourceAccount, ConfirmSourceHistory,
                            DuplicateImportStage.Decisions));
                        var reviewResult = new ImportResult
                        {
                            Success = true,
                            StagingId = StagingId,
                            BatchId = BatchId,
                            PossibleOverlaps = possibleOverlaps.ToList()
                        };
                        Preview = BuildHistoricalPreview(reviewResult);
                        BuildSummary(reviewResult);
                        return Page();
                    }

                    var mode = NormalizeImportTarget(ImportTarget);

                        // Advanced mode is intentionally not a savable Bank/Card destination.
                        // Validate that distinction before target-specific fields are required,
                        // then reuse BuildSummary as the single redirect to the real workflow.
                        if (mode == TransactionSaveTarget.AdvancedReconciliation)
                    {
                        // Advanced mode validates, reparses the staged CSV and returns the page
                        // with a local-only action label; this branch takes no backup, runs no
                        // continuity and makes no commit.
                        var advancedValidation = HistoricalImportService.ValidateCreateRequest(
                            AccountId ?? "", ParsedTargetType(), mode, BatchId,
                            NormalizeFieldMapping(FieldMapping));
                        if (!advancedValidation.Success)
                            return ImportFailure(ActiveImportWorkflow.Historical, advancedValidation);
                        var advancedPreview = HistoricalImportService.ParseCsv(StagingId, BatchId);
                        if (!advancedPreview.Success)
                            return ImportFailure(ActiveImportWorkflow.Historical, advancedPreview);
                        BuildSummary(advancedPreview with { ImportTarget = mode });
                        // Both counts are zero, so the label reads "Local-only import (0 cash
                        // movements, no corrections or AI)".
                        LocalOnlyAction = AdvancedLocalOnlyAction(0, 0);
                        return Page();
                    }

                    // Invalid decision rows are ignored at this point, whereas Create rejects
                    // them.
                    var decisions = ParseDuplicateDecisions(
                        HistoricalImportService.DuplicateDecisionPrefix + BatchId,
                        out _);

                    // Without an account the request stops at the route choice: the source is
                    // detected, a RouteChoice review is stored with an empty account id, and the
                    // page shows route evidence instead of saving.
                    if (!AccountId.HasValue())
                    {
                        var setupPreview = HistoricalImportService.ParseCsv(StagingId, BatchId);
                        if (!setupPreview.Success)
                            return ImportFailure(ActiveImportWorkflow.Historical, setupPreview);
                        var setupReview = HistoricalImportService.ProposeCreateDuplicatesForReview(
                            StagingId, BatchId, mode);
                        if (!setupReview.Success)
                            return ImportFailure(ActiveImportWorkflow.Historical, setupReview);
                        var selectedRoute = ResolveSourceContinuation(ImportTarget);
                        // The review's detected source is used first; detection from the parsed
                        // rows, parser strategy and selected route is the fallback.
                        var detectedSource = setupReview.DetectedSource
                            ?? BankTransactionSource.DetectCreateSource(
                                setupPreview.Transactions, setupPreview.ParserStrategy, selectedRoute);
                        var routePresentation = BankWorkflowGate.Presentation(setupPreview, setupReview,
                            mode, AccountId, detectedSource, selectedRoute: selectedRoute);
                        // A presentation without an account name cannot continue, and its route
                        // evidence becomes the error message.
                        if (!routePresentation.AccountName.HasValue())
                            return ImportFailure(ActiveImportWorkflow.Historical,
                                new ImportResult { Success = false, Message = routePresentation.RouteEvidence });
                        // A posted ReturnTo is used as the return path before the current
                        // preview's target type.
                        var returnPath = ReturnTo.HasValue() ? ReturnTo : Preview?.TargetType;
                        var context = new DuplicateImportReviewContext(
                            ActiveImportWorkflow.Historical, StagingId, BatchId,
                            CurrentUser() ?? "dev", "", mode, DateFormat, null,
                            TargetType, EquityShape, false, null,
                            NormalizeFieldMapping(FieldMapping), null, null, returnPath, null,
                            BusinessQuickStart, CreateBusinessAccount, NormalizeAccountName(NewBusinessAccountName),
                            null, routePresentation.Source.Decision, false, false,
                            DuplicateImportStage.RouteChoice);
                        await _duplicateReviews.CreateAsync(context);
                        AccountId = "";
                        // Source-account confirmation is recomputed for the empty account id, and
                        // history confirmation follows whether the detected source can authorize
                        // complete history.
                        ConfirmSourceAccount = ResumedConfirmSourceAccountDefault(
                            AccountId, routePresentation.Source);
                        ConfirmSourceHistory = routePresentation.Source.CanAuthorizeCompleteHistory;
                        BatchSummary = routePresentation.RouteEvidence;
                        // The preview reuses the overlap proposal made at the start of this case,
                        // with its target set to the normalized mode.
                        Preview = BuildHistoricalPreview(duplicateReview with { ImportTarget = mode });
                        return Page();
                    }

                    // Once an account is set, this path validates, backs up, snapshots, accepts
                    // decisions and checks continuity. It never calls commit and only returns the
                    // save prompt.
                    var createValidation = HistoricalImportService.ValidateCreateRequest(
                        AccountId ?? "", ParsedTargetType(), mode, BatchId,
                        NormalizeFieldMapping(FieldMapping));
                    if (!createValidation.Success)
                        return ImportFailure(ActiveImportWorkflow.Historical, createValidation);

                    var processingBackup = TryCreateImportBackup();
                    if (processingBackup is not null)
                        return ImportFailure(ActiveImportWorkflow.Historical,
                            new ImportResult
                            {
                                Success = false,
                                Message = $"{processingBackup} Nothing was processed or saved."
                            },
                            processingBackup);
                    // Read after the backup; this snapshot covers only the target account and no
                    // overlaps.
                    var afterProcessingBackupVersion = getLedgerUpdateSignal();
                    var processingAccountSnapshot = await Db.GetManualAccountStatesAsync(
                        decisionOverlaps: null, targetAccountId: AccountId);
                    var acceptedResult = HistoricalImportService.AcceptDecisionsForCreate(
                        StagingId, BatchId, mode, decisions);
                    if (!acceptedResult.Success)
                        return ImportFailure(ActiveImportWorkflow.Historical, acceptedResult);
                    // MetadataForForm supplies the savings and draw flags from the posted form; a
                    // non-null message means continuity blocked processing.
                    var processingError = await EstablishAccountContinuityAsync(
                        new BankAccountContinuityRequest(AccountId!, ParsedTargetType(),
                            MetadataForForm().IsHysa, MetadataForForm().CanBeDrawn,
                            BatchId, StagingId!, mode, CurrentUser() ?? "dev", afterProcessingBackupVersion,
                            AccountId ?? "", true, false, false, processingAccountSnapshot),
                        getLedgerUpdateSignal);
                    if (processingError is not null)
                        return ImportFailure(ActiveImportWorkflow.Historical, new ImportResult
                        {
                            Success = false,
                            Message = $"{processingError} Processing made no ledger change."
                        });

                    // One title per mode: ledger values, advanced reconciliation, or a named
                    // account, e.g. account chk-1 gives "Save imported transactions to account
                    // chk-1?".
                    var saveTitle = mode == TransactionSaveTarget.Ledger
                        ? "Save imported ledger values?"
                        : mode == TransactionSaveTarget.AdvancedReconciliation
                            ? "Save reviewed cash movements for advanced reconciliation?"
                            : $"Save imported transactions to account {AccountId}?";
                    var saveWarningLines = new List<string>();
                    // Advanced mode gets one fixed line. Otherwise a summary of the accepted rows
                    // is added only when rows exist and TrySummarizeRecordedRows succeeds.
                    if (mode == TransactionSaveTarget.AdvancedReconciliation)
                        saveWarningLines.Add("Evidence reviewed for cash movements before persistence");
                    else if (acceptedResult.Transactions.Count > 0
                        && HistoricalImportService.TrySummarizeRecordedRows(
                            acceptedResult.Transactions, BatchId, mode,
                            out var recordedSummary))
                    {
                        // Counts use grouped digits and cents are divided by 100 and formatted
                        // with C2 in the current culture, e.g. 1234 rows and 123456 credit cents
                        // read "1,234 recorded rows" and $1,234.56 under en-US.
                        saveWarningLines.Add(
                            $"{recordedSummary.TransactionCount:#,##0} recorded rows: "
                            + $"{recordedSummary.EarliestDate:yyyy-MM-dd} through {recordedSummary.LatestDate:yyyy-MM-dd}");
                        saveWarningLines.Add(
                            $"{recordedSummary.CreditCount:#,##0} incoming values totaling {recordedSummary.CreditCents / 100m:C2}");
                        saveWarningLines.Add(
                            $"{recordedSummary.DebitCount:#,##0} outgoing values totaling {recordedSummary.DebitMagnitudeCents / 100m:C2}");
                    }
                    // Ledger saves also warn that the cash effect is left unset and must be
                    // confirmed before cash reports rely on the rows.
                    if (mode == TransactionSaveTarget.Ledger)
                    {
                        saveWarningLines.Add("Reviewed unsigned values become signed ledger entries");
                        saveWarningLines.Add("Cash effect is intentionally NOT set");
                        saveWarningLines.Add("Confirm real inflow/outflow before cash reports trust these rows");
                    }
                    // The lines are joined with newlines and escaped as a whole before they are
                    // sent in the JSON.
                    var saveWarning = EscapeHtml(string.Join("\n", saveWarningLines));

                    // The summary is refreshed only if reparsing succeeds; a failed reparse does
                    // not fail the confirmation.
                    var preview = HistoricalImportService.ParseCsv(StagingId, BatchId);
                    if (preview.Success)
                        BuildSummary(preview with { ImportTarget = mode });

                    // canCreateAccount is always true on this path.
                    return new JsonResult(new
                    {
                        success = true,
                        canCreateAccount = true,
                        saveTitle,
                        saveWarning
                    });
                }

                case "Create":
                {
                    if (string.IsNullOrEmpty(StagingId) || string.IsNullOrEmpty(BatchId))
                        return ImportFailure(ActiveImportWorkflow.Historical, new ImportResult { Success = false, Message = "Session expired - please re-upload the file." });

                    var mode = NormalizeImportTarget(ImportTarget);
                    // A row without a valid either-or decision rejects the save outright before
                    // any validation or backup.
                    var decisions = ParseDuplicateDecisions(
                        HistoricalImportService.DuplicateDecisionPrefix + BatchId,
                        out var invalidDecisionRow);
                    if (invalidDecisionRow is not null)
                        return ImportFailure(ActiveImportWorkflow.Historical, new ImportResult
                        {
                            Success = false,
                            Message = $"Row {invalidDecisionRow} needs an explicit either-or choice. No ledger change was saved."
                        });
                    // The steps match Confirm's account path: validation, rule context, backup,
                    // signal, snapshot, decision acceptance and continuity, and each can stop the
                    // request before commit.
                    var validation = HistoricalImportService.ValidateCreateRequest(
                        AccountId ?? "", ParsedTargetType(), mode, BatchId,
                        NormalizeFieldMapping(FieldMapping));
                    if (!validation.Success)
                        return ImportFailure(ActiveImportWorkflow.Historical, validation);
                    var ruleError = TryPrepareTypedRuleContext();
                    if (ruleError is not null)
                        return ImportFailure(ActiveImportWorkflow.Historical,
                            new ImportResult { Success = false, Message = ruleError });
                    var setupProcessingBackup = TryCreateImportBackup();
                    if (setupProcessingBackup is not null)
                        return ImportFailure(ActiveImportWorkflow.Historical,
                            new ImportResult
                            {
                                Success = false,
                                Message = $"{setupProcessingBackup} Nothing was processed or saved."
                            },
                            setupProcessingBackup);
                    var setupBackupVersion = getLedgerUpdateSignal();
                    var setupAccountSnapshot = await Db.GetManualAccountStatesAsync(
                        decisionOverlaps: null, targetAccountId: AccountId);
                    var acceptedResult = HistoricalImportService.AcceptDecisionsForCreate(
                        StagingId, BatchId, mode, decisions);
                    if (!acceptedResult.Success)
                        return ImportFailure(ActiveImportWorkflow.Historical, acceptedResult);
                    var setupProcessingError = await EstablishAccountContinuityAsync(
                        new BankAccountContinuityRequest(AccountId!, ParsedTargetType(),
                            MetadataForForm().IsHysa, MetadataForForm().CanBeDrawn,
                            BatchId, StagingId!, mode, CurrentUser() ?? "dev", setupBackupVersion,
                            AccountId ?? "", true, false, false, setupAccountSnapshot),
                        getLedgerUpdateSignal);
                    if (setupProcessingError is not null)
                        return ImportFailure(ActiveImportWorkflow.Historical, new ImportResult
                        {
                            Success = false,
                            Message = $"{setupProcessingError} Setup is still waiting; no account or ledger row was saved."
                        });

                    // The normalized mapping is passed here, as in the other commits.
                    var result = commit(AccountId ?? "", ParsedTargetType(), DateFormat ?? "MDY", mode, 0, 0, 0, SaveProfile, NormalizeFieldMapping(FieldMapping));
                    // This commit passes the posted SaveProfile flag, while the decision path
                    // passes false, so the failure text notes that a profile may already exist and
                    // is reused on retry.
                    if (result == null || !result.Success)
                        return ImportFailure(ActiveImportWorkflow.Historical, Prepend(result, "Import failed after setup/decisions. If a profile was created, it will be reused on retry; no ledger change was saved."));

                    // Advanced mode keeps only the review workbench. The package is read back by
                    // batch id, and if it cannot be read the summary falls back to the pre-filter
                    // cash count, then to the added count.
                    if (mode == TransactionSaveTarget.AdvancedReconciliation)
                    {
                        AdvancedReviewPackage = advancedProcessingService.GetReviewPackage(BatchId);
                        BatchSummary = AdvancedReviewPackage is null
                            ? $"Advanced review is stable. {result.PreFilterStats?.CashMovementIncluded ?? result.AddedCount} cash movement(s) were ready, but the saved workbench could not be read."
                            : $"Advanced review is stable. {AdvancedReviewPackage.Summary.CashMovementCount} cash movement(s) are ready for reconciliation; no ledger evidence was saved here.";
                        LocalOnlyAction = null;
                            // Preview is reset and rebuilt from the accepted staging state, then
                            // tagged as the advanced workflow; it stays null if nothing usable is
                            // staged.
                            Preview = null;
                            if (BuildHistoricalPreview() is { } advancedConfirmPreview)
                                Preview = advancedConfirmPreview with { Workflow = ActiveImportWorkflow.Advanced };
                        return Page();
                    }

                    // Real-account saves run continuity again against the new account's saved
                    // metadata, then link transfers and apply rule promotions.
                    if (mode == TransactionSaveTarget.RealAccount)
                    {
                        var metadata = AccountProfileService.GetMetadata(result.AccountId!);
                        result.Message = (result.Message ?? "") + " " + (result.LocalOnlyCompleted
                            ? "Original local authenticated this account without changing source-beneficiary history."
                            : await EstablishAccountContinuityAsync(
                                new BankAccountContinuityRequest(result.AccountId!, metadata.TargetType,
                                    metadata.IsHysa, metadata.CanBeDrawn, result.BatchId ?? BatchId, result.StagingId ?? StagingId ?? "",
                                    mode, CurrentUser() ?? "dev", getLedgerUpdateSignal(),
                                    AccountId ?? "", true, false, true,
                                    acceptedResult.ReviewTrust?.AccountSnapshot),
                                getLedgerUpdateSignal))
                            .Trim();
                        // Read after continuity so that rule promotion receives the signal that
                        // follows any continuity changes.
                        var freshSignal = getLedgerUpdateSignal();
                        var detector = new ImportReconciliationDetector();
                        var (_, count) = detector.DetectAndLink(result.AccountId!, result.BatchId!);
                        result.Message += $" Linked {count} transfer rows.";
                        // Complete history counts only when the accepted review trust says so; a
                        // missing trust counts as false.
                        var promotionError = await ApplyImportRulePromotionsAsync(result,
                            acceptedResult.ReviewTrust?.KeepCompleteSourceHistory == true,
                            freshSignal);
                        if (promotionError is not null)
                            return ImportFailure(ActiveImportWorkflow.Historical, Prepend(result,
                                $"{result.Message} {promotionError}"));
                        // With a backup token the page renders a completion state with the profile
                        // name (or the account id when there is none) and the added count;
                        // otherwise JSON success is returned.
                        if (result.BackupToken is not null)
                        {
                            CompletedImport = true;
                            CompletedImportProfileName = result.ProfileName ?? result.AccountId;
                            CompletedImportTransactionCount = result.AddedCount;
                            return Page();
                        }
                        return ImportSuccessResult(result);
                    }

                    // Existing accounts skip continuity and transfer linking, and the message
                    // reports the count and the parsed target type.
                    if (mode == TransactionSaveTarget.ExistingAccount)
                    {
                        result.Message = (result.Message ?? "") + $" Saved {result.AddedCount} transactions as type {ParsedTargetType()}.";
                        MarkLedgerUpdated("Existing-account import");
                        return ImportSuccessResult(result);
                    }

                    // Every remaining mode, the ledger target among them, ends with the general
                    // ledger message.
                    result.Message = (result.Message ?? "") + $" Saved {result.AddedCount} ledger values to your data ledger. Cash effect remains unset.";
                    MarkLedgerUpdated("General ledger import");
                    return ImportSuccessResult(result);
                }

                case "Reject":
                {
                    // Only a staging id is required, and a missing batch id is passed as empty;
                    // without a staging id nothing is cancelled.
                    if (!string.IsNullOrEmpty(StagingId))
                    {
                        var removed = HistoricalImportService.CancelImport(StagingId, BatchId ?? "");
                        return ImportSuccessResult(removed);
                    }
                    return new JsonResult(new { success = false, message = "Nothing to discard." });
                }

                // Any unknown action gets a 400 response.
                default:
                    return BadRequest();
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation anywhere in the handling becomes a historical import failure, with the
            // same text as the message and the third argument.
            return ImportFailure(ActiveImportWorkflow.Historical, new ImportResult
            {
                Success = false,
                Message = "Import cancelled. No ledger change was saved."
            }, "Import cancelled. No ledger change was saved.");
        }
    }

    /// <summary>
    /// Restarts an import whose source changed during duplicate review: it restages the stored
    /// payload with the escalation's routes, proposes duplicates again, stores a new detached
    /// review and returns the review page. Every earlier duplicate choice is dropped and nothing is
    /// committed.
    /// </summary>
    private async Task<IActionResult> ContinueFromDuplicateEscalationAsync(
        DuplicateImportReviewContext originalContext,
        ImportResult preview)
    {
        // routeError is used only when no escalation resolves.
        var routeState = HistoricalImportService.LoadAcceptedPreview(
            originalContext.StagingId, originalContext.BatchId, out var routeError);
        var escalation = SourceRouteDefinition.ResolveEscalation(
            routeState.ParserStrategy, preview.SourceDuplicateRouteStatuses,
            originalContext.FitTransactionSource);
        if (escalation is null)
            return ImportFailure(ActiveImportWorkflow.Historical,
                new ImportResult { Success = false, Message = routeError ?? "No remembered route was available to resume." });

        // Validates the restart with no account and no mapping against the escalation's file batch
        // id, before the payload is reopened.
        var restartValidation = HistoricalImportService.ValidateCreateRequest(
            "", originalContext.Target, originalContext.Target, escalation.FileBatchId, []);
        if (!restartValidation.Success)
            return ImportFailure(ActiveImportWorkflow.Historical, restartValidation);
        // The staged payload is reopened from disk and disposed when the method returns. It is
        // wrapped as a CSV form file under its original name, or "staged-import.csv" if there is
        // none.
        await using var filePayload = System.IO.File.OpenRead(routeState.PayloadPath!);
        var stagedUpload = FormFileFactory.FromStream(
            filePayload,
            routeState.OriginalFileName ?? "staged-import.csv",
            "text/csv");
        // Restaged with the escalation's route names and targets in resume-processing-only mode,
        // with CancellationToken.None rather than any request token.
        var restarted = await HistoricalImportService.StageFileBytesAsync(
            stagedUpload, originalContext.Target, new ImportPreparationOptions(
                escalation.RouteNames, escalation.RouteTargets, escalation.OverridesPresetSource),
            _stagingDirectory, SourceControl.ResumeProcessingOnly, CancellationToken.None);
        if (!restarted.Success)
            return ImportFailure(ActiveImportWorkflow.Historical, restarted);

        var restartedPreview = HistoricalImportService.ParseCsv(
            restarted.StagingId, restarted.BatchId, stageForCreate: false,
            SourceControl.ResumeProcessingOnly, CancellationToken.None);
        var nextReview = HistoricalImportService.ProposeCreateDuplicatesForReview(
            restarted.StagingId!, restarted.BatchId!, originalContext.Target,
            SourceControl.ResumeProcessingOnly);
        // When both steps fail, the preview's error is the one reported.
        if (!restartedPreview.Success || !nextReview.Success)
            return ImportFailure(ActiveImportWorkflow.Historical,
                restartedPreview.Success ? nextReview : restartedPreview);

        // The escalation decides whether the new review starts at candidate comparison or at route
        // choice.
        var stage = escalation.NeedsCandidateReview
            ? DuplicateImportStage.Candidates
            : DuplicateImportStage.RouteChoice;
        var businessQuickStart = originalContext.BusinessQuickStart;
        var createBusinessAccount = businessQuickStart && originalContext.CreateBusinessAccount;
        var businessName = originalContext.NewBusinessAccountName;
        // The institution is not carried into the continued review, while the quick-start business
        // name is.
        string? institution = null;
        // PreviousBatchId points to the old batch only when restaging produced a redundant staging
        // id that differs from the new one and the batch id changed; otherwise it is null.
        var continued = new DuplicateImportReviewContext(
            originalContext.Workflow, restarted.StagingId!, restarted.BatchId!,
            originalContext.LedgerUser, originalContext.AccountId, originalContext.Target,
            DateFormat ?? "MDY", null, TargetType, EquityShape, false, null,
            NormalizeFieldMapping(FieldMapping), null, null,
            NormalizeReturnPath(Preview?.TargetType) ?? originalContext.ReturnPath, null,
            businessQuickStart, createBusinessAccount, businessName,
            institution, escalation.SourceDecision, false, false, stage,
            PreviousBatchId: restarted.RedundantStagingId is not null
                    && restarted.RedundantStagingId != restarted.StagingId
                    && restarted.BatchId != originalContext.BatchId
                ? originalContext.BatchId : null);
        // If the detached review cannot be saved, the newly staged import is cancelled before the
        // failure is reported against the original context.
        if (!await _duplicateReviews.CreateDetachedAsync(continued))
        {
            HistoricalImportService.CancelImport(restarted.StagingId!, restarted.BatchId!);
            return DuplicateContinuationFailure(
                "Review session expired or could not be saved. No data was accepted.",
                originalContext);
        }
        // The Candidates stage attaches the review to the duplicate proposal; the route-choice
        // stage instead marks exact rows as skipped on the restaged preview.
        var delivered = stage == DuplicateImportStage.Candidates
            ? AttachDuplicateReviewToPreview(nextReview, continued)
            : restartedPreview with { Mode = DuplicateImportMode.ExactRowsWillBeSkipped };
        // The message is replaced entirely: the fixed restart sentence, then the escalation label
        // and a space, then "No ledger change has been saved.".
        delivered = delivered with
        {
            Message = "The source changed and was rechecked from scratch, and its duplicate review was restarted. "
                + (escalation.Label + " ")
                + "No ledger change has been saved."
        };
        // The original review context is discarded only for business quick start.
        if (businessQuickStart)
            await _duplicateReviews.DiscardContextAsync(originalContext.ReviewId);
        return DuplicateReviewPage(delivered, continued,
            "The source changed and every prior duplicate choice was discarded.");
    }

    /// <summary>
    /// Returns null to let processing go on, or text that blocks it. Ledger targets, an empty
    /// confirmed mapping or an empty original account id skip every check. Otherwise the staging is
    /// released first, and a failed release returns its message.
    /// </summary>
    private async Task<string?> EstablishAccountContinuityAsync(BankAccountContinuityRequest request,
        Func<long> getLedgerUpdateSignal)
    {
        if (request.TargetMode == TransactionSaveTarget.Ledger
            || string.IsNullOrEmpty(request.ConfirmedTransactionColumnMapping)
            || string.IsNullOrEmpty(request.OriginalTargetAccountId))
            return null;

        var skipped = HistoricalImportService.CancelImport(request.StagingId, request.BatchId);
        if (!skipped.Success)
            return $"Skipped-bank continuity was prepared but its staging area could not be released: {skipped.Message}";

        // The trust refresh gets the signal reader and the account-state loader. Only an
        // original-account resume that would neither upload new ground truth nor continue without
        // upload returns trust.Message; any other outcome returns null.
        var trust = await AccountImportTrustService.RefreshAuthenticationAsync(request,
            CurrentUser(), getLedgerUpdateSignal, Db.GetManualAccountStatesAsync);
        return trust.IsOriginalAccountResume
            ? trust.WouldUploadNewGroundTruth ? null
                : trust.AccountMayContinueWithoutUpload ? null
                : trust.Message
            : null;
    }

    /// <summary>
    /// Builds the page's view model from the given result, or else from the accepted preview loaded
    /// by the posted ids; returns null on failure or when there are no transactions.
    /// </summary>
    private ImportPreviewVm? BuildHistoricalPreview(ImportResult? result = null)
    {
        var state = result ?? HistoricalImportService.LoadAcceptedPreview(
            StagingId ?? "", BatchId ?? "", out _);
        if (state is null || !state.Success || state.Transactions.Count == 0) return null;

        // Review trust comes from the current Preview, so it is null unless Preview was already
        // set when this runs.
        var acceptedReviewTrust = Preview?.ReviewTrust;
        var target = NormalizeImportTarget(ImportTarget);
        var acceptedPreview = HistoricalImportService.BuildPreview(state, target);
        var sourceState = acceptedPreview.SourceActivation
            ?? SourceActivationService.BuildPreview(new SourceActivationSnapshot(
                target, false, null, false, state.Transactions));
        // A second preview is built for skipped history. For real accounts whose detected source
        // is not portable-watchable but which have a watchable source, the watchable strategy is
        // used instead, and an "intelligent-" strategy clears the detected source. This preview
        // feeds only the Skipped*, DetectedSourceDecision and invalidation fields.
        var skippedExportStrategy = target == TransactionSaveTarget.RealAccount
            && !IsWatchablePortableSource(state.DetectedSource)
            && state.WatchableSource is not null
                ? IntelligentImportService.WatchableStrategyFor(state.WatchableSource)
                : state.ParserStrategy;
        var skippedPreview = HistoricalImportService.BuildPreview(
            state with
            {
                ParserStrategy = skippedExportStrategy,
                DetectedSource = skippedExportStrategy.StartsWith(
                    "intelligent-",
                    StringComparison.OrdinalIgnoreCase)
                    ? null
                    : state.DetectedSource
            },
            target);
        var skippedSource = skippedPreview.SourceActivation
            ?? SourceActivationService.BuildPreview(new SourceActivationSnapshot(
                target, false, skippedPreview.DetectedSourceDecision, false, state.Transactions));
        var selectedRoute = ResolveSourceContinuation(ImportTarget,
            skippedPreview.DetectedSourceDecision);
        var routeSource = selectedRoute?.FitTransactionSource;
        // The trust's selected account is used first. Otherwise the trimmed posted AccountId is
        // used when the posted revision token equals the trust's token; with no trust, that holds
        // only if no token was posted.
        var routeAccount = acceptedReviewTrust?.AccountSnapshot.SelectedAccountId
            ?? (AccountId.HasValue()
                && acceptedReviewTrust?.LedgerRevisionToken == LedgerRevisionToken
                ? AccountId!.Trim() : null);
        var routePresentation = BankWorkflowGate.Presentation(state, target, routeAccount,
            sourceState.DetectedSource, acceptedReviewTrust,
            selectedRoute, routeSource?.Decision, SourceRoutePending,
            SourceFormatRouteLabel);

        // Inventory previews replace the detected source with an identity computed from the rows
        // and use the historical truth policy. Package id and hash keep the current Preview's
        // values and fall back to AdvancedReviewPackage.
        return acceptedPreview with
        {
            DetectedSource = acceptedPreview.IsAccountInventory
                ? AccountSourceIdentityService.Identify(state.Transactions)
                : null,
            AccountHistoryPolicy = acceptedPreview.IsAccountInventory
                ? AccountHistoricalTruthTracker.Policy
                : acceptedPreview.AccountHistoryPolicy,
            UsesImportReviewPackage = Preview?.UsesImportReviewPackage == true
                || AdvancedReviewPackage is not null,
            ImportReviewPackageId = Preview?.ImportReviewPackageId
                ?? AdvancedReviewPackage?.Summary.PackageId,
            ImportReviewPackageHash = Preview?.ImportReviewPackageHash
                ?? AdvancedReviewPackage?.Summary.CanonicalSha256,
            SourceActivation = sourceState,
            DetectedSourceDecision = skippedPreview.DetectedSourceDecision,
            DetectedSourceInvalidated = skippedSource.Status == SourceActivationStatus.DetectedNoChange,
            DetectedSourceCanBeSkipped = sourceState.Status == SourceActivationStatus.DetectedNeedsAuthorization
                && LocalSettings.AllowDetectedSourceSkip,
            // The authorization form must describe the exact compressed identity
            // it will advance. A purely preset collision remains "No change"
            // with no false authorization choice, rather than exposing a second
            // parser that is not actually being saved.
            SourceResumeOutcome = sourceState.Status == SourceActivationStatus.DetectedNoChange
                ? "No change is selected. This source authorization is not advanced."
                : sourceState.ResumeOutcome,
            CanResumeAlreadyActiveSource = sourceState.CanResumeAlreadyActiveSource,
                ExactLockedReplayCount = state.ExactLockedReplayCount,
                MetadataOnlyReplayCount = state.MetadataOnlyReplayCount,
                SkippedHistoryNoChange = skippedPreview.Status == HistoricalImportStatus.HistoryNoChange,
                SkippedHistoryWouldChange = skippedPreview.WouldChange,
                SkippedHistoryUnchangedCount = skippedPreview.UnchangedCount,
                LockedSkippedHistory = skippedPreview.LockedTransactions > 0,
                SelectedCsvRouteNames = acceptedReviewTrust?.SelectedCsvRouteNames ?? FieldMapping ?? [],
                SelectedCsvRouteTargets = acceptedReviewTrust?.SelectedCsvRouteTargets ?? [],
                LearnedSourceFormatId = sourceState.Status == SourceActivationStatus.LearnedStandardPreset
                    ? sourceState.DetectedSource : null,
                LearnedSourceFormatLabel = SourceRecognition.PresetDisplayNameFor(sourceState.DetectedSource),
                Workflow = target == TransactionSaveTarget.Ledger
                    ? ActiveImportWorkflow.Ledger
                    : target == TransactionSaveTarget.AdvancedReconciliation
                        ? ActiveImportWorkflow.Advanced : ActiveImportWorkflow.Historical,
                AccountRequired = target != TransactionSaveTarget.Ledger,
                ManualColumnRouteAction = AccountId.HasValue()
                    ? string.Empty
                    : FitTransactionSourceResolver.SupportsPortableRoutes(state.DetectedSource)
                        ? "Advanced column mapping only"
                        : "Lab source routes",
                Source = target == TransactionSaveTarget.Ledger ? "General ledger import"
                    : target == TransactionSaveTarget.AdvancedReconciliation
                        ? "Advanced cash-flow review" : "Account historical import",
                Target = target == TransactionSaveTarget.AdvancedReconciliation
                    ? "Advanced reconciliation review (nothing saved yet)"
                    : TargetType is null ? target : target + " · " + TargetType,
                RouteStepTitle = routePresentation.RouteTitle,
                RouteStepEvidence = routePresentation.RouteEvidence,
                RouteRequired = routePresentation.RouteRequired,
                CurrentWorkflowStep = routePresentation.CurrentWorkflowStep,
                NeedsUnknownSourceAuthorization = routePresentation.NeedsSourceAuthorization,
                ContinueActionLabel = routePresentation.ContinueLabel,
                AccountProviderOptions = routePresentation.CreateAccountOptions,
                SelectedAccountProvider = routePresentation.SelectedCreateAccountOption,
                NewBusinessAccountName = routePresentation.NewCreateAccountName,
                NewBusinessInstitution = routePresentation.NewCreateAccountInstitution
            };
    }

    /// <summary>
    /// A null result becomes a failure with just the message; otherwise Success is kept and the
    /// text is prefixed, e.g. "Import failed." and "Bad row" become "Import failed. Bad row".
    /// </summary>
    private ImportResult Prepend(ImportResult? result, string message) =>
        result is null
            ? new ImportResult { Success = false, Message = message }
            : result with { Message = $"{message} {result.Message}".Trim() };

    /// <summary>
    /// A zero selectedCount falls back to totalCash, and the noun is singular only for exactly one,
    /// e.g. (0, 1) reads "1 cash movement" and (2, 9) reads "2 cash movements".
    /// </summary>
    private static string AdvancedLocalOnlyAction(int selectedCount, int totalCash)
    {
        var count = selectedCount == 0 ? totalCash : selectedCount;
        var noun = count == 1 ? "cash movement" : "cash movements";
        return $"Local-only import ({count} {noun}, no corrections or AI)";
    }

}
