/*
 * Holds the record shapes that DataService uses for account source bindings, per-transaction
 * source-row provenance and account removal outcomes. The binding record mirrors
 * AccountSourceBindingInfo field for field and converts both ways through FromInfo and ToInfo. The
 * provenance evidence record pairs planned provenance rows with a set of exact source-row
 * identities and reports whether that set reaches the expected count.
 */
using ZenviVia.FinanceCore;
using Microsoft.Data.Sqlite;

namespace ZenviVia.Services;

/// <summary>
/// Service for database operations and data management.
/// </summary>
public partial class DataService
{
    /// <summary>
    /// Carries whether the account was deleted, a reason string and the assessment that accompanied
    /// the decision.
    /// </summary>
    public sealed record AccountRemovalResult(
        bool Deleted,
        string Reason,
        AccountRemovalAssessment Assessment);

    /// <summary>
    /// Fields match AccountSourceBindingInfo in the same order, so a new field must be added to
    /// both constructor calls below, which map arguments by position.
    /// </summary>
    private sealed record AccountSourceBindingRecord(
        string BindingId,
        int AccountId,
        string SourceKind,
        string? ProviderKey,
        string? InstitutionKey,
        string? ConnectionKey,
        string SourceAccountKey,
        string? Mask,
        string? OfficialName,
        string? AccountType,
        DateTime FirstSeenUtc,
        DateTime LastSeenUtc,
        DateTime? LastSuccessUtc,
        string Status,
        string SourceIdentityVersion,
        string NormalizationVersion)
    {
        public static AccountSourceBindingRecord FromInfo(
            AccountSourceBindingInfo binding) => new(
                binding.BindingId,
                binding.AccountId,
                binding.SourceKind,
                binding.ProviderKey,
                binding.InstitutionKey,
                binding.ConnectionKey,
                binding.SourceAccountKey,
                binding.Mask,
                binding.OfficialName,
                binding.AccountType,
                binding.FirstSeenUtc,
                binding.LastSeenUtc,
                binding.LastSuccessUtc,
                binding.Status,
                binding.SourceIdentityVersion,
                binding.NormalizationVersion);

        public AccountSourceBindingInfo ToInfo() => new(
            BindingId,
            AccountId,
            SourceKind,
            ProviderKey,
            InstitutionKey,
            ConnectionKey,
            SourceAccountKey,
            Mask,
            OfficialName,
            AccountType,
            FirstSeenUtc,
            LastSeenUtc,
            LastSuccessUtc,
            Status,
            SourceIdentityVersion,
            NormalizationVersion);
    }

    private sealed record AccountSourceRowProvenanceRecord(
        int TransactionId,
        string SourceRowIdentity,
        string BindingId,
        string ReviewedFingerprint)
    {
        /// <summary>
        /// Copies all four fields in declaration order into the public info type.
        /// </summary>
        public AccountSourceRowProvenanceInfo ToInfo() => new(
            TransactionId,
            SourceRowIdentity,
            BindingId,
            ReviewedFingerprint);
    }

    private sealed partial record ImportReviewProvenanceEvidence(
        int ExpectedCount,
        IReadOnlyList<AccountSourceRowProvenanceRecord> Planned,
        HashSet<string> ExactSourceRowIdentities,
        string FailureMessage)
    {
        /// <summary>
        /// Compares the expected count with the set size, so 3 expected and 2 distinct identities
        /// gives false.
        /// </summary>
        public bool AllExact => ExpectedCount == ExactSourceRowIdentities.Count;

        /// <summary>
        /// Has no planned rows and an empty ordinal set, so AllExact is false unless expectedCount
        /// is 0.
        /// </summary>
        public static ImportReviewProvenanceEvidence Inconsistent(
            int expectedCount,
            string failureMessage) => new(
                expectedCount,
                Array.Empty<AccountSourceRowProvenanceRecord>(),
                new HashSet<string>(StringComparer.Ordinal),
                failureMessage);
    }
}
