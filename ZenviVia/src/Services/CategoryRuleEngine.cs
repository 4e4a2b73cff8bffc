using System.Globalization;

namespace ZenviVia.Services;

public sealed record CategoryRulePreviewRow(LedgerTransaction Transaction, CategoryRuleRowOutcome Outcome);

/// <summary>What saving a rule would do: the validated candidate, the counts per outcome and a
/// bounded sample. Errors, when any, explain why no candidate was built.</summary>
public class CategoryRulePreview
{
    public List<string> Errors { get; } = [];
    public PayeeRule? Candidate { get; set; }
    public int MatchCount { get; set; }
    public List<int> WillChangeIds { get; } = [];
    public int AlreadyInCategory { get; set; }
    public int KeptManual { get; set; }
    public int KeptUnknownOrigin { get; set; }
    public int KeptSplit { get; set; }
    public int KeptEarlierRule { get; set; }
    public List<CategoryRulePreviewRow> Sample { get; } = [];
    public string ChangeSetToken { get; set; } = "";

    public bool IsValid => Errors.Count == 0 && Candidate is not null;
    public bool NeedsLargeConfirmation => WillChangeIds.Count > DataService.CategoryRuleLargeApplyThreshold;
}

public class CategoryRuleSaveResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = "";
    public CategoryRulePreview? Preview { get; set; }
    public string RuleId { get; set; } = "";
    public string MutationId { get; set; } = "";
    public int ChangedCount { get; set; }
}

/// <summary>
/// Decides a row's category from the rules: the first enabled user rule that matches (priority,
/// then RuleId), else the learned payee map by normalized payee. Only categories in the allowed
/// set can be the answer, so a rule pointing at a deleted category never matches.
/// </summary>
public sealed class CategoryRuleEngine
{
    private readonly IReadOnlyDictionary<string, int> _learned;
    private readonly IReadOnlySet<int> _allowed;

    public CategoryRuleEngine(IEnumerable<PayeeRule> rules, IReadOnlyDictionary<string, int> learned, IReadOnlySet<int> allowedCategoryIds)
    {
        _allowed = allowedCategoryIds;
        _learned = learned.Where(kv => _allowed.Contains(kv.Value))
            .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);
        UserRules = rules.Where(r => r.IsUserRule && r.Enabled && _allowed.Contains(r.CategoryId))
            .OrderBy(r => r.Priority).ThenBy(r => r.RuleId, StringComparer.Ordinal).ToList();
    }

    /// <summary>The enabled user rules the engine runs, in first-match order.</summary>
    public IReadOnlyList<PayeeRule> UserRules { get; }

    public bool IsEmpty => UserRules.Count == 0 && _learned.Count == 0;

    /// <summary>The first user rule that matches the row, or null.</summary>
    public PayeeRule? FirstUserRule(string? payee, string? description, int accountId, decimal amount) =>
        UserRules.FirstOrDefault(r => Matches(r, payee, description, accountId, amount));

    /// <summary>The rule that decides this row, or null when none does. A learned hit comes back as
    /// a learned PayeeRule carrying the matched key.</summary>
    public PayeeRule? Resolve(LedgerTransaction t)
    {
        var user = FirstUserRule(t.Payee, t.Description, t.AccountId, t.Amount);
        if (user is not null) return user;
        if (_learned.Count == 0) return null;
        var payee = string.IsNullOrEmpty(t.Payee) ? t.Description : t.Payee;
        if (string.IsNullOrEmpty(payee)) return null;
        foreach (var key in new[] { DataService.NormalizePayeeSmart(payee), DataService.NormalizePayee(payee) })
        {
            if (key.Length > 0 && _learned.TryGetValue(key, out var categoryId))
                return new PayeeRule { Kind = "learned", PayeePattern = key, CategoryId = categoryId };
        }
        return null;
    }

    /// <summary>
    /// Whether one user rule's conditions hold for a row: the text against the payee or the
    /// description (case ignored), the account when set, the amount bounds against the size of the
    /// amount, and the direction by its sign.
    /// </summary>
    public static bool Matches(PayeeRule rule, string? payee, string? description, int accountId, decimal amount)
    {
        var text = rule.PayeePattern.Trim();
        if (text.Length == 0) return false;
        if (!TextMatches(rule.Operator, text, payee) && !TextMatches(rule.Operator, text, description)) return false;
        if (rule.AccountId is int account && account != accountId) return false;
        var size = Math.Abs(amount);
        if (rule.MinAmountDollars is decimal floor && size < floor) return false;
        if (rule.MaxAmountDollars is decimal ceiling && size > ceiling) return false;
        return rule.Direction switch
        {
            CategoryRuleDirections.In => amount > 0m,
            CategoryRuleDirections.Out => amount < 0m,
            _ => true,
        };
    }

    private static bool TextMatches(string op, string text, string? value)
    {
        var candidate = (value ?? "").Trim();
        if (candidate.Length == 0) return false;
        var compare = CultureInfo.InvariantCulture.CompareInfo;
        return op switch
        {
            CategoryRuleOperators.Exactly => string.Equals(candidate, text, StringComparison.OrdinalIgnoreCase),
            CategoryRuleOperators.StartsWith => candidate.StartsWith(text, StringComparison.OrdinalIgnoreCase),
            _ => compare.IndexOf(candidate, text, CompareOptions.IgnoreCase) >= 0,
        };
    }
}
