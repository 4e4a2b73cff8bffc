/*
 * Declares the JSON-persisted records for import review packages, commit receipts, scoped rollback
 * intents, account source mutation intents and per-binding source transaction state, along with a
 * source-generated serializer context for them. Most payloads have an envelope record that pairs
 * the payload with a hash string. The serializer context is set to disallow unmapped members, so
 * JSON that carries a property the target type lacks fails to deserialize instead of being
 * dropped. Packages and receipts expose RequirePostedRecordIds so callers can check their records
 * before a write.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZenviVia.Domain.Accounts;
using ZenviVia.Domain.Reviewing;
using ZenviVia.Infrastructure;

namespace ZenviVia.Services;

/// <summary>
/// Most of the pair, hash, balance, actor and timestamp members are nullable here, while the commit
/// receipt declares the same members non-nullable.
/// </summary>
public sealed record ImportReviewPackage(
    int SchemaVersion,
    string ContractVersion,
    int TargetAccountId,
    string TargetAccountProvider,
    string TargetAccountName,
    string PreviewHash,
    string BindingId,
    IReadOnlyList<string> BindingIds,
    IReadOnlyList<FileRecord> PreviewRecords,
    int SourceNormalizationVersion,
    ImportTransactionState? State,
    string? PlanHash,
    string? SourcePairId,
    string? CounterpartyPairId,
    string? MatchingTransactionPairIdHash,
    string? ResultingPairIdHash,
    int? SourceTransactionId,
    DateTime? SourceBalanceDate,
    int? SourcePreBalance,
    int? SourcePostBalance,
    string? PreStateHash,
    string? PostStateHash,
    string? BeforeAccountStateHash,
    string? AfterAccountStateHash,
    string? BeforeBindingStateHash,
    string? BeforeBindingTransactionsFileHash,
    string? BeforeBindingBalancesFileHash,
    string? AfterBindingStateHash,
    string? AfterBindingTransactionsFileHash,
    string? AfterBindingBalancesFileHash,
    string? ActorId,
    string? IntentId,
    DateTime? PreparedAtUtc,
    DateTime? CommittedAtUtc,
    IReadOnlyList<string> ChangedResourceKeys,
    string? DependsOnReviewIntentHash)
{
    /// <summary>
    /// Passes only when there are exactly two preview records and each of them passes
    /// RequirePostedId, and throws otherwise.
    /// </summary>
    public void RequirePostedRecordIds()
    {
        // A null list throws even though the parameter is non-nullable, since deserialized JSON
        // can still supply null. Exactly two records pass, while one or three records land in the
        // last arm and throw as unavailable or ambiguous.
        int count = PreviewRecords switch
        {
            null => throw new InvalidOperationException("Import review package preview records are unavailable."),
            var v when v.Count == 2 => 2,
            var v => throw new InvalidOperationException("Import review package matched-transfer preview records are unavailable or ambiguous.")
        };
        // The records are checked in order with one shared context message, and the first record
        // that fails stops the loop by throwing.
        foreach (var record in PreviewRecords)
            _ = record.RequirePostedId("matched-transfer preview records verified before write");
    }
}

/// <summary>
/// Wraps a package with the PackageHash string so both are serialized together.
/// </summary>
public sealed record ImportReviewPackageEnvelope(
    string PackageHash,
    ImportReviewPackage Package);

/// <summary>
/// Carries the package's members as non-nullable values and adds SourceProvider and the
/// SourceTransaction record.
/// </summary>
public sealed record ImportReviewCommitReceipt(
    int SchemaVersion,
    string ContractVersion,
    int TargetAccountId,
    string TargetAccountProvider,
    string TargetAccountName,
    string? SourceProvider,
    string BindingId,
    IReadOnlyList<string> BindingIds,
    string PreviewHash,
    string PlanHash,
    string SourcePairId,
    string CounterpartyPairId,
    string MatchingTransactionPairIdHash,
    string ResultingPairIdHash,
    IReadOnlyList<FileRecord> PreviewRecords,
    FileRecord SourceTransaction,
    DateTime SourceBalanceDate,
    int SourcePreBalance,
    int SourcePostBalance,
    string PreStateHash,
    string PostStateHash,
    string BeforeAccountStateHash,
    string AfterAccountStateHash,
    string BeforeBindingStateHash,
    string BeforeBindingTransactionsFileHash,
    string BeforeBindingBalancesFileHash,
    string AfterBindingStateHash,
    string AfterBindingTransactionsFileHash,
    string AfterBindingBalancesFileHash,
    string ActorId,
    string IntentId,
    DateTime PreparedAtUtc,
    DateTime CommittedAtUtc,
    IReadOnlyList<string> ChangedResourceKeys,
    string? DependsOnReviewIntentHash)
{
    /// <summary>
    /// Unlike the package check, this does not enforce a preview record count. It checks every
    /// preview record and then the source transaction.
    /// </summary>
    public void RequirePostedRecordIds()
    {
        foreach (var record in PreviewRecords)
            _ = record.RequirePostedId("matched-transfer preview records verified before write");
        // Because this runs after the loop, a failing preview record throws before the source
        // transaction is ever checked.
        _ = SourceTransaction.RequirePostedId("matched-transfer source transaction verified before write");
    }
}

public sealed record ImportReviewCommitReceiptEnvelope(
    string ReceiptHash,
    ImportReviewCommitReceipt Receipt);

/// <summary>
/// Embeds the full commit receipt together with the requesting actor, the intent id, the request
/// time and a state hash.
/// </summary>
public sealed record ImportReviewScopedRollbackIntent(
    string Version,
    string ActorId,
    string IntentId,
    DateTime RequestedAtUtc,
    string StateHash,
    ImportReviewCommitReceipt Receipt);

public sealed record ImportReviewScopedRollbackIntentEnvelope(
    string IntentHash,
    ImportReviewScopedRollbackIntent Intent);

/// <summary>
/// State and PreparedAtUtc are plain strings while CommittedAtUtc is a DateTime?. The id lists are
/// nullable, mutable List instances.
/// </summary>
public sealed record AccountSourceMutationIntent(
    int SchemaVersion,
    string ContractVersion,
    string State,
    string Operation,
    string PlanHash,
    int FromAccountId,
    int TargetAccountId,
    string? BindingId,
    DateTime? EffectiveFrom,
    string? CurrencyCode,
    string NormalizationVersion,
    List<string>? BindingIds,
    List<int>? BalanceIds,
    List<int>? TransactionIds,
    int MovedTransactionCount,
    int MovedBalanceCount,
    string PreparedAtUtc,
    DateTime? CommittedAtUtc,
    List<AccountSourceMutationFileState> Files);

/// <summary>
/// Uses settable properties with defaults rather than positional parameters. Intent starts as
/// null!, so an envelope deserialized without Intent holds null despite its non-nullable type.
/// </summary>
public sealed record AccountSourceMutationIntentEnvelope
{
    public string IntentHash { get; set; } = string.Empty;

    public AccountSourceMutationIntent Intent { get; set; } = null!;
}

public sealed record AccountSourceTransactionStateRegistry(
    int SchemaVersion,
    string ContractVersion,
    IReadOnlyList<AccountSourceTransactionBindingState> Bindings);

/// <summary>
/// A mutable record whose string members default to empty and whose Rows default to an empty list,
/// so a new instance never holds null in these members.
/// </summary>
public sealed record AccountSourceTransactionBindingState
{
    public string BindingId { get; set; } = string.Empty;

    public string NormalizationVersion { get; set; } = string.Empty;

    public long LastSequence { get; set; }

    public string StateHash { get; set; } = string.Empty;

    public List<AccountSourceTransactionStoredRow> Rows { get; set; } = new();

    public string LastPlanHash { get; set; } = string.Empty;

    public string LastBatchHash { get; set; } = string.Empty;

    public string LastBeforeStateHash { get; set; } = string.Empty;

    public int LastAccountId { get; set; }
}

/// <summary>
/// Stores one record per row together with the plan, batch, before-state and after-state hashes,
/// its RowPosition and a long GlobalSequence.
/// </summary>
public sealed record AccountSourceTransactionStoredRow(
    int SchemaVersion,
    string ContractVersion,
    long GlobalSequence,
    string BindingId,
    string PlanHash,
    string BatchHash,
    string BeforeStateHash,
    string AfterStateHash,
    string NormalizationVersion,
    int FromAccountId,
    int TargetAccountId,
    int RowPosition,
    FileRecord Record,
    DateTime CommittedAtUtc);

/// <summary>
/// Internal and outside the serializer context. It holds the Account objects themselves and pairs
/// each transaction id with a legacy pair-id hash.
/// </summary>
internal sealed record AccountWholeSourceMovePlan(
    string PlanHash,
    Account FromAccount,
    Account TargetAccount,
    DateTime? EffectiveFrom,
    string CurrencyCode,
    IReadOnlyList<int> TransactionIds,
    IReadOnlyList<(int Id, string LegacyPairIdHashV1)> TransactionPairHashes,
    IReadOnlyList<string> BindingIds,
    IReadOnlyList<int> BalanceIds);

/// <summary>
/// Its Last* hashes are nullable, whereas the matching members on the binding state default to
/// empty strings.
/// </summary>
internal sealed record AccountSourceBindingClosureBaseline(
    string BindingId,
    long LastSequence,
    string StateHash,
    string? LastPlanHash,
    string? LastBatchHash,
    string? LastBeforeStateHash);

[JsonSourceGenerationOptions(
    UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow)]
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
