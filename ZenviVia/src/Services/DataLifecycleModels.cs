using System;
using System.IO;
using ZenviVia.Core;

namespace ZenviVia.Services;

/// <summary>The outcome of moving finished data aside: the set-aside folder's name, its path, how many
/// entries went with it, and — when set-aside then reopened itself — the name of the data folder that
/// reopened in its place, which is what the window should switch to, so the caller needn't re-read the
/// registry to learn it. That name is null when nothing reopened: then the current data folder moved
/// aside and the registry is left empty, held until Set Up or Open picks the next one.
/// <para>Reopened and FinishedInstead say which of the two follow-ups happened; NothingMoved is simply
/// EntriesMoved == 0, and means the current data folder already held no entries of its own.</para></summary>
public sealed record DataSetAsideResult(string FolderName, string FolderPath, int EntriesMoved,
    string? ReopenedFolderName = null)
{
    /// <summary>True when set-aside reopened a data set in one move.</summary>
    public bool Reopened => ReopenedFolderName != null;

    /// <summary>Just the entries' file name when exactly one went with the folder, otherwise null: the
    /// content-free word a toast, clipboard and roster may use.</summary>
    public string? MovedFileName { get; init; }

    /// <summary>True when set-aside moved only the data set the markers already show as held, so the warning
    /// banner finished the set instead of writing one: the data folder is unchanged, and the banner must say
    /// so plainly rather than claim data was moved away.</summary>
    public bool FinishedInstead { get; init; }

    /// <summary>
    /// Defined only from the count, so a result that reopened or finished instead still reports
    /// NothingMoved whenever no entries went with the folder.
    /// </summary>
    public bool NothingMoved => EntriesMoved == 0;
}

/// <summary>Set-aside could not build, in full, the destination folder it chose for the data. Nothing was
/// moved when this surfaced; the build was removed first, and the registry, journal and mirror were never
/// touched, so the folder still holds your data unchanged. The message names the entry that failed, and on
/// Linux where that entry was: your data's own file is named as such, any other is called your security
/// file.</summary>
public sealed class SetAsideMoveException : IOException
{
    /// <summary>The file that could not be moved: your data's own file, or the security file that lets it
    /// open, which is a different thing and must not be described as your data.</summary>
    public string EntryName { get; }
}

/// <summary>The set-aside journal is present but unreadable or damaged. A journal and its staging
/// folder are evidence of a move in progress: written in full before anything moved, and deleted
/// only after the whole move finished. The journal is the record of that move, and a damaged one does
/// not license moving your data anywhere without it. The journal is kept (renamed aside
/// when it is damaged) and the message names what to do.</summary>
public sealed class SetAsideJournalUnreadableException : IOException
{
    /// <summary>
    /// Null when the damaged journal was not renamed aside; otherwise the name it was kept under,
    /// for the message to point to.
    /// </summary>
    public string? KeptAs { get; }
}

/// <summary>Nothing was saved because BrimeMex is part-way through a set-aside move.
/// <para>A set-aside move relocates your data folder, so while it is under way BrimeMex declines to
/// write anywhere rather than write somewhere about to be moved aside or given back. The move finishes
/// forward automatically the next time your data folder opens; finishing it early is the banner's Finish
/// action. Nothing new is saved until the move is done.</para></summary>
public sealed class SetAsideUnfinishedWriteRefusedException : InvalidOperationException
{
    /// <summary>
    /// The message is fixed and takes no path, so the refusal reads the same wherever it is raised.
    /// </summary>
    public SetAsideUnfinishedWriteRefusedException()
        : base("Nothing was saved. BrimeMex is part-way through moving your data between your data folder "
            + "and a set-aside folder, so nothing new is saved until that move finishes. Open the unlock "
            + "screen and select Finish.")
    {
    }
}

/// <summary>
/// Raised when the set-aside folder is blocked by something already there; FolderName names that
/// folder for the message.
/// </summary>
public sealed class SetAsideFolderObstructedException : IOException
{
    public string FolderName { get; }
}

/// <summary>
/// Raised when the journal could point at more than one folder; Folders lists every candidate so
/// none is chosen by guesswork.
/// </summary>
public sealed class SetAsideJournalAmbiguousException : IOException
{
    public System.Collections.Generic.IReadOnlyList<string> Folders { get; }
}

/// <summary>Writing a move into the set-aside journal failed, so the move would have begun with its
/// journal holding the older entry. That journal is the one place a later finish-the-move pass would
/// look for this move, so beginning it would have left a half-moved data folder to finish from the
/// WRONG folder. Started-ness therefore gates on writing the journal, not on later milestones. The
/// usual cause is the backups folder being read-only or held open by another program.</summary>
public sealed class SetAsideJournalIoException : IOException
{
    /// <summary>
    /// The underlying I/O failure is kept as the inner exception for the diagnostic log, while the
    /// message stays in plain words.
    /// </summary>
    public SetAsideJournalIoException(Exception inner)
        : base(
            "BrimeMex couldn't update its record of this move in the backups folder, usually "
            + "because that folder is read-only or another program has the record open. "
            + "Nothing was deleted. Make sure the backups folder isn't read-only or open in "
            + "another program, then try again.",
            inner)
    {
    }
}

/// <summary>The backups folder that holds the move journal can't be listed, usually because of its
/// permissions. Failing to look may not be read as PROOF of no journal: the journal is the only thing
/// that knows where a move of your data is going, so acting as if there were none could leave it
/// half-moved. Stop and say so; nothing was changed.</summary>
public sealed class SetAsideFolderUnlistableException : IOException
{
    /// <summary>
    /// The inner exception is optional because listing can fail without an exception to carry, for
    /// example when a check finds the folder unreadable.
    /// </summary>
    public SetAsideFolderUnlistableException(string backupsFolder, Exception? inner = null)
        : base(
            "BrimeMex can't look inside your backups folder (" + backupsFolder + "), usually because "
            + "its permissions changed, so it can't tell where this move of your data was going. "
            + "Nothing was moved or deleted, and your data stays held here so nothing new is saved "
            + "into a half-moved folder. Restore your user account's access to that folder, then "
            + "select Finish again.",
            inner)
    {
    }
}

/// <summary>BrimeMex found its note that a move of your data was under way, but no move was: it
/// had finished, or it never started. Nothing is split. Finishing forward empties a data folder
/// the learner is using, so an unexplained note is never finished forward: nothing is moved or
/// deleted and the data folder opens as it is.</summary>
public sealed class SetAsideNothingUnderWayException : InvalidOperationException
{
    /// <summary>
    /// Deriving from InvalidOperationException rather than IOException marks this as a state
    /// mismatch, not a file failure, so IOException handlers do not catch it.
    /// </summary>
    public SetAsideNothingUnderWayException()
        : base("BrimeMex found its note that a move of your data was under way, but no move was: it "
            + "had finished, or it never started. Nothing is split, and nothing was moved or deleted. "
            + "Your data folder opens as it is.")
    {
    }
}

/// <summary>A move of your data was under way AND its record is no longer readable.
/// <para>The staging folder still exists, so nothing has been deleted and your data stays reachable
/// where it is. Until the record is readable and matching again nothing may open or split. The backups
/// folder must stay in place until you can get the record back.</para></summary>
public sealed class SetAsideRecordsLostException : IOException
{
    /// <summary>
    /// Names the staging folder that still exists, so the message can tell the learner where the
    /// data is still reachable.
    /// </summary>
    public string FolderName { get; }
}

/// <summary>The staging folder still holds entries after a set-aside move.
/// <para>Nothing has been deleted. The folder stays where it is: finish the move again, or restore the
/// folder to where your data is. It is never deleted with data still inside it.</para></summary>
public sealed class SetAsideNotEmptiedException : IOException
{
    /// <summary>
    /// The staging folder that still holds entries; it is kept, never deleted, while anything
    /// remains inside it.
    /// </summary>
    public string Folder { get; }
}

/// <summary>The backups folder is missing while data is being moved.
/// <para>BrimeMex has not restored or deleted anything; what is lost is its note of which folders take
/// part in this move.</para></summary>
public sealed class SetAsideBackupsMissingException : IOException
{
    /// <summary>The backups folder path as it is rendered in this build's locale, for the learner-facing
    /// message only.</summary>
    public string BackupsFolder { get; }

    /// <summary>True only when the backups folder could not be found anywhere.</summary>
    public bool GoneForGood { get; }
}

/// <summary>The witness note could not be updated because the data folder refused the write.
/// <para>The note is BrimeMex's only record that your data is in the middle of being moved, so a write
/// that was refused blocks the move too. The usual cause is your data folder being read-only or a program
/// having the note open.</para></summary>
public sealed class SetAsideWitnessIoException : IOException
{
    /// <summary>
    /// The witness path is placed in the message so the learner can find the file another program
    /// may have open.
    /// </summary>
    public SetAsideWitnessIoException(string witnessPath, Exception inner)
        : base("BrimeMex couldn't update its note that your data is being moved (" + witnessPath + "), "
            + "usually because your data folder is read-only or another program has that file open. "
            + "Nothing was deleted. Make sure the data folder isn't read-only and close any program "
            + "using that file, then try again.", inner)
    {
    }
}

/// <summary>Moving your data aside to a destination you chose wouldn't have worked at all, so nothing was
/// moved, written or deleted.
/// <para>The location you gave is inside your data folder. BrimeMex keeps everything it writes inside your
/// data folder in a fixed set of dot-folders, and every pass over that folder treats anything it doesn't
/// recognize as mystery data to complain about. Filing the set-aside folder there would mean that mystery
/// report on every restart forever; BrimeMex never restructures the folder it has been given, so it refuses
/// here, where the choice is still fresh in the dialog and a message can say plainly why it can't be done.
/// Pick any location outside your data folder.</para></summary>
public sealed class SetAsideDestinationInsideDataException : InvalidOperationException
{
    /// <summary>
    /// The message is supplied by the caller, which knows the chosen location and the data folder
    /// it falls inside.
    /// </summary>
    public SetAsideDestinationInsideDataException(string message)
        : base(message)
    {
    }
}

/// <summary>Moving your data aside to a destination on another file system was refused before anything
/// was touched; the message names the remedy, such as choosing a destination on the same local file
/// system.</summary>
public sealed class SetAsideDestinationOnAnotherFileSystemException : InvalidOperationException
{
    /// <summary>
    /// The caller supplies the message so it can name the remedy suited to the destination that was
    /// refused.
    /// </summary>
    public SetAsideDestinationOnAnotherFileSystemException(string message)
        : base(message)
    {
    }
}

/// <summary>Moving a learner's files while either encrypted store is sealed or unreadable is refused, so
/// nothing was moved. Resolve whichever condition this names and retry.</summary>
/// <param name="MarkerPath">The marker that's holding it, for the diagnostic log.</param>
public sealed record EncryptionOffHold(string MarkerPath, string SealedStore, string UnreadableStore);

/// <summary>
/// Records a path that blocks reading encryption information, with the kind of entry found there.
/// </summary>
public sealed record EncryptionInformationObstruction(string Path, PathKind Kind);

/// <summary>
/// Records that encryption information is missing at Path, and the evidence file that shows it
/// should exist.
/// </summary>
public sealed record EncryptionInformationMissing(string Path, string EvidenceFile);

/// <summary>
/// Records that it could not be decided whether the store at Path is encrypted.
/// </summary>
public sealed record EncryptionInformationUndetermined(string Path, string Store);

/// <summary>An encryption migration could not move a file, and why.
/// <para>Nothing is removed or moved in either direction: the files stay as the interrupted pass left
/// them, which is a safe place.</para></summary>
/// <param name="FileName">The file that stopped it, for the diagnostic log.</param>
public sealed record EncryptionMigrationStop(
    string FileName,
    EncryptionMigrationStopCause Cause,
    string? Remedy = null,
    bool CouldNotRead = false)
{
    /// <summary>Files cannot be moved while they are in use; these two Win32 codes, carried in the low
    /// word of an exception's HResult, say a file is held open.</summary>
    private const int SharingViolation = 32; // ERROR_SHARING_VIOLATION
    /// <summary>
    /// Lock violations share the InUse cause with sharing violations in Classify.
    /// </summary>
    private const int LockViolation = 33;    // ERROR_LOCK_VIOLATION
    /// <summary>
    /// Disk-full codes are kept apart from the in-use codes so the stop can name freeing space as
    /// its remedy instead of closing a program.
    /// </summary>
    private const int DiskFull = 112;              // ERROR_DISK_FULL
    private const int HandleDiskFull = 39;        // ERROR_HANDLE_DISK_FULL

    /// <summary>
    /// Maps an exception raised while moving a file to the cause recorded in
    /// EncryptionMigrationStop. It is pure and never throws; a null argument is not handled here.
    /// </summary>
    public static EncryptionMigrationStopCause Classify(Exception ex)
    {
        // Access denial is checked by type before the HResult switch, so it is reported as
        // AccessDenied even when its low word would also match one of the codes below.
        if (ex is UnauthorizedAccessException) return EncryptionMigrationStopCause.AccessDenied;
        // Only the low 16 bits are compared because the Win32 error code sits in the low word of
        // an HResult; masking with 0xFFFF drops the facility and severity bits, so a sharing
        // violation wrapped as 0x80070020 still yields 32.
        switch (ex.HResult & 0xFFFF)
        {
            // A sharing violation and a lock violation both mean another program holds the file,
            // so they share the InUse cause.
            case SharingViolation:
            case LockViolation:
                return EncryptionMigrationStopCause.FileInUse;
            // Both disk-full codes map to one cause, so the caller shows a single remedy whichever
            // of the two the platform raised.
            case HandleDiskFull:
            case DiskFull:
                return EncryptionMigrationStopCause.NoFreeSpace;
            // Any code not listed, including an HResult of zero, falls through to Other rather
            // than being guessed at.
            default:
                return EncryptionMigrationStopCause.Other;
        }
    }
}
