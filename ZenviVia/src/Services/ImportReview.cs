/*
 * Declares the data shapes used by the import-review commit and rollback flow: committed mutation
 * entries, rollback results and previews, receipt summaries and locators, per-record rollback
 * outcomes and transaction identities. ImportReviewRollbackMemory, ImportReviewRollbackRecord and
 * ImportReviewRollbackTransactionIdentity expose settable properties. The remaining types are
 * positional records with value equality and read-only members, apart from the init-only lists on
 * the rollback result.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZenviVia.FinanceCore;
using Microsoft.Data.Sqlite;

namespace ZenviVia.Services
{
/// <summary>
/// One committed write keyed by its operation id, with an entity class and key. DestinationKey is
/// nullable for writes that name no destination.
/// </summary>
public sealed record ImportReviewCommittedMutation(
    string OperationId,
    string EntityClass,
    string EntityKey,
    string? DestinationKey);

/// <summary>
/// Reports per-class removal counts, a residual count and three descriptive strings for one scoped
/// rollback. UnreversibleRecords starts empty unless set through init.
/// </summary>
public sealed record ImportReviewScopedRollbackResult(
    bool Changed,
    int RemovedTransactionCount,
    int RemovedBalanceCount,
    int RemovedBindingCount,
    int RemovedAccountCount,
    int RemovedCommittedFileCount,
    int ResidualCount,
    string RemovePreview,
    string DoNotImport,
    string UnrelatedData)
{
    /// <summary>Records the rollback left in place, each with its reason.</summary>
    public List<ImportReviewRollbackRecord> UnreversibleRecords { get; init; } = [];
    /// <summary>Set exactly when the rollback intent carried changed transactions.</summary>
    public List<ImportReviewChangedTransaction>? RemovedChangedTransactions { get; init; }
}

/// <summary>
/// Counts what a remove-all would touch. ChangedTransactionsIncluded reports changed transactions
/// apart from the imported total.
/// </summary>
public sealed record ImportReviewRemoveAllPreview(
    string PackageId,
    string ReceiptHash,
    string PlanHash,
    int ImportedTransactionCount,
    int ChangedTransactionsIncluded,
    int ImportedBalanceCount,
    int ImportedBindingCount,
    int ImportedAccountCount,
    int UnreversibleRecords);

/// <summary>
/// Mutable tally that keeps separate changed and absent counters for accounts, bindings, balances
/// and transactions, plus a count of committed files.
/// </summary>
internal sealed class ImportReviewRollbackMemory
{
    public bool Changed { get; set; }
    public int ChangedBalances { get; set; }
    public int ChangedTransactions { get; set; }
    public int ChangedBindings { get; set; }
    public int ChangedAccounts { get; set; }
    public int AbsentBalances { get; set; }
    public int AbsentTransactions { get; set; }
    public int AbsentBindings { get; set; }
    public int AbsentAccounts { get; set; }
    public int CommittedFileCount { get; set; }
}

internal sealed record ImportReviewPackageSummaryLocator(
    string PackageId,
    string SchemaId,
    string ApplicationVersion,
    long FormatVersion,
    DateTime CreatedAtUtc,
    string StagedSourceFingerprint);
/// <summary>
/// Nullable state, timestamps and hash let one summary shape describe receipts whose content could
/// not be read as well as readable ones.
/// </summary>
public sealed record ImportReviewCommitReceiptSummary(
    string PackageId,
    bool IsReadable,
    string? CommitState,
    DateTime? PreparedAtUtc,
    DateTime? CommittedAtUtc,
    int CommittedMutationCount,
    string? StoredContentHash);

internal sealed record ImportReviewCommitReceiptLocator(
    string PackageId,
    string PlanHash,
    string CommitState);

public sealed record ImportReviewCommitReceiptSnapshot(
    ImportReviewCommitReceipt Receipt,
    string? StoredContentHash);


public sealed record ImportReviewRollbackRecord
{
    public string EntityClass { get; set; } = "";
    public string EntityId { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Disposition { get; set; } = "";
    public string Reason { get; set; } = "";
}
/// <summary>
/// Identifies one transaction for rollback by numeric id together with its content fingerprint and
/// source row identity.
/// </summary>
public sealed record ImportReviewRollbackTransactionIdentity
{
    public int TransactionId { get; set; }
    public string ContentFingerprint { get; set; } = "";
    public string SourceRowIdentity { get; set; } = "";
    /// <summary>
    /// OriginalAccountId is omitted from written JSON when null rather than written as null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? OriginalAccountId { get; set; }
}
}
