/*
 * Builds a rollback plan for a stored import-review receipt without writing anything. It reloads
 * the ledger, balances, splits, receipt and invoice links, source bindings and accounts from their
 * current state. It then judges the receipt's transactions, balances, created bindings and created
 * accounts in that order, because each stage reads what the earlier ones decided. Each item either
 * joins a removable id set or gets a "missing" or "preserve" record. The result pairs those sets
 * with the sorted records and a hash over the whole decision, and `includeChanged` switches to a
 * remove-all mode that also accepts edited rows that stay import-owned.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;

namespace ZenviVia.Services;

/// <summary>
/// All database access goes through this layer. The rest of the app uses models and services;
/// <see cref="BeginImportReviewCommit"/> is the only path that may write ledger rows from a
/// classified receipt package.
/// </summary>
public partial class DataService
{
    /// <summary>
    /// Returns the preview plus the removable id sets. `allowMissingAsRemoved` lets vanished items
    /// count as already removed. `includeChanged` selects the remove-all rules and the separate
    /// plan-hash format.
    /// </summary>
    private DataService.RollbackEvaluation EvaluateImportReviewRollback(
        ImportReviewCommitReceiptSnapshot stored,
        bool allowMissingAsRemoved,
        bool includeChanged = false)
    {
        // Remove-all never treats a missing row as "already gone".
        if (includeChanged && allowMissingAsRemoved)
            throw new InvalidOperationException(
                "Remove-all never treats a missing row as removed.");
        // `stored` holds the receipt; its `StoredContentHash` is carried into the preview and into
        // both plan hashes.
        var receipt = stored.Receipt;
        var ledger = LoadLedgerTransactionsFromFlatFile();
        // Only ids that occur exactly once are kept, so an id duplicated in the flat file looks
        // missing. For example, two rows with id 7 leave 7 out of the map, and the receipt's
        // transaction 7 takes the missing branch below.
        var ledgerById = ledger
            .GroupBy(row => row.TransactionId)
            .Where(group => group.Count() == 1)
            .ToDictionary(group => group.Key, group => group.Single());
        // `balances` keeps every row, duplicates included, because the later-balance check scans
        // the full list rather than the unique-id map.
        var balances = LoadAccountBalancesFromFlatFile();
        // Built the same way as `ledgerById`, so a duplicated balance id is also treated as
        // missing.
        var balancesById = balances
            .GroupBy(balance => balance.BalanceId)
            .Where(group => group.Count() == 1)
            .ToDictionary(group => group.Key, group => group.Single());
        var splitsByTxId = LoadSplitsByTxId();
        var receiptLinkedTransactionIds = ExpenseReceiptLinkedTransactionIdsForRollback();
        var invoiceLinkedTransactionIds = InvoiceLinkedTransactionIds();
        // Every entry in `records` blocks the rollback. The plan is reported as clean only when
        // this list ends up empty.
        var records = new List<ImportReviewRollbackRecord>();
        var removableTransactionIds = new HashSet<int>();
        var changedTransactions = new List<ImportReviewChangedTransaction>();
        // Collects accounts that keep at least one receipt-owned transaction, so the balance stage
        // can keep their reviewed balances visible.
        var accountsWithPreservedState = new HashSet<int>();
        // The branches below are tested in order and the first match wins, so each receipt
        // transaction ends up either removable or with exactly one record.
        foreach (var expected in receipt.Transactions.OrderBy(item => item.TransactionId))
        {
            if (!ledgerById.TryGetValue(expected.TransactionId, out var row))
            {
                // In remove-all mode this branch is never reached, because the guard at the top
                // throws for that flag combination. So every removable transaction id in that mode
                // has a row in `ledgerById`.
                if (allowMissingAsRemoved) removableTransactionIds.Add(expected.TransactionId);
                else
                    records.Add(RollbackRecord("transaction", expected.TransactionId,
                        "Transaction", "missing",
                        includeChanged
                            ? "This transaction is no longer in your ledger, so there is nothing to remove."
                            : "The receipt-owned transaction is no longer present, so full undo cannot prove the reviewed state."));
            }
            else if (receiptLinkedTransactionIds.Contains(row.TransactionId))
            {
                // Links from expense receipts take priority over splits, account moves and invoice
                // links when picking the preserve reason.
                accountsWithPreservedState.Add(expected.AccountId);
                records.Add(RollbackRecord(
                    "transaction",
                    expected.TransactionId,
                    DisplayTransactionForRollback(row),
                    "preserve",
                    "Receipt evidence depends on this transaction. Detach or resolve it before undoing the import."));
            }
            else if (splitsByTxId.TryGetValue(row.TransactionId, out var rowSplits) && rowSplits.Count > 0)
            {
                // Only a non-empty split list preserves the row; an entry with zero splits falls
                // through to the later checks.
                accountsWithPreservedState.Add(expected.AccountId);
                records.Add(RollbackRecord(
                    "transaction",
                    expected.TransactionId,
                    DisplayTransactionForRollback(row),
                    "preserve",
                    "The customer split this transaction into categories after import."));
            }
            else if (includeChanged && row.AccountId != expected.AccountId)
            {
                accountsWithPreservedState.Add(expected.AccountId);
                records.Add(RollbackRecord(
                    "transaction",
                    expected.TransactionId,
                    DisplayTransactionForRollback(row),
                    "preserve",
                    "This transaction was moved to another account after import."));
            }
            else if (invoiceLinkedTransactionIds.Contains(row.TransactionId))
            {
                accountsWithPreservedState.Add(expected.AccountId);
                records.Add(RollbackRecord(
                    "transaction", expected.TransactionId, DisplayTransactionForRollback(row),
                    "preserve",
                    "An invoice payment is matched to this deposit, so it stays with the invoice."));
            }
            else
            {
                // A null result is the legacy path, where the receipt cannot rebuild the reviewed
                // row.
                var receiptRow = MaterializeReceiptTransaction(receipt, expected);
                if (receiptRow == null)
                {
                    // Source is compared ordinally, so a difference in case alone counts as a
                    // different source.
                    var sourceMatch = string.Equals(row.Source, receipt.LedgerSource, StringComparison.Ordinal);
                    // Remove-all never deletes a legacy row. The two checks only choose which
                    // preserve reason is shown.
                    if (includeChanged)
                    {
                        // A changed import identity is reported ahead of a transfer link when both
                        // apply.
                        if (!string.Equals(row.SourceRowIdentity, expected.SourceRowIdentity, StringComparison.Ordinal)
                            || !string.IsNullOrEmpty(row.TransferGroupId))
                        {
                            accountsWithPreservedState.Add(expected.AccountId);
                            records.Add(RollbackRecord(
                                "transaction",
                                expected.TransactionId,
                                DisplayTransactionForRollback(row),
                                "preserve",
                                !string.Equals(row.SourceRowIdentity, expected.SourceRowIdentity, StringComparison.Ordinal)
                                    ? "This legacy receipt-owned transaction no longer carries its original import identity."
                                    : "This legacy receipt cannot prove that the transaction's transfer link belongs only to this import."));
                            // Skips the generic legacy record below, so the row gets one reason
                            // only.
                            continue;
                        }
                        accountsWithPreservedState.Add(expected.AccountId);
                        records.Add(RollbackRecord(
                            "transaction",
                            expected.TransactionId,
                            DisplayTransactionForRollback(row),
                            "preserve",
                            "This older receipt does not record the original amount and date, so this row stays."));
                    }
                    else if (row.ReportExclusionOverride.HasValue)
                    {
                        // Any set report-exclusion override preserves the row, even one that
                        // restores the default treatment, since only `HasValue` is tested.
                        accountsWithPreservedState.Add(expected.AccountId);
                        records.Add(RollbackRecord(
                            "transaction",
                            expected.TransactionId,
                            DisplayTransactionForRollback(row),
                            "preserve",
                            "The customer changed this transaction's report treatment after import."));
                    }
                    else if (sourceMatch)
                        removableTransactionIds.Add(row.TransactionId);
                    else
                    {
                        accountsWithPreservedState.Add(expected.AccountId);
                        records.Add(RollbackRecord("transaction", expected.TransactionId, DisplayTransactionForRollback(row),
                            "preserve", "This legacy receipt-owned transaction no longer carries its original import source."));
                    }
                }
                else if (ReviewedLedgerRowsEqual(receiptRow, row))
                {
                    // The current row equals the row rebuilt from the receipt, so removing it
                    // undoes exactly what the import wrote.
                    removableTransactionIds.Add(row.TransactionId);
                }
                else if (includeChanged && ImportOwnershipChangeReason(receiptRow, row) == null)
                {
                    // Remove-all accepts an edited row as long as no ownership-change reason is
                    // found. It is also listed as changed so the preview can show what the edit
                    // was.
                    removableTransactionIds.Add(row.TransactionId);
                    changedTransactions.Add(DescribeChangedImportRow(receiptRow, row));
                }
                else
                {
                    accountsWithPreservedState.Add(expected.AccountId);
                    // Normal mode singles out a row whose only difference is a transfer group with
                    // the `import-transfer-` prefix, meaning it was paired by another import
                    // rather than edited by hand.
                    var reason = includeChanged
                        ? ImportOwnershipChangeReason(receiptRow, row)
                        : (ReviewedLedgerRowsEqualExceptTransferGroup(receiptRow, row)
                            && row.TransferGroupId?.StartsWith("import-transfer-", StringComparison.Ordinal) == true
                            ? "This transaction was paired with a transfer leg from another import."
                            : "This transaction was edited after import.");
                    records.Add(RollbackRecord("transaction", expected.TransactionId, DisplayTransactionForRollback(row), "preserve", reason));
                }
            }
        }
        var removableBalanceIds = new HashSet<int>();
        // These ids let the later-balance check ignore balances written by this same receipt.
        var balanceReceiptIds = receipt.Balances?.Select(item => item.BalanceId).ToHashSet() ?? [];
        foreach (var expected in (receipt.Balances ?? []).OrderBy(item => item.BalanceId))
        {
            // Looked up in the unique-id map, so a duplicated balance id is handled as missing.
            if (!balancesById.TryGetValue(expected.BalanceId, out var row))
            {
                if (allowMissingAsRemoved) removableBalanceIds.Add(expected.BalanceId);
                else
                    records.Add(RollbackRecord("balance", expected.BalanceId,
                        "Balance snapshot", "missing",
                        "The receipt-written balance is no longer present."));
                continue;
            }
            // The checks are an else-if chain, so `reasons` holds at most one entry.
            var reasons = new List<string>();
            if (!ReviewedBalanceRowsEqual(MaterializeReceiptBalance(expected), row))
                reasons.Add("The receipt-written balance was edited after import.");
            else if (balances.Any(candidate => candidate.AccountId == expected.AccountId
                && candidate.BalanceId > expected.BalanceId
                && !balanceReceiptIds.Contains(candidate.BalanceId)))
                reasons.Add("A later balance exists for this imported account.");
            else if (accountsWithPreservedState.Contains(expected.AccountId))
                reasons.Add("A receipt-owned transaction survives, so its reviewed balance must remain visible.");
            if (reasons.Count == 0)
                removableBalanceIds.Add(expected.BalanceId);
            else
                records.Add(RollbackRecord("balance", expected.BalanceId,
                    $"Balance on {row.AsOfDate:yyyy-MM-dd}", "preserve", string.Join(" ", reasons)));
        }

        // These are the ledger and balances as they would look after removal. The binding and
        // account stages check dependencies against them, not against the current data.
        var remainingLedger = ledger.Where(row => !removableTransactionIds.Contains(row.TransactionId)).ToList();
        var remainingBalances = balances.Where(balance => !removableBalanceIds.Contains(balance.BalanceId)).ToList();
        var ofxBindings = ReadOfxSourceBindings();
        var accountBindings = ReadAccountSourceBindings();
        var currentProvenance = ReadAccountSourceRowProvenance();
        var removableBindingOperationIds = new HashSet<string>(StringComparer.Ordinal);
        // Bindings the receipt reused rather than created are never considered for removal.
        foreach (var expected in (receipt.Bindings ?? [])
            .Where(binding => binding.CreatedByReceipt)
            .OrderBy(binding => binding.OperationId, StringComparer.Ordinal))
        {
            var ofx = OfxBindingFor(expected);
            var account = AccountSourceBindingFor(expected);
            var ofxRows = ofxBindings
                .Where(binding => string.Equals(binding.BindingId, expected.OperationId, StringComparison.Ordinal))
                .ToArray();
            var accountRows = accountBindings
                .Where(binding => string.Equals(binding.BindingId, expected.OperationId, StringComparison.Ordinal))
                .ToArray();
            // The binding counts as missing only when neither the OFX row nor the source-neutral
            // row survives.
            if (ofxRows.Length == 0 && accountRows.Length == 0)
            {
                if (allowMissingAsRemoved) removableBindingOperationIds.Add(expected.OperationId);
                else
                    records.Add(RollbackRecord("binding", expected.OperationId,
                        "OFX/QFX source binding", "missing",
                        "The receipt-created source binding is no longer present."));
                continue;
            }
            var reasons = new List<string>();
            // The OFX binding must exist exactly once and equal the receipt's version. The
            // source-neutral binding is checked only when the receipt derives one.
            if (ofxRows.Length != 1 || ofxRows[0] != ofx)
                reasons.Add("The receipt-created source binding changed after import.");
            else if (account != null && (accountRows.Length != 1 || accountRows[0] != account))
                reasons.Add("The receipt-created source-neutral binding changed after import.");
            else if (currentProvenance
                .Where(row => string.Equals(row.BindingId, expected.OperationId, StringComparison.Ordinal))
                .Any(row => !removableTransactionIds.Contains(row.TransactionId)))
                reasons.Add("Later or preserved rows still depend on this source binding.");
            else if (remainingLedger.Any(row => row.AccountId == expected.AccountId
                && row.SourceRowIdentity?.StartsWith(OfxSourceRowIdentityPrefix, StringComparison.Ordinal) == true
                && !currentProvenance.Any(provenance =>
                    string.Equals(provenance.SourceRowIdentity, row.SourceRowIdentity, StringComparison.Ordinal)
                    && !string.Equals(provenance.BindingId, expected.OperationId, StringComparison.Ordinal))))
                reasons.Add("Unattributed OFX/QFX rows still depend on this source binding.");
            if (reasons.Count == 0)
                removableBindingOperationIds.Add(expected.OperationId);
            else
                records.Add(RollbackRecord("binding", expected.OperationId,
                    "OFX/QFX source binding", "preserve", string.Join(" ", reasons)));
        }

        var accounts = LoadAccountsFromFlatFile();
        var removableAccountIds = new HashSet<int>();
        // These are account ids that bindings surviving the rollback still point to.
        var remainingBindingAccountIds = ofxBindings
            .Where(binding => !removableBindingOperationIds.Contains(binding.BindingId))
            .Select(binding => binding.AccountId)
            .Concat(accountBindings
                .Where(binding => !removableBindingOperationIds.Contains(binding.BindingId))
                .Select(binding => binding.AccountId))
            .ToHashSet();
        // The assessment is skipped when the receipt created no accounts. Otherwise every created
        // account id is passed in, and the loop below indexes the result by those ids.
        var removalAssessments = receipt.Accounts.Count == 0
            ? new Dictionary<int, DataService.AccountRemovalAssessment>()
            : AssessAccountRemovals(receipt.Accounts.Select(item => item.AccountId).ToArray());
        foreach (var expected in receipt.Accounts.OrderBy(item => item.AccountId))
        {
            // `SingleOrDefault` throws if the account file holds the same id twice.
            var account = accounts.SingleOrDefault(item => item.AccountId == expected.AccountId);
            if (account == null)
            {
                if (allowMissingAsRemoved) removableAccountIds.Add(expected.AccountId);
                else
                    records.Add(RollbackRecord("account", expected.AccountId,
                        "Created account", "missing",
                        "The account created by this receipt is no longer present."));
                continue;
            }
            var reasons = new List<string>();
            var assessment = removalAssessments[account.AccountId];
            // Edits are reported first. Dependencies are checked only for an unedited account.
            if (!ReviewedAccountFieldsEqual(expected, account)) reasons.Add("The account created by this receipt was edited after import.");
            else if (remainingLedger.Any(row => row.AccountId == account.AccountId)
                || remainingBalances.Any(balance => balance.AccountId == account.AccountId)
                || remainingBindingAccountIds.Contains(account.AccountId)
                || !AccountForeignDependenciesClear(
                    assessment,
                    account.AccountId,
                    expected.OperationId))
                reasons.Add("The account still holds preserved or later money state.");
            if (reasons.Count == 0)
                removableAccountIds.Add(account.AccountId);
            else
                records.Add(RollbackRecord("account", account.AccountId, account.AccountName, "preserve", string.Join(" ", reasons)));
        }

        // Records are sorted by entity class, then by entity id as an ordinal string. This keeps
        // the record text and the hash stable, but it means id "10" sorts before "9".
        records = records
            .OrderBy(record => record.EntityClass switch { "transaction" => 0, "balance" => 1, "binding" => 2, "account" => 3, _ => 4 })
            .ThenBy(record => record.EntityId, StringComparer.Ordinal)
            .ToList();
        changedTransactions = changedTransactions.OrderBy(item => item.TransactionId).ToList();
        // The remove-all hash adds a content fingerprint of each removed row, including its
        // splits, along with the changed-row details. A later edit to a row picked for removal
        // therefore produces a different hash. The `ledgerById[id]` lookup relies on the guard
        // above, which keeps missing ids out of this mode.
        var planHash = includeChanged
            ? HashCanonical(["import-review-remove-all-plan-v1", stored.StoredContentHash,
                string.Join(",", removableTransactionIds.OrderBy(id => id)
                    .Select(id => id.ToString(CultureInfo.InvariantCulture) + ":"
                        + TransactionContentFingerprint(ledgerById[id],
                            splitsByTxId.GetValueOrDefault(id, [])))),
                string.Join(",", removableBalanceIds.OrderBy(id => id).Select(id => id.ToString(CultureInfo.InvariantCulture))),
                string.Join(",", removableBindingOperationIds.OrderBy(id => id, StringComparer.Ordinal)),
                string.Join(",", removableAccountIds.OrderBy(id => id).Select(id => id.ToString(CultureInfo.InvariantCulture))),
                string.Join("\n", changedTransactions.Select(item => string.Join("|",
                    item.TransactionId.ToString(CultureInfo.InvariantCulture), item.ChangeKind,
                    item.ChangedFields, item.DisplayName))),
                string.Join("\n", records.Select(record => string.Join("|",
                    record.EntityClass, record.EntityId, record.Disposition, record.DisplayName, record.Reason)))])
            : HashCanonical(["import-review-rollback-plan-v1", stored.StoredContentHash,
                string.Join(",", removableTransactionIds.OrderBy(id => id)),
                string.Join(",", removableBalanceIds.OrderBy(id => id)),
                string.Join(",", removableBindingOperationIds.OrderBy(id => id, StringComparer.Ordinal)),
                string.Join(",", removableAccountIds.OrderBy(id => id)),
                string.Join("\n", records.Select(record => string.Join("|",
                    record.EntityClass, record.EntityId, record.Disposition, record.DisplayName, record.Reason)))]);
        // After sorting, this is the reason of the first transaction-level blocker if there is
        // one. It is empty when the plan has no records.
        var firstBlocker = records.FirstOrDefault()?.Reason ?? "";
        // The flag after the plan hash is true only when no missing or preserve record was
        // written. The counts match the sizes of the id sets returned alongside the preview.
        return new DataService.RollbackEvaluation(
            new ImportReviewRollbackPreview(
                receipt.PackageId,
                stored.StoredContentHash,
                planHash,
                records.Count == 0,
                firstBlocker,
                removableTransactionIds.Count,
                removableBalanceIds.Count,
                removableBindingOperationIds.Count,
                removableAccountIds.Count,
                records),
            removableTransactionIds,
            removableBalanceIds,
            removableBindingOperationIds,
            removableAccountIds,
            includeChanged,
            changedTransactions);
    }
}
