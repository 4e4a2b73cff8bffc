using System;
using System.Collections.Generic;

namespace ZenviVia.Services;

/// <summary>
/// The single fresh-session outcome shared by merge and split recovery. Carries
/// enough detail to redirect and tell a non-financial title from a real refusal.
/// </summary>
public sealed record AccountSourceMutationRecoveryOutcome(
    string PlanHash,
    AccountSourceMutationResult? Result,
    string? FailureMessage,
    bool SealedPlanDecoded = true,
    bool FileChangedOutside = false)
{
    /// <summary>
    /// Success is judged only by the absence of a failure message; Result may still be null.
    /// </summary>
    public bool Recovered => FailureMessage is null;
    /// <summary>
    /// Retry is offered only when the sealed plan decoded and no file changed outside the
    /// operation. Unreadable and ChangedOutside both block it, while a plain Failure stays
    /// retryable.
    /// </summary>
    public bool Retryable => SealedPlanDecoded && !FileChangedOutside;

    /// <summary>
    /// Marks the plan as decoded, so Retryable is false only because of the outside change.
    /// </summary>
    public static AccountSourceMutationRecoveryOutcome ChangedOutside(string planHash, string message) =>
        new(planHash, null, message, SealedPlanDecoded: true, FileChangedOutside: true);

    /// <summary>
    /// Copies the plan hash from the result, so the outcome and the result name the same plan.
    /// </summary>
    public static AccountSourceMutationRecoveryOutcome From(AccountSourceMutationResult result) =>
        new(result.PlanHash, result, null);

    public static AccountSourceMutationRecoveryOutcome Failure(string planHash, string message) =>
        new(planHash, null, message);

    /// <summary>
    /// SealedPlanDecoded is false, which makes Retryable false whatever the file state.
    /// </summary>
    public static AccountSourceMutationRecoveryOutcome Unreadable(string planHash, string message) =>
        new(planHash, null, message, SealedPlanDecoded: false);
}

public sealed record AccountSourceMergePreview(
    int FromAccountId,
    int ToAccountId,
    IReadOnlyList<string> BindingIds,
    IReadOnlyList<int> SourceBalanceIds,
    int SourceTransactionCount,
    int TargetTransactionCount,
    IReadOnlyList<AccountSourceMergeCollision> Collisions,
    IReadOnlyList<AccountSourceMutationReviewItem> ReviewItems,
    IReadOnlyList<string> AffectedStatementPeriodIds,
    bool CanApply,
    string PlanHash);

/// <summary>
/// Groups the transactions on each side that share one fingerprint; either list may hold several
/// ids.
/// </summary>
public sealed record AccountSourceMergeCollision(
    string Fingerprint,
    IReadOnlyList<int> SourceTransactionIds,
    IReadOnlyList<int> TargetTransactionIds);

/// <summary>
/// Refused before touching a file or opening the database: a merge in progress
/// has no sealed source plan for the recovery screen to name or decode.
/// </summary>
public sealed class AccountMergeRequiresSealedPlanException(string message)
    : InvalidOperationException(message);

public sealed class AccountSourceMutationFileChangedException(string message)
    : InvalidOperationException(message);

internal sealed class AccountSourceMutationIntentEnvelope
{
    /// <summary>
    /// Hash of the wrapped intent, stored beside it in the envelope.
    /// </summary>
    public string IntentHash { get; set; } = "";
    public AccountSourceMutationIntent Intent { get; set; } = new();
}

internal sealed class AccountSourceMutationIntent
{
    public int SchemaVersion { get; set; }

    /// <summary>
    /// "account-source-mutation-v2". A v1 intent carries no contract version and
    /// no shared operation identity, so it is never decoded as a merge.
    /// </summary>
    public string ContractVersion { get; set; } = "";
    /// <summary>
    /// The code here sets no allowed values; it starts empty until the intent is filled.
    /// </summary>
    public string State { get; set; } = "";

    /// <summary>"MergeAccountSource" or "SplitAccountSource"; the warning names it.</summary>
    public string Operation { get; set; } = "";
    public string PlanHash { get; set; } = "";
    public int FromAccountId { get; set; }
    public int TargetAccountId { get; set; }

    /// <summary>Merge names one binding; a split may name several.</summary>
    public string BindingId { get; set; } = "";
    public List<string> BindingIds { get; set; } = [];
    public DateTime? EffectiveFrom { get; set; }
    public List<int> BalanceIds { get; set; } = [];
    public List<int> TransactionIds { get; set; } = [];
    public string CurrencyCode { get; set; } = "";
    public int MovedTransactionCount { get; set; }
    public int MovedBalanceCount { get; set; }
    public DateTime PreparedAtUtc { get; set; }
    public DateTime? CommittedAtUtc { get; set; }
    /// <summary>
    /// One entry per file the mutation rewrites. The before and after hashes show which side of the
    /// write a file is on.
    /// </summary>
    public List<AccountSourceMutationFileState> Files { get; set; } = [];

    /// <summary>
    /// The canonical-data version the preview was computed against, recorded
    /// before any file is touched. Empty on a sealed plan that predates identity
    /// fingerprints; such a plan keeps the original compatibility path.
    /// </summary>
    public string? NormalizationVersion { get; set; } = "";
}

internal sealed class AccountSourceMutationFileState
{
    public string FileName { get; set; } = "";
    /// <summary>
    /// Compared with the file on disk to tell an untouched file from one already written.
    /// </summary>
    public string BeforeHash { get; set; } = "";
    public string AfterHash { get; set; } = "";

    /// <summary>The exact bytes of the proposed file, embedded so a
    /// partially-applied write can be reconstructed later.</summary>
    public string AfterText { get; set; } = "";
}
