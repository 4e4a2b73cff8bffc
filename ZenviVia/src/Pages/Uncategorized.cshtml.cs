/*
 * Builds the review queue of uncategorized transactions for the currently visible accounts and
 * splits it by suggested action. OnGet filters the transactions, runs each uncategorized one
 * through Classify's keyword rules and lets a high-confidence heuristic match promote Investigate
 * rows to Recategorize. It then sorts the rows by absolute amount, splits them into the three
 * action lists with totals, and groups them by a NormalizePayee key into at most 15 payee rollups.
 * Every list and total is derived inside one OnGet call, so the properties hold data only after it
 * runs.
 */
using System.Text.RegularExpressions;
using ZenviVia.Services;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace ZenviVia.Pages;

public class UncategorizedModel : PageModel
{
    private readonly DataService _data;
    public UncategorizedModel(DataService data) => _data = data;

    public List<UncategorizedRow> AllRows { get; private set; } = new();
    public List<UncategorizedRow> Exclude { get; private set; } = new();
    public List<UncategorizedRow> Recategorize { get; private set; } = new();
    public List<UncategorizedRow> Investigate { get; private set; } = new();
    public List<PayeeRollup> TopPayees { get; private set; } = new();
    public List<Category> Categories { get; private set; } = new();
    public Dictionary<string, HeuristicMatch> HeuristicByPayee { get; private set; } = new();

    public decimal TotalAbs { get; private set; }
    public decimal ExcludeTotal { get; private set; }
    public decimal RecategorizeTotal { get; private set; }
    public decimal InvestigateTotal { get; private set; }
    public DataService Data => _data;

    /// <summary>
    /// The date of the newest transaction that is already categorized, among the same
    /// visible accounts the queue rows use, so the banner and the queue describe the
    /// same dataset.
    /// </summary>
    public DateTime? LastCategorizedDate { get; private set; }

    /// <summary>
    /// Counts AllRows as filled by OnGet, so before OnGet runs the count is zero.
    /// </summary>
    public TaskContinuation Continuation =>
        TaskContinuation.Categorization(Request.Query["returnTo"], AllRows.Count);

    public void OnGet()
    {
        var txs = _data.LoadTransactions();
        // Scope the review queue to the currently visible accounts rather than the whole store.
        var visibleIds = _data.CurrentVisibleAccountIds();
        // A null id set means no account filter, so every loaded transaction stays in scope.
        if (visibleIds != null)
        {
            txs = txs.Where(t => visibleIds.Contains(t.AccountId)).ToList();
        }

        // Max over nullable dates yields null rather than throwing when no transaction in scope is
        // categorized.
        LastCategorizedDate = txs
            .Where(t => !DataService.IsUncategorized(t))
            .Select(t => (DateTime?)t.Date)
            .Max();

        foreach (var t in txs.Where(DataService.IsUncategorized).ToList())
        {
            var (suggested, action, reason) = Classify(t);
            // If we would otherwise investigate, check the heuristic matcher — if we recognize the merchant with high confidence,
            // promote the row to a recategorize so the user can accept.
            if (action == "Investigate")
            {
                // Only rows Classify left as Investigate reach the matcher. Only a
                // case-insensitive "high" confidence overrides the suggestion, action and reason,
                // so any other confidence keeps the row as Investigate.
                var h = _data.MatchHeuristic(t.Payee, t.Amount);
                if (h != null && string.Equals(h.Confidence, "high", StringComparison.OrdinalIgnoreCase))
                {
                    suggested = h.CategoryName;
                    action = "Recategorize";
                    reason = $"Recognized merchant — {h.CategoryName}";
                }
            }
            AllRows.Add(new UncategorizedRow { Tx = t, SuggestedCategory = suggested, Action = action, Reason = reason });
        }
        // Sorting by magnitude ranks credits and debits together, so a -800 row comes before a
        // +300 row. The three Where splits below keep this order.
        AllRows = AllRows.OrderByDescending(r => Math.Abs(r.Tx.Amount)).ToList();

        Exclude = AllRows.Where(r => r.Action == "Exclude").ToList();
        Recategorize = AllRows.Where(r => r.Action == "Recategorize").ToList();
        Investigate = AllRows.Where(r => r.Action == "Investigate").ToList();

        // Absolute values stop credits and debits from cancelling, so -200 and +50 give 250.
        // Classify and the promotion only ever produce the three actions, so the three bucket
        // totals add up to TotalAbs.
        TotalAbs = AllRows.Sum(r => Math.Abs(r.Tx.Amount));
        ExcludeTotal = Exclude.Sum(r => Math.Abs(r.Tx.Amount));
        RecategorizeTotal = Recategorize.Sum(r => Math.Abs(r.Tx.Amount));
        InvestigateTotal = Investigate.Sum(r => Math.Abs(r.Tx.Amount));

        // Top payee rollups by total dollar impact
        TopPayees = AllRows
            .GroupBy(r => NormalizePayee(r.Tx.RawPayee))
            .Select(g => new PayeeRollup
            {
                NormalizedPayee = g.Key,
                ExamplePayee = g.OrderByDescending(r => r.Tx.Date).First().Tx.Payee,
                Count = g.Count(),
                AbsTotal = g.Sum(r => Math.Abs(r.Tx.Amount)),
                SuggestedAction = g.First().Action,
                Reason = g.First().Reason
            })
            .OrderByDescending(p => p.AbsTotal)
            .Take(15)
            .ToList();

        Categories = _data.LoadCategories();

        // Pre-compute heuristic matches per top-payee row so the chip / button can be shown for promoted-by-heuristic rows.
        foreach (var p in TopPayees)
        {
            // Use a sample transaction (highest abs amount) for the payee so the matcher consults the right amount thresholds.
            var sample = AllRows.Where(r => string.Equals(NormalizePayee(r.Tx.RawPayee), p.NormalizedPayee, StringComparison.OrdinalIgnoreCase))
                                .OrderByDescending(r => Math.Abs(r.Tx.Amount))
                                .FirstOrDefault();
            if (sample == null) continue;
            // Uses the payee's largest-magnitude row. GroupBy keeps AllRows' descending order, so
            // this is also the row whose action and reason the rollup took from First. A match of
            // any confidence is stored here, unlike the promotion in the queue loop.
            var h = _data.MatchHeuristic(sample.Tx.Payee, sample.Tx.Amount);
            if (h != null) HeuristicByPayee[p.NormalizedPayee] = h;
        }
    }

    /// <summary>
    /// Builds the grouping key for rollups, and a null or empty payee gives "", so all such rows
    /// share one rollup. Example: "AMAZON MKTP US*2K4 #1234" lowercases, drops "#1234", and then
    /// its non-letters become spaces, leaving "amazon mktp us k". The word filter then keeps
    /// "amazon mktp".
    /// </summary>
    private static string NormalizePayee(string? payee)
    {
        if (string.IsNullOrEmpty(payee)) return "";
        var p = payee.ToLowerInvariant();
        p = Regex.Replace(p, @"\b\d{1,2}[/-]\d{1,2}([/-]\d{2,4})?\b", " "); // dates
        p = Regex.Replace(p, @"#\d+", " "); // ref numbers
        p = Regex.Replace(p, @"\b\d{4,}\b", " "); // long digit runs
        p = Regex.Replace(p, @"[^a-z\s]", " ");
        p = Regex.Replace(p, @"\s+", " ").Trim();
        // Dropping words under three letters merges variants that differ only in short tokens. If
        // no word survives, the key falls back to "".
        return string.Join(" ", p.Split(' ').Where(w => w.Length >= 3).Take(3));
    }

    // Heuristic: per-payee action suggestion.
    // Returns (suggestedCategory, action, reason). Action is one of "Exclude", "Recategorize", "Investigate".
    private static (string suggested, string action, string reason) Classify(Transaction t)
    {
        // Payee is lowercased without a null check, so it must be non-null here. The rules are
        // checked in order and the first match wins. For example, "online transfer to amazon"
        // returns Exclude as a transfer, not Recategorize as shopping.
        var p = t.Payee.ToLowerInvariant();
        var abs = Math.Abs(t.Amount);

        // Clear excludes
        if (p.Contains("balance transfer"))
            return ("Transfer", "Exclude", "Balance transfer principal — re-tag as Transfer + Exclude");
        if (
            p.Contains("payment thank you") || p.Contains("payment-thank you") || p.Contains("payment thank-you"))
            return ("Credit Card Payment", "Exclude", "CC payment confirmation");
        if (p.Contains("automatic payment") && p.Contains("thank"))
            return ("Credit Card Payment", "Exclude", "Auto-payment confirmation");
        // Matches text such as "acct 1234 on " or "acct #1234 on ", with optional spaces around
        // the '#'.
        if (Regex.IsMatch(p, @"acct\s*#?\s*\d+\s+on\s+"))
            return ("Credit Card Payment", "Exclude", "Bank-side payment record (Acct # On date)");
        if (p.Contains("credit card payment"))
            return ("Credit Card Payment", "Exclude", "Credit card payment");
        if (p.Contains("chase card ending") || p.Contains("card ending in"))
            return ("Credit Card Payment", "Exclude", "Chase card payment record");
        if (p.Contains("zelle payment"))
            return ("Transfer", "Exclude", "Zelle transfer between accounts/people");
        if (p.Contains("online transfer") || p.Contains("transfer from") || p.Contains("transfer to"))
            return ("Transfer", "Exclude", "Bank-to-bank transfer");
        if (p.Contains("hold online payment") || p.StartsWith("online payment"))
            return ("Transfer", "Exclude", "Online payment (likely CC)");

        // Recategorize candidates
        if (p.Contains("interest charged") || p.Contains("interest on") || p.Contains("finance charge"))
            return ("Fees & Charges: Finance Charge", "Recategorize", "Interest/finance charge");
        if (p.Contains("foreign transaction fee"))
            return ("Fees & Charges: Service Fee", "Recategorize", "Foreign tx fee");
        if (p.Contains("costco") || p.Contains("sam's club") || p.Contains("walmart") || p.Contains("target") || p.Contains("amazon"))
            return ("Shopping", "Recategorize", "Retail merchant");
        if (p.Contains("uber") || p.Contains("lyft"))
            return ("Auto & Transport: Taxi/Ride", "Recategorize", "Ride share");

        // Investigate: checks, big round numbers
        if (Regex.IsMatch(p, @"check\s+\d+") || p.StartsWith("check "))
            return ("?", "Investigate", "Hand-written check — purpose unknown");
        // Checks are tested first, so a 6000 check still reads as a check. Using the absolute
        // value makes -7200 qualify, while 5050 does not. Because this runs before the income
        // rules, a positive 10000 deposit is marked Investigate, not income.
        if (abs >= 5000m && abs % 100 == 0)
            return ("Transfer/Loan", "Investigate", "Large round amount — possible BT, loan, or major purchase");

        // Income / deposit — usually fine, just rename or recategorize
        if (p.Contains("deposit") && t.Amount > 0)
            return ("Personal Income: Other", "Recategorize", "Looks like a deposit/income");
        if (p.Contains("refund") && t.Amount > 0)
            return ("Personal Income: Credit Balance Refund", "Recategorize", "Refund / credit");

        // Nothing matched, so the reason is left empty and the suggestion is "?". OnGet may still
        // promote this row through the heuristic matcher.
        return ("?", "Investigate", "");
    }
}

/// <summary>
/// One queue entry, holding the transaction and the category, action and reason chosen by Classify
/// or by a high-confidence heuristic match.
/// </summary>
public class UncategorizedRow
{
    public Transaction Tx { get; set; } = new();
    public string SuggestedCategory { get; set; } = "";
    public string Action { get; set; } = "";
    public string Reason { get; set; } = "";
}

/// <summary>
/// One payee group in the top rollups. AbsTotal sums absolute amounts, and SuggestedAction and
/// Reason come from the group's largest-magnitude row.
/// </summary>
public class PayeeRollup
{
    public string NormalizedPayee { get; set; } = "";
    public string ExamplePayee { get; set; } = "";
    public int Count { get; set; }
    public decimal AbsTotal { get; set; }
    public string SuggestedAction { get; set; } = "";
    public string Reason { get; set; } = "";
}
