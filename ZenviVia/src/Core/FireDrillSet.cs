/*
 * Models a cash-runway drill. FireDrillSet holds monthly income, expenses, uncovered debt minimums
 * and the liquid cushion, and derives monthly planned out, runway months and labels formatted as
 * currency in the current culture. Runway is modeled only when both a cash-flow plan and a liquid
 * cushion are present. Scenarios carry per-scenario results as FireDrillFact values, each
 * formatted as money, signed money or months. Receipts list the label, source and detail behind
 * the inputs.
 */
using ZenviVia.Services;

namespace ZenviVia.Core;

public sealed class FireDrillSet
{
    public const string RunwayBasisLabel = "Runway basis";

    /// <summary>Plain-English name for what runway counts as out each month.</summary>
    public const string RunwayBasisPlannedOut =
        "Bills & planned spending (recurring plan + uncovered tracked debt minimums)";

    /// <summary>
    /// Display name for the monthly-out basis at close.
    /// </summary>
    public const string PlannedOutAtCloseLabel = "Bills & planned spending at close";

    public DateTime AsOf { get; set; }

    public decimal MonthlyIncome { get; set; }
    public decimal MonthlyExpenses { get; set; }
    public decimal UncoveredDebtMinimums { get; set; }

    /// <summary>
    /// Each input is clamped to zero on its own. For example, expenses of 3000 and minimums of -200
    /// give 3000, not 2800.
    /// </summary>
    public decimal MonthlyPlannedOut => Math.Max(0, MonthlyExpenses) + Math.Max(0, UncoveredDebtMinimums);

    /// <summary>
    /// For example, a cushion of 12000 against 4000 planned out gives 3 months. The result is 0
    /// when modeling is off or planned out is 0, which avoids dividing by zero. A 0 can therefore
    /// mean either "no runway" or "cannot model".
    /// </summary>
    public decimal RunwayMonths => CanModel && MonthlyPlannedOut > 0 ? LiquidCushion / MonthlyPlannedOut : 0;

    public decimal ProtectedFloor { get; set; }
    public decimal LiquidCushion { get; set; }
    public int LiquidAccountCount { get; set; }
    public DateTime? OldestLiquidBalanceDate { get; set; }
    public DateTime? LatestLiquidBalanceDate { get; set; }
    public bool HasStaleLiquidBalance { get; set; }

    public bool HasCashFlowPlan { get; set; }
    public bool HasLiquidCushion { get; set; }
    public bool CanModel => HasCashFlowPlan && HasLiquidCushion;

    public List<string> MissingInputs { get; set; } = [];
    public List<FireDrillScenario> Scenarios { get; set; } = [];
    public List<FireDrillReceipt> Receipts { get; set; } = [];

    /// <summary>
    /// Gives an empty string when no inputs are missing.
    /// </summary>
    public string MissingInputsLabel => MissingInputs.Count > 0 ? string.Join(", ", MissingInputs) : "";
    public string MonthlyIncomeLabel => MonthlyIncome.ToString("C0", System.Globalization.CultureInfo.CurrentCulture);
    public string MonthlyExpensesLabel => MonthlyExpenses.ToString("C0", System.Globalization.CultureInfo.CurrentCulture);
    public string MonthlyPlannedOutLabel => MonthlyPlannedOut.ToString("C0", System.Globalization.CultureInfo.CurrentCulture);
    public string ProtectedFloorLabel => ProtectedFloor.ToString("C0", System.Globalization.CultureInfo.CurrentCulture);
    public string LiquidCushionLabel => LiquidCushion.ToString("C0", System.Globalization.CultureInfo.CurrentCulture);
    /// <summary>
    /// Shows a date range only when the oldest and latest balances fall on different calendar days.
    /// A null oldest date, or the same day, shows the latest date alone.
    /// </summary>
    public string BalanceFreshnessLabel => LatestLiquidBalanceDate is null
        ? "no liquid balance date yet"
        : OldestLiquidBalanceDate is not null && OldestLiquidBalanceDate.Value.Date != LatestLiquidBalanceDate.Value.Date
            ? $"balances {OldestLiquidBalanceDate.Value:MMM d} – {LatestLiquidBalanceDate.Value:MMM d, yyyy}"
            : $"latest liquid balance {LatestLiquidBalanceDate.Value:MMM d, yyyy}";
    /// <summary>
    /// Empty unless the stale flag is set and an oldest date is known.
    /// </summary>
    public string StaleBalanceNoticeLabel => HasStaleLiquidBalance && OldestLiquidBalanceDate is not null
        ? $"Oldest counted balance is {OldestLiquidBalanceDate.Value:MMM d, yyyy}. Good reads are capped at review until fresher balances land."
        : "";
}

public sealed class FireDrillScenario
{
    public string Key { get; set; } = string.Empty;
    public string Kicker { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Detail { get; set; } = string.Empty;
    public string Tone { get; set; } = "review";
    public string HorizonLabel { get; set; } = string.Empty;

    /// <summary>
    /// One sentence on what the "After drill" number means for this scenario.
    /// </summary>
    public string FollowThroughText { get; set; } = string.Empty;
    public decimal ShockAmount { get; set; }
    public decimal ModeledNeed { get; set; }
    public decimal AfterDrill { get; set; }
    public decimal RunwayMonths { get; set; }
    public List<FireDrillFact> Facts { get; set; } = [];
}

public sealed class FireDrillFact
{
    /// <summary>
    /// Defaults to unsigned money.
    /// </summary>
    public FireDrillFact(string label, decimal value, bool signed = false, FireDrillFactKind kind = FireDrillFactKind.Money)
    {
        Label = label;
        Value = value;
        Signed = signed;
        Kind = kind;
    }

    public string Label { get; }
    public decimal Value { get; }
    public bool Signed { get; }
    public FireDrillFactKind Kind { get; }

    /// <summary>
    /// The Months kind ignores Signed and shows at most one decimal place. For example, 3.0 shows
    /// as "3 mo" and 2.5 as "2.5 mo".
    /// </summary>
    public string ValueLabel => Kind == FireDrillFactKind.Months
        ? $"{Value:0.#} mo"
        : Signed ? SignedMoney(Value) : Value.ToString("C0", System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>
    /// The absolute value is formatted and the sign is put in front of it, so -250 becomes "-$250"
    /// in a US culture. Zero gets no sign.
    /// </summary>
    private static string SignedMoney(decimal value) =>
        (value > 0 ? "+" : value < 0 ? "-" : "") + Math.Abs(value).ToString("C0", System.Globalization.CultureInfo.CurrentCulture);
}

public sealed record FireDrillReceipt(string Label, string Source, string Detail);
