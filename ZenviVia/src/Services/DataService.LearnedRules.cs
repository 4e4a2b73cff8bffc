namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>
    /// Turn a learned merchant rule off or back on. Transactions already categorized from it are
    /// left as they are.
    /// </summary>
    public bool SetLearnedRuleEnabled(string pattern, bool enabled) =>
        MutateLearnedRule(pattern, (_, rule) => rule.Enabled = enabled);

    /// <summary>
    /// Forget a learned merchant rule. This removes only the rule; transactions keep the category
    /// they already have.
    /// </summary>
    public bool DeleteLearnedRule(string pattern) =>
        MutateLearnedRule(pattern, (rules, rule) => rules.Remove(rule));

    /// <summary>
    /// Point a learned rule at a different category. The category must already exist.
    /// </summary>
    public bool SetLearnedRuleCategory(string pattern, int categoryId)
    {
        // Ids of zero or less never count as an existing category.
        var target = LoadCategories().FirstOrDefault(c => c.CategoryId == categoryId && c.CategoryId > 0);
        // A rule aimed at "Uncategorized" would file future matches as decided without deciding them.
        if (target is null || CategoryNameIdentity.IsUncategorized(target.Name)) return false;
        // The category is checked outside the write lock, so it is read before the rule is
        // changed.
        return MutateLearnedRule(pattern, (_, rule) => rule.CategoryId = categoryId);
    }

    /// <summary>
    /// Find one learned merchant rule by its pattern, apply the change under the data write lock,
    /// and persist. User-defined rules are never touched: an unknown, user-owned, or already-removed
    /// pattern reports false.
    /// </summary>
    private bool MutateLearnedRule(string pattern, Action<List<PayeeRule>, PayeeRule> change)
    {
        return WithDataWriteLock(() =>
        {
            if (IsRequestScopedToPartner) return false;
            string key = (pattern ?? "").Trim();
            if (key.Length == 0) return false;
            var rules = LoadPayeeRules();
            // Learned patterns match ignoring case and only the first match is changed when two
            // differ only in case.
            var rule = rules.FirstOrDefault(r => !r.IsUserRule
                && string.Equals(r.PayeePattern, key, StringComparison.OrdinalIgnoreCase));
            if (rule is null) return false;
            change(rules, rule);
            WritePayeeRules("payee-rules.csv", rules);
            return true;
        });
    }
}
