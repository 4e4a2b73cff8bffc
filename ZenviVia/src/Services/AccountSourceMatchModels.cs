using System;
using System.Collections.Generic;

namespace ZenviVia.Services;

/// <summary>
/// What AccountSourceMatchPlanner.Build compares: the incoming source's identity evidence against
/// the existing bindings that could be the same account.
/// </summary>
public sealed class AccountSourceMatchRequest
{
    public string CurrencyCode { get; set; } = "";
    public string NormalizationVersion { get; set; } = "";
    public AccountSourceIdentityEvidence Incoming { get; set; } = new();
    public List<AccountSourceMatchCandidate> Candidates { get; set; } = [];
}

/// <summary>
/// One existing binding offered as a match: its account, its lifecycle status ("active",
/// "degraded", "revoked", "replaced", "closed", "reopened") and whether the caller found the
/// balances continuous ("consistent", "inconsistent", "unknown").
/// </summary>
public sealed class AccountSourceMatchCandidate
{
    public int AccountId { get; set; }
    public string BindingId { get; set; } = "";
    public string Status { get; set; } = "";
    public string BalanceContinuity { get; set; } = "";
    public AccountSourceIdentityEvidence Evidence { get; set; } = new();
}

/// <summary>The identity facts a source reports about one account, and a sample of its rows.</summary>
public sealed class AccountSourceIdentityEvidence
{
    public string SourceKind { get; set; } = "";
    public string ProviderKey { get; set; } = "";
    public string ConnectionKey { get; set; } = "";
    public string ProviderAccountKey { get; set; } = "";
    public string InstitutionKey { get; set; } = "";
    public string Mask { get; set; } = "";
    public string OfficialName { get; set; } = "";
    public string AccountType { get; set; } = "";
    public string SourceIdentityVersion { get; set; } = "";
    public List<AccountSourceObservedTransaction> ObservedTransactions { get; set; } = [];
}

/// <summary>One observed row, as the cross-source transaction fingerprint reads it.</summary>
public sealed class AccountSourceObservedTransaction
{
    public DateTime Date { get; set; }
    public long AmountMinorUnits { get; set; }
    public string NormalizedDescription { get; set; } = "";
}

/// <summary>
/// The planner's verdict: DecisionCode is "recommended" (with the account and binding), or the
/// first reason none was ("no-eligible-candidate", "below-threshold", "continuity-required",
/// "repeated-fingerprint-collision", "ambiguous-lead"). Candidates are listed best first.
/// </summary>
public sealed class AccountSourceMatchPlan
{
    public string ContractVersion { get; init; } = "";
    public string FingerprintVersion { get; init; } = "";
    public int AutomaticMatchThreshold { get; init; }
    public int RequiredScoreLead { get; init; }
    public string DecisionCode { get; init; } = "";
    public int? RecommendedAccountId { get; init; }
    public string RecommendedBindingId { get; init; } = "";
    public List<AccountSourceMatchCandidateResult> Candidates { get; init; } = [];
}

/// <summary>One candidate's score, the components that earned it and any conflicts found.</summary>
public sealed class AccountSourceMatchCandidateResult
{
    public int AccountId { get; init; }
    public string BindingId { get; init; } = "";
    public string Status { get; init; } = "";
    public int Score { get; init; }
    public bool IsLifecycleEligible { get; init; }
    public bool HasContinuityEvidence { get; init; }
    public int UniqueOverlapCount { get; init; }
    public int CollisionFingerprintCount { get; init; }
    public List<AccountSourceMatchScoreComponent> Components { get; init; } = [];
    public List<string> ConflictCodes { get; init; } = [];
}

/// <summary>Points one piece of matching evidence added to a candidate's score, and why.</summary>
public sealed class AccountSourceMatchScoreComponent
{
    public string Code { get; init; } = "";
    public int Points { get; init; }
    public string Explanation { get; init; } = "";
}
