using System.Globalization;
using System.Text.Json.Serialization;
using ZenviVia.Core.Extensions;
using ZenviVia.Core.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using ZenviVia.Services;
using PlanContinuation = ZenviVia.Core.Services.PlanningContinuation;

namespace ZenviVia.Pages;

/// <summary>
/// Bulk AI categorization review page. Pulls the user's uncategorized
/// transactions from the local ledger, posts them + the category list to
/// the server proxy, and lets the user accept / edit / skip before saving.
/// Legacy BYO-key customers: their stored Anthropic key is passed through
/// for the single request.
/// </summary>
public partial class CategorizeAiModel : PageModel
{
    public IReadOnlyList<Category> Categories { get; private set; } = [];

    /// <summary>
    /// Only the first 25 pending transactions are sent in a single request
    /// to keep the prompt cost predictable and the page readable. The total
    /// count of uncategorized transactions is shown alongside so the user
    /// knows there may be more.
    /// </summary>
    public IReadOnlyList<LedgerTransaction> Pending { get; private set; } = [];
    public int TotalUncategorized { get; private set; }
    public int HeuristicallyCountable { get; private set; }

    /// <summary>AccountId → display name lookup for the review-table column.</summary>
    public IReadOnlyDictionary<int, string> AccountNamesById { get; private set; }
        = new Dictionary<int, string>();

    /// <summary>AccountId → account-type display name lookup. Shipped to the
    /// AI batch so Claude can use sign convention as a soft hint.</summary>
    public IReadOnlyDictionary<int, string> AccountTypesById { get; private set; }
        = new Dictionary<int, string>();

    /// <summary>
    /// TransactionId → CategoryId. Pre-renders the page with the user's
    /// explicit category rules already applied; rows in this dictionary
    /// arrive checked with confidence="rule" so Apply Selected saves
    /// them immediately with no AI call.
    /// </summary>
    public IReadOnlyDictionary<int, int> RulePreFills { get; private set; }
        = new Dictionary<int, int>();

    /// <summary>
    /// TransactionId → heuristic match for rows the built-in patterns matched.
    /// Rows here AND in RulePreFills are everything that didn't need an
    /// AI call. Shown with confidence="heuristic" in the UI so the user
    /// knows it wasn't a learned rule or an AI guess.
    /// </summary>
    public IReadOnlyDictionary<int, HeuristicMatch> HeuristicPreFills { get; private set; }
        = new Dictionary<int, HeuristicMatch>();

    /// <summary>Number of learned category rules.</summary>
    public int TotalRules { get; private set; }

    /// <summary>Uncategorized rows that neither a rule nor a built-in pattern covers.</summary>
    public int AiSendCount => TotalUncategorized - RulePreFills.Count - HeuristicPreFills.Count;

    public bool IsActivated { get; private set; }
    public bool UsingByoKey { get; private set; }
    public PlanContinuation Continuation { get; private set; } = PlanContinuation.Default;

    /// <summary>Category name → CategoryId lookup. Used by the JS to map
    /// AI suggestions back to dropdown options without parsing each option's
    /// data-* attributes.</summary>
    public IReadOnlyDictionary<string, int> CategoryIdsByName { get; private set; }
        = new Dictionary<string, int>();

    public bool HasLedgerRows { get; private set; }

    /// <summary>
    /// Max pending transactions in one /api/categorize/suggest request.
    /// Keeps prompt cost predictable and the review page readable.
    /// </summary>
    public const int BatchLimit = 25;

    public void OnGet()
    {
        IsActivated = Store.IsLicenseValid();
        // Any non-empty stored key counts as BYO. The key value itself is not checked here.
        UsingByoKey = !string.IsNullOrEmpty(
            Store.GetSetting(LicenseState.AnthropicApiKeySettingKey));

        // Categories are matched by their trimmed name; duplicates keep the first id.
        Categories = Store.GetAllCategories();
        // Names are trimmed and compared case-sensitively, so "Food" and "Food " share the first
        // id while "food" stays separate. Grouping first keeps ToDictionary from throwing on a
        // repeated name.
        CategoryIdsByName = Categories
            .Where(c => !string.IsNullOrWhiteSpace(c.Name))
            .GroupBy(c => c.Name.Trim(), StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First().CategoryId, StringComparer.Ordinal);

        // TotalUncategorized and HasLedgerRows come from the health summary, while the pre-fills
        // and the batch come from the list below. AiSendCount mixes both sources.
        var health = LedgerHealthService.Build(Store);
        HasLedgerRows = health.HasTransactions;
        TotalUncategorized = health.UncategorizedCount;

        var all = Store.ListUncategorizedRuleMatchedTransactions();

        var ruleSuggester = RuleSuggester.Load(Store);
        var heuristicSuggester = CategoryHeuristics.Load(Store);
        // ToDictionary throws if two accounts share an AccountId. These fields back
        // AccountNameFor, which falls back to "account #id" for an id not in the map.
        accountNames = Store.ListAccounts().ToDictionary(a => a.AccountId, a => a.Name);
        accountTypes = Store.ListAccounts().ToDictionary(a => a.AccountId, a => a.AccountType);
        var preFills = new Dictionary<int, int>();
        var heuristicPreFills = new Dictionary<int, HeuristicMatch>();

        // Rows matched by a rule or a built-in pattern stay local; only the
        // first BatchLimit unmatched rows go into the review batch.
        var pendingBudget = BatchLimit;
        // The capacity matches the cap, so the list never grows past BatchLimit.
        var pending = new List<LedgerTransaction>(BatchLimit);
        // Rules are checked before heuristics, so a row matched by both lands only in
        // RulePreFills. The loop walks every row even after the batch is full, so both pre-fill
        // maps cover all matched rows and not just the first 25.
        foreach (var tx in all)
        {
            var ruleHit = ruleSuggester.MatchStrong(tx);
            if (ruleHit != null)
            {
                preFills[tx.TransactionId] = ruleHit.CategoryId;
                continue;
            }
            var heuristicHit = heuristicSuggester.Match(tx);
            if (heuristicHit != null)
            {
                heuristicPreFills[tx.TransactionId] = heuristicHit;
                continue;
            }
            // Once the budget reaches zero, later unmatched rows are left out of Pending but are
            // still counted in TotalUncategorized. For example, with 40 uncategorized rows, 10
            // rule hits and 5 heuristic hits, AiSendCount is 25.
            if (pendingBudget > 0)
            {
                pending.Add(tx);
                pendingBudget--;
            }
        }

        Pending = pending;
        RulePreFills = preFills;
        HeuristicPreFills = heuristicPreFills;
        AccountNamesById = accountNames;
        AccountTypesById = accountTypes;
        TotalRules = ruleSuggester.TotalRules;
        HeuristicallyCountable = health.HeuristicallyCountableCount;
        // The month comes from the query string. MonthFormat.OrDefault supplies a value when it is
        // missing or unreadable.
        Continuation = ValidatedContinuation(
            Store, health, MonthFormat.OrDefault(Request.Query["month"]));
    }

    private Dictionary<int, string> accountNames = new();
    private Dictionary<int, string> accountTypes = new();

    /// <summary>
    /// AccountId → display name for the row list.
    /// </summary>
    public string AccountNameFor(int accountId) =>
        accountNames.TryGetValue(accountId, out var n) ? n : $"account #{accountId}";

    /// <summary>Today's date, formatted for display.</summary>
    public string TodayLabel => DateTime.Today.ToString("MMM d, yyyy", CultureInfo.InvariantCulture);

    /// <summary>Bind target for AddCategory inline form.</summary>
    [BindProperty]
    public string? NewCategoryName { get; set; }

    /// <summary>True if the new category is income.</summary>
    [BindProperty]
    public bool NewCategoryIsIncome { get; set; }

    /// <summary>
    /// Creates a new category (NewCategoryName with optional parent via ":"
    /// syntax) and persists it to the local DB. The page reload after this
    /// POST shows the new option in every dropdown.
    /// </summary>
    public IActionResult OnPostAddCategory()
    {
        // A blank name writes nothing. Both paths redirect, so refreshing the page does not resend
        // the POST.
        if (string.IsNullOrWhiteSpace(NewCategoryName))
            return RedirectToPage();

        Store.AddCategory(NewCategoryName, NewCategoryIsIncome);
        return RedirectToPage();
    }
}

/// <summary>
/// One row in the manual review batch.
/// </summary>
public class AiBatchTransaction
{
    /// <summary>
    /// These JSON names are the request's field names. Renaming a C# property is harmless, but
    /// changing an attribute value changes the payload.
    /// </summary>
    [JsonPropertyName("id")]
    public int TransactionId { get; set; }
    [JsonPropertyName("payee")]
    public string? Payee { get; set; }
    [JsonPropertyName("amount")]
    public decimal Amount { get; set; }
    [JsonPropertyName("date")]
    public string? Date { get; set; }
    [JsonPropertyName("accountType")]
    public string? AccountType { get; set; }
}
