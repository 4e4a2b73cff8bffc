namespace ZenviVia.Services;

/// <summary>
/// One budget line's draft: category, monetary budget, carry choice, and notes.
/// </summary>
public sealed class MonthlyBudgetInput
{
    /// <summary>
    /// The group defaults to "Other", matching MonthlyBudgetLine and the stored row.
    /// </summary>
    public string Group { get; set; } = "Other";

    public string Category { get; set; } = "";
    public decimal Target { get; set; }
    public bool Rollover { get; set; }
    public string Notes { get; set; } = "";
}

/// <summary>
/// Result of one monthly-budget or budget-clipboard mutation.
/// </summary>
public sealed class BudgetMutationResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = "";
    public int AffectedCount { get; init; }

    /// <summary>
    /// A failure has Success false and an AffectedCount of zero.
    /// </summary>
    public static BudgetMutationResult Failed(string message) => new() { Message = message };

    public static BudgetMutationResult Succeeded(string message, int affectedCount)
        => new() { Success = true, Message = message, AffectedCount = affectedCount };
}

/// <summary>One persisted monthly budget row.</summary>
internal sealed class StoredBudgetMonthRow
{
    /// <summary>
    /// Month presumably identifies the budget month; together with Category, it distinguishes one
    /// stored line from another in the shown code.
    /// </summary>
    public DateTime Month { get; init; }
    public string Category { get; init; } = "";
    public string Group { get; init; } = "Other";
    public decimal Target { get; init; }

    public bool Rollover { get; init; }

    public string Notes { get; init; } = "";
}
