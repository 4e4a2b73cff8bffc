namespace ZenviVia.Services;

using System.Text.Json;

using ZenviVia.Core;
using ZenviVia.FinanceCore;

/// <summary>One category row in a local budget plan view, with raw and display amounts.</summary>
public sealed record LocalBudgetCategoryView(
    string Category,
    string Group,
    string Target,
    string TargetDisplay,
    bool Rollover,
    string Notes,
    string CarryIn,
    string CarryInDisplay,
    string Actual,
    string ActualDisplay,
    string Remaining,
    string RemainingDisplay,
    bool IsTracked,
    bool IsOver);

/// <summary>A household's budget plan for one month, as shown by local budget clients.</summary>
public sealed record LocalBudgetPlanView(
    Guid HouseholdId,
    string Revision,
    string Month,
    string AsOf,
    bool HasExplicitPlan,
    bool UsesLegacyBaseline,
    bool IsCurrentMonth,
    bool IsFutureMonth,
    LocalBudgetCategoryView[] Categories,
    string UnplannedActual,
    string UnplannedActualDisplay,
    string UncategorizedActual,
    string UncategorizedActualDisplay,
    int UncategorizedCount);

/// <summary>One category in a local plan draft.</summary>
public sealed record LocalBudgetCategoryInput(string Category, string Group, string Target, bool Rollover, string Notes);
