using ZenviVia.Services;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc;

namespace ZenviVia.Pages;

/// <summary>
/// "Categorize with AI": lists the largest uncategorized rows in the visible accounts, up to the
/// batch limit. Rows that a payee rule or a heuristic already covers are pre-filled and are not
/// counted among the rows that would be sent.
/// </summary>
public class CategorizeAiModel : PageModel
{
    private readonly DataService _data;
    private readonly CategorizationService _cat;

    public CategorizeAiModel(DataService data, CategorizationService cat)
    {
        _data = data;
        _cat = cat;
    }

    public List<LedgerTransaction> Pending { get; private set; } = new();
    public List<Category> Categories { get; private set; } = new();
    public Dictionary<int, string> CategoryNamesById { get; private set; } = new();
    public Dictionary<string, int> CategoryIdsByName { get; private set; } = new();
    public Dictionary<int, string> AccountNamesById { get; private set; } = new();
    public Dictionary<int, string> AccountTypesById { get; private set; } = new();

    /// <summary>Rows already covered by the payee-rules engine — they never reach the AI.</summary>
    public Dictionary<int, int> RulePreFills { get; private set; } = new();
    /// <summary>Rows a no-AI transaction heuristic matched — already covered, never reach the AI either.</summary>
    public Dictionary<int, HeuristicMatch> HeuristicPreFills { get; private set; } = new();

    /// <summary>How many rows this page can even offer to send — the batch limit.</summary>
    public const int BatchLimit = 25;

    /// <summary>
    /// How many rows the send button would actually put on the wire — the rows neither a
    /// payee rule nor a heuristic already covers.
    /// </summary>
    public int AiSendCount => Math.Max(0, Pending.Count - RulePreFills.Count - HeuristicPreFills.Count);

    /// <summary>Payee rules plus user rules known to the rule engine — for the rules badge.</summary>
    public int TotalRules { get; private set; }
    public int TotalUncategorized { get; private set; }
    public bool IsActivated => _cat.IsConfigured;
    public bool UsingByoKey => _cat.UsingByoKey;
    public bool HasLedgerRows { get; private set; }

    public void OnGet()
    {
        Categories = _data.LoadCategories();
        CategoryNamesById = Categories.ToDictionary(c => c.CategoryId, c => c.Name);
        // Grouping by name keeps only the first id when two categories share a name, so
        // ToDictionary cannot throw on duplicates.
        CategoryIdsByName = Categories.GroupBy(c => c.Name).ToDictionary(g => g.Key, g => g.First().CategoryId);

        var uncategorizedRowIds = Categories.Where(c => CategoryNameIdentity.IsUncategorized(c.Name)).Select(c => c.CategoryId).ToHashSet();
        var ledger = _data.LoadLedgerTransactions();
        var visibleIds = _data.CurrentVisibleAccountIds();
        // A null set means no account filter; all ledger rows stay.
        if (visibleIds is not null)
            ledger = ledger.Where(t => visibleIds.Contains(t.AccountId)).ToList();
        HasLedgerRows = ledger.Count > 0;
        var uncategorized = ledger
            .Where(t => !t.CategoryId.HasValue || uncategorizedRowIds.Contains(t.CategoryId.Value))
            .OrderByDescending(t => Math.Abs(t.Amount))
            .ToList();
        // This counts every uncategorized row, before the batch limit cuts the list down.
        TotalUncategorized = uncategorized.Count;

        Pending = uncategorized.Take(BatchLimit).ToList();

        var accounts = _data.LoadAccounts();
        AccountNamesById = accounts.ToDictionary(a => a.AccountId, a => a.AccountName);
        // Both account maps throw if two accounts share an id.
        AccountTypesById = accounts.ToDictionary(a => a.AccountId, a => a.AccountType);
        var engine = _data.BuildCategoryRuleEngine(null);
        TotalRules = _data.LoadPayeeRuleMap().Count + engine.UserRules.Count;

        // Anything a payee rule or a no-AI heuristic already covers is pre-filled and
        // never reaches the model.
        foreach (var t in Pending)
        {
            // Description stands in when the payee is null or empty; only the heuristic uses this
            // text, the rule engine gets the whole row.
            var payee = string.IsNullOrEmpty(t.Payee) ? t.Description : t.Payee!;
            var hit = engine.Resolve(t);
            // A rule hit wins, so a row is never in both pre-fill maps and the subtraction in the
            // send count counts each row once.
            if (hit is not null) RulePreFills[t.TransactionId] = hit.CategoryId;
            else if (_data.MatchHeuristic(payee, t.Amount) is { } h) HeuristicPreFills[t.TransactionId] = h;
        }
    }

    public TaskContinuation Continuation => TaskContinuation.Categorization(Request.Query["returnTo"], TotalUncategorized);
}
