/*
 * Builds, saves and copies per-month category budget plans kept as CSV rows, and turns a plan into
 * per-category spending statuses. BuildMonthlyBudgetPlan filters transactions down to categorized
 * outgoing spending and sums it by a month-plus-category key. It then merges saved month rows, or
 * the older category-budgets.csv baseline, and adds rollover carry-in and a month-end pace
 * projection. SaveMonthlyBudgetPlan validates a submitted form against the categories of a freshly
 * built plan, and CopyMonthlyBudgetPlan duplicates one month's rows into another. Both rewrite the
 * whole budget-months file from a reload taken inside WithDataWriteLock. ComputeBudgetStatuses
 * builds the plan for a date's month and ranks the tracked lines by overspend.
 */
using System.Data;
using System.Globalization;
using System.IO.Compression;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using CsvHelper;
using CsvHelper.Configuration;
using Dapper;
using ZenviVia.FinanceCore;
using Microsoft.Data.Sqlite;
using Konscious.Security.Cryptography;
using QRCoder;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using UglyToad.PdfPig;

namespace ZenviVia.Services;

public partial class DataService
{
    public MonthlyBudgetPlan BuildMonthlyBudgetPlan(DateTime month, DateTime? today = null, string? partnerShortName = null)
    {
        partnerShortName = EffectivePartner(partnerShortName);

        var selectedMonth = MonthStart(month);
        var runToday = (today ?? DateTime.Today).Date;
        var currentMonth = MonthStart(runToday);
        var futureMonth = selectedMonth > currentMonth;
        var currentMonthSelected = selectedMonth == currentMonth;
        var daysInSelectedMonth = DateTime.DaysInMonth(selectedMonth.Year, selectedMonth.Month);
        // The cutoff is the first day of the month for a future month and today for the current
        // month. For a past month it is the last calendar day. For example, viewing the current
        // month on day 14 gives a cutoff of day 14, while a past 30-day month gives day 30.
        var cutoff = futureMonth
            ? selectedMonth
            : currentMonthSelected
                ? runToday
                : new DateTime(selectedMonth.Year, selectedMonth.Month, daysInSelectedMonth);

        var transactions = LoadTransactions();
        if (!string.IsNullOrWhiteSpace(partnerShortName))
        {
            var visibleIds = VisibleAccountIdsForOwner(partnerShortName);
            // A null result from VisibleAccountIdsForOwner leaves every transaction in place;
            // otherwise only transactions from the returned accounts count toward this plan.
            if (visibleIds is not null) transactions = transactions.Where(row => visibleIds.Contains(row.AccountId)).ToList();
        }

        // Income category names are normalized the same way as transaction categories, so spacing
        // differences around colons and letter case do not stop a match.
        var incomeCategories = LoadCategories()
            .Where(category => category.IsIncome)
            .Select(category => NormalizeBudgetCategory(category.Name))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Only negative amounts count as spending, so positive rows in a spending category are
        // dropped rather than offsetting spending. Rows with an exclusion of "yes", transfer-like
        // rows and income categories are also removed.
        var budgetTransactions = transactions
            .Where(row => !string.IsNullOrWhiteSpace(row.Category)
                && !string.Equals(row.Exclusion, "yes", StringComparison.OrdinalIgnoreCase)
                && !TransactionRegisterFilter.IsTransferLike(row)
                && !IsBudgetIncomeCategory(row.Category, incomeCategories)
                && row.Amount < 0m)
            .ToList();

        // Budgeting baseline: through today for current/future months, full calendar
        // month for completed months. Rollovers therefore never add spending that
        // occurs after the viewed month.
        var actuals = BuildBudgetActuals(budgetTransactions, futureMonth ? runToday : cutoff);

        var storedRows = LoadStoredBudgetMonthRows();
        // Duplicate category rows for the month would resolve to the last one, though
        // LoadStoredBudgetMonthRows has already collapsed duplicates per month and category.
        var exactRowsByCategory = storedRows
            .Where(row => row.Month == selectedMonth)
            .GroupBy(row => row.Category, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Last(), StringComparer.OrdinalIgnoreCase);

        var legacyRows = LoadLegacyBudgetRows();
        // The legacy baseline applies only when the month has no saved rows at all. Once any row
        // is saved for the month, legacy targets are ignored for every category, though their
        // categories still appear as lines.
        var usesLegacyBaseline = exactRowsByCategory.Count == 0 && legacyRows.Count > 0;
        var categories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in exactRowsByCategory.Values) categories.Add(row.Category);
        foreach (var row in legacyRows.Values) categories.Add(row.Category);
        // Spending categories are taken from transactions of any date, not just the selected
        // month, so a category with old spending still gets a line.
        foreach (var row in budgetTransactions) categories.Add(NormalizeBudgetCategory(row.Category));

        // Future months never get carry-in, because the months before them are not finished.
        var carryByCategory = futureMonth
            ? new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase)
            : ComputeCarryInto(selectedMonth, storedRows, actuals);
        var firstOfMonth = selectedMonth;
        var sixMonthStart = firstOfMonth.AddMonths(-6);
        // Elapsed days drive the pace projection: zero for a future month, today's day number for
        // the current month, and the full month length for a past month.
        var elapsedDays = futureMonth ? 0 : currentMonthSelected ? Math.Max(1, runToday.Day) : daysInSelectedMonth;
        var lines = new List<MonthlyBudgetLine>();

        foreach (var category in categories)
        {
            var monthActual = ActualFor(actuals, selectedMonth, category);
            // The window covers the six calendar months before the selected month and excludes the
            // month itself. The total is always divided by six, even when less history exists.
            var sixMonthTotal = budgetTransactions
                .Where(row => row.Date >= sixMonthStart && row.Date < firstOfMonth
                    && string.Equals(NormalizeBudgetCategory(row.Category), category, StringComparison.OrdinalIgnoreCase))
                .Sum(row => Math.Abs(row.Amount));
            var sixMonthAverage = sixMonthTotal / 6m;
            // For the current month the spending is projected linearly to month end. For example,
            // 300 spent after 10 of 30 days gives a pace of 900. A past month's pace equals its
            // actual, and a future month's pace is zero.
            var pace = elapsedDays == 0 ? 0m : currentMonthSelected ? monthActual / elapsedDays * daysInSelectedMonth : monthActual;

            StoredBudgetMonthRow? stored = null;
            var legacy = false;
            // A row saved for this exact month wins. A legacy row is used only under the legacy
            // baseline, and the line is then flagged so it can be shown as inherited.
            if (exactRowsByCategory.TryGetValue(category, out var exact))
            {
                stored = exact;
            }
            else if (usesLegacyBaseline && legacyRows.TryGetValue(category, out var inherited))
            {
                stored = inherited;
                legacy = true;
            }

            // Without a saved or legacy row, the line has a zero target, no rollover, empty notes
            // and the category's default group.
            lines.Add(new MonthlyBudgetLine
            {
                Category = category,
                Group = stored?.Group ?? DefaultBudgetGroup(category),
                Target = stored?.Target ?? 0m,
                Rollover = stored?.Rollover ?? false,
                Notes = stored?.Notes ?? "",
                CarryIn = carryByCategory.GetValueOrDefault(category, 0m),
                Actual = monthActual,
                Pace = pace,
                SixMoAvg = sixMonthAverage,
                IsLegacyBaseline = legacy
            });
        }

        // Lines sort by the position of their group in BudgetGroups, with unknown groups last, and
        // then by category name.
        lines = lines
            .OrderBy(line => BudgetGroupOrder(line.Group))
            .ThenBy(line => line.Category, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // FormIndex is assigned after sorting so that form positions follow the displayed order.
        for (var index = 0; index < lines.Count; index++)
            lines[index].FormIndex = index;

        return new MonthlyBudgetPlan
        {
            Month = selectedMonth,
            AsOf = cutoff,
            HasExplicitPlan = exactRowsByCategory.Count > 0,
            UsesLegacyBaseline = usesLegacyBaseline,
            IsCurrentMonth = currentMonthSelected,
            IsFutureMonth = futureMonth,
            Lines = lines
        };
    }

    public BudgetMutationResult SaveMonthlyBudgetPlan(DateTime month, IEnumerable<MonthlyBudgetInput> inputs)
    {
        // Requests scoped to a partner cannot change the household plan.
        if (IsRequestScopedToPartner)
        {
            return BudgetMutationResult.Failed("Partner view is read-only for the household budget plan.");
        }

        var selectedMonth = MonthStart(month);
        var inputList = inputs.ToList();
        if (inputList.Count == 0)
        {
            return BudgetMutationResult.Failed("No budget rows were submitted.");
        }

        // The plan is built only to learn the valid categories and their canonical spelling for
        // this month.
        var plan = BuildMonthlyBudgetPlan(selectedMonth);
        var availableCategories = plan.Lines.ToDictionary(line => line.Category, line => line.Category, StringComparer.OrdinalIgnoreCase);
        var normalized = new List<StoredBudgetMonthRow>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var input in inputList)
        {
            var category = NormalizeBudgetCategory(input.Category);
            // An unknown category rejects the whole submission. A known one is stored with the
            // plan's spelling rather than the submitted casing.
            if (!availableCategories.TryGetValue(category, out var canonical))
            {
                return BudgetMutationResult.Failed($"{category} is not an available spending category. Refresh and try again.");
            }

            // A category submitted twice, in any casing, fails the whole save.
            if (!seen.Add(canonical))
            {
                return BudgetMutationResult.Failed($"{canonical} appeared more than once. Nothing was saved.");
            }

            if (input.Target < 0m || input.Target > 1_000_000_000m)
            {
                return BudgetMutationResult.Failed($"{canonical} needs a target between $0 and $1,000,000,000.");
            }

            // The group must match an entry in BudgetGroups, ignoring case and surrounding spaces.
            // The list's own spelling is stored.
            var group = BudgetGroups.FirstOrDefault(candidate => string.Equals(candidate, input.Group?.Trim(), StringComparison.OrdinalIgnoreCase));
            if (group is null)
            {
                return BudgetMutationResult.Failed($"{canonical} has an unknown budget group. Refresh and try again.");
            }

            var notes = (input.Notes ?? "").Trim();
            if (notes.Length > 240)
            {
                return BudgetMutationResult.Failed($"{canonical} has a plan note longer than 240 characters. Nothing was saved.");
            }

            // Targets are rounded to cents, with midpoints away from zero, so 12.345 is stored as
            // 12.35.
            normalized.Add(new StoredBudgetMonthRow
            {
                Month = selectedMonth,
                Category = canonical,
                Group = group,
                Target = decimal.Round(input.Target, 2, MidpointRounding.AwayFromZero),
                Rollover = input.Rollover,
                Notes = notes
            });
        }

        // Saved rows are reloaded inside the lock so that the check and the write see the same
        // file contents.
        return WithDataWriteLock(() =>
        {
            var current = LoadStoredBudgetMonthRows();
            // Any saved row for this month that is absent from the submission aborts the save.
            var submittedMissingSavedCategory = current.FirstOrDefault(row => row.Month == selectedMonth && !seen.Contains(row.Category));
            if (submittedMissingSavedCategory is not null)
            {
                // The form should always contain every available category for the
                // month. If a stale form omitted a saved row, fail rather than
                // dropping it silently.
                return BudgetMutationResult.Failed($"{submittedMissingSavedCategory.Category} was missing from the submitted month. Refresh and try again; nothing was saved.");
            }

            // Rows for other months are kept as they are, while the selected month is replaced
            // wholesale by the validated rows.
            var preserved = current.Where(row => row.Month != selectedMonth).ToList();
            var merged = preserved.Concat(normalized).ToList();
            WriteStoredBudgetMonthRows(merged);

            // The message counts only rows with a positive target, while the returned count covers
            // every saved row.
            var withTarget = normalized.Count(row => row.Target > 0m);
            return BudgetMutationResult.Succeeded(
                $"Saved {selectedMonth:MMMM yyyy}: {withTarget:N0} categor{(withTarget == 1 ? "y has" : "ies have")} a target.",
                normalized.Count);
        });
    }

    public BudgetMutationResult CopyMonthlyBudgetPlan(DateTime sourceMonth, DateTime targetMonth, bool replaceExisting = false)
    {
        if (IsRequestScopedToPartner)
        {
            return BudgetMutationResult.Failed("Partner view is read-only for the household budget plan.");
        }

        var source = MonthStart(sourceMonth);
        var target = MonthStart(targetMonth);
        // Source and target are compared as month starts, so two dates in the same month count as
        // the same month.
        if (source == target)
        {
            return BudgetMutationResult.Failed("Pick a different source month.");
        }

        return WithDataWriteLock(() =>
        {
            var current = LoadStoredBudgetMonthRows();
            // Without replaceExisting, a single saved row in the target month blocks the copy.
            if (!replaceExisting)
            {
                var existing = current.Any(row => row.Month == target);
                if (existing)
                {
                    return BudgetMutationResult.Failed($"{target:MMMM yyyy} already has a saved plan. Confirm replacement before copying over it.");
                }
            }

            // Only saved month-specific rows are copied; legacy baseline rows are never copied.
            var copied = current
                .Where(row => row.Month == source)
                .Select(row => new StoredBudgetMonthRow
                {
                    Month = target,
                    Category = row.Category,
                    Group = row.Group,
                    Target = row.Target,
                    Rollover = row.Rollover,
                    Notes = row.Notes
                })
                .ToList();

            // An empty source month fails before anything is written, so an existing target plan
            // is not wiped.
            if (copied.Count == 0)
            {
                return BudgetMutationResult.Failed($"{source:MMMM yyyy} has no saved month-specific plan to copy.");
            }

            // Any existing target-month rows are replaced by the copied rows.
            var merged = current.Where(row => row.Month != target).Concat(copied).ToList();
            WriteStoredBudgetMonthRows(merged);
            return BudgetMutationResult.Succeeded($"Copied {copied.Count:N0} budget categor{(copied.Count == 1 ? "y" : "ies")} from {source:MMMM yyyy} into {target:MMMM yyyy}.", copied.Count);
        });
    }

    /// <summary>
    /// This builds the full plan for the month, including loading all transactions, just to test
    /// whether any line has a positive target.
    /// </summary>
    public bool HasAnyBudgetTargets(DateTime? month = null)
        => BuildMonthlyBudgetPlan(month ?? DateTime.Today).Lines.Any(line => line.Target > 0m);

    /// <summary>
    /// The asOf date is passed as both the month and "today", so its month is always treated as the
    /// current month. Actuals then run through asOf and pace is projected from its day.
    /// </summary>
    public List<BudgetStatus> ComputeBudgetStatuses(DateTime? asOf = null, string? partnerShortName = null)
    {
        var cutoff = (asOf ?? DateTime.Today).Date;
        var plan = BuildMonthlyBudgetPlan(cutoff, cutoff, partnerShortName);
        // The list is ordered by overspend amount first, then by projected overspend, then by
        // name. Lines neither over budget nor on pace to overspend sort by name alone.
        return plan.Lines
            .Where(line => line.IsTracked)
            .Select(line => new BudgetStatus
            {
                Category = line.Category,
                Group = line.Group,
                BaseTarget = line.Target,
                CarryIn = line.CarryIn,
                MonthlyTarget = line.Available,
                MtdSpend = line.Actual,
                MtdPace = line.Pace,
                SixMoAvg = line.SixMoAvg,
                DaysIntoMonth = plan.IsFutureMonth ? 0 : plan.AsOf.Day,
                DaysInMonth = DateTime.DaysInMonth(plan.Month.Year, plan.Month.Month)
            })
            .OrderByDescending(status => status.IsOverBudget ? status.MtdSpend - status.MonthlyTarget : 0m)
            .ThenByDescending(status => status.IsOnPaceToOverspend ? status.MtdPace - status.MonthlyTarget : 0m)
            .ThenBy(status => status.Category, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// A later row for the same category replaces an earlier one, and negative targets are clamped
    /// to zero. These rows carry no month and no rollover.
    /// </summary>
    private Dictionary<string, StoredBudgetMonthRow> LoadLegacyBudgetRows()
    {
        var rows = new Dictionary<string, StoredBudgetMonthRow>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in ReadCsv("category-budgets.csv"))
        {
            var category = NormalizeBudgetCategory(row.GetValueOrDefault("Category", ""));
            if (category.Length == 0) continue;
            var target = ParseMoney(row.GetValueOrDefault("MonthlyBudget"));
            if (target < 0m) target = 0m;
            // A BucketOverride of "Discretionary" is mapped to "Flexible". Other values go through
            // the normal group matching.
            var groupOverride = row.GetValueOrDefault("BucketOverride", "").Trim();
            rows[category] = new StoredBudgetMonthRow
            {
                Category = category,
                Group = NormalizeLegacyBudgetGroup(groupOverride, category),
                Target = target,
                Notes = row.GetValueOrDefault("Notes", "").Trim()
            };
        }
        return rows;
    }

    private List<StoredBudgetMonthRow> LoadStoredBudgetMonthRows()
    {
        // A missing file simply means that no month has a saved plan.
        if (!DataFileExists(BudgetMonthsFile)) return [];

        var rows = new Dictionary<string, StoredBudgetMonthRow>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in ReadCsv(BudgetMonthsFile))
        {
            // Rows whose Month is not in year-month form are skipped.
            if (!DateTime.TryParseExact(row.GetValueOrDefault("Month", "").Trim(), "yyyy-MM", CultureInfo.InvariantCulture, DateTimeStyles.None, out var month))
            {
                continue;
            }

            var category = NormalizeBudgetCategory(row.GetValueOrDefault("Category", ""));
            if (category.Length == 0) continue;
            var target = ParseMoney(row.GetValueOrDefault("Target"));
            // Out-of-range targets cause the row to be skipped entirely rather than clamped,
            // unlike legacy rows.
            if (target < 0m || target > 1_000_000_000m) continue;

            // Later rows with the same month and normalized category overwrite earlier ones.
            var key = BudgetMonthKey(month, category);
            rows[key] = new StoredBudgetMonthRow
            {
                Month = MonthStart(month),
                Category = category,
                Group = NormalizeBudgetGroup(row.GetValueOrDefault("Group", ""), category),
                Target = target,
                Rollover = bool.TryParse(row.GetValueOrDefault("Rollover", ""), out var rollover) && rollover,
                Notes = row.GetValueOrDefault("Notes", "").Trim()
            };
        }
        return rows.Values.ToList();
    }

    /// <summary>
    /// The whole file is rewritten, with rows sorted by month, group order and category. Targets
    /// are written with two decimals and months as year-month, using invariant culture so that
    /// LoadStoredBudgetMonthRows can read them back.
    /// </summary>
    private void WriteStoredBudgetMonthRows(IEnumerable<StoredBudgetMonthRow> rows)
    {
        var payload = new StringWriter(CultureInfo.InvariantCulture);
        payload.WriteLine(BudgetMonthsHeader);
        foreach (var row in rows
            .OrderBy(row => row.Month)
            .ThenBy(row => BudgetGroupOrder(row.Group))
            .ThenBy(row => row.Category, StringComparer.OrdinalIgnoreCase))
        {
            WriteCsvRow(payload,
                row.Month.ToString("yyyy-MM", CultureInfo.InvariantCulture),
                row.Category,
                row.Group,
                row.Target.ToString("0.00", CultureInfo.InvariantCulture),
                row.Rollover ? "true" : "false",
                row.Notes);
        }
        WriteDataText(BudgetMonthsFile, payload.ToString());
    }

    private static Dictionary<string, decimal> BuildBudgetActuals(IEnumerable<Transaction> transactions, DateTime through)
    {
        var actuals = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        // Every month up to the cutoff is summed, not just the selected month, so earlier months'
        // actuals are available for carry-in and for ActualFor.
        foreach (var row in transactions.Where(row => row.Date.Date <= through.Date))
        {
            var key = BudgetMonthKey(row.Date, row.Category);
            // Spending is stored as a positive absolute amount per month and category key.
            actuals[key] = actuals.GetValueOrDefault(key) + Math.Abs(row.Amount);
        }
        return actuals;
    }

    /// <summary>
    /// Walks each category's saved rows from oldest to newest, up to the selected month. Carry-in
    /// is the previous target plus its own carry-in minus its actual spending, but only when the
    /// previous row is the month immediately before and had rollover on. For example, a target of
    /// 200 with 150 spent carries 50. A following 200 target with 260 spent then carries 200 + 50 −
    /// 260 = −10. A gap month resets carry to zero, and only categories saved for the selected
    /// month get an entry.
    /// </summary>
    private static Dictionary<string, decimal> ComputeCarryInto(
        DateTime selectedMonth,
        IEnumerable<StoredBudgetMonthRow> storedRows,
        IReadOnlyDictionary<string, decimal> actuals)
    {
        var carries = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        foreach (var rowsByCategory in storedRows
            .Where(row => row.Month <= selectedMonth)
            .GroupBy(row => row.Category, StringComparer.OrdinalIgnoreCase))
        {
            StoredBudgetMonthRow? previous = null;
            decimal previousCarry = 0m;
            foreach (var row in rowsByCategory.OrderBy(row => row.Month))
            {
                var carryIn = previous is not null
                    && row.Month == previous.Month.AddMonths(1)
                    && previous.Rollover
                        ? previous.Target + previousCarry - ActualFor(actuals, previous.Month, previous.Category)
                        : 0m;

                if (row.Month == selectedMonth) carries[row.Category] = carryIn;
                previous = row;
                previousCarry = carryIn;
            }
        }
        return carries;
    }

    /// <summary>
    /// A month and category with no spending gives zero.
    /// </summary>
    private static decimal ActualFor(IReadOnlyDictionary<string, decimal> actuals, DateTime month, string category)
        => actuals.GetValueOrDefault(BudgetMonthKey(month, category), 0m);

    /// <summary>
    /// The unit-separator character keeps the month and category apart in one string key, and the
    /// category is normalized so that lookups match however it was spelled.
    /// </summary>
    private static string BudgetMonthKey(DateTime month, string category)
        => $"{month:yyyy-MM}\u001F{NormalizeBudgetCategory(category)}";

    /// <summary>
    /// Trims the name and normalizes spacing around every colon. For example, "Food:Groceries" and
    /// "Food  :  Groceries" both become "Food: Groceries".
    /// </summary>
    internal static string NormalizeBudgetCategory(string? category)
        => Regex.Replace((category ?? "").Trim(), @"\s*:\s*", ": ");

    /// <summary>
    /// A category counts as income if it is a configured income category or starts with either
    /// fixed income prefix, ignoring case.
    /// </summary>
    private static bool IsBudgetIncomeCategory(string? category, IReadOnlySet<string> incomeCategories)
    {
        var normalized = NormalizeBudgetCategory(category);
        return incomeCategories.Contains(normalized)
            || normalized.StartsWith("Personal Income", StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith("Business Income", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Drops the day and the time of day, so any date within a month maps to the same key.
    /// </summary>
    private static DateTime MonthStart(DateTime value) => new(value.Year, value.Month, 1);

    private static string NormalizeLegacyBudgetGroup(string? group, string category)
        => string.Equals(group, "Discretionary", StringComparison.OrdinalIgnoreCase)
            ? "Flexible"
            : NormalizeBudgetGroup(group, category);

    /// <summary>
    /// A blank or unrecognized group falls back to the category's default group.
    /// </summary>
    private static string NormalizeBudgetGroup(string? group, string category)
        => BudgetGroups.FirstOrDefault(candidate => string.Equals(candidate, group?.Trim(), StringComparison.OrdinalIgnoreCase))
            ?? DefaultBudgetGroup(category);

    private static int BudgetGroupOrder(string? group)
    {
        // Groups not found in BudgetGroups get an order just past the last known group, so they
        // sort after every known group.
        var index = Array.FindIndex(BudgetGroups, candidate => string.Equals(candidate, group, StringComparison.OrdinalIgnoreCase));
        return index < 0 ? BudgetGroups.Length : index;
    }
}
