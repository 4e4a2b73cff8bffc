namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>
    /// Remove a saved user rule, and retire the display name it gave its pattern.
    /// </summary>
    public bool DeleteCategoryRule(string ruleId)
    {
        return MutateUserRules(ruleId, (rules, rule) =>
        {
            rules.Remove(rule);
            if (rule.DisplayName.Length > 0) RetireRuleDisplayName(rule, rules);
        });
    }

    /// <summary>
    /// A deleted or re-patterned rule no longer labels its old pattern. Re-point the rename to the
    /// best surviving label for that same pattern, or delete the rename when none remains.
    /// </summary>
    private void RetireRuleDisplayName(PayeeRule rule, IReadOnlyList<PayeeRule> survivingRules)
    {
        var rename = LoadPayeeRenames().FirstOrDefault(r =>
            string.Equals(r.Pattern, rule.PayeePattern, StringComparison.OrdinalIgnoreCase));
        // The rename is only retired while it still shows this rule's name; a name set another way
        // stays.
        if (rename is null || !string.Equals(rename.DisplayName, rule.DisplayName, StringComparison.Ordinal)) return;
        var replacement = survivingRules
            .Where(r => r.IsUserRule && r.DisplayName.Length > 0
                && !string.Equals(r.RuleId, rule.RuleId, StringComparison.Ordinal)
                && string.Equals(r.PayeePattern, rule.PayeePattern, StringComparison.OrdinalIgnoreCase))
            .OrderBy(r => r.Priority).ThenBy(r => r.RuleId, StringComparer.Ordinal)
            .FirstOrDefault();
        if (replacement is null) DeletePayeeRename(rename.Pattern);
        else if (!string.Equals(replacement.DisplayName, rename.DisplayName, StringComparison.Ordinal))
            UpsertPayeeRename(rename.Pattern, replacement.DisplayName);
    }

    /// <summary>Turn a saved user rule off or back on without deleting it.</summary>
    public bool SetCategoryRuleEnabled(string ruleId, bool enabled) =>
        MutateUserRules(ruleId, (_, rule) => rule.Enabled = enabled);

    /// <summary>
    /// Swap a saved user rule with its neighbour and renumber the user rules 1..n. A lower
    /// Priority wins.
    /// </summary>
    public bool MoveCategoryRule(string ruleId, bool up)
    {
        return MutateUserRules(ruleId, (rules, rule) =>
        {
            var userRules = rules.Where(r => r.IsUserRule)
                .OrderBy(r => r.Priority).ThenBy(r => r.RuleId, StringComparer.Ordinal).ToList();
            // The rule is one of these user rules, so from is never -1.
            int from = userRules.IndexOf(rule);
            int to = up ? from - 1 : from + 1;
            // At either end the swap is skipped, but renumbering still runs and closes gaps or
            // duplicates in priority.
            if (to >= 0 && to < userRules.Count)
                (userRules[from], userRules[to]) = (userRules[to], userRules[from]);
            for (int i = 0; i < userRules.Count; i++) userRules[i].Priority = i + 1;
        });
    }

    /// <summary>
    /// Find one saved user rule by id, apply the change under the data write lock, and persist.
    /// Learned merchant rules are never touched: an unknown or already-removed id reports false.
    /// </summary>
    private bool MutateUserRules(string ruleId, Action<List<PayeeRule>, PayeeRule> change)
    {
        return WithDataWriteLock(() =>
        {
            if (IsRequestScopedToPartner) return false;
            string id = (ruleId ?? "").Trim();
            // A blank id cannot match any stored rule, so it fails before the rule file is loaded.
            if (id.Length == 0) return false;
            var rules = LoadPayeeRules();
            var rule = rules.FirstOrDefault(r => r.IsUserRule
                && string.Equals(r.RuleId, id, StringComparison.Ordinal));
            if (rule is null) return false;
            change(rules, rule);
            WritePayeeRules("payee-rules.csv", rules);
            return true;
        });
    }
}
