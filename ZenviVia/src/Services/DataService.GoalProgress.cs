using System.IO.Compression;
using System.Text.Json;
using ZenviVia.FinanceCore;
using Konscious.Security.Cryptography;
using Microsoft.Data.Sqlite;
using Tmds.DBus.Protocol;

namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>A partner sees the accounts they own and the joint ones (owner matched ignoring case).</summary>
    private static bool AccountVisibleToPartner(Account account, string partnerShortName) =>
        string.Equals(account.Owner, partnerShortName, StringComparison.OrdinalIgnoreCase)
        || string.Equals(account.Owner, "Joint", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Computes per-goal progress: the amount saved or paid off, the monthly pace, what each month
    /// needs to reach the target date, and the projected completion date. Pace within each account
    /// comes from the goal's transactions in the trailing three months. Where some of those
    /// transactions are left out, pace is capped by how the linked balances moved together.
    /// </summary>
    public List<GoalProgress> ComputeGoalProgresses(bool includeArchived = false, DateTime? asOf = null, string? partnerShortName = null)
    {
        string? effective = EffectivePartner(partnerShortName);
        DateTime today = (asOf ?? DateTime.Today).Date;
        var goals = LoadGoals();
        if (!includeArchived)
            goals = goals.Where(g => !g.Archived).ToList();
        // A partner sees only the goals whose linked accounts are all visible to them.
        if (!string.IsNullOrWhiteSpace(effective))
        {
            // Accounts with non-positive ids never count as visible.
            HashSet<int> visibleAccountIds = LoadAccounts().Where(a => a.AccountId > 0 && AccountVisibleToPartner(a, effective)).Select(a => a.AccountId).ToHashSet();
            // A goal with no linked accounts is hidden from a partner, because All would otherwise
            // be vacuously true.
            goals = goals.Where(g => g.LinkedAccountIds.Count > 0 && g.LinkedAccountIds.All(visibleAccountIds.Contains)).ToList();
        }
        if (goals.Count == 0)
            return [];
        var accounts = LoadAccounts().ToDictionary(a => a.AccountId);
        var balanceSeriesByAccount = EffectiveAccountBalancesByDate(LoadAccountBalances())
            .GroupBy(b => b.AccountId)
            .ToDictionary(g => g.Key, g => g.OrderBy(b => b.AsOfDate).ToList());
        // The latest balance per account is picked by OrderAccountBalancesLatestFirst, not by the
        // date ordering above it.
        var latestBalanceByAccount = balanceSeriesByAccount.ToDictionary(kv => kv.Key, kv => OrderAccountBalancesLatestFirst(kv.Value).First());
        DateTime threeMoAgo = today.AddMonths(-3);
        // Both window ends are inclusive, and day-level dates ignore any time of day.
        var ledger = LoadLedgerTransactions().Where(t => t.Date.Date >= threeMoAgo && t.Date.Date <= today).ToList();
        var ledgerTrackedAccountIds = ledger.Select(t => t.AccountId).ToHashSet();
        var categoryNames = LoadCategories().ToDictionary(c => c.CategoryId, c => c.Name);
        var splitsByTxId = LoadSplitsByTxId();
        var effectiveFlows = ledger
            .SelectMany(t => ExcludedAutoCategoryService.EffectiveCategoryLines(t, splitsByTxId, categoryNames))
            .ToList();
        // A one-account goal paces it with the full signed flow (a pre-window withdrawal stops the
        // goal counting; a liability goal's measure is the balance delta). A multi-account goal
        // subtracts only the trailing outflows: a withdrawal from one linked account would net away
        // another's growth, and a withdrawal from a goal account sits inside that account's own
        // series. The same signed treatment the Accounts savings goals tab uses for one account.
        var goalNetFlowByAccount = effectiveFlows.Where(flow => flow.AdmittedForSoleAccount)
            .GroupBy(flow => flow.Row.AccountId)
            .ToDictionary(g => g.Key, g => g.Sum(flow => flow.Line.AmountDollars));
        var goalOutflowsByAccount = effectiveFlows.Where(flow => flow.Admitted)
            .GroupBy(flow => flow.Row.AccountId)
            .ToDictionary(g => g.Key, g => g.Sum(flow => flow.Line.AmountDollars));
        var result = new List<GoalProgress>();
        foreach (var g in goals)
        {
            var progress = new GoalProgress { Goal = g };
            // Duplicate links are dropped so an account's balance is not summed twice.
            var linkedAccountIds = g.LinkedAccountIds.Distinct().ToList();
            progress.LinkedAccountNames = linkedAccountIds.Select(id => accounts.GetValueOrDefault(id)?.AccountName ?? $"Account #{id}").ToList();
            decimal unavailable = 0;
            decimal paid;
            decimal monthlyPace;
            if (g.Type == "DebtPayoff")
            {
                // A payoff goal measures only its first linked account, and 0 means none is
                // linked.
                int linkedId = linkedAccountIds.FirstOrDefault();
                AccountBalance? bal = linkedId > 0 ? latestBalanceByAccount.GetValueOrDefault(linkedId) : null;
                decimal currentDebt = bal?.Balance ?? 0m;
                progress.ProgressAsOf = bal?.AsOfDate;
                if (bal == null)
                {
                    progress.IsMeasurable = false;
                    progress.UnmeasurableReason = linkedId <= 0
                        ? "No account is linked, so there's no balance to measure the payoff against."
                        : $"{progress.LinkedAccountNames.FirstOrDefault() ?? "The linked account"} has no recorded balance yet, so there's no starting point to measure the payoff against.";
                }
                // Paid is the drop from the starting balance and never goes negative, so debt that
                // grew reads as 0 paid.
                paid = Math.Max(g.StartingBalance - currentDebt, 0m);
                monthlyPace = DebtPayoffMonthlyPace(linkedId > 0 ? balanceSeriesByAccount.GetValueOrDefault(linkedId) : null, bal, g, threeMoAgo);
            }
            else
            {
                var linkedBalances = linkedAccountIds.Select(id => latestBalanceByAccount.GetValueOrDefault(id))
                    .Where(b => b != null).Cast<AccountBalance>().ToList();
                decimal currentSum = linkedBalances.Sum(b => b.Balance);
                // An id missing from the accounts table makes the goal unmeasurable even if
                // balances for it remain.
                var unavailableLinkedIds = linkedAccountIds.Where(id => !accounts.ContainsKey(id)).ToList();
                var unmeasuredLinkedIds = linkedAccountIds.Where(id => !balanceSeriesByAccount.ContainsKey(id)).ToList();
                if (linkedAccountIds.Count == 0)
                {
                    progress.IsMeasurable = false;
                    progress.UnmeasurableReason = "No account is linked, so there's no balance to measure this against.";
                }
                else if (unavailableLinkedIds.Count > 0)
                {
                    progress.IsMeasurable = false;
                    var missingNames = string.Join(", ", unavailableLinkedIds.Select(id => $"Account #{id}"));
                    progress.UnmeasurableReason = unavailableLinkedIds.Count == 1
                        ? $"{missingNames} is no longer available, so the combined savings total isn't measured."
                        : $"{missingNames} are no longer available, so the combined savings total isn't measured.";
                }
                else if (unmeasuredLinkedIds.Count > 0)
                {
                    progress.IsMeasurable = false;
                    var missingNames = unmeasuredLinkedIds.Select(id => accounts.GetValueOrDefault(id)?.AccountName ?? $"Account #{id}").ToList();
                    var joined = string.Join(", ", missingNames);
                    progress.UnmeasurableReason = missingNames.Count == 1
                        ? $"{joined} has no recorded balance yet, so the combined savings total isn't measured."
                        : $"{joined} have no recorded balances yet, so the combined savings total isn't measured.";
                }
                // The oldest linked balance: every confirmed amount counted rests on that day.
                progress.ProgressAsOf = progress.IsMeasurable
                    ? linkedBalances.Min(b => b.AsOfDate) : null;
                // A shortfall against the starting offset counts against the goal until balances
                // overtake it, so the required-monthly pressure accounts for it too.
                decimal unfunded = Math.Max(0m, -(currentSum - g.StartingOffset));
                // Unmeasurable goals carry no shortfall, because their sum may miss accounts.
                if (progress.IsMeasurable)
                    unavailable = unfunded;
                paid = currentSum - g.StartingOffset;
                if (paid < 0m) paid = 0m;
                // Only a single non-liability account uses the full signed net flow. Multi-account
                // goals and liability-linked goals use the admitted flows.
                bool soleAccount = linkedAccountIds.Count == 1 &&
                    accounts.TryGetValue(linkedAccountIds[0], out var linkedAccount) &&
                    !linkedAccount.IsLiability;
                var goalFlowByAccount = soleAccount
                        ? goalNetFlowByAccount
                        : goalOutflowsByAccount;
                // The goal's transaction lines its pace leaves out (for one account, those not in its
                // full signed flow). They trigger the balance-based cap below.
                var excludedDates = effectiveFlows.Where(flow => !(soleAccount ? flow.AdmittedForSoleAccount : flow.Admitted) && linkedAccountIds.Contains(flow.Row.AccountId))
                    .Select(flow => flow.Row.Date.Date).ToList();
                // Only accounts with ledger rows in the window add flow, per month of the trailing
                // three (900 over the window gives 300 a month). The others are paced from their
                // balance series alone.
                decimal outflowsInWindow = linkedAccountIds.Where(ledgerTrackedAccountIds.Contains).Sum(id => goalFlowByAccount.GetValueOrDefault(id)) / 3m;
                var goalPaceRows = linkedAccountIds.Where(id => !ledgerTrackedAccountIds.Contains(id))
                    .Select(id => (AccountId: id, Pace: SavingsBalanceMonthlyPace(balanceSeriesByAccount.GetValueOrDefault(id), threeMoAgo)))
                    .ToList();
                var accountPaces = goalPaceRows.Select(r => r.Pace.MonthlyPace).ToList();
                progress.PaceReadsTransactions = linkedAccountIds.Any(ledgerTrackedAccountIds.Contains);
                decimal summedAccountPace = accountPaces.Sum();
                // Goal pace is the chosen window flow plus the summed per-account balance paces,
                // before any cap or floor at zero.
                decimal goalPace = outflowsInWindow + summedAccountPace;
                SavingsPaceCap capKind = SavingsPaceCap.NotEngaged;
                (decimal BalanceDelta, DateTime SpanStart, DateTime SpanEnd)? capSpan = null;
                // The cap applies only when a linked account has ledger rows in the window, at
                // least one linked account is not a known liability, and some of that goal's
                // transactions were left out of pace.
                if (linkedAccountIds.Any(ledgerTrackedAccountIds.Contains) &&
                    linkedAccountIds.Any(id => !accounts.TryGetValue(id, out var acct) || !acct.IsLiability) &&
                    excludedDates.Count > 0)
                {
                    // The trailing three months are passed as the spreading divisor, matching the
                    // window used for flows.
                    capSpan = CombinedSavingsBalanceMonthlyPace(linkedAccountIds, balanceSeriesByAccount, threeMoAgo, today, excludedDates, 3m);
                    if (capSpan is { } span)
                    {
                        // When the combined balance change is below the transaction-based pace,
                        // the balances bound it; otherwise the cap is only noted as limiting.
                        // Example: flows give 500/month but the balances rose 300, so the pace
                        // becomes 300.
                        capKind = span.BalanceDelta < goalPace ? SavingsPaceCap.Limited : SavingsPaceCap.NotBinding;
                        goalPace = Math.Min(goalPace, span.BalanceDelta);
                    }
                    else
                    {
                        // With no usable combined balance span, growth cannot be confirmed, so
                        // each account contributes only its negative pace. Example: account paces
                        // of 200 and -50 with 100 of outflows give 100 + (-50) = 50.
                        capKind = SavingsPaceCap.GrowthDropped;
                        goalPace = outflowsInWindow + accountPaces.Sum(p => Math.Min(0m, p));
                    }
                }
                var paceNotes = goalPaceRows.Select(r => BalancePaceSentence(progress.LinkedAccountNames[linkedAccountIds.IndexOf(r.AccountId)], r.Pace, threeMoAgo, capKind)).ToList();
                if (capKind == SavingsPaceCap.NotBinding && capSpan is { } capSpanNote)
                    paceNotes.Add($"Because pace leaves out some of this goal's transactions (a transfer or an excluded transaction), it is limited to how much the accounts changed together from {PaceDay(capSpanNote.SpanStart)} to {PaceDay(capSpanNote.SpanEnd)}, spread over the trailing 3 months.");
                progress.BalancePaceNote = string.Join(" ", paceNotes);
                // Pace is floored at zero, so a shrinking balance yields no projection instead of
                // a negative one.
                monthlyPace = Math.Max(0m, goalPace);
            }
            // Unmeasurable goals report nothing paid, so percent complete and completion stay at
            // zero even when partial balances exist.
            if (!progress.IsMeasurable)
                paid = 0m;
            progress.CurrentAmount = paid;
            // The unfunded shortfall is added back, so a goal whose balances sit below its
            // starting offset needs more than the target. Example: target 1000, sum 800, offset
            // 900 gives paid 0, unfunded 100 and remaining 1100.
            progress.Remaining = progress.HasTargetAmount ? Math.Max(0m, g.TargetAmount - paid + unavailable) : 0m;
            progress.PercentComplete = progress.IsMeasurable && g.TargetAmount > 0 ? Math.Min(100m, (paid / g.TargetAmount) * 100m) : 0m;
            // Completion needs a positive target, so a zero target never marks a goal complete.
            progress.IsComplete = progress.IsMeasurable && g.TargetAmount > 0 && paid >= g.TargetAmount;
            progress.MonthlyPace = monthlyPace;
            if (g.TargetDate is { } targetDate)
            {
                DateTime target = targetDate.Date;
                progress.MonthsToTarget = MonthsBetween(today, target);
                progress.IsPastDue = !progress.IsComplete && target <= today;
                if (!progress.IsComplete && progress.IsMeasurable && progress.HasTargetAmount)
                {
                    // A target date this month or already past still divides by one month, so the
                    // whole remainder becomes due now.
                    int monthsLeft = Math.Max(1, progress.MonthsToTarget.Value);
                    progress.MonthlyRequired = progress.Remaining / monthsLeft;
                    // A past-due goal is never on track, whatever its pace.
                    progress.IsOnTrack = !progress.IsPastDue && monthlyPace >= progress.MonthlyRequired;
                }
            }
            if (monthlyPace > 0 && !progress.IsComplete && progress.IsMeasurable && progress.Remaining > 0)
            {
                // A slow pace against a large remainder would push DateTime.AddMonths out of
                // range, so no projection is made beyond 600 months.
                double monthsOut = (double)(progress.Remaining / monthlyPace);
                // Example: 10,000 remaining at 150/month gives 66.7 months, rounded up to 67.
                if (monthsOut < 600)
                    progress.ProjectedCompletionDate = today.AddMonths((int)Math.Ceiling(monthsOut));
            }
            result.Add(progress);
        }
        // Sort rank: behind-schedule goals (0) first, then unmeasurable (1), on track (2), no
        // target date (3), complete (4). Within a rank the largest gap between required and actual
        // monthly pace comes first, then the earliest target date, then the name.
        return result.OrderBy(p => p.IsMeasurable
                ? (p.IsComplete ? 4 : (p.Goal.TargetDate == null ? 3 : (p.IsOnTrack ? 2 : 0)))
                : 1)
            .ThenByDescending(p => p.IsMeasurable && p.Goal.TargetDate != null && !p.IsOnTrack ? p.MonthlyRequired - p.MonthlyPace : 0m)
            .ThenBy(p => p.Goal.TargetDate ?? DateTime.MaxValue)
            .ThenBy(p => p.Goal.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
