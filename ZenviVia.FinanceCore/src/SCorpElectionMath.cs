/*
 * Weighs a sole proprietorship against an S-corporation for one year's business profit, federal
 * tax only. Compare clamps each amount input to zero or more, then builds each structure's payroll
 * tax, payroll deduction, taxable income before the §199A deduction and that deduction, and passes
 * them to Scenario. Scenario subtracts the §199A deduction and adds the bracket income tax to get
 * a total. Compare then subtracts the S-corp total from the sole-proprietor total and the admin
 * cost to reach the net saving and the headline.
 */
namespace ZenviVia.FinanceCore;

/// <summary>
/// Sole proprietorship against an S-corporation for the same business profit, federal only:
/// Schedule SE on the whole profit against FICA on the owner's wage, the half-SE deduction
/// against the employer-FICA deduction, the §199A deduction each structure earns, and the
/// income tax on what remains after the standard deduction.
/// </summary>
public static class SCorpElectionMath
{
    /// <summary>
    /// Employee-side rates; the employer pays the same again, so the S-corp payroll tax counts
    /// employerFica twice.
    /// </summary>
    private const decimal SocialSecurityRate = 0.062m;
    private const decimal MedicareRate = 0.0145m;
    private const decimal AdditionalMedicareRate = 0.009m;

    public static SCorpComparisonResult Compare(
        decimal businessProfit,
        decimal wage,
        bool isSstb,
        FilingStatus status,
        int taxYear,
        decimal otherIncome,
        decimal adminCostAnnual)
    {
        bool single = status == FilingStatus.Single;
        var year = TaxYearTables.For(taxYear);
        decimal stdDeduction = single ? year.StdDeductionSingle : year.StdDeductionMfj;
        // A profit of zero or less counts as zero and sets noBusinessIncome.
        decimal profit = Math.Max(0m, businessProfit);
        decimal w = Math.Max(0m, wage);
        decimal other = Math.Max(0m, otherIncome);
        decimal admin = Math.Max(0m, adminCostAnnual);

        // Sole proprietor: SE tax on the profit; QBI is the profit less the deductible half.
        var se = SelfEmploymentTaxMath.Compute(profit, status, taxYear);
        decimal soleQbiBase = profit - se.OneHalfDeduction;
        // Subtracting the half-SE deduction here makes it an above-the-line deduction; the result
        // is floored at zero.
        decimal soleTaxableBeforeQbi = Math.Max(0m, other + profit - se.OneHalfDeduction - stdDeduction);
        var soleQbi = QbiDeductionMath.Compute(soleQbiBase, isSstb, 0m, 0m, soleTaxableBeforeQbi, 0m, status, taxYear);
        var soleProp = Scenario("Sole proprietor", se.TotalSeTax, se.OneHalfDeduction, soleQbi.Deduction,
            soleTaxableBeforeQbi, single, taxYear);

        // S-corporation: FICA on the wage (both halves, the employer half deductible to the
        // corporation); the rest of the profit passes through as ordinary business income.
        decimal ssWages = Math.Min(w, year.SsTaxableMax);
        // Social Security stops at the wage base, while Medicare applies to the whole wage.
        // Example: a $60,000 wage gives 3,720 + 870 = $4,590 employer FICA and $9,180 for both
        // halves.
        decimal employerFica = Round(ssWages * SocialSecurityRate + w * MedicareRate);
        decimal employeeFica = employerFica;
        // The threshold is $200,000 for Single and $250,000 for every other status.
        decimal additionalMedicare = Round(Math.Max(0m, w - (single ? 200_000m : 250_000m)) * AdditionalMedicareRate);
        // This can go negative when the wage plus employer FICA exceed the profit. The loss is
        // then reported as PassThroughLoss, and Distribution is floored at zero.
        decimal passThrough = profit - w - employerFica;
        // other + w + passThrough equals other + profit − employerFica, so the employer half works
        // as the S-corp's deduction.
        decimal scorpTaxableBeforeQbi = Math.Max(0m, other + w + passThrough - stdDeduction);
        var scorpQbi = QbiDeductionMath.Compute(passThrough, isSstb, w, 0m, scorpTaxableBeforeQbi, 0m, status, taxYear);
        var sCorp = Scenario("S-corporation", employerFica + employeeFica + additionalMedicare, employerFica,
            scorpQbi.Deduction, scorpTaxableBeforeQbi, single, taxYear);

        // A positive value means the S-corp pays less tax before admin cost. That is also the
        // break-even admin cost when floored at zero.
        decimal gross = soleProp.TotalTax - sCorp.TotalTax;
        decimal net = gross - admin;
        bool noBusinessIncome = profit <= 0m;
        string headline = noBusinessIncome
            ? "There is no business profit to compare — an S-corp election saves nothing without one."
            : net > 0m
                ? $"An S-corp election could save about {net:C0} a year in federal tax after {admin:C0} of admin cost."
                : $"An S-corp election would cost about {-net:C0} a year more than staying a sole proprietor, admin cost included.";

        return new SCorpComparisonResult(
            TaxYear: taxYear,
            NetBusinessProfit: profit,
            ReasonableWage: w,
            Distribution: Math.Max(0m, passThrough),
            IsSstb: isSstb,
            SoleProp: soleProp,
            SCorp: sCorp,
            GrossAnnualBenefit: gross,
            AnnualAdminCost: admin,
            NetAnnualBenefit: net,
            BreakEvenAdminCost: Math.Max(0m, gross),
            PayrollTaxSaving: soleProp.PayrollTax - sCorp.PayrollTax,
            QbiSwing: sCorp.QbiDeduction - soleProp.QbiDeduction,
            SolePropQbiCutByWageLimit: soleQbi.W2UbiaLimitApplies && !soleQbi.OverallLimitBinds
                && soleQbi.DeductionBeforeMinimum < soleQbi.TwentyPercentOfQbi,
            WageMeetsOrExceedsProfit: w >= profit,
            NoBusinessIncome: noBusinessIncome,
            Headline: headline,
            ReasonableCompCaveat: "An S-corp owner who works in the business must take a reasonable wage for that work before any distribution; a wage set low to save payroll tax can be recharacterized by the IRS. The wage is yours to set with your CPA.",
            PassThroughLoss: Math.Max(0m, -passThrough));
    }

    private static SCorpScenario Scenario(string label, decimal payrollTax, decimal payrollDeduction,
        decimal qbiDeduction, decimal taxableBeforeQbi, bool single, int taxYear)
    {
        // The §199A deduction comes off after the standard deduction, never pushing taxable income
        // below zero.
        decimal taxable = Math.Max(0m, taxableBeforeQbi - qbiDeduction);
        decimal incomeTax = Round(FederalTaxMath.IncomeTaxOn(taxable, single, taxYear));
        return new SCorpScenario(label, payrollTax, payrollDeduction, qbiDeduction, taxable, incomeTax, payrollTax + incomeTax);
    }

    /// <summary>
    /// Rounds to the cent, with a half cent rounded away from zero.
    /// </summary>
    private static decimal Round(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);
}
