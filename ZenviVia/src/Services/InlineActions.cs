using System.Text.Json;
using ZenviVia.Data;
using ZenviVia.FinanceCore;

namespace ZenviVia.Services;

/// <summary>Request-flow workflow primitives — the Pages/Actions/*.cs
/// analogue: each helper returns the view transformation the Act-flow
/// handler then renders and is otherwise self-contained.</summary>
public static partial class InlineActions
{
    // Mutating inline handlers persist — the sandbox is now
    // durable, so an act/quarter/shock/sweep action changes what the household
    // profile holds. The caller owns the EditScope-typed caveat in ModelState.
    public static void Persist(HouseholdState hh, IScenarioRepository scenarios) =>
        scenarios.SaveHousehold(hh.ToHouseholdProfile(scenarios.LoadSettings()));

    // Remove the last `n` entries from the session sandbox.
    public static int Undo(HouseholdState hh, int n)
    {
        // The returned count can be smaller than n when the history holds fewer entries.
        int removed = hh.History.UndoLastTransactions(n);
        return removed;
    }

    /// <summary>Undo the most recent UNDOABLE
    /// transaction, skipping belief entries on top. The Act flow's
    /// single-action undo "undoes the action" — and one action can land a
    /// bought-shares entry beside the sale, so a plain top-→−1 pop removed
    /// the BUY and silently broke the replace-semantics Shares pane of a
    /// still-present sale; surfacing the buy as its own undo entry
    /// also loses to keyboard paths (the form submit picks the
    /// first button IN DOM ORDER, not the default-attributed one). Now the
    /// undo pops everything down to the first undoable entry — under the
    /// "when there's one too", the buy goes with the sale as one action,
    /// and the act flow's undoSurprise stays disabled only while that
    /// entry is still a ProposalShare (excluded from the sandbox render):
    /// once the transaction exists, the action undoes cleanly. NO boundary
    /// (a belief-only sandbox, e.g. Undo-commit's stranded sibling) is
    /// destructive by rollback law → the caller drops the sandbox.
    /// </summary>
    public static int UndoLastUndoable(HouseholdState hh)
    {
        var (kind, skippedBelief, _) = TransactionHistory.ClassifyUndoTarget(hh.History.Transactions);
        // An empty history returns 0 and leaves the history untouched.
        if (kind == TransactionHistory.UndoTargetKind.Empty)
            return 0;
        // The classification already found everything UndoCommit peels —
        // no second history re-walk (the peel-scan IS this scan).
        var f = hh.History.UndoCommit();
        // Removes exactly what the peel found: the commit, its lead buy and the belief entries
        // above it.
        int removed = hh.History.UndoLastTransactions(f.Commit.Length + f.LeadBuy.Length + f.Belief.Length);
        // A negative count tells the caller there was no undo boundary, so the sandbox is dropped;
        // the magnitude is still the number removed.
        return kind == TransactionHistory.UndoTargetKind.NoBoundary ? -removed : removed;
    }

    /// <summary>Undo a just-COMMITTED multi-action
    /// action (shock Pinned): peel the most recent trailing multi-action
    /// commit unit plus the belief entries above it. Returns -1 when there
    /// is no such unit — re-poking a shock re-runs the prior sandbox entry in
    /// place, so its commit is buried BENEATH that entry and not undoable
    /// through this path (the known asymmetry; undoing there would dirty the
    /// persisted profile).</summary>
    public static int UndoCommit(HouseholdState hh)
    {
        var (kind, skippedBelief, _) = TransactionHistory.ClassifyUndoTarget(hh.History.Transactions);
        // Only a single trailing commit is undoable here; every other classification returns -1
        // and removes nothing.
        if (kind != TransactionHistory.UndoTargetKind.SingleCommit)
            return -1;
        var f = hh.History.UndoCommit();
        // Rebuild boundaries must be PROSE-matchable: the undo line replays
        // the shared history reversed (TransactionHistory.UndoProse), so
        // exactly one LIVE multi-action commit unit — the one the peel
        // removes — may remain. A bought-shares entry NOT tied to the
        // peeled unit (ExpectedValueLedger.TradeExecution.ShareMode "Bought")
        // is in the prose alphabet and could replay into a phantom second
        // unit; a retired SponsorMatch coin entry can't build and just
        // reorders. This is the single enforcement point (the rule reads
        // the shared history, so single-household = global). No token
        // semantics moved: the token never reads the prose (path
        // exclusion), so the peel's persists land fingerprint-identical.
        int count = f.Commit.Length + f.LeadBuy.Length + f.Belief.Length;
        // An entry can rebuild a phantom unit if it has an undo unit, unless it is a SponsorMatch
        // entry whose source is Retired. Both of those fields must match for the entry to be
        // exempt.
        bool RebuildPhantom(JsonElement tx) =>
            TransactionHistory.UndoUnit(tx) is not null
            && (!string.Equals(tx.EnumProp("Kind"), nameof(TransactionKind.SponsorMatch), StringComparison.Ordinal)
                || !string.Equals(tx.EnumProp("Source"), nameof(SimSource.Retired), StringComparison.Ordinal));
        // The first count entries are stamped here, before the phantom check, so they are stamped
        // even when the undo is refused below.
        DecisionRecord.ShockOutcomeStamp(hh.History.Transactions.Take(count).ToList());
        // The undo is refused if the remaining history holds more phantom-capable entries than the
        // skipped belief entries account for; nothing is removed in that case.
        if (hh.History.Transactions.Skip(count).Count(RebuildPhantom) > skippedBelief.Count(RebuildPhantom))
            return -1;
        int removed = hh.History.UndoLastTransactions(count);
        // A negative result signals that belief entries were peeled along with the commit.
        return skippedBelief.Length > 0 ? -removed : removed;
    }

    /// <summary>The guarded reads of the serialized `tx.Endorsement`
    /// block. Extracted PURE so the per-field malformed-shape contract is pinned
    /// in isolation: every field reads the shape it needs with a sound fallback
    /// and never throws (an exception here would 500 the page). Malformed shapes
    /// (a non-array Payload, an Actual of the wrong JSON type, a Payload entry
    /// that is a scalar or a hollow object) degrade instead of crashing — the
    /// private-wealth shape already degrades, so the earlier fields follow suit.</summary>
    public static bool ClaimMalformed(TransactionHistory.EndorsementClaim c) => c.Malformed;
    /// <summary>
    /// Both predicates only forward flags already set on the claim and read no JSON, so they cannot
    /// throw on a malformed block.
    /// </summary>
    public static bool ClaimDegenerate(TransactionHistory.EndorsementClaim c) => c.Degenerate;
}
