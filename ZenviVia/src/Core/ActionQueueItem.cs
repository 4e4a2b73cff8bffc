/*
 * Holds one action-queue entry and the display text derived from it, plus a slice that groups
 * entries into buckets. SeverityRank turns the severity string into a sort key, SourceLabel and
 * ClearsWhen map the source type to user-facing text, and ReasonLead and ReasonBody split the
 * reason at its first separator. Clone gives a copy that can be edited apart from the original.
 * ActionQueueSlice counts only its Urgent, ThisWeek and Later lists as open.
 */
namespace ZenviVia.Core;

public class ActionQueueItem
{
    public int Id { get; set; }
    public string SourceType { get; set; } = string.Empty;
    public string SourceId { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
    public DateTime? DueDate { get; set; }
    public decimal? Amount { get; set; }
    public string Severity { get; set; } = "review";
    public string Status { get; set; } = "open";
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public DateTime? SnoozeUntil { get; set; }
    public string PrimaryActionHref { get; set; } = string.Empty;
    public DateTime? ResolvedAt { get; set; }
    public string ResolutionReason { get; set; } = string.Empty;

    /// <summary>
    /// Lower rank means more severe: urgent 0, warn 1, review 2. Any other string, including an
    /// empty one, ranks 3 and sorts last in ascending order.
    /// </summary>
    public int SeverityRank => Severity switch
    {
        "urgent" => 0,
        "warn" => 1,
        "review" => 2,
        _ => 3,
    };

    /// <summary>
    /// Unknown source types pass through unchanged, so "Invoice" displays as "Invoice".
    /// </summary>
    public string SourceLabel => SourceType switch
    {
        "BalanceTransfer" => "Balance transfer",
        "MonthlyClose" => "Monthly close",
        "BusinessTax" => "Estimated taxes",
        "ImportFreshness" => "Imports",
        "CardPerk" => "Card perk",
        "FollowThrough" => "Follow-through",
        _ => SourceType,
    };

    /// <summary>
    /// Each of these two properties re-runs SplitReason on every read. The split is not cached.
    /// </summary>
    public string ReasonLead => SplitReason(Reason).Lead;
    public string ReasonBody => SplitReason(Reason).Body;

    /// <summary>
    /// The BalanceTransfer arms test SourceId suffixes in order, ":closed" before ":end", with
    /// ordinal comparison, so the match is case-sensitive. A source type with no arm gets the
    /// generic final text.
    /// </summary>
    public string ClearsWhen => SourceType switch
    {
        "BalanceTransfer" when SourceId.EndsWith(":closed", StringComparison.Ordinal) =>
            "Clears when the promo window closes or the balance is no longer paid off.",
        "BalanceTransfer" when SourceId.EndsWith(":end", StringComparison.Ordinal) =>
            "Clears after the statement-check window passes.",
        "BalanceTransfer" => "Clears when the balance is paid off, reaches the next checkpoint, or is back on pace.",
        "MonthlyClose" => "Clears when this month's balance snapshot is recorded.",
        "Subscription" => "Clears when the subscription is marked reviewed or cancelled, or the deadline window passes.",
        "Invoice" => "Clears when the invoice is paid, moved back to draft, deleted, or no longer overdue.",
        "BusinessTax" => "Clears once recorded estimated-tax payments cover that quarter's planned installment in full, or, where no installment is planned, once an estimated-tax payment is recorded for that quarter. It also clears when quarterly estimates are turned off.",
        "ImportFreshness" => "Clears when a newer transaction import is recorded.",
        "Backup" => "Clears when a new backup zip is created.",
        "Goal" => "Clears when the goal reaches target, gets back on pace, is archived, or the target changes.",
        "Loan" => "Clears when the maturity date moves outside the watch window or the loan is no longer tracked.",
        "CardPerk" => "Clears when the perk is marked used or posted, its deadline passes, or you hide it.",
        "FollowThrough" => "Clears when this check is marked done, dismissed, or the rule is closed.",
        _ => "Clears when the underlying data no longer matches this item.",
    };

    private static (string Lead, string Body) SplitReason(string reason)
    {
        // A ": " counts only if it sits after the first character and at index 40 or less. Lead
        // keeps the colon and Body drops the space. For example, "Card due: pay $50" has the colon
        // at 8, giving Lead "Card due:" and Body "pay $50". A colon further in falls through to
        // the dash search.
        var colon = reason.IndexOf(": ", StringComparison.Ordinal);
        if (colon > 0 && colon <= 40)
        {
            return (reason[..(colon + 1)], reason[(colon + 2)..]);
        }

        // For the dash, Lead stops before " — " and Body keeps the separator. For example, "Rent —
        // due Friday" gives Lead "Rent" and Body " — due Friday". With neither separator, the
        // whole reason is Lead and Body is empty.
        var dash = reason.IndexOf(" — ", StringComparison.Ordinal);
        return dash > 0 ? (reason[..dash], reason[dash..]) : (reason, string.Empty);
    }

    /// <summary>
    /// Every property is a string or a value type, so changing a field on the clone does not show
    /// in the original.
    /// </summary>
    public ActionQueueItem Clone() => (ActionQueueItem)MemberwiseClone();
}

public class ActionQueueSlice
{
    public List<ActionQueueItem> Urgent { get; init; } = [];
    public List<ActionQueueItem> ThisWeek { get; init; } = [];
    public List<ActionQueueItem> Later { get; init; } = [];
    public List<ActionQueueItem> DoneRecently { get; init; } = [];
    public List<ActionQueueItem> Snoozed { get; init; } = [];

    /// <summary>
    /// DoneRecently and Snoozed are left out of the open count.
    /// </summary>
    public int OpenCount => Urgent.Count + ThisWeek.Count + Later.Count;
}
