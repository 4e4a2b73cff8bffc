using System.Linq;

namespace ZenviVia.FinanceCore;

/// A named, saveable alternative plan: a set of field overrides layered on the
/// household's current retirement inputs.
public sealed class RetirementPlan
{
    /// <summary>
    /// Overrides are compared case-insensitively, matching the key lookup in
    /// RetirementPlanFields.Find.
    /// </summary>
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// Keyed by <see cref="RetirementPlanField.Key"/>.
    public Dictionary<string, decimal> Overrides { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public DateTime CreatedAtUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
}

/// <summary>
/// Catalog of the plan settings a user may override, with their allowed ranges.
/// </summary>
public static class RetirementPlanFields
{
    /// <summary>Age bounds for retirement and Social Security claiming.</summary>
    public const int MinRetirementAge = 40;
    public const int MaxRetirementAge = 80;
    /// <summary>
    /// Claiming ages are narrower than retirement ages, so a plan can retire at 55 yet still be
    /// limited to claiming between 62 and 70.
    /// </summary>
    public const int EarliestSsClaimAge = 62;
    public const int LatestSsClaimAge = 70;

    /// <summary>
    /// Upper bound for every dollar field. The lower bound is 0, so negative spending or saving is
    /// out of range.
    /// </summary>
    public const decimal MaxAnnualDollars = 10_000_000m;
    /// <summary>
    /// Returns may be negative, down to -10, while inflation's floor is 0.
    /// </summary>
    public const decimal MinReturnPct = -10m;
    public const decimal MaxReturnPct = 30m;
    public const decimal MaxInflationPct = 20m;

    /// <summary>
    /// Each field carries a key, label, unit, spouse-only flag, inclusive bounds, a getter and a
    /// setter on RetirementInputs. Age setters truncate with an int cast, so 65.7 stores 65.
    /// </summary>
    public static readonly IReadOnlyList<RetirementPlanField> All =
    [
        // Ages.
        new("PrimaryRetirementAge", "Retirement age", RetirementPlanFieldUnit.Age, false,
            MinRetirementAge, MaxRetirementAge, i => i.PrimaryRetirementAge, (i, v) => i.PrimaryRetirementAge = (int)v),
        new("SpouseRetirementAge", "Spouse retirement age", RetirementPlanFieldUnit.Age, true,
            MinRetirementAge, MaxRetirementAge, i => i.SpouseRetirementAge, (i, v) => i.SpouseRetirementAge = (int)v),
        new("PrimarySsClaimAge", "Social Security claiming age", RetirementPlanFieldUnit.Age, false,
            EarliestSsClaimAge, LatestSsClaimAge, i => i.PrimarySsClaimAge, (i, v) => i.PrimarySsClaimAge = (int)v),
        new("SpouseSsClaimAge", "Spouse Social Security claiming age", RetirementPlanFieldUnit.Age, true,
            EarliestSsClaimAge, LatestSsClaimAge, i => i.SpouseSsClaimAge, (i, v) => i.SpouseSsClaimAge = (int)v),

        // Dollars.
        new("AnnualSpendingTodayDollars", "Annual spending in retirement (today's $)", RetirementPlanFieldUnit.Dollars, false,
            0m, MaxAnnualDollars, i => i.AnnualSpendingToday, (i, v) => i.AnnualSpendingToday = v),
        new("PrimaryAnnualContributionDollars", "Annual retirement saving", RetirementPlanFieldUnit.Dollars, false,
            0m, MaxAnnualDollars, i => i.PrimaryAnnualContribution, (i, v) => i.PrimaryAnnualContribution = v),
        new("SpouseAnnualContributionDollars", "Spouse annual retirement saving", RetirementPlanFieldUnit.Dollars, true,
            0m, MaxAnnualDollars, i => i.SpouseAnnualContribution, (i, v) => i.SpouseAnnualContribution = v),

        // Percentages.
        new("PreRetirementReturnPct", "Return before retirement", RetirementPlanFieldUnit.Pct, false,
            MinReturnPct, MaxReturnPct, i => i.PreRetReturn, (i, v) => i.PreRetReturn = v),
        new("PostRetirementReturnPct", "Return in retirement", RetirementPlanFieldUnit.Pct, false,
            MinReturnPct, MaxReturnPct, i => i.PostRetReturn, (i, v) => i.PostRetReturn = v),
        new("InflationPct", "Inflation", RetirementPlanFieldUnit.Pct, false,
            0m, MaxInflationPct, i => i.Inflation, (i, v) => i.Inflation = v),
    ];

    /// <summary>
    /// Built from All, so ToDictionary throws at type initialization if two fields share a key,
    /// even one differing only by case.
    /// </summary>
    private static readonly Dictionary<string, RetirementPlanField> ByKey =
        All.ToDictionary(f => f.Key, StringComparer.OrdinalIgnoreCase);

    /// The field with the given key, or null if there's no such field.
    public static RetirementPlanField? Find(string key)
        => key is not null && ByKey.TryGetValue(key, out var f) ? f : null;

    /// Fields that actually apply to the given inputs' shape: primary-only when single.
    public static IReadOnlyList<RetirementPlanField> For(RetirementInputs inputs)
        => All.Where(f => (!f.SpouseOnly || !inputs.IsSingle)
                          && (f.Key != "PrimarySsClaimAge" || RetirementClaimOptions.CanChangePrimary(inputs))
                          && (f.Key != "SpouseSsClaimAge" || RetirementClaimOptions.CanChangeSpouse(inputs))).ToList();
}

/// One side of a plan comparison: a plan's effective inputs and its projected results.
public sealed class RetirementPlanOutcome
{
    /// <summary>
    /// Comparison results are immutable after construction, unlike RetirementPlan, which is edited
    /// in place.
    /// </summary>
    public string PlanId { get; init; } = "";
    public string Name { get; init; } = "";
    public RetirementInputs Effective { get; init; } = new RetirementInputs();
    public decimal SuccessProbability { get; init; }
    /// <summary>
    /// Null when no median is reported for entering retirement.
    /// </summary>
    public decimal? MedianEnteringRetirementDollars { get; init; }
    public int PlanEndAge { get; init; }
    public decimal MedianAtPlanEndDollars { get; init; }
    /// <summary>
    /// Depletion age and year are null when no depletion is projected.
    /// </summary>
    public int? DepletionAge { get; init; }
    public int? DepletionYear { get; init; }
    public int PrimarySsClaimAge { get; init; }
    /// <summary>
    /// Null when there is no spouse claiming age to report.
    /// </summary>
    public int? SpouseSsClaimAge { get; init; }
    /// Year-end median balances by age (age, dollars).
    public IReadOnlyList<(int Age, decimal Median)> MedianPath { get; init; } = Array.Empty<(int, decimal)>();
    /// Overrides that are saved but not applied to this plan. Empty means nothing is being held.
    public IReadOnlyList<RetirementPlanHeldOverride> HeldOverrides { get; init; } = Array.Empty<RetirementPlanHeldOverride>();
}
