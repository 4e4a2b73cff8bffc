/*
 * Builds a household budget plan for one month from personal-use ledger transactions, stored
 * per-month targets and an older per-category target file, and saves or copies month plans.
 * BuildMonthlyBudgetPlan filters the ledger down to personal spending, then works out actuals,
 * carry-in, six-month averages and pace for each category. SaveMonthlyBudgetPlan and
 * CopyMonthlyBudgetPlan first check their inputs against a built plan or the stored rows, then
 * replace a whole month inside WithDataWriteLock. ComputeBudgetStatuses, HasAnyBudgetTargets and
 * BudgetGroupLookup all read through the same order: the month's stored row first, then the legacy
 * row, then a default group.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace ZenviVia.Services;

/// <summary>
/// Household Budget Plan: targets are stored explicitly by month, with a
/// compatibility fallback to the older single category target.
/// </summary>
public partial class DataService
{
    /// <summary>
    /// The month's start is the key for stored rows, and today decides whether that month is past,
    /// current or future. When a partner is in effect, the transactions are narrowed to that
    /// partner's visible accounts before any total is taken.
    /// </summary>
    public MonthlyBudgetPlan BuildMonthlyBudgetPlan(
        DateTime month, DateTime? today = null, string? partnerShortName = null)
    {
        partnerShortName = EffectivePartner(partnerShortName);
        var selectedMonth = MonthStart(month);
        var currentDate = (today ?? DateTime.Today).Date;
        var currentMonth = MonthStart(currentDate);
        var isFutureMonth = selectedMonth > currentMonth;
        var isCurrentMonth = selectedMonth == currentMonth;
        var daysInMonth = DateTime.DaysInMonth(selectedMonth.Year, selectedMonth.Month);
        // For a future month asOf is its first day, for the current month it is today, and for a
        // past month it is the last day; February 2024 as a past month gives 29 February because
        // DaysInMonth returns 29.
        var asOf = isFutureMonth ? selectedMonth
            : isCurrentMonth ? currentDate
            : new DateTime(selectedMonth.Year, selectedMonth.Month, daysInMonth);

        var transactions = LoadTransactions();
        if (!string.IsNullOrWhiteSpace(partnerShortName))
        {
            var visibleIds = VisibleAccountIdsForOwner(partnerShortName);
            // A null set of visible ids leaves the transactions unfiltered.
            if (visibleIds is not null)
            {
                transactions = transactions
                    .Where(row => visibleIds.Contains(row.AccountId))
                    .ToList();
            }
        }

        var averageBasis = GetAverageMonthBasis(currentDate, partnerShortName);
        // Taken before the Personal filter, so it is true whenever any visible transaction exists,
        // even if none of them is personal.
        var hasLedgerRows = transactions.Count > 0;
        transactions = transactions
            .Where(row => string.Equals(row.Usage, "Personal", StringComparison.OrdinalIgnoreCase))
            .ToList();

        var incomeCategories = LoadCategories()
            .Where(category => category.IsIncome)
            .Select(category => NormalizeBudgetCategory(category.Name))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Spending keeps the ledger sign, so outflows are negative; the six-month total below
        // turns them positive with -Amount, and refunds lower it.
        var spending = transactions
            .Where(row => !TransactionRegisterFilter.IsExcluded(row))
            .Where(row => !TransactionRegisterFilter.IsTransferLike(row))
            .Where(row => !IsBudgetIncomeCategory(row.Category, incomeCategories))
            .Where(row => !IsUncategorizedInflow(row))
            .Where(row => row.Amount != 0m)
            .Select(row => new BudgetSpendRow(row.Date, BudgetCategoryOf(row), row.Amount))
            .ToList();

        // For a future month the actuals run through today instead of through the month's first
        // day.
        var actualsThrough = isFutureMonth ? currentDate : asOf;
        var actuals = BuildBudgetActuals(spending, actualsThrough);

        var storedRows = LoadStoredBudgetMonthRows();
        // If a category was stored more than once for the month, the row that comes last in stored
        // order wins.
        var selectedRows = storedRows
            .Where(row => row.Month == selectedMonth)
            .GroupBy(row => row.Category, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Last(), StringComparer.OrdinalIgnoreCase);
        var legacyRows = LoadLegacyBudgetRows();
        // The legacy baseline is used only when the month has no stored rows at all, so a single
        // saved row turns it off for every category.
        var usesLegacyBaseline = selectedRows.Count == 0 && legacyRows.Count > 0;

        // Legacy categories become lines even when the baseline is not used; those lines then get
        // a zero target, no rollover and empty notes.
        var categories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in selectedRows.Values) categories.Add(row.Category);
        foreach (var row in legacyRows.Values) categories.Add(row.Category);
        foreach (var row in spending) categories.Add(row.Category);

        // Future months get no carry-in.
        var carry = isFutureMonth
            ? new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase)
            : ComputeCarryInto(selectedMonth, storedRows, actuals);
        var firstOfMonth = selectedMonth;
        // The window covers the six whole months before the selected one; for March 2024 that is 1
        // September 2023 up to, but not including, 1 March 2024. A month that averageBasis does
        // not count as whole for Personal is dropped.
        var sixMonthStart = firstOfMonth.AddMonths(-6);
        var sixMonthSpending = spending
            .Where(row => row.Date >= sixMonthStart && row.Date < firstOfMonth)
            .Where(row => averageBasis.IsWhole(MonthStart(row.Date), "Personal"))
            .ToList();
        // The left-out sentence is built from every month in the window that has spending, before
        // the whole-month filter.
        var averageLeavesOut = averageBasis.LeftOutSentence(
            spending
                .Where(row => row.Date >= sixMonthStart && row.Date < firstOfMonth)
                .Select(row => MonthStart(row.Date)),
            "Personal");
        // The divisor counts only the months that still have qualifying spending, not a fixed six;
        // 600 spent across 3 such months gives an average of 200 per category month.
        var monthsCovered = sixMonthSpending.Select(row => MonthStart(row.Date)).Distinct().Count();
        var lines = new List<MonthlyBudgetLine>();
        foreach (var category in categories)
        {
            var actual = ActualFor(actuals, selectedMonth, category);
            var sixTotal = sixMonthSpending
                .Where(row => string.Equals(row.Category, category, StringComparison.OrdinalIgnoreCase))
                .Sum(row => -row.Amount);
            var sixAverage = monthsCovered > 0 ? sixTotal / monthsCovered : 0m;

            StoredBudgetMonthRow? exact = null;
            var usingLegacy = false;
            if (selectedRows.TryGetValue(category, out var row)) exact = row;
            else if (usesLegacyBaseline && legacyRows.TryGetValue(category, out var legacy))
            {
                exact = legacy;
                usingLegacy = true;
            }

            var group = exact?.Group ?? DefaultBudgetGroup(category);
            // Future months have no pace and past months use the actual amount. In the current
            // month, lump-sum groups keep the actual amount, and other groups are projected to
            // month end from today's date.
            var pace = isFutureMonth
                ? 0m
                : isCurrentMonth
                    ? MonthEndPace.IsLumpSumGroup(group)
                        ? actual
                        : MonthEndPace.Project(0m, actual, currentDate)
                    : actual;

            lines.Add(new MonthlyBudgetLine
            {
                Category = category,
                Group = group,
                Target = exact?.Target ?? 0m,
                Rollover = exact?.Rollover ?? false,
                Notes = exact?.Notes ?? "",
                CarryIn = carry.GetValueOrDefault(category),
                Actual = actual,
                Pace = pace,
                SixMoAvg = sixAverage,
                IsLegacyBaseline = usingLegacy
            });
        }

        // Counts this month's outflows with an uncategorized category up to the actuals cutoff.
        // The count is taken only when an uncategorized line exists that is not tracked; otherwise
        // it is zero.
        var uncategorizedCount = lines.Any(line => line.IsUncategorized && !line.IsTracked)
            ? spending.Count(row => row.Amount < 0
                && MonthStart(row.Date) == selectedMonth
                && row.Date.Date <= actualsThrough.Date
                && CategoryNameIdentity.IsUncategorized(row.Category))
            : 0;

        // Lines are sorted by group order and then by category name, and FormIndex is set
        // afterwards so each index matches its display position.
        lines = lines
            .OrderBy(line => BudgetGroupOrder(line.Group))
            .ThenBy(line => line.Category, StringComparer.OrdinalIgnoreCase)
            .ToList();
        for (var index = 0; index < lines.Count; index++) lines[index].FormIndex = index;

        // LatestSpendingDate is null when no spending falls on or before the cutoff, because Max
        // over nullable dates returns null for an empty sequence.
        return new MonthlyBudgetPlan
        {
            Month = selectedMonth,
            AsOf = asOf,
            HasExplicitPlan = selectedRows.Count > 0,
            UsesLegacyBaseline = usesLegacyBaseline,
            IsCurrentMonth = isCurrentMonth,
            IsFutureMonth = isFutureMonth,
            Lines = lines,
            AverageMonthsCovered = monthsCovered,
            AverageLeavesOut = averageLeavesOut,
            UncategorizedCount = uncategorizedCount,
            LatestSpendingDate = spending
                .Where(row => row.Date.Date <= actualsThrough.Date)
                .Select(row => (DateTime?)row.Date.Date).Max(),
            HasLedgerRows = hasLedgerRows
        };
    }

    /// <summary>
    /// Uncategorized transactions all collapse into one shared label, and every other category is
    /// normalized so that later matching ignores spelling variants.
    /// </summary>
    private static string BudgetCategoryOf(Transaction row)
        => IsUncategorized(row) ? UncategorizedLabel : NormalizeBudgetCategory(row.Category);

    /// <summary>
    /// Stored rows are loaded once, and the returned function reuses those maps on every call. The
    /// legacy map is filled only when the month has no stored rows, which matches
    /// BuildMonthlyBudgetPlan. A blank category maps to the uncategorized label.
    /// </summary>
    internal Func<string, string> BudgetGroupLookup(DateTime month)
    {
        var selectedMonth = MonthStart(month);
        var exact = LoadStoredBudgetMonthRows()
            .Where(row => row.Month == selectedMonth)
            .GroupBy(row => row.Category, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Last().Group, StringComparer.OrdinalIgnoreCase);
        var legacy = exact.Count == 0
            ? LoadLegacyBudgetRows().ToDictionary(kv => kv.Key, kv => kv.Value.Group, StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        return category =>
        {
            var normalized = string.IsNullOrWhiteSpace(category)
                ? UncategorizedLabel
                : NormalizeBudgetCategory(category);
            if (exact.TryGetValue(normalized, out var group)) return group;
            if (legacy.TryGetValue(normalized, out group)) return group;
            return DefaultBudgetGroup(normalized);
        };
    }

    public BudgetMutationResult SaveMonthlyBudgetPlan(
        DateTime month, IEnumerable<MonthlyBudgetInput> inputs)
    {
        // Partner-scoped requests are refused before anything is read.
        if (IsRequestScopedToPartner)
            return BudgetMutationResult.Failed("Partner view is read-only for the household budget plan.");

        var selectedMonth = MonthStart(month);
        var submitted = inputs.ToList();
        if (submitted.Count == 0)
            return BudgetMutationResult.Failed("No budget rows were submitted.");

        // The allowed categories come from a plan built for today and the effective partner. The
        // dictionary maps each name to the plan's own casing, so stored rows use canonical names.
        var plan = BuildMonthlyBudgetPlan(selectedMonth);
        var allowedCategories = plan.Lines.ToDictionary(l => l.Category,
            l => l.Category, StringComparer.OrdinalIgnoreCase);
        var normalized = new List<StoredBudgetMonthRow>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Checking is all-or-nothing: the first bad row returns a failure before any write
        // happens.
        foreach (var input in submitted)
        {
            var category = NormalizeBudgetCategory(input.Category);
            if (!allowedCategories.TryGetValue(category, out var canonicalCategory))
                return BudgetMutationResult.Failed(category + " is not an available spending category. Refresh and try again.");
            if (!seen.Add(canonicalCategory))
                return BudgetMutationResult.Failed(canonicalCategory + " appeared more than once. Nothing was saved.");
            // Targets must lie between 0 and one billion inclusive, and are stored rounded to
            // cents with midpoints away from zero; 12.345 becomes 12.35.
            if (input.Target is < 0m or > 1000000000m)
                return BudgetMutationResult.Failed(canonicalCategory + " needs a target between $0 and $1,000,000,000.");

            // The group has to match a BudgetGroups entry ignoring case, and it is stored with
            // that entry's casing.
            var group = BudgetGroups.FirstOrDefault(candidate =>
                string.Equals(candidate, input.Group?.Trim(), StringComparison.OrdinalIgnoreCase));
            if (group is null)
                return BudgetMutationResult.Failed(canonicalCategory + " has an unknown budget group. Refresh and try again.");
            var notes = (input.Notes ?? "").Trim();
            if (notes.Length > 240)
                return BudgetMutationResult.Failed(canonicalCategory + " has a plan note longer than 240 characters. Nothing was saved.");
            normalized.Add(new StoredBudgetMonthRow
            {
                Month = selectedMonth, Category = canonicalCategory, Group = group,
                Target = decimal.Round(input.Target, 2, MidpointRounding.AwayFromZero),
                Rollover = input.Rollover, Notes = notes
            });
        }

        // Inside the lock the stored rows are read again. If the stored month holds a category
        // that was not submitted, the save fails, so a partial form can't drop rows. Otherwise
        // every row for the month is replaced by the submitted set.
        return WithDataWriteLock(() =>
        {
            var rows = LoadStoredBudgetMonthRows();
            var missingCategory = rows.FirstOrDefault(row => row.Month == selectedMonth
                && !seen.Contains(row.Category));
            if (missingCategory is not null)
                return BudgetMutationResult.Failed(missingCategory.Category + " was missing from the submitted month. "
                    + "Refresh and try again; nothing was saved.");

            var combined = rows.Where(row => row.Month != selectedMonth).Concat(normalized).ToList();
            WriteStoredBudgetMonthRows(combined);
            // Only positive targets count toward the message, which reads "1 category has" or "3
            // categories have".
            var withTargets = normalized.Count(row => row.Target > 0);
            return BudgetMutationResult.Succeeded(
                $"Saved {selectedMonth:MMMM yyyy}: {withTargets:N0} categor{(withTargets == 1 ? "y has" : "ies have")} a target.",
                normalized.Count);
        });
    }

    public BudgetMutationResult CopyMonthlyBudgetPlan(
        DateTime sourceMonth, DateTime targetMonth, bool replaceExisting = false)
    {
        if (IsRequestScopedToPartner)
            return BudgetMutationResult.Failed("Partner view is read-only for the household budget plan.");

        var source = MonthStart(sourceMonth);
        var target = MonthStart(targetMonth);
        // Source and target are compared as month starts, so two dates in the same month are
        // rejected.
        if (source == target)
            return BudgetMutationResult.Failed("Pick a different source month.");

        return WithDataWriteLock(() =>
        {
            var rows = LoadStoredBudgetMonthRows();
            // Unless replacement is confirmed, any stored row for the target month blocks the
            // copy.
            if (!replaceExisting)
            {
                var targetHasPlan = rows.Any(row => row.Month == target);
                if (targetHasPlan)
                    return BudgetMutationResult.Failed($"{target:MMMM yyyy} already has a saved plan. Confirm replacement before copying over it.");
            }

            // Every stored source row is copied, including rows with zero targets, along with
            // group, rollover and notes.
            var copied = rows.Where(row => row.Month == source)
                .Select(row => new StoredBudgetMonthRow
                {
                    Month = target, Category = row.Category, Group = row.Group,
                    Target = row.Target, Rollover = row.Rollover, Notes = row.Notes
                }).ToList();
            // An empty source fails before anything is written, so the target month stays as it
            // was.
            if (copied.Count == 0)
                return BudgetMutationResult.Failed($"{source:MMMM yyyy} has no saved month-specific plan to copy.");

            // All existing target-month rows are removed before the copies are added, so nothing
            // from the old target plan survives.
            var combined = rows.Where(row => row.Month != target).Concat(copied).ToList();
            WriteStoredBudgetMonthRows(combined);
            return BudgetMutationResult.Succeeded(
                $"Copied {copied.Count:N0} budget categor{(copied.Count == 1 ? "y" : "ies")} from {source:MMMM yyyy} into {target:MMMM yyyy}.",
                copied.Count);
        });
    }

    /// <summary>
    /// This builds a full plan, so legacy targets count when the month has no stored rows.
    /// </summary>
    public bool HasAnyBudgetTargets(DateTime? month = null)
        => BuildMonthlyBudgetPlan(month ?? DateTime.Today).Lines.Any(line => line.Target > 0);

    // ── Budget status over tracked monthly plan rows ──

    public List<BudgetStatus> ComputeBudgetStatuses(DateTime? asOf = null,
        string? partnerShortName = null)
    {
        var today = (asOf ?? DateTime.Today).Date;
        // The asOf date is passed as both the month and today, so the plan is built as the current
        // month and AsOf equals that date.
        var plan = BuildMonthlyBudgetPlan(today, today, partnerShortName);

        return plan.Lines
            .Where(line => line.IsTracked)
            .Select(line =>
            {
                var status = new BudgetStatus
                {
                    Category = line.Category,
                    Group = line.Group,
                    BaseTarget = line.Target,
                    CarryIn = line.CarryIn,
                    MonthlyTarget = line.Available,
                    MtdSpend = line.Actual,
                    MtdPace = line.Pace,
                    SixMoAvg = line.SixMoAvg
                };
                // DaysIntoMonth is the day of AsOf, and for a future month it is zero.
                status.DaysIntoMonth = plan.IsFutureMonth ? 0 : plan.AsOf.Day;
                status.DaysInMonth = DateTime.DaysInMonth(plan.Month.Year, plan.Month.Month);
                return status;
            })
            .OrderByDescending(status => status.IsOverBudget ? status.MtdSpend - status.MonthlyTarget : 0m)
            .ThenByDescending(status => status.IsOnPaceToOverspend ? status.MtdPace - status.MonthlyTarget : 0m)
            .ThenBy(status => status.Category, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// A row with a blank normalized category is skipped, and a negative target is clamped to zero.
    /// When the file repeats a category, the later row overwrites the earlier one. These rows carry
    /// no month, because they act as a baseline for any month without stored rows.
    /// </summary>
    private Dictionary<string, StoredBudgetMonthRow> LoadLegacyBudgetRows()
    {
        var result = new Dictionary<string, StoredBudgetMonthRow>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in ReadCsv("category-budgets.csv"))
        {
            var category = NormalizeBudgetCategory(raw.GetValueOrDefault("Category", ""));
            if (category.Length == 0) continue;
            var target = ParseMoney(raw.GetValueOrDefault("MonthlyBudget"));
            if (target < 0) target = 0m;
            var bucket = raw.GetValueOrDefault("BucketOverride", "").Trim();
            result[category] = new StoredBudgetMonthRow
            {
                Category = category,
                Group = NormalizeLegacyBudgetGroup(bucket, category),
                Target = target,
                Notes = raw.GetValueOrDefault("Notes", "").Trim()
            };
        }
        return result;
    }
}
