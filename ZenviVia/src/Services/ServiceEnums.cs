/*
 * Declares assorted service enums for draw tempo, resource kind, restore mode, runtime observation
 * and snapshot acceptance, set-aside kinds, shell parent probing and watch decisions, and vesting
 * frequency.
 */
namespace ZenviVia.Services;

public enum OwnerDrawTempo
{
    Steady,
    Spike,
    Quiet,
}

public enum ResourceKind
{
    Official,
    Educational,
}

public enum RestoreMode
{
    Overlay,
    Clean,
}

internal enum RuntimeObservationKind
{
    ContentAuthenticated,
    KernelMetadataOsState,
}

/// <summary>
/// Rejected is zero, so an unset acceptance value reads as a rejection.
/// </summary>
internal enum RuntimeSnapshotAcceptance
{
    Rejected,
    Accepted,
    MissingPreviouslyObserved,
}

public enum SetAsideKind
{
    AccountChange,
    FinancialSave,
    UnfinishedRestore,
    BusinessCorrection,
    Other,
}

public enum ShellParentProbe
{
    Unknown,
    Gone,
    AliveAndOlderThanUs,
    AliveButYoungerThanUs,
}

public enum ShellWatchDecision
{
    KeepRunning,
    Watch,
    StopNow,
}

public enum VestFrequency
{
    Monthly,
    Quarterly,
    SemiAnnual,
    Annual,
}
