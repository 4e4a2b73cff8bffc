/*
 * Applies import-review rollbacks to the flat data files: a scoped rollback that removes only
 * records still matching their sealed fingerprints, a full rollback that removes whatever an
 * earlier evaluation selected, and the saving of a sealed scoped intent. The scoped path runs in a
 * fixed order: ledger transactions, source-row provenance, balances, source bindings, then
 * accounts. Each later step judges dependencies against what the earlier steps left behind.
 * Records that changed or still have dependents are kept and reported as preserved, while records
 * already absent count as rolled back. The receipt-dependency helper tells the balance step which
 * accounts must keep their balances.
 */
using System;
using System.Buffers;
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.IO;
using System.Data;
using System.Linq;
using System.Text;
using Microsoft.Data.Sqlite;
using System.Security.Principal;
using System.Security.Cryptography.X509Certificates;
using System.ComponentModel.DataAnnotations;
using System.Runtime.ExceptionServices;
using System.Collections.Concurrent;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Runtime.Serialization.Json;
using ZenviVia.FinanceCore;
using ZenviVia.Services;
using ZenviVia.Core;

namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>
    /// Returns an outcome whose counts cover records removed now plus records that were already
    /// gone. Any changed or still-linked record becomes a preserved record with a reason instead of
    /// making the whole rollback fail. Only an unexpected state of a source binding, or an
    /// unverifiable receipt dependency, throws.
    /// </summary>
    private ImportReviewRollbackApplyOutcome ApplyImportReviewRollbackIntent(ImportReviewScopedRollbackIntent intent)
    {
        // ToDictionary throws on a repeated transaction id, so the intent must list each identity
        // once.
        var identitiesById = intent.TransactionIdentities.ToDictionary(item => item.TransactionId, item => item.ContentFingerprint);
        var ledger = LoadLedgerTransactionsFromFlatFile();
        var ledgerIds = ledger.Select(row => row.TransactionId).ToHashSet();
        // Splits are loaded once, and a transaction without splits is fingerprinted with an empty
        // list, so the compared hash covers a row together with its splits.
        var splitsForFingerprint = LoadSplitsByTxId();
        var invoiceLinkedTransactionIds = InvoiceLinkedTransactionIds();
        var receiptLinkedTransactionIds = ExpenseReceiptLinkedTransactionIdsForRollback();
        // A row is deleted only if it is sealed, is not linked to an invoice or an expense
        // receipt, and its current content hash equals the sealed one.
        var exactTransactionIds = ledger
            .Where(row => identitiesById.TryGetValue(row.TransactionId, out var expected)
                          && !invoiceLinkedTransactionIds.Contains(row.TransactionId)
                          && !receiptLinkedTransactionIds.Contains(row.TransactionId)
                          && HashesEqual(expected, TransactionContentFingerprint(row, splitsForFingerprint.GetValueOrDefault(row.TransactionId, new List<TransactionSplit>()))))
            .Select(row => row.TransactionId)
            .ToHashSet();
        // Example: sealed ids {1,2,3}, where 1 matches, 2 has changed and 3 is no longer in the
        // ledger, give exact {1} and present {1,3}, so 2 is reported as preserved.
        var presentTransactionIds = intent.TransactionIds.Where(id => exactTransactionIds.Contains(id) || !ledgerIds.Contains(id)).ToHashSet();
        // This is computed from the ledger as it will look after removal and before any write, so
        // only surviving transactions protect their accounts' balances, and a failed check here
        // aborts before anything changes.
        var survivingReceiptAccountIds = SurvivingReceiptAccountIdsForRollback(
            intent,
            ledger.Where(row => !exactTransactionIds.Contains(row.TransactionId)).ToList());
        // When nothing matches, the ledger file is not rewritten at all.
        if (exactTransactionIds.Count > 0)
        {
            WriteWorkbenchLedger(ledger.Where(row => !exactTransactionIds.Contains(row.TransactionId)));
        }
        // The checkpoint delegate, when set, is called with a stage label after each stage's
        // writes.
        ImportReviewRollbackCheckpoint?.Invoke("after-rollback-ledger");

        // Maps each surviving transaction id to its current source identity, with null becoming an
        // empty string. Ids that appear more than once are left out of the map.
        var sourceToTransactionForProvenance = ledger
            .Where(row => !exactTransactionIds.Contains(row.TransactionId))
            .GroupBy(row => row.TransactionId)
            .Where(group => group.Count() == 1)
            .ToDictionary(group => group.Key, group => group.Single().SourceRowIdentity ?? "");
        // A sealed source identity is released when its transaction was removed, appears more than
        // once, or now carries a different identity. This query stays lazy until the removal call
        // enumerates it.
        var removedSourceIdentities = intent.TransactionIdentities
            .Where(item => !sourceToTransactionForProvenance.TryGetValue(item.TransactionId, out var currentSource)
                           || !string.Equals(currentSource, item.SourceRowIdentity, StringComparison.Ordinal))
            .Select(item => item.SourceRowIdentity);
        RemoveAccountSourceRowProvenanceBySourceRowIdentity(removedSourceIdentities);
        ImportReviewRollbackCheckpoint?.Invoke("after-rollback-source-provenance");

        var balanceFingerprints = intent.BalanceIdentities.ToDictionary(item => item.BalanceId, item => item.ContentFingerprint);
        var balances = LoadAccountBalancesFromFlatFile();
        var balanceIds = balances.Select(balance => balance.BalanceId).ToHashSet();
        // A balance is removable only if its fingerprint matches and its account is not one that a
        // surviving receipt-dependent transaction still needs.
        var exactBalanceIds = balances
            .Where(balance => balanceFingerprints.TryGetValue(balance.BalanceId, out var expected)
                              && !survivingReceiptAccountIds.Contains(balance.AccountId)
                              && HashesEqual(expected, BalanceContentFingerprint(balance)))
            .Select(balance => balance.BalanceId)
            .ToHashSet();
        var presentBalanceIds = intent.BalanceIds.Where(id => exactBalanceIds.Contains(id) || !balanceIds.Contains(id)).ToHashSet();
        if (exactBalanceIds.Count > 0)
        {
            // The whole file is rewritten with a header from the rows that remain.
            WriteDataText("account_balances.csv", AccountBalanceAppendText(
                balances.Where(balance => !exactBalanceIds.Contains(balance.BalanceId)).ToList(),
                header: true));
        }
        ImportReviewRollbackCheckpoint?.Invoke("after-rollback-balances");

        var preservedRecords = new List<ImportReviewRollbackRecord>();
        var removedSourceBindingCount = 0;
        // Rebuilt from the pre-removal ledger minus the exact ids, which matches what was just
        // written.
        var remainingTransactions = ledger.Where(row => !exactTransactionIds.Contains(row.TransactionId)).ToList();
        // Read after the provenance removal, so it reflects that step.
        var remainingProvenance = ReadAccountSourceRowProvenance();
        foreach (var binding in intent.BindingRemovals)
        {
            var expected = new OfxSourceBinding(binding.BindingId, binding.AccountId, binding.SourceAccountKey, binding.InstitutionKey);
            // Bindings are re-read on every pass, so removals made in earlier passes are seen.
            var exactCurrentBindings = ReadOfxSourceBindings()
                .Where(candidate => string.Equals(candidate.BindingId, expected.BindingId, StringComparison.Ordinal))
                .ToList();
            var genericCurrentBindings = ReadAccountSourceBindings()
                .Where(candidate => string.Equals(candidate.BindingId, binding.BindingId, StringComparison.Ordinal))
                .ToList();
            // The dependency check runs only while some binding with this id still exists. If
            // neither store has one, the binding counts as removed.
            if (exactCurrentBindings.Count > 0 || genericCurrentBindings.Count > 0)
            {
                // A dependency remains if surviving provenance references this binding, or a
                // surviving transaction on the binding's account has an OFX-prefixed source
                // identity that no provenance row assigns to another binding. For example, such a
                // transaction with no provenance at all keeps the binding alive.
                var dependencyRemains = remainingProvenance.Any(row => string.Equals(row.BindingId, binding.BindingId, StringComparison.Ordinal))
                    || remainingTransactions.Any(row => row.AccountId == binding.AccountId
                                                        && row.SourceRowIdentity?.StartsWith(OfxSourceRowIdentityPrefix, StringComparison.Ordinal) == true
                                                        && !remainingProvenance.Any(provenance => string.Equals(provenance.SourceRowIdentity, row.SourceRowIdentity, StringComparison.Ordinal)
                                                                                                  && !string.Equals(provenance.BindingId, binding.BindingId, StringComparison.Ordinal)));
                if (dependencyRemains)
                {
                    preservedRecords.Add(RollbackRecord(
                        "binding",
                        binding.BindingId,
                        "OFX/QFX source binding",
                        "preserve",
                        "Later or preserved rows still depend on this source binding, so it was left untouched."));
                    // Preserved bindings are not added to the removed-binding count.
                    continue;
                }
            }
            // There must be exactly one OFX binding with this id, equal to the sealed one, and its
            // removal must report success. When this throws, the ledger, provenance and balance
            // writes above have already been made.
            if (exactCurrentBindings.Count > 0
                && (exactCurrentBindings.Count != 1
                    || exactCurrentBindings[0] != expected
                    || !RemoveExactOfxSourceBindingCore(expected)))
            {
                throw new InvalidOperationException("A source binding changed after rollback was reviewed. The sealed rollback intent was preserved.");
            }
            // A null result means no generic binding is checked. Generic bindings are read afresh
            // here, after the OFX removal.
            var expectedGeneric = AccountSourceBindingFor(binding);
            if (expectedGeneric is not null)
            {
                var genericCurrent = ReadAccountSourceBindings()
                    .Where(candidate => string.Equals(candidate.BindingId, expectedGeneric.BindingId, StringComparison.Ordinal))
                    .ToList();
                if (genericCurrent.Count > 0
                    && (genericCurrent.Count != 1
                        || genericCurrent[0] != expectedGeneric
                        || !RemoveExactAccountSourceBindingCore(expectedGeneric)))
                {
                    throw new InvalidOperationException("An account source binding changed after rollback was reviewed. The sealed rollback intent was preserved.");
                }
            }
            // Counts every binding handled on this path, including ones that were already absent
            // from both stores.
            removedSourceBindingCount++;
        }
        ImportReviewRollbackCheckpoint?.Invoke("after-rollback-bindings");

        var sealedAccountIds = intent.AccountIds.ToHashSet();
        var accountFingerprints = intent.AccountIdentities.ToDictionary(item => item.AccountId, item => item.ContentFingerprint);
        // Only the first reservation per account feeds the dependency check, but every reservation
        // is completed further down.
        var ownReservationOperationIds = intent.AccountReservations
            .GroupBy(reservation => reservation.AccountId)
            .ToDictionary(group => group.Key, group => group.First().OperationId);
        var accounts = LoadAccountsFromFlatFile();
        var presentAccountIds = accounts.Select(account => account.AccountId).ToHashSet();
        var stillPresentCandidates = sealedAccountIds.Where(presentAccountIds.Contains).ToHashSet();
        // The assessment is skipped when no sealed account is still present.
        var candidateAssessments = stillPresentCandidates.Count == 0
            ? new Dictionary<int, AccountRemovalAssessment>()
            : AssessAccountRemovals(stillPresentCandidates);
        // An account is removed only if its fields still match and the assessment, taken after the
        // removals above, reports no transactions, balance rows, source bindings or OFX bindings.
        // Its foreign dependencies must also be clear, checked with its own reservation operation
        // id or an empty string.
        var exactAccountIds = accounts
            .Where(account => stillPresentCandidates.Contains(account.AccountId)
                              && accountFingerprints.TryGetValue(account.AccountId, out var expected)
                              && HashesEqual(expected, AccountFieldsFingerprint(account))
                              && candidateAssessments[account.AccountId].Transactions == 0
                              && candidateAssessments[account.AccountId].BalanceRows == 0
                              && candidateAssessments[account.AccountId].SourceBindings == 0
                              && candidateAssessments[account.AccountId].OfxBindings == 0
                              && AccountForeignDependenciesClear(
                                    candidateAssessments[account.AccountId],
                                    account.AccountId,
                                    ownReservationOperationIds.GetValueOrDefault(account.AccountId, "")))
            .Select(account => account.AccountId)
            .ToHashSet();
        // This uses the same rule as transactions: removed now, or already absent from the
        // accounts file.
        var presentAccountSet = sealedAccountIds.Where(id => exactAccountIds.Contains(id) || !presentAccountIds.Contains(id)).ToHashSet();
        if (exactAccountIds.Count > 0)
        {
            RewriteAccountsCsv(accounts.Where(account => !exactAccountIds.Contains(account.AccountId)).ToList());
        }
        // Every sealed reservation is completed, whether or not its account was removed.
        foreach (var reservation in intent.AccountReservations)
        {
            CompleteImportAccountReservation(reservation.OperationId, reservation.AccountId);
        }

        // The order is the intent's unreversible records, then preserved bindings, then
        // transactions, balances and accounts.
        var allPreservedRecords = intent.UnreversibleRecords.ToList();
        allPreservedRecords.AddRange(preservedRecords);
        foreach (var missing in intent.TransactionIds.Except(presentTransactionIds))
        {
            // Invoice-linked rows get the invoice reason. Every other cause, including a receipt
            // link or changed content, gets the generic reason.
            var reason = invoiceLinkedTransactionIds.Contains(missing)
                ? "An invoice payment is now matched to this deposit, so it stays with the invoice."
                : "The current transaction differs from the reviewed record and was left untouched.";
            allPreservedRecords.Add(RollbackRecord("transaction", missing, $"Transaction {missing}", "preserve", reason));
        }
        foreach (var missing in intent.BalanceIds.Except(presentBalanceIds))
        {
            // The receipt reason applies only if the balance is still in the file and its account
            // is in the surviving receipt set.
            var reason = balances.Any(balance => balance.BalanceId == missing && survivingReceiptAccountIds.Contains(balance.AccountId))
                ? "A receipt-owned transaction survives, so its reviewed balance must remain visible."
                : "The current balance differs from the reviewed snapshot and was left untouched.";
            allPreservedRecords.Add(RollbackRecord("balance", missing, $"Balance {missing}", "preserve", reason));
        }
        foreach (var missing in intent.AccountIds.Except(presentAccountSet))
        {
            allPreservedRecords.Add(RollbackRecord("account", missing, $"Account {missing}", "preserve", "The account changed or has other records depending on it and was left untouched."));
        }
        // Counts come from the present sets, so they include records that were already missing
        // before this run.
        return new ImportReviewRollbackApplyOutcome(
            presentTransactionIds.Count,
            presentBalanceIds.Count,
            removedSourceBindingCount,
            presentAccountSet.Count,
            allPreservedRecords,
            presentTransactionIds);
    }

    /// <summary>
    /// Collects the accounts whose balances must stay because sealed transactions survive the
    /// rollback. Each surviving transaction protects its current account, and one whose source
    /// identity is unchanged also protects its original account, taken from the intent, the commit
    /// receipt, or all sealed balances.
    /// </summary>
    private HashSet<int> SurvivingReceiptAccountIdsForRollback(
        ImportReviewScopedRollbackIntent intent,
        IReadOnlyList<LedgerTransaction> remainingLedger)
    {
        // Throws on a repeated transaction id in the intent.
        var identities = intent.TransactionIdentities.ToDictionary(item => item.TransactionId);
        var remainingOwnedRows = remainingLedger
            .Where(row => identities.ContainsKey(row.TransactionId))
            .ToList();
        var survivingAccountIds = remainingOwnedRows.Select(row => row.AccountId).ToHashSet();
        var needsOriginalAccountFallback = new List<ImportReviewRollbackTransactionIdentity>();
        foreach (var row in remainingOwnedRows)
        {
            var identity = identities[row.TransactionId];
            // When the source identity has changed, only the current account is protected, not the
            // original one.
            if (!string.Equals(row.SourceRowIdentity, identity.SourceRowIdentity, StringComparison.Ordinal))
            {
                continue;
            }
            // The sealed original account is used when it was recorded. Otherwise the identity
            // waits for the fallback below.
            if (identity.OriginalAccountId is int originalAccountId)
            {
                survivingAccountIds.Add(originalAccountId);
            }
            else
            {
                needsOriginalAccountFallback.Add(identity);
            }
        }
        if (needsOriginalAccountFallback.Count == 0)
        {
            return survivingAccountIds;
        }
        if (DataFileExists(ImportReviewCommitReceiptFile(intent.PackageId)))
        {
            // The commit receipt is loaded using the intent's receipt hash.
            var commitTransactions = LoadImportReviewCommitReceiptCore(intent.PackageId, intent.ReceiptHash)
                .Receipt.Transactions
                .ToDictionary(item => item.TransactionId);
            foreach (var identity in needsOriginalAccountFallback)
            {
                // A missing committed transaction, or one with a different source identity,
                // throws. Because the caller runs this before its first write, nothing has changed
                // yet.
                if (!commitTransactions.TryGetValue(identity.TransactionId, out var committed)
                    || !string.Equals(committed.SourceRowIdentity, identity.SourceRowIdentity, StringComparison.Ordinal))
                {
                    throw new InvalidDataException("The sealed rollback's original account dependency could not be verified.");
                }
                survivingAccountIds.Add(committed.AccountId);
            }
            return survivingAccountIds;
        }

        // Without a commit receipt, every account of a sealed balance row is
        // treated as a surviving receipt dependency.
        var sealedBalanceIds = intent.BalanceIds.ToHashSet();
        survivingAccountIds.UnionWith(LoadAccountBalancesFromFlatFile()
            .Where(balance => sealedBalanceIds.Contains(balance.BalanceId))
            .Select(balance => balance.AccountId));
        return survivingAccountIds;
    }

    /// <summary>
    /// Removes exactly what the evaluation selected, with no fingerprint checks. Ledger, balance
    /// and account files are rewritten only when at least one selected row is present.
    /// </summary>
    private void ApplyFullImportReviewRollback(ImportReviewCommitReceipt receipt, RollbackEvaluation evaluation)
    {
        var ledger = LoadLedgerTransactionsFromFlatFile();
        if (ledger.Any(row => evaluation.TransactionIds.Contains(row.TransactionId)))
        {
            WriteWorkbenchLedger(ledger.Where(row => !evaluation.TransactionIds.Contains(row.TransactionId)));
        }
        // Provenance removal runs even when no ledger row matched.
        RemoveAccountSourceRowProvenanceCore(evaluation.TransactionIds);

        var balances = LoadAccountBalancesFromFlatFile();
        if (balances.Any(balance => evaluation.BalanceIds.Contains(balance.BalanceId)))
        {
            WriteDataText("account_balances.csv", AccountBalanceAppendText(
                balances.Where(balance => !evaluation.BalanceIds.Contains(balance.BalanceId)).ToList(),
                header: true));
        }

        // A null binding list counts as empty. Bindings the evaluation did not select are skipped,
        // and the removal results are not inspected.
        foreach (var committedBinding in receipt.Bindings ?? new List<ImportReviewCommittedBinding>())
        {
            if (!evaluation.BindingOperationIds.Contains(committedBinding.OperationId)) continue;
            RemoveExactOfxSourceBindingCore(OfxBindingFor(committedBinding));
            var sourceBinding = AccountSourceBindingFor(committedBinding);
            if (sourceBinding is not null)
            {
                RemoveExactAccountSourceBindingCore(sourceBinding);
            }
        }

        var accounts = LoadAccountsFromFlatFile();
        if (accounts.Any(account => evaluation.AccountIds.Contains(account.AccountId)))
        {
            RewriteAccountsCsv(accounts.Where(account => !evaluation.AccountIds.Contains(account.AccountId)).ToList());
        }
        // Completes the reservation of every committed account, including accounts that were not
        // removed.
        foreach (var committedAccount in receipt.Accounts)
        {
            CompleteImportAccountReservation(committedAccount.OperationId, committedAccount.AccountId);
        }
    }

    /// <summary>
    /// Validates the intent and then wraps it in an envelope carrying a hash of the intent's own
    /// JSON. The envelope is written only if it fits the size bound.
    /// </summary>
    private void SaveImportReviewScopedRollbackIntent(ImportReviewScopedRollbackIntent intent)
    {
        ValidateImportReviewScopedRollbackIntent(intent);
        // The hash covers the intent serialized alone with the source-generated context, not the
        // envelope.
        var intentPayload = JsonSerializer.Serialize(intent, ImportReviewPackageJsonContext.Default.ImportReviewScopedRollbackIntent);
        var envelope = new ImportReviewScopedRollbackIntentEnvelope
        {
            IntentHash = ComputePackageJsonHash(intentPayload),
            Intent = intent
        };
        var payload = JsonSerializer.Serialize(envelope, ImportReviewPackageJsonContext.Default.ImportReviewScopedRollbackIntentEnvelope);
        // The bound is measured in UTF-8 bytes of the envelope: 8 * 1024 * 1024 = 8,388,608. An
        // oversized payload throws before anything is written.
        if (Encoding.UTF8.GetByteCount(payload) > 8 * 1024 * 1024)
        {
            throw new InvalidDataException("The scoped rollback intent exceeds its bounded size.");
        }
        WriteDataText(ImportReviewRollbackIntentFile(intent.PackageId), payload);
    }
}
