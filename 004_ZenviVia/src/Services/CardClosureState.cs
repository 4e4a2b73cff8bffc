namespace ZenviVia.Services;

/// <summary>
/// Whether a tracked credit card is recorded closed on Accounts. A card with no closure record is
/// NotRecordedClosed (the default); Unresolved means the closed-account match was ambiguous, so
/// utilization can't be computed. Card reconciliation also says how a tracker row met closed
/// account rows: None, DirectOnly (its one adjacent map row is closed) or Mixed.
/// </summary>
public enum CardClosureState
{
    NotRecordedClosed,
    Open,
    Closed,
    Unresolved,
    None,
    DirectOnly,
    Mixed,
}
