/*
 * Handles adding accounts by typing them in rather than importing an export. Posted account rows
 * are validated and normalized, then written as a staged file plus a batch manifest. The rows are
 * then turned into an import-review package, and the package's id and hash are stored on the batch
 * item, which locks the draft. OnPostAdjustManualInventory unlocks the draft by cancelling that
 * package, unless a commit receipt shows the accounts were already created. The staged file is
 * saved before the review is built, because the review reads the saved bytes back by staging id.
 * The static helpers at the end turn a package or a commit receipt back into display rows, pairing
 * each account with its balance by destination key.
 */
using System.Security.Cryptography;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Logging;
using ZenviVia.Services;

namespace ZenviVia.Pages
{
    public partial class ImportModel : PageModel
    {
        /// <summary>
        /// Runs in a fixed order: the boundary guard, then binding errors, then normalization, then
        /// resolving or creating the draft, then saving it, then preparing the locked review. Bad
        /// input re-renders the edit form with nothing saved. Errors after the draft is resolved
        /// redirect instead, and the saved draft stays in place.
        /// </summary>
        public IActionResult OnPostPreviewManualInventory(
            string manualInventoryStagingId = null,
            string manualInventoryBatchId = null)
        {
            // A non-null result from the guard ends the request as it is; the result is returned
            // before any posted data is read.
            if (ExploreGuards.ExploreOwnDataBoundary(this, "add-account") is { } boundary)
                return boundary;
            // Model-binding errors are collected from every ModelState key that starts with the
            // rows property name, such as a balance or date that could not be parsed. Any such
            // error stops the post before normalization runs.
            if (ModelState
                .Where(entry => entry.Key.StartsWith(
                    nameof(ManualAccountInventoryRows), StringComparison.Ordinal) && entry.Value?.Errors.Count > 0)
                .SelectMany(entry => entry.Value.Errors)
                .ToList() is { Count: > 0 })
            {
                _log.LogWarning(
                    "Manual account inventory binding refused keys: {BindingKeys}",
                    string.Join(", ", ModelState
                        .Where(entry => entry.Key.StartsWith(
                            nameof(ManualAccountInventoryRows), StringComparison.Ordinal)
                            && entry.Value?.Errors.Count > 0)
                        .Select(entry => entry.Key)));
                // OnGet rebuilds the page for the draft in edit mode. The posted rows are captured
                // first and put back afterwards, so the form shows what the user typed whatever
                // OnGet sets.
                var postedRows = ManualAccountInventoryRows;
                OnGet(
                    null,
                    manualInventoryBatchId,
                    null,
                    null,
                    editManualInventory: true);
                ManualAccountInventoryRows = postedRows;
                IsEditingManualAccountInventory = true;
                ErrorMessage =
                    "One or more account balances or dates could not be read. Correct the highlighted values before preparing the review; nothing was created.";
                return Page();
            }
            // Normalization failures take the same re-render path. The only difference is that the
            // message comes from the validator.
            if (!TryNormalizeManualAccountInventory(
                    ManualAccountInventoryRows, out var rows, out var error))
            {
                var postedRows = ManualAccountInventoryRows;
                OnGet(
                    null,
                    manualInventoryBatchId,
                    null,
                    null,
                    editManualInventory: true);
                ManualAccountInventoryRows = postedRows;
                IsEditingManualAccountInventory = true;
                ErrorMessage = error;
                return Page();
            }

            StagedImportBatch batch;
            StagedImportBatchItem item;
            string stagingId;
            // Either id being present means the post edits an existing draft.
            // TryLoadManualInventoryDraft still needs both ids to be valid, so a post that carries
            // only one of them fails to load.
            if (!string.IsNullOrWhiteSpace(manualInventoryStagingId)
                || !string.IsNullOrWhiteSpace(manualInventoryBatchId))
            {
                if (!TryLoadManualInventoryDraft(
                        manualInventoryBatchId, manualInventoryStagingId, out batch, out item))
                {
                    ErrorMessage = "That saved account-inventory draft is no longer available. Nothing was created.";
                    return RedirectToPage(null, null, null, "manual-account-inventory");
                }
                // A package id or hash on the item means a review is already locked on this draft.
                // New rows are accepted only after OnPostAdjustManualInventory has cleared both
                // fields.
                if (!string.IsNullOrWhiteSpace(item.ImportReviewPackageId)
                    || !string.IsNullOrWhiteSpace(item.ImportReviewPackageHash))
                {
                    ErrorMessage =
                        "That account inventory already has a locked review. Adjust or cancel that review before replacing its fields.";
                    return RedirectToPage(new { batch = batch.BatchId });
                }
                // Keeping the item's staging id means the new staged file is saved under the same
                // id the batch already points to.
                stagingId = item.StagingId;
            }
            else
            {
                // A new draft gets fresh staging and batch ids in the 32-hex-digit "N" Guid
                // format. The single item starts as a ready manual-inventory entry that needs
                // account review.
                stagingId = Guid.NewGuid().ToString("N");
                batch = new StagedImportBatch
                {
                    BatchId = Guid.NewGuid().ToString("N"),
                    UploadedAt = DateTime.UtcNow
                };
                item = new StagedImportBatchItem
                {
                    FileName = "Manual account inventory",
                    Status = "ready",
                    StagingId = stagingId,
                    DetectedFormat = ManualAccountInventoryWorkflowKind,
                    RequiresAccountReview = true,
                    WorkflowKind = ManualAccountInventoryWorkflowKind
                };
                batch.Items.Add(item);
            }
            // The staged file is rebuilt from the normalized rows only, so rows that were blank or
            // null in the post are not stored and RowCount counts only kept accounts.
            var staged = BuildManualAccountInventoryStagedFile(stagingId, rows);
            item.RowCount = rows.Count;
            // The staged file and manifest are saved before the review is attempted.
            // ReadStagedReviewBytes reads these saved bytes, and a failed review still leaves the
            // normalized draft to reopen.
            SaveStaged(staged);
            SaveStagedBatch(batch);

            ImportReviewPackageSnapshot package = null;
            try
            {
                // Returns the core import source together with the per-account create choices. The
                // staged bytes passed in are fingerprinted inside the builder.
                var (coreSource, choices) = BuildManualAccountInventoryCoreReview(
                    staged,
                    rows,
                    ReadStagedReviewBytes(stagingId));
                var preview = _data.PreviewImportReview(coreSource, choices);
                // An account-only inventory carries no transactions, so any required overlap is
                // treated as bad data. The exception sends control to the catch block before a
                // package exists.
                if (preview.RequiredOverlaps.Count != 0)
                    throw new InvalidDataException("An account-only inventory cannot contain transaction overlap choices.");
                package = _data.PrepareImportReviewPackage(
                    coreSource,
                    new ImportReviewChoices
                    {
                        PreviewId = preview.PreviewId,
                        PreviewToken = preview.PreviewToken,
                        SourceAccounts = choices.SourceAccounts.ToList()
                    });
                // Recording the package id and hash on the item and saving the manifest is what
                // locks the draft. If this save throws, the catch block cancels the package that
                // was just prepared.
                item.ImportReviewPackageId = package.Package.PackageId;
                item.ImportReviewPackageHash = package.PackageHash;
                SaveStagedBatch(batch);
                return RedirectToPage(new { batch = batch.BatchId });
            }
            catch (Exception ex)
            {
                // A non-null package means PrepareImportReviewPackage succeeded and a later step
                // failed, so that package is cancelled. A failure while cancelling is only logged,
                // so the original error still produces the user message and redirect.
                if (package is not null)
                {
                    try
                    {
                        _data.CancelImportReviewPackage(package.Package.PackageId, package.PackageHash);
                    }
                    catch (Exception cleanupError)
                    {
                        _log.LogWarning(
                            cleanupError,
                            "Could not retire an account-inventory package after its batch manifest failed");
                    }
                }
                _log.LogWarning(ex, "Could not prepare manual account inventory review");
                ErrorMessage =
                    "BrimeMex could not prepare this account inventory for review. It kept the normalized local draft and created nothing; reopen the draft and try again.";
                // Redirects back to the batch with editManualInventory set, so the saved draft
                // reopens in the edit form.
                return RedirectToPage(new { batch = batch.BatchId, editManualInventory = true });
            }
        }

        /// <summary>
        /// Unlocks a locked review for editing. The posted package id and hash must match the ones
        /// stored on the draft item exactly, with an ordinal comparison, so a stale page cannot
        /// cancel a newer review.
        /// </summary>
        public IActionResult OnPostAdjustManualInventory(
            string stagingId, string batchId, string packageId, string packageHash)
        {
            if (!TryLoadManualInventoryDraft(batchId, stagingId, out var batch, out var item)
                || !string.Equals(item.ImportReviewPackageId, packageId, StringComparison.Ordinal)
                || !string.Equals(item.ImportReviewPackageHash, packageHash, StringComparison.Ordinal))
            {
                ErrorMessage = "That account-inventory review changed or is no longer available. Nothing was edited.";
                return RedirectToPage(new { batch = batchId });
            }
            // A committed review is not cancelled. Its accounts already exist, and unlocking it
            // would let them be entered a second time.
            if (ManualInventoryReviewIsCommitted(packageId, packageHash))
            {
                ErrorMessage = ManualInventoryAlreadyCommittedMessage;
                return RedirectToPage(new { batch = batchId });
            }
            try
            {
                // The package is cancelled before the item's fields are cleared. If the cancel
                // throws, the manifest keeps the id and hash and the draft stays locked.
                _data.CancelImportReviewPackage(packageId, packageHash);
                item.ImportReviewPackageId = "";
                item.ImportReviewPackageHash = "";
                SaveStagedBatch(batch);
                return RedirectToPage(new { batch = batchId, editManualInventory = true });
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Could not retire manual account inventory review before adjustment");
                // Commitment is checked again here because the cancel may have failed after the
                // review was committed. When no receipt is found, the message tells the user how
                // to check Accounts by hand.
                ErrorMessage = ManualInventoryReviewIsCommitted(packageId, packageHash)
                    ? ManualInventoryAlreadyCommittedMessage
                    : "BrimeMex could not finish unlocking that review for editing. Check Accounts before you enter these accounts again: if the review was already committed, or stopped part-way, some or all of them are there. If an account is there without its balance, choose the Create button on this review to finish it; that doesn't add the account twice. If none are there, enter them under Add accounts without an export.";
                return RedirectToPage(new { batch = batchId });
            }
        }

        /// <summary>True only when the package's private receipt already proves an exact account set committed.</summary>
        private bool ManualInventoryReviewIsCommitted(string packageId, string packageHash)
        {
            // Loading the receipt counts as proof of commitment. Only the listed exception types
            // are read as "no receipt"; any other failure propagates to the caller.
            try
            {
                _data.LoadCommittedImportReviewReceipt(packageId, packageHash);
                return true;
            }
            catch (Exception ex) when (ex is FileNotFoundException
                or DirectoryNotFoundException or InvalidOperationException or InvalidDataException
                or IOException or UnauthorizedAccessException or CryptographicException or ArgumentException)
            {
                // No receipt: safe to unlock for editing. Any other error is left to propagate.
                return false;
            }
        }

        /// <summary>Normalizes and validates typed inventory input without creating any database rows.</summary>
        private bool TryNormalizeManualAccountInventory(
            IReadOnlyList<ManualAccountInventoryRowInput> posted,
            out List<ManualAccountInventoryRowInput> normalized,
            out string error)
        {
            // Checks run in a fixed order: post size, then each row's fields, kind, balance pair,
            // cents and date. After that come duplicates within the inventory, then clashes with
            // saved accounts. The first failure sets error and returns false.
            normalized = [];
            error = "";
            if (posted is null || posted.Count == 0)
            {
                error = "Add at least one account before reviewing the inventory.";
                return false;
            }
            // The row limit is checked against the posted count before blank rows are dropped, so
            // blank rows also count toward MaxManualAccountInventoryRows.
            if (posted.Count > MaxManualAccountInventoryRows)
            {
                error = $"Review at most {MaxManualAccountInventoryRows:N0} accounts in one inventory.";
                return false;
            }
            foreach (var source in posted)
            {
                // Null rows and rows that are blank after normalizing are skipped without an
                // error. A post made only of blank rows reaches the empty check after the loop.
                if (source is null)
                    continue;
                var row = source.Normalized();
                if (row.IsBlank)
                    continue;
                // The third argument is true for the optional fields (subtype, owner, notes) and
                // false for the required name, institution and type. Each field also has its own
                // length cap.
                if (!ValidManualText(row.AccountName, 256, false)
                    || !ValidManualText(row.Institution, 256, false)
                    || !ValidManualText(row.AccountType, 128, false)
                    || !ValidManualText(row.AccountSubtype, 128, true)
                    || !ValidManualText(row.Owner, 128, true)
                    || !ValidManualText(row.Notes, 2048, true))
                {
                    error =
                        $"Each account needs a valid name, institution, and type; optional text cannot contain control characters or exceed its field limit.";
                    return false;
                }
                // The type and subtype must resolve to one of the offered account kinds. "Other"
                // and "Liquid" get their own explanations because they do not fix how a balance
                // counts toward net worth.
                if (!Services.Account.TryResolveAccountKind(
                        row.AccountType, row.AccountSubtype, ManualAccountInventoryTypeChoices,
                        out var resolvedType, out var resolvedSubtype))
                {
                    error = string.Equals(row.AccountType, "Other", StringComparison.OrdinalIgnoreCase)
                        ? $"Choose one of the listed account types for {row.AccountName}. \"Other\" doesn't say whether its balance adds to or subtracts from net worth, so the account would be left out of your net worth."
                        : string.Equals(row.AccountType, "Liquid", StringComparison.OrdinalIgnoreCase)
                            ? $"Choose what kind of account {row.AccountName} is — checking, savings, brokerage, or 529 education savings. \"Liquid\" alone doesn't say whether the money can be spent."
                            : $"Choose one of the listed account types for {row.AccountName}.";
                    return false;
                }
                // The resolved subtype is checked again because resolving the kind can lengthen it
                // past the 128-character limit.
                if (!ValidManualText(resolvedSubtype, 128, true))
                {
                    error =
                        $"The subtype for {row.AccountName} is too long once its account kind is added. Shorten it and review again.";
                    return false;
                }
                // When the typed type matches an offered kind, it is replaced with that kind's
                // Value, so stored rows use the offered spelling.
                if (Services.Account.FindAccountKind(row.AccountType, ManualAccountInventoryTypeChoices) is { } knownKind)
                {
                    row.AccountType = knownKind.Value;
                }
                // A balance and an as-of date must come together. A balance without a date, or a
                // date without a balance, is rejected.
                if (row.Balance.HasValue != row.BalanceAsOf.HasValue)
                {
                    error =
                        $"Enter both a balance and its as-of date for {row.AccountName}, or leave both blank.";
                    return false;
                }
                // The balance must already be whole cents, and its absolute value can be at most
                // one trillion. For example, 12.345 rounds to 12.35, which differs from the input,
                // so it is rejected; 12.30 and -1000000000000 pass.
                if (row.Balance.HasValue
                    && (Decimal.Round(row.Balance.Value, 2) != row.Balance.Value
                        || Math.Abs(row.Balance.Value) > 1000000000000m))
                {
                    error =
                        $"The balance for {row.AccountName} must be an exact cent amount inside the supported review limit.";
                    return false;
                }
                // Only the date part is compared, against the server's local today, so any time on
                // today's date is accepted.
                if (row.BalanceAsOf is { } balanceDate && balanceDate.Date > DateTime.Today)
                {
                    error = $"The balance date for {row.AccountName} cannot be in the future.";
                    return false;
                }
                normalized.Add(row);
            }
            if (normalized.Count == 0)
            {
                error = "Add at least one account before reviewing the inventory.";
                return false;
            }
            // Duplicates are found by AccountIdentityKey, compared without case. Only the first
            // duplicated group is reported, using its first row's name and institution.
            var duplicate = normalized
                .GroupBy(AccountIdentityKey, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault(group => group.Count() > 1);
            if (duplicate is not null)
            {
                error = $"{duplicate.First().AccountName} at {duplicate.First().Institution} appears more than once in this inventory.";
                return false;
            }
            // Saved accounts are keyed the same way, so a typed row that matches an existing
            // account is refused rather than created twice.
            var existing = _data.LoadAccounts().Select(AccountIdentityKey)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var already = normalized.FirstOrDefault(row => existing.Contains(AccountIdentityKey(row)));
            if (already is not null)
            {
                error = $"{already.AccountName} at {already.Institution} already exists. Edit that account instead of creating a duplicate.";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Builds the staged draft from the normalized rows in USD. It gets a fresh upload time on
        /// each save and uses the row headers defined by the input type.
        /// </summary>
        private static StagedFile BuildManualAccountInventoryStagedFile(
            string stagingId, IReadOnlyList<ManualAccountInventoryRowInput> rows) => new()
            {
                StagingId = stagingId,
                FileName = "Manual account inventory",
                UploadedAt = DateTime.UtcNow,
                DetectedFormat = ManualAccountInventoryWorkflowKind,
                SourceCurrency = "USD",
                Headers = ManualAccountInventoryRowInput.Headers,
                Rows = rows.Select(row => row.ToStagedRow()).ToList()
            };

        /// <summary>
        /// Produces the review's source and choices. The source fingerprint is taken from a
        /// contract of the rows alone, and a second fingerprint covers the saved staged bytes. Each
        /// row gets one source account, one create choice and, when it has a balance, one balance
        /// entry.
        /// </summary>
        private static (Services.StagedImportBatch Source, ImportReviewChoices Choices) BuildManualAccountInventoryCoreReview(
            StagedFile staged,
            IReadOnlyList<ManualAccountInventoryRowInput> rows,
            byte[] stagedBytes)
        {
            // The contract contains only a version number, the workflow kind and the rows. Staged
            // metadata such as the upload time is left out, so the same rows give the same source
            // fingerprint.
            var contractBytes = JsonSerializer.SerializeToUtf8Bytes(new
            {
                contractVersion = 1,
                workflowKind = ManualAccountInventoryWorkflowKind,
                rows = rows.Select(row => row.ToStagedRow()).ToArray()
            });
            var sourceFingerprint = DataService.ComputeImportSourceFingerprint(contractBytes);
            var stagedSourceFingerprint = DataService.ComputeImportSourceFingerprint(stagedBytes);
            var sourceAccounts = new List<StagedImportSourceAccount>();
            var balances = new List<StagedImportBalance>();
            var choices = new List<ImportReviewSourceAccountChoice>();
            for (var index = 0; index < rows.Count; index++)
            {
                var row = rows[index];
                // The reference comes from the row's position in the list. Index 0 gives
                // "manual-account-001"; D3 sets a minimum of three digits, so index 999 gives
                // "manual-account-1000".
                var sourceRef = $"manual-account-{index + 1:D3}";
                // Rows were already resolved during normalization. A failure here means they no
                // longer match the offered kinds, and the exception stops the review.
                if (!Services.Account.TryResolveAccountKind(
                        row.AccountType, row.AccountSubtype, ManualAccountInventoryTypeChoices,
                        out var resolvedType, out var resolvedSubtype))
                {
                    throw new InvalidDataException("A reviewed inventory row does not name an offered account kind.");
                }
                sourceAccounts.Add(new StagedImportSourceAccount
                {
                    SourceAccountRef = sourceRef,
                    DisplayName = row.AccountName,
                    IdentityAmbiguous = false
                });
                choices.Add(new ImportReviewSourceAccountChoice
                {
                    SourceAccountRef = sourceRef,
                    InventoryAction = row.Closed ? "create-closed" : "create-active",
                    NewAccount = new ImportReviewNewAccountChoice
                    {
                        AccountName = row.AccountName,
                        Institution = row.Institution,
                        AccountType = resolvedType,
                        AccountSubtype = resolvedSubtype,
                        Owner = row.Owner,
                        Notes = row.Notes
                    }
                });
                // A balance entry is added only when both the balance and its date are present,
                // which normalization already requires to happen together.
                if (row.Balance is { } balance && row.BalanceAsOf is { } asOf)
                {
                    const char separator = '\0';
                    // The balance key is the lowercase hex SHA-256 of the workflow kind, the
                    // source reference, the date as yyyy-MM-dd and the balance with two decimals,
                    // joined by a NUL character. A balance of 1500 is formatted as "1500.00", so
                    // the same row at the same position always gives the same key.
                    var marker = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(String.Join(separator,
                        ManualAccountInventoryWorkflowKind,
                        sourceRef,
                        asOf.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                        balance.ToString("0.00", CultureInfo.InvariantCulture))))).ToLowerInvariant();
                    balances.Add(new StagedImportBalance
                    {
                        SourceAccountRef = sourceRef,
                        SourceBalanceKey = marker,
                        AsOfDate = DateTime.SpecifyKind(asOf.Date, DateTimeKind.Unspecified),
                        Balance = balance,
                        Notes = "Entered in the reviewed manual account inventory."
                    });
                }
            }
            // Both the source and the choices are returned in USD with source kind "private-file".
            // The choices include no preview id yet; the caller adds those after previewing.
            return (
                new Services.StagedImportBatch
                {
                    SourceFingerprint = sourceFingerprint,
                    StagedSourceFingerprint = stagedSourceFingerprint,
                    NormalizationContractVersion = ManualAccountInventoryWorkflowKind,
                    SourceKind = "private-file",
                    CurrencyCode = "USD",
                    SourceAccounts = sourceAccounts,
                    Balances = balances
                },
                new ImportReviewChoices { SourceAccounts = choices });
        }

        /// <summary>Resolves and shape-checks an inventory draft without treating a cross-session id as a file path.</summary>
        private bool TryLoadManualInventoryDraft(
            string batchId,
            string stagingId,
            out StagedImportBatch batch,
            out StagedImportBatchItem item)
        {
            // Both outputs start as null, so a false return never leaves a partly loaded batch or
            // item.
            batch = null;
            item = null;
            // Both ids must be present and pass IsStagingId before either is used to load anything
            // from storage.
            if (String.IsNullOrWhiteSpace(batchId)
                || String.IsNullOrWhiteSpace(stagingId)
                || !IsStagingId(batchId)
                || !IsStagingId(stagingId))
            {
                return false;
            }
            batch = LoadStagedBatch(batchId);
            if (batch is null)
                return false;
            // The item must match the staging id and the manual-inventory workflow, and it must be
            // ready. If two items match, SingleOrDefault throws instead of choosing one.
            item = batch.Items.SingleOrDefault(candidate =>
                string.Equals(candidate.StagingId, stagingId, StringComparison.Ordinal)
                && string.Equals(candidate.WorkflowKind, ManualAccountInventoryWorkflowKind, StringComparison.Ordinal)
                && candidate.Status == "ready");
            // The staged file itself must also be recognized as a manual inventory; a matching
            // manifest entry alone is not enough.
            return item is not null && IsManualAccountInventory(LoadStaged(stagingId));
        }

        private static void ApplyManualAccountInventoryPreview(
            ImportPreviewVm vm,
            ImportReviewPackage package)
        {
            // Balance appends are indexed by destination key. ToDictionary throws if two balances
            // share a key, so each account pairs with at most one balance.
            var balancesByDestination = package.EntityMutations
                .Where(mutation => mutation.EntityClass == "balance" && mutation.Action == "append")
                .ToDictionary(mutation => mutation.DestinationKey, StringComparer.Ordinal);
            // Only account mutations whose action equals RouteCreateToken count as planned
            // creations. Their count and the balance count fill the preview totals.
            var created = package.EntityMutations
                .Where(mutation => mutation.EntityClass == "account" && mutation.Action == RouteCreateToken)
                .ToList();
            vm.WouldCreateAccounts = created.Count;
            vm.WouldAddBalances = balancesByDestination.Count;
            // Each created account is paired with its balance through the destination both were
            // planned for, the same key used when the review was built.
            vm.ManualAccountInventory = created.Select(mutation => ManualAccountInventoryReviewRow(
                FieldMap(mutation.Fields),
                balancesByDestination.TryGetValue(mutation.DestinationKey, out var balance)
                    ? FieldMap(balance.Fields) : null)).ToList();
        }

        /// <summary>
        /// Shows a committed review from its receipt rather than the package. A missing balance
        /// list is treated as empty, so accounts without balances still appear.
        /// </summary>
        private static void ApplyManualAccountInventoryReceiptPreview(
            ImportPreviewVm vm,
            ImportReviewCommitReceipt receipt)
        {
            var balancesByDestination = (receipt.Balances ?? [])
                .ToDictionary(balance => balance.DestinationKey, StringComparer.Ordinal);
            vm.ManualAccountInventory = receipt.Accounts.Select(account => ManualAccountInventoryReviewRow(
                FieldMap(account.Fields),
                balancesByDestination.TryGetValue(account.DestinationKey, out var balance)
                    ? FieldMap(balance.Fields) : null)).ToList();
        }

        // The review's field list read by name.
        private static IReadOnlyDictionary<string, string> FieldMap(IEnumerable<ImportReviewMutationField> fields) =>
            fields.ToDictionary(field => field.Name, field => field.Value, StringComparer.Ordinal);

        /// <summary>
        /// Fields that are missing become empty strings. Closed is true only for the exact
        /// lowercase "true". Balance and as-of date are null when there are no balance fields or
        /// when parsing fails, and the date must be exactly yyyy-MM-dd.
        /// </summary>
        private static ImportPreviewVm.ManualAccountInventoryReviewRow ManualAccountInventoryReviewRow(
            IReadOnlyDictionary<string, string> fields,
            IReadOnlyDictionary<string, string> balanceFields) => new()
            {
                AccountName = fields.GetValueOrDefault("AccountName", ""),
                Institution = fields.GetValueOrDefault("Institution", ""),
                AccountType = fields.GetValueOrDefault("AccountType", ""),
                AccountSubtype = fields.GetValueOrDefault("AccountSubtype", ""),
                Owner = fields.GetValueOrDefault("Owner", ""),
                Closed = string.Equals(fields.GetValueOrDefault("Closed"), "true", StringComparison.Ordinal),
                Balance = decimal.TryParse(balanceFields?.GetValueOrDefault("Balance"), NumberStyles.Number, CultureInfo.InvariantCulture, out var parsedBalance)
                    ? parsedBalance : null,
                BalanceAsOf = DateTime.TryParseExact(
                    balanceFields?.GetValueOrDefault("AsOfDate"),
                    "yyyy-MM-dd",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out var parsedAsOf)
                    ? parsedAsOf : null
            };
    }
}
