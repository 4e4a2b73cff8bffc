/*
 * Declares private nested types that carry import-review data inside DataService: candidate rows
 * with their category evidence, package build and serialization results, and rollback evaluation
 * and outcome. It also declares a disposable scope that restores a receipt count limit field used
 * for tests.
 */
using ZenviVia.FinanceCore;

namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>
    /// Each row ties a staged source account and source row key to its ledger transaction; the last
    /// four fields repeat the shape of ReviewedCategoryEvidence.
    /// </summary>
    private sealed record CoordinatorCandidateRow(
        string StagedSourceAccountRef,
        string SourceRowKey,
        string? PackageSourceAccountRef,
        string DestinationKey,
        LedgerTransaction Ledger,
        string? SourceCategory,
        string SourceCategoryResolution,
        string? ResolvedCategoryName,
        string? TransferAttentionCode);

    private sealed record ReviewedCategoryEvidence(
        string? SourceCategory,
        string SourceCategoryResolution,
        string? ResolvedCategoryName,
        string? TransferAttentionCode);

    private sealed record CoordinatorBuildResult(
        ImportReviewPackage Package,
        string PreviewToken,
        List<ImportReviewOverlapRequirement> RequiredOverlaps,
        List<ImportReviewCandidateIdentity> CandidateIdentities);

    /// <summary>
    /// Keeps the frozen package next to its hash and the JSON text it was stored as.
    /// </summary>
    private sealed record SerializedImportReviewPackage(
        ImportReviewPackage Frozen,
        string PackageHash,
        string StoredJson);

    /// <summary>
    /// Disposing writes back the limit captured at construction, including null, so nested scopes
    /// restore correctly only when disposed in reverse order.
    /// </summary>
    private sealed class ReceiptCountLimitScope(DataService owner, int? previous) : IDisposable
    {
        public void Dispose() => owner._importReviewCommitReceiptCountLimitForTests = previous;
    }

    /// <summary>
    /// Pairs the preview with the sets of transaction, balance, binding operation and account ids
    /// it covers.
    /// </summary>
    private sealed record RollbackEvaluation(
        ImportReviewRollbackPreview Preview,
        HashSet<int> TransactionIds,
        HashSet<int> BalanceIds,
        HashSet<string> BindingOperationIds,
        HashSet<int> AccountIds,
        bool IncludesChanged,
        IReadOnlyList<ImportReviewChangedTransaction> Changed);

    private sealed partial record ImportReviewRollbackApplyOutcome(
        int TransactionsRemoved,
        int BalancesRemoved,
        int BindingsRemoved,
        int AccountsRemoved,
        IReadOnlyList<ImportReviewRollbackRecord> UnreversibleRecords,
        IReadOnlySet<int> ConfirmedTransactionIds);
}
