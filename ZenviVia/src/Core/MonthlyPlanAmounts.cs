namespace ZenviVia.Core;

/// <summary>
/// One locale-independent decision for the monthly plan display path, so every
/// surface shows the same amounts at the same precision. Every decimal is
/// formatted at the display boundary only.
/// </summary>
public sealed record MonthlyPlanAmounts
{
    public decimal Income { get; init; }

    public decimal RecurringExpenses { get; init; }

    public decimal UncoveredDebtMinimums { get; init; }

    public decimal Protected { get; init; }

    public bool HasPlan { get; init; }

    /// <summary>The plan label for RoomToDirect below.</summary>
    public const string RoomLabel = "Room to direct";

    /// <summary>The plan label for the combined recurring expenses and uncovered debt minimums.</summary>
    public const string CommitmentsLabel = "Bills & planned spending";

    /// <summary>The plan label for Protected below.</summary>
    public const string ProtectedLabel = "Kept ready";

    /// <summary>Shared wording for the linked-debt transparency text on the static and interactive plan surfaces.</summary>
    public const string DebtLinkExplanation =
        "A plan item's name must match a recognized payment label for exactly one tracked debt, such as the full debt name followed by 'payment'. Shortened or ambiguous names may not link, leaving the payment in both recurring expenses and the additional minimums. Review existing entries before adding another payment; linked payments count once.";

    /// <summary>Money leaving the plan whether or not it is route-linked to an account.</summary>
    public decimal Commitments => RecurringExpenses + UncoveredDebtMinimums;

    /// <summary>
    /// May go negative when commitments exceed income; RoomToDirect and Shortfall clamp it for
    /// display.
    /// </summary>
    public decimal BeforeProtection => Income - Commitments;

    /// <summary>Everything the plan needs covered: commitments plus protection.</summary>
    public decimal Required => Commitments + Protected;

    /// <summary>How far income falls short of Required; zero without a plan.</summary>
    public decimal Shortfall => HasPlan ? Math.Max(0m, Required - Income) : 0m;

    /// <summary>Income minus every commitment and protection, clamped so a shortfall never presents as a negative plan.</summary>
    public decimal RoomToDirect => HasPlan ? Math.Max(0m, BeforeProtection - Protected) : 0m;

    /// <summary>Whole dollars when every amount is whole, more decimals only when sub-cent precision is real, so a small balance is never shown as rounded-away "$0.00."</summary>
    public string MoneyFormat => FormatFor(Income, Commitments, UncoveredDebtMinimums, Protected, RoomToDirect, Shortfall);

    /// <summary>
    /// Derives every presented amount once from the supplied base values, clamping
    /// each at zero.
    /// </summary>
    public static MonthlyPlanAmounts From(
        decimal income,
        decimal recurringExpenses,
        decimal debtMinimumShortfall,
        decimal reserve,
        decimal obligations) => new()
        {
            Income = Math.Max(0m, income),
            RecurringExpenses = Math.Max(0m, recurringExpenses),
            UncoveredDebtMinimums = Math.Max(0m, debtMinimumShortfall),
            Protected = Math.Max(0m, Math.Max(reserve, obligations)),
            HasPlan = income > 0m || recurringExpenses > 0m || obligations > 0m
        };

    /// <summary>Shared so every money value in one summary uses one precision, chosen to fit all of them.</summary>
    public static string FormatFor(params decimal[] amounts)
    {
        // Tries the fewest places first, so 12.5 and 3 share "C2" and 0.001 forces "C3". Places
        // are never 1, so cents always show as two digits.
        foreach (var places in new[] { 0, 2, 3, 4 })
        {
            if (amounts.All(amount => amount == Math.Round(amount, places)))
            {
                return "C" + places;
            }
        }

        // Reached only when some value needs more than four places; it is then rounded to cents.
        return "C2";
    }
}
