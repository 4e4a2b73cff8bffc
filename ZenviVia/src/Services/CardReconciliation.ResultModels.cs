/*
 * Holds the records that carry card reconciliation data: input rows for map and tracker lists, a
 * vertex type with derived labels and balances, per-vertex facts, and grouped results. Each vertex
 * records whether it came from the tracker side and its index in that source list. Facts attach
 * candidate counts and totals, or write-key status and adjacent map indexes, to a vertex.
 * Components gather those facts with a cell, reason, tracker total and advice tokens, and the
 * result lists components.
 */
namespace ZenviVia.Services;

public sealed record CardMapRowInput(
    string Name,
    string Last4,
    decimal Balance,
    bool HasBalance,
    bool Closed = false);

public sealed record CardTrackerRowInput(
    string Name,
    string Last4,
    decimal Balance,
    bool HasBalance);

public sealed record CardVertex(
    bool IsTracker,
    int SourceIndex,
    string Name,
    string Last4,
    decimal Balance,
    bool HasBalance)
{
    public string DisplayName => CardReconciliation.DisplayNameFor(Name);
    public string Label
    {
        get
        {
            // When Last4 yields no digits the label is just the display name; otherwise the digits
            // are appended, as in "Name (••1234)".
            var digits = Account.DigitsOnly(Last4);
            return digits.Length > 0 ? DisplayName + " (••" + digits + ")" : DisplayName;
        }
    }
    public string LabelKey => CardReconciliation.LabelKeyFor(Label);
    /// <summary>
    /// Missing and negative balances both count as zero: Balance -25 gives 0, while 40 with
    /// HasBalance gives 40.
    /// </summary>
    public decimal CountedBalance => HasBalance ? Math.Max(0m, Balance) : 0m;
}

public sealed record CardMapFact(
    CardVertex Row,
    int DirectCandidateCount,
    decimal DirectCandidateTotal,
    int NonDirectTrackerCount);

public sealed record CardTrackerFact(
    CardVertex Row,
    bool WriteKeySafe,
    CardWriteKeyReason WriteKeyReason,
    IReadOnlyList<int> AdjacentMapSourceIndexes,
    CardClosureState Closure = CardClosureState.NotRecordedClosed);

public sealed class CardReconciliationComponent
{
    /// <summary>
    /// These lists default to empty arrays when an initializer leaves them unset.
    /// </summary>
    public IReadOnlyList<CardMapFact> MapRows { get; init; } = Array.Empty<CardMapFact>();
    public IReadOnlyList<CardTrackerFact> TrackerRows { get; init; } = Array.Empty<CardTrackerFact>();
    public CardReconciliationCell Cell { get; init; }
    public CardWriteKeyReason APrimeReason { get; init; }
    public decimal ComponentTrackerTotal { get; init; }
    public IReadOnlyList<CardAdviceToken> Tokens { get; init; } = Array.Empty<CardAdviceToken>();
}

public sealed class CardReconciliationResult
{
    /// <summary>
    /// One shared instance with no components; its init-only property cannot be reassigned
    /// afterwards.
    /// </summary>
    public static readonly CardReconciliationResult Empty = new();
    public IReadOnlyList<CardReconciliationComponent> Components { get; init; } = Array.Empty<CardReconciliationComponent>();
}
