/*
 * Defines immutable data shapes for an import review: a package summarizing staged transaction
 * changes, per-row commit receipts, scoped rollback intents, and account-source mutation intents
 * with their per-file registry state. A System.Text.Json source-generated context at the end
 * covers the top-level records and their envelopes. Nested records are reached through those
 * roots. The context disallows unmapped members, so reading JSON that holds a property none of
 * these types declares throws a JsonException instead of silently dropping it.
 */
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

#nullable enable
namespace ZenviVia.Services;

/// <summary>
/// The transaction counts are independent long fields, and this type does not enforce that added,
/// mutated, unchanged and read-only-skipped add up to NormalizedTransactions. As a record, its
/// equality compares the list fields by reference. Two packages holding equal rows in different
/// list instances are therefore not equal. ReversibilityRecords is nullable, while
/// ChangedRowsOrdered and Warnings are not.
/// </summary>
public sealed record ImportReviewPackage(
    string SchemaVersion,
    string PackageId,
    string OperationKind,
    long InputPosition,
    DateTimeOffset CapturedAtUtc,
    string? SourceFilenameLeaf,
    string FinancialBundleIdentity,
    string TransferIdentityEvidence,
    string CategoryIdentityEvidence,
    string? TransactionMutationHybridFingerprint,
    string? ManifestEvidenceIdentity,
    long NormalizedTransactions,
    long AddedTransactions,
    long MutatedTransactions,
    long UnchangedTransactions,
    long ReadOnlySkippedTransactions,
    int PreparedAccountCount,
    IReadOnlyList<ImportReviewChangedTransaction> ChangedRowsOrdered,
    IReadOnlyList<ImportReviewRollbackRecord>? ReversibilityRecords,
    IReadOnlyList<ImportReviewWarning> Warnings);

/// <summary>
/// Package is nullable, so an envelope can carry Conditions alone, and a reader must check for null
/// before using the package.
/// </summary>
public sealed record ImportReviewPackageEnvelope(
    IReadOnlyList<string> Conditions,
    ImportReviewPackage? Package);

/// <summary>
/// FinalMutation is nullable, so a changed row may carry no resulting transaction values. Effect is
/// a plain string that this type does not restrict.
/// </summary>
public sealed record ImportReviewChangedTransaction(
    string SourceAccountRef,
    string SourceRowIdentity,
    string DestinationKey,
    string Effect,
    ImportReviewTransactionMutation? FinalMutation);

/// <summary>
/// The four attributed properties are left out of written JSON when null, and reading that JSON
/// back turns the absent properties into null again. The other nullable members, CategoryId and
/// Subcategory, are always written, with a null value when unset. Amount is a decimal, so it is
/// written as a base-10 JSON number.
/// </summary>
public sealed record ImportReviewTransactionMutation(
    string OperationId,
    string SourceAccountRef,
    string DestinationKey,
    string Date,
    decimal Amount,
    string Description,
    string Payee,
    int? CategoryId,
    string? Subcategory,
    string Tags,
    string TransferGroupId,
    string Source,
    string Notes,
    bool ExcludedFromBudget,
    string CategorySource,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? SourceCategory,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? SourceCategoryResolution,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ResolvedCategoryName,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? TransferAttentionCode,
    string SourceRowIdentity);

/// <summary>
/// Both BeforeMutation and AfterMutation are nullable, so either side of the pair can be absent.
/// DestinationKey is nullable here, although it is required on ImportReviewChangedTransaction.
/// </summary>
public sealed record ImportReviewRollbackRecord(
    string SourceAccountRef,
    string SourceRowIdentity,
    string? DestinationKey,
    ImportReviewTransactionMutation? BeforeMutation,
    ImportReviewTransactionMutation? AfterMutation);

/// <summary>
/// Unlike the positional records, this one uses settable properties that each default to an empty
/// string. A JSON object that omits a field therefore yields an empty string rather than null.
/// </summary>
public sealed record ImportReviewWarning
{
    public string Code { get; set; } = string.Empty;
    public string Severity { get; set; } = string.Empty;
    public string SourceAccountRef { get; set; } = string.Empty;
    public string DestinationKey { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}

/// <summary>
/// AppliedAtUtc, FinalRowFingerprint and TransferCounterpartyIdentity are nullable, but the type
/// itself does not tie their presence to the value of Applied.
/// </summary>
public sealed record ImportReviewCommitReceipt(
    string SchemaVersion,
    bool Applied,
    string SourceAccountRef,
    string DestinationKey,
    string SourceRowIdentity,
    string Action,
    DateTimeOffset? AppliedAtUtc,
    string? FinalRowFingerprint,
    string? TransferCounterpartyIdentity);

/// <summary>
/// SourceAccountRef, SourceFilenameLeaf and both digest fields are nullable, while the three lists
/// are required. This intent carries its own Conditions list in addition to the one on its
/// envelope.
/// </summary>
public sealed record ImportReviewScopedRollbackIntent(
    string SchemaVersion,
    string OperationKind,
    DateTimeOffset CapturedAtUtc,
    string Status,
    string? SourceAccountRef,
    string? SourceFilenameLeaf,
    string? OriginalEvidenceDigest,
    string? FinalEvidenceDigest,
    IReadOnlyList<string> StatementMembershipIntentDigests,
    IReadOnlyList<string> ExactTransactionWitnesses,
    IReadOnlyList<string> Conditions);

public sealed record ImportReviewScopedRollbackIntentEnvelope(
    IReadOnlyList<string> Conditions,
    ImportReviewScopedRollbackIntent? Intent);

/// <summary>
/// Files is a nullable, mutable List, so it may be absent from the JSON. CommittedUtc is kept as a
/// string rather than a DateTimeOffset, so its format is not checked on read.
/// </summary>
public sealed record AccountSourceMutationIntent(
    string SchemaVersion,
    string Action,
    string SourceAccountRef,
    string SourceFilenameSha256,
    string WorkbookLeaf,
    string OperationId,
    string CompletionMarkerSha256,
    string Status,
    string? CommittedUtc,
    string? WorkbookSha256,
    IReadOnlyList<string>? AcceptedGpmIdAliases,
    string? MutationReceiptSha256,
    List<AccountSourceMutationFileState>? Files);

public sealed record AccountSourceMutationIntentEnvelope(
    IReadOnlyList<string> Conditions,
    AccountSourceMutationIntent? Intent);

/// <summary>
/// The Before registry digests are nullable while the After ones are required. Each registry is
/// paired with a database-side path, a file identity and a rename transaction id.
/// </summary>
public sealed record AccountSourceMutationFileState(
    string SourceFilenameSha256,
    string SourceWorkbookSha256,
    string DatabasePath,
    string DatabaseContainingDirectorySha256,
    string DatabaseCleanupTransactionId,
    AccountSourceMutationFileIdentity DatabaseIdentity,
    string StatementRegistryPath,
    string? BeforeStatementRegistrySha256,
    string AfterStatementRegistrySha256,
    string DatabaseStatementRegistryPath,
    AccountSourceMutationFileIdentity DatabaseStatementRegistryIdentity,
    string StatementRegistryRenameTransactionId,
    string TransactionStateRegistryPath,
    string? BeforeTransactionStateRegistrySha256,
    string AfterTransactionStateRegistrySha256,
    string DatabaseTransactionStateRegistryPath,
    AccountSourceMutationFileIdentity DatabaseTransactionStateRegistryIdentity,
    string TransactionStateRegistryRenameTransactionId,
    AccountSourceMutationMetadata Metadata,
    List<AccountSourceTransactionBindingState> BindingsOrdered,
    List<AccountSourceTransactionStoredRow> StoredRowsOrdered,
    List<AccountStatementCoverageRange> CoverageRangesOrdered,
    IReadOnlyList<AccountStatementGapRange> GapRangesOrdered,
    IReadOnlyList<AccountStatementOverlapRange> OverlapRangesOrdered);

public sealed record AccountSourceMutationMetadata(
    string RegistryPath,
    long Generation,
    string TransactionId,
    long PreviousBytes,
    long ReplacementBytes,
    string PreviousPayloadSha256,
    string ReplacementPayloadSha256);

/// <summary>
/// All five parts are strings, so record equality between two identities is ordinal equality of
/// every one of them.
/// </summary>
public sealed record AccountSourceMutationFileIdentity(
    string Volume, string NormalizedPath, string FileIndexFingerprint,
    string SizeFingerprint, string LastWriteFingerprint);

public sealed record AccountSourceTransactionBindingState(
    string Wallet, string SourceFilenameSha256, string TransactionId);

/// <summary>
/// Disallowed unmapped members apply here too, so a registry document with any extra property fails
/// to deserialize through the context.
/// </summary>
public sealed record AccountSourceTransactionStateRegistry(
    string Status, long Generation, string OperationId);

/// <summary>
/// Generation is a long, and PreviousPayloadSha256 is required, not nullable, unlike the Before
/// digests on AccountSourceMutationFileState.
/// </summary>
public sealed record AccountStatementRegistry(
    string Status, long Generation, string PreviousPayloadSha256);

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
