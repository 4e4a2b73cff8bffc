/*
 * Handles two parts of the import flow: staging an uploaded data file for review, and committing a
 * reviewed import package. ParseUploadedDataFileAsync picks a parser by extension. OFX and QFX are
 * parsed in memory and staged with a fixed column mapping, and the other data formats go to their
 * own staged parsers. OnPostCommitReviewPackage reloads the staged review. Under the data write
 * lease it logs a pending receipt, commits the package by id and hash, marks the receipt committed
 * and saves any reviewed mapping profile. It then clears the layout offer, deletes the staging
 * copy and builds the success summary. A dataCommitted flag splits failures into two messages:
 * "already saved, do not re-upload" and "nothing saved, retry this review".
 */
using System.IO.Compression;
using System.Text.Json;
using ClosedXML.Excel;
using CsvHelper;
using CsvHelper.Configuration;
using ZenviVia.Models;
using ZenviVia.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.Sqlite;

namespace ZenviVia.Pages
{
    public partial class ImportModel : PageModel
    {
        /// <summary>
        /// Stage a bank's OFX/QFX download, or hand other data files to their
        /// own staged parsers.
        /// </summary>
        private async Task<StagedFile?> ParseUploadedDataFileAsync(IFormFile file, string ext)
        {
            // The extension is matched exactly as passed, with its leading dot, so a value such as
            // ".OFX" falls through to the exception below.
            if (ext is ".ofx" or ".qfx")
            {
                await using var stream = file.OpenReadStream();
                // The checked cast throws OverflowException for an upload longer than int.MaxValue
                // bytes instead of wrapping to a negative capacity. The buffer is presized to the
                // upload's length.
                using var buffer = new MemoryStream(checked((int)file.Length));
                await stream.CopyToAsync(buffer);
                // The parser receives the whole file as one byte array. Its rows are staged
                // against five fixed headers, and the locked mapping pairs with those headers by
                // position, so both arrays must keep the same order and length.
                var statement = OfxStatementParser.Parse(buffer.ToArray());

                // Staged like the CSV path, but with a locked mapping:
                // an OFX file has no columns to remap.
                return new StagedFile
                {
                    StagingId = Guid.NewGuid().ToString("N"),
                    FileName = file.FileName,
                    UploadedAt = DateTime.UtcNow,
                    Headers = new[] { "Date", "Amount", "Payee", "Memo", "OFX type" },
                    Rows = statement.Rows,
                    ZeroAmountRowsLeftOut = statement.ZeroAmountRowsLeftOut,
                    DetectedFormat = ext.TrimStart('.'),
                    LockedFieldMapping = new[] { "Date", "Amount (signed)", "Payee", "Notes", "(ignore)" },
                    LockedDateFormat = "yyyy-MM-dd",
                    LockedTargetType = "transactions",
                    SourceRowIdentities = statement.SourceRowIdentities,
                    SourceAccountKind = statement.AccountKind,
                    SourceAccountLast4 = statement.AccountLast4,
                    SourceCurrency = statement.Currency,

                    // The file's own claim of which account it describes.
                    BindSourceIdentityToDestinationAccount = statement.BindIdentityToDestinationAccount,
                    SourceAccountBindingKey = statement.SourceAccountBindingKey,
                    SourceInstitutionBindingKey = statement.SourceInstitutionBindingKey,
                    SourceBindingId = Guid.NewGuid().ToString("N"),
                };
            }

            if (ext == ".csv") return await ParseCsvToStagedFile(file);
            // Both extensions are read as tab-delimited. ext[1..] drops the dot, so ".dnl" passes
            // "dnl" as the detected format name.
            if (ext is ".tsv" or ".dnl") return await ParseDelimitedToStagedFile(file, "\t", ext[1..]);
            if (ext == ".xlsx") return ParseXlsxToStagedFile(file);
            // Any other extension, PDF included, is refused here, so callers must send only the
            // extensions above to this method.
            throw new InvalidOperationException(
                $"{ext} does not use the staged data-file parser.");
        }

        /// <summary>
        /// Buffers the whole upload in memory and hands the bytes, with the capture metadata, to
        /// _data.SaveCapturedPdf, returning whatever string that call returns. The defaults
        /// describe a drop-zone capture with empty refresh fields and a site id of 0.
        /// </summary>
        private async Task<string?> SaveCapturedPdfAsync(
            IFormFile file,
            string sourceUrl = "",
            string bankHostname = "",
            string capturedVia = "import-dropzone",
            string privateRefreshIntentId = "",
            int privateRefreshFinancialSiteId = 0,
            string privateRefreshSiteName = "",
            string privateRefreshInstitutionId = "",
            string privateRefreshCaptureEvidence = "")
        {
            using var buffer = new MemoryStream();
            await file.CopyToAsync(buffer);
            return _data.SaveCapturedPdf(buffer.ToArray(),
                new CapturedPdfCapture
                {
                    OriginalFileName = file.FileName,
                    SourceUrl = sourceUrl,
                    BankHostname = bankHostname,
                    CapturedVia = capturedVia,
                    PrivateRefreshIntentId = privateRefreshIntentId,
                    PrivateRefreshFinancialSiteId = privateRefreshFinancialSiteId,
                    PrivateRefreshSiteName = privateRefreshSiteName,
                    PrivateRefreshInstitutionId = privateRefreshInstitutionId,
                    PrivateRefreshCaptureEvidence = privateRefreshCaptureEvidence,
                });
        }

        /// <summary>
        /// Saves an offer that has a non-empty ImportId and returns that id. A null offer or an
        /// empty id clears any stored offer and returns null. Any exception from either path is
        /// logged, and the method returns null.
        /// </summary>
        private string? RecordLayoutOffer(ImportLayoutOffer? offer)
        {
            try
            {
                var importId = offer?.ImportId;
                if (!string.IsNullOrEmpty(importId))
                {
                    // A non-empty importId can only come from a non-null offer, which is what the
                    // null-forgiving operator relies on.
                    ImportLayoutShare.Save(_data, offer!);
                    return importId;
                }

                ImportLayoutShare.Forget(_data);
            }
            catch (Exception exception)
            {
                // A failed offer never argues with a successful import.
                _log.LogWarning(exception,
                    "Import layout offer could not be saved or cleared after the data commit");
            }

            return null;
        }

        /// <summary>
        /// Commits the exact review package (id and hash) the user reviewed.
        /// </summary>
        public IActionResult OnPostCommitReviewPackage(string? stagingId, string? packageId,
            string? packageHash, string? batchId = null)
        {
            var staged = LoadStaged(stagingId);
            if (staged is null)
            {
                ErrorMessage = "Staging file not found — please re-upload.";
                return RedirectToBatchOrImport(batchId, stagingId);
            }

            // This check runs before anything is written; a refusal redirects with an error and
            // leaves the staging file in place.
            if (!CanCommitCoreReview(staged, batchId, stagingId))
            {
                ErrorMessage = "That batch review is no longer available. Open the current batch and review the file again.";
                return RedirectToBatchOrImport(batchId, stagingId);
            }

            // Set only after CommitImportReviewPackage returns. The catch block uses it to choose
            // between "already imported" and "retry" messages.
            var dataCommitted = false;
            try
            {
                ImportReviewPackageSnapshot? packageSnapshot;
                try
                {
                    // A package missing for this id and hash gives a null snapshot rather than an
                    // error. The snapshot only drives the backup and the pending log entry, and
                    // the commit call below still runs.
                    packageSnapshot = _data.LoadImportReviewPackage(packageId!, packageHash!);
                }
                catch (FileNotFoundException)
                {
                    packageSnapshot = null;
                }

                // Take a best-effort safety backup before a large import
                // writes; a failed backup never blocks the import.
                if (packageSnapshot is not null
                    && (packageSnapshot.Package.TransactionMutations.Count >= BackupBeforeImportThreshold
                        || packageSnapshot.Package.EntityMutations.Count >= 10))
                {
                    // Example: 9 entity mutations and fewer transaction mutations than
                    // BackupBeforeImportThreshold skip the backup, while a 10th entity mutation
                    // triggers it.
                    try { _backup.CreateBackup("pre-import-"); }
                    catch (Exception backupException)
                    {
                        _log.LogWarning(backupException, "Pre-import backup failed (continuing the import)");
                    }
                }

                // Collects warnings raised after the commit. The inventory message shows only the
                // first, and the transaction summary carries up to eight.
                List<string> reviewNotices = new();
                ImportReviewCommitReceiptSnapshot snapshot;
                // The import holds the data writer for its whole write span.
                using (_data.AcquireDataWriteLease())
                {
                    // The staged review is read again inside the lease so the ownership check and
                    // the commit use the same bytes. The staged object loaded before the lease is
                    // replaced by this copy.
                    byte[] reviewBytes = ReadStagedReviewBytes(stagingId!);
                    staged = JsonSerializer.Deserialize<StagedFile>(reviewBytes)
                        ?? throw new InvalidDataException("The staged review is empty.");
                    RequireCsvReceiptOwner(staged, reviewBytes, packageId!, packageHash!);

                    if (packageSnapshot is not null)
                    {
                        // A pending receipt is logged only when the package has transaction
                        // mutations. The empty string is passed in the receipt's fourth argument.
                        RecentImport pendingReceipt = RecentImportForCoreReview(
                            staged, packageSnapshot.Package, packageHash!, "", "pending");
                        if (packageSnapshot.Package.TransactionMutations.Count > 0)
                        {
                            UpsertImportLog(pendingReceipt);
                        }
                    }

                    // Probed before the commit. If a receipt for this id and hash already loads,
                    // this run is a retry, and the mapping profile is not saved a second time. A
                    // missing or unreadable receipt leaves the flag false.
                    bool receiptAlreadyPresent = false;
                    if (staged.ReviewedCsvOptions?.MappingProfile is not null)
                    {
                        try
                        {
                            _data.LoadCommittedImportReviewReceipt(packageId!, packageHash!);
                            receiptAlreadyPresent = true;
                        }
                        catch (FileNotFoundException)
                        {
                        }
                        catch (InvalidOperationException)
                        {
                        }
                    }

                    // The same reviewBytes checked by RequireCsvReceiptOwner are passed in, tying
                    // the commit to the exact reviewed content.
                    snapshot = _data.CommitImportReviewPackage(
                        packageId!, packageHash!, reviewBytes);
                    dataCommitted = true;
                    // Mark committed in the log.
                    UpsertImportLog(RecentImportForCoreReceipt(staged, snapshot, "committed"));

                    var savedProfile = staged.ReviewedCsvOptions?.MappingProfile;
                    if (savedProfile is not null)
                    {
                        if (receiptAlreadyPresent)
                        {
                            reviewNotices.Add("This import was already complete. Saved mappings were left as they are; save the mapping on a future file if it is missing.");
                        }
                        else
                        {
                        // A profile save failure does not undo the commit; it only adds a notice
                        // telling the user not to retry this import.
                        try { SaveProfile(savedProfile); }
                        catch (Exception ex)
                        {
                            _log.LogWarning(ex, "Reviewed CSV mapping profile save failed after commit");
                            reviewNotices.Add("The rows imported, but this mapping profile could not be saved. Save the mapping on a future file instead of retrying this import.");
                        }
                        }
                    }
                }

                // Clear the stored layout offer only after a completed commit.
                RecordLayoutOffer(null);
                // The lease has been released by now. A failed delete leaves data and receipt
                // committed, so the notice asks for a retry of the same review, not a re-upload.
                try { DeleteStaged(stagingId!); }
                catch (Exception exception)
                {
                    // The data and receipt are already durable. Never invite a
                    // second import over an undeleted staging spool.
                    _log.LogWarning(exception, "Core-reviewed staged import cleanup failed after commit");
                    reviewNotices.Add(IsManualAccountInventory(staged)
                        ? "The reviewed accounts were created, but BrimeMex could not remove its temporary review copy. Do not enter them again; close any program holding the DataFolder file and retry this same review to finish cleanup safely."
                        : "The rows imported, but BrimeMex could not remove its temporary review copy. Do not re-upload the file; close any program holding the DataFolder file and retry this same review to finish cleanup safely.");
                }

                var committedReceipt = snapshot.Receipt;
                // A manual account inventory returns here with its own account message and never
                // builds the transaction summary below.
                if (IsManualAccountInventory(staged))
                {
                    // A manual inventory creates accounts rather than
                    // importing transactions, so it gets its own summary.
                    int accountCount = committedReceipt.Accounts.Count;
                    int balanceCount = committedReceipt.Balances?.Count ?? 0;
                    // Counts accounts whose AccountType field passes Account.IsCreditCardShape. An
                    // account without that field passes null.
                    int cardCount = committedReceipt.Accounts.Count(account =>
                        Account.IsCreditCardShape(account.Fields.FirstOrDefault(
                            field => field.Name == "AccountType")?.Value));
                    // Example: 3 accounts, 0 balances, no notices and 1 card give "Created 3
                    // reviewed accounts. The coverage checklist now includes them. Card balances
                    // are counted from the Credit Cards page, so the credit card here is not in
                    // your net worth yet."
                    string message =
                        $"Created {accountCount:N0} reviewed account{(accountCount == 1 ? "" : "s")}" +
                        (balanceCount > 0
                            ? $" with {balanceCount:N0} dated balance{(balanceCount == 1 ? "" : "s")}."
                            : ".") +
                        (reviewNotices.Count > 0
                            ? " " + reviewNotices[0]
                            : " The coverage checklist now includes them.") +
                        (cardCount > 0
                            ? " Card balances are counted from the Credit Cards page, so " +
                              (cardCount == 1 ? "the credit card here is" : $"the {cardCount:N0} credit cards here are") +
                              " not in your net worth yet."
                            : "");
                    SuccessMessage = message;
                    SuccessLinksToCards = cardCount > 0;
                    // Cleared so no transaction summary is shown for an account inventory.
                    LastImportJson = null;
                    ForgetMappingStep();
                    return RedirectToBatchOrImport(batchId, stagingId);
                }

                string destinationLabel = CoreReviewDestinationLabel(committedReceipt.Destinations);
                int transferLinked = 0;
                string[]? categorisedHowLabelsForReceipt = null;
                // Per-import transfer and recurring-payment summary.
                try
                {
                    // Joins existing destination account ids above zero with the receipt's account
                    // ids, without repeats. Example: destinations 4, 4 and none, plus account 9,
                    // give [4, 9].
                    int[] receiptAccountIds = committedReceipt.Destinations
                        .Where(destination => destination.ExistingAccountId is > 0)
                        .Select(destination => destination.ExistingAccountId!.Value)
                        .Concat(committedReceipt.Accounts.Select(account => account.AccountId))
                        .Distinct()
                        .ToArray();
                    (transferLinked, List<RecurringSeries> series) =
                        _data.SummarizeImportForReceipt(committedReceipt.LedgerSource, receiptAccountIds);
                    // Keeps at most three recurring series, each shown as its payee and median
                    // monthly amount in whole currency units for the current culture.
                    categorisedHowLabelsForReceipt = series.Take(3)
                        .Select(item => $"{item.DisplayPayee} · ~{item.MedianMonthly:C0}/mo")
                        .ToArray();
                }
                catch (Exception receiptException)
                {
                    // On failure transferLinked stays 0 and the labels stay null, so the summary
                    // still serialises.
                    _log.LogWarning(receiptException,
                        "Core-reviewed import receipt summary failed after commit");
                    reviewNotices.Add(
                        "The rows imported, but the category and recurring-payment summary could not be calculated just now.");
                }

                // The skipped figure adds exact duplicates, skipped overlaps and ignored rows, so
                // 2, 1 and 3 give 6. The notice count is the full count, while the list is capped
                // at eight.
                LastImportJson = JsonSerializer.Serialize(new ImportSummary(
                    committedReceipt.CommittedTransactionCount,
                    committedReceipt.ExactDuplicateCount +
                        committedReceipt.PossibleOverlapSkippedCount +
                        committedReceipt.IgnoredRowCount,
                    committedReceipt.UnreadableRowCount,
                    destinationLabel,
                    committedReceipt.LedgerSource,
                    "transactions",
                    staged.FileName,
                    reviewNotices.Count,
                    reviewNotices.Take(8).ToArray(),
                    transferLinked,
                    categorisedHowLabelsForReceipt,
                    0,
                    null));
                ForgetMappingStep();
                // Return to the batch review queue or the import page.
                return RedirectToBatchOrImport(batchId, stagingId);
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, dataCommitted
                    ? "Core-reviewed import cleanup failed after data was saved"
                    : "Core-reviewed import did not reach a completed receipt");
                // Once data is committed, any later failure is reported as a success with a
                // warning, so the user does not import the rows twice.
                if (dataCommitted)
                {
                    // The rows are already in the ledger; report that rather
                    // than inviting a re-upload.
                    SuccessMessage = IsManualAccountInventory(staged)
                        ? "⚠ Your reviewed accounts were created, but BrimeMex could not finish an optional receipt or cleanup step. Do not enter them again; retry this same retained review to finish safely."
                        : "⚠ Your transactions were imported, but BrimeMex could not finish an optional receipt or cleanup step. Do not re-upload the file; retry this same retained review to finish safely.";
                    ForgetMappingStep();
                    return RedirectToBatchOrImport(batchId, stagingId);
                }
                // A storage-full refusal before the commit gets its own message and returns to the
                // same staged review.
                if (ImportReviewRefusal.Is(ex, "storage-full"))
                {
                    ErrorMessage = ReceiptStorageFullMessage;
                    return RedirectToPage(new { stagingId, returnToBatchId = batchId });
                }
                ErrorMessage = "BrimeMex could not complete this reviewed import. It kept the same staged review and durable recovery evidence; retry this review instead of re-uploading, and it will recover without appending a second copy.";
                // Redirecting with the same stagingId keeps the review available, so the retry
                // commits the same package instead of a new upload.
                return RedirectToPage(new { stagingId, returnToBatchId = batchId });
            }
        }
    }
}
