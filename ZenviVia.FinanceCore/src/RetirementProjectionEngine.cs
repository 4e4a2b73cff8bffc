/*
 * Projects a household's retirement savings year by year, first as one deterministic path and then
 * as Monte Carlo trials with normally distributed returns. Both projections share the same
 * per-year loop: HouseholdYearStatus sets who is alive, working and drawing down.
 * YearCashFlowsValidated turns that into contributions, income and spending, with
 * HouseholdSsMonthlyValidated supplying each party's Social Security. The net flow is applied to
 * the balance with a half-year return. The public entry points call
 * SocialSecurityInputValidation.RequireEstimate first and then use the internal Validated
 * variants, so the check runs once per call rather than once per year.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZenviVia.FinanceCore;

/// <summary>
/// Pure retirement cash-flow engine. Mirrors <c>web/util.js</c> projectRetirement.
/// No I/O.
/// </summary>
public static class RetirementProjectionEngine
{
    /// <summary>
    /// Number of Monte Carlo trials used when RunMonteCarlo gets no explicit count.
    /// </summary>
    public const int DefaultTrials = 1_000;

    /// <summary>
    /// One projection year's contributions / Social Security / spending, given a concrete
    /// SS benefit PIA for each party (0 if not yet eligible / dead). The caller resolves
    /// each party's effective benefit (own, or survivor-adjusted). Port of
    /// <c>yearCashFlows</c>.
    /// </summary>
    public static (decimal Contributions, decimal Income, decimal Spending) YearCashFlows(
        RetirementInputs i, int y, decimal primaryPia, decimal spousePia,
        decimal primaryOwn, decimal spouseOwn)
    {
        // The estimate check runs here, so inner loops can call YearCashFlowsValidated without
        // repeating it.
        SocialSecurityInputValidation.RequireEstimate(i);
        return YearCashFlowsValidated(i, y, primaryPia, spousePia, primaryOwn, spouseOwn);
    }

    internal static (decimal Contributions, decimal Income, decimal Spending) YearCashFlowsValidated(
        RetirementInputs i, int y, decimal primaryPia, decimal spousePia,
        decimal primaryOwn, decimal spouseOwn)
    {
        decimal ir = i.Inflation / 100m;
        int age1 = i.PrimaryCurrentAge + y;
        // Compound inflation factor for year y, used to grow contributions, Social Security and
        // spending from today's dollars; at 3% inflation and y = 2 it is 1.03² = 1.0609.
        decimal k = (decimal)Math.Pow(1 + (double)ir, y);
        var status = HouseholdYearStatus.For(i, y);
        bool alive1 = status.PrimaryAlive, alive2 = status.SpouseAlive;
        bool work1 = status.PrimaryWorking, work2 = status.SpouseWorking;
        bool drawing = status.DrawingDown;

        decimal contributions = 0;
        // Contributions count only for a party the status marks as working, and they grow with
        // inflation.
        if (work1) contributions += i.PrimaryAnnualContribution * k;
        if (work2) contributions += i.SpouseAnnualContribution * k;
        var ss = HouseholdSsMonthlyValidated(i, status, primaryPia, spousePia,
            primaryOwn, spouseOwn);
        decimal ss1 = ss.Primary, ss2 = ss.Spouse;
        // Monthly benefits are annualized and inflated; the pension below is added at its flat
        // monthly amount with no factor k.
        decimal income = (ss1 + ss2) * 12 * k;
        if (alive1 && age1 >= i.PrimaryPensionStartAge)
            income += i.PrimaryPensionMonthly * 12;

        decimal spending = 0;
        if (drawing)
        {
            // Spending drops to SoloSpendingRatio whenever either party is not alive, for example
            // 60,000 × 0.70 × 1.0609 = 44,557.80 with one survivor in year 2.
            decimal r = alive1 && alive2 ? 1m : i.SoloSpendingRatio / 100m;
            spending = i.AnnualSpendingToday * r * k;
        }
        return (contributions, income, spending);
    }

    /// <summary>
    /// Household Social Security benefit in one calendar year from resolved own (PIA) and
    /// spousal amounts — port of <c>householdSsMonthly</c>.
    /// </summary>
    public static (decimal Primary, decimal Spouse) HouseholdSsMonthly(
        RetirementInputs i, HouseholdYearStatus status, decimal primaryPia, decimal spousePia,
        decimal primaryOwn, decimal spouseOwn)
    {
        SocialSecurityInputValidation.RequireEstimate(i);
        return HouseholdSsMonthlyValidated(i, status, primaryPia, spousePia, primaryOwn, spouseOwn);
    }

    internal static (decimal Primary, decimal Spouse) HouseholdSsMonthlyValidated(
        RetirementInputs i, HouseholdYearStatus status, decimal primaryPia, decimal spousePia,
        decimal primaryOwn, decimal spouseOwn)
    {
        // An already-receiving party's own benefit is re-resolved from the inputs, replacing
        // whatever own amount the caller passed.
        if (i.PrimarySsAlreadyReceiving)
            primaryOwn = SocialSecurityMath.ResolveOwnBenefitValidated(i, false);
        if (!i.IsSingle && i.SpouseSsAlreadyReceiving)
            spouseOwn = SocialSecurityMath.ResolveOwnBenefitValidated(i, true);

        int age1 = status.PrimaryAge, age2 = status.SpouseAge;
        bool alive1 = status.PrimaryAlive, alive2 = status.SpouseAlive;
        bool claim1 = alive1 && age1 >= i.PrimarySsClaimAge;
        // One-earner mode: claim1 is the whole story.
        if (status.IsSingleHousehold) return (claim1 ? primaryOwn : 0m, 0m);
        bool claim2 = alive2 && age2 >= i.SpouseSsClaimAge;
        decimal fra1 = SocialSecurityMath.FraFor(i.PrimaryBirthDate);
        decimal fra2 = SocialSecurityMath.FraFor(i.SpouseBirthDate);
        decimal p1, p2;

        // While both are alive, a claimant gets the spousal-adjusted benefit only once the other
        // has also claimed; until then each gets their own amount.
        if (alive1 && alive2)
        {
            p1 = claim1
                ? (claim2 ? SocialSecurityMath.ResolveEffectiveSpousalBenefitValidated(
                    i, false, primaryOwn) : primaryOwn)
                : 0;
            p2 = claim2
                ? (claim1 ? SocialSecurityMath.ResolveEffectiveSpousalBenefitValidated(
                    i, true, spouseOwn) : spouseOwn)
                : 0;
        }
        else if (alive1)
        {
            int startS = SocialSecurityMath.SurvivorStartAge(
                i.PrimaryCurrentAge, i.PrimarySsClaimAge, i.SpouseCurrentAge, i.SpouseDeathAge);
            // The survivor benefit is computed only when the deceased spouse's PIA is positive;
            // the survivor then takes the larger of their own and the survivor amount, and only
            // after reaching their own claim age.
            decimal surv = spousePia > 0
                ? SocialSecurityMath.SurvivorBenefit(
                    SocialSecurityMath.ResolveDeceasedRecordBenefitValidated(i, true),
                    spousePia, startS, fra1)
                : 0m;
            p1 = claim1 ? Math.Max(primaryOwn, surv) : 0;
            p2 = 0;
        }
        else if (alive2)
        {
            // Mirror of the branch above, with the primary as the deceased record and the spouse's
            // FRA.
            int startS = SocialSecurityMath.SurvivorStartAge(
                i.SpouseCurrentAge, i.SpouseSsClaimAge, i.PrimaryCurrentAge, i.PrimaryDeathAge);
            decimal surv = primaryPia > 0
                ? SocialSecurityMath.SurvivorBenefit(
                    SocialSecurityMath.ResolveDeceasedRecordBenefitValidated(i, false),
                    primaryPia, startS, fra2)
                : 0m;
            p1 = 0;
            p2 = claim2 ? Math.Max(spouseOwn, surv) : 0;
        }
        else { p1 = 0; p2 = 0; }

        return (p1, p2);
    }

    /// <summary>No Monte Carlo; exact return each year.</summary>
    public static RetirementProjection ProjectRetirement(
        RetirementInputs i, IReadOnlyDictionary<int, decimal> rsuByYear, int currentYear)
        => ProjectRetirement(i, rsuByYear, currentYear, returnRatesForYear: null);

    /// <param name="returnRatesForYear">
    /// Optional per-year return rates as fractions, given the projection year and whether the
    /// household is retired: <c>Item1</c> replaces the rate applied to the balance and
    /// <c>Item2</c> the rate applied to the half-year cash-flow term.
    /// </param>
    public static RetirementProjection ProjectRetirement(
        RetirementInputs i, IReadOnlyDictionary<int, decimal> rsuByYear, int currentYear,
        System.Func<int, bool, (decimal ContributionReturn, decimal DrawdownReturn)>? returnRatesForYear)
    {
        SocialSecurityInputValidation.RequireEstimate(i);
        var proj = new RetirementProjection { Inputs = i };
        decimal preR = i.PreRetReturn / 100m;
        decimal postR = i.PostRetReturn / 100m;
        decimal ssMonthly = i.PrimarySsMonthly, ss2 = i.SpouseSsMonthly;
        SocialSecurityMath.FraFor(i.PrimaryBirthDate);
        SocialSecurityMath.FraFor(i.SpouseBirthDate);
        decimal own1 = SocialSecurityMath.ResolveOwnBenefitValidated(i, false);
        decimal own2 = SocialSecurityMath.ResolveOwnBenefitValidated(i, true);
        int horizonYears = HouseholdYearStatus.HorizonYears(i);
        decimal balance = i.ProjectionStartingBalance;
        for (int y = 0; y <= horizonYears; y++)
        {
            int age1 = i.PrimaryCurrentAge + y, age2 = i.SpouseCurrentAge + y;
            decimal k = (decimal)Math.Pow(1 + (double)(i.Inflation / 100m), y);
            var (contrib, income, spend) = YearCashFlowsValidated(
                i, y, ssMonthly, ss2, own1, own2);
            var status = HouseholdYearStatus.For(i, y);
            // RSU income is looked up by calendar year (currentYear + y) and counts only while the
            // primary is working.
            if (status.PrimaryWorking
                && rsuByYear.TryGetValue(currentYear + y, out decimal rsu)) income += rsu;
            bool both = status.HouseholdRetired;
            decimal r0 = both ? postR : preR;
            // With no override, the balance and the cash-flow term use the same regime rate.
            decimal rReal = r0;
            if (returnRatesForYear != null)
            {
                var (contributionRate, drawdownRate) = returnRatesForYear(y, both);
                r0 = contributionRate;
                rReal = drawdownRate;
            }
            // Mid-year convention: the starting balance earns a full year's return and the net
            // cash flow earns half. For example, 100,000 × 1.05 + 10,000 × 1.025 = 115,250.
            balance = balance * (1 + r0) + (contrib + income - spend) * (1 + rReal / 2);
            bool depleted = balance < 0;
            if (depleted)
            {
                // ??= keeps the first year and age of depletion; the balance is then reset to zero
                // so later years continue from empty.
                proj.YearFundsDeplete ??= y;
                // The depletion age is the primary's age for a single household, the older party's
                // age when both or neither are alive, and otherwise the survivor's age.
                proj.AgeFundsDeplete ??= status.IsSingleHousehold
                    ? age1
                    : status.BothAlive || !status.AnyAlive
                        ? Math.Max(age1, age2)
                        : status.PrimaryAlive ? age1 : age2;
                balance = 0;
            }
            proj.Years.Add(new RetirementYear
            {
                Year = y, PrimaryAge = age1, SpouseAge = age2,
                NominalBalance = balance, RealBalance = k > 0 ? balance / k : 0,
                Contributions = contrib, Income = income, Spending = spend,
                ReturnRate = r0, BothRetired = both, FundsDepleted = depleted,
            });
        }
        // Both summaries fall back to 0 when the horizon produced no years.
        proj.FinalRealBalance = proj.Years.Count > 0 ? proj.Years[^1].RealBalance : 0;
        proj.PeakRealBalance = proj.Years.Count > 0 ? proj.Years.Max(y => y.RealBalance) : 0;
        return proj;
    }

    /// <summary>
    /// Monte-Carlo success test. Annual return ~ Normal(regime mean, regime volatility),
    /// drawn per trial per year and applied in both the growth and the half-year
    /// cashflow terms from the same sample.
    /// Seeded with <c>new Random(seed)</c> (a FIXED sequence per seed); without a
    /// seed draw OS entropy (insecure statistical RNG — fine for planning
    /// percentiles; never reuse it for anything secret). Success = corpus never
    /// depleted.
    /// </summary>
    public static MonteCarloResult RunMonteCarlo(
        RetirementInputs i, IReadOnlyDictionary<int, decimal> rsuByYear, int currentYear,
        int trials = DefaultTrials, int? seed = null)
    {
        SocialSecurityInputValidation.RequireEstimate(i);
        // A given seed reproduces the same trials; this is what makes results repeatable in tests.
        var rng = seed.HasValue ? new Random(seed.Value) : new Random();
        // The engine takes returns/vol in PERCENT; convert to fractions here.
        double preMean = (double)i.PreRetReturn / 100.0, postMean = (double)i.PostRetReturn / 100.0;
        double preVol  = (double)i.ReturnVolatility / 100.0;
        // A non-positive post-retirement volatility falls back to the pre-retirement volatility.
        double postVol = i.PostRetVolatility > 0 ? (double)i.PostRetVolatility / 100.0 : preVol;
        decimal ir = i.Inflation / 100m;
        decimal ssMonthly = i.PrimarySsMonthly, ss2 = i.SpouseSsMonthly;
        SocialSecurityMath.FraFor(i.PrimaryBirthDate);
        SocialSecurityMath.FraFor(i.SpouseBirthDate);
        decimal own1 = SocialSecurityMath.ResolveOwnBenefitValidated(i, false);
        decimal own2 = SocialSecurityMath.ResolveOwnBenefitValidated(i, true);
        int horizonYears = HouseholdYearStatus.HorizonYears(i);
        // Holds inflation-adjusted balances indexed [year, trial], so percentiles can be taken per
        // year after all trials finish.
        var trialsMat = new decimal[horizonYears + 1, trials];
        int successes = 0;

        for (int t = 0; t < trials; t++)
        {
            decimal balance = i.ProjectionStartingBalance;
            bool depleted = false;
            for (int y = 0; y <= horizonYears; y++)
            {
                decimal k = (decimal)Math.Pow(1 + (double)ir, y);
                var (contrib, income, spend) = YearCashFlowsValidated(
                    i, y, ssMonthly, ss2, own1, own2);
                var status = HouseholdYearStatus.For(i, y);
                if (status.PrimaryWorking
                    && rsuByYear.TryGetValue(currentYear + y, out decimal rsu)) income += rsu;
                bool both = status.HouseholdRetired;
                double rMean = both ? postMean : preMean;
                double rVol  = both ? postVol  : preVol;
                // One sample per trial-year drives both the growth term and the half-year
                // cash-flow term.
                double rSample = SampleNormal(rng, rMean, rVol);
                balance = balance * (decimal)(1 + rSample)
                        + (contrib + income - spend) * (decimal)(1 + rSample / 2);
                // Depletion sticks for the whole trial, but the balance keeps evolving from zero,
                // so later years can recover above zero without counting as a success.
                if (balance < 0) { balance = 0; depleted = true; }
                trialsMat[y, t] = k > 0 ? balance / k : 0;
            }
            if (!depleted) successes++;
        }
        // The success probability is the share of trials that never hit zero.
        decimal successProb = (decimal)successes / trials;

        var res = new MonteCarloResult
        {
            Trials = trials,
            SuccessProbability = successProb,
            Percentiles = new List<MonteCarloYear>(),
        };
        for (int y = 0; y <= horizonYears; y++)
        {
            var byYear = new decimal[trials];
            for (int t = 0; t < trials; t++) byYear[t] = trialsMat[y, t];
            // After sorting, the percentiles are direct index picks: with 1,000 trials, P10, P50
            // and P90 are elements 100, 500 and 900.
            Array.Sort(byYear);
            res.Percentiles.Add(new MonteCarloYear
            {
                Year = y, PrimaryAge = i.PrimaryCurrentAge + y, SpouseAge = i.SpouseCurrentAge + y,
                P10 = byYear[(int)(0.10 * trials)],
                P50 = byYear[trials / 2],
                P90 = byYear[(int)(0.90 * trials)],
            });
        }
        return res;
    }

    /// <summary>Box–Muller normal sample.</summary>
    private static double SampleNormal(Random rng, double mean, double std)
    {
        // Subtracting from 1 maps NextDouble's [0,1) to (0,1], so Math.Log never receives zero.
        double u1 = 1 - rng.NextDouble();
        double u2 = 1 - rng.NextDouble();
        // Cosine form of Box–Muller; only one of the pair of normal variates is produced per call.
        double z = Math.Sqrt(-2 * Math.Log(u1)) * Math.Cos(2 * Math.PI * u2);
        return mean + std * z;
    }

    /// <summary>
    /// Editor-boundary wrapper: deterministic trajectory plus its plausibility warnings
    /// and the confidence assessment of the inputs.
    /// </summary>
    public static CalcResult<RetirementProjection> ProjectRetirementResult(
        RetirementInputs i, IReadOnlyDictionary<int, decimal> rsuByYear, int currentYear)
    {
        var projection = ProjectRetirement(i, rsuByYear, currentYear);
        var confidence = RetirementConfidenceAssessor.Assess(i);
        // Combines the deterministic projection with the confidence assessment of the inputs.
        return CalcResult.Of(
            projection, projection.PlausibilityWarnings, confidence.Level,
            confidence.Assumptions, null);
    }
}
