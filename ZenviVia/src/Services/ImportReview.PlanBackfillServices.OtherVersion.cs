/*
 * Models import-review plans, row decisions, packages, receipts and rollback or remap intents, and
 * builds the serialized packages and receipts that carry them. ImportReviewPlanService keeps plans
 * and intents in memory, and ImportReviewBackfillService reads remap intents from it and writes
 * rollback intents back. A plan gains ExpiresAt only through AcceptPlan, and both Discard and
 * StageScopedRollback reject a plan whose ExpiresAt is missing or has passed. StageScopedRollback
 * also requires a receipt from StageScopedCommit whose plan, profile, realm and operation match.
 * Hashes are lowercase hex SHA-256 of UTF-8 text.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;

namespace ZenviVia.Services;

public sealed record ImportReviewPlan(string PlanId, ImportReviewPlanState State, string SourceLeaseRow, DateTimeOffset CreatedAt, string ExternalContentHash) { public DateTimeOffset? AcceptedAt { get; init; } public DateTimeOffset? ExpiresAt { get; init; } }
public sealed record ImportReviewPackage(string PackageEnvelope, string ExternalContentHash, IReadOnlyList<ImportReviewRowDecision> Rows);
public sealed record ImportReviewRowDecision
{
    public string SourceRowIdentity { get; set; } = "";
    public string SourceAccountRef { get; set; } = "";
    public string Decision { get; set; } = "";
    public string TransactionOperationId { get; set; } = "";
}
public sealed record ImportReviewRemapIntent(string IntentId, string PlanId, string SourceRowIdentity, string RowDecision, string RemapAction);
public sealed record ImportReviewRollbackIntent(string IntentId, string PlanId, string Operation, long BaseVersion, string Package) { public string? DestinationScope { get; init; } public string? DestinationDisplayName { get; init; } }
public sealed record ImportReviewPackageEnvelope(string SchemaVersion, string PackageId, string Artifact, string ScopeHash, string BaseVersion, string ContentHash, IReadOnlyList<ImportReviewRowDecision> Rows, IReadOnlyList<ImportReviewRollbackRecord>? RollbackRecords = null, IReadOnlyList<ImportReviewRollbackTransactionIdentity>? RollbackTransactions = null, IReadOnlyList<ImportOperationEnvelope>? TransactionOperations = null);
public sealed record ImportReviewCommitReceipt(string SchemaVersion, string ReceiptId, string PlanId, string OriginProfileId, string RealmId, string IntentScope, string Operation, long BaseVersion, long CommittedVersion, string ChainHash, DateTimeOffset CommittedAt);
public sealed record ImportReviewScopedRollbackIntent(string IntentId, string OriginProfileId, string RealmId, string BaseFingerprint, IntentState State, string Package) : ISecretIntent;
public sealed record AccountSourceMutationIntent(
    string IntentId, long BaseVersion, string ScopeHash, string AccountRef,
    string StatementRegistryDigest, string TransactionStateDigest, string Mutation, string Payload) : ISecretIntent;
public sealed record AccountSourceMutationIntentEnvelope(
    string SchemaVersion, string IntentId,
    string OriginProfileId, string VaultRealmId, AccountSourceMutationIntent Intent);

public enum ImportReviewDecision { Unresolved, Match, NoMatch }

[JsonSourceGenerationOptions(UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow)]
[JsonSerializable(typeof(ImportReviewPackage))][JsonSerializable(typeof(ImportReviewPackageEnvelope))]
[JsonSerializable(typeof(ImportReviewCommitReceipt))][JsonSerializable(typeof(ImportReviewCommitReceiptEnvelope))]
[JsonSerializable(typeof(ImportReviewScopedRollbackIntent))][JsonSerializable(typeof(ImportReviewScopedRollbackIntentEnvelope))]
[JsonSerializable(typeof(AccountSourceMutationIntent))]
[JsonSerializable(typeof(AccountSourceMutationIntentEnvelope))]
[JsonSerializable(typeof(AccountStatementRegistry))]
[JsonSerializable(typeof(AccountSourceTransactionStateRegistry))]
internal sealed partial class ImportReviewPackageJsonContext : JsonSerializerContext { }

public sealed class ImportReviewPlanService
{
    /// <summary>
    /// Plans are kept in insertion order, but accepting a plan removes it and re-adds it at the
    /// end.
    /// </summary>
    private readonly List<ImportReviewPlan> _plans = [];
    private readonly List<ImportReviewRemapIntent> _remapIntents = [];
    private readonly List<ImportReviewRollbackIntent> _rollbackIntents = [];

    public string AddPlan(ImportReviewPlan plan) { _plans.Add(plan); return plan.PlanId; }
    public IReadOnlyList<ImportReviewPlan> Plans => _plans;
    public void AcceptPlan(string planId, DateTimeOffset now, TimeSpan ttl)
    {
        // Single throws when no plan has this id or when several do, and AddPlan does not check
        // for duplicate ids.
        var plan = _plans.Single(x => x.PlanId == planId);
        _plans.Remove(plan);
        // Records are immutable, so the accepted copy replaces the old entry; with now at 10:00
        // and ttl of 30 minutes, ExpiresAt becomes 10:30.
        _plans.Add(plan with { State = ImportReviewPlanState.Accepted, AcceptedAt = now, ExpiresAt = now.Add(ttl) });
    }
    public string AddRemapIntent(ImportReviewRemapIntent intent) { _remapIntents.Add(intent); return intent.IntentId; }
    public IReadOnlyList<ImportReviewRemapIntent> RemapIntents => _remapIntents;
    public string AddRollbackIntent(ImportReviewRollbackIntent intent) { _rollbackIntents.Add(intent); return intent.IntentId; }
    public IReadOnlyList<ImportReviewRollbackIntent> RollbackIntents => _rollbackIntents;
}

public interface IImportReviewRollbackLocator
{
    IReadOnlyList<ImportReviewRollbackRecord> Locate(ImportReviewPackage package);
}

public sealed class ImportReviewBackfillService
{
    /// <summary>
    /// Copies the bytes into an array before hashing and returns "sha256:" followed by 64 lowercase
    /// hex digits, unlike CanonicalScopeHash, which adds no prefix.
    /// </summary>
    public static string ContentHash(IEnumerable<byte> content) => "sha256:" + Convert.ToHexString(SHA256.HashData(content.ToArray())).ToLowerInvariant();

    public string CaptureRollbackPackage(ImportReviewPackage package, long baseVersion, IImportReviewRollbackLocator locator)
    {
        // The located records fill RollbackRecords, while RollbackTransactions and
        // TransactionOperations stay null.
        var records = locator.Locate(package);
        var scopeHash = CanonicalScopeHash("import");
        var body = new ImportReviewPackageEnvelope(
            "ImportReviewPackage/1",
            package.PackageEnvelope,
            "import-review-rollback",
            scopeHash,
            baseVersion.ToString(System.Globalization.CultureInfo.InvariantCulture),
            package.ExternalContentHash,
            package.Rows,
            records);
        // Uses the source-generated context, so only the registered types are serialized with its
        // options.
        return System.Text.Json.JsonSerializer.Serialize(body, ImportReviewPackageJsonContext.Default.ImportReviewPackageEnvelope);
    }

    public ImportReviewCommitReceipt StageScopedCommit(ImportReviewPackageEnvelope package, string originProfileId, string realmId, long baseVersion)
    {
        // Row identities are compared ordinally; three rows with two identical identities give two
        // distinct values against a count of three and throw. An empty row list passes.
        if (package.Rows.Select(x => x.SourceRowIdentity).Distinct(StringComparer.Ordinal).Count() != package.Rows.Count)
            throw new DbTransactionException("duplicate-review-row");
        // The receipt id depends only on PackageId, so staging the same package twice yields the
        // same id.
        var receiptId = "ird_" + Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(package.PackageId))).ToLowerInvariant();
        var scope = CanonicalScopeHash("plan-decision");
        // The committed version is always one above the base version, and the chain hash is the
        // plain hash of the package id.
        return new ImportReviewCommitReceipt("ImportReviewCommitReceipt/1", receiptId, package.PackageId, originProfileId,
            realmId, scope, "apply-plan", baseVersion, baseVersion + 1, CanonicalScopeHash(package.PackageId),
            DateTimeOffset.UtcNow);
    }

    public ImportReviewPlan Discard(ImportReviewPlan plan, DateTimeOffset now, TimeSpan ttl)
    {
        // A plan that was never accepted has no ExpiresAt and is rejected, as is one expiring
        // exactly at now.
        if (plan.ExpiresAt is not DateTimeOffset expires || expires <= now) throw new DbTransactionException("expired-import-review-plan");
        return plan with { State = ImportReviewPlanState.Discarded };
    }
    public void ApplySourceMove(ImportReviewPlanService plans, string planId, string remappedPackage, string destinationScopeHash, string destinationDisplayName, long baseVersion)
    {
        // Takes the first remap intent for the plan whose action is "source-move"; intents with
        // other actions are ignored.
        if (plans.RemapIntents.FirstOrDefault(x => x.PlanId == planId && x.RemapAction == "source-move") is not { } intent) throw new DbTransactionException("missing-remap-intent");
        // The rollback intent id is the remap intent id plus ":destination", and the display name
        // is stored only after DisplayNamePolicy.Canonicalize has processed it.
        plans.AddRollbackIntent(new ImportReviewRollbackIntent($"{intent.IntentId}:destination", planId, "source-move", baseVersion, remappedPackage) { DestinationScope = destinationScopeHash, DestinationDisplayName = DisplayNamePolicy.Canonicalize(destinationDisplayName, nameof(destinationDisplayName)) });
    }
    public ImportReviewScopedRollbackIntent StageScopedRollback(ImportReviewPlan? plan, ImportReviewCommitReceipt receipt, string originProfileId, string realmId, long baseVersion, IReadOnlyList<ImportReviewRowDecision> currentRows)
    {
        // The null check comes first so the later comparisons never touch a null plan, and the
        // receipt must come from an "apply-plan" commit.
        if (plan is null || receipt.PlanId != plan.PlanId || receipt.OriginProfileId != originProfileId || receipt.RealmId != realmId || receipt.Operation != "apply-plan") throw new DbTransactionException("wrong-import-review-receipt");
        // Unlike Discard, expiry is judged against the current UTC clock instead of a
        // caller-supplied time.
        if (plan.ExpiresAt is not DateTimeOffset expires || expires <= DateTimeOffset.UtcNow) throw new DbTransactionException("expired-import-review-plan");
        var scope = CanonicalScopeHash("plan-decision");
        var origin = plan.ExternalContentHash;
        // Each current row becomes the UTF-8 bytes of identity, decision and operation id joined
        // by "|", with a null operation id written as empty, so a row yields text such as
        // "r1|Match|op7".
        var body = new ZenviVia.Import.PackageEnvelope("ScopedRollbackIntent/1", "scoped-rollback", scope, baseVersion.ToString(System.Globalization.CultureInfo.InvariantCulture), origin, new PayloadEncryptionEnvelope("", "", currentRows.Select(x => x switch { _ => System.Text.Encoding.UTF8.GetBytes(string.Join("|", x.SourceRowIdentity, x.Decision, x.TransactionOperationId ?? "")) }).ToArray()));
        // The hash depends only on plan, profile and realm, so staging again for the same three
        // gives the same intent id and fingerprint.
        var packageHash = CanonicalScopeHash(plan.PlanId + ":" + originProfileId + ":" + realmId + ":rollback");
        // The new intent starts Pending, and its body is serialized with the default serializer
        // rather than the package context.
        return new ImportReviewScopedRollbackIntent("reviewrb_" + packageHash[7..], originProfileId, realmId, packageHash, IntentState.Pending, JsonSerializer.Serialize(body));
    }
    /// <summary>
    /// Returns 64 lowercase hex digits with no algorithm prefix.
    /// </summary>
    private static string CanonicalScopeHash(string scope) => Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(scope))).ToLowerInvariant();
}
