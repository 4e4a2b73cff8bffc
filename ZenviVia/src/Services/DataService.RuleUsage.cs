/*
 * Counts, for each rule, the ledger transactions it matches in the currently visible accounts,
 * without writing anything. User rules go through the rule engine. Learned rules compare their
 * pattern with the payee, or with the description when the payee is empty, normalized two ways.
 */
namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>
    /// How many visible transactions each saved rule matches, keyed by <see cref="RuleCountKey"/>.
    /// User rules use the rule engine's match; learned merchant rules match the row's normalized
    /// payee. Read-only.
    /// </summary>
    public Dictionary<string, int> CountCategoryRuleMatches(IEnumerable<PayeeRule> rules)
    {
        var ruleList = rules.ToList();
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Each rule gets a zero entry first, so rules that match nothing still appear in the
        // result.
        foreach (var r in ruleList) counts.TryAdd(RuleCountKey(r), 0);
        var transactions = LoadLedgerTransactions();
        var visible = CurrentVisibleAccountIds();
        // A null visible set means every transaction is counted.
        if (visible is not null) transactions = transactions.Where(t => visible.Contains(t.AccountId)).ToList();
        foreach (var t in transactions)
        {
            string source = string.IsNullOrEmpty(t.Payee) ? t.Description : t.Payee;
            // Both normalizations are computed once per transaction and reused for every learned
            // rule.
            string smart = NormalizePayeeSmart(source);
            string legacy = NormalizePayee(source);
            foreach (var rule in ruleList)
            {
                bool matches = rule.IsUserRule
                    ? CategoryRuleEngine.Matches(rule, t.Payee, t.Description, t.AccountId, t.Amount)
                    : string.Equals(rule.PayeePattern, smart, StringComparison.OrdinalIgnoreCase)
                      || string.Equals(rule.PayeePattern, legacy, StringComparison.OrdinalIgnoreCase);
                if (matches) counts[RuleCountKey(rule)]++;
            }
        }
        return counts;
    }

    /// <summary>
    /// The prefix stops a user rule id from colliding with a learned pattern of the same text.
    /// </summary>
    public static string RuleCountKey(PayeeRule rule) =>
        rule.IsUserRule ? "user:" + rule.RuleId : "learned:" + rule.PayeePattern;
}
