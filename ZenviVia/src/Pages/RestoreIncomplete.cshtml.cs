/*
 * Drives the page for a keyed restore that stopped partway, offering the exits BackupService
 * describes: finish with the recovery key, roll back to the safety snapshot, complete in place, or
 * abandon. Every handler first runs Load, which fetches the exit description, orders the offered
 * exits and works out local access, encryption state and which backup files and link records can
 * be reported. A handler checks that its exit is allowed and calls the matching BackupService
 * operation. On success it reopens the recovery gate, builds a done message and clears Exits;
 * otherwise it sets Problem and reloads, landing on the home page once no restore remains.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZenviVia.Core;
using ZenviVia.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Logging;
using static ZenviVia.Services.ContinuityHold;

namespace ZenviVia.Pages;

public class RestoreIncompleteModel(BackupService backup, DataService data,
    AccountSourceRecoveryGate recoveryGate, ILogger<RestoreIncompleteModel> log) : PageModel {
    private readonly BackupService _backup = backup;
    private readonly DataService _data = data;
    private readonly AccountSourceRecoveryGate _recoveryGate = recoveryGate;
    private readonly ILogger<RestoreIncompleteModel> _log = log;

    /// <summary>
    /// These three flags stay false unless Load sees a restore whose phase isn't Unreadable.
    /// </summary>
    private bool _archiveOnDisk;
    private bool _snapshotOnDisk;
    private bool _archiveUnchecked;

    /// <summary>
    /// Null when there is no unfinished keyed restore, and handlers then redirect home. A
    /// successful exit also sets it to null so the page renders its done message instead of the
    /// choices.
    /// </summary>
    public KeyedRestoreExits? Exits { get; private set; }

    public IReadOnlyList<KeyedRestoreExit> OfferedExits { get; private set; } = [];

    /// <summary>The exits this restore allows, the recommended one first.</summary>
    internal static IReadOnlyList<KeyedRestoreExit> Order(KeyedRestoreExits exits) =>
        (from exit in new[]
            {
                KeyedRestoreExit.RollBack,
                KeyedRestoreExit.CompleteInPlace,
                KeyedRestoreExit.Finish,
                KeyedRestoreExit.Abandon
            }
            where exit switch
            {
                // Each candidate is kept only if its Can flag allows it. Abandon is also dropped
                // when the phase is Complete and completing in place is possible. OrderBy is
                // stable, so the recommended exit moves to the front and the rest keep the listed
                // order. With Recommended = Finish, and RollBack, Finish and Abandon allowed
                // outside the Complete phase, the result is [Finish, RollBack, Abandon]. If
                // Recommended isn't allowed, the base order stands.
                KeyedRestoreExit.RollBack => exits.CanRollBack,
                KeyedRestoreExit.CompleteInPlace => exits.CanCompleteInPlace,
                KeyedRestoreExit.Finish => exits.CanFinish,
                _ => exits.CanAbandon
                     && (exits.Phase != KeyedRestorePhase.Complete || !exits.CanCompleteInPlace)
            }
            orderby exit == exits.Recommended ? 0 : 1
            select exit).ToList();

    public bool ArchiveOnDisk => _archiveOnDisk;
    public bool SnapshotOnDisk => _snapshotOnDisk;

    /// <summary>The backup this restore came from couldn't be checked here.</summary>
    public bool ArchiveUnchecked => _archiveUnchecked;

    public LinksLeftOutRecord SnapshotLinksLeftOut { get; private set; } =
        LinksLeftOutRecord.NoRecord;

    public LinksLeftOutRecord ArchiveLinksLeftOut { get; private set; } =
        LinksLeftOutRecord.NoRecord;

    /// <summary>
    /// Reads the flags and records Load set, so it is only meaningful after Load. The backup part
    /// is empty when the restore holds the snapshot. It uses the unchecked-source sentence, told
    /// whether the file is missing, when the backup couldn't be checked, and otherwise the
    /// restored-from sentence. The snapshot sentence is appended only when the restore may hold the
    /// snapshot.
    /// </summary>
    private string ArchiveLinksLeftOutReceipt(KeyedRestoreExits exits) =>
        (exits.HoldsTheSnapshot ? ""
            : _archiveUnchecked
                ? BackupService.UncheckedSourceLinksLeftOutSentence(
                    exits.Archive, !_archiveOnDisk, true)
                : BackupService.RestoredFromLinksLeftOutSentence(
                    exits.Archive, ArchiveLinksLeftOut))
            + (exits.MayHoldTheSnapshot
                ? BackupService.LinksLeftOutSentence(exits.Snapshot, SnapshotLinksLeftOut)
                : "");

    /// <summary>Finishing with the key is allowed only on the computer BrimeMex
    /// itself is running on, not through a link.</summary>
    public bool OnThisComputer { get; private set; }

    /// <summary>
    /// Replaced in Load whenever a restore is pending.
    /// </summary>
    public RecoveryKeyEntryCopy.FolderOpens Opens { get; private set; } =
        RecoveryKeyEntryCopy.FolderOpens.WithRecoveryKey;

    [TempData]
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Set by a handler when its exit is refused or fails; the page shows it above the remaining
    /// choices.
    /// </summary>
    public string? Problem { get; private set; }

    public string? DoneTitle { get; private set; }
    public string? DoneMessage { get; private set; }

    /// <summary>
    /// True only after the key-finish path succeeds.
    /// </summary>
    public bool DoneByFinish { get; private set; }

    public IActionResult OnGet()
    {
        Load();
        return Exits == null ? Redirect("/") : Page();
    }

    /// <summary>Finish the restore with the recovery key entered.</summary>
    public IActionResult OnPostFinish(bool acceptNoRollbackPoint = false)
    {
        // Marks the response no-store, so the page rendered from a request that carries the
        // recovery key isn't kept by browsers or caches.
        Response.Headers.CacheControl = "no-store";
        Load();
        var exits = Exits;
        if (exits == null) return Redirect("/");
        // The three guards run in order (local access, exit allowed, acknowledgment) and return
        // the page without touching data or reloading.
        if (!OnThisComputer)
        {
            Problem = "Recovery keys can be created, replaced, removed or entered only on this computer itself, not through a remote link. Open BrimeMex on this computer.";
            return Page();
        }
        if (!exits.CanFinish)
        {
            Problem = "That choice isn't available for this restore now. Nothing was changed. The ways on are below.";
            return Page();
        }
        if (exits.FinishNeedsNoRollbackPointAcknowledgment && !acceptNoRollbackPoint)
        {
            Problem = "Tick the box to confirm, then choose again. Nothing was changed.";
            return Page();
        }
        // Passes true only when an acknowledgment was required and, by the check above, given.
        // When none was required it stays false even if the box was ticked.
        var confirmed = exits.FinishNeedsNoRollbackPointAcknowledgment;
        try
        {
            var result = _backup.FinishKeyedRestore(RecoveryKeyInput.Read(Request.Form), confirmed);
            var outcome = result.Outcome;
            // Both full and session-only restores count as success. Any other outcome gets a
            // refusal text and falls through to Reload.
            if (outcome is KeyedRestoreOutcome.Restored or KeyedRestoreOutcome.RestoredSessionOnly)
            {
                ReopenAfterRestore();
                DoneTitle = "Restore finished.";
                // The receipt joins the finish text, the links left out by the source backup, the
                // no-snapshot note when confirmed, the no-data-to-check note, and the
                // omitted-files sentence.
                DoneMessage = RecoveryKeyEntryCopy.Finished(
                        exits.Archive,
                        result.Outcome == KeyedRestoreOutcome.RestoredSessionOnly)
                    + BackupService.RestoredFromLinksLeftOutSentence(
                        exits.Archive, result.SourceLinksLeftOut)
                    + (confirmed
                        ? " BrimeMex won't offer a safety snapshot as a way back from this restore."
                        : "")
                    + (result.Proof is { Outcome: DataKeyProofOutcome.NoDataToProveAgainst }
                        ? " There was no encrypted data to check this key against yet." : "")
                    + BackupService.OmittedFilesReceiptSentence(result.OmittedFiles);
                DoneByFinish = true;
                // Clearing Exits here, and returning before Reload, keeps the done message on
                // screen instead of the choices.
                Exits = null;
                return Page();
            }
            Problem = RecoveryKeyEntryCopy.FinishRefusal(result, exits);
        }
        catch (RestoreFailedException rolledBack)
        {
            _log.LogWarning(rolledBack, "Finishing a keyed restore stopped again");
            // After a stop during finishing, the recovery gate is asked to look at the folder
            // again before the snapshot-based message is built.
            _recoveryGate.ReconsiderAfterInterruptedRestore();
            Problem = RecoveryKeyEntryCopy.FinishStoppedAgain(exits.Snapshot, exits.SnapshotMatches);
        }
        catch (Exception ex)
        {
            // The order matters. SharedRefusal turns any RestoreBackupValidationException into a
            // generic file-check message, so conflict and unproven-completeness checks must come
            // first to get their own wording. SharedRefusal returns null for an unreadable
            // archive, which then gets its specific text. Any other exception ends with the
            // catch-all sentence.
            Problem = ConflictRefusal(ex, "The backup " + exits.Archive, "Finishing", exits,
                    "Finishing a keyed restore did not complete")
                ?? UnprovenRefusal(ex, exits, "Finishing a keyed restore did not complete")
                ?? SharedRefusal(ex, exits, "Finishing a keyed restore did not complete")
                ?? (ex is RestoreArchiveUnreadableException
                    ? RecoveryKeyEntryCopy.FinishArchiveUnreadable(exits.Archive)
                        + RecoveryKeyEntryCopy.FinishNext(
                            RecoveryKeyEntryCopy.FinishThen.TryAgain, exits.SnapshotMatches)
                    : "BrimeMex couldn't complete that, and the restore is still unfinished. " +
                      "If another program has a data file open, close it, then choose again below.");
        }
        // Reload reads the state again, since a failed or refused attempt may have changed it, and
        // goes home if no restore is left.
        return Reload();
    }

    /// <summary>Roll back to the safety snapshot taken when the restore started.</summary>
    public IActionResult OnPostRollBack()
    {
        Load();
        var exits = Exits;
        if (exits == null) return Redirect("/");
        if (!exits.CanRollBack)
        {
            Problem = "That choice isn't available for this restore now. Nothing was changed. The ways on are below.";
            return Page();
        }
        try
        {
            // Keeps the snapshot's record as Load computed it before the rollback, for the receipt
            // below.
            var snapshotLinks = SnapshotLinksLeftOut;
            _backup.RollBackKeyedRestore();
            ReopenAfterRestore();
            DoneTitle = "Rolled back.";
            DoneMessage = RecoveryKeyEntryCopy.RolledBack(
                    exits.Snapshot, exits.Archive, ArchiveIsThere(exits))
                + BackupService.LinksLeftOutSentence(exits.Snapshot, snapshotLinks);
            Exits = null;
            return Page();
        }
        catch (Exception ex)
        {
            // Unlike finishing, no unproven-completeness check is made here, so such an exception
            // without a conflict reaches SharedRefusal's file-check branch. Shared and
            // unreadable-archive messages are wrapped as rollback refusals that name the snapshot.
            Problem = ConflictRefusal(ex, "The safety snapshot " + exits.Snapshot, "Roll back",
                    exits, "Rolling back a keyed restore did not complete")
                ?? (SharedRefusal(ex, exits, "Rolling back a keyed restore did not complete")
                    is { } sharedRefusal ? RecoveryKeyEntryCopy.RollBackRefused(sharedRefusal)
                : ex is RestoreArchiveUnreadableException
                    ? RecoveryKeyEntryCopy.RollBackRefused(
                        "BrimeMex couldn't read every file in " + exits.Snapshot + ".")
                : "Rolling back stopped before it was done, so the restore is still unfinished. " +
                  "Close other programs using your data folder, then choose again below.");
        }
        return Reload();
    }

    /// <summary>Complete in place, without the key.</summary>
    public IActionResult OnPostCompleteInPlace()
    {
        Load();
        var exits = Exits;
        if (exits == null) return Redirect("/");
        if (!exits.CanCompleteInPlace)
        {
            // When completing in place isn't allowed, the omissions refusal is shown if the exits
            // carry one.
            Problem = exits.OmissionsRefusal
                ?? "That choice isn't available for this restore now. Nothing was changed. The ways on are below.";
            return Page();
        }
        try
        {
            // Completed builds the done message with the omitted files reported through the out
            // value. NothingToComplete means no restore is pending, so it goes home. NotVerified
            // and any other outcome leave the folder unchanged and show a reason.
            switch (_backup.CompleteKeyedRestoreInPlace(out var omissions))
            {
                case KeyedRestoreCompleteOutcome.Completed:
                    ReopenAfterRestore();
                    var done = RecoveryKeyEntryCopy.CompletedFor(
                        exits, ArchiveIsThere(exits), Opens);
                    DoneTitle = done.Title;
                    DoneMessage = done.Text + BackupService.OmittedFilesReceiptSentence(omissions)
                        + ArchiveLinksLeftOutReceipt(exits);
                    Exits = null;
                    return Page();
                case KeyedRestoreCompleteOutcome.NothingToComplete:
                    return Redirect("/");
                case KeyedRestoreCompleteOutcome.NotVerified:
                    Problem = "BrimeMex can't confirm on this computer that every file the restore put in " +
                              "is encrypted, as your data's encryption information says, so it didn't complete " +
                              "the restore as it is. Nothing was changed. The ways on are below.";
                    break;
                default:
                    Problem = "The backup isn't wholly in your data folder, or its encryption " +
                              "information can't be read, so the restore can't be completed here. " +
                              "Nothing was changed. The ways on are below.";
                    break;
            }
        }
        catch (Exception ex)
        {
            // Only SharedRefusal is consulted for this exit; anything it returns null for gets the
            // catch-all sentence.
            Problem = SharedRefusal(ex, exits, "Completing a keyed restore in place did not complete")
                ?? "BrimeMex couldn't complete that, and the restore is still unfinished. " +
                   "If another program has a data file open, close it, then choose again below.";
        }
        return Reload();
    }

    /// <summary>Abandon the restore. The confirmation box is needed only when the
    /// exits ask for it; the acknowledgment is read from the form carrying this choice.</summary>
    public IActionResult OnPostAbandon(bool acceptFolderAsItIs = false)
    {
        Load();
        var exits = Exits;
        if (exits == null) return Redirect("/");
        if (exits.AbandonNeedsAcknowledgment && !acceptFolderAsItIs)
        {
            Problem = "Tick the box to confirm, then choose again. Nothing was changed.";
            return Page();
        }
        try
        {
            // True is passed only when the exits ask for an acknowledgment and the box was ticked.
            switch (_backup.AbandonKeyedRestore(exits.AbandonNeedsAcknowledgment && acceptFolderAsItIs))
            {
                case KeyedRestoreAbandonOutcome.Abandoned:
                    ReopenAfterRestore();
                    var quit = RecoveryKeyEntryCopy.AbandonedFor(exits, Opens, ArchiveIsThere(exits));
                    DoneTitle = quit.Title;
                    DoneMessage = quit.Text;
                    // In the Unreadable phase, Load leaves the file flags and link records at
                    // their defaults, so both the omissions and link receipts are skipped.
                    if (exits.Phase != KeyedRestorePhase.Unreadable)
                        DoneMessage += RecoveryKeyEntryCopy.KeptOmissions(exits);
                    if (exits.Phase != KeyedRestorePhase.Unreadable)
                        DoneMessage += ArchiveLinksLeftOutReceipt(exits);
                    Exits = null;
                    return Page();
                case KeyedRestoreAbandonOutcome.NothingToAbandon:
                    return Redirect("/");
                // Any other outcome is reported as a missing confirmation.
                default:
                    Problem = "Tick the box to confirm, then choose again. Nothing was changed.";
                    break;
            }
        }
        catch (Exception ex)
        {
            Problem = SharedRefusal(ex, exits, "Ending a keyed restore did not complete")
                ?? "BrimeMex couldn't complete that, and the restore is still unfinished. " +
                   "If another program has a data file open, close it, then choose again below.";
        }
        return Reload();
    }

    /// <summary>What to say when the backup's completeness could not be proven. Null
    /// when the restore was stopped for some other reason.</summary>
    private string? UnprovenRefusal(Exception ex, KeyedRestoreExits exits, string logMessage)
    {
        // Matches only a validation exception whose CompletenessUnproven is set, and logs only
        // then.
        if (ex is not RestoreBackupValidationException bad ||
            bad.CompletenessUnproven == null) return null;
        _log.LogWarning(ex, "{What}", logMessage);
        return RecoveryKeyEntryCopy.UnprovenFinishRefused(bad.Message, exits.Phase, exits.CanRollBack);
    }

    /// <summary>What to say when the backup chosen here conflicts with the one first
    /// restored. Null when the restore was stopped for some other reason.</summary>
    private string? ConflictRefusal(Exception ex, string file, string exit, KeyedRestoreExits exits,
        string logMessage)
    {
        // Matches only a validation exception carrying an archive conflict, and passes the
        // conflict's detail into the message.
        if (ex is not RestoreBackupValidationException { ArchiveConflict: { } what }) return null;
        _log.LogWarning(ex, "{What}", logMessage);
        return RecoveryKeyEntryCopy.ArchiveConflictRefused(file, what, exit, exits.Phase);
    }

    /// <summary>What every exit says when another window is still at work, the snapshot
    /// is missing, a file check failed or the restore was refused. Null for anything
    /// else, which settles on the shared page instead.</summary>
    private string? SharedRefusal(Exception ex, KeyedRestoreExits exits, string logMessage)
    {
        // Logs every exception it is given, including those it returns null for. The type checks
        // run in this order, so an exception matching more than one gets the first message.
        _log.LogWarning(ex, "{What}", logMessage);
        if (ex is RestoreExitBusyException)
            return
                "Another BrimeMex Money window is already restoring or finishing an interrupted change in this data folder. Wait for that window to finish, then try again.";
        if (ex is FileNotFoundException)
            return RecoveryKeyEntryCopy.SnapshotMissing(exits.Snapshot, exits.Phase);
        if (ex is RestoreBackupValidationException unwatched)
            return RecoveryKeyEntryCopy.FileCheckRefused(unwatched.Message, exits.Phase);
        // An InvalidOperationException's own message is shown as it stands.
        if (ex is InvalidOperationException settled) return settled.Message;
        if (ex is RestoreArchiveUnreadableException) return null;
        // Anything not matched above, other than an unreadable archive, has the recovery gate
        // reconsider the folder before falling back to the caller's message.
        _recoveryGate.ReconsiderAfterInterruptedRestore();
        return null;
    }

    /// <summary>A backup name only means something while its file is still in the
    /// folder; the message about a file always checks.</summary>
    private bool ArchiveIsThere(KeyedRestoreExits exits) => _backup.SourceArchiveStillMatches(exits);

    private IActionResult Reload()
    {
        Load();
        return Exits == null ? Redirect("/") : Page();
    }

    private void Load()
    {
        // Local access needs a current HttpContext that passes the strict loopback check; without
        // one it is false.
        OnThisComputer = HttpContext is { } http && StrictLoopback.IsStrictLoopback(http);
        Exits = _backup.DescribeKeyedRestoreExits();
        OfferedExits = Exits == null ? [] : Order(Exits);
        if (Exits != null)
        {
            // Encryption mode read failures from I/O, access or invalid operations become Error
            // instead of failing the page; other exceptions still propagate.
            DataService.EncMode mode;
            try { mode = _data.EncryptionModeValue; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            { mode = DataService.EncMode.Error; }
            EncryptionMarkerRecovery.State recoveryState;
            try
            {
                // The same three failure kinds reading the recovery key information count as state
                // None.
                var info = _data.RecoveryKeyInfo(ChromeLeaseWait);
                recoveryState = info.State;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            { recoveryState = EncryptionMarkerRecovery.State.None; }
            // Combines whether the folder opens here with the mode and recovery state to pick how
            // the folder will open afterwards.
            Opens = RecoveryKeyEntryCopy.FolderOpensFor(
                Exits.FolderOpensHere, mode, recoveryState);
        }
        var held = Exits;
        // A restore in the Unreadable phase skips all file and link checks, leaving the defaults
        // in place.
        if (held != null && held.Phase != KeyedRestorePhase.Unreadable)
        {
            // An empty name gives false without touching the disk; otherwise the file is looked up
            // in the backup directory.
            _archiveOnDisk = held.Archive.Length > 0
                && System.IO.File.Exists(System.IO.Path.Combine(_backup.BackupDirectory, held.Archive));
            _snapshotOnDisk = held.Snapshot.Length > 0
                && System.IO.File.Exists(System.IO.Path.Combine(_backup.BackupDirectory, held.Snapshot));
            // The record kept with the exits wins. Otherwise it is computed from the snapshot file
            // when that file matches, and marked unreadable when it doesn't.
            SnapshotLinksLeftOut = held.SnapshotLinksLeftOut
                ?? (held.SnapshotMatches ? _backup.LinksLeftOutBy(held.Snapshot)
                    : LinksLeftOutRecord.CannotBeRead);
            var archiveLinks = held.ArchiveLinksLeftOut;
            // A record kept with the exits means the backup was checked. It is reported only when
            // the restore doesn't hold the snapshot, since the snapshot sentence covers that case.
            if (archiveLinks != null)
            {
                _archiveUnchecked = false;
                ArchiveLinksLeftOut = held.HoldsTheSnapshot
                    ? LinksLeftOutRecord.NoRecord
                    : archiveLinks;
            }
            else
            {
                // With no kept record, a named backup that isn't the snapshot is unchecked when
                // its file is missing or doesn't match. For example, a backup file that is present
                // but doesn't match gives unchecked true and NoRecord, and its links are computed
                // only when present and matching.
                _archiveUnchecked = !held.HoldsTheSnapshot && held.Archive.Length > 0
                    && (!_archiveOnDisk || !held.ArchiveMatches);
                ArchiveLinksLeftOut = !held.HoldsTheSnapshot && _archiveOnDisk && held.ArchiveMatches
                    ? _backup.LinksLeftOutBy(held.Archive) : LinksLeftOutRecord.NoRecord;
            }
        }
    }

    /// <summary>Put the running programs back onto what is now in the data folder.</summary>
    private void ReopenAfterRestore()
    {
        // Resets the recovery gate, then has it recover against the data service. Every successful
        // exit calls this before building its done message.
        _recoveryGate.ResetForRetry();
        _recoveryGate.EnsureRecovered(_data, _log);
    }
}
