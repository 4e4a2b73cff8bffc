/*
 * Builds the uncategorized-transaction triage page. It loads workspace data and, when a
 * categorization receipt is valid, first waits on that receipt's saved state. It then sorts every
 * transaction that has no effective category into Exclude, Recategorize or Investigate buckets,
 * with totals of absolute amounts. LoadReceiptBoundContextAsync reads Data, so OnGetAsync must
 * load Data before calling it. The same method also builds the per-payee prefill suggestions, the
 * latest categorized date inside the visible statement period, and a rollup of the top 40 payees
 * with a suggested action each.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using ZenviVia.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using static ZenviVia.Services.TransactionDisplay;

namespace ZenviVia.Pages;

public sealed class PayeeRollup
{
    public required string NormalizedPayee { get; init; }
    public required string ExamplePayee { get; init; }
    public required int Count { get; init; }
    /// <summary>
    /// Both totals are summed over the same rows, but inflows and outflows cancel only in
    /// SignedTotal; amounts of -50 and +30 give AbsTotal 80 and SignedTotal -20.
    /// </summary>
    public required decimal AbsTotal { get; init; }
    public required decimal SignedTotal { get; init; }
    public required string SuggestedAction { get; init; }   // Exclude | Recategorize | Investigate
    public required string Reason { get; init; }
}

public class UncategorizedModel : PageModel
{
    public UncategorizedModel(
        CategorizationStateErrorLogger? errorLogger)
        => this.errorLogger = errorLogger;

    /// <summary>
    /// Optional; it is only passed through to the save-outcome observation when a receipt is
    /// present.
    /// </summary>
    private readonly CategorizationStateErrorLogger? errorLogger;

    public List<UncategorizedRow> AllRows { get; private set; } = [];
    public List<UncategorizedRow> Exclude { get; private set; } = [];
    public List<UncategorizedRow> Recategorize { get; private set; } = [];
    public List<UncategorizedRow> Investigate { get; private set; } = [];
    public List<Category> Categories { get; private set; } = [];
    /// <summary>
    /// Keyed by normalized payee, so each payee holds one suggestion, taken from the first matching
    /// row.
    /// </summary>
    public Dictionary<string, HeuristicMatch> HeuristicByPayee { get; private set; } = [];
    public List<PayeeRollup> TopPayees { get; private set; } = [];
    /// <summary>
    /// Stays unassigned until OnGetAsync runs; everything in LoadReceiptBoundContextAsync
    /// dereferences it.
    /// </summary>
    public BrimeMexData Data { get; private set; } = null!;
    public decimal TotalAbs { get; private set; }
    public decimal ExcludeTotal { get; private set; }
    public decimal RecategorizeTotal { get; private set; }
    public decimal InvestigateTotal { get; private set; }

    // Set when this page is reached from Categorize AI's progress step.
    [BindProperty(SupportsGet = true)] public string? @return { get; set; }
    [BindProperty(SupportsGet = true)] public string? returnLabel { get; set; }

    /// <summary>
    /// Remains Same unless a valid receipt replaces it.
    /// </summary>
    public TaskContinuation Continuation { get; private set; } = TaskContinuation.Same;

    // Latest transaction date among rows that already have a category — used as the
    // basis for the "Last updated" badge in the all-done empty state.
    public DateOnly? LastCategorizedDate { get; private set; }
    public AccountMappings Mappings { get; private set; }

    public async Task<IActionResult> OnGetAsync()
    {
        // Loaded before any receipt handling because both branches end in a context load that
        // reads Data.
        Data = await BrimeMexData.LoadAsync(Request, CancellationToken.None);
        var (receiptToken, receiptValid) = PageStateReturnTokens.FromQueryOrForm(Request);
        var categorizationReceipt = new CategorizationCacheReceipt(receiptToken, receiptValid);
        // A valid receipt ties this page to a stored categorization run; without one, the page
        // reflects only the current workspace.
        if (categorizationReceipt.IsValid)
        {
            // The delay delegate ignores its argument and always returns two seconds.
            var saveOutcome = await CategorizationStateStore.ObserveSavedWithOutcomeAsync(
                categorizationReceipt.Token,
                _ => TimeSpan.FromSeconds(2),
                readOutcome: CategorizationStateStore.TryReadSaveWarningLevel,
                errorLogger: errorLogger);
            // In this branch the context load is not awaited directly; it runs only through the
            // delegate handed to ApplyCategorizationReceiptAsync.
            await ApplyCategorizationReceiptAsync(categorizationReceipt, saveOutcome, () =>
                LoadReceiptBoundContextAsync(categorizationReceipt));
        }
        else
        {
            await LoadReceiptBoundContextAsync(categorizationReceipt);
        }
        return Page();
    }

    private async Task LoadReceiptBoundContextAsync(CategorizationCacheReceipt categorizationReceipt)
    {
        var current = await WorkspaceCategorization.LoadAsync(Data);
        // A stored page context for the token takes precedence over the workspace's suppression.
        // If the lookup yields null, the pattern fails and current.Suppression is used instead.
        // Each of the ternaries below repeats the same lookup.
        CategorizationResults suppression
            = categorizationReceipt.IsValid
                && await CategorizationStateStore.LoadPageContextAsync(categorizationReceipt.Token)
                    is CategorizationPageContext suppliedSuppression
                ? suppliedSuppression.Suppression
                : current.Suppression;
        var decisions = categorizationReceipt.IsValid
            && await CategorizationStateStore.LoadPageContextAsync(categorizationReceipt.Token)
                is CategorizationPageContext suppliedDecisions
            ? suppliedDecisions.DeterministicDecisions
            : current.DeterministicDecisions;
        var profile = categorizationReceipt.IsValid
            && await CategorizationStateStore.LoadPageContextAsync(categorizationReceipt.Token)
                is CategorizationPageContext suppliedProfile
            ? suppliedProfile.Profile
            : current.Profile;
        // The continuation carries the encoded token so the return link can resume the same run.
        if (categorizationReceipt.IsValid)
            Continuation = TaskContinuation.FromReceipt(
                @return, returnLabel, categorizationReceipt.EncodedToken,
                defaultLabel: "Back to AI Categorize");

        // ToDictionary throws if two transactions share an Id.
        var byId = Data.Transactions.ToDictionary(t => t.Id, t => t);
        Mappings = AccountMappings.Resolve(Data.Settings);
        // Prevalence is computed over all transactions, including categorized ones, before any
        // filtering.
        var prevalence = BuildPayeePrevalence(Data);

        foreach (var tx in Data.Transactions)
        {
            // A transaction whose suppressed view already resolves to a category as of today's UTC
            // date is not a triage row.
            if (suppression.EffectiveCategoryName(tx, DateOnly.FromDateTime(DateTime.UtcNow), Mappings) is not null) continue;

            // The classifier sees the suppression overlay rather than the raw transaction, so it
            // works from the same view as the skip check above.
            var classification = TransactionIntelligence.ClassifyForCategorization(
                suppression.Overlay(tx), DateOnly.FromDateTime(DateTime.UtcNow),
                Mappings, prevalence, Data.IncomeSourceMappings);

            var row = new UncategorizedRow
            {
                Tx = tx,
                SuggestedCategory = classification.BestName,
                Reason = classification.Reason
            };
            AllRows.Add(row);

            // Only the exact descriptions "Exclude" and "Recategorize" get their own bucket; every
            // other value lands in Investigate. Each row therefore goes into exactly one bucket.
            switch (DescribeAction(classification.Action))
            {
                case "Exclude": Exclude.Add(row); break;
                case "Recategorize": Recategorize.Add(row); break;
                default: Investigate.Add(row); break;
            }
        }

        // Since each row is in one bucket, TotalAbs equals the sum of the three bucket totals. A
        // +100 refund and a -100 charge contribute 200, not 0.
        TotalAbs = AllRows.Sum(r => Math.Abs(r.Tx.Amount));
        ExcludeTotal = Exclude.Sum(r => Math.Abs(r.Tx.Amount));
        RecategorizeTotal = Recategorize.Sum(r => Math.Abs(r.Tx.Amount));
        InvestigateTotal = Investigate.Sum(r => Math.Abs(r.Tx.Amount));

        Categories = Data.Categories;

        // Surface suggestions that came from prior category tags or learned
        // payee rules, so the bulk-categorize column can offer them as prefill.
        var isDemoData = Data.IsDemoData();
        // Rows with no heuristic match are dropped before grouping, so a payee appears only if at
        // least one of its rows matched. IsCategorized is read from the original transaction via
        // byId.
        HeuristicByPayee = AllRows
            .Select(r => (r.Tx.Id, Payee: TransactionIntelligence.NormalizePayee(r.Tx.Payee), Match: HeuristicCategorizer.Suggest(r.Tx, Data.Transactions, Data.Settings.LearnedPayeeRules, isDemoData)))
            .Where(x => x.Match is not null && !byId[x.Id].IsCategorized)
            .GroupBy(x => x.Payee)
            .ToDictionary(g => g.Key, g => g.First().Match!);

        // Casting to DateOnly? makes Max return null on an empty sequence instead of throwing.
        var lastCategorizedDate = Data.Transactions
            .Where(t => t.IsCategorized)
            .Select(t => (DateOnly?)t.Date)
            .Max();
        // A latest date outside the visible statement period is dropped, so the badge only shows a
        // date the user can see.
        LastCategorizedDate = lastCategorizedDate is null
            ? null
            : Data.DateInVisibleStatementPeriod(lastCategorizedDate.Value)
                ? lastCategorizedDate
                : null;

        TopPayees = AllRows
            .GroupBy(r => TransactionIntelligence.NormalizePayee(r.Tx.Payee))
            .Select(g =>
            {
                var examples = g.Select(r => r.Tx.Payee).ToList();
                // True when the payee's rows come from two or more distinct accounts.
                var multiAccount = g.Select(r => r.Tx.Account).Distinct().Count() > 1;
                // Compares the raw Category text to "Unknown", ignoring case.
                var anyUnknownish = g.Any(r => string.Equals(r.Tx.Category, "Unknown", StringComparison.OrdinalIgnoreCase));
                string action;
                string reason;
                // The transfer check runs first, so a payee matching both patterns is marked
                // Exclude.
                if (PayeeClassifier.LooksLikeTransfer(examples, multiAccount: multiAccount, anyUnknownish: anyUnknownish))
                {
                    action = "Exclude";
                    reason = multiAccount
                        ? "Same payee appears in multiple accounts — transfer pattern"
                        : "Transfer/credit-card payment pattern detected";
                }
                else if (isDemoData && PayeeClassifier.LooksLikeIncomeSource(examples))
                {
                    action = "Recategorize";
                    reason = "Recurring inflow — payroll, interest, or refund (demo data)";
                }
                else
                {
                    // Real imports don't fabricate an Income registry, so
                    // LooksLikeIncomeSource's name-pattern heuristic stays
                    // gated on IsDemoData — an unmatched inflow here is just
                    // something to verify/recategorize by hand, not evidence
                    // the app recognized it as income.
                    action = "Recategorize";
                    reason = "Appears consistent — verify or recategorize";
                }

                return new PayeeRollup
                {
                    NormalizedPayee = g.Key,
                    ExamplePayee = g.Key,
                    Count = g.Count(),
                    AbsTotal = g.Sum(r => Math.Abs(r.Tx.Amount)),
                    SignedTotal = g.Sum(r => r.Tx.Amount),
                    SuggestedAction = action,
                    Reason = reason
                };
            })
            .OrderByDescending(p => p.AbsTotal)
            .Take(40)
            .ToList();
    }
}
