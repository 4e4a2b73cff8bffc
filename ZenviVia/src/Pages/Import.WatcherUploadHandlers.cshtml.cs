/*
 * Razor Pages POST handlers on the import page that set which folders are watched, stage exports
 * from a folder watcher or a browser extension, take manual uploads one at a time or as a batch,
 * and save destination accounts for a staged batch. Each file is routed by its lower-cased
 * extension: PDFs go to SaveCapturedPdfAsync for the PDF queue, and other files go through
 * ParseUploadedDataFileAsync, StampPresetContracts and SaveStaged. For watcher and extension
 * candidates, CompleteReviewStaging is called only after staging returns, so an exception leaves
 * the candidate listed for another try. Every handler ends in a redirect that carries a
 * SuccessMessage or ErrorMessage, a page fragment, or staging and batch query values.
 */
using ZenviVia.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Logging;

namespace ZenviVia.Pages;

public partial class ImportModel : PageModel
{
    /// <summary>"Watch my Downloads folder" on the landing card. Saves the chosen folder (or
    /// resets it to Downloads) and reports whether watching is saved only or also armed.</summary>
    public IActionResult OnPostWatcherFolder(string? folder, bool useDefault = false)
    {
        // A null override means "use the default folder". The returned result's Saved, Enabled and
        // Armed flags drive every message below.
        var r = _watcher.SetFolderOverride(useDefault ? null : folder);
        // When the save fails, no success text is set and the redirect has no fragment, so the
        // page reloads at the top and shows the error.
        if (!r.Saved)
        {
            ErrorMessage =
                "The import-folder setting could not be saved. The previous setting is still in effect. Check that the data folder is writable, then try again.";
            return RedirectToPage();
        }

        // Enabled but not Armed means the setting was saved and watching is on, but the watcher
        // could not attach to the folder. This case is checked before the default and custom
        // wording, so it wins even when useDefault is true.
        if (r.Enabled && !r.Armed)
        {
            ErrorMessage =
                "Saved your folder, but we couldn't start watching the selected folder just now — it may be missing or locked. We'll keep retrying, and you can still import files above.";
        }
        else if (useDefault || string.IsNullOrWhiteSpace(folder))
        {
            // A blank folder without useDefault is worded as a reset as well. Reaching this branch
            // with Enabled true implies Armed, because the enabled-but-unarmed case was handled
            // above.
            SuccessMessage = r.Enabled
                ? "Watching your Downloads folder for bank exports."
                : "Import folder reset to Downloads.";
        }
        else
        {
            // When watching is off, the text only confirms that the path was saved.
            SuccessMessage = r.Enabled && r.Armed
                ? "Watching the selected folder for bank exports."
                : "Import folder saved.";
        }

        // The fourth argument is the URL fragment, so the browser returns to the page scrolled to
        // the "downloads" section.
        return RedirectToPage(null, null, null, "downloads");
    }

    public IActionResult OnPostWatcherAdditionalFolder(string? folder, bool clear = false)
    {
        // Passing null removes the additional folder. Downloads is handled separately by
        // SetFolderOverride.
        var r = _watcher.SetAdditionalFolder(clear ? null : folder);
        if (!r.Saved)
        {
            ErrorMessage = "The import-folder setting could not be saved. The previous setting is still in effect. Check that the data folder is writable, then try again.";
            return RedirectToPage();
        }
        // A blank folder gets the same "stopped watching" text as an explicit clear.
        if (clear || string.IsNullOrWhiteSpace(folder))
        {
            SuccessMessage = "Stopped watching the additional import folder. Downloads remains unchanged.";
        }
        else if (!Directory.Exists(r.Folder))
        {
            // The folder's existence is checked on disk only after the save succeeded, so a
            // missing folder is kept and reported as an error rather than rejected.
            ErrorMessage = "Saved the additional folder, but BrimeMex can't find it right now. Downloads remains watched, and BrimeMex will retry this folder when it reconnects.";
        }
        else
        {
            // Enabled decides whether the text says both locations are watched now or only that
            // the folder was stored.
            SuccessMessage = r.Enabled
                ? "Watching Downloads and the additional import folder. Every detected export still waits for review."
                : "Additional import folder saved. Turn folder watching on when you want BrimeMex to monitor both locations.";
        }
        return RedirectToPage(null, null, null, "downloads");
    }

    /// <summary>Downloads page "Import" button. Stages the watched export into the ordinary
    /// review flow, and the suggestion is only completed once staging succeeded, so a
    /// failed import leaves it listed for another attempt.</summary>
    public async Task<IActionResult> OnPostWatcherImport(string id)
    {
        // A null id becomes "". The candidate carries Ok, an Error code, an optional Message, the
        // file bytes, a content fingerprint and the private-refresh fields.
        var candidate = _watcher.ReadForReview(id ?? "");
        if (!candidate.Ok)
        {
            var watcherMessage = candidate.Message ?? candidate.Error ?? "That import didn't finish.";
            // This error code sends the user to the manual dropzone rather than back to the
            // watcher list.
            if (candidate.Error == "completed_upload_required")
            {
                ErrorMessage = watcherMessage + " Nothing in your accounts changed.";
                return RedirectToPage(null, null, null, "dropzone-section");
            }
            // "missing" and "not_pending" are treated as final, so the text tells the user to
            // re-download. Every other error code says the file is still listed and can be
            // retried.
            var terminal = candidate.Error is "missing" or "not_pending";
            ErrorMessage = terminal
                ? watcherMessage + " Nothing in your accounts changed — there's nothing to retry from here. Re-download the file if you still need to import it."
                : watcherMessage + " Nothing in your accounts changed — the file is still listed under Downloads below, so you can try again.";
            return RedirectToPage(null, null, null, "downloads");
        }
        try
        {
            // The lease is keyed by id and fingerprint and is disposed when the try block exits,
            // including by exception. It therefore spans both staging and CompleteReviewStaging.
            using var reviewLease = _watcher.AcquireReviewStagingLease(id ?? "", candidate.ContentFingerprint);
            // The bytes are wrapped as a read-only stream and an IFormFile named "file", so
            // watcher files take the same capture and parse paths as browser uploads.
            await using var stream = new MemoryStream(candidate.Bytes, writable: false);
            var synthetic = new FormFile(stream, 0, candidate.Bytes.LongLength, "file", candidate.FileName);
            // Lower-casing the extension means "Statement.PDF" also takes the PDF branch.
            var ext = Path.GetExtension(candidate.FileName).ToLowerInvariant();
            if (ext == ".pdf")
            {
                await SaveCapturedPdfAsync(
                    synthetic,
                    capturedVia: "downloads-watcher",
                    privateRefreshIntentId: candidate.PrivateRefreshIntentId,
                    privateRefreshFinancialSiteId: candidate.PrivateRefreshFinancialSiteId,
                    privateRefreshSiteName: candidate.PrivateRefreshSiteName,
                    privateRefreshInstitutionId: candidate.PrivateRefreshInstitutionId,
                    privateRefreshCaptureEvidence: candidate.PrivateRefreshCaptureEvidence);
                // The PDF is already saved at this point, so a false result (the suggestion
                // changed meanwhile) is only logged and success is still reported.
                if (!_watcher.CompleteReviewStaging(id ?? "", candidate.ContentFingerprint))
                {
                    _log.LogInformation("Watcher suggestion changed while its locked PDF snapshot was saved");
                }
                SuccessMessage = "Captured " + candidate.FileName + " for PDF review. Nothing was imported automatically.";
                return RedirectToPage(null, null, null, "pdf-queue");
            }
            // Any parse failure throws into the catch below, before CompleteReviewStaging, which
            // leaves the suggestion listed.
            var staged = await ParseUploadedDataFileAsync(synthetic, ext);
            // Copying the private-refresh fields lets the review screen tie the staged rows back
            // to the refresh that produced them.
            staged.PrivateRefreshIntentId = candidate.PrivateRefreshIntentId;
            staged.PrivateRefreshFinancialSiteId = candidate.PrivateRefreshFinancialSiteId;
            staged.PrivateRefreshSiteName = candidate.PrivateRefreshSiteName;
            staged.PrivateRefreshInstitutionId = candidate.PrivateRefreshInstitutionId;
            staged.PrivateRefreshCaptureEvidence = candidate.PrivateRefreshCaptureEvidence;
            StampPresetContracts(staged);
            // A one-item batch is built so that watcher imports also show up in the batch view.
            var watcherBatch = new StagedImportBatch
            {
                BatchId = Guid.NewGuid().ToString("N"),
                UploadedAt = DateTime.UtcNow
            };
            // RequiresAccountReview is true when at least one account-routing column is required
            // for this staged file.
            var watcherItem = new StagedImportBatchItem
            {
                FileName = staged.FileName,
                Status = "pending",
                StagingId = staged.StagingId,
                DetectedFormat = staged.DetectedFormat,
                RowCount = staged.Rows.Count,
                RequiresAccountReview = RequiredAccountRoutingColumnsFor(staged).Count > 0
            };
            watcherBatch.Items.Add(watcherItem);
            // The item is saved as "pending" before the staged data exists, then flipped to
            // "ready" only after SaveStaged returns. A failure in between leaves a pending item
            // rather than a ready item that points at nothing.
            SaveStagedBatch(watcherBatch);
            SaveStaged(staged);
            watcherItem.Status = "ready";
            SaveStagedBatch(watcherBatch);
            // This mirrors the PDF branch: a changed suggestion is logged, and the staged review
            // still stands.
            if (!_watcher.CompleteReviewStaging(id ?? "", candidate.ContentFingerprint))
            {
                _log.LogInformation("Watcher suggestion changed while its locked review snapshot was saved");
            }
            // A success message is set only for private-refresh captures. Ordinary watcher imports
            // go straight to the staging view with no banner.
            if (candidate.PrivateRefreshIntentId.Length > 0)
            {
                SuccessMessage = $"Detected during your {candidate.PrivateRefreshSiteName} refresh. Review the staged mapping and destination; nothing was imported automatically.";
            }
            // intent is "private-refresh" only when a refresh id is present. Otherwise it is null
            // and adds nothing to the query string.
            return RedirectToPage(new { staging = staged.StagingId, batch = watcherBatch.BatchId, intent = candidate.PrivateRefreshIntentId.Length > 0 ? "private-refresh" : null });
        }
        catch (Exception ex)
        {
            // Every failure ends here, and the watcher suggestion is not completed.
            _log.LogWarning(ex, "Watched export could not be staged for review");
            ErrorMessage = "We couldn't stage that export for review. Nothing in your accounts changed, and the file is still listed under Downloads so you can try again.";
            return RedirectToPage(null, null, null, "downloads");
        }
    }

    public async Task<IActionResult> OnPostExtensionReview(string id)
    {
        // The extension staging service may be absent. In that case every review request fails
        // without reading anything.
        if (_extensionStaging is null)
        {
            ErrorMessage = "That captured export is not available for review. Nothing in your accounts changed.";
            return RedirectToPage(null, null, null, "downloads");
        }
        // As with the watcher, a null id becomes "" and any non-Ok result is reported without
        // staging.
        var candidate = _extensionStaging.ReadForReview(id ?? "");
        if (!candidate.Ok)
        {
            ErrorMessage = (candidate.Message ?? candidate.Error ?? "That captured export could not be opened.")
                + " Nothing in your accounts changed.";
            return RedirectToPage(null, null, null, "downloads");
        }

        try
        {
            // Unlike the watcher path, this path takes no staging lease.
            await using var stream = new MemoryStream(candidate.Bytes, writable: false);
            var synthetic = new FormFile(stream, 0, candidate.Bytes.LongLength, "file", candidate.FileName);
            var ext = Path.GetExtension(candidate.FileName).ToLowerInvariant();
            if (ext == ".pdf")
            {
                // The source URL and the hostname derived from it through the registry are stored
                // with the PDF, in addition to the refresh fields.
                await SaveCapturedPdfAsync(
                    synthetic,
                    capturedVia: "extension-explicit-download",
                    privateRefreshIntentId: candidate.PrivateRefreshIntentId,
                    privateRefreshFinancialSiteId: candidate.PrivateRefreshFinancialSiteId,
                    privateRefreshSiteName: candidate.PrivateRefreshSiteName,
                    privateRefreshInstitutionId: candidate.PrivateRefreshInstitutionId,
                    privateRefreshCaptureEvidence: candidate.PrivateRefreshCaptureEvidence,
                    sourceUrl: candidate.SourceUrl,
                    bankHostname: FinancialInstitutionGuidanceRegistry.Host(candidate.SourceUrl));
                // The completion result is ignored here, while the watcher path logs a false
                // result.
                _extensionStaging.CompleteReviewStaging(id ?? "", candidate.ContentFingerprint);
                SuccessMessage = "Captured " + candidate.FileName + " for PDF review. Nothing was imported automatically.";
                return RedirectToPage(null, null, null, "pdf-queue");
            }
            // Extension data files are not wrapped in a batch. The redirect carries only the
            // staging id.
            var staged = await ParseUploadedDataFileAsync(synthetic, ext);
            staged.SourceUrl = candidate.SourceUrl;
            staged.PrivateRefreshIntentId = candidate.PrivateRefreshIntentId;
            staged.PrivateRefreshFinancialSiteId = candidate.PrivateRefreshFinancialSiteId;
            staged.PrivateRefreshSiteName = candidate.PrivateRefreshSiteName;
            staged.PrivateRefreshInstitutionId = candidate.PrivateRefreshInstitutionId;
            staged.PrivateRefreshCaptureEvidence = candidate.PrivateRefreshCaptureEvidence;
            StampPresetContracts(staged);
            // SaveStaged runs before CompleteReviewStaging, so an exception in SaveStaged leaves
            // the capture listed for retry.
            SaveStaged(staged);
            _extensionStaging.CompleteReviewStaging(id ?? "", candidate.ContentFingerprint);
            return RedirectToPage(new { staging = staged.StagingId });
        }
        catch (Exception ex)
        {
            // Errors are logged and the capture is left uncompleted.
            _log.LogWarning(ex, "Deferred extension capture could not be staged for account review");
            ErrorMessage = "We couldn't stage that captured export for account review. Nothing in your accounts changed, and it remains listed below so you can try again.";
            return RedirectToPage(null, null, null, "downloads");
        }
    }

    public IActionResult OnPostWatcherDismiss(string id)
    {
        // The result of Dismiss is not checked; the handler always redirects to the downloads
        // section.
        _watcher.Dismiss(id ?? "");
        return RedirectToPage(null, null, null, "downloads");
    }

    public async Task<IActionResult> OnPostUploadAsync(
        IFormFile file,
        string? intent = null,
        string? returnTo = null)
    {
        // A missing file or a zero-byte file is rejected before any other check.
        if (file is null || file.Length == 0)
        {
            ErrorMessage = "No file received.";
            return RedirectToPage();
        }
        // The size is shown in binary megabytes with one optional decimal. For example, 31457280
        // bytes shows as "30 MB". The limit uses integer division, so it is rounded down to whole
        // MB.
        if (file.Length > MaxUploadBytes)
        {
            ErrorMessage = $"That file is {file.Length / 1048576.0:0.#} MB — over the {MaxUploadBytes / 1024 / 1024} MB import limit. " +
                           "Split it into smaller files (e.g. by year) and import them one at a time.";
            return RedirectToPage();
        }
        // The display path is used for what the user sees, while the extension is taken from the
        // basename only.
        var (fileNameForUi, baseName) = NormalizeUploadedDisplayPath(file.FileName);
        var ext = Path.GetExtension(baseName).ToLowerInvariant();
        // A non-null result is text for the user that explains the refusal.
        var unsupported = ManualUploadTypeError(ext);
        if (unsupported is not null)
        {
            ErrorMessage = unsupported;
            return RedirectToPage();
        }

        try
        {
            // Dropzone PDFs are only captured, not parsed, and the page reloads with no staging
            // id.
            if (ext == ".pdf")
            {
                await SaveCapturedPdfAsync(
                    file, capturedVia: "import-dropzone");
                SuccessMessage = "✓ " + fileNameForUi + " captured. See Captured PDFs below.";
                return RedirectToPage();
            }

            var staged = await ParseUploadedDataFileAsync(file, ext);
            // The parsed record's FileName is replaced by the display path, which can keep folder
            // names from a directory upload.
            staged.FileName = fileNameForUi;
            StampPresetContracts(staged);
            SaveStaged(staged);
            // returnTo is passed through NormalizeQuickStartReturn rather than used as given.
            return RedirectToPage(new { staging = staged.StagingId, intent, returnTo = NormalizeQuickStartReturn(returnTo) });
        }
        catch (InvoiceHistoryReportException ex)
        {
            // This exception's Message is shown to the user directly.
            ErrorMessage = ex.Message;
            return RedirectToPage();
        }
        catch (OfxStatementParseException ex)
        {
            // OFX/QFX refusals log and show only PublicMessage, not the full exception.
            _log.LogInformation("OFX/QFX import refused: {Reason}", ex.PublicMessage);
            ErrorMessage = ex.PublicMessage;
            return RedirectToPage();
        }
        catch (Exception ex)
        {
            // Any other failure is logged with the exception and gets a generic message listing
            // the supported formats.
            _log.LogWarning(ex, "Import upload/parse failed");
            ErrorMessage = ErrorCopy.CouldntFinish("The upload", "Your saved accounts and transactions weren't changed.", "Check that it's a plain CSV, tab-delimited, Excel, OFX, or QFX file, then upload it again.", true);
            return RedirectToPage();
        }
    }

    public async Task<IActionResult> OnPostUploadBatchAsync(
        List<IFormFile> files,
        string? intent = null,
        string? returnTo = null)
    {
        // A null or empty file list is rejected before any per-file check.
        if (files is null || files.Count == 0)
        {
            ErrorMessage = "No files received.";
            return RedirectToPage();
        }
        // A single file is delegated to the single-upload handler, so it gets that handler's
        // checks and messages and no batch is created.
        if (files.Count == 1)
        {
            return await OnPostUploadAsync(files[0], intent, returnTo);
        }
        // Hard count cap before any per-file work — the size sum below only bounds byte
        // weight, this bounds the per-file staging / batch-row cost.
        if (files.Count > MaxBatchFiles)
        {
            ErrorMessage = $"Choose no more than {MaxBatchFiles} files in one review batch.";
            return RedirectToPage();
        }
        // One oversized file rejects the whole selection before any batch is created.
        if (files.Any(file => file.Length > MaxUploadBytes))
        {
            ErrorMessage = $"Every file in a review batch must be {MaxUploadBytes / 1024 / 1024} MB or smaller. Nothing was staged.";
            return RedirectToPage();
        }
        // Sum-cap in addition to the per-file one so a 20 × 25 MB = 500 MB selection can't
        // be staged in one request. Reject before we've parsed anything, same as the per-file cap.
        if (files.Sum(file => file.Length) > MaxBatchUploadBytes)
        {
            ErrorMessage = $"That selection is over the {MaxBatchUploadBytes / 1024 / 1024} MB batch limit. Choose fewer files; nothing was staged.";
            return RedirectToPage();
        }

        // The empty batch is saved before the loop, then saved again after every status change, so
        // its stored state follows each file's progress.
        var batch = new StagedImportBatch { BatchId = Guid.NewGuid().ToString("N"), UploadedAt = DateTime.UtcNow };
        SaveStagedBatch(batch);
        foreach (var file in files)
        {
            var (itemName, baseName) = NormalizeUploadedDisplayPath(file.FileName);
            var item = new StagedImportBatchItem { FileName = itemName };
            batch.Items.Add(item);
            // An empty or unsupported file marks only its own item as "failed", and the loop moves
            // on to the next file.
            if (file.Length == 0)
            {
                item.Status = "failed";
                item.Error = "This file was empty, so it was not staged.";
                SaveStagedBatch(batch);
                continue;
            }
            var ext = Path.GetExtension(baseName).ToLowerInvariant();
            var unsupported = ManualUploadTypeError(ext);
            if (unsupported is not null)
            {
                item.Status = "failed";
                item.Error = unsupported;
                SaveStagedBatch(batch);
                continue;
            }
            // The item is stored as "pending" before parsing. DetectedFormat starts as the bare
            // extension (".csv" becomes "csv") and is replaced by the parser's format on success.
            item.Status = "pending";
            item.DetectedFormat = ext.TrimStart('.');
            SaveStagedBatch(batch);
            try
            {
                if (ext == ".pdf")
                {
                    // The returned captured-PDF name is recorded so the batch view can point to
                    // it.
                    item.CapturedPdfFileName = await SaveCapturedPdfAsync(
                        file, capturedVia: "import-dropzone");
                    item.Status = "captured-pdf";
                }
                else
                {
                    var staged = await ParseUploadedDataFileAsync(file, ext);
                    staged.FileName = itemName;
                    StampPresetContracts(staged);
                    item.StagingId = staged.StagingId;
                    item.DetectedFormat = staged.DetectedFormat;
                    item.RowCount = staged.Rows.Count;
                    item.RequiresAccountReview = RequiredAccountRoutingColumnsFor(staged).Count > 0;
                    // Item details are saved while the item is still "pending"; it is set to
                    // "ready" only after SaveStaged returns, the same order as the watcher path.
                    SaveStagedBatch(batch);
                    SaveStaged(staged);
                    item.Status = "ready";
                }
            }
            catch (OfxStatementParseException ex)
            {
                // The refusal reason is stored on the item instead of ending the batch.
                _log.LogInformation("OFX/QFX batch item refused: {FileName} — {Reason}", itemName, ex.PublicMessage);
                item.Status = "failed";
                item.Error = ex.PublicMessage;
            }
            catch (Exception ex)
            {
                // Other failures get fixed text on the item; the exception goes only to the log.
                _log.LogWarning(ex, "Import batch item could not be staged: {FileName}", itemName);
                item.Status = "failed";
                item.Error = "BrimeMex couldn't safely read this file. It was not staged, and nothing was imported.";
            }
            // This final save records the item's "ready", "captured-pdf" or "failed" state.
            SaveStagedBatch(batch);
        }
        // Items left "pending" fall into none of the three counts. For example, 1 ready and 2
        // captured produces "Staged 1 data file for separate review and captured 2 PDFs. Nothing
        // was imported."
        var staged2 = batch.Items.Count(item => item.Status == "ready");
        var captured = batch.Items.Count(item => item.Status == "captured-pdf");
        var failed = batch.Items.Count(item => item.Status == "failed");
        SuccessMessage = $"Staged {staged2} data file{(staged2 == 1 ? "" : "s")} for separate review" +
                         (captured > 0 ? $" and captured {captured} PDF{(captured == 1 ? "" : "s")}" : "") +
                         ". Nothing was imported." +
                         (failed > 0 ? $" {failed} file{(failed == 1 ? "" : "s")} need attention below." : "");
        return RedirectToPage(new { batch = batch.BatchId, intent, returnTo = NormalizeQuickStartReturn(returnTo) });
    }

    /// <summary>Saves the chosen open account for every source-account identity named by a
    /// staged batch's plan. Nothing is imported here; each file still goes through its own
    /// mapping and money review.</summary>
    public IActionResult OnPostSaveBatchDestinations(
        string batchId,
        string[] sourceAccountRefs,
        int[] destinationAccountIds,
        string? intent = null,
        string? returnTo = null)
    {
        // The data write lease is held for the whole handler, covering loading, validation and the
        // final save.
        using var _ = _data.AcquireDataWriteLease();
        // Only a batch that exists and carries a private-refresh plan can take destinations.
        var batch = LoadStagedBatch(batchId);
        if (batch?.PrivateRefreshPlan is null)
        {
            ErrorMessage = "BrimeMex could not verify this batch, so no account destinations were saved.";
            return RedirectToPage();
        }
        // Missing form arrays are treated as empty, which the count check below then rejects.
        var refs = sourceAccountRefs ?? [];
        var destinations = destinationAccountIds ?? [];
        // Every source account named by any artifact in the plan is collected and deduplicated
        // case-insensitively, keeping the first entry. For example, "Acct-1" and "acct-1" become
        // one identity.
        var evidenceBySource = batch.PrivateRefreshPlan.Groups
            .SelectMany(group => group.Artifacts)
            .SelectMany(artifact => artifact.SourceAccounts)
            .GroupBy(source => source.SourceAccountRef, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToDictionary(source => source.SourceAccountRef, StringComparer.OrdinalIgnoreCase);

        // More than 256 identities rejects the request before any choice is looked at.
        if (evidenceBySource.Count > 256)
        {
            ErrorMessage = $"This batch names more than {256} account identities. Split it into smaller batches; no destinations were saved.";
            return RedirectToPage(new { batch = batchId, intent, returnTo = NormalizeQuickStartReturn(returnTo) });
        }
        // Form pairs must match identities exactly. For example, 3 identities with 3 refs but 2
        // destination ids is rejected.
        if (refs.Length == 0 || refs.Length != destinations.Length || refs.Length != evidenceBySource.Count)
        {
            ErrorMessage = "Choose one existing BrimeMex account for every account identity in this batch. No destinations were saved.";
            return RedirectToPage(new { batch = batchId, intent, returnTo = NormalizeQuickStartReturn(returnTo) });
        }
        // A null visible-id set means no visibility limit. Closed accounts are never offered as
        // destinations.
        var visibleIds = _data.CurrentVisibleAccountIds();
        var activeAccounts = _data.LoadAccounts()
            .Where(account => !account.Closed && (visibleIds is null || visibleIds.Contains(account.AccountId)))
            .ToDictionary(account => account.AccountId);
        var choices = new List<StagedImportBatchDestinationChoice>(refs.Length);
        var distinctRefs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Each ref is trimmed. A duplicate, unknown ref or invalid destination rejects the whole
        // save. Because the counts matched above and every ref must be distinct and known, the
        // refs cover each identity exactly once.
        for (var index = 0; index < refs.Length; index++)
        {
            var sourceRef = refs[index]?.Trim() ?? "";
            if (!distinctRefs.Add(sourceRef)
                || !evidenceBySource.TryGetValue(sourceRef, out var source)
                || !activeAccounts.ContainsKey(destinations[index]))
            {
                ErrorMessage = "One batch destination no longer matches the staged account evidence or an open BrimeMex account. No destinations were saved.";
                return RedirectToPage(new { batch = batchId, intent, returnTo = NormalizeQuickStartReturn(returnTo) });
            }
            // The choice stores the evidence's own casing of the ref, plus a copy of the chosen
            // account's fields. Closed is always false here because closed accounts were filtered
            // out.
            choices.Add(new StagedImportBatchDestinationChoice
            {
                SourceAccountRef = source.SourceAccountRef,
                DestinationAccountId = destinations[index],
                AccountName = activeAccounts[destinations[index]].AccountName,
                AccountSubtype = activeAccounts[destinations[index]].AccountSubtype,
                AccountType = activeAccounts[destinations[index]].AccountType,
                Closed = activeAccounts[destinations[index]].Closed,
                Institution = activeAccounts[destinations[index]].Institution,
                Last4 = activeAccounts[destinations[index]].Last4,
                Notes = activeAccounts[destinations[index]].Notes,
                Owner = activeAccounts[destinations[index]].Owner
            });
        }
        // Two account identities inside one staged file may not share a destination.
        if (batch.PrivateRefreshPlan.Groups
            .SelectMany(group => group.Artifacts)
            .Any(artifact => artifact.SourceAccounts
                .Select(source => choices.Single(choice =>
                    string.Equals(choice.SourceAccountRef, source.SourceAccountRef, StringComparison.OrdinalIgnoreCase)).DestinationAccountId)
                .GroupBy(accountId => accountId)
                .Any(group => group.Count() > 1)))
        {
            // Single always finds one choice, because every ref was matched exactly once above. An
            // artifact whose refs A and B both map to account 7 is rejected, while one account
            // across different files is allowed.
            ErrorMessage = "Two account identities inside one staged file cannot share one destination in this reviewed batch. No destinations were saved.";
            return RedirectToPage(new { batch = batchId, intent, returnTo = NormalizeQuickStartReturn(returnTo) });
        }
        // Choices replace any earlier ones as a whole, and only after every check has passed.
        batch.DestinationChoices = choices;
        SaveStagedBatch(batch);
        SuccessMessage = $"Saved {choices.Count} batch account destination{(choices.Count == 1 ? "" : "s")}. Each file still requires its normal mapping and money review before anything can be imported.";
        return RedirectToPage(new { batch = batchId, intent, returnTo = NormalizeQuickStartReturn(returnTo) });
    }

    // --- Helpers ---------------------------------------------------

    /// <summary>Returns why a manual upload's extension is refused, or null when the
    /// extension is accepted.</summary>
    private static string? ManualUploadTypeError(string ext)
    {
        // Accepted extensions return null. ".xls" gets conversion steps, and anything else,
        // including an empty extension, gets the generic list of supported types.
        return ext switch
        {
            ".csv" or ".tsv" or ".dnl" or ".ofx" or ".qfx" or ".pdf" or ".xlsx" => null,
            ".xls" => ".xls is the older Excel format, which BrimeMex can't read. Open it in Excel (or LibreOffice/Numbers), choose File → Save As, pick Excel Workbook (.xlsx), and import that file instead.",
            _ => $"Unsupported file type {ext}. CSV, tab-delimited (.tsv/.dnl), Excel (.xlsx), OFX/QFX, and PDF are supported."
        };
    }

    /// <summary>Turns a browser-supplied upload name into a display path and its basename.
    /// Backslashes become forward slashes; a path that is empty, longer than 512 characters,
    /// absolute, deeper than <see cref="MaxUploadedDisplayPathComponents"/> components, or has an
    /// empty, overlong, `.`/`..`, control-character or colon segment falls back to the basename.
    /// An unusable basename becomes "unnamed file".</summary>
    private static (string DisplayPath, string FileName) NormalizeUploadedDisplayPath(string? rawName)
    {
        // Backslashes become slashes first. For example, "C:\exports\bank.csv" becomes
        // "C:/exports/bank.csv"; its "C:" part contains a colon, so the display path falls back to
        // "bank.csv".
        var normalized = (rawName ?? "").Replace('\\', '/').Trim();
        var parts = normalized.Split('/');
        // The basename is the last non-empty part. For example, "statements/" gives basename
        // "statements", but its empty trailing part fails the path check, so "statements" is
        // displayed.
        var basename = parts.LastOrDefault(part => part.Length > 0) ?? "";
        if (basename.Length is > 255 or 0 || basename.Any(char.IsControl) || basename is "." or "..")
        {
            basename = "unnamed file";
        }
        // A relative path such as "statements/march.csv" passes every check and is rebuilt with
        // forward slashes. Any failed check yields only the basename.
        var safePath = normalized.Length is > 0 and <= 512 &&
                       !normalized.StartsWith("/", StringComparison.Ordinal) &&
                       parts.Length <= MaxUploadedDisplayPathComponents &&
                       parts.All(part => part.Length is > 0 and <= 255 &&
                           part != "." && part != ".." && !part.Any(char.IsControl) &&
                           !part.Contains(':'))
            ? string.Join("/", parts)
            : basename;
        // The basename is always returned separately, and callers take the file extension from it.
        return (safePath, basename);
    }
}
