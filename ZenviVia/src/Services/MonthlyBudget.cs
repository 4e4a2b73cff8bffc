namespace ZenviVia.Services;

/// <summary>
/// Month-aware status for one budget line; every division guards a zero target.
/// </summary>
public sealed class BudgetStatus
{
    public string Category { get; set; } = "";
    public string Group { get; set; } = "";
    public decimal BaseTarget { get; set; }
    public decimal CarryIn { get; set; }
    public decimal MonthlyTarget { get; set; }
    public decimal MtdSpend { get; set; }
    public decimal MtdPace { get; set; }
    public decimal SixMoAvg { get; set; }
    public int DaysIntoMonth { get; set; }
    public int DaysInMonth { get; set; }

    public decimal RemainingBudget => MonthlyTarget - MtdSpend;
    /// <summary>
    /// Returns 0 when the target is zero or negative, so an untargeted line never divides by zero.
    /// </summary>
    public decimal PercentUsed => MonthlyTarget > 0 ? (MtdSpend / MonthlyTarget) * 100m : 0m;
    /// <summary>
    /// A line with a carry but no target still counts as tracked, including a negative carry.
    /// </summary>
    public bool IsTracked => BaseTarget > 0m || CarryIn != 0m || MonthlyTarget > 0m;
    public bool IsOverBudget => IsTracked && MtdSpend > MonthlyTarget;
    /// <summary>
    /// Only one of the warnings shows at a time: a line already over budget is not also flagged as
    /// on pace to overspend.
    /// </summary>
    public bool IsOnPaceToOverspend => MonthlyTarget > 0m && MtdPace > MonthlyTarget && !IsOverBudget;
}

/// <summary>
/// One month of budget resolved for plan review: its lines with targets and carry,
/// actual spending that month, and the honesty basis behind the six-month average.
/// </summary>
public sealed class MonthlyBudgetPlan
{
    public DateTime Month { get; init; }

    public DateTime AsOf { get; init; }

    public bool HasExplicitPlan { get; init; }

    public bool UsesLegacyBaseline { get; init; }

    public bool IsCurrentMonth { get; init; }

    public bool IsFutureMonth { get; init; }

    /// <summary>Whole months the shown averages covered.</summary>
    public int AverageMonthsCovered { get; init; }

    /// <summary>The shown averages' month-omission sentence.</summary>
    public string AverageLeavesOut { get; init; } = "";

    /// <summary>Lines the month tracks — a target or carry.</summary>
    public IEnumerable<MonthlyBudgetLine> TrackedLines => Lines.Where(line => line.IsTracked);

    public decimal TotalTarget => TrackedLines.Sum(line => line.Target);

    public decimal TotalCarryIn => TrackedLines.Sum(line => line.CarryIn);

    public decimal TotalAvailable => TrackedLines.Sum(line => line.Available);

    public decimal TotalActual => TrackedLines.Sum(line => line.Actual);

    /// <summary>
    /// Remaining is measured against what was available, which includes the carry, not against the
    /// target alone.
    /// </summary>
    public decimal TotalRemaining => TotalAvailable - TotalActual;

    /// <summary>Actual spending in real categories with no budget line beside the planned total.</summary>
    public decimal UnplannedActual => Lines
        .Where(line => !line.IsTracked && !line.IsUncategorized)
        .Sum(line => line.Actual);

    /// <summary>
    /// Actual spending in uncategorized lines beside the planned total.
    /// </summary>
    public decimal UncategorizedActual => Lines
        .Where(line => !line.IsTracked && line.IsUncategorized)
        .Sum(line => line.Actual);

    public int UncategorizedCount { get; init; }

    /// <summary>
    /// This counts positive targets across all lines. A line tracked only by its carry is left out.
    /// </summary>
    public int TargetCount => Lines.Count(line => line.Target > 0m);

    /// <summary>
    /// Latest ledger date behind the month's actuals; null for a month with none.
    /// </summary>
    public DateTime? LatestSpendingDate { get; init; }

    public bool HasLedgerRows { get; init; }

    /// <summary>True for a current or past month with ledger evidence whose actuals look stale as of <see cref="AsOf"/>.</summary>
    public bool ActualsMayBeIncomplete => !IsFutureMonth
        && (LatestSpendingDate.HasValue || HasLedgerRows)
        && MonthEndPace.IsStale(LatestSpendingDate, AsOf);

    public List<MonthlyBudgetLine> Lines { get; init; } = new();
}

/// <summary>
/// One tracked or actual-bearing line under the month's own targets and carry.
/// </summary>
public sealed class MonthlyBudgetLine
{
    public int FormIndex { get; set; }

    public string Category { get; init; } = "";
    public string Group { get; init; } = "Other";
    public decimal Target { get; init; }
    public bool Rollover { get; init; }
    public decimal CarryIn { get; init; }
    public decimal Actual { get; init; }
    public decimal Pace { get; init; }
    public decimal SixMoAvg { get; init; }
    public bool IsLegacyBaseline { get; init; }
    public string Notes { get; init; } = "";

    /// <summary>
    /// Target plus carry.
    /// </summary>
    public decimal Available => Target + CarryIn;

    /// <summary>
    /// A negative value means the line spent more than target plus carry.
    /// </summary>
    public decimal Remaining => Available - Actual;

    /// <summary>Any budget control, target or carry; false for an unplanned actual, which carries neither.</summary>
    public bool IsTracked => Target > 0m || CarryIn != 0m;

    /// <summary>A tracked line that spent more than was available.</summary>
    public bool IsOver => IsTracked && Actual > Available;

    /// <summary>Whether the line's category is the uncategorized one.</summary>
    public bool IsUncategorized => CategoryNameIdentity.IsUncategorized(Category);
}
