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
/// One planned write recorded in a commit receipt; DestinationKey is null when the write has no
/// destination.
/// </summary>
public sealed record ImportReviewCommittedMutation(
    string OperationId,
    string EntityClass,
    string EntityKey,
    string? DestinationKey);

/// <summary>
/// An account created by a committed import, kept so that retiring the receipt can complete that
/// account's reservation.
/// </summary>
public sealed record ImportReviewCommittedAccount(
    string OperationId,
    string AccountId,
    string Name,
    string Currency,
    string AccountType);


/// <summary>
/// Counts shown before a scoped rollback; ChangedSinceCommitCount holds records edited after the
/// commit, which a scoped rollback leaves in place.
/// </summary>
public sealed record ImportReviewRollbackPreview(
    string PackageId,
    string ReceiptHash,
    string PlanHash,
    int RemovableTransactionCount,
    int RemovableBalanceCount,
    int RemovableBindingCount,
    int RemovableAccountCount,
    int UnreversibleRecords,
    int ChangedSinceCommitCount);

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
    string UnrelatedData);

/// <summary>
/// Persisted while a rollback runs. CompletedResult stays null until the rollback finishes, and
/// only a completed intent can be acknowledged and deleted.
/// </summary>
internal sealed record ImportReviewScopedRollbackIntent(
    string PackageId,
    string ReceiptHash,
    string PlanHash,
    ImportReviewScopedRollbackResult? CompletedResult = null);

/// <summary>
/// Preview for removing everything an import wrote, including records changed since the commit;
/// ChangedTransactionsIncluded counts those edits.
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
/// Mutable tally filled while a rollback is evaluated; Changed and the Changed counters mark
/// records edited after the commit.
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
/// Pairs a loaded package with the connection it was read through; both are required and are never
/// null.
/// </summary>
public sealed class ImportReviewPackageSnapshot
{
    public ImportReviewPackageSnapshot(
        ImportReviewPackage package,
        SqliteConnection connection)
    {
        Package = package ?? throw new ArgumentNullException(nameof(package));
        Connection = connection ??
            throw new ArgumentNullException(nameof(connection));
    }

    public ImportReviewPackage Package { get; }
    public SqliteConnection Connection { get; }
}
/// <summary>
/// Summary of one stored receipt. When IsReadable is false, only PackageId and StoredContentHash
/// can be relied on.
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

/// <summary>
/// Storage figures with their fixed limits. DamagedReceipts is sorted by package id.
/// </summary>
public sealed record ImportReviewCommitReceiptStorageStatus(
    int ReceiptCount,
    int ReceiptCountLimit,
    long LiveReceiptBytes,
    long ReceiptByteLimit,
    int RetireBatchSize,
    long AccountIndexRecordCount,
    IReadOnlyList<ImportReviewCommitReceiptSummary> DamagedReceipts,
    int RetirableReceiptCount);
}
