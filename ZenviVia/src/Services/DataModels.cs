namespace ZenviVia.Services;

public class AccountBalance
{
    public int BalanceId { get; set; }
    public int AccountId { get; set; }
    public DateTime AsOfDate { get; set; }
    public decimal Balance { get; set; }
    /// <summary>Vested value if an investment account. Null for non-investment accounts.</summary>
    public decimal? VestedBalance { get; set; }
    /// <summary>Outstanding principal if a liability account. Null for non-liability accounts.</summary>
    public decimal? LoanOutstanding { get; set; }
    public string Source { get; set; } = "";
    public string Notes { get; set; } = "";
}

public class Loan
{
    public int AccountId { get; set; }
    public decimal OriginalPrincipal { get; set; }
    public decimal Apr { get; set; }
    public DateTime? OriginationDate { get; set; }
    public DateTime? MaturityDate { get; set; }
    public decimal MonthlyPayment { get; set; }
    public decimal? EscrowMonthly { get; set; }
    public DateTime? NextPaymentDate { get; set; }
    public string LoanType { get; set; } = "";
    public string Collateral { get; set; } = "";
    public string Notes { get; set; } = "";
}

public class AmortizationRow
{
    public DateTime Date { get; set; }
    public decimal Payment { get; set; }
    public decimal Principal { get; set; }
    public decimal Interest { get; set; }
    public decimal Balance { get; set; }
    public bool IsBalloon { get; set; }
}

public class LedgerTransaction
{
    public int TransactionId { get; set; }
    public DateTime Date { get; set; }
    public int AccountId { get; set; }
    public decimal Amount { get; set; }                  // signed refined amount
    public int? CategoryId { get; set; }
    public bool ExcludedFromBudget { get; set; }
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public bool? ReportExclusionOverride { get; set; }
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? SourceRowIdentity { get; set; }
    // joined columns for display
    public string AccountName { get; set; } = "";
    public string Description { get; set; } = "";
    public string Payee { get; set; } = "";
    public string Subcategory { get; set; } = "";
    public string Tags { get; set; } = "";
    public string TransferGroupId { get; set; } = "";
    public string Source { get; set; } = "";
    public string Notes { get; set; } = "";
    public string CategorySource { get; set; } = "";
}

public class Category
{
    public int CategoryId { get; set; }
    public string Name { get; set; } = "";
    public int? ParentCategoryId { get; set; }
    public bool IsIncome { get; set; }
    public string Color { get; set; } = "";
    public string Icon { get; set; } = "";
    public string Notes { get; set; } = "";
}

public class SetupCompletionStatus
{
    public int RequiredDone { get; set; }
    public int RequiredTotal { get; set; }
    /// <summary>
    /// With no required steps the status reads 100% and complete, so an empty checklist never
    /// blocks. Example: 2 of 3 done gives Math.Round(66.67) = 67.
    /// </summary>
    public int PercentComplete => RequiredTotal == 0 ? 100 : (int)Math.Round(100.0 * RequiredDone / RequiredTotal);
    /// <summary>
    /// Uses &gt;= rather than == so extra finished steps still count as complete instead of
    /// flipping back.
    /// </summary>
    public bool IsComplete => RequiredDone >= RequiredTotal;
    public string? NextStepLink { get; set; }
    public string? NextStepLabel { get; set; }
}

public class Holding
{
    public int HoldingId { get; set; }
    public int AccountId { get; set; }
    public string Symbol { get; set; } = "";
    public string Name { get; set; } = "";
    public decimal Quantity { get; set; }
    public decimal CostBasisTotal { get; set; }
    public DateTime AsOfDate { get; set; }
    public string Notes { get; set; } = "";
    public string AssetClass { get; set; } = "";

    // Populated by queries that join security_prices
    public decimal CurrentPrice { get; set; }
    public DateTime? PriceAsOf { get; set; }

    /// <summary>
    /// Rounded to cents on each holding, so group and grand totals add up the rounded values. An
    /// unpriced holding has CurrentPrice 0 and therefore contributes 0.
    /// </summary>
    public decimal MarketValue => Math.Round(Quantity * CurrentPrice, 2);
    public List<HoldingLot> Lots { get; set; } = [];

    // True when any child lot carries an unconfirmed basis, so the holding is
    // unconfirmed whenever any child is. Not serialized when false.
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public bool IsBasisUnconfirmed => Lots.Any(l => l.IsBasisUnconfirmed);

    // Unrealized gain/loss is defined ONLY when basis is confirmed. Null otherwise.
    public decimal? UnrealizedGainLoss =>
        IsBasisUnconfirmed ? null : MarketValue - CostBasisTotal;

    /// <summary>
    /// A zero cost basis yields 0% instead of dividing by zero. Example: value 150 on basis 100
    /// gives 50.00.
    /// </summary>
    public decimal? UnrealizedGainLossPct => IsBasisUnconfirmed
        ? null
        : (CostBasisTotal == 0 ? 0 : Math.Round((MarketValue - CostBasisTotal) / CostBasisTotal * 100, 2));

    /// <summary>Average cost per share (null when unconfirmed).</summary>
    public decimal? AvgCostPerShare =>
        IsBasisUnconfirmed ? null : (Quantity == 0 ? 0 : Math.Round(CostBasisTotal / Quantity, 4));

    public bool HasPrice => CurrentPrice > 0;

    /// <summary>True when this holding has more than one purchase lot.</summary>
    public bool HasMultipleLots => Lots.Count > 1;

    // Which source provided the current price: "" (no price), "manual", etc.
    public string PriceSource { get; set; } = "";
}

public class HoldingLot
{
    public int LotId { get; set; }
    public int HoldingId { get; set; }
    public decimal Quantity { get; set; }
    public decimal CostBasisTotal { get; set; }
    public DateTime PurchaseDate { get; set; }
    public string Notes { get; set; } = "";

    // `IsBasisUnconfirmed` is lot basis truth only. `IsAllocationUnconfirmed` is a separate
    // lot-structure truth. `NeedsBasisConfirmation` is true when EITHER is true.
    //
    // JsonIgnore is WhenWritingDefault (not Always) on purpose: when the
    // flag is false the field is omitted entirely; when true it serializes.
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public bool IsBasisUnconfirmed => DataService.IsLotBasisUnconfirmed(Notes);
    /// <summary>
    /// Omitted from the JSON when false, just like IsBasisUnconfirmed, so readers must treat a
    /// missing field as false.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public bool IsAllocationUnconfirmed => DataService.IsLotAllocationUnconfirmed(Notes);
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public bool NeedsBasisConfirmation => IsBasisUnconfirmed || IsAllocationUnconfirmed;
    /// <summary>
    /// Null whenever either the basis or the lot allocation is unconfirmed, which is stricter than
    /// Holding, whose flag only checks lot basis. A quantity of zero gives 0 instead of throwing.
    /// </summary>
    public decimal? AvgCostPerShare =>
        NeedsBasisConfirmation ? null : (Quantity == 0 ? 0 : Math.Round(CostBasisTotal / Quantity, 4));

    /// <summary>
    /// Whole days this lot has been held: today minus PurchaseDate, never
    /// negative.
    /// </summary>
    public int DaysHeld => Math.Max(0, (int)(DateTime.Today - PurchaseDate).TotalDays);

    /// <summary>
    /// True when this lot has passed the one-calendar-year mark (short-term /
    /// long-term line): tax-holding-period only, not value-controlling.
    /// </summary>
    public bool IsLongTerm => IsLongTermAsOf(DateTime.Today);

    /// <summary>
    /// IsLongTerm with an explicit "as of" date, for when the caller has its
    /// own clock.
    /// </summary>
    public bool IsLongTermAsOf(DateTime asOf)
    {
        // Today vs PurchaseDate + 1 calendar year (do not use 365 days —
        // leap years would silently misclassify the boundary).
        var today = asOf.Date;
        var started = PurchaseDate.Date;
        // AddYears keeps the calendar day, and a Feb 29 purchase maps to Feb 28 of the next year.
        // Because the comparison is strict, a lot bought 2023-03-10 is still "ST" on 2024-03-10
        // and becomes "LT" on 2024-03-11.
        var longTermStart = started.AddYears(1);
        // Both sides are truncated to Date so the time of day never moves a lot across the
        // boundary.
        return today > longTermStart;
    }

    /// <summary>"ST" or "LT" — tax-holding-period mark only.</summary>
    public string TermLabel => IsLongTerm ? "LT" : "ST";

    /// <summary>Current market price per share (0 if no price).</summary>
    public decimal CurrentPrice { get; set; }
    /// <summary>Market value = Quantity × CurrentPrice.</summary>
    public decimal MarketValue => Math.Round(Quantity * CurrentPrice, 2);
    public decimal? UnrealizedGainLoss =>
        NeedsBasisConfirmation ? null : MarketValue - CostBasisTotal;
    public decimal? UnrealizedGainLossPct =>
        NeedsBasisConfirmation ? null : (CostBasisTotal == 0 ? 0 : Math.Round((MarketValue - CostBasisTotal) / CostBasisTotal * 100, 2));
}

public class SecurityPrice
{
    public string Symbol { get; set; } = "";
    /// <summary>"manual" means a user typed this price; any other value comes from an external feed.</summary>
    public string Source { get; set; } = "manual";
    public decimal Price { get; set; }
    public DateTime LastUpdated { get; set; }
}

public class HoldingsAccountGroup
{
    public Account Account { get; set; } = new();
    public List<Holding> Holdings { get; set; } = [];
    public decimal TotalMarketValue => Holdings.Sum(h => h.MarketValue);
    /// <summary>
    /// The cost basis of unpriced holdings is still summed here, so a missing price pulls
    /// TotalUnrealized down. HasMissingPrices flags that case.
    /// </summary>
    public decimal TotalCostBasis => Holdings.Sum(h => h.CostBasisTotal);

    // True when any holding in this account carries an unconfirmed basis. Account totals
    // are the sum of holdings, so they must flip to unconfirmed together. Not serialized
    // when false.
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public bool IsBasisUnconfirmed => Holdings.Any(h => h.IsBasisUnconfirmed);

    // Null on an unconfirmed basis, mirroring Holding.UnrealizedGainLoss, so the
    // account-level "gain/loss" can never overreport a confirmed figure while a holding
    // is estimated.
    public decimal? TotalUnrealized => IsBasisUnconfirmed ? null : TotalMarketValue - TotalCostBasis;
    public decimal? TotalUnrealizedPct => IsBasisUnconfirmed
        ? null
        : (TotalCostBasis == 0 ? 0 : Math.Round((TotalMarketValue - TotalCostBasis) / TotalCostBasis * 100, 2));
    public bool HasMissingPrices => Holdings.Any(h => !h.HasPrice);
}

public class HoldingsSummary
{
    public List<HoldingsAccountGroup> Groups { get; set; } = [];
    public List<SecurityPrice> Prices { get; set; } = [];
    public decimal GrandTotalMarketValue => Groups.Sum(g => g.TotalMarketValue);
    public decimal GrandTotalCostBasis => Groups.Sum(g => g.TotalCostBasis);

    // True when any account group (and therefore any holding beneath it) carries an
    // unconfirmed basis. Not serialized when false.
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public bool IsBasisUnconfirmed => Groups.Any(g => g.IsBasisUnconfirmed);

    // Null on an unconfirmed basis, mirroring Holding/HoldingsAccountGroup, so the grand
    // total can never overreport a confirmed figure.
    public decimal? GrandTotalUnrealized => IsBasisUnconfirmed ? null : GrandTotalMarketValue - GrandTotalCostBasis;
    public decimal? GrandTotalUnrealizedPct => IsBasisUnconfirmed
        ? null
        : (GrandTotalCostBasis == 0 ? 0 : Math.Round((GrandTotalMarketValue - GrandTotalCostBasis) / GrandTotalCostBasis * 100, 2));

    /// <summary>Symbols with at least one holding that has no current price on file.</summary>
    public IEnumerable<string> SymbolsMissingPrices =>
        Groups.SelectMany(g => g.Holdings).Where(h => !h.HasPrice).Select(h => h.Symbol).Distinct(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Market value of priced holdings grouped by AssetClass, sorted descending.
    /// Holdings with no AssetClass on file go into an "Other" bucket so that
    /// PercentOfTotal still adds up to 100%.
    /// </summary>
    public List<AllocationSlice> AllocationByClass
    {
        get
        {
            // Unpriced holdings are dropped before taking the total, so percentages cover priced
            // value only. When nothing is priced, or the priced total is 0, the result is an empty
            // list rather than a division by zero.
            var allHoldings = Groups.SelectMany(g => g.Holdings).Where(h => h.HasPrice).ToList();
            var total = allHoldings.Sum(h => h.MarketValue);
            if (total == 0) return [];
            return allHoldings
                .GroupBy(h => string.IsNullOrWhiteSpace(h.AssetClass) ? "Other" : h.AssetClass, StringComparer.OrdinalIgnoreCase)
                .Select(g => new AllocationSlice
                {
                    AssetClass = g.Key,
                    MarketValue = g.Sum(h => h.MarketValue),
                    PercentOfTotal = Math.Round(g.Sum(h => h.MarketValue) / total * 100, 2),
                    HoldingCount = g.Count()
                })
                .OrderByDescending(s => s.MarketValue)
                .ToList();
        }
    }
}

public class AllocationSlice
{
    public string AssetClass { get; set; } = "";
    public decimal MarketValue { get; set; }
    /// <summary>Percentage of the entire portfolio (0–100), rounded to 2 decimal places.</summary>
    public decimal PercentOfTotal { get; set; }
    public int HoldingCount { get; set; }
}

/// <summary>
/// One durable fact whose direction tells its movement: an unresolved amount/count
/// grew (unfavorable), shrank (favorable), or stayed mixed/flat. A signal whose prior
/// value was not saved has Available = false and never counts either way.
/// </summary>
public sealed class MomentumSignal
{
    public string Key { get; init; } = "";            // stable trail key
    public string Fact { get; init; } = "";           // plain fact
    public bool Available { get; init; }             // false = prior unknown, not manufactured
    public int Direction { get; init; }              // >0 favorable, <0 unfavorable, 0 mixed/flat
    public decimal? Amount { get; init; }            // present when a single money number moved
    public bool IsFavorable => Available && Direction > 0;
    public bool IsUnfavorable => Available && Direction < 0;
    /// <summary>
    /// A signal counts only when its prior value is known and it moved. A flat or mixed signal
    /// (Direction 0) and an unavailable one are both left out of tallies.
    /// </summary>
    public bool Counts => Available && Direction != 0;
}

/// <summary>
/// Current register plus the signals it was read from.
/// </summary>
public sealed class MomentumRead
{
    public MomentumRegister Register { get; init; }
    /// <summary>
    /// Any register other than GettingStarted counts as a trajectory, even when the only signals behind
    /// it are unavailable.
    /// </summary>
    public bool HasTrajectory => Register != MomentumRegister.GettingStarted;
    public string Headline { get; init; } = "";
    public IReadOnlyList<MomentumSignal> Signals { get; init; } = Array.Empty<MomentumSignal>();
}

public sealed class MoneyStateCloseDraft
{
    public DateTime CloseDate { get; init; } = DateTime.Today;
    /// <summary>
    /// Both defaults are taken from the local clock when the object is built, unless init supplies
    /// values.
    /// </summary>
    public DateTime ArchivedAtLocal { get; init; } = DateTime.Now;
    public string PeriodLabel { get; init; } = "";
    public string DecisionMode { get; init; } = "Skipped";
    public string DecisionNote { get; init; } = "";
    public string CloseNote { get; init; } = "";
    public string CloseMark { get; init; } = "";
    public string LocalFileText { get; init; } = "";
    public string LastImportText { get; init; } = "";
    public int SnapshotCount { get; init; }
}

public class MonthlyChangeReport
{
    public DateTime AsOf { get; set; }
    public string ThisSpanLabel { get; set; } = "";
    public string PriorSpanLabel { get; set; } = "";
    public decimal IncomeThis { get; set; }
    public decimal IncomePrior { get; set; }
    public decimal SpendThis { get; set; }
    public decimal SpendPrior { get; set; }
    /// <summary>
    /// Both deltas are current minus prior, so positive spend is unfavorable while positive income
    /// is favorable.
    /// </summary>
    public decimal SpendDelta => SpendThis - SpendPrior;   // positive = spent more
    public decimal IncomeDelta => IncomeThis - IncomePrior; // positive = earned more
    public decimal NetWorthMove { get; set; }               // close - prior close (equal comparison only)
    public bool HasBalanceHistory { get; set; }             // false = genuinely no prior snapshots
    public bool HasComparableBalanceHistory { get; set; }   // false = a nearest-date prior would compare unlike days
    public DateTime? PriorBalanceAsOf { get; set; }
    public bool HasFlowHistory { get; set; }                // false = no transactions exist before the prior window
    public List<CategoryMover> Movers { get; set; } = [];
    public List<AccountDelta> AccountMoves { get; set; } = [];
}

public class CategoryMover
{
    public string Category { get; set; } = "";
    public decimal This { get; set; }
    public decimal Prior { get; set; }
    public decimal Delta => This - Prior;
}
