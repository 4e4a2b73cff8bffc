using System.Text.Json.Serialization;
using ZenviVia.Core;

namespace ZenviVia.Services;

/// <summary>
/// One received hand-off, with the slice of balance it carries.
/// </summary>
public sealed record ContinuityInboxItem(
    ContinuityBinding Binding,
    ContinuityBalanceProposal Proposal,
    ContinuityReceipt Receipt);

/// <summary>
/// What the review screen shows one item, composed once: the item, the
/// revision it is checked against, and the name of the account it belongs to.
/// </summary>
public sealed record ContinuityReviewView(
    ContinuityInboxItem Item,
    string ExpectedRevision,
    string AccountName);

/// <summary>
/// Leaving is refused while something is still owed. It derives from
/// <c>InvalidOperationException</c> so callers can catch it as such.
/// </summary>
public sealed class ContinuityExitRefusedException : System.InvalidOperationException
{
    /// <summary>
    /// The message is passed straight to InvalidOperationException, so handlers that catch the base
    /// type see the same text.
    /// </summary>
    public ContinuityExitRefusedException(string message) : base(message) { }
}

/// <summary>
/// Whether this machine still owes the household something, and how it
/// presents that.
/// </summary>
public sealed record ContinuityHold(
    ContinuityHoldKind Kind,
    bool CanFinish,
    bool NeedsEncryption = false,
    bool BalanceSaved = false)
{
    /// <summary>
    /// Any kind other than None counts as holding writes, including Unreadable; CanFinish and the
    /// other flags do not change this.
    /// </summary>
    public bool HoldsWrites => Kind != ContinuityHoldKind.None;
    /// <summary>
    /// Shared instance for "nothing owed"; with record equality, a fresh value with the same fields
    /// compares equal to it.
    /// </summary>
    public static readonly ContinuityHold None = new(ContinuityHoldKind.None, false);
    /// <summary>
    /// Unreadable holds writes yet cannot finish, so a caller that only checks CanFinish still sees
    /// writes as blocked.
    /// </summary>
    public static readonly ContinuityHold Unreadable =
        new(ContinuityHoldKind.Unreadable, false);
    /// <summary>
    /// A fixed two-second wait, shared by every hold rather than stored per instance.
    /// </summary>
    public static readonly TimeSpan ChromeLeaseWait = TimeSpan.FromSeconds(2);
}

/// <summary>
/// What putting a hand-off aside did, so the screen can say that
/// the balance is already safe instead of asking the person to save it again.
/// </summary>
public sealed record ContinuitySetAsideOutcome(string CopyName, bool BalanceAlreadySaved);

/// <summary>
/// What setting a lone file aside wrote: the copy's name and how many were set aside.
/// </summary>
public sealed record ContinuityUnpairedSetAsideOutcome(string CopyName, int Count);

/// <summary>
/// The answer written down before the file is dealt with.
/// </summary>
internal sealed record ContinuityApplyIntent(
    ContinuityInboxItem Item,
    string BeforeHash,
    string AfterHash,
    string? BalanceContent);

/// <summary>
/// The stored inbox: its schema version, the household it belongs to, its
/// revision, the unresolved items, a pending-apply intent, and the clocks of
/// pruned entries (left out of the JSON when absent).
/// </summary>
internal sealed record ContinuityInboxState(
    int SchemaVersion,
    string TargetHouseholdHash,
    long Revision,
    List<ContinuityInboxItem> Items,
    ContinuityApplyIntent? Pending,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    Dictionary<string, long>? PrunedClocks = null);

/// <summary>
/// The unresolved files already occupy the bounded inbox, so setting another
/// similar file aside has nowhere to go right now. The fix is to settle one
/// of the pending files rather than to retry.
/// </summary>
public sealed class ContinuityInboxFullException : System.InvalidOperationException
{
    /// <summary>
    /// Also an InvalidOperationException, so a handler catching that base type takes this too;
    /// catch this type first to tell a full inbox apart.
    /// </summary>
    public ContinuityInboxFullException(string message) : base(message) { }
}
