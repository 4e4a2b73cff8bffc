namespace ZenviVia.Services;

/// <summary>Where the startup recovery of an interrupted account-source change stands.</summary>
public enum AccountSourceRecoveryState
{
    /// <summary>Recovery has not run yet in this process.</summary>
    NotRun,
    /// <summary>Recovery ran and the ledger is trustworthy.</summary>
    Completed,
    /// <summary>Recovery ran and could not finish; ordinary requests stay held.</summary>
    Failed,
    /// <summary>Another window holds the recovery lease, so this one could not run it.</summary>
    BlockedByAnotherWindow,
}
