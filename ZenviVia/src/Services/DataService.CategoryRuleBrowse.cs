namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>
    /// The most recent bulk category-rule applies (five by default). An apply is considered undone
    /// when every one of its changed rows has an "undo:rule-apply" entry whose <c>before</c>
    /// snapshot matches the apply's <c>after</c> snapshot.
    /// </summary>
    public IReadOnlyList<CategoryRuleApplySummary> LoadRecentCategoryRuleApplies(int limit = 5)
    {
        var audit = LoadTransactionAudit();
        // Pairs of transaction id and the fingerprint of the state before the undo, which equals
        // the apply's after state once undone.
        var undoneAfters = audit
            .Where(e => e.Action.StartsWith("undo:rule-apply", StringComparison.Ordinal))
            .Select(e => (e.TransactionId, Fingerprint: SnapshotFingerprint(e.Before)))
            .ToHashSet();
        return audit
            .Where(e => e.Action.StartsWith(CategoryRuleApplyAction, StringComparison.Ordinal))
            .GroupBy(e => e.MutationId, StringComparer.Ordinal)
            .Select(g => new CategoryRuleApplySummary
            {
                MutationId = g.Key,
                RuleId = g.First().Action.Length > CategoryRuleApplyAction.Length + 1
                    ? g.First().Action[(CategoryRuleApplyAction.Length + 1)..] : "",
                ChangedAtUtc = g.Max(e => e.ChangedAtUtc),
                ChangedCount = g.Count(),
                Undone = g.All(e => undoneAfters.Contains((e.TransactionId, SnapshotFingerprint(e.After))))
            })
            .OrderByDescending(s => s.ChangedAtUtc)
            .Take(Math.Clamp(limit, 1, 20))
            .ToList();
    }

    /// <summary>
    /// Revert one recent category-rule apply through the shared transaction mutation path. The
    /// mutation id must be present in the audit with rule-apply kind before any transaction is written.
    /// </summary>
    public TransactionMutationResult UndoCategoryRuleApply(string mutationId)
    {
        string id = (mutationId ?? "").Trim();
        // This check keeps the shared undo path from reverting mutations of other kinds through
        // this entry point.
        bool known = LoadTransactionAudit().Any(e =>
            string.Equals(e.MutationId, id, StringComparison.Ordinal)
            && e.Action.StartsWith(CategoryRuleApplyAction, StringComparison.Ordinal));
        if (!known) return TransactionMutationResult.Failed("That rule change is not in the local audit trail.");
        return UndoLedgerTransactionMutation(id);
    }
}
