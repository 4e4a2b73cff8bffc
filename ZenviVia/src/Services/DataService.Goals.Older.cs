/*
 * Stores follow-through rules and savings or debt-payoff goals in CSV files, and works out each
 * goal's progress from account balances and recent ledger inflows. Loading is lenient: rows with a
 * bad id or blank required text are skipped, and unknown trigger, status or goal type values are
 * dropped or replaced with a default. Saves that create a new record take the current maximum id
 * plus one inside WithDataWriteLock. Goals are served from a cache keyed by the file's write
 * stamp, and every goal change rewrites the whole file and then invalidates that cache.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using ZenviVia.FinanceCore;

namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>
    /// Rules are sorted by StatusSort, then by newest UpdatedAt, then by RuleId. A missing
    /// UpdatedAt becomes DateTime.MinValue, so undated rows sort last within their status.
    /// </summary>
    public List<FollowThroughRule> LoadFollowThroughRules()
    {
        var rules = new List<FollowThroughRule>();
        foreach (var row in ReadCsv(FollowThroughRulesFileName))
        {
            // Rows without a positive integer RuleId are ignored, so one bad row doesn't stop the
            // rest of the load.
            if (!int.TryParse(row.GetValueOrDefault("RuleId"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) || id <= 0)
                continue;
            // The trigger must match one of the two known triggers, ignoring case, and is stored
            // in the canonical casing; any other value becomes empty, and the check below then
            // drops the row.
            var trigger = NormalizeFollowThroughTrigger(row.GetValueOrDefault("Trigger"));
            var action = CleanFollowThroughAction(row.GetValueOrDefault("Action"));
            if (string.IsNullOrWhiteSpace(trigger) || string.IsNullOrWhiteSpace(action))
                continue;
            rules.Add(new FollowThroughRule
            {
                RuleId = id,
                Trigger = trigger,
                AnchorDate = ParseDate(row.GetValueOrDefault("AnchorDate")),
                Action = action,
                Status = NormalizeFollowThroughStatus(row.GetValueOrDefault("Status")),
                CreatedAt = ParseDate(row.GetValueOrDefault("CreatedAt")) ?? DateTime.MinValue,
                UpdatedAt = ParseDate(row.GetValueOrDefault("UpdatedAt")) ?? DateTime.MinValue
            });
        }

        return rules
            .OrderBy(r => r.StatusSort)
            .ThenByDescending(r => r.UpdatedAt)
            .ThenBy(r => r.RuleId)
            .ToList();
    }

    /// <summary>
    /// Returns the new RuleId, or 0 when the action is blank after cleaning, in which case nothing
    /// is written.
    /// </summary>
    public int SaveFollowThroughRuleAfterNextImport(string action, DateTime? asOf = null)
    {
        return SaveFollowThroughRuleAfterNextImport(action, FollowThroughTriggerAfterNextImport, asOf);
    }

    /// <summary>
    /// Same as the general variant but with the fire-drill trigger, which also sends the rule's
    /// primary link to the fire-drills page.
    /// </summary>
    public int SaveFireDrillFollowThroughRuleAfterNextImport(string action, DateTime? asOf = null)
    {
        return SaveFollowThroughRuleAfterNextImport(action, FollowThroughTriggerAfterNextImportFireDrills, asOf);
    }

    private int SaveFollowThroughRuleAfterNextImport(string action, string trigger, DateTime? asOf)
    {
        var cleanAction = CleanFollowThroughAction(action);
        if (string.IsNullOrWhiteSpace(cleanAction)) return 0;
        // CreatedAt and UpdatedAt are plain dates taken from asOf or the local today, not
        // timestamps.
        var today = (asOf ?? DateTime.Today).Date;
        // The anchor is the newest transaction date, read before the lock is taken; with no dated
        // transactions, AnchorDate is written empty.
        DateTime? latestTransactionDate = NewestTransactionDate();
        var assigned = 0;

        // Creating the file, reading the max-plus-one id and appending the row all run inside one
        // write-lock callback, so the id is used in the same locked step that reads it.
        WithDataWriteLock(() =>
        {
            EnsureCsv(FollowThroughRulesFileName, FollowThroughRulesHeader);
            assigned = NextFollowThroughRuleId();
            AppendCsvRow(FollowThroughRulesFileName, new Dictionary<string, string>
            {
                ["RuleId"] = assigned.ToString(CultureInfo.InvariantCulture),
                ["Trigger"] = trigger,
                ["AnchorDate"] = latestTransactionDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "",
                ["Action"] = cleanAction,
                ["Status"] = "Active",
                ["CreatedAt"] = today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                ["UpdatedAt"] = today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            });
        });

        return assigned;
    }

    /// <summary>
    /// Turns a source id such as "prefix:7" into rule 7 and sets that rule's status. Only the exact
    /// lowercase "dismissed" records Dismissed; any other status records Completed. A source id
    /// without a usable second piece changes nothing.
    /// </summary>
    private void CloseFollowThroughRuleFromSourceId(string sourceId, string status, DateTime today)
    {
        var ruleId = FollowThroughRuleIdFromSourceId(sourceId);
        if (ruleId <= 0) return;
        var normalized = status == "dismissed" ? "Dismissed" : "Completed";
        // The RuleId is matched as exact ordinal text against the invariant form of the number, so
        // a stored "07" doesn't match 7, even though the loader parses it as 7.
        UpdateCsvRows(FollowThroughRulesFileName,
            row => string.Equals(row.GetValueOrDefault("RuleId"), ruleId.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal),
            row =>
            {
                row["Status"] = normalized;
                row["UpdatedAt"] = today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            });
    }

    /// <summary>
    /// Unparseable ids count as 0, and an empty file gives 0, so the first rule gets id 1. For
    /// example, ids 3, 8 and a blank give 9. Ids below the current maximum are never handed out
    /// again.
    /// </summary>
    private int NextFollowThroughRuleId() =>
        ReadCsv(FollowThroughRulesFileName)
            .Select(row => int.TryParse(row.GetValueOrDefault("RuleId"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) ? id : 0)
            .DefaultIfEmpty(0)
            .Max() + 1;

    /// <summary>
    /// Newest transaction date across all accounts.
    /// </summary>
    private DateTime? NewestTransactionDate()
    {
        // Transactions dated DateTime.MinValue count as undated and are left out; the time of day
        // is dropped before the maximum is taken.
        var dates = LoadTransactions()
            .Where(t => t.Date > DateTime.MinValue)
            .Select(t => t.Date.Date)
            .ToList();
        return dates.Count == 0 ? null : dates.Max();
    }

    /// <summary>
    /// Empty pieces are removed before indexing, so "a::5" still yields 5. Fewer than two pieces,
    /// or a non-integer second piece, gives 0, which the caller treats as "no rule".
    /// </summary>
    private static int FollowThroughRuleIdFromSourceId(string sourceId)
    {
        var parts = sourceId.Split(':', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return parts.Length >= 2 && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var id)
            ? id
            : 0;
    }

    private static string CleanFollowThroughAction(string action)
    {
        // Every run of whitespace becomes a single space and null becomes empty. The result is
        // capped at 160 characters and trimmed again in case the cut leaves a trailing space.
        var cleaned = Regex.Replace(action ?? "", @"\s+", " ").Trim();
        return cleaned.Length <= 160 ? cleaned : cleaned[..160].Trim();
    }

    private static string NormalizeFollowThroughTrigger(string? value)
    {
        var trimmed = (value ?? "").Trim();
        if (string.Equals(trimmed, FollowThroughTriggerAfterNextImport, StringComparison.OrdinalIgnoreCase))
            return FollowThroughTriggerAfterNextImport;
        if (string.Equals(trimmed, FollowThroughTriggerAfterNextImportFireDrills, StringComparison.OrdinalIgnoreCase))
            return FollowThroughTriggerAfterNextImportFireDrills;
        return "";
    }

    /// <summary>
    /// This uses exact ordinal comparison, so it only recognises triggers already put into
    /// canonical form by NormalizeFollowThroughTrigger.
    /// </summary>
    private static bool IsAfterNextImportFollowThroughTrigger(string? trigger) =>
        string.Equals(trigger, FollowThroughTriggerAfterNextImport, StringComparison.Ordinal)
        || string.Equals(trigger, FollowThroughTriggerAfterNextImportFireDrills, StringComparison.Ordinal);

    /// <summary>
    /// Any trigger other than the fire-drill one, including null, links to the transactions page.
    /// </summary>
    private static string FollowThroughPrimaryActionHref(string? trigger) =>
        string.Equals(trigger, FollowThroughTriggerAfterNextImportFireDrills, StringComparison.Ordinal)
            ? "/FireDrills#fire-drills"
            : "/Transactions";

    private static string NormalizeFollowThroughStatus(string? value)
    {
        var trimmed = (value ?? "").Trim();
        // Matches FollowThroughStatuses ignoring case and returns the list's own casing; blank or
        // unknown text becomes Active.
        return FollowThroughStatuses.FirstOrDefault(v => string.Equals(v, trimmed, StringComparison.OrdinalIgnoreCase)) ?? "Active";
    }

    /// <summary>
    /// A cache hit requires the stored stamp to equal goals.csv's current write stamp. On a miss,
    /// the generation from BeginLoad is taken before the file is read and is handed to Publish
    /// together with the stamp read at the start.
    /// </summary>
    public List<Goal> LoadGoals()
    {
        var stamp = DataFileLastWrite("goals.csv");
        if (_goalsCache.TryGet(stamp, out var cached))
            return cached;
        var generation = _goalsCache.BeginLoad();

        var goals = new List<Goal>();
        var rows = ReadCsv("goals.csv");
        foreach (var row in rows)
        {
            // Rows need a positive GoalId and a non-blank trimmed name.
            if (!int.TryParse(row.GetValueOrDefault("GoalId", "0"), out var id) || id <= 0) continue;
            var name = row.GetValueOrDefault("Name", "").Trim();
            if (string.IsNullOrEmpty(name)) continue;
            var type = row.GetValueOrDefault("Type", "Savings").Trim();
            // Type matching is case-sensitive, so "savings" or any other value falls back to
            // Savings.
            if (type != "Savings" && type != "DebtPayoff") type = "Savings";
            var ids = new List<int>();
            // Ids are separated by semicolons, and entries that are non-numeric or not positive
            // are dropped: "3; x;0;5" gives 3 and 5.
            foreach (var part in (row.GetValueOrDefault("LinkedAccountIds", "") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                if (int.TryParse(part.Trim(), out var aid) && aid > 0) ids.Add(aid);
            }
            // Archived is true only when bool.TryParse reads the value as true; a blank or
            // malformed value means the goal is active.
            goals.Add(new Goal
            {
                GoalId = id,
                Name = name,
                Type = type,
                LinkedAccountIds = ids,
                TargetAmount = ParseMoney(row.GetValueOrDefault("TargetAmount", "0")),
                TargetDate = ParseDate(row.GetValueOrDefault("TargetDate", "")),
                StartingBalance = ParseMoney(row.GetValueOrDefault("StartingBalance", "0")),
                StartingOffset = ParseMoney(row.GetValueOrDefault("StartingOffset", "0")),
                Notes = row.GetValueOrDefault("Notes", ""),
                CreatedAt = ParseDate(row.GetValueOrDefault("CreatedAt", "")) ?? DateTime.MinValue,
                Archived = bool.TryParse(row.GetValueOrDefault("Archived", "false"), out var a) && a
            });
        }
        _goalsCache.Publish(generation, goals, stamp);
        return goals;
    }

    /// <summary>
    /// Works as an upsert keyed on GoalId. The existing row with the same id is replaced and the
    /// whole file is rewritten, all inside the write lock.
    /// </summary>
    public Goal SaveGoal(Goal goal)
    {
        return WithDataWriteLock(() =>
        {
            var goals = LoadGoals();
            if (goal.GoalId <= 0)
            {
                // A new id is one above the largest existing id, or 1 when there are no goals; ids
                // 2 and 5 give 6. CreatedAt is filled with the UTC date only if it is unset.
                goal.GoalId = (goals.Count == 0 ? 0 : goals.Max(g => g.GoalId)) + 1;
                if (goal.CreatedAt == DateTime.MinValue) goal.CreatedAt = DateTime.UtcNow.Date;
            }

            // Removing before adding means an id the caller supplied that isn't in the file yet is
            // simply added as a new row.
            goals.RemoveAll(g => g.GoalId == goal.GoalId);
            goals.Add(goal);
            WriteGoals(goals);
            // Invalidating after the write makes the next LoadGoals parse the file again instead
            // of returning the list from before the save.
            _goalsCache.Invalidate();
            return goal;
        });
    }

    /// <summary>
    /// Returns false and leaves the file untouched when no goal has this id.
    /// </summary>
    public bool DeleteGoal(int goalId)
    {
        return WithDataWriteLock(() =>
        {
            var goals = LoadGoals();
            var before = goals.Count;
            goals = goals.Where(g => g.GoalId != goalId).ToList();
            if (goals.Count == before) return false;
            WriteGoals(goals);
            _goalsCache.Invalidate();
            return true;
        });
    }

    /// <summary>
    /// The matching goal is changed in the loaded list, and that same list is written back.
    /// </summary>
    public bool ArchiveGoal(int goalId, bool archived)
    {
        return WithDataWriteLock(() =>
        {
            var goals = LoadGoals();
            var goal = goals.FirstOrDefault(g => g.GoalId == goalId);
            if (goal == null) return false;
            goal.Archived = archived;
            WriteGoals(goals);
            _goalsCache.Invalidate();
            return true;
        });
    }

    /// <summary>
    /// Active goals are written first, then archived ones, each group ordered by GoalId. Money uses
    /// invariant 0.00 format and linked ids are joined with ';' in the form LoadGoals splits them
    /// back from.
    /// </summary>
    private void WriteGoals(IEnumerable<Goal> goals)
    {
        var sb = new StringWriter();
        sb.WriteLine("GoalId,Name,Type,LinkedAccountIds,TargetAmount,TargetDate,StartingBalance,StartingOffset,Notes,CreatedAt,Archived");
        foreach (var goal in goals.OrderBy(g => g.Archived).ThenBy(g => g.GoalId))
        {
            WriteCsvRow(sb, [
                goal.GoalId.ToString(CultureInfo.InvariantCulture),
                goal.Name,
                goal.Type,
                string.Join(';', goal.LinkedAccountIds),
                goal.TargetAmount.ToString("0.00", CultureInfo.InvariantCulture),
                goal.TargetDate?.ToString("yyyy-MM-dd") ?? "",
                goal.StartingBalance.ToString("0.00", CultureInfo.InvariantCulture),
                goal.StartingOffset.ToString("0.00", CultureInfo.InvariantCulture),
                goal.Notes,
                goal.CreatedAt == DateTime.MinValue ? "" : goal.CreatedAt.ToString("yyyy-MM-dd"),
                goal.Archived ? "true" : "false"
            ]);
        }

        // The full file text is built first and then written in a single call.
        WriteDataText("goals.csv", sb.ToString());
    }

    /// <summary>
    /// Results are grouped by the existing bucket comment. Among goals that are behind, the larger
    /// shortfall of MonthlyRequired over MonthlyPace comes first; ties then go to the earlier
    /// target date, and then to the name, ignoring case. A goal that isn't complete and has no
    /// target date never has IsOnTrack set, so it lands in the no-date bucket.
    /// </summary>
    public List<GoalProgress> ComputeGoalProgresses(bool includeArchived = false, DateTime? asOf = null, string? partnerShortName = null)
    {
        // The partner filter only applies when EffectivePartner returns non-blank text.
        partnerShortName = EffectivePartner(partnerShortName);

        var today = (asOf ?? DateTime.Today).Date;
        var goals = LoadGoals();
        if (!includeArchived) goals = goals.Where(g => !g.Archived).ToList();

        if (!string.IsNullOrWhiteSpace(partnerShortName))
        {
            // Under a partner's view, only goals whose linked accounts are all theirs or joint are shown.
            var visibleAccountIds = LoadAccounts()
                .Where(a => string.Equals(a.Owner, partnerShortName, StringComparison.OrdinalIgnoreCase) || string.Equals(a.Owner, "Joint", StringComparison.OrdinalIgnoreCase))
                .Select(a => a.AccountId)
                .ToHashSet();
            // Goals with no linked accounts are hidden in a partner view, because All over an
            // empty list would otherwise let them through.
            goals = goals
                .Where(g => g.LinkedAccountIds.Count > 0 && g.LinkedAccountIds.All(visibleAccountIds.Contains))
                .ToList();
        }

        // Returning early skips loading accounts, balances and the ledger.
        if (goals.Count == 0) return [];

        // The latest snapshot for an account is the one with the greatest AsOfDate; when dates
        // tie, the first in load order wins.
        var accounts = LoadAccounts().ToDictionary(a => a.AccountId);
        // Latest balance snapshot for each account.
        var latestBalanceByAccount = LoadAccountBalances()
            .GroupBy(b => b.AccountId)
            .ToDictionary(g => g.Key, g => g.OrderByDescending(b => b.AsOfDate).First());

        // Trailing 3-month positive inflows per account (transfers and budget-excluded inflows skipped).
        var threeMoAgo = today.AddMonths(-3);
        var ledger = LoadLedgerTransactions();
        // The window runs from three calendar months before today through today. Monthly pace is
        // the window's total divided by 3, so 900 of qualifying inflows gives 300 per month.
        var positiveFlowByAccount = ledger
            .Where(t => t.Date >= threeMoAgo && t.Date <= today && t.Amount > 0)
            .Where(t => string.IsNullOrWhiteSpace(t.TransferGroupId) && !t.ExcludedFromBudget)
            .GroupBy(t => t.AccountId)
            .ToDictionary(g => g.Key, g => g.Sum(t => t.Amount));

        var results = new List<GoalProgress>();
        foreach (var goal in goals)
        {
            var p = new GoalProgress { Goal = goal };
            p.LinkedAccountNames = goal.LinkedAccountIds
                .Select(id => accounts.GetValueOrDefault(id)?.AccountName ?? $"Account #{id}")
                .ToList();

            decimal currentAmount;
            decimal monthlyPace;
            // Debt progress is how far the first linked account's latest balance has fallen below
            // StartingBalance, floored at 0: a start of 5000 and a balance of 3200 give 1800. With
            // no snapshot the balance counts as 0, so the whole StartingBalance shows as paid.
            if (goal.Type == "DebtPayoff")
            {
                // Uses the first linked account.
                var primaryAccountId = goal.LinkedAccountIds.FirstOrDefault();
                var primaryBalance = latestBalanceByAccount.GetValueOrDefault(primaryAccountId);
                var primaryCurrent = primaryBalance?.Balance ?? 0m;
                p.ProgressAsOf = primaryBalance?.AsOfDate;
                currentAmount = Math.Max(0, goal.StartingBalance - primaryCurrent);
                monthlyPace = positiveFlowByAccount.GetValueOrDefault(primaryAccountId, 0m) / 3m;
            }
            else
            {
                // Sum the latest balance of every linked account.
                var snapshots = goal.LinkedAccountIds
                    .Select(id => latestBalanceByAccount.GetValueOrDefault(id))
                    .Where(b => b != null)
                    .Cast<AccountBalance>()
                    .ToList();
                // Only accounts that have a snapshot are added up. ProgressAsOf is the oldest of
                // those snapshot dates. Balances of 1200 and 800 with an offset of 500 give a
                // current amount of 1500.
                var sumBalance = snapshots.Sum(b => b.Balance);
                p.ProgressAsOf = snapshots.Count == 0 ? null : snapshots.Min(b => b.AsOfDate);
                currentAmount = Math.Max(0, sumBalance - goal.StartingOffset);
                monthlyPace = goal.LinkedAccountIds.Sum(id => positiveFlowByAccount.GetValueOrDefault(id, 0m)) / 3m;
            }

            p.CurrentAmount = currentAmount;
            p.Remaining = Math.Max(0, goal.TargetAmount - currentAmount);
            // A target of 0 or less gives 0% and never counts as complete. The percentage is
            // capped at 100, so 1500 against a target of 1200 shows 100 with Remaining 0.
            p.PercentComplete = goal.TargetAmount <= 0 ? 0 : Math.Min(100m, (currentAmount / goal.TargetAmount) * 100m);
            p.IsComplete = goal.TargetAmount > 0 && currentAmount >= goal.TargetAmount;
            p.MonthlyPace = monthlyPace;

            if (goal.TargetDate.HasValue && !p.IsComplete)
            {
                // Values below 1 are raised to 1, so the division always has a positive divisor.
                // For example, 1200 remaining over 4 months requires 300, and the goal is on track
                // when the pace is at least 300.
                var monthsLeft = MonthsBetween(today, goal.TargetDate.Value);
                if (monthsLeft < 1) monthsLeft = 1;
                p.MonthsToTarget = monthsLeft;
                p.MonthlyRequired = p.Remaining / monthsLeft;
                p.IsOnTrack = monthlyPace >= p.MonthlyRequired;
            }

            // Projected completion is only set when it is less than 50 years away.
            if (monthlyPace > 0 && !p.IsComplete && p.Remaining > 0)
            {
                // Remaining 1000 at a pace of 300 is about 3.33 months, which is rounded up to 4
                // months from today; the 600-month limit is the 50-year cap.
                var monthsToHit = (double)(p.Remaining / monthlyPace);
                if (monthsToHit < 600)
                    p.ProjectedCompletionDate = today.AddMonths((int)Math.Ceiling(monthsToHit));
            }

            results.Add(p);
        }

        // Open goals first (behind, then on track, then no-date), completed last; within each bucket by gap.
        return results
            .OrderBy(p => p.IsComplete ? 3 : (p.Goal.TargetDate.HasValue ? (p.IsOnTrack == true ? 1 : 0) : 2))
            .ThenByDescending(p => p.Goal.TargetDate.HasValue && p.IsOnTrack == false ? (p.MonthlyRequired - p.MonthlyPace) : 0)
            .ThenBy(p => p.Goal.TargetDate ?? DateTime.MaxValue)
            .ThenBy(p => p.Goal.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
