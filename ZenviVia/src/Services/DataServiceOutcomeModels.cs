namespace ZenviVia.Services;

/// <summary>Why an encryption change stopped on a file.</summary>
public enum EncryptionMigrationStopCause
{
    Other,
    FileInUse,
    AccessDenied,
    NoFreeSpace,
    DoesNotOpen,
    ExtensionEncryptionUnreadable,
    FileChangedBeforeCommit,
    FileReplacedMidCopy,
    WatcherStillRunning,
    NetworkSyncStillReading
}

/// <summary>What saving or removing the data recovery key came to.</summary>
public enum RecoveryKeySaveOutcome
{
    Saved,
    /// <summary>The key binding no longer matches this folder, data key or marker; nothing was changed.</summary>
    StaleWouldAmbiguous,
    /// <summary>This data folder can't hold a recovery key now.</summary>
    Unavailable,
    RestoreIncomplete,
    SetUpByANewerBrimeMex,
    /// <summary>The write was made but couldn't be read back; it may or may not be durable.</summary>
    Unconfirmed,
    /// <summary>The backend threw; the outcome is not known.</summary>
    BackendUnknown
}

/// <summary>What setting aside an unreadable import-review commit receipt did.</summary>
public enum UnreadableImportReceiptOutcome
{
    SetAside,
    SetAsideWithoutReviewPackage,
    RebuiltAsCommitted
}

/// <summary>A saved tax organizer section that can't be read back.</summary>
public sealed record UnreadableTaxOrganizer(int Year, string Field, string Section);

/// <summary>Whether a reviewed import's planned balance snapshots are already on disk: "none", "all" or
/// "inconsistent" (with the message to show).</summary>
public sealed record ImportReviewBalanceEvidence(string State, string FailureMessage)
{
    public static ImportReviewBalanceEvidence None() => new("none", "");
    public static ImportReviewBalanceEvidence All() => new("all", "");
    public static ImportReviewBalanceEvidence Inconsistent(string message) => new("inconsistent", message);
}

/// <summary>What one effective category line is on Schedule C.</summary>
public enum ScheduleCLineOutcome
{
    Counts,
    NotBusiness,
    Excluded,
    OwnerDraw,
    OwnerContribution,
    HeldOut
}
