namespace ZenviVia.Services;

/// <summary>
/// Whether a tracked credit card is recorded closed on Accounts. A card with no closure record is
/// NotRecordedClosed (the default), which the card summary reads as Open; Unresolved means the
/// closed-account match was ambiguous, so utilization can't be computed. Card reconciliation says
/// how a tracker row met closed account rows: None (not recorded closed), DirectOnly (its one
/// adjacent map row is closed: Closed) or Mixed (a closed row among several: Unresolved).
/// </summary>
public enum CardClosureState
{
    NotRecordedClosed,
    Closed,
    Unresolved,
    Open = NotRecordedClosed,
    None = NotRecordedClosed,
    DirectOnly = Closed,
    Mixed = Unresolved,
}
