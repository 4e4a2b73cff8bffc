/*
 * Defines the JSON shape of import review packages, their commit receipts, scoped rollback intents
 * and account source mutation intents as immutable init-only records. Each of these four has an
 * envelope record that holds one property named after the wrapped type. A source-generated
 * serializer context registers them, along with AccountStatementRegistry and
 * AccountSourceTransactionStateRegistry, and sets UnmappedMemberHandling.Disallow, so
 * deserializing through it throws a JsonException on any JSON member that no property maps to. No
 * naming policy is set, so JSON member names must match the property names as spelled. Members
 * absent from the JSON keep their initializer values.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZenviVia.Services;

/// <summary>
/// Nested records here are not required members, so JSON that omits, say, Mapping deserializes with
/// Mapping null despite the non-nullable type; null! only silences the compiler's nullable warning.
/// </summary>
public sealed record ImportReviewPackage
{
    /// <summary>
    /// Reads as 0 when the JSON has no SchemaVersion member; nothing in this record checks the
    /// value.
    /// </summary>
    public int SchemaVersion { get; init; }
    public string PackageKind { get; init; } = string.Empty;
    public string PackageId { get; init; } = string.Empty;
    public string ReviewState { get; init; } = string.Empty;
    /// <summary>
    /// The timestamp is kept as text, so the serializer neither parses nor validates it, unlike the
    /// DateTime Date on ImportReviewTransactionMutation.
    /// </summary>
    public string CreatedAtUtc { get; init; } = string.Empty;
    public ImportReviewAuthorityOwner AuthorityOwner { get; init; } = null!;
    public ImportReviewTargetAccount? TargetAccount { get; init; }
    public string? OriginalSourceFileName { get; init; }
    public string? OriginalSourceHash { get; init; }
    public string? PrivateSourceReference { get; init; }
    public string? PrivateStatementReference { get; init; }
    public ImportReviewMappingConfiguration Mapping { get; init; } = null!;
    public ImportReviewDuplicateDecisions DuplicateDecisions { get; init; } = null!;
    public ImportReviewCategoryResolutionEvidence CategoryResolution { get; init; } = null!;
    public ImportReviewTransferAttentionEvidence TransferAttention { get; init; } = null!;
    public ImportReviewOperationPlan OperationPlan { get; init; } = null!;
    public ImportReviewExceptions Exceptions { get; init; } = null!;
    /// <summary>
    /// Preview counts and validation errors are held as single optional strings, not structured
    /// objects.
    /// </summary>
    public string? PreviewCounts { get; init; }
    public string? ValidationErrors { get; init; }
    public string PrivateExportReference { get; init; } = string.Empty;
    /// <summary>
    /// AuthorityOwner and AuthorityGuard hold properties with these same names; each record stores
    /// its own value, and nothing here keeps the copies equal.
    /// </summary>
    public string? DatabaseInstanceIdentifier { get; init; }
    public string DataAccessMode { get; init; } = string.Empty;
    public ImportReviewAuthorityGuard AuthorityGuard { get; init; } = null!;
}

/// <summary>
/// Every committed field is nullable, so an owner whose JSON has no commit data deserializes with
/// those fields null. AuthorityRevision reads as 0 when absent.
/// </summary>
public sealed record ImportReviewAuthorityOwner
{
    public string DatabaseInstanceIdentifier { get; init; } = string.Empty;
    public string DataSensitivityClass { get; init; } = string.Empty;
    public string DataAccessMode { get; init; } = string.Empty;
    public long AuthorityRevision { get; init; }
    public string BaselineSnapshotIdentifier { get; init; } = string.Empty;
    public string? BaselineVerificationCode { get; init; }
    public string? CommitReceiptIdentifier { get; init; }
    public string? CommittedSnapshotIdentifier { get; init; }
    public string? CommittedBackupReference { get; init; }
    public string? CommittedText { get; init; }
}

public sealed record ImportReviewTargetAccount
{
    /// <summary>
    /// Every field is nullable and TargetAccount itself may be null, so a package can deserialize
    /// with no target account at all.
    /// </summary>
    public int? TargetAccountId { get; init; }
    public string? TargetAccountName { get; init; }
    public string? TargetAccountOwner { get; init; }
    public string? TargetAccountInstitutionAccountType { get; init; }
    public string? TargetAccountType { get; init; }
}

public sealed record ImportReviewMappingConfiguration
{
    /// <summary>
    /// Column positions are nullable ints; null or an absent member leaves the column unmapped.
    /// </summary>
    public int? DateColumn { get; init; }
    public int? AmountColumn { get; init; }
    public int? DescriptionColumn { get; init; }
    public int? DebitColumn { get; init; }
    public int? CreditColumn { get; init; }
    public string? DateFormat { get; init; }
    public string? AmountFormat { get; init; }
}

public sealed record ImportReviewDuplicateDecisions
{
    public int SchemaVersion { get; init; }
    public string DecisionKind { get; init; } = string.Empty;
    public string DedupPolicyIdentifier { get; init; } = string.Empty;
    /// <summary>
    /// The serializer fills these lists as List&lt;string&gt;, and absent members keep the shared
    /// empty array. Record equality compares lists by reference, so two decisions holding equal
    /// identities in separate lists are not equal.
    /// </summary>
    public IReadOnlyList<string> IncludedRowIdentities { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> ExcludedRowIdentities { get; init; } = Array.Empty<string>();
    public string? DuplicateEvidenceText { get; init; }
}

public sealed record ImportReviewCategoryResolutionEvidence
{
    public int SchemaVersion { get; init; }
    public string EvidenceKind { get; init; } = string.Empty;
    public string CategoryResolutionPolicyIdentifier { get; init; } = string.Empty;
    /// <summary>
    /// Rows defaults to an empty array when absent, so callers can enumerate it without a null
    /// check.
    /// </summary>
    public IReadOnlyList<ImportReviewCategoryResolutionRow> Rows { get; init; } = Array.Empty<ImportReviewCategoryResolutionRow>();
}

public sealed record ImportReviewCategoryResolutionRow
{
    public string RowIdentity { get; init; } = string.Empty;
    public string ResolvedCategoryName { get; init; } = string.Empty;
    public string? AuthorityVerificationCode { get; init; }
    public string ProposedSourceKind { get; init; } = string.Empty;
    public string? ProposedSourceCategory { get; init; }
    /// <summary>
    /// The proposed fields are non-nullable and default to empty, while each Final field stays null
    /// until the JSON supplies it.
    /// </summary>
    public string ProposedResolutionOutcome { get; init; } = string.Empty;
    public string? FinalSourceKind { get; init; }
    public string? FinalSourceCategory { get; init; }
    public string? FinalResolutionOutcome { get; init; }
    public string? Subject { get; init; }
    public string? ExceptionReason { get; init; }
}

public sealed record ImportReviewTransferAttentionEvidence
{
    public int SchemaVersion { get; init; }
    public string EvidenceKind { get; init; } = string.Empty;
    public string AttentionPolicyIdentifier { get; init; } = string.Empty;
    /// <summary>
    /// Rows follows the same empty-array default as the category resolution rows.
    /// </summary>
    public IReadOnlyList<ImportReviewTransferAttentionRow> Rows { get; init; } = Array.Empty<ImportReviewTransferAttentionRow>();
}

public sealed record ImportReviewTransferAttentionRow
{
    public string RowIdentity { get; init; } = string.Empty;
    public string? AuthorityVerificationCode { get; init; }
    public string ProposedAttentionCode { get; init; } = string.Empty;
    public string? FinalAttentionCode { get; init; }
    public string? Subject { get; init; }
    public string? UnresolvedDetail { get; init; }
}

public sealed record ImportReviewOperationPlan
{
    public int SchemaVersion { get; init; }
    public string OperationPlanKind { get; init; } = string.Empty;
    public string BaselineSnapshotIdentifier { get; init; } = string.Empty;
    public string BaselineVerificationCode { get; init; } = string.Empty;
    /// <summary>
    /// CandidateMutations defaults to an empty array, so a plan with no mutations member reads as
    /// zero mutations.
    /// </summary>
    public IReadOnlyList<ImportReviewTransactionMutation> CandidateMutations { get; init; } = Array.Empty<ImportReviewTransactionMutation>();
}

public sealed record ImportReviewTransactionMutation
{
    public string OperationId { get; init; } = string.Empty;
    public string SourceAccountRef { get; init; } = string.Empty;
    public string DestinationKey { get; init; } = string.Empty;
    /// <summary>
    /// System.Text.Json reads Date from ISO 8601 text; any other format throws during
    /// deserialization.
    /// </summary>
    public DateTime Date { get; init; }
    /// <summary>
    /// Amount is a JSON number read straight into decimal, so a value such as 12.10 keeps its scale
    /// instead of passing through double.
    /// </summary>
    public decimal Amount { get; init; }
    public string Description { get; init; } = string.Empty;
    public string Payee { get; init; } = string.Empty;
    /// <summary>
    /// A null CategoryId means no category id. SourceCategory and the related members below carry
    /// category text separately.
    /// </summary>
    public int? CategoryId { get; init; }
    public string Subcategory { get; init; } = string.Empty;
    public string Tags { get; init; } = string.Empty;
    public string TransferGroupId { get; init; } = string.Empty;
    public string Source { get; init; } = string.Empty;
    public string Notes { get; init; } = string.Empty;
    public bool ExcludedFromBudget { get; init; }
    public string CategorySource { get; init; } = string.Empty;
    /// <summary>
    /// WhenWritingDefault omits the member on output only when the value is null, the default for
    /// string?; an empty string is still written. Reading is unaffected.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string? SourceCategory { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string? SourceCategoryResolution { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string? ResolvedCategoryName { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string? TransferAttentionCode { get; init; }
    /// <summary>
    /// The mutation is keyed back to its input row by SourceRowIdentity, the same kind of identity
    /// used in the duplicate, category, transfer and exception rows.
    /// </summary>
    public string SourceRowIdentity { get; init; } = string.Empty;
}

public sealed record ImportReviewExceptions
{
    public int SchemaVersion { get; init; }
    public string ExceptionsKind { get; init; } = string.Empty;
    public IReadOnlyList<ImportReviewException> Items { get; init; } = Array.Empty<ImportReviewException>();
}

public sealed record ImportReviewException
{
    public string Category { get; init; } = string.Empty;
    /// <summary>
    /// RowIdentity defaults to empty when absent; Detail alone is optional.
    /// </summary>
    public string RowIdentity { get; init; } = string.Empty;
    public string? Detail { get; init; }
}

/// <summary>
/// Unlike AuthorityOwner, BaselineVerificationCode here is non-nullable and defaults to empty, so
/// an absent value reads as an empty string rather than null.
/// </summary>
public sealed record ImportReviewAuthorityGuard
{
    public string DatabaseInstanceIdentifier { get; init; } = string.Empty;
    public string DataAccessMode { get; init; } = string.Empty;
    public long AuthorityRevision { get; init; }
    public string BaselineSnapshotIdentifier { get; init; } = string.Empty;
    public string BaselineVerificationCode { get; init; } = string.Empty;
    public string? CommitReceiptIdentifier { get; init; }
    public string? CommittedSnapshotIdentifier { get; init; }
    public string? CommittedBackupReference { get; init; }
    public string? CommittedText { get; init; }
}

/// <summary>
/// All identifiers are non-nullable strings defaulting to empty, so a receipt missing one
/// deserializes without error but carries an empty string.
/// </summary>
public sealed record ImportReviewCommitReceipt
{
    public int SchemaVersion { get; init; }
    public string ReceiptKind { get; init; } = string.Empty;
    public string CommitReceiptIdentifier { get; init; } = string.Empty;
    public string ReviewPackageIdentifier { get; init; } = string.Empty;
    public string DatabaseInstanceIdentifier { get; init; } = string.Empty;
    public string CommittedSnapshotIdentifier { get; init; } = string.Empty;
    public string CommittedBackupReference { get; init; } = string.Empty;
    public string CommittedText { get; init; } = string.Empty;
    public long AcceptedAuthorityRevision { get; init; }
    public string AcceptedBaselineSnapshotIdentifier { get; init; } = string.Empty;
    public string AcceptedBaselineVerificationCode { get; init; } = string.Empty;
}

/// <summary>
/// The receipt sits under one member spelled exactly ImportReviewCommitReceipt. Any other top-level
/// member is rejected by the context's Disallow setting, and so is a differently cased name.
/// </summary>
public sealed record ImportReviewCommitReceiptEnvelope
{
    public ImportReviewCommitReceipt ImportReviewCommitReceipt { get; init; } = null!;
}

/// <summary>
/// Links a rollback to its parent receipt through ParentCommitReceiptIdentifier; every string
/// defaults to empty when absent.
/// </summary>
public sealed record ImportReviewScopedRollbackIntent
{
    public int SchemaVersion { get; init; }
    public string RollbackIntentKind { get; init; } = string.Empty;
    public string RollbackIntentIdentifier { get; init; } = string.Empty;
    public string ParentCommitReceiptIdentifier { get; init; } = string.Empty;
    public string DatabaseInstanceIdentifier { get; init; } = string.Empty;
    public string RestoreBasisBackupReference { get; init; } = string.Empty;
    public string ComparandSnapshotIdentifier { get; init; } = string.Empty;
    public string ComparandBackupReference { get; init; } = string.Empty;
    public string CurrentCommittedSnapshotIdentifier { get; init; } = string.Empty;
}

public sealed record ImportReviewScopedRollbackIntentEnvelope
{
    public ImportReviewScopedRollbackIntent ImportReviewScopedRollbackIntent { get; init; } = null!;
}

/// <summary>
/// The package envelope follows the same single-member pattern: the top-level JSON member must be
/// spelled exactly ImportReviewPackage.
/// </summary>
public sealed record ImportReviewPackageEnvelope
{
    public ImportReviewPackage ImportReviewPackage { get; init; } = null!;
}

public sealed record AccountSourceMutationIntent
{
    public int SchemaVersion { get; init; }
    public string IntentKind { get; init; } = string.Empty;
    public string MutationIntentIdentifier { get; init; } = string.Empty;
    public string MutationKind { get; init; } = string.Empty;
    public string DatabaseInstanceIdentifier { get; init; } = string.Empty;
    public string BaselineSnapshotIdentifier { get; init; } = string.Empty;
    public string BaselineVerificationCode { get; init; } = string.Empty;
    /// <summary>
    /// AuthorityRevision is nullable here, while the owner, guard and receipt records use a plain
    /// long that reads as 0 when absent.
    /// </summary>
    public long? AuthorityRevision { get; init; }
    public string? CandidateAccountObject { get; init; }
    public string? DestinationAccountId { get; init; }
    public string? MutationProfile { get; init; }
    public string? ExpectedPhysicalVersion { get; init; }
    /// <summary>
    /// A null count stays distinct from an explicit 0.
    /// </summary>
    public int? CandidateMutationsCount { get; init; }
    /// <summary>
    /// Reads as false when the member is absent.
    /// </summary>
    public bool TargetDatabaseOpenedForExecution { get; init; }
}

public sealed record AccountSourceMutationIntentEnvelope
{
    /// <summary>
    /// The intent sits under the single member AccountSourceMutationIntent, matched by exact
    /// spelling.
    /// </summary>
    public AccountSourceMutationIntent AccountSourceMutationIntent { get; init; } = null!;
}

[JsonSourceGenerationOptions(UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow)]
[JsonSerializable(typeof(ImportReviewPackage))]
[JsonSerializable(typeof(ImportReviewPackageEnvelope))]
[JsonSerializable(typeof(ImportReviewCommitReceipt))]
[JsonSerializable(typeof(ImportReviewCommitReceiptEnvelope))]
[JsonSerializable(typeof(ImportReviewScopedRollbackIntent))]
[JsonSerializable(typeof(ImportReviewScopedRollbackIntentEnvelope))]
[JsonSerializable(typeof(AccountSourceMutationIntent))]
[JsonSerializable(typeof(AccountSourceMutationIntentEnvelope))]
[JsonSerializable(typeof(AccountStatementRegistry))]
[JsonSerializable(typeof(AccountSourceTransactionStateRegistry))]
internal sealed partial class ImportReviewPackageJsonContext : JsonSerializerContext;
