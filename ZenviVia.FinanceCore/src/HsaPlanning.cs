/*
 * Works out one tax year's HSA limit from the year tables plus an age catch-up, the room left
 * after prior contributions, and the tax that room saves at the marginal rate. The projection
 * compounds the full limit, not the room left, contributed at each year end.
 */
using System;

namespace ZenviVia.FinanceCore;

public readonly record struct HsaPlanningResult(
    int TaxYear,
    HsaCoverage Coverage,
    decimal BaseLimit,
    decimal CatchUp,
    decimal MaxContribution,
    decimal AlreadyContributed,
    decimal RemainingRoom,
    decimal UpfrontTaxSaving,
    int ProjectionYears,
    decimal ProjectionGrowthRatePct,
    decimal ProjectedTaxFreeValue,
    bool RatePctKnown);

public static class HsaPlanningMath
{
    public static HsaPlanningResult Compute(
        HsaCoverage coverage,
        int age,
        int taxYear,
        decimal alreadyContributed = 0m,
        decimal marginalOrdinaryRatePct = 0m,
        int projectionYears = 20,
        decimal projectionGrowthRatePct = 6m)
    {
        var yearData = TaxYearTables.For(taxYear);
        var baseLimit = coverage == HsaCoverage.Family
            ? yearData.HsaContributionLimitFamily
            : yearData.HsaContributionLimitSelf;
        var catchUp = age >= 55 ? 1_000m : 0m;
        var maxContribution = baseLimit + catchUp;

        alreadyContributed = Math.Max(0m, alreadyContributed);
        // The room is floored at zero, so contributions above the limit leave no room: a limit of
        // 5000 with 6000 already in gives 0.
        var remaining = Math.Max(0m, maxContribution - alreadyContributed);
        var ratePct = Math.Max(0m, marginalOrdinaryRatePct);
        var upfrontSaving = Round(remaining * ratePct / 100m);

        // Clamping to 0..60 keeps the loop in Pow1Plus bounded.
        var years = Math.Clamp(projectionYears, 0, 60);
        var growth = Math.Max(0m, projectionGrowthRatePct) / 100m;
        decimal projectedTaxFree;
        if (years == 0)
        {
            projectedTaxFree = 0m;
        }
        else if (growth == 0m)
        {
            // With no growth the annuity formula would divide by zero, so the total is just the
            // plain sum of contributions.
            projectedTaxFree = maxContribution * years;
        }
        else
        {
            // maxContribution * ((1+g)^n - 1) / g
            projectedTaxFree = maxContribution * (Pow1Plus(growth, years) - 1m) / growth;
        }

        return new HsaPlanningResult(
            taxYear,
            coverage,
            baseLimit,
            catchUp,
            maxContribution,
            alreadyContributed,
            remaining,
            upfrontSaving,
            years,
            projectionGrowthRatePct,
            Round(projectedTaxFree),
            ratePct > 0m);
    }

    private static decimal Pow1Plus(decimal g, int n)
    {
        decimal result = 1m;
        for (int i = 0; i < n; i++)
        {
            result *= 1m + g;
        }
        return result;
    }

    private static decimal Round(decimal value)
    {
        // Halves round away from zero, so 2.5 becomes 3 and -2.5 becomes -3.
        return Math.Round(value, 0, MidpointRounding.AwayFromZero);
    }
}
