/*
 * Holds the records passed between import review stages: a package built before import, with
 * blocker and warning lists, and a commit receipt that keeps revision snapshots from before and
 * after the commit. Each also has an envelope that adds a schema version. The source-generated
 * JSON context below disallows unmapped members, so JSON with unknown properties fails to
 * deserialize.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using ZenviVia.FinanceCore.Import;
using ZenviVia.FinanceCore.Ledger;
using ZenviVia.Services.Export;
using ZenviVia.Services.Import;
using ZenviVia.Services.Import.Documents;
using ZenviVia.Services.ImportDocument;
using ZenviVia.Services.Persistence;

namespace ZenviVia.Services;

/// <summary>
/// As a positional record, equality compares every component, but the list components compare by
/// reference, so two packages with equal contents in separate lists are not equal.
/// </summary>
public sealed record ImportReviewPackage(
    string PersistenceStoreIdentity, string PersistenceFileIdentity,
    string PersistenceManifestIdentity, string AccountCatalogName,
    string AccountCatalogId, string ContentFingerprint,
    IReadOnlyList<AccountCatalogEntry> AccountCatalogEntries,
    DateTimeOffset ProducedAtUtc, string ProducerVersion, bool CanImport,
    IReadOnlyList<ImportPreviewBlockerReason> BlockerReasons,
    IReadOnlyList<string> WarningMessages, ImportReviewRevisionSnapshot RevisionSnapshot,
    ImportReviewImportFacts ImportFacts, AccountRegistryState? TransientPreLedgerAccountState);
/// <summary>
/// The envelope's ProducerVersion is separate from the one inside Package, and nothing here keeps
/// the two equal.
/// </summary>
public sealed record ImportReviewPackageEnvelope(
    int SchemaVersion, string ProducerVersion, ImportReviewPackage Package);
/// <summary>
/// Carries its own ContentFingerprint and the fingerprint of the review package, plus revision
/// snapshots from both sides of the commit.
/// </summary>
public sealed record ImportReviewCommitReceipt(
    string PersistenceStoreIdentity, string PersistenceFileIdentity,
    string PersistenceManifestIdentity, string AccountCatalogName,
    string AccountCatalogId, DateTimeOffset CommittedAtUtc,
    string ContentFingerprint,
    string ReviewPackageContentFingerprint, ImportPreviewTargetAccount TargetAccount,
    int ImportedRowCount, ImportReviewRevisionSnapshot PreCommitRevisionSnapshot,
    ImportReviewRevisionSnapshot PostCommitRevisionSnapshot,
    AccountSourceMutationIntent AccountSourceMutationIntent, AccountRegistryState? AccountState,
    ImportReviewScopedRollbackIntent RollbackIntent);
public sealed record ImportReviewCommitReceiptEnvelope(
    int SchemaVersion, string ProducerVersion, ImportReviewCommitReceipt Receipt);
/// <summary>
/// The expected account and post-commit balance are required, while both reservations and the
/// restored balance may be null.
/// </summary>
public sealed record ImportReviewScopedRollbackIntent(
    ImportReviewRollbackAccountIdentity ExpectedAccount,
    ImportReviewRollbackAccountReservation? ExpectedReservation,
    ImportReviewRollbackAccountReservation? RollbackReservation,
    ImportReviewRollbackBalanceIdentity ExpectedPostCommitBalance,
    ImportReviewRollbackBalanceIdentity? RestoredBalance);

/// <summary>
/// As a class, not a record, two snapshots with equal tokens are not equal under ==. Properties
/// omitted from JSON keep these empty defaults instead of null.
/// </summary>
public sealed class ImportReviewRevisionSnapshot
{
    public string LedgerRevisionToken { get; set; } = string.Empty;
    public string AccountCatalogRevisionToken { get; set; } = string.Empty;
    public string ImportDependenciesRevisionToken { get; set; } = string.Empty;
    public List<ImportReviewTargetRevision> Targets { get; set; } = [];
}

/// <summary>
/// Equality needs both AccountId and ContentFingerprint to match; the balance identity below has
/// the same shape but, as a distinct record type, never equals this one.
/// </summary>
public sealed record ImportReviewRollbackAccountIdentity
{
    public int AccountId { get; set; }
    public string ContentFingerprint { get; set; } = string.Empty;
}
public sealed record ImportReviewRollbackBalanceIdentity
{
    public int AccountId { get; set; }
    public string ContentFingerprint { get; set; } = string.Empty;
}
/// <summary>
/// With OperationId defaulting to empty, two unset reservations with the same AccountId compare
/// equal.
/// </summary>
public sealed record ImportReviewRollbackAccountReservation
{
    public string OperationId { get; set; } = string.Empty;
    public int AccountId { get; set; }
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
