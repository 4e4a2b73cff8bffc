using System.Collections.Generic;

namespace ZenviVia.FinanceCore;

/// <summary>
/// One resolved claim-age scenario for the PRIMARY earner under a fixed one-earner plan.
/// </summary>
public class ClaimScenario
{
    /// <summary>The claim age this scenario uses for the primary (1st) earner.</summary>
    public int ClaimAge { get; set; }
    /// <summary>
    /// This group of result fields is set from outside this file; only the field names and types
    /// are shown here.
    /// </summary>
    public decimal MonthlyBenefit { get; set; }
    public decimal LifetimeSsReal { get; set; }
    public int YearsCollected { get; set; }
    public decimal SuccessProbability { get; set; }
    public decimal MedianFinalBalance { get; set; }
    public int? AgeFundsDeplete { get; set; }
    public int? YearFundsDeplete { get; set; }
    /// <summary>The household's own spouse-survivor benefit if the PRIMARY earner dies,
    /// given this exact claim age.</summary>
    public decimal SpouseSurvivorBenefit { get; set; }
    /// <summary>The surviving spouse's effective benefit after the PRIMARY earner's death.</summary>
    public decimal SpouseEffectivePostPrimaryDeath { get; set; }
}

/// <summary>
/// Set of claim-age scenarios for one assumption set over the fixed one-earner plan.
/// <see cref="PrimaryFraBenefit"/> is the PRIMARY earner's monthly benefit at their FRA.
/// </summary>
public class ClaimScenarioSet
{
    public List<ClaimScenario> Scenarios { get; set; } = new();
    public decimal PrimaryFraBenefit { get; set; }
}

/// <summary>
/// One retirement-age / claim-age strategy scenario with its bridge and tax-aware results.
/// </summary>
public class StrategyScenario
{
    /// <summary>
    /// Label defaults to an empty string rather than null.
    /// </summary>
    public string Label { get; set; } = "";
    public int PrimaryRetireAge { get; set; }
    public int SpouseRetireAge { get; set; }
    public int PrimaryClaimAge { get; set; }
    public bool SameAsBasePlan { get; set; }
    public int BridgeYears { get; set; }
    public decimal PrimaryMonthly { get; set; }
    public decimal SuccessProbability { get; set; }
    public decimal MedianFinalBalance { get; set; }
    public int? AgeFundsDeplete { get; set; }
    public int? YearFundsDeplete { get; set; }
    /// <summary>
    /// True only when the retirement year falls inside the projection window. False
    /// means <see cref="MedianBalanceAtRetire"/> does not hold the retirement-date balance.
    /// </summary>
    public bool RetirementBalanceAvailable { get; set; }
    /// <summary>
    /// True only when the primary's claim age falls inside the projection window. Same
    /// caveat as above for <see cref="MedianBalanceAtClaim"/> when this is false.
    /// </summary>
    public bool ClaimBalanceAvailable { get; set; }
    /// <summary>
    /// True only when BOTH balances were captured.
    /// </summary>
    public bool BridgeBalancesAvailable => RetirementBalanceAvailable && ClaimBalanceAvailable;
    public decimal MedianBalanceAtRetire { get; set; }
    public decimal MedianBalanceAtClaim { get; set; }
    /// <summary>
    /// Positive when the median balance fell between retirement and the claim age. It is meaningful
    /// only when BridgeBalancesAvailable is true; otherwise one or both sides hold defaults.
    /// </summary>
    public decimal BridgeDrawdown => MedianBalanceAtRetire - MedianBalanceAtClaim;
    /// <summary>The household's own spouse-survivor benefit if the PRIMARY earner dies,
    /// given this scenario's exact claim age.</summary>
    public decimal SpouseSurvivorBenefit { get; set; }
    public decimal SpouseEffectivePostPrimaryDeath { get; set; }
    // Tax-aware bridge extras (Strategy Lab).
    public int ValleyYears { get; set; }
    /// <summary>
    /// The tax-aware fields below are plain values and are not checked against each other here.
    /// </summary>
    public int LowBracketYears { get; set; }
    public decimal Cumulative12Headroom { get; set; }
    public decimal Cumulative22Headroom { get; set; }
    public int AcaYearsCount { get; set; }
    public decimal AcaTotalOutOfPocket { get; set; }
    public decimal AcaTotalSubsidy { get; set; }
    public int AcaUnestimatedYears { get; set; }
    public int AcaCliffYears { get; set; }
}

/// <summary>
/// Scenarios starts empty rather than null, so callers can enumerate it without a null check.
/// </summary>
public class StrategyScenarioSet
{
    public List<StrategyScenario> Scenarios { get; set; } = new();
}
