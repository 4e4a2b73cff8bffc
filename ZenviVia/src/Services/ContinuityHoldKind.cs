namespace ZenviVia.Services;

/// <summary>What a <see cref="ContinuityHold"/> says this machine still owes the household.</summary>
public enum ContinuityHoldKind
{
    /// <summary>Nothing owed; writes are not held.</summary>
    None,
    /// <summary>A Phone review decision was begun and not finished.</summary>
    UnfinishedDecision,
    /// <summary>The continuity state can't be read, so writes stay held and nothing can finish.</summary>
    Unreadable,
}
