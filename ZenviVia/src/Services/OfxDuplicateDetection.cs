namespace ZenviVia.Services;

/// <summary>
/// IsDuplicate has one flag for each incoming row, in the same order as the input.
/// </summary>
public sealed record AccountBalanceImportReview(
    int Added,
    int Skipped,
    IReadOnlyList<bool> IsDuplicate);

/// <summary>Which cross-source review limit was reached.</summary>
public enum CrossSourceReviewLimitKind
{
    Unspecified,
}

/// <summary>
/// Stops a cross-source review that would go past one of its limits; the kind and the
/// limit say which one was reached.
/// </summary>
public sealed class CrossSourceReviewLimitException : InvalidOperationException
{
    /// <summary>
    /// Kind and Limit default to Unspecified and 0 when the caller does not say which limit was
    /// reached.
    /// </summary>
    public CrossSourceReviewLimitException(
        string message,
        CrossSourceReviewLimitKind kind = CrossSourceReviewLimitKind.Unspecified,
        int limit = 0)
        : base(message)
    {
        Kind = kind;
        Limit = limit;
    }

    public CrossSourceReviewLimitKind Kind { get; }
    public int Limit { get; }
}

public sealed class SourceRowIdentityConflictException : InvalidOperationException
{
    /// <summary>
    /// IncomingIndex is the position of the conflicting row in the incoming batch.
    /// </summary>
    public SourceRowIdentityConflictException(int incomingIndex, string sourceRowIdentity)
        : base("A source-row identity conflicts with money, date, or destination already in the ledger.")
    {
        IncomingIndex = incomingIndex;
        SourceRowIdentity = sourceRowIdentity;
    }

    public int IncomingIndex { get; }
    public string SourceRowIdentity { get; }
}

/// <summary>
/// A source row whose stable source-row identity is new but whose amount, date, and
/// destination match unmarked ledger rows that may cover the same transaction through a
/// different feed. Such a row must be reviewed before it is added.
/// </summary>
public sealed class PossibleCrossSourceOverlapException : InvalidOperationException
{
    /// <summary>
    /// Carries the candidate and every possible ledger match, so a reviewer can decide whether the
    /// candidate should still be added.
    /// </summary>
    public PossibleCrossSourceOverlapException(
        LedgerTransaction candidate,
        IReadOnlyList<LedgerTransaction> possibleMatches)
        : base("A possible cross-source transaction overlap must be reviewed before these rows can be added.")
    {
        Candidate = candidate;
        PossibleMatches = possibleMatches;
    }

    public LedgerTransaction Candidate { get; }
    public IReadOnlyList<LedgerTransaction> PossibleMatches { get; }
}
