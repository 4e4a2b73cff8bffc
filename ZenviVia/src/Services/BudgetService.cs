/*
 * Defines the shapes for category budgets: a per-category status with derived remaining, percent
 * and overspend flags, a monthly plan whose totals are summed from its lines, input and stored
 * rows carrying category, group, notes, target and rollover, and a success-or-failure result for
 * changes. Derived members are recomputed on every read, so they follow the current property
 * values.
 */
using System.Linq;

namespace ZenviVia.Services;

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

    /// <summary>
    /// Goes negative once spend passes the target; target 200 and spend 250 give -50.
    /// </summary>
    public decimal RemainingBudget => MonthlyTarget - MtdSpend;

    /// <summary>
    /// A zero or negative target yields 0 instead of dividing by zero; target 400 and spend 100
    /// give 25.
    /// </summary>
    public decimal PercentUsed => MonthlyTarget > decimal.Zero
        ? MtdSpend / MonthlyTarget * 100m
        : decimal.Zero;

    /// <summary>
    /// A negative carry-in alone still makes the category tracked, because carry-in is only tested
    /// for being non-zero.
    /// </summary>
    public bool IsTracked => BaseTarget > decimal.Zero || CarryIn != decimal.Zero || MonthlyTarget > decimal.Zero;

    /// <summary>
    /// Untracked categories are never reported over budget, whatever they spent.
    /// </summary>
    public bool IsOverBudget => IsTracked && MtdSpend > MonthlyTarget;

    /// <summary>
    /// Excludes categories already over, so a status raises at most one of the two warnings.
    /// </summary>
    public bool IsOnPaceToOverspend => MonthlyTarget > decimal.Zero && MtdPace > MonthlyTarget && !IsOverBudget;
}

public sealed class MonthlyBudgetPlan
{
    public DateTime Month { get; init; }
    public DateTime AsOf { get; init; }
    public bool HasExplicitPlan { get; init; }
    public bool UsesLegacyBaseline { get; init; }
    public bool IsCurrentMonth { get; init; }
    public bool IsFutureMonth { get; init; }
    public List<MonthlyBudgetLine> Lines { get; init; } = new();

    /// <summary>
    /// Lines with no positive target and zero carry-in are left out of every total below and
    /// counted in UnplannedActual instead.
    /// </summary>
    public IEnumerable<MonthlyBudgetLine> TrackedLines => Lines.Where(line => line.IsTracked);

    public decimal TotalTarget => TrackedLines.Sum(line => line.Target);
    public decimal TotalCarryIn => TrackedLines.Sum(line => line.CarryIn);
    public decimal TotalAvailable => TrackedLines.Sum(line => line.Available);
    public decimal TotalActual => TrackedLines.Sum(line => line.Actual);
    public decimal TotalRemaining => TotalAvailable - TotalActual;

    public decimal UnplannedActual => Lines
        .Where(line => !line.IsTracked)
        .Sum(line => line.Actual);

    /// <summary>
    /// Counts lines with a positive target only, so a line tracked just through carry-in is not
    /// counted.
    /// </summary>
    public int TargetCount => Lines.Count(line => line.Target > decimal.Zero);
}

public sealed class MonthlyBudgetLine
{
    public int FormIndex { get; set; }
    public string Category { get; init; } = "";
    public string Group { get; init; } = "Other";
    public string Notes { get; init; } = "";
    public decimal Target { get; init; }
    public bool Rollover { get; init; }
    public decimal CarryIn { get; init; }
    public decimal Actual { get; init; }
    public decimal Pace { get; init; }
    public decimal SixMoAvg { get; init; }
    public bool IsLegacyBaseline { get; init; }

    /// <summary>
    /// Target 300 with carry-in -50 leaves 250 available.
    /// </summary>
    public decimal Available => Target + CarryIn;
    public decimal Remaining => Available - Actual;
    public bool IsTracked => Target > decimal.Zero || CarryIn != decimal.Zero;
    /// <summary>
    /// Compares spending with target plus carry-in, not with the target alone.
    /// </summary>
    public bool IsOver => IsTracked && Actual > Available;
}

public sealed class MonthlyBudgetInput
{
    public string Category { get; set; } = "";
    public string Group { get; set; } = "Other";
    public string Notes { get; set; } = "";
    public decimal Target { get; set; }
    public bool Rollover { get; set; }
}

public sealed class BudgetMutationResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = "";
    public int AffectedCount { get; init; }

    public static BudgetMutationResult Failed(string message)
        => new() { Message = message };

    public static BudgetMutationResult Succeeded(string message, int affectedCount)
        => new() { Success = true, Message = message, AffectedCount = affectedCount };
}

internal sealed class StoredBudgetMonthRow
{
    public DateTime Month { get; init; }
    public string Category { get; init; } = "";
    public string Group { get; init; } = "Other";
    public string Notes { get; init; } = "";
    public decimal Target { get; init; }
    public bool Rollover { get; init; }
}
