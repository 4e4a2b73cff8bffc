using ZenviVia.Core;

namespace ZenviVia.Services;

/// <summary>What a backup run wrote.</summary>
public sealed class BackupResult
{
    /// <summary>Whether a backup was made; a backup that did not start or stopped carries an <see cref="ErrorMessage"/>.</summary>
    public BackupOutcome Outcome { get; init; } = BackupOutcome.Created;
    public string ErrorMessage { get; init; } = "";
    public string Path { get; init; } = "";
    public string FileName { get; init; } = "";
    public DateTime CreatedAt { get; init; }
    public long SizeBytes { get; init; }
    public long UncompressedBytes { get; init; }
    public int FileCount { get; init; }
    public int FilesSkipped { get; init; }
    public IReadOnlyList<string> SkippedFiles { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> NotStoredExactly { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> LeftOutByName { get; init; } = Array.Empty<string>();
    /// <summary>Every skipped file is named in SkippedFiles (none was left out of the list).</summary>
    public bool SkippedFilesFullyNamed { get; init; } = true;
    /// <summary>Links in the data folder that the backup did not follow.</summary>
    public IReadOnlyList<string> LinksLeftOut { get; init; } = Array.Empty<string>();
    public int DurationMs { get; init; }
    public int OldBackupsPruned { get; set; }
    /// <summary>What an incomplete backup lacks, for a receipt: the files it doesn't hold, or that its list can't name them all.</summary>
    public string IncompleteDetail => SkippedFiles.Count > 0
        ? $"it doesn't hold {BackupService.OmittedFilesNamed(SkippedFiles)}.{SkippedFilesListSentence}"
        : SkippedFilesListSentence.TrimStart();
    /// <summary>A sentence for a receipt when the backup's list of what it skipped names only some of them; empty otherwise.</summary>
    public string SkippedFilesListSentence => SkippedFilesFullyNamed
        ? ""
        : " Its list of the files it lacks names only some of them or can't be read in full.";
}

/// <summary>The list of skipped files a backup carries, and whether it names every one.</summary>
public sealed record SkippedFilesList(IReadOnlyList<string> Names, bool FullyNamed);

/// <summary>Whether a backup recorded the links it left out, and which.</summary>
public enum LinksLeftOutState { None, Recorded, Unreadable }

/// <summary>A backup's record of the links it left out: none, a readable list, or a record that can't be read.</summary>
public sealed record LinksLeftOutRecord(LinksLeftOutState State, IReadOnlyList<string> Links, int Count)
{
    public static LinksLeftOutRecord NoRecord { get; } = new(LinksLeftOutState.None, Array.Empty<string>(), 0);
    public static LinksLeftOutRecord CannotBeRead { get; } = new(LinksLeftOutState.Unreadable, Array.Empty<string>(), 0);
    public static LinksLeftOutRecord Of(IReadOnlyList<string> links) => new(LinksLeftOutState.Recorded, links, links.Count);
}

/// <summary>How far a data-folder switch (explore, clear, load) got, so a failure can say what was done.</summary>
public sealed class DataFolderTransitionProgress
{
    public bool SafetyBackupAttempted { get; set; }
    public BackupResult? SafetyBackup { get; set; }
    public bool TransitionStarted { get; set; }
}

/// <summary>What a data-folder transition returned, and the safety backup taken before it (if one was kept).</summary>
public sealed record DataFolderTransitionResult<T>(T Result, BackupResult? SafetyBackup);

/// <summary>What a restore did.</summary>
public sealed class RestoreResult
{
    public string RestoredFrom { get; init; } = "";
    public RestoreMode Mode { get; init; }
    public int FilesRestored { get; init; }
    public string SafetyBackupFileName { get; init; } = "";
    public LinksLeftOutRecord SafetyBackupLinksLeftOut { get; init; } = LinksLeftOutRecord.NoRecord;
    public LinksLeftOutRecord SourceLinksLeftOut { get; init; } = LinksLeftOutRecord.NoRecord;
    /// <summary>The files the backup lacks that the user agreed to restore without.</summary>
    public IReadOnlyList<string> OmittedFiles { get; init; } = Array.Empty<string>();
    /// <summary>Whether the passphrase typed for the backup opened its data; null when none was tried.</summary>
    public bool? UnlockedWithBackupPassphrase { get; init; }
    /// <summary>False when the restore stopped; <see cref="ErrorMessage"/> says why.</summary>
    public bool Success { get; init; } = true;
    public string ErrorMessage { get; init; } = "";
    public int RestoredFiles => FilesRestored;
    public bool IsCleanRestore => Mode == RestoreMode.Clean;
    /// <summary>The files the backup lacked that the restore went on without.</summary>
    public IReadOnlyList<string> Imperfect => OmittedFiles;

    public static RestoreResult Failed(string fileName, RestoreMode mode, string message) =>
        new() { RestoredFrom = fileName, Mode = mode, Success = false, ErrorMessage = message };
}

/// <summary>A restore that stopped, with the safety backup it made first (if any).</summary>
public sealed class RestoreFailedException : Exception
{
    public RestoreFailedException(string message, string safetyBackupFileName, Exception? inner = null)
        : base(message, inner) => SafetyBackupFileName = safetyBackupFileName;

    public string SafetyBackupFileName { get; }
    public LinksLeftOutRecord SafetyBackupLinksLeftOut { get; init; } = LinksLeftOutRecord.NoRecord;
}

/// <summary>A set-aside whose snapshot could not be made complete, so nothing was moved.</summary>
public sealed class SetAsideSnapshotIncompleteException : IOException
{
    public SetAsideSnapshotIncompleteException(string message, Exception inner, string? blockingFile = null)
        : base(message, inner) => BlockingFile = blockingFile;

    /// <summary>The file (or unlisted folder, ending in /) that kept the snapshot from being complete, when known.</summary>
    public string? BlockingFile { get; }
}

/// <summary>Credentials bound to this machine that a restore keeps rather than overwrites.</summary>
public enum MachineBoundCredentialKind { License, Activation, LegalAcceptance, Device, AppPassword, DataKey }

/// <summary>How far a restore from a recovery-keyed backup got (its journal's phase).</summary>
public enum KeyedRestorePhase { Untouched, Prepared, Replacing, Installing, Installed, Complete, Abandoning, Unreadable }

/// <summary>What proved the restored folder's data.</summary>
public enum KeyedRestoreFolderProof { None, Backup, Snapshot, Household }

public enum KeyedRestoreOutcome
{
    Restored, RestoredSessionOnly, NothingToFinish, BackupChanged, RestoreIncomplete, NotAnAutomaticBackup,
    NoRecoveryKey, KeyNotRecognized, NotThisBackupsKey, RecoveryInformationDamaged, SetUpByANewerBrimeMex, DataNotProven,
}

/// <summary>Why a typed recovery key can't open a backup's key wrap.</summary>
public enum KeyedRestoreKeyRefusal
{
    None, NoRecoveryKey, KeyNotRecognized, NotThisBackupsKey, NotAnAutomaticBackup, RecoveryInformationDamaged, SetUpByANewerBrimeMex,
}

public enum KeyedRestoreCompleteOutcome { Completed, NothingToComplete, NotInstalled, NotVerified }

public enum KeyedRestoreAbandonOutcome { Abandoned, NothingToAbandon, NeedsAcknowledgment }

/// <summary>The ways out of an unfinished keyed restore.</summary>
public enum KeyedRestoreExit { RollBack, CompleteInPlace, Finish, Abandon }

/// <summary>The result of a keyed restore attempt.</summary>
public sealed record KeyedRestoreResult(
    KeyedRestoreOutcome Outcome,
    DataKeyProof? Proof,
    string SafetyBackupFileName,
    int FilesRestored,
    DataRecoveryKey.ParseStatus KeyParse)
{
    public LinksLeftOutRecord SafetyBackupLinksLeftOut { get; init; } = LinksLeftOutRecord.NoRecord;
    public LinksLeftOutRecord SourceLinksLeftOut { get; init; } = LinksLeftOutRecord.NoRecord;
    public IReadOnlyList<string> OmittedFiles { get; init; } = Array.Empty<string>();
}

/// <summary>What an unfinished keyed restore left, and which exits it offers.</summary>
public sealed record KeyedRestoreExits(
    KeyedRestorePhase Phase,
    string Archive,
    string Snapshot,
    bool ArchiveMatches,
    bool SnapshotMatches,
    bool CanFinish,
    bool FinishNeedsNoRollbackPointAcknowledgment,
    bool CanRollBack,
    bool CanCompleteInPlace,
    bool CanAbandon,
    bool AbandonNeedsAcknowledgment,
    bool ResumableButUnwitnessed,
    bool FolderOpensHere,
    KeyedRestoreExit Recommended,
    bool FolderNotVerified,
    KeyedRestoreFolderProof Proven,
    bool KeepWasUnverified,
    string? OmissionsRefusal)
{
    public string ArchiveSha256 { get; init; } = "";
    public LinksLeftOutRecord? ArchiveLinksLeftOut { get; init; }
    public LinksLeftOutRecord? SnapshotLinksLeftOut { get; init; }
    public bool MayHoldTheSnapshot { get; init; }
    public IReadOnlyList<string>? ArchiveOmittedFiles { get; init; }
    public bool ArchiveOmissionsUnknown { get; init; }
    /// <summary>The archive's omissions could not be confirmed.</summary>
    public bool OmissionsUnconfirmed => ArchiveOmissionsUnknown;
    public bool HoldsTheSnapshot => MayHoldTheSnapshot;
}

/// <summary>Whether "back up now" made a backup, had nothing to back up, or failed.</summary>
public enum BackupOutcome { Created, NothingToBack, Failed }
