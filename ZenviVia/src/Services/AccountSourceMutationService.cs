/*
 * Declares the records for a preview of moving a binding's transactions from one account to
 * another from an effective date, with an apply flag and a plan hash.
 */
using System.Security.Cryptography;

namespace ZenviVia.Services;

public sealed record AccountSourceSplitPreview(
    string BindingId,
    int FromAccountId,
    int TargetAccountId,
    DateTime EffectiveFrom,
    IReadOnlyList<int> MovableTransactionIds,
    IReadOnlyList<AccountSourceMutationReviewItem> ReviewItems,
    IReadOnlyList<string> AffectedStatementPeriodIds,
    bool CanApply,
    string PlanHash);

/// <summary>
/// A single transaction flagged for review, with a code and a readable explanation.
/// </summary>
public sealed record AccountSourceMutationReviewItem(
    int TransactionId,
    string Code,
    string Explanation);
