namespace ZenviVia.Services;

/// <summary>
/// Where a card component falls when its account maps and balance-tracker rows are counted
/// (CardReconciliation.Classify): A/A′ one map and one tracker (A′ when the write key or label is
/// not safe), B one map with several trackers, C one tracker, D several, E/E′ and F the map-only
/// cases, G1/GN trackers with no map, Empty nothing.
/// </summary>
public enum CardReconciliationCell
{
    Empty,
    A,
    APrime,
    B,
    C,
    D,
    E,
    EPrime,
    F,
    G1,
    GN,
}

/// <summary>Why a matched card's tracker row can't be written back by its key.</summary>
public enum CardWriteKeyReason
{
    None,
    WriteKeyBlank,
    WriteKeyShared,
    LabelCollision,
}

/// <summary>The advice pieces a card component's reconciliation row is told with.</summary>
public enum CardAdviceToken
{
    MatchedComparison,
    UpdateImperative,
    AddImperative,
    MultiCandidate,
    ComponentTrackerTotal,
    IdentityUnresolvedTracker,
    IdentityUnresolvedMap,
    NotCounted,
    RegularClose,
    BridgeDisclosure,
    ZeroDirectCandidates,
}
