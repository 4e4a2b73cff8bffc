namespace ZenviVia.FinanceCore;

/// <summary>The compared plans' outcomes, in the order the plans were given.</summary>
public sealed record RetirementPlanComparisonResult(IReadOnlyList<RetirementPlanOutcome> Outcomes);

/// <summary>
/// Lays saved plans over the household's current retirement inputs and projects each one the
/// same way, so their outcomes can stand side by side.
/// </summary>
public static class RetirementPlanComparison
{
    /// <summary>One Monte Carlo seed for every plan, so the plans differ only by their inputs.</summary>
    private const int ComparisonSeed = 42;

    /// <summary>
    /// The current inputs with the plan's overrides applied (each clamped to its field's range).
    /// Unknown keys, spouse fields of a single household, and overrides that would move an age
    /// already passed or recorded are left at the current value.
    /// </summary>
    public static RetirementInputs Apply(RetirementInputs current, IReadOnlyDictionary<string, decimal> overrides)
        => ApplyWithHeld(current, overrides, out _);

    /// <summary>The current inputs as a plan: every field that applies to them, at its current value.</summary>
    public static Dictionary<string, decimal> Snapshot(RetirementInputs current)
        => RetirementPlanFields.For(current)
            .ToDictionary(f => f.Key, f => f.Read(current), StringComparer.OrdinalIgnoreCase);

    public static CalcResult<RetirementPlanComparisonResult> Compare(
        RetirementInputs current,
        IReadOnlyList<RetirementPlan> plans,
        IReadOnlyDictionary<int, decimal> rsuByYear,
        int currentYear)
    {
        var outcomes = new List<RetirementPlanOutcome>(plans.Count);
        foreach (var plan in plans)
        {
            var effective = ApplyWithHeld(current, plan.Overrides, out var held);
            // A plan with nothing to project keeps its inputs and held overrides but no results.
            RetirementProjection? projection = null;
            MonteCarloResult? mc = null;
            if (effective.HasRetirementData)
            {
                projection = RetirementProjectionEngine.ProjectRetirement(effective, rsuByYear, currentYear);
                mc = RetirementProjectionEngine.RunMonteCarlo(effective, rsuByYear, currentYear, seed: ComparisonSeed);
            }
            int? retiredYear = HouseholdYearStatus.FirstRetiredYear(effective);
            var last = mc?.Percentiles.LastOrDefault();
            var outcome = new RetirementPlanOutcome
            {
                PlanId = plan.Id,
                Name = plan.Name,
                Effective = effective,
                SuccessProbability = mc?.SuccessProbability ?? 0m,
                MedianEnteringRetirementDollars = retiredYear is int y
                    ? mc?.Percentiles.FirstOrDefault(p => p.Year == y)?.P50
                    : null,
                PlanEndAge = last?.PrimaryAge ?? effective.PlanningAge,
                MedianAtPlanEndDollars = last?.P50 ?? 0m,
                DepletionAge = projection?.AgeFundsDeplete,
                DepletionYear = projection?.YearFundsDeplete,
                PrimarySsClaimAge = effective.PrimarySsClaimAge,
                SpouseSsClaimAge = effective.IsSingle ? null : effective.SpouseSsClaimAge,
                MedianPath = mc?.Percentiles.Select(p => (p.PrimaryAge, p.P50)).ToList() ?? new List<(int, decimal)>(),
                HeldOverrides = held,
            };
            outcomes.Add(outcome);
        }

        var confidence = RetirementConfidenceAssessor.Assess(current);
        var warnings = outcomes
            .Where(o => o.HeldOverrides.Count > 0)
            .Select(o => $"{o.Name}: {o.HeldOverrides.Count} saved setting(s) could not be applied and the current value is used instead.")
            .ToList();
        return CalcResult.Of(new RetirementPlanComparisonResult(outcomes), warnings, confidence.Level,
            confidence.Assumptions.Append("Every plan is run on the same market futures, so the differences come from the plans alone.").ToList());
    }

    private static RetirementInputs ApplyWithHeld(
        RetirementInputs current, IReadOnlyDictionary<string, decimal> overrides,
        out IReadOnlyList<RetirementPlanHeldOverride> held)
    {
        var effective = current.Clone();
        var heldList = new List<RetirementPlanHeldOverride>();
        foreach (var (key, requested) in overrides)
        {
            var field = RetirementPlanFields.Find(key);
            if (field is null || (field.SpouseOnly && current.IsSingle)) continue;
            decimal value = field.Clamp(requested);
            if (!Allows(current, field.Key, (int)value))
            {
                decimal used = field.Read(current);
                if (value != used) heldList.Add(new RetirementPlanHeldOverride(field, requested, used));
                continue;
            }
            field.Write(effective, value);
        }
        held = heldList;
        return effective;
    }

    // Ages follow the same rules as the inputs form: a claim or retirement age already passed
    // (or a benefit already received) stays at its recorded age.
    private static bool Allows(RetirementInputs i, string key, int age) => key switch
    {
        "PrimaryRetirementAge" => RetirementClaimOptions.AllowsRetirement(i.PrimaryCurrentAge, i.PrimaryRetirementAge, age),
        "SpouseRetirementAge" => RetirementClaimOptions.AllowsRetirement(i.SpouseCurrentAge, i.SpouseRetirementAge, age),
        "PrimarySsClaimAge" => RetirementClaimOptions.AllowsPrimary(i, age),
        "SpouseSsClaimAge" => RetirementClaimOptions.AllowsSpouse(i, age),
        _ => true,
    };
}
