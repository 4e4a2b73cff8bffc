/*
 * Builds the data for rolling back only the rows that one import still owns, and explains rows
 * that no longer qualify. An ownership check compares the imported copy of a row with the current
 * ledger row by source tag and transfer link, and returns a readable reason or null. A
 * field-by-field diff sorts edits into money or label changes for the review list. The intent
 * builder reads ledger rows, splits, balances and accounts from flat files, keeps only ids that
 * appear once, and records sorted ids together with content fingerprints of each targeted row.
 */
using ZenviVia.FinanceCore;
using Microsoft.Data.Sqlite;
using System;
using System.Linq;

namespace ZenviVia.Services
{
public partial class DataService
{
    /// <summary>
    /// Returns null while the row still belongs to the import. Source and SourceRowIdentity are
    /// compared ordinally, and any difference means the import's tag is gone.
    /// </summary>
    private static string ImportOwnershipChangeReason(
        LedgerTransaction expected,
        LedgerTransaction current)
    {
        if (!string.Equals(expected.Source, current.Source, StringComparison.Ordinal) ||
            !string.Equals(expected.SourceRowIdentity, current.SourceRowIdentity, StringComparison.Ordinal))
            return "This transaction no longer carries this import's tag, so it no longer belongs only to this import.";
        if (!string.Equals(expected.TransferGroupId, current.TransferGroupId, StringComparison.Ordinal))
        {
            // The transfer group differs here. A null group, or one without the "import-transfer-"
            // prefix, means the link was changed outside import pairing. For example, expected
            // "import-transfer-a" and current "import-transfer-b" gives the last message.
            if (current.TransferGroupId == null || !current.TransferGroupId.StartsWith("import-transfer-", StringComparison.Ordinal))
                return "This transaction's transfer link changed after import, so removing it could leave the other side unpaired.";
            return "This transaction was paired with a transfer leg from another import.";
        }
        return null;
    }

    private static ImportReviewChangedTransaction DescribeChangedImportRow(
        LedgerTransaction expected,
        LedgerTransaction current)
    {
        // Money fields are collected apart from labels so they can set the change kind and lead
        // the field list.
        var money = new System.Collections.Generic.List<string>();
        if (expected.Amount != current.Amount) money.Add("amount");
        // Only calendar dates are compared, so a change to the time of day alone is not reported.
        if (expected.Date.Date != current.Date.Date) money.Add("date");
        var labels = new System.Collections.Generic.List<string>();
        // Category id, subcategory and category source together count as one "category" change.
        if (expected.CategoryId != current.CategoryId
            || !string.Equals(expected.Subcategory, current.Subcategory, StringComparison.Ordinal)
            || !string.Equals(expected.CategorySource, current.CategorySource, StringComparison.Ordinal)) labels.Add("category");
        if (!string.Equals(expected.Payee, current.Payee, StringComparison.Ordinal)) labels.Add("payee");
        if (!string.Equals(expected.Description, current.Description, StringComparison.Ordinal)) labels.Add("description");
        if (!string.Equals(expected.Notes, current.Notes, StringComparison.Ordinal)) labels.Add("notes");
        if (!string.Equals(expected.Tags, current.Tags, StringComparison.Ordinal)) labels.Add("tags");
        if (expected.ExcludedFromBudget != current.ExcludedFromBudget
            || expected.ReportExclusionOverride != current.ReportExclusionOverride) labels.Add("report treatment");
        // The account name is reported only when the account id is unchanged, so a move to another
        // account does not add this label.
        if (expected.AccountId == current.AccountId
            && !string.Equals(expected.AccountName, current.AccountName, StringComparison.Ordinal)) labels.Add("account name");
        // The kind is "money" whenever amount or date differs, even if labels changed too. For
        // example, a changed amount and payee gives "money" with "amount, payee". With no
        // differences, the result is "labels" with an empty field list.
        return ChangedImportRow(current, money.Count > 0 ? "money" : "labels", string.Join(", ", money.Concat(labels)));
    }

    /// <summary>
    /// The display name is capped at 512 characters: a longer one keeps its first 511 characters
    /// and gets one ellipsis appended.
    /// </summary>
    private static ImportReviewChangedTransaction ChangedImportRow(
        LedgerTransaction current,
        string changeKind,
        string changedFields) => new()
        {
            TransactionId = current.TransactionId,
            DisplayName = DisplayTransactionForRollback(current) is { Length: > 512 } display
                ? display[..511] + "…" : DisplayTransactionForRollback(current),
            ChangeKind = changeKind,
            ChangedFields = changedFields
        };

    /// <summary>
    /// Returns an empty set when the receipt store file does not exist. Otherwise it keeps receipts
    /// of the current ledger in the four listed states, and duplicate transaction ids collapse in
    /// the set.
    /// </summary>
    private System.Collections.Generic.HashSet<int> ExpenseReceiptLinkedTransactionIdsForRollback()
    {
        if (!DataFileExists(ExpenseReceiptStoreFile))
            return new System.Collections.Generic.HashSet<int>();
        return ReadExpenseReceiptStore().Receipts
            .Where(ExpenseReceiptBelongsToCurrentLedger)
            .Where(r => r.State is "attached" or "pending" or "missing" or "removing")
            .Select(r => r.TransactionId)
            .ToHashSet();
    }

    private ImportReviewScopedRollbackIntent BuildImportReviewScopedRollbackIntent(ImportReviewCommitReceiptSnapshot stored, RollbackEvaluation evaluation)
    {
        // Ids that occur more than once are dropped. Every evaluated id must appear exactly once,
        // because the indexers below throw KeyNotFoundException otherwise.
        var ledgerById = LoadLedgerTransactionsFromFlatFile()
            .GroupBy(row => row.TransactionId)
            .Where(group => group.Count() == 1)
            .ToDictionary(group => group.Key, group => group.Single());
        // Transactions without splits are fingerprinted with an empty split list.
        var splitsByTxId = LoadSplitsByTxId();
        var balancesById = LoadAccountBalancesFromFlatFile()
            .GroupBy(balance => balance.BalanceId)
            .Where(group => group.Count() == 1)
            .ToDictionary(group => group.Key, group => group.Single());
        var accountsById = LoadAccountsFromFlatFile()
            .GroupBy(account => account.AccountId)
            .Where(group => group.Count() == 1)
            .ToDictionary(group => group.Key, group => group.Single());
        // OriginalAccountId comes from the stored receipt, not the current ledger. ToDictionary
        // throws if the receipt lists a transaction id twice.
        var originalAccountByTransactionId = stored.Receipt.Transactions
            .ToDictionary(item => item.TransactionId, item => item.AccountId);
        // Ids are sorted ascending and bindings are ordered ordinally by OperationId, so the same
        // evaluation always yields the same order. ChangedTransactions stays null unless the
        // evaluation includes changed rows.
        return new ImportReviewScopedRollbackIntent
        {
            PackageId = stored.Receipt.PackageId,
            ReceiptHash = stored.StoredContentHash,
            PlanHash = evaluation.Preview.PlanHash,
            PreparedAtUtc = UtcNowToSecond(),
            TransactionIds = evaluation.TransactionIds.OrderBy(id => id).ToList(),
            TransactionIdentities = evaluation.TransactionIds.OrderBy(id => id).Select(id => new ImportReviewRollbackTransactionIdentity
            {
                TransactionId = id,
                ContentFingerprint = TransactionContentFingerprint(ledgerById[id], splitsByTxId.GetValueOrDefault(id, new System.Collections.Generic.List<TransactionSplit>())),
                SourceRowIdentity = ledgerById[id].SourceRowIdentity ?? "",
                OriginalAccountId = originalAccountByTransactionId[id]
            }).ToList(),
            BalanceIds = evaluation.BalanceIds.OrderBy(id => id).ToList(),
            BalanceIdentities = evaluation.BalanceIds.OrderBy(id => id).Select(id => new ImportReviewRollbackBalanceIdentity
            {
                BalanceId = id,
                ContentFingerprint = BalanceContentFingerprint(balancesById[id])
            }).ToList(),
            BindingRemovals = (stored.Receipt.Bindings ?? new System.Collections.Generic.List<ImportReviewCommittedBinding>())
                .Where(binding => evaluation.BindingOperationIds.Contains(binding.OperationId))
                .OrderBy(binding => binding.OperationId, StringComparer.Ordinal)
                .Select(binding =>
                {
                    // Fields of the saved binding are read directly. Fields of the source binding
                    // use null-conditional access, so a missing source binding leaves those values
                    // null.
                    var saved = OfxBindingFor(binding);
                    var source = AccountSourceBindingFor(binding);
                    return new ImportReviewRollbackBinding
                    {
                        BindingId = saved.BindingId,
                        AccountId = saved.AccountId,
                        SourceAccountKey = saved.SourceAccountKey,
                        InstitutionKey = saved.InstitutionKey,
                        SourceKind = source?.SourceKind,
                        SourceIdentityVersion = source?.SourceIdentityVersion,
                        NormalizationVersion = source?.NormalizationVersion,
                        OfficialName = source?.OfficialName,
                        FirstSeenUtc = source?.FirstSeenUtc
                    };
                }).ToList(),
            AccountIds = evaluation.AccountIds.OrderBy(id => id).ToList(),
            AccountIdentities = evaluation.AccountIds.OrderBy(id => id).Select(id => new ImportReviewRollbackAccountIdentity
            {
                AccountId = id,
                ContentFingerprint = AccountFieldsFingerprint(accountsById[id])
            }).ToList(),
            AccountReservations = stored.Receipt.Accounts.Select(account => new ImportReviewRollbackAccountReservation
            {
                OperationId = account.OperationId,
                AccountId = account.AccountId
            }).ToList(),
            UnreversibleRecords = evaluation.Preview.UnreversibleRecords.ToList(),
            ChangedTransactions = evaluation.IncludesChanged ? evaluation.Changed.ToList() : null
        };
    }
    }
}
