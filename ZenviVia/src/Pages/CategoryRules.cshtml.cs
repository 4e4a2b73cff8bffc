using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using ZenviVia.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace ZenviVia.Pages;

/// <summary>
/// The rule-writing surface. A row in this table is a written instruction that
/// the app follows with no confirmation step, which is why the preview is
/// mandatory: whatever a rule would do to the existing history is put in front
/// of the person choosing the category, before the rule exists.
/// </summary>
public class CategoryRulesModel : PageModel
{
    private readonly DataService _data;

    public CategoryRulesModel(DataService data) => _data = data;

    [BindProperty]
    public CategoryRuleInput Input { get; set; } = new();

    [BindProperty]
    public bool ApplyToExisting { get; set; }

    /// <summary>Set once a rule matches a large share of history; re-submitting
    /// with it proves the person saw that figure.</summary>
    [BindProperty]
    public bool ConfirmLarge { get; set; }

    /// <summary>The preview being confirmed, echoed back so save cannot act on
    /// a different set than the one shown. Presented but checked server-side.
    /// </summary>
    [BindProperty]
    public string? PreviewToken { get; set; }

    /// <summary>The rule definition being saved, echoed back for the same reason
    /// and for the staleness check.</summary>
    [BindProperty]
    public string? PreviewDefinition { get; set; }

    [TempData]
    public string? Toast { get; set; }

    /// <summary>The apply this screen just made, so the undo control for it is
    /// the one on this screen.</summary>
    [TempData]
    public string? LastMutationId { get; set; }

    public List<PayeeRule> UserRules { get; private set; } = [];
    public List<PayeeRule> LearnedRules { get; private set; } = [];
    public Dictionary<string, int> MatchCounts { get; private set; } = new();

    public List<Category> Categories { get; private set; } = [];
    public Dictionary<int, string> CategoryNames { get; private set; } = new();
    public List<Account> Accounts { get; private set; } = [];
    public Dictionary<int, string> AccountNames { get; private set; } = new();

    public IReadOnlyList<CategoryRuleApplySummary> RecentApplies { get; private set; } = [];
    public HashSet<int> SplitParents { get; private set; } = [];

    public CategoryRulePreview? Preview { get; private set; }

    /// <summary>A rejection that happened before any preview was possible, shown
    /// inline without consulting anyone.</summary>
    public string? FormError { get; private set; }

    public bool IsEditing => !string.IsNullOrWhiteSpace(Input.RuleId);

    public void OnGet(string? edit)
    {
        Load();
        if (!string.IsNullOrWhiteSpace(edit))
        {
            // The edit id must match a saved user rule exactly. An unknown id leaves a blank form,
            // so editing does not start.
            var rule = UserRules.FirstOrDefault(r => string.Equals(r.RuleId, edit, StringComparison.Ordinal));
            if (rule is not null)
            {
                Input = ToInput(rule);
            }
        }
    }

    /// <summary>Preview only. Nothing is written.</summary>
    public IActionResult OnPostPreview()
    {
        Load();
        Preview = _data.PreviewCategoryRule(Input);
        if (!Preview.IsValid)
        {
            // Errors are joined into a single inline message and nothing is saved.
            FormError = string.Join(" ", Preview.Errors);
        }
        return Page();
    }

    /// <summary>
    /// Saves only the definition just previewed. An apply decision against a
    /// stale preview, a changed set behind a carried token, or a pre-selection
    /// is refused rather than applied.
    /// </summary>
    public IActionResult OnPostSave()
    {
        var candidate = _data.PreviewCategoryRule(Input);
        // A valid candidate whose hash differs from the echoed one means the form was edited after
        // the shown preview. Returning the fresh preview instead of saving forces the person to
        // see the matches for the rule as it now reads. An invalid candidate skips this check and
        // falls through to SaveCategoryRule, which reports its own errors.
        if (candidate.IsValid && !string.Equals(PreviewDefinition, DefinitionHash(candidate.Candidate!), StringComparison.Ordinal))
        {
            Load();
            Preview = candidate;
            FormError = "The rule changed after the last preview. These are the matches for the rule as it reads now; save again to keep it.";
            return Page();
        }

        // The token and ConfirmLarge are passed through unchanged, so a changed match set or an
        // unconfirmed large share is refused inside SaveCategoryRule rather than here.
        var result = _data.SaveCategoryRule(Input, ApplyToExisting, PreviewToken, ConfirmLarge);
        if (!result.Success)
        {
            Load();
            // A refusal may carry its own, newer preview; the candidate built above is the
            // fallback so the page still shows matches.
            Preview = result.Preview ?? candidate;
            FormError = result.Message;
            return Page();
        }

        Toast = result.Message;
        // An empty MutationId stores null rather than an empty string, so no undo control is
        // offered for a save that applied nothing.
        LastMutationId = result.MutationId.Length > 0 ? result.MutationId : null;
        // Redirecting after a successful post keeps a refresh from re-submitting the save; the
        // fragment returns the page to the rules list.
        return RedirectToPage(null, null, "your-rules");
    }

    public IActionResult OnPostMove(string ruleId, string direction)
    {
        // direction is compared to "up" only, so any other value moves the rule down.
        if (!_data.MoveCategoryRule(ruleId, direction == "up"))
        {
            Toast = "⚠ That rule is no longer saved.";
        }
        return RedirectToPage(null, null, "your-rules");
    }

    public IActionResult OnPostToggle(string ruleId, bool enabled)
    {
        Toast = _data.SetCategoryRuleEnabled(ruleId, enabled)
            ? (enabled ? "Rule turned on. It runs on your next import." : "Rule turned off. It stays listed and no longer runs.")
            : "⚠ That rule is no longer saved.";
        return RedirectToPage(null, null, "your-rules");
    }

    public IActionResult OnPostDelete(string ruleId)
    {
        Toast = _data.DeleteCategoryRule(ruleId)
            ? "Rule deleted. Transactions it already categorized keep their category."
            : "⚠ That rule is no longer saved.";
        return RedirectToPage(null, null, "your-rules");
    }

    /// <summary>Turns a learned payee rule off or back on. Off means it stays
    /// listed and stops applying, at import and on a later apply.</summary>
    public IActionResult OnPostLearnedToggle(string pattern, bool enabled)
    {
        Toast = _data.SetLearnedRuleEnabled(pattern, enabled)
            ? (enabled ? "Learned payee turned on." : "Learned payee turned off. It stays listed and no longer runs.")
            : "⚠ That learned payee is no longer saved.";
        return RedirectToPage(null, null, "learned");
    }

    /// <summary>Changes where a learned payee sends its category. It applies to
    /// new imports; it never rewrites a transaction already saved.</summary>
    public IActionResult OnPostLearnedCategory(string pattern, int categoryId)
    {
        Toast = _data.SetLearnedRuleCategory(pattern, categoryId)
            ? "Learned payee updated. Existing transactions keep their category; the new one applies from the next import."
            : "⚠ Choose a category that exists, other than Uncategorized.";
        return RedirectToPage(null, null, "learned");
    }

    /// <summary>Removes a learned payee rule. Transactions it already categorized
    /// keep their category.</summary>
    public IActionResult OnPostLearnedDelete(string pattern)
    {
        Toast = _data.DeleteLearnedRule(pattern)
            ? "Learned payee deleted. Transactions it already categorized keep their category."
            : "⚠ That learned payee is no longer saved.";
        return RedirectToPage(null, null, "learned");
    }

    /// <summary>Undoes a past apply as one unit, unless a row it touched has
    /// changed since.</summary>
    public IActionResult OnPostUndo(string mutationId)
    {
        var result = _data.UndoCategoryRuleApply(mutationId);
        Toast = result.Success ? result.Message : "⚠ " + result.Message;
        return RedirectToPage(null, null, "applied");
    }

    private void Load()
    {
        UserRules = _data.LoadUserCategoryRules();
        LearnedRules = _data.LoadLearnedCategoryRules();
        // Counts cover learned rules as well as user rules, so both lists show how much history
        // each one matches.
        MatchCounts = _data.CountCategoryRuleMatches(UserRules.Concat(LearnedRules));

        // Only categories with a positive id are offered.
        Categories = _data.LoadCategories()
            .Where(c => c.CategoryId > 0)
            .OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Grouping before ToDictionary keeps the first name when ids repeat, where ToDictionary
        // alone would throw on a duplicate key.
        CategoryNames = Categories.GroupBy(c => c.CategoryId).ToDictionary(g => g.Key, g => g.First().Name);

        // Open accounts sort ahead of closed ones, and within each group names sort without regard
        // to case.
        Accounts = _data.LoadAccounts()
            .OrderBy(a => a.Closed)
            .ThenBy(a => a.AccountName, StringComparer.OrdinalIgnoreCase)
            .ToList();
        AccountNames = Accounts.GroupBy(a => a.AccountId).ToDictionary(g => g.Key, g => g.First().AccountName);

        RecentApplies = _data.LoadRecentCategoryRuleApplies(5);
        // Only the keys are kept, to mark which transactions are split parents.
        SplitParents = [.. _data.LoadSplitsByTxId().Keys];
    }

    /// <summary>Populates the editing form from a saved rule.</summary>
    private CategoryRuleInput ToInput(PayeeRule rule) => new()
    {
        RuleId = rule.RuleId,
        Text = rule.PayeePattern,
        Operator = rule.Operator,
        AccountId = rule.AccountId,
        MinAmount = rule.MinAmountDollars?.ToString("0.00", CultureInfo.InvariantCulture),
        MaxAmount = rule.MaxAmountDollars?.ToString("0.00", CultureInfo.InvariantCulture),
        Direction = rule.Direction,
        CategoryId = rule.CategoryId,
        RenameTo = rule.DisplayName,
        Enabled = rule.Enabled
    };

    /// <summary>
    /// What the preview was produced for. The save button carries it, so the
    /// save acts on the exact set that was shown and refuses if the form
    /// changed underneath it.
    /// </summary>
    public static string DefinitionHash(PayeeRule rule)
    {
        // Fields are joined with newlines in a fixed order, and amounts use invariant "0.00", so
        // the same rule always yields the same text whatever the server culture. Absent values
        // become empty strings, and an empty field still keeps its place in the order.
        var canonical = string.Join(
            "\n",
            rule.RuleId,
            rule.Operator,
            rule.PayeePattern,
            rule.AccountId?.ToString(CultureInfo.InvariantCulture) ?? "",
            rule.MinAmountDollars?.ToString("0.00", CultureInfo.InvariantCulture) ?? "",
            rule.MaxAmountDollars?.ToString("0.00", CultureInfo.InvariantCulture) ?? "",
            rule.Direction,
            rule.CategoryId.ToString(CultureInfo.InvariantCulture),
            rule.Enabled ? "1" : "0");
        // The hash covers conditions, category and enabled state but not DisplayName, so changing
        // only the rename text does not trip the staleness check.
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(canonical));
        // The 64-character hex digest is cut to its first 32 characters, which is 128 bits, and
        // lowercased so the compare on save is an exact ordinal match.
        return Convert.ToHexString(digest).ToLowerInvariant()[..32];
    }

    /// <summary>A rule's category name, or empty when that category is gone.
    /// </summary>
    public string CategoryName(int id) => CategoryNames.TryGetValue(id, out var name) ? name : "";

    /// <summary>The conditions of a rule as one sentence-like line.</summary>
    public string DescribeConditions(PayeeRule rule)
    {
        var parts = new List<string> { $"payee or description {CategoryRuleOperators.Label(rule.Operator)} “{rule.PayeePattern}”" };

        if (rule.AccountId is not null)
        {
            // An account that has since been removed is still shown by its id, so the condition
            // stays readable.
            parts.Add("account is " + (AccountNames.TryGetValue(rule.AccountId.Value, out var name)
                ? name
                : $"#{rule.AccountId.Value} (no longer in your accounts)"));
        }

        // Both bounds read as an inclusive range, and a single bound reads as "or more" or "or
        // less". C2 formats in the current culture.
        if (rule.MinAmountDollars is not null && rule.MaxAmountDollars is not null)
        {
            parts.Add($"amount from {rule.MinAmountDollars.Value:C2} to {rule.MaxAmountDollars.Value:C2}");
        }
        else if (rule.MinAmountDollars is not null)
        {
            parts.Add($"amount {rule.MinAmountDollars.Value:C2} or more");
        }
        else if (rule.MaxAmountDollars is not null)
        {
            parts.Add($"amount {rule.MaxAmountDollars.Value:C2} or less");
        }

        // An empty Direction adds no direction clause to the sentence.
        if (rule.Direction != "")
        {
            parts.Add(CategoryRuleDirections.Label(rule.Direction));
        }

        return string.Join(" · ", parts);
    }

    /// <summary>What one preview row says will happen to it. A row that is not
    /// changing is named with its reason, so nothing shows as having been
    /// touched that was not.</summary>
    public static string OutcomeLabel(CategoryRuleRowOutcome outcome) => outcome switch
    {
        CategoryRuleRowOutcome.WillChange => "Would change",
        CategoryRuleRowOutcome.AlreadyInCategory => "Already in this category",
        CategoryRuleRowOutcome.KeptManual => "Kept: you chose it yourself",
        CategoryRuleRowOutcome.KeptUnknownOrigin => "Kept: category predates source tracking",
        CategoryRuleRowOutcome.KeptSplit => "Kept: split transaction",
        CategoryRuleRowOutcome.KeptEarlierRule => "Kept: an earlier rule matches first",
        _ => ""
    };
}
