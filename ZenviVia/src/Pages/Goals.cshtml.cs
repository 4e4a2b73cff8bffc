/*
 * Backs the goals page, which tracks savings and debt-payoff goals. GET runs LoadPage, which pulls
 * goal progress, momentum items, accounts and balances from DataService, then derives header
 * counts, totals, provenance badges and link-picker data. Each POST handler validates the bound
 * form fields, writes through DataService, sets a TempData toast and redirects, so the next GET
 * rebuilds every view property from scratch. FormatAccountOption reads CurrentBalanceByAccount, so
 * it shows balances only after LoadPage has filled that dictionary.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using ZenviVia.Services;

namespace ZenviVia.Pages;

public class GoalsModel : PageModel {
    private readonly DataService _data;

    public GoalsModel(DataService data) {
        _data = data;
    }

    /// <summary>
    /// Exposes the injected service so the Razor view can query it directly.
    /// </summary>
    public DataService Data => _data;

    // ---------------------------------------------------------------
    // View state
    // ---------------------------------------------------------------
    public List<GoalProgress> Progresses { get; private set; } = new();
    /// <summary>
    /// Filled from the includeArchived call in LoadPage, so archived cards come from the same
    /// progress computation as active ones.
    /// </summary>
    public List<GoalProgress> ArchivedProgresses { get; private set; } = new();
    public List<MomentumItem> Momentum { get; private set; } = new();
    public List<Account> AvailableAccounts { get; private set; } = new();
    /// <summary>
    /// Keyed by account id and holding only each account's latest balance; an account with no
    /// balance rows has no key here, and FormatAccountOption then leaves its balance off the label.
    /// </summary>
    public Dictionary<int, decimal> CurrentBalanceByAccount { get; private set; } = new();
    // Derived-metric provenance for what each goal's progress/total figures are built from:
    // one page-level badge for all savings goals and one for paid-off debt (the tile totals),
    // plus one per goal card. Computed in LoadPage.
    public ProvenanceInfo? SavingsGoalsProvenance { get; private set; }
    public ProvenanceInfo? DebtGoalsProvenance { get; private set; }
    /// <summary>
    /// Keyed by GoalId and filled only for goals in Progresses, so archived goals get no entry.
    /// </summary>
    public Dictionary<int, ProvenanceInfo> GoalProvenance { get; private set; } = new();

    // Header tile aggregates (active goals only — archived goals don't count toward
    // "tracking" status the user sees at the top of the page).
    public int ActiveCount { get; private set; }
    public int CompleteCount { get; private set; }
    public int OnTrackCount { get; private set; }
    public int BehindCount { get; private set; }
    public int UnmeasurableCount { get; private set; }
    public int PastDueCount { get; private set; }
    /// <summary>
    /// The four money totals sum measurable goals only, while ActiveCount still counts unmeasurable
    /// ones.
    /// </summary>
    public decimal TotalSaved { get; private set; }
    public decimal TotalPaidOff { get; private set; }
    public decimal TotalTargetSavings { get; private set; }
    public decimal TotalTargetDebt { get; private set; }

    /// <summary>
    /// TempData carries the toast across the redirect each POST handler returns, so the following
    /// GET can show it.
    /// </summary>
    [TempData]
    public string? Toast { get; set; }

    // ---------------------------------------------------------------
    // Add-form posted values
    // ---------------------------------------------------------------
    [BindProperty]
    public string? NewName { get; set; }

    [BindProperty]
    public string? NewType { get; set; }

    /// <summary>
    /// OnPostAdd drops ids of zero or less and duplicates before using these.
    /// </summary>
    [BindProperty]
    public List<int>? NewAccountIds { get; set; }

    [BindProperty]
    public decimal? NewTargetAmount { get; set; }

    [BindProperty]
    public DateTime? NewTargetDate { get; set; }

    /// <summary>
    /// Applies to savings goals only: clamped to at least zero, and forced to zero for debt-payoff
    /// goals.
    /// </summary>
    [BindProperty]
    public decimal? NewStartingOffset { get; set; }

    [BindProperty]
    public string? NewNotes { get; set; }

    // ---------------------------------------------------------------
    // Edit-form posted values
    // ---------------------------------------------------------------
    [BindProperty]
    public int EditGoalId { get; set; }

    [BindProperty]
    public string? EditName { get; set; }

    /// <summary>
    /// An empty or missing list leaves the goal's existing links unchanged, so links cannot be
    /// cleared through this form.
    /// </summary>
    [BindProperty]
    public List<int>? EditAccountIds { get; set; }

    [BindProperty]
    public decimal? EditTargetAmount { get; set; }

    /// <summary>
    /// Assigned unconditionally in OnPostEdit, so a blank posted date clears the goal's target
    /// date.
    /// </summary>
    [BindProperty]
    public DateTime? EditTargetDate { get; set; }

    [BindProperty]
    public decimal? EditStartingOffset { get; set; }

    /// <summary>
    /// Debt-only, and ignored unless it is greater than zero.
    /// </summary>
    [BindProperty]
    public decimal? EditStartingBalance { get; set; }

    [BindProperty]
    public string? EditNotes { get; set; }

    // ---------------------------------------------------------------
    // GET
    // ---------------------------------------------------------------
    public void OnGet() {
        // POST handlers never call this; they redirect, and the page is rebuilt by this GET.
        LoadPage();
    }

    private void LoadPage() {
        Progresses = _data.ComputeGoalProgresses();
        // A second computation that includes archived goals; only the archived ones are kept from
        // it.
        var archived = _data.ComputeGoalProgresses(includeArchived: true);

        ArchivedProgresses = archived.Where(p => p.Goal.Archived).ToList();
        Momentum = _data.ComputeMomentumItems();

        ActiveCount = Progresses.Count;
        CompleteCount = Progresses.Count(p => p.IsComplete);
        // A goal counts as on track only when it can be paced at all.
        OnTrackCount = Progresses.Count(p => p.CanBePaced && p.IsOnTrack);
        // Behind = pacing off its needed rate OR past due and incomplete; Not measurable =
        // nothing of the balance available to measure.
        UnmeasurableCount = Progresses.Count(p => !p.IsMeasurable);
        // Past-due counts only measurable goals, so a goal with nothing to read never shows as
        // past due.
        PastDueCount = Progresses.Count(p => p.IsMeasurable && p.IsPastDue);
        // Each goal is counted at most once even when it is both off pace and past due, so Behind
        // and PastDue overlap and the tiles need not sum to ActiveCount.
        BehindCount = Progresses.Count(p => (p.CanBePaced && !p.IsOnTrack) || (p.IsMeasurable && p.IsPastDue));

        // Type is compared exactly against "Savings" and "DebtPayoff", the values OnPostAdd
        // stores; goals that aren't measurable are left out of both totals and badge dates.
        var savingsGoals = Progresses.Where(p => p.Goal.Type == "Savings" && p.IsMeasurable).ToList();
        var debtGoals = Progresses.Where(p => p.Goal.Type == "DebtPayoff" && p.IsMeasurable).ToList();
        // The badge date is the oldest dated progress among these goals, or null when none has a
        // date.
        SavingsGoalsProvenance = ProvenanceBadge.ForDerived(
            "Savings progress is each goal's linked accounts' latest balances measured against the target — there's no second " +
            "ledger to keep in sync. Pace reads your trailing 3 months of deposits minus withdrawals. An account with no " +
            "transactions in those 3 months reads how its recorded balance moved instead, between two balances at least a " +
            "month apart with the later one inside those months; without such a pair it adds nothing to pace.",
            OldestProgressAsOf(savingsGoals), DateTime.Today, _data.IsDemoData());
        DebtGoalsProvenance = ProvenanceBadge.ForDerived(
            "Debt-payoff progress compares each goal's starting balance with the linked account's latest balance. Pace measures " +
            "that same balance falling over your recent history, so it counts principal only — the interest portion of a " +
            "payment doesn't reduce what you owe.",
            OldestProgressAsOf(debtGoals), DateTime.Today, _data.IsDemoData());

        // Example: two savings goals at 400 and 600 with targets 1000 and 2000 give TotalSaved
        // 1000 and TotalTargetSavings 3000.
        TotalSaved = savingsGoals.Sum(p => p.CurrentAmount);
        TotalTargetSavings = savingsGoals.Sum(p => p.Goal.TargetAmount);
        TotalPaidOff = debtGoals.Sum(p => p.CurrentAmount);
        TotalTargetDebt = debtGoals.Sum(p => p.Goal.TargetAmount);

        // Each per-goal notice names the accounts that goal actually reads.
        var isDemo = _data.IsDemoData();
        foreach (var p in Progresses) {
            // Falls back to generic wording when no account names are known for the goal.
            var linkNames = p.LinkedAccountNames.Count > 0
                ? string.Join(" + ", p.LinkedAccountNames)
                : "the linked account(s)";
            // Checked before the type branch, so a debt goal with no readable balance gets the
            // unmeasurable notice rather than the debt wording.
            if (!p.IsMeasurable) {
                // An unmeasurable goal has no total at all: say why there's nothing to
                // measure progress against.
                GoalProvenance[p.Goal.GoalId] = ProvenanceBadge.ForDerived(
                    p.UnmeasurableReason + " The target and date below are what you entered; the progress column stays blank until there's a balance to read.",
                    asOf: null, DateTime.Today, isDemo);
            } else if (p.Goal.Type == "DebtPayoff") {
                GoalProvenance[p.Goal.GoalId] = ProvenanceBadge.ForDerived(
                    $"Paid off so far = {linkNames}'s recorded starting balance minus its " +
                    $"latest balance. Pace is how fast that balance has been falling across your recent history — principal only, " +
                    $"since the interest portion of a payment doesn't reduce what you owe. Any projected date carries " +
                    $"that recent rate forward unchanged; on a fixed payment more of each one goes to principal as the " +
                    $"balance drops, so the real payoff usually lands earlier than the projection.",
                    p.ProgressAsOf, DateTime.Today, isDemo);
            } else {
                // This branch takes every measurable goal that isn't "DebtPayoff"; the offset
                // phrase appears only when StartingOffset is above zero.
                GoalProvenance[p.Goal.GoalId] = ProvenanceBadge.ForDerived(
                    $"Current = the latest balance of {linkNames}{(p.Goal.StartingOffset > 0 ? " minus your starting offset" : "")}." + SavingsPaceSentence(p),
                    p.ProgressAsOf, DateTime.Today, isDemo);
            }
        }

        // Available accounts for the link picker — all non-closed accounts.
        AvailableAccounts = _data.LoadAccounts()
            .Where(a => !a.Closed)
            .OrderBy(a => a.AccountName)
            .ToList();

        // Per-account current balance for the link picker's option labels.
        // Latest-balance-only — full history isn't relevant here.
        CurrentBalanceByAccount = _data.LoadAccountBalances()
            .GroupBy(b => b.AccountId)
            .ToDictionary(
                g => g.Key,
                g => DataService.OrderAccountBalancesLatestFirst(g).First().Balance);
    }

    // The pace sentence for a savings goal's provenance description: the transaction-based
    // rate when the goal reads transactions, plus the balance-based pace note when present.
    private static string SavingsPaceSentence(GoalProgress p) =>
        (p.PaceReadsTransactions
            ? " Pace reads your trailing 3 months of deposits minus withdrawals"
              + (p.BalancePaceNote.Length > 0 ? " on the accounts that have them." : ".")
            : "")
        + (p.BalancePaceNote.Length > 0
            ? " " + p.BalancePaceNote
            : "");

    // The oldest as-of date among the given goals' progress figures, so the badge
    // doesn't overstate their freshness.
    // No dated goal → null.
    private static DateTime? OldestProgressAsOf(IEnumerable<GoalProgress> progresses) {
        // Undated progress entries are skipped rather than treated as the oldest.
        var dates = progresses.Select(p => p.ProgressAsOf).Where(d => d.HasValue).Select(d => d!.Value).ToList();
        return dates.Count == 0 ? null : dates.Min();
    }

    // ---------------------------------------------------------------
    // POST handlers
    // ---------------------------------------------------------------

    public IActionResult OnPostAdd() {
        // A non-null result ends the handler before any validation or write.
        var exploreBlock = Services.ExploreGuards.ExploreOwnDataBoundary(this, "add-goal");
        if (exploreBlock != null) return exploreBlock;

        var name = (NewName ?? "").Trim();
        // A missing or unrecognized type falls back to "Savings".
        var type = (NewType ?? "Savings").Trim();
        if (type != "Savings" && type != "DebtPayoff") type = "Savings";

        // The name is trimmed first, so a whitespace-only name becomes empty and is rejected.
        if (string.IsNullOrEmpty(name) || name.Length > 100) {
            Toast = "⚠ Name is required (up to 100 characters).";
            // Redirects to the page with the "add" fragment; the posted form values are not
            // carried across the redirect, only the toast.
            return RedirectToPage(null, null, "add");
        }
        // A missing, zero or negative target is rejected.
        if (!NewTargetAmount.HasValue || NewTargetAmount.Value <= 0m) {
            Toast = "⚠ Target amount must be greater than zero.";
            return RedirectToPage(null, null, "add");
        }

        // Example: posted ids [3, 0, 3, 7] become [3, 7].
        var accountIds = (NewAccountIds ?? new List<int>())
            .Where(id => id > 0)
            .Distinct()
            .ToList();
        if (accountIds.Count == 0) {
            Toast = "⚠ Link at least one account so progress can be tracked.";
            return RedirectToPage(null, null, "add");
        }
        // A debt goal needs exactly one account because its starting balance is snapshotted from
        // accountIds[0] below.
        if (type == "DebtPayoff" && accountIds.Count > 1) {
            Toast = "⚠ Debt-payoff goals link to a single account. Pick one card or loan.";
            return RedirectToPage(null, null, "add");
        }

        // CreatedAt stores the UTC date with no time of day.
        var goal = new Goal {
            Name = name,
            Type = type,
            LinkedAccountIds = accountIds,
            TargetAmount = NewTargetAmount.Value,
            TargetDate = NewTargetDate,
            StartingOffset = type == "Savings" ? Math.Max(0m, NewStartingOffset ?? 0m) : 0m,
            Notes = (NewNotes ?? "").Trim(),
            CreatedAt = DateTime.UtcNow.Date
        };

        // For debt-payoff, snapshot the linked account's current balance as the starting
        // balance.
        if (type == "DebtPayoff") {
            // Only balance rows for the single linked account are ordered, and the first after
            // ordering is treated as the latest.
            var sortedBalances = DataService.OrderAccountBalancesLatestFirst(
                _data.LoadAccountBalances().Where(b => b.AccountId == accountIds[0]));
            var latest = sortedBalances.FirstOrDefault();
            // With no balance rows for that account, the starting balance becomes zero.
            goal.StartingBalance = latest?.Balance ?? 0m;
        }

        // The toast uses the name from the returned goal.
        var saved = _data.SaveGoal(goal);
        Toast = $"✓ Added goal \"{saved.Name}\". Tracking it below.";
        return RedirectToPage();
    }

    public IActionResult OnPostEdit() {
        // An invalid id redirects with no toast.
        if (EditGoalId <= 0) return RedirectToPage(null, null, "goals-list");

        // Searches every loaded goal, so archived goals can be edited too.
        var existing = _data.LoadGoals().FirstOrDefault(g => g.GoalId == EditGoalId);
        if (existing == null) {
            Toast = "⚠ Goal not found.";
            return RedirectToPage(null, null, "goals-list");
        }

        var name = (EditName ?? "").Trim();
        // An empty or over-long name is ignored silently and the old name kept.
        if (!string.IsNullOrEmpty(name) && name.Length <= 100) existing.Name = name;

        var accountIds = (EditAccountIds ?? new List<int>())
            .Where(id => id > 0)
            .Distinct()
            .ToList();
        if (accountIds.Count > 0) {
            // Uses the stored type; the type itself is not editable in this handler.
            if (existing.Type == "DebtPayoff" && accountIds.Count > 1) {
                Toast = "⚠ Debt-payoff goals link to a single account.";
                return RedirectToPage(null, null, "goals-list");
            }
            existing.LinkedAccountIds = accountIds;
        }

        // A missing or non-positive target keeps the current target.
        if (EditTargetAmount.HasValue && EditTargetAmount.Value > 0m)
            existing.TargetAmount = EditTargetAmount.Value;
        existing.TargetDate = EditTargetDate;

        // StartingOffset is savings-only and StartingBalance is debt-only — drop a posted
        // value that doesn't apply to the goal's type.
        if (existing.Type == "Savings" && EditStartingOffset.HasValue)
            existing.StartingOffset = Math.Max(0m, EditStartingOffset.Value);
        // Example: a posted 0 or a missing value leaves the snapshotted starting balance
        // untouched; 2500 replaces it.
        if (existing.Type == "DebtPayoff" && EditStartingBalance.HasValue && EditStartingBalance.Value > 0m)
            existing.StartingBalance = EditStartingBalance.Value;

        // Notes are always overwritten, so a blank posted value clears them.
        existing.Notes = (EditNotes ?? "").Trim();

        _data.SaveGoal(existing);
        Toast = $"✓ Updated \"{existing.Name}\".";
        return RedirectToPage(null, null, "goals-list");
    }

    public IActionResult OnPostArchive(int goalId) {
        if (goalId <= 0) return RedirectToPage(null, null, "goals-list");
        // A false result from ArchiveGoal is reported as a missing goal.
        var ok = _data.ArchiveGoal(goalId, archived: true);
        Toast = ok ? "✓ Goal archived." : "⚠ Goal not found.";
        return RedirectToPage(null, null, "goals-list");
    }

    public IActionResult OnPostUnarchive(int goalId) {
        if (goalId <= 0) return RedirectToPage(null, null, "goals-list");
        // The same call with archived set to false restores the goal to the active list.
        var ok = _data.ArchiveGoal(goalId, archived: false);
        Toast = ok ? "✓ Goal restored." : "⚠ Goal not found.";
        return RedirectToPage(null, null, "goals-list");
    }

    public IActionResult OnPostDelete(int goalId) {
        if (goalId <= 0) return RedirectToPage(null, null, "goals-list");
        // A false result from DeleteGoal is reported as a missing goal.
        var ok = _data.DeleteGoal(goalId);
        Toast = ok ? "✓ Goal deleted." : "⚠ Goal not found.";
        return RedirectToPage(null, null, "goals-list");
    }

    // Helper for the link-account <select>: "Account name · current balance".
    public string FormatAccountOption(Account a) {
        var bits = new List<string> { a.AccountName };
        // The institution is added only when the account name doesn't already contain it, ignoring
        // case; "Credit Union Savings" with institution "credit union" stays as one part.
        if (!string.IsNullOrEmpty(a.Institution) &&
            !a.AccountName.Contains(a.Institution, StringComparison.OrdinalIgnoreCase)) {
            bits.Add(a.Institution);
        }
        if (CurrentBalanceByAccount.TryGetValue(a.AccountId, out var bal)) {
            // "C0" rounds to whole currency units in the current culture, so 1234.56 shows as
            // $1,235 under en-US.
            bits.Add(bal.ToString("C0", System.Globalization.CultureInfo.CurrentCulture));
        }
        // Parts join with a middle dot, giving "name · institution · balance" with any missing
        // part left out.
        return string.Join(" · ", bits);
    }
}
