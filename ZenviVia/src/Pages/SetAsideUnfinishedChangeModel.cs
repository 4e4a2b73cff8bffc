using ZenviVia.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Logging;

namespace ZenviVia.Pages;

/// <summary>
/// Sets the unfinished financial change aside once the operator has typed the confirmation
/// sentence. Runs under the recovery exit lease, reports what happened through TempData and
/// always redirects back to the recovery screens (or home once ordinary requests are allowed).
/// A locked restore witness has its own exit that continues at unlocking.
/// </summary>
public class SetAsideUnfinishedChangeModel(
    AccountSourceRecoveryGate gate,
    DataService data,
    UnfinishedChangeSetAside setAside,
    ILogger<SetAsideUnfinishedChangeModel>? log = null) : PageModel
{
    /// <summary>
    /// TempData carries the message across the redirect that every outcome ends with.
    /// </summary>
    [TempData]
    public string? SetAsideMessage { get; set; }

    /// <summary>
    /// The sentence naming what was holding the data folder open when the safety snapshot was blocked.
    /// Carried by TempData across the redirect for the same reason SetAsideMessage is. Null leaves the
    /// message exactly as it was.
    /// </summary>
    [TempData]
    public string? SetAsideSnapshotBlockedBy { get; set; }

    /// <summary>
    /// The machine-readable kind beside <see cref="SetAsideSnapshotBlockedBy"/>, carried by TempData across
    /// the same redirect; the view picks its wording from it.
    /// </summary>
    [TempData]
    public string? SetAsideSnapshotBlockedByKind { get; set; }

    /// <summary>
    /// Typing a path into the address bar doesn't run a destructive action — only a POST does,
    /// and the button's label already names which one it is.
    /// </summary>
    public IActionResult OnGet() => Redirect("/RecoverAccounts");

    /// <param name="withoutSnapshot">
    /// Sets the change aside without taking a safety snapshot first. Switches the confirmation sentence
    /// and is handed to the set-aside itself; everything else runs the same code path.
    /// </param>
    /// <param name="blockedBy">
    /// The <see cref="SetAsideSnapshotBlockedBy"/> the offer carried. Forwarded when a without-snapshot
    /// retry also ends without a snapshot, so the sentence BrimeMex already printed doesn't vanish.
    /// Display-only.
    /// </param>
    /// <param name="blockedByKind">
    /// The same offer's <see cref="SetAsideSnapshotBlockedByKind"/> — carried forward the same way.
    /// </param>
    public IActionResult OnPost(string confirmation, bool withoutSnapshot = false, string? blockedBy = null, string? blockedByKind = null)
    {
        // An unfinished keyed restore has its own continuation.
        if (setAside.HasUnfinishedKeyedRestore) return Redirect("/RestoreIncomplete");
        // The locked-witness exit skips the gate checks below, since it runs while data is still
        // locked.
        var locked = setAside.OffersLockedRestoreWitnessSetAside;
        if (!locked)
        {
            // Every outcome that can't act sends the operator on without touching data; only a
            // failed recovery state reaches the confirmation check.
            if (data.EncryptionLocked && !data.PendingFinancialSaveNeedsInspectionRecovery) return Redirect("/RecoverAccounts");
            if (gate.AllowsOrdinaryRequests) return Redirect("/");
            if (gate.State != AccountSourceRecoveryState.Failed) return Redirect("/RecoverAccounts");
        }

        // The without-snapshot path needs its own longer sentence, so confirming one never
        // confirms the other.
        var expected = withoutSnapshot
            ? "SET ASIDE WITHOUT SNAPSHOT"
            : "SET ASIDE";
        // Only surrounding whitespace is forgiven; case and inner spacing must match, and a
        // missing confirmation never matches.
        if (!string.Equals(confirmation?.Trim(), expected, StringComparison.Ordinal))
        {
            SetAsideMessage = $"Nothing was set aside. Type {expected} exactly to confirm.";
            // A mistyped without-snapshot retry keeps the blocker the page already named so it
            // survives the reload.
            if (withoutSnapshot)
            {
                SetAsideSnapshotBlockedBy = UnfinishedChangeSetAside.BlockedByForDisplay(blockedBy);
                SetAsideSnapshotBlockedByKind = UnfinishedChangeSetAside.BlockedByKindForDisplay(blockedByKind);
            }
            return Redirect("/RecoverAccounts#set-aside-exit");
        }

        // A locked restore witness has its own exit, reached only
        // through the same typed confirmation.
        if (locked) return SetAsideLockedRestoreWitness(withoutSnapshot, blockedBy, blockedByKind);

        AccountSourceRecoveryGate.ExclusiveExit exit;
        try
        {
            // The exclusive exit makes two windows on the same folder unable to set aside at once.
            exit = gate.BeginExclusiveExit(data);
        }
        catch (IOException lease)
        {
            // The gate's own lease timed out: another window is mid-finalization. Naming what lost is
            // the whole point — a page that just re-rendered read as if nothing had happened.
            log?.LogWarning(lease, "Recovery exit lease was busy on set-aside");
            SetAsideMessage =
                "Another BrimeMex Money window is already finishing an interrupted change in this data " +
                "folder, so nothing was set aside here and this window changed nothing. Wait for that " +
                "window to finish, then try again.";
            return Redirect("/RecoverAccounts#set-aside-exit");
        }
        using (exit)
        {
            // Conditions changed since the page was shown; rerun recovery and route by its fresh
            // outcome instead of moving anything.
            if (!exit.IsEligible)
            {
                gate.ResetForRetry();
                gate.EnsureRecovered(data, log);
                return gate.AllowsOrdinaryRequests ? Redirect("/") : Redirect("/RecoverAccounts");
            }
            SetAsideResult? result;
            try
            {
                // A null result means there was nothing left to set aside.
                result = setAside.SetAsideAccountRecovery(withoutSnapshot);
            }
            catch (SetAsideSnapshotIncompleteException snapshotBlocked)
            {
                // Nothing moves once the snapshot can't be completed.
                log?.LogError(snapshotBlocked, "Could not take the safety snapshot before setting aside the unfinished change");
                SetAsideMessage =
                    UnfinishedChangeSetAside.SnapshotBlockedMessage(snapshotBlocked, lockedRestore: false);
                // The kind beside the blocker names WHICH sentence the view renders.
                SetAsideSnapshotBlockedBy = UnfinishedChangeSetAside.BlockedByForDisplay(snapshotBlocked.BlockingFile);
                SetAsideSnapshotBlockedByKind = UnfinishedChangeSetAside.BlockedByKindOf(snapshotBlocked);
                return Redirect("/RecoverAccounts#set-aside-exit");
            }
            catch (Exception taken) when (taken is IOException or UnauthorizedAccessException or InvalidOperationException or InvalidDataException)
            {
                // These refuse before anything moved; say so rather than calling it a blocked snapshot.
                log?.LogError(taken, "The set-aside of the unfinished change stopped before moving anything");
                SetAsideMessage = UnfinishedChangeSetAside.NothingSetAsideMessage(taken);
                return Redirect("/RecoverAccounts#set-aside-exit");
            }

            // Recovery is rerun after any set-aside, full or partial, so the redirect below
            // reflects the folder's state now.
            gate.ResetForRetry();
            gate.EnsureRecovered(data, log);

            // A refusal midway still names what did move.
            var failure = result?.Failure;
            if (failure is not null)
            {
                log?.LogError(failure, "Setting aside the unfinished change stopped after {Moved} file(s)",
                    result!.MovedFiles.Count);
                // If balances open again despite a partial move, Data Health reports it instead of
                // the recovery screen.
                if (gate.AllowsOrdinaryRequests) return Redirect("/DataHealth#set-aside");
                SetAsideMessage =
                    (result.SnapshotFileName is null
                        ? "BrimeMex set aside "
                        : $"BrimeMex saved a safety snapshot ({result.SnapshotFileName}) and set aside ")
                    + $"{result.MovedFiles.Count} of the unfinished change's files, then stopped: {failure.Message} "
                    + "The rest are still in place, so balances and totals stay on hold. Try again to set aside the rest."
                    + BackupService.LinksLeftOutSentence(result.SnapshotFileName, result.SnapshotLinksLeftOut);
                // When this retry took no snapshot either, keep the blocker the
                // page already named so it doesn't vanish on the reload.
                if (result.SnapshotFileName is null)
                {
                    SetAsideSnapshotBlockedBy = UnfinishedChangeSetAside.BlockedByForDisplay(blockedBy);
                    SetAsideSnapshotBlockedByKind = UnfinishedChangeSetAside.BlockedByKindForDisplay(blockedByKind);
                }
                return Redirect("/RecoverAccounts#set-aside-exit");
            }

            // A null result with ordinary requests allowed needs no report, so it goes straight
            // home.
            if (gate.AllowsOrdinaryRequests)
                return result is null ? Redirect("/") : Redirect("/DataHealth#set-aside");

            SetAsideMessage = result is null
                ? "There was nothing left to set aside, but BrimeMex still could not open balances. The details are below."
                : $"The unfinished change's records were set aside"
                  + (result.SnapshotFileName is null
                        ? ","
                        : $", after a safety snapshot ({result.SnapshotFileName}),")
                  + $" but BrimeMex still could not open balances. The details are below."
                  + BackupService.LinksLeftOutSentence(result.SnapshotFileName, result.SnapshotLinksLeftOut);
            return Redirect("/RecoverAccounts#set-aside-exit");
        }
    }

    private IActionResult SetAsideLockedRestoreWitness(bool withoutSnapshot, string? blockedBy, string? blockedByKind)
    {
        IDisposable exit;
        // Same lease as the gate's exclusive exit, taken directly since the gate cannot run while
        // data is locked.
        try { exit = data.AcquireAccountSourceRecoveryExitLease(); }
        catch (IOException lease)
        {
            log?.LogWarning(lease, "Recovery exit lease was busy on a locked set-aside");
            SetAsideMessage =
                "Another BrimeMex Money window is already finishing an interrupted change in this data " +
                "folder, so nothing was set aside here and this window changed nothing. Wait for that " +
                "window to finish, then try again.";
            return Redirect("/RecoverAccounts#set-aside-exit");
        }

        using (exit)
        {
            // Re-resolve under the lease: nothing here may rest on a view-time condition the folder no
            // longer supports.
            if (!setAside.OffersLockedRestoreWitnessSetAside) return Redirect("/RecoverAccounts");

            SetAsideResult? result;
            try
            {
                result = setAside.SetAsideUnfinishedRestoreWitness(withoutSnapshot);
            }
            catch (SetAsideSnapshotIncompleteException snapshotBlocked)
            {
                log?.LogError(snapshotBlocked,
                    "Could not take the safety snapshot before setting aside a locked restore witness");
                SetAsideMessage = UnfinishedChangeSetAside.SnapshotBlockedMessage(
                    snapshotBlocked, lockedRestore: true);
                SetAsideSnapshotBlockedBy = UnfinishedChangeSetAside.BlockedByForDisplay(snapshotBlocked.BlockingFile);
                SetAsideSnapshotBlockedByKind = UnfinishedChangeSetAside.BlockedByKindOf(snapshotBlocked);
                return Redirect("/RecoverAccounts#set-aside-exit");
            }
            catch (Exception taken) when (taken is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                log?.LogError(taken, "Could not set aside a locked restore witness");
                SetAsideMessage = UnfinishedChangeSetAside.NothingSetAsideMessage(taken);
                return Redirect("/RecoverAccounts#set-aside-exit");
            }

            var failure = result?.Failure;
            if (failure is not null)
            {
                log?.LogError(failure, "Setting aside a locked restore witness stopped");
                SetAsideMessage = "BrimeMex could not move the unfinished restore's record aside: " + failure.Message
                    + " It is still in place. If a program is holding your data folder open, closing it and "
                    + "trying again may help.";
                // Carry the earlier blocker forward when this attempt took no snapshot, as the
                // unlocked path does.
                if (result!.SnapshotFileName is null)
                {
                    SetAsideSnapshotBlockedBy = UnfinishedChangeSetAside.BlockedByForDisplay(blockedBy);
                    SetAsideSnapshotBlockedByKind = UnfinishedChangeSetAside.BlockedByKindForDisplay(blockedByKind);
                }
                return Redirect("/RecoverAccounts#set-aside-exit");
            }

            // The restore continues from unlocking.
            return Redirect("/UnlockData");
        }
    }
}
