/*
 * Runs what-if variants of a retirement plan: alternative primary claim ages, combined retirement
 * and claim strategies, spending levels and savings levels. Every runner first requires a Social
 * Security estimate. It then gives each scenario its own Clone of the base inputs, overrides only
 * the lever fields, and reruns both the deterministic projection and a Monte Carlo with the same
 * seed, 42. The strategy runner and the shared lever builder also attach tax-valley and ACA
 * figures. Scenarios are appended to the returned set in input order, and specs that are rejected
 * are skipped without a placeholder.
 */
namespace ZenviVia.FinanceCore;

public static class ClaimAndStrategyScenarios
{
    /// <summary>
    /// Produces one scenario per distinct allowed claim age, reporting the benefit, the simple
    /// lifetime total, the plan outcome and the survivor figures for that age.
    /// </summary>
    public static ClaimScenarioSet RunClaimScenarios(RetirementInputs baseInputs, int[] primaryClaimAges,
        IReadOnlyDictionary<int, decimal> rsuByYear, int currentYear)
    {
        // Claim math is benefit-driven, but the comparison is only meaningful if the
        // inputs it starts from are clean.
        SocialSecurityInputValidation.RequireEstimate(baseInputs);

        // An FRA silently assumed on a malformed birthdate is a benefit quoted for a
        // claiming history nobody entered.
        SocialSecurityMath.FraFor(baseInputs.PrimaryBirthDate);

        // The headline FRA benefit is the entered monthly estimate rounded to cents, independent
        // of any scenario.
        var set = new ClaimScenarioSet { PrimaryFraBenefit = Math.Round(baseInputs.PrimarySsMonthly, 2) };
        // When the primary's claim age cannot change, only the base claim age is run. Otherwise
        // the requested ages are run with the base age appended, so the base plan is included
        // unless AllowsPrimary rejects it.
        var candidates = RetirementClaimOptions.CanChangePrimary(baseInputs)
            ? primaryClaimAges.Append(baseInputs.PrimarySsClaimAge)
            : new[] { baseInputs.PrimarySsClaimAge };

        // Distinct drops the duplicate when the base age is also in the requested list. Ages that
        // AllowsPrimary rejects are dropped silently, so the set can come back empty.
        foreach (var age in candidates.Distinct().Where(age => RetirementClaimOptions.AllowsPrimary(baseInputs, age)))
        {
            var c = baseInputs.Clone();
            // Only the claim age differs from the base plan, so any change in success or depletion
            // comes from the claim choice.
            c.PrimarySsClaimAge = age;
            var proj = RetirementProjectionEngine.ProjectRetirement(c, rsuByYear, currentYear);
            var mc = RetirementProjectionEngine.RunMonteCarlo(c, rsuByYear, currentYear, seed: 42);
            // The benefit is resolved from the clone, so it reflects this scenario's claim age.
            var monthly = SocialSecurityMath.ResolveOwnBenefitValidated(c, spouse: false);
            // Counts the years inclusively, from the later of the claim age and the current age up
            // to the death age. Claim 67, current 60, death 90 gives 24. At current age 70 it
            // gives 21. It is floored at zero when death comes first.
            int yearsCollected = Math.Max(0, baseInputs.PrimaryDeathAge - Math.Max(age, baseInputs.PrimaryCurrentAge) + 1);
            // This is a plain product with no growth or discounting. For example, 2,000 a month
            // for 24 years gives 576,000.
            decimal lifetime = monthly * 12m * yearsCollected;
            var survivorOutlook = SocialSecurityMath.ComputeSpousalSurvivor(c);
            decimal survivorMonthly = survivorOutlook.SpouseSurvivorBenefit;
            // After the primary's death the spouse is credited with the larger of their own
            // benefit and the survivor benefit.
            decimal postDeathEffective = Math.Max(survivorOutlook.SpouseOwnBenefit, survivorMonthly);
            // For a single filer both survivor figures are zeroed, whatever ComputeSpousalSurvivor
            // returned.
            if (baseInputs.IsSingle) { survivorMonthly = 0; postDeathEffective = 0; }
            set.Scenarios.Add(new ClaimScenario
            {
                ClaimAge = age,
                MonthlyBenefit = monthly,
                LifetimeSsReal = lifetime,
                YearsCollected = yearsCollected,
                SuccessProbability = mc.SuccessProbability,
                MedianFinalBalance = mc.Percentiles.LastOrDefault()?.P50 ?? 0m,
                AgeFundsDeplete = proj.AgeFundsDeplete,
                YearFundsDeplete = proj.YearFundsDeplete,
                SpouseSurvivorBenefit = survivorMonthly,
                SpouseEffectivePostPrimaryDeath = postDeathEffective,
            });
        }
        return set;
    }

    /// <summary>Each tuple: label, primary retire age, spouse retire age (ignored for single), primary claim age.</summary>
    public static StrategyScenarioSet RunStrategyScenarios(RetirementInputs baseInputs,
        IReadOnlyDictionary<int, decimal> rsuByYear, int currentYear,
        (string Label, int PrimaryRetire, int SpouseRetire, int PrimaryClaim)[] specs)
    {
        // Validation runs for both people before any spec, including the spouse's birthdate.
        SocialSecurityInputValidation.RequireEstimate(baseInputs);
        // These property reads are discarded; only their getters run.
        _ = baseInputs.PrimarySsMonthly;
        _ = baseInputs.SpouseSsMonthly;
        SocialSecurityMath.FraFor(baseInputs.PrimaryBirthDate);
        SocialSecurityMath.FraFor(baseInputs.SpouseBirthDate);
        var set = new StrategyScenarioSet();
        foreach (var spec in specs)
        {
            // A tuple that cannot be run is not a neutral midpoint: this recommendation
            // engine asks whether the choice helped or hurt, so synthesizing ages
            // would turn missing birthdays into an evidence-backed strategy statement.
            if (!RetirementClaimOptions.AllowsPrimary(baseInputs, spec.PrimaryClaim)) continue;
            // A spec is skipped when its claim age, the primary's retirement age or, for couples
            // only, the spouse's retirement age is not allowed. For single filers the spouse age
            // is never checked.
            if (!RetirementClaimOptions.AllowsRetirement(
                    baseInputs.PrimaryCurrentAge, baseInputs.PrimaryRetirementAge, spec.PrimaryRetire)) continue;
            if (!baseInputs.IsSingle && !RetirementClaimOptions.AllowsRetirement(
                    baseInputs.SpouseCurrentAge, baseInputs.SpouseRetirementAge, spec.SpouseRetire)) continue;
            // The spouse retirement age is written even for single filers, and it is reported as
            // given.
            var c = baseInputs.Clone();
            c.PrimaryRetirementAge = spec.PrimaryRetire;
            c.SpouseRetirementAge = spec.SpouseRetire;
            c.PrimarySsClaimAge = spec.PrimaryClaim;
            var proj = RetirementProjectionEngine.ProjectRetirement(c, rsuByYear, currentYear);
            var mc = RetirementProjectionEngine.RunMonteCarlo(c, rsuByYear, currentYear, seed: 42);
            // Milestones surface visibly so the strategy card explains WHY the plan
            // survives (or doesn't): the portfolio at the start of retirement and at
            // the claim.
            decimal AtAge(int age) => mc.Percentiles.FirstOrDefault(p => p.PrimaryAge == age)?.P50 ?? 0m;
            // Benefit at the claim age this scenario actually uses — not the caller
            // base plan's age.
            var monthly = SocialSecurityMath.ResolveOwnBenefitValidated(c, spouse: false);
            var survivorOutlook = SocialSecurityMath.ComputeSpousalSurvivor(c);
            decimal survivorMonthly = survivorOutlook.SpouseSurvivorBenefit;
            decimal postDeathEffective = Math.Max(survivorOutlook.SpouseOwnBenefit, survivorMonthly);
            if (baseInputs.IsSingle) { survivorMonthly = 0; postDeathEffective = 0; }
            // Tax-valley and ACA figures are computed on the modified clone, so they follow this
            // spec's retirement ages.
            var valley = TaxValleyMath.ComputeTaxValley(c);
            var acaResult = AcaMath.ComputeAca(c);
            // SameAsBasePlan compares the spouse age only for couples. BridgeYears counts the
            // years from retirement, or from the current age if that is later, until the claim.
            // Retire 62, claim 67, current 55 gives 5; at current age 64 it gives 3. The milestone
            // medians fall back to 0 when no percentile row exists for that age, and the matching
            // Available flags separate that case from a real zero balance.
            set.Scenarios.Add(new StrategyScenario
            {
                Label = spec.Label,
                PrimaryRetireAge = spec.PrimaryRetire,
                SpouseRetireAge = spec.SpouseRetire,
                PrimaryClaimAge = spec.PrimaryClaim,
                SameAsBasePlan = spec.PrimaryRetire == baseInputs.PrimaryRetirementAge
                                 && spec.PrimaryClaim == baseInputs.PrimarySsClaimAge
                                 && (baseInputs.IsSingle || spec.SpouseRetire == baseInputs.SpouseRetirementAge),
                BridgeYears = Math.Max(0, spec.PrimaryClaim - Math.Max(spec.PrimaryRetire, baseInputs.PrimaryCurrentAge)),
                PrimaryMonthly = monthly,
                SuccessProbability = mc.SuccessProbability,
                MedianFinalBalance = mc.Percentiles.LastOrDefault()?.P50 ?? 0m,
                AgeFundsDeplete = proj.AgeFundsDeplete,
                YearFundsDeplete = proj.YearFundsDeplete,
                MedianBalanceAtRetire = AtAge(spec.PrimaryRetire),
                RetirementBalanceAvailable = mc.Percentiles.Any(p => p.PrimaryAge == spec.PrimaryRetire),
                MedianBalanceAtClaim = AtAge(spec.PrimaryClaim),
                ClaimBalanceAvailable = mc.Percentiles.Any(p => p.PrimaryAge == spec.PrimaryClaim),
                SpouseSurvivorBenefit = survivorMonthly,
                SpouseEffectivePostPrimaryDeath = postDeathEffective,
                ValleyYears = valley.ValleyYearsCount,
                LowBracketYears = valley.LowBracketYears,
                Cumulative12Headroom = valley.CumulativeHeadroom12,
                Cumulative22Headroom = valley.CumulativeHeadroom22,
                AcaYearsCount = acaResult.Years.Count,
                AcaTotalOutOfPocket = acaResult.TotalOutOfPocket,
                AcaTotalSubsidy = acaResult.TotalSubsidy,
                AcaUnestimatedYears = acaResult.UnestimatedYears,
                AcaCliffYears = acaResult.Years.Count(y => y.OverCliff),
            });
        }
        return set;
    }

    /// <summary>
    /// Spending experiment: the SAME plan re-run under different annual spending.
    /// Each tuple: label, annual spending in today's dollars.
    /// </summary>
    public static StrategyScenarioSet RunSpendingScenarios(RetirementInputs baseInputs,
        IReadOnlyDictionary<int, decimal> rsuByYear, int currentYear,
        (string Label, decimal AnnualSpending)[] specs)
    {
        // Only the estimate is required here. There are no birthdate or age-permission checks, so
        // every spec produces a scenario.
        SocialSecurityInputValidation.RequireEstimate(baseInputs);
        var set = new StrategyScenarioSet();
        foreach (var spec in specs)
        {
            var c = baseInputs.Clone();
            // Only spending changes, so the retirement and claim ages stay as in the base plan.
            c.AnnualSpendingToday = spec.AnnualSpending;
            set.Scenarios.Add(BuildLeverScenario(spec.Label, c, rsuByYear, currentYear));
        }
        return set;
    }

    /// <summary>
    /// Savings experiment: the SAME plan re-run under a different annual 401(k)
    /// contribution. Each tuple: label, primary annual contribution, spouse annual
    /// contribution.
    /// </summary>
    public static StrategyScenarioSet RunSavingsScenarios(RetirementInputs baseInputs,
        IReadOnlyDictionary<int, decimal> rsuByYear, int currentYear,
        (string Label, decimal PrimaryAnnualContribution, decimal SpouseAnnualContribution)[] specs)
    {
        // As with spending, every spec produces a scenario, with no permission filtering.
        SocialSecurityInputValidation.RequireEstimate(baseInputs);
        var set = new StrategyScenarioSet();
        foreach (var spec in specs)
        {
            var c = baseInputs.Clone();
            // Both contributions are overwritten, so a spec meant for one person must still carry
            // the other person's value.
            c.PrimaryAnnualContribution = spec.PrimaryAnnualContribution;
            c.SpouseAnnualContribution = spec.SpouseAnnualContribution;
            set.Scenarios.Add(BuildLeverScenario(spec.Label, c, rsuByYear, currentYear));
        }
        return set;
    }

    // The recompute-and-assemble body shared by the experiment runners.
    private static StrategyScenario BuildLeverScenario(string label, RetirementInputs mod,
        IReadOnlyDictionary<int, decimal> rsuByYear, int currentYear)
    {
        // The ages come from the modified inputs, so the bridge years and milestone lookups use
        // the plan's own retirement and claim ages.
        var proj = RetirementProjectionEngine.ProjectRetirement(mod, rsuByYear, currentYear);
        var mc = RetirementProjectionEngine.RunMonteCarlo(mod, rsuByYear, currentYear, seed: 42);
        // Returns the median of the first percentile row whose primary age matches, or 0 when none
        // does.
        decimal AtAge(int age) => mc.Percentiles.FirstOrDefault(p => p.PrimaryAge == age)?.P50 ?? 0m;
        var valley = TaxValleyMath.ComputeTaxValley(mod);
        var acaResult = AcaMath.ComputeAca(mod);
        // PrimaryMonthly, SameAsBasePlan and the survivor fields are not set here, so they keep
        // StrategyScenario's default values.
        return new StrategyScenario
        {
            Label = label,
            PrimaryRetireAge = mod.PrimaryRetirementAge,
            SpouseRetireAge = mod.SpouseRetirementAge,
            PrimaryClaimAge = mod.PrimarySsClaimAge,
            BridgeYears = Math.Max(0, mod.PrimarySsClaimAge - Math.Max(mod.PrimaryRetirementAge, mod.PrimaryCurrentAge)),
            SuccessProbability = mc.SuccessProbability,
            MedianFinalBalance = mc.Percentiles.LastOrDefault()?.P50 ?? 0m,
            AgeFundsDeplete = proj.AgeFundsDeplete,
            YearFundsDeplete = proj.YearFundsDeplete,
            MedianBalanceAtRetire = AtAge(mod.PrimaryRetirementAge),
            RetirementBalanceAvailable = mc.Percentiles.Any(p => p.PrimaryAge == mod.PrimaryRetirementAge),
            MedianBalanceAtClaim = AtAge(mod.PrimarySsClaimAge),
            ClaimBalanceAvailable = mc.Percentiles.Any(p => p.PrimaryAge == mod.PrimarySsClaimAge),
            ValleyYears = valley.ValleyYearsCount,
            LowBracketYears = valley.LowBracketYears,
            Cumulative12Headroom = valley.CumulativeHeadroom12,
            Cumulative22Headroom = valley.CumulativeHeadroom22,
            AcaYearsCount = acaResult.Years.Count,
            AcaTotalOutOfPocket = acaResult.TotalOutOfPocket,
            AcaTotalSubsidy = acaResult.TotalSubsidy,
            AcaUnestimatedYears = acaResult.UnestimatedYears,
            AcaCliffYears = acaResult.Years.Count(y => y.OverCliff),
        };
    }
}
