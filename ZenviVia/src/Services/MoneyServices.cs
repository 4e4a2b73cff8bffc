/*
 * Result shapes for the money views: credit-card totals with per-card closure state, monthly
 * cash-flow buckets, a cash-after-expenses plan with upcoming obligations and debt targets, and
 * account totals. Most values are assigned by the code that fills these objects. The computed
 * properties derive subtotals, floors and shortfalls from those assigned values, so they reflect
 * whatever was set last. CashAfterExpensesPlan passes its income, expenses, debt shortfall,
 * reserve and obligation floor to MonthlyPlanAmounts.From for the shared monthly allocation.
 */
using System.Text.Json.Serialization;
using ZenviVia.Core;

namespace ZenviVia.Services;

public class CreditCardSummary
{
    public List<Dictionary<string, string>> Cards { get; set; } = new();
    public decimal TotalBalance { get; set; }
    public decimal TotalCreditLimit { get; set; }
    public decimal UtilizationPct { get; set; }
    public int UrgentCount { get; set; }
    public int AttentionCount { get; set; }
    /// <summary>
    /// Keyed by the row dictionaries themselves, so lookups match by reference, not by contents. A
    /// row missing from the map gets the default CardClosureState.
    /// </summary>
    public Dictionary<Dictionary<string, string>, CardClosureState> ClosureByCard { get; } = new();
    public CardClosureState ClosureFor(Dictionary<string, string> row) =>
        ClosureByCard.GetValueOrDefault(row);
    public bool HasClosedCards => ClosureByCard.Values.Contains(CardClosureState.Closed);
    // Unavailable ≠ 0 percent: without an open limit or with an ambiguous closed-card match
    // utilization must never render as a blank or reassuring number.
    public bool UtilizationAvailable => TotalCreditLimit > 0
        && !ClosureByCard.Values.Contains(CardClosureState.Unresolved);
    /// <summary>
    /// Picks the ambiguous-match text whenever any card is Unresolved, and the missing-limit text
    /// otherwise. It does not check UtilizationAvailable itself.
    /// </summary>
    public string UtilizationNote =>
        ClosureByCard.Values.Contains(CardClosureState.Unresolved)
            ? "Utilization unavailable — a closed account has an ambiguous card match. Review its identity on Accounts and Credit Cards. All outstanding card debt is still counted."
            : "Utilization unavailable — no open credit limit is recorded. All outstanding card debt is still counted.";
}

public class CashFlowSummary
{
    public List<Dictionary<string, string>> Rows { get; set; } = new();
    public decimal MonthlyIncome { get; set; }
    public decimal MonthlyFixedBills { get; set; }
    public decimal MonthlyMortgages { get; set; }
    public decimal MonthlyUtilities { get; set; }
    public decimal MonthlyFamilySupport { get; set; }
    public decimal MonthlySubscriptions { get; set; }
    public decimal MonthlyPeriodic { get; set; }
    public decimal MonthlyDebtService { get; set; }
    public decimal MonthlyVariable { get; set; }
    public decimal MonthlyNet { get; set; }
    public decimal MonthlyBusinessOwnedIncome { get; set; }
    public int BusinessOwnedIncomeRows { get; set; }
    public decimal MonthlyBusinessOwnedOutflows { get; set; }
    public int BusinessOwnedOutflowRows { get; set; }
    /// <summary>
    /// This is the part of fixed bills that is not mortgages, utilities, family support or
    /// subscriptions. For example, fixed 3000 with 1500, 300, 200 and 100 leaves 900.
    /// </summary>
    public decimal MonthlyOtherBills => MonthlyFixedBills - MonthlyMortgages - MonthlyUtilities - MonthlyFamilySupport - MonthlySubscriptions;
    /// <summary>
    /// Sums only the top-level buckets. Mortgages, utilities, family support and subscriptions are
    /// treated as parts of MonthlyFixedBills, as MonthlyOtherBills shows, so they are not added
    /// again.
    /// </summary>
    public decimal MonthlyTotalExpenses => MonthlyFixedBills + MonthlyPeriodic + MonthlyDebtService + MonthlyVariable;
}

public class CashAfterExpensesPlan
{
    public decimal MonthlyIncome { get; set; }
    public decimal MonthlyExpenses { get; set; }
    public decimal CashLeftAfterExpenses { get; set; }
    public decimal ReserveAmount { get; set; }
    public decimal ObligationFloorAmount { get; set; }
    public decimal AvailableForExtraDebtPaydown { get; set; }

    /// <summary>
    /// The shared monthly allocation kernel: reserve and debt leftover may spend only
    /// income left after non-debt expenses and within remaining income.
    /// </summary>
    public MonthlyPlanAmounts MonthlyAllocation => MonthlyPlanAmounts.From(
        MonthlyIncome, MonthlyExpenses, DebtMinimumShortfall, ReserveAmount, ObligationFloorAmount);
    public decimal MonthlyVariableEstimate { get; set; }
    public decimal PlannedDebtMinimums { get; set; }
    public DateTime? NextIncomeDate { get; set; }
    public bool FloorHorizonIsEstimated { get; set; }
    /// <summary>
    /// The floor is the larger of the two. Reserve 2000 with an obligation floor of 3500 gives
    /// 3500, and FloorIsObligationDriven is then true.
    /// </summary>
    public decimal FloorAmount => Math.Max(ReserveAmount, ObligationFloorAmount);
    public bool FloorIsObligationDriven => ObligationFloorAmount > ReserveAmount;
    public bool HasUpcomingObligations => UpcomingObligations.Count > 0;
    public List<UpcomingObligation> UpcomingObligations { get; set; } = new();
    public List<DebtPaydownTarget> DebtTargets { get; set; } = new();
    public bool HasTrackedDebt => DebtTargets.Count > 0;
    public decimal TrackedDebtBalance => DebtTargets.Sum(d => d.Balance);
    /// <summary>
    /// Negative minimums count as zero, so they cannot offset other debts' minimums.
    /// </summary>
    public decimal TrackedDebtMinimums => DebtTargets.Sum(d => Math.Max(0, d.MinimumPayment));
    /// <summary>
    /// This is the part of the tracked minimums the plan does not already budget, and it is never
    /// negative. Tracked 800 against planned 650 gives 150, and planned 900 gives 0.
    /// </summary>
    public decimal DebtMinimumShortfall => Math.Max(0, TrackedDebtMinimums - PlannedDebtMinimums);
    /// <summary>
    /// A shortfall of exactly 1 or less does not count as underbudgeting.
    /// </summary>
    public bool PlanUnderbudgetsDebt => DebtMinimumShortfall > 1m;
}

public class UpcomingObligation
{
    public string Item { get; set; } = "";
    public string Category { get; set; } = "";
    public decimal Amount { get; set; }
    public string Owner { get; set; } = "";
    public DateTime DueDate { get; set; }
    public DateTime? PaymentWindowEnd { get; set; }
    public string PaymentWindow { get; set; } = "";
    public string Frequency { get; set; } = "";
    public string Notes { get; set; } = "";
    public decimal MonthlySetAside { get; set; }
    public decimal SetAsideToDate { get; set; }
    /// <summary>
    /// Never negative: 1200 due with 800 set aside gives 400, and a set-aside above the amount
    /// gives 0.
    /// </summary>
    public decimal GapToCover => Math.Max(0m, Amount - SetAsideToDate);
    /// <summary>
    /// When a payment window end is present, the timing shows the month and year plus the window
    /// text; otherwise it shows only the due month and day.
    /// </summary>
    public string TimingDescription => PaymentWindowEnd.HasValue
        ? $"{DueDate:MMM yyyy} payment window · {PaymentWindow}"
        : $"due {DueDate:MMM d}";
}

public class DebtPaydownTarget
{
    public string Name { get; set; } = "";
    public string Kind { get; set; } = "";
    public decimal Balance { get; set; }
    public decimal MinimumPayment { get; set; }
    public decimal PrincipalMinimumPayment { get; set; }
    public decimal EscrowMinimumPayment { get; set; }
    public string Detail { get; set; } = "";
    public string Href { get; set; } = "";
    public IReadOnlyList<string> ProvenanceSourceFiles { get; set; } = Array.Empty<string>();
    public string ProvenanceSourceDescription { get; set; } = "";
    public IReadOnlyList<string> PaymentLabels { get; set; } = Array.Empty<string>();
    public IReadOnlyList<string> PrincipalPaymentLabels { get; set; } = Array.Empty<string>();
    public IReadOnlyList<string> EscrowPaymentLabels { get; set; } = Array.Empty<string>();
}

public class AccountsSummary
{
    public List<Dictionary<string, string>> Rows { get; set; } = new();
    public decimal LiquidTotal { get; set; }
    public decimal RestrictedLiquidTotal { get; set; }
    /// <summary>Spendable liquid cash after restricted/committed balances.</summary>
    public decimal LiquidReservesTotal => LiquidTotal - RestrictedLiquidTotal;
    public decimal RetirementTotal { get; set; }
    public decimal RealEstateTotal { get; set; }
    public decimal LoanTotal { get; set; }
}
