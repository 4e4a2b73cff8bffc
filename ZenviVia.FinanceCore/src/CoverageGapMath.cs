using System;

namespace ZenviVia.FinanceCore;

/// <summary>
/// Life and disability coverage-gap math. Pure arithmetic; callers
/// supply the coverage and expense inputs.
/// </summary>
public readonly record struct LifeCoverageGap(
    decimal IncomeReplacement,
    decimal Debts,
    decimal FutureGoals,
    decimal TotalNeed,
    decimal LiquidAssets,
    decimal ExistingCoverage,
    decimal TotalResources,
    decimal Gap);

public readonly record struct DisabilityCoverageGap(
    decimal EssentialMonthlyExpenses,
    decimal GrossMonthlyBenefit,
    bool BenefitIsEmployerPaid,
    decimal AfterTaxMonthlyBenefit,
    decimal MonthlyGap);

public static class CoverageGapMath
{
    /// <summary>Annual income × years + debts + planned future goals − (liquid assets + existing life coverage).</summary>
    public static LifeCoverageGap Life(
        decimal annualIncome,
        int yearsToReplace,
        decimal debts,
        decimal futureGoals,
        decimal liquidAssets,
        decimal existingCoverage)
    {
        // Negative inputs count as zero, so a negative debt or asset cannot shrink the need or
        // inflate resources.
        annualIncome = Math.Max(0m, annualIncome);
        // Years outside 0–60 are pulled to the nearest bound; e.g. 50,000 a year for 10 years
        // gives 500,000 of income replacement.
        int years = Math.Clamp(yearsToReplace, 0, 60);
        debts = Math.Max(0m, debts);
        futureGoals = Math.Max(0m, futureGoals);
        liquidAssets = Math.Max(0m, liquidAssets);
        existingCoverage = Math.Max(0m, existingCoverage);

        decimal income = annualIncome * years;
        decimal need = income + debts + futureGoals;
        decimal resources = liquidAssets + existingCoverage;
        // Resources above the need report a gap of 0, never a negative surplus.
        decimal gap = Math.Max(0m, need - resources);
        return new LifeCoverageGap(income, debts, futureGoals, need, liquidAssets, existingCoverage, resources, gap);
    }

    /// <summary>
    /// Monthly essential expenses vs. the benefit. An employer-paid
    /// benefit is taxable, so the marginal-rate adjustment only applies
    /// when that flag is ON; otherwise the gross benefit is used as is.
    /// <paramref name="marginalRatePct"/> is in percent (22 = 22%).
    /// </summary>
    public static DisabilityCoverageGap Disability(
        decimal essentialMonthlyExpenses,
        decimal grossMonthlyBenefit,
        bool benefitIsEmployerPaid,
        decimal marginalRatePct)
    {
        essentialMonthlyExpenses = Math.Max(0m, essentialMonthlyExpenses);
        grossMonthlyBenefit = Math.Max(0m, grossMonthlyBenefit);
        // Rates outside 0–100 are clamped, so the after-tax benefit stays between 0 and the gross
        // benefit.
        decimal ratePct = Math.Clamp(marginalRatePct, 0m, 100m);

        // Only an employer-paid benefit is reduced, then rounded to whole units; e.g. 2,000 at 22%
        // gives 1,560.
        decimal after = benefitIsEmployerPaid
            ? Round(grossMonthlyBenefit * (1m - ratePct / 100m))
            : grossMonthlyBenefit;
        decimal gap = Math.Max(0m, essentialMonthlyExpenses - after);
        return new DisabilityCoverageGap(
            essentialMonthlyExpenses, grossMonthlyBenefit, benefitIsEmployerPaid, after, gap);
    }

    private static decimal Round(decimal value)
        => Math.Round(value, 0, MidpointRounding.AwayFromZero);
}
