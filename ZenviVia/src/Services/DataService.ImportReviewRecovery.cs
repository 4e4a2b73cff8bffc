/*
 * Removes the rows of a committed reviewed import in two phases under the data write lock: it
 * first seals a rollback intent (the plan built from the receipt's evaluation) into a per-package
 * file, then applies it, deletes the commit receipt and records the result on the intent. When an
 * intent file already exists, the code resumes it instead of re-evaluating, or returns the result
 * it already recorded. The two public entry points differ only in includeChanged, and the two
 * query methods read the same intent file.
 */
namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>
    /// Removes the rows of a committed reviewed import that are still as imported (changed rows
    /// stay), resuming a sealed removal plan when one was saved. With acknowledgeScopedRollback the
    /// completed plan is kept until the page acknowledges it (AcknowledgeScopedImportReviewRollback).
    /// </summary>
    public ImportReviewScopedRollbackResult ApplyScopedImportReviewCommitRollback(string packageId,
        string expectedReceiptHash, string expectedPlanHash, bool acknowledgeScopedRollback = false) =>
        ApplySealedImportReviewRollback(packageId, expectedReceiptHash, expectedPlanHash, acknowledgeScopedRollback, includeChanged: false);

    /// <summary>As ApplyScopedImportReviewCommitRollback, also removing the rows changed after the import.</summary>
    public ImportReviewScopedRollbackResult ApplyImportReviewRemoveAllIncludingChanges(string packageId,
        string expectedReceiptHash, string expectedPlanHash, bool acknowledgeScopedRollback = false) =>
        ApplySealedImportReviewRollback(packageId, expectedReceiptHash, expectedPlanHash, acknowledgeScopedRollback, includeChanged: true);

    /// <summary>
    /// retainCompletionReceipt carries acknowledgeScopedRollback; when true, the intent file and
    /// its CompletedResult stay on disk after completion, so CompletedImportReviewRollbackRestart
    /// can still return the result.
    /// </summary>
    private ImportReviewScopedRollbackResult ApplySealedImportReviewRollback(string packageId,
        string expectedReceiptHash, string expectedPlanHash, bool retainCompletionReceipt, bool includeChanged)
    {
        // Arguments are checked before the lock is taken, so a bad id or a hash that is not
        // Sha256HexLength hex characters throws before any file is read.
        ValidatePackageId(packageId);
        RequireHex(expectedReceiptHash, Sha256HexLength, "commit receipt hash");
        RequireHex(expectedPlanHash, Sha256HexLength, "rollback plan hash");
        return WithDataWriteLock(() =>
        {
            ImportReviewScopedRollbackIntent intent;
            string intentFile = ImportReviewRollbackIntentFile(packageId);
            // An existing intent means a plan was already sealed, so it is resumed as saved and
            // the receipt is not evaluated again.
            if (DataFileExists(intentFile))
            {
                intent = LoadImportReviewScopedRollbackIntent(packageId);
                // A sealed intent is resumed only for the receipt and plan hashes the caller's
                // preview was built from.
                if (!HashesEqual(intent.ReceiptHash, expectedReceiptHash) || !HashesEqual(intent.PlanHash, expectedPlanHash))
                    throw new InvalidOperationException("The pending scoped rollback does not match this reviewed preview.");
                // A recorded result means an earlier call finished, so that result is returned and
                // nothing is applied twice.
                var completed = intent.CompletedResult;
                if (completed is not null)
                {
                    if (!retainCompletionReceipt)
                        DeleteDataFile(intentFile);
                    return completed;
                }
            }
            else
            {
                // With no intent yet, the receipt is loaded by its expected hash and must still be
                // committed.
                var receipt = LoadImportReviewCommitReceiptCore(packageId, expectedReceiptHash);
                if (receipt.Receipt.CommitState != "committed")
                    throw new InvalidOperationException("Only a committed import can be rolled back.");
                var evaluation = EvaluateImportReviewRollback(receipt, false, includeChanged);
                // The freshly evaluated plan must hash to the one the page showed, so rows that
                // changed since the page loaded are not removed unreviewed.
                if (!HashesEqual(evaluation.Preview.PlanHash, expectedPlanHash))
                    throw new InvalidOperationException(includeChanged
                        ? "This import changed after this page loaded, so nothing was removed. Review the rows listed now, then confirm again."
                        : "The rollback preview changed. Review the current preserved records before continuing.");
                // Remove-all is refused when no row changed, and the scoped path is refused while
                // full undo is possible.
                if (includeChanged)
                {
                    if (evaluation.Changed.Count == 0)
                        throw new InvalidOperationException("No row from this import was changed after import, so nothing was removed. Use Review undo instead.");
                }
                else if (evaluation.Preview.CanFullUndo)
                {
                    throw new InvalidOperationException("Full undo is still safe. Use full undo instead of leaving a partial receipt history.");
                }
                ImportReviewRollbackCheckpoint?.Invoke("before-rollback-intent");
                intent = BuildImportReviewScopedRollbackIntent(receipt, evaluation);
                // The intent is saved before any row is removed, so an interruption after this
                // point resumes the same plan through the branch above.
                SaveImportReviewScopedRollbackIntent(intent);
                ImportReviewRollbackCheckpoint?.Invoke("after-rollback-intent");
            }

            var outcome = ApplyImportReviewRollbackIntent(intent);
            ImportReviewRollbackCheckpoint?.Invoke("after-rollback-files");
            // The receipt may already be gone from an earlier interrupted run, so it counts as
            // removed (1, else 0) only when the file existed.
            var receiptRemoved = DataFileExists(ImportReviewCommitReceiptFile(packageId));
            if (receiptRemoved)
                DeleteDataFile(ImportReviewCommitReceiptFile(packageId));
            ImportReviewRollbackCheckpoint?.Invoke("after-rollback-receipt");

            // The first value is true when any of the four removal counts is above zero; for
            // example, 3 transactions and nothing else gives true.
            var result = new ImportReviewScopedRollbackResult(
                outcome.TransactionsRemoved + outcome.BalancesRemoved + outcome.BindingsRemoved + outcome.AccountsRemoved > 0,
                outcome.TransactionsRemoved, outcome.BalancesRemoved, outcome.BindingsRemoved, outcome.AccountsRemoved,
                receiptRemoved ? 1 : 0, outcome.UnreversibleRecords.Count, "", "", "")
            {
                UnreversibleRecords = outcome.UnreversibleRecords.ToList(),
                RemovedChangedTransactions = intent.ChangedTransactions?
                    .Where(item => outcome.ConfirmedTransactionIds.Contains(item.TransactionId))
                    .ToList()
            };
            // The result is saved on the intent before the file is deleted, so a crash in between
            // makes the next call return this result instead of applying again.
            intent.CompletedResult = result;
            SaveImportReviewScopedRollbackIntent(intent);
            ImportReviewRollbackCheckpoint?.Invoke("after-rollback-completion");
            if (!retainCompletionReceipt)
                DeleteDataFile(intentFile);
            return result;
        });
    }

    /// <summary>The recorded result of a restarted removal of this receipt that has already
    /// completed, or null while it has not (or was acknowledged).</summary>
    public ImportReviewScopedRollbackResult? CompletedImportReviewRollbackRestart(string packageId, string expectedReceiptHash)
    {
        ValidatePackageId(packageId);
        RequireHex(expectedReceiptHash, Sha256HexLength, "commit receipt hash");
        return WithDataWriteLock(() =>
        {
            if (!DataFileExists(ImportReviewRollbackIntentFile(packageId)))
                return null;
            var intent = LoadImportReviewScopedRollbackIntent(packageId);
            // A result recorded under a different receipt hash is reported as null.
            return HashesEqual(intent.ReceiptHash, expectedReceiptHash) ? intent.CompletedResult : null;
        });
    }

    /// <summary>True when no removal plan was sealed for this receipt and the receipt, still
    /// committed, now evaluates to a plan other than the expected one.</summary>
    public bool UnsealedImportReviewRollbackPlanChanged(string packageId, string expectedReceiptHash,
        string expectedPlanHash, bool includeChanged)
    {
        ValidatePackageId(packageId);
        RequireHex(expectedReceiptHash, Sha256HexLength, "commit receipt hash");
        return WithDataWriteLock(() =>
        {
            // Once a plan is sealed it is resumed as saved, so drift in the live evaluation no
            // longer counts and the answer is false.
            if (DataFileExists(ImportReviewRollbackIntentFile(packageId)))
                return false;
            var receipt = LoadImportReviewCommitReceiptCore(packageId, expectedReceiptHash);
            // A receipt that is no longer committed also gives false.
            return receipt.Receipt.CommitState == "committed"
                && !HashesEqual(EvaluateImportReviewRollback(receipt, false, includeChanged).Preview.PlanHash, expectedPlanHash);
        });
    }
}
