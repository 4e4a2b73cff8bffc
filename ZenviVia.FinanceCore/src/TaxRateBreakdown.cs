using System.Collections.Generic;

namespace ZenviVia.FinanceCore;

/// <summary>
/// One named portion of a segment's effective marginal rate, e.g. a bracket
/// slice or a Social Security tier.
/// </summary>
public readonly record struct RateComponent(
    string Label,
    decimal RatePct,
    bool Approx,
    string Basis);

/// <summary>
/// Effective marginal rate for one income segment ("the next dollar" of one
/// income type), with the components that sum to it. TotalRatePct is required: there
/// is no null marginal rate.
/// </summary>
public readonly record struct SegmentRate(
    MarginalIncomeType IncomeType,
    decimal TotalRatePct,
    IReadOnlyList<RateComponent> Components,
    bool AnyApprox,
    bool IncomeKnown,
    bool HasState);

/// <summary>
/// The next-dollar effective marginal rate by income type. Each segment carries the named
/// components that sum to its total rate.
/// </summary>
public readonly record struct NextDollarBreakdown(
    SegmentRate OrdinaryEarned,
    SegmentRate OrdinaryPassive,
    SegmentRate OrdinaryInvestment,
    SegmentRate LtcgQualifiedDividend,
    SegmentRate SelfEmployment,
    int TaxYear,
    bool StateSet);
