using System.Collections.Concurrent;
using ZenviVia.Core;
using ZenviVia.FinanceCore;
using ZenviVia.Services;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Logging;
using QuestPDF.Fluent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text.Json;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;


namespace ZenviVia.Pages;


public partial class ImportModel : PageModel
{
    StagedImportBatch? LoadStagedBatch(string id)
    {
        if (!IsStagingId(id)) return null;
        var path = StagingBatchFile(id);
        if (!_data.DataFileExists(path)) return null;
        try
        {
            var batch = JsonSerializer.Deserialize<StagedImportBatch>(_data.ReadDataText(path));
            if (batch == null) return null;
            batch.BatchId = id;
            // A batch process can stop after it has written a review but before
            // it updates the ledger. Reconcile that ready state only when the
            // referenced review can be read; never treat an unreadable/stale
            // review as imported merely because the batch ledger has the item.
            var planItems = new List<(StagedImportBatchItem Item, StagedFile Staged)>();
            foreach (var item in batch.Items)
            {
                // A pending item is promoted to ready only when its staged review loads. Otherwise
                // it becomes failed, with a message that depends on whether the review file still
                // exists.
                if (item.Status == "pending")
                {
                    if (!string.IsNullOrWhiteSpace(item.StagingId) && IsStagingId(item.StagingId))
                    {
                        var s = LoadStaged(item.StagingId);
                        if (s != null)
                        {
                            item.Status = "ready";
                            // A manual inventory item is deliberately flat and
                            // independent from file mapping. It may also be the
                            // only peer at that destination, so the peer-role
                            // planner cannot safely own it. Keep it on the
                            // reviewed per-file confirmation path; every other
                            // structured pending item still joins a private
                            // report/statement role group.
                            if (string.Equals(item.WorkflowKind, ManualAccountInventoryWorkflowKind, StringComparison.Ordinal)) continue;
                            planItems.Add((item, s));
                            continue;
                        }
                    }
                    // The review file exists yet LoadStaged returned null, so it is unreadable.
                    // The file is kept and no action is offered.
                    if (!string.IsNullOrWhiteSpace(item.StagingId)
                        && IsStagingId(item.StagingId)
                        && _data.DataFileExists(StagingFile(item.StagingId)))
                    {
                        item.Status = "failed";
                        item.Error = "BrimeMex cannot read this staged review, so it kept the file in place and did not offer an import action. Nothing was imported.";
                    }
                    else
                    {
                        item.Status = "failed";
                        item.Error = string.Equals(item.DetectedFormat, "pdf", StringComparison.OrdinalIgnoreCase)
                            ? "BrimeMex was interrupted while adding this PDF. Check the PDF queue before uploading it again. Nothing was imported."
                            : "BrimeMex was interrupted before this file finished staging. It was not imported; upload this file again.";
                    }
                }
                else if (item.Status == "ready")
                {
                    // A ready item is reopenable only with its own readable
                    // staged review.
                    var stagingValid = IsStagingId(item.StagingId);
                    var sourceExists = stagingValid && _data.DataFileExists(StagingFile(item.StagingId));
                    if (!stagingValid)
                    {
                        item.Status = "failed";
                        item.Error = "BrimeMex could not verify this batch item's staged review, so it left the ledger unchanged and did not offer an import action.";
                    }
                    else if (!sourceExists)
                    {
                        // A review normally leaves its CSV/statement/report bytes in
                        // place until that exact ready item is explicitly confirmed.
                        // If the review row is ready but the bytes are gone, the
                        // source-removal step completed and only the final status
                        // write was interrupted. Complete that last step; never
                        // offer another import for already-removed bytes.
                        item.Status = "completed";
                    }
                    else
                    {
                        var s = LoadStaged(item.StagingId);
                        if (s == null)
                        {
                            item.Status = "failed";
                            item.Error = "BrimeMex cannot read this staged review, so it kept the file in place and did not offer an import action. Nothing was imported.";
                        }
                        else if (!string.Equals(item.WorkflowKind, ManualAccountInventoryWorkflowKind, StringComparison.Ordinal))
                        {
                            planItems.Add((item, s));
                        }
                    }
                    continue;
                }
                else if (item.Status is not ("ready" or "captured-pdf" or "failed" or "completed"))
                {
                    item.Status = "failed";
                    item.Error = "BrimeMex could not verify this batch item's state, so it left the ledger unchanged and did not offer an import action.";
                }
            }
            // Planning and destination validation are guarded separately, so a planning failure
            // still returns the batch with an error message instead of dropping it.
            try
            {
                batch.PrivateRefreshPlan = BuildPrivateRefreshBatchPlan(planItems);
                ValidateBatchDestinationChoices(batch);
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Private refresh batch evidence could not be planned for {BatchId}", id);
                batch.PrivateRefreshPlanError = "BrimeMex could not safely group this batch. Review each staged file separately; nothing was imported.";
            }
            return batch;
        }
        catch { return null; }

    }

    private void ValidateBatchDestinationChoices(StagedImportBatch batch)
    {
        // With no saved choices there is nothing to check, and without a plan there is no evidence
        // to check against. In both cases the choices are kept as they are.
        if (batch.DestinationChoices.Count == 0 || batch.PrivateRefreshPlan == null) return;
        var evidencedRefs = batch.PrivateRefreshPlan.Groups
            .SelectMany(group => group.Artifacts)
            .SelectMany(artifact => artifact.SourceAccounts)
            .Select(source => source.SourceAccountRef)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var choiceRefs = batch.DestinationChoices.Select(choice => choice.SourceAccountRef).ToArray();
        var liveAccounts = _data.LoadAccounts().ToDictionary(account => account.AccountId);
        var visibleIds = _data.CurrentVisibleAccountIds();
        var evidencedChoices = batch.DestinationChoices
            .Where(choice => evidencedRefs.Contains(choice.SourceAccountRef, StringComparer.OrdinalIgnoreCase))
            .ToArray();
        // Every saved choice is discarded together when any one check fails. The checks are: a
        // source ref chosen twice, compared case-insensitively; an evidenced source with no
        // choice; or a chosen destination that is missing, closed, hidden, or whose recorded
        // fields differ from the live account.
        var staleOrDuplicate = choiceRefs.Distinct(StringComparer.OrdinalIgnoreCase).Count() != choiceRefs.Length
            || evidencedRefs.Any(sourceRef => !choiceRefs.Contains(sourceRef, StringComparer.OrdinalIgnoreCase))
            || evidencedChoices.Any(choice =>
            {
                if (!liveAccounts.TryGetValue(choice.DestinationAccountId, out var account)
                    || account.Closed
                    || (visibleIds != null && !visibleIds.Contains(choice.DestinationAccountId))) return true;
                // Every compared field uses an ordinal, case-sensitive comparison, so a change of
                // letter case in an account name or note also counts as a changed destination.
                return !BatchDestinationAccountFieldsEqual(choice, account);
            });
        if (!staleOrDuplicate) return;
        batch.DestinationChoices = [];
        batch.DestinationChoicesError = "A reviewed batch account destination is missing or changed. Review every batch destination again; no file destination was applied and nothing was imported.";
    }

    private static bool BatchDestinationAccountFieldsEqual(StagedImportBatchDestinationChoice choice, Account account)
    {
        return string.Equals(choice.AccountName, account.AccountName, StringComparison.Ordinal)
            && string.Equals(choice.AccountSubtype, account.AccountSubtype, StringComparison.Ordinal)
            && string.Equals(choice.AccountType, account.AccountType, StringComparison.Ordinal)
            && choice.Closed == account.Closed
            && string.Equals(choice.Institution, account.Institution, StringComparison.Ordinal)
            && string.Equals(choice.Last4, account.Last4, StringComparison.Ordinal)
            && string.Equals(choice.Notes, account.Notes, StringComparison.Ordinal)
            && string.Equals(choice.Owner, account.Owner, StringComparison.Ordinal);
    }

    IActionResult RedirectToBatchOrImport(string? batchId, string? stagingId)
    {
        if (!string.IsNullOrWhiteSpace(batchId))
        {
            var batch = LoadStagedBatch(batchId);
            // The redirect goes back to the batch only when that batch still loads and lists this
            // staging id. Otherwise it falls back to the plain import page.
            if (batch?.Items.Any(item => string.Equals(item.StagingId, stagingId, StringComparison.Ordinal)) == true)
                return RedirectToPage(new { batch = batchId });
        }
        return RedirectToPage();
    }

    StagedFile? LoadStaged(string id)
    {
        if (!IsStagingId(id)) return null;
        var path = StagingFile(id);
        if (!_data.DataFileExists(path)) return null;
        try
        {
            var staged = JsonSerializer.Deserialize<StagedFile>(_data.ReadDataText(path));
            // Review rows are normalized CSV bytes. If an out-of-date build or
            // external edit rewrote this review as a FreshBooks report, do not let
            // it masquerade as normal budget data.
            return staged == null || FreshBooksHistory.IsHistoryReport(staged.Headers) ? null : staged;
        }
        catch { return null; }
    }
    void DeleteStaged(string id)
    {
        if (!IsStagingId(id)) return;
        // Deleting separate review/staging bytes must not interleave with DataService's
        // single-file durability snapshots. The exclusive write lease is reentrant, so
        // DeleteStaged remains safe inside an already-active import or rollback operation.
        using var writeLease = _data.AcquireDataWriteLease();
        if (_data.DataFileExists(StagingFile(id)))
        {
            // The raw review bytes also act as the lookup key for the import receipt. They are
            // read before deletion so that an uncommitted receipt can still block removal.
            var bytes = ReadStagedReviewBytes(id);
            var staged = JsonSerializer.Deserialize<StagedFile>(bytes);
            if (staged?.ReviewedCsvOptions != null)
            {
                var receiptRecord = _data.FindImportReviewReceiptForStagedSource(bytes);
                var receipt = receiptRecord?.Receipt;
                // Deletion proceeds when no receipt matches these bytes or the receipt is
                // committed. Any other commit state throws, which leaves the staging file in place
                // for recovery.
                if (receipt != null && receipt.CommitState != "committed")
                    throw new InvalidOperationException("The interrupted import still needs these staged bytes for recovery.");
            }
        }
        // This line is reached only when no uncommitted receipt needs the bytes, or when the file
        // is already absent. In the absent case the delete call is handed a path that no longer
        // exists.
        _data.DeleteDataFile(StagingFile(id));
    }
    string ProfilesPath => Path.Combine(_data.DataFolder, "import-profiles.json");
    string LogPath => Path.Combine(_data.DataFolder, "import-log.json");
    List<ImportProfile> LoadProfiles()
    {
        if (!System.IO.File.Exists(ProfilesPath)) return new List<ImportProfile>();
        try { return JsonSerializer.Deserialize<List<ImportProfile>>(System.IO.File.ReadAllText(ProfilesPath)) ?? new List<ImportProfile>(); } catch { return new List<ImportProfile>(); }
    }

    /// <summary>Generated names are previews. A numbered variant is chosen when a saved
    /// mapping already uses this exact name.</summary>
    string ResolveInferredProfileName(ImportProfile candidate)
    {
        var existing = LoadProfiles();
        bool NameExists(string name) => existing.Any(profile => string.Equals(profile.Name, name, StringComparison.OrdinalIgnoreCase));
        if (!NameExists(candidate.Name)) return candidate.Name;
        // The numbering starts at "(2)", so the first duplicate of "Checking" becomes "Checking
        // (2)". At most 998 numbered names are tried.
        for (var number = 2; number < 1000; number++)
        {
            var numbered = $"{candidate.Name} ({number})";
            if (!NameExists(numbered)) return numbered;
        }
        // Exhausting 1,000 suggested names is pathological. Keep the normal inference
        // path deterministic and silent rather than blocking an otherwise valid
        // import that reached this preview.
        return candidate.Name;
    }

    void SaveProfile(ImportProfile p)
    {
        using var writeLease = _data.AcquireDataWriteLease();
        // Re-read while holding the write lease before deciding whether to write.
        var existing = System.IO.File.Exists(ProfilesPath)
            ? JsonSerializer.Deserialize<List<ImportProfile>>(System.IO.File.ReadAllText(ProfilesPath))
              ?? throw new InvalidDataException("The saved mapping list is empty or unreadable.")
            : new();
        // A stored profile with this name and a later LastUsed wins. The save is skipped silently
        // so that an older preview cannot overwrite a newer mapping. When both LastUsed values are
        // equal, the incoming profile replaces the stored one.
        if (existing.Any(x => string.Equals(x.Name, p.Name, StringComparison.OrdinalIgnoreCase) && x.LastUsed > p.LastUsed))
            return;
        existing.RemoveAll(x => string.Equals(x.Name, p.Name, StringComparison.OrdinalIgnoreCase));
        // Remove any same-named entry, compared case-insensitively, before adding, so the saved
        // list holds at most one profile per name no matter how its letters are cased.
        existing.Add(p);
        DurableFile.WriteAllTextAtomic(ProfilesPath, JsonSerializer.Serialize(existing, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>Complete the final bounded writes of scoped removal after process interruption
    /// or while the browser followed the server's earlier 409. Every candidate requires the
    /// receipt's own review package, receipt hash, and expected-plan hash.</summary>
    bool ReconcileScopedRollbackPendingImports(List<RecentImport> imports)
    {
        var changed = false;
        foreach (var receipt in imports.Where(item => item.IsScopedRollbackPending))
        {
            // Every recovery call below needs all three identifiers. A receipt missing any of them
            // is skipped and left pending rather than guessed at.
            if (string.IsNullOrWhiteSpace(receipt.ImportReviewPackageId)
                || string.IsNullOrWhiteSpace(receipt.ImportReviewReceiptHash)
                || string.IsNullOrWhiteSpace(receipt.ImportReviewRollbackPlanHash)) continue;
            // A reservation alone is not proof: if a current external plan changed
            // before deletion, the exact reserved bytes will restore these same
            // committed rows. Read back one settled receipt before presenting that
            // stale recovery request as another legitimate confirmation gate.
            if (receipt.ScopedRollbackRestarted)
            {
                try
                {
                    // When the restart has already settled, apply its recorded outcome and skip
                    // the apply step below. Replaying the removal against a settled restart would
                    // act twice.
                    if (_data.CompletedImportReviewRollbackRestart(receipt.ImportReviewPackageId, receipt.ImportReviewReceiptHash) is
                        { } committed)
                    {
                        CompleteScopedRollbackReceipt(receipt, committed);
                        changed = true;
                        continue;
                    }
                }
                catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or InvalidDataException or IOException or UnauthorizedAccessException or CryptographicException)
                {
                    _log.LogWarning(ex, "Could not check a restarted import removal");
                    // If the restart cannot be checked, the receipt is left untouched for a later
                    // page load. The code does not fall through to the apply call.
                    continue;
                }
            }
            try
            {
                // The variant is chosen by the flag stored on the receipt, so the recovery replays
                // the same kind of removal the user originally asked for. Both calls receive the
                // receipt's own package id, receipt hash and plan hash.
                var applied = receipt.RemovedIncludingChanges
                    ? _data.ApplyImportReviewRemoveAllIncludingChanges(
                        receipt.ImportReviewPackageId,
                        receipt.ImportReviewReceiptHash,
                        receipt.ImportReviewRollbackPlanHash,
                        acknowledgeScopedRollback: true)
                    : _data.ApplyScopedImportReviewCommitRollback(
                        receipt.ImportReviewPackageId,
                        receipt.ImportReviewReceiptHash,
                        receipt.ImportReviewRollbackPlanHash,
                        acknowledgeScopedRollback: true);
                CompleteScopedRollbackReceipt(receipt, applied);
                changed = true;
            }
            catch (FileNotFoundException)
            {
                // An interrupted acknowledgment send may have left a complete receipt-
                // settles-pending marker without after.json. The current live package can
                // be unrelated to this old request, so reconstruct only the durable fact
                // that the exact scoped removal committed.
                receipt.CommitState = "scoped-rolled-back";
                receipt.ScopedRollbackResultUnavailable = true;
                changed = true;
            }
            catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or IOException or UnauthorizedAccessException or CryptographicException or System.Text.Json.JsonException)
            {
                // Opening an import page must not mutate a later reviewed live
                // package by replaying a request captured before that review. A
                // mismatch usually means here that the user-written correction
                // remains committed; stop treating it as an application-write
                // recovery. A credential or privilege failure is expected to
                // resolve independently, so leave the one-shot request intact.
                if (ex is InvalidOperationException && TryRestoreUnsealedRollbackForReview(receipt))
                {
                    // The interruption happened before every reversibility proof
                    // was durably sealed. Requalification may replace that exact
                    // plan while the receipt remains committed, so consume the
                    // stale browser reservation and return it to the explicit
                    // human confirmation gate instead of leaving a self-conflicting
                    // Apply Correction notice.
                    changed = true;
                }
                else if (ex is InvalidDataException or System.Security.Cryptography.CryptographicException or System.Text.Json.JsonException)
                {
                    // A reservation without a complete binary sealed record is a
                    // quarantine boundary. It may contain an incomplete generated
                    // rollback plan plus an unrecoverable pre-write database image;
                    // never reveal that material. Keep the one-shot reservation
                    // in place (do not acknowledge or delete it), but persist only the
                    // bounded provenance needed for operator diagnosis.
                    receipt.ScopedRollbackIntentUnreadableHash = TryFindUnreadableRollbackIntent(receipt.ImportReviewPackageId);
                }
            }
        }
        return changed;
    }

    /// <summary>Best-effort bounded diagnostic lookup. This must not allow a
    /// malformed reservation set to block page rendering or acknowledgment
    /// cleanup.</summary>
    string? TryFindUnreadableRollbackIntent(string packageId)
    {
        try { return _data.FindUnreadableImportReviewRollbackIntent(packageId); }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or InvalidDataException or IOException or UnauthorizedAccessException or CryptographicException)
        {
            _log.LogWarning(ex, "Could not inspect an interrupted import removal plan");
            return null;
        }
    }

    private bool TryRestoreUnsealedRollbackForReview(RecentImport receipt)
    {
        try
        {
            if (!_data.UnsealedImportReviewRollbackPlanChanged(
                    receipt.ImportReviewPackageId,
                    receipt.ImportReviewReceiptHash,
                    receipt.ImportReviewRollbackPlanHash,
                    receipt.RemovedIncludingChanges)) return false;
            // The receipt goes back to committed with reconfirmation required. The old plan hash
            // and every removal result are cleared, so a stale Apply Correction cannot match.
            receipt.CommitState = "committed";
            // Reflect any replacement plan as an exact expectation itself, not a
            // separate acknowledgment. If the human presses Apply Correction before
            // re-previewing, fail at this closed page boundary; acknowledgment
            // belongs to the new sealed artifact, not to an earlier one.
            receipt.ScopedRollbackNeedsReconfirmation = true;
            receipt.ImportReviewRollbackPlanHash = "";
            receipt.RemovedIncludingChanges = false;
            receipt.ScopedRollbackResultUnavailable = false;
            receipt.ScopedRollbackRemovedTransactions = 0;
            receipt.ScopedRollbackRemovedBalances = 0;
            receipt.ScopedRollbackRemovedAccounts = 0;
            receipt.ScopedRollbackRemovedBindings = 0;
            receipt.ScopedRollbackUnreversibleRecords = [];
            receipt.RemovedChangedTransactions = [];
            return true;
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or IOException or UnauthorizedAccessException or CryptographicException)
        {
            // Any failure while checking the plan counts as "not restored". The caller then treats
            // the exception through its other branches.
            return false;
        }
    }

    void AcknowledgeCompletedScopedRollbacks(IEnumerable<RecentImport> imports)
    {
        // Only finished removals that carry all three identifiers are acknowledged. Each is tried
        // on its own, so one failure does not stop the rest.
        foreach (var receipt in imports.Where(item => item.CommitState == "scoped-rolled-back"
            && !string.IsNullOrWhiteSpace(item.ImportReviewPackageId)
            && !string.IsNullOrWhiteSpace(item.ImportReviewReceiptHash)
            && !string.IsNullOrWhiteSpace(item.ImportReviewRollbackPlanHash)))
        {
            try
            {
                _data.AcknowledgeScopedImportReviewRollback(
                    receipt.ImportReviewPackageId,
                    receipt.ImportReviewReceiptHash,
                    receipt.ImportReviewRollbackPlanHash);
            }
            catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or IOException or UnauthorizedAccessException or CryptographicException or System.Text.Json.JsonException)
            {
                // The durable rollback fact is already final. Leave the request;
                // a later cleanup pass uses the receipt-settles-pending marker to
                // discard it without inventing a recovery mutation.
            }
        }
    }

    static void CompleteScopedRollbackReceipt(
        RecentImport receipt,
        ImportReviewScopedRollbackResult result)
    {
        receipt.CommitState = "scoped-rolled-back";
        receipt.ScopedRollbackNeedsReconfirmation = false;
        receipt.ScopedRollbackRestarted = false;
        receipt.ScopedRollbackResultUnavailable = false;
        receipt.ScopedRollbackRemovedTransactions = result.RemovedTransactionCount;
        receipt.ScopedRollbackRemovedBalances = result.RemovedBalanceCount;
        receipt.ScopedRollbackRemovedAccounts = result.RemovedAccountCount;
        receipt.ScopedRollbackRemovedBindings = result.RemovedBindingCount;
        // The result lists are copied into new lists, so the receipt does not share list instances
        // with the rollback result. A null change list becomes empty.
        receipt.ScopedRollbackUnreversibleRecords = result.UnreversibleRecords.ToList();
        receipt.RemovedChangedTransactions = result.RemovedChangedTransactions?.ToList() ?? [];
    }
}
