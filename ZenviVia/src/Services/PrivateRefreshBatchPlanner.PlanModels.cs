/*
 * Plain data shapes for planning a batch refresh: input artifacts carry observed activity dates, a
 * content fingerprint and source-account evidence, and the output plan sorts per-artifact plans
 * into keyed groups alongside batch-wide counters.
 */
namespace ZenviVia.Services;

public sealed class PrivateRefreshBatchArtifact
{
    public string ArtifactId { get; init; } = "";
    public DateTime? ObservedActivityStart { get; init; }
    public DateTime? ObservedActivityEnd { get; init; }
    public bool PeriodIsSourceDeclaredCoverage { get; init; }
    public string ContentFingerprint { get; init; } = "";
    public string DetectedFormat { get; init; } = "";
    public List<PrivateRefreshSourceAccountEvidence> SourceAccounts { get; init; } = [];
}

public sealed class PrivateRefreshSourceAccountEvidence
{
    public string SourceAccountRef { get; init; } = "";
    public string DisplayLabel { get; init; } = "";
}

public sealed class PrivateRefreshBatchPlan
{
    public int ExactDuplicateCount { get; init; }
    public int PossibleObservedOverlapCount { get; init; }
    public int SourceDeclaredCoverageGapCount { get; init; }
    public int MixedAccountArtifactCount { get; init; }
    public int UnresolvedIdentityCount { get; init; }
    /// <summary>
    /// Collections here and in the other classes start as empty lists rather than null.
    /// </summary>
    public List<PrivateRefreshBatchGroup> Groups { get; init; } = [];
}

public sealed class PrivateRefreshBatchGroup
{
    public string GroupKey { get; init; } = "";
    public string DisplayLabel { get; init; } = "";
    public string IdentityKind { get; init; } = "";
    public List<PrivateRefreshBatchArtifactPlan> Artifacts { get; init; } = [];
}

/// <summary>
/// Mirrors the input artifact's period, format and account fields but drops ContentFingerprint,
/// adding a duplicate link and a list of attention entries.
/// </summary>
public sealed class PrivateRefreshBatchArtifactPlan
{
    public string ArtifactId { get; init; } = "";
    public DateTime? ObservedActivityStart { get; init; }
    public DateTime? ObservedActivityEnd { get; init; }
    public bool PeriodIsSourceDeclaredCoverage { get; init; }
    public string DetectedFormat { get; init; } = "";
    public List<PrivateRefreshSourceAccountEvidence> SourceAccounts { get; init; } = [];
    /// <summary>
    /// Unlike the init-only members, this has a public setter, so it can be assigned after the plan
    /// entry is constructed.
    /// </summary>
    public string ExactDuplicateOfArtifactId { get; set; } = "";
    public List<PrivateRefreshBatchAttention> Attentions { get; init; } = [];
}

public sealed class PrivateRefreshBatchAttention
{
    public string Code { get; init; } = "";
    public string RelatedArtifactId { get; init; } = "";
}
