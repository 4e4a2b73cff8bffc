using System;

namespace ZenviVia.FinanceCore;

/// <summary>
/// Current taxable-year total-tax projection. Composes the existing
/// primitives only — no new tax rule: the standard deduction against
/// gross household income, the year-selected ordinary brackets on the
/// remaining taxable amount, Schedule SE, Additional Medicare (0.9%),
/// and (when investment income is known) net investment income tax (3.8%).
/// </summary>
public readonly record struct CurrentYearTaxProjection(
    decimal ProjectedTotalTax,
    decimal OrdinaryIncomeTax,
    decimal SelfEmploymentTax,
    decimal Agi,
    decimal OrdinaryTaxable,
    decimal StandardDeduction,
    decimal HalfSeDeduction,
    decimal AdditionalMedicareOnWages = 0m,
    decimal NetInvestmentIncomeTax = 0m);

public static class CurrentYearTaxProjectionMath
{
    /// <summary>
    /// <paramref name="annualHouseholdIncome"/> = gross wages + Schedule
    /// C net + taxable interest/dividends (precompute); additional
    /// Medicare (0.9% over $200k/$250k by filing status) folds onto
    /// WAGES ONLY; 3.8% NIIT (also $200k/$250k) applies to
    /// <paramref name="netInvestmentIncome"/> — pass net capital gain +
    /// taxable interest + taxable dividends when known, 0 otherwise.
    /// </summary>
    public static CurrentYearTaxProjection Project(
        decimal annualHouseholdIncome,
        decimal scheduleCNetProfit,
        FilingStatus filing,
        int taxYear,
        decimal w2OasdiWagesYtd = 0m,
        decimal w2MedicareWages = 0m,
        decimal netInvestmentIncome = 0m)
    {
        // Every status other than Single takes the MFJ deduction and thresholds and goes to the
        // brackets as not single.
        bool single = filing == FilingStatus.Single;
        TaxYearData year = TaxYearTables.For(taxYear);
        decimal medicareWages = Math.Max(0m, w2MedicareWages);
        // Schedule SE runs first because its half deduction lowers AGI below.
        SeTaxResult se = SelfEmploymentTaxMath.Compute(
            scheduleCNetProfit, filing, taxYear, Math.Max(0m, w2OasdiWagesYtd), medicareWages);
        decimal stdDeduction = single ? year.StdDeductionSingle : year.StdDeductionMfj;

        decimal agi = Math.Max(0m, annualHouseholdIncome) - se.OneHalfDeduction;
        // Taxable income floors at zero when the standard deduction exceeds AGI.
        decimal taxable = Math.Max(0m, agi - stdDeduction);
        decimal ordinaryTax = Round(FederalTaxMath.IncomeTaxOn(taxable, single, taxYear));
        decimal seTax = se.TotalSeTax;
        // Additional Medicare 0.9% applies ONLY to wages above the
        // $200k (single) / $250k (MFJ) threshold — never to Schedule C
        // net profit; no wages are derived from the Schedule C number.
        decimal addlThreshold = single ? 200000m : 250000m;
        // E.g. single with 230,000 Medicare wages: 30,000 × 0.9% = 270.
        decimal additionalMedicare = Round(
            Math.Max(0m, medicareWages - addlThreshold) * 0.009m);
        decimal niitThreshold = single ? 200000m : 250000m;
        // NIIT taxes the lesser of investment income and AGI over the threshold; e.g. single, AGI
        // 240,000, NII 60,000: 40,000 × 3.8% = 1,520.
        decimal niit = Round(Math.Min(
            Math.Max(0m, netInvestmentIncome),
            Math.Max(0m, agi - niitThreshold)) * 0.038m);
        // The total sums parts already rounded to cents, so it matches the listed components
        // exactly.
        return new CurrentYearTaxProjection(
            ordinaryTax + seTax + additionalMedicare + niit, ordinaryTax, seTax, agi, taxable,
            stdDeduction, se.OneHalfDeduction, additionalMedicare, niit);
    }

    private static decimal Round(decimal value)
        => Math.Round(value, 2, MidpointRounding.AwayFromZero);
}
