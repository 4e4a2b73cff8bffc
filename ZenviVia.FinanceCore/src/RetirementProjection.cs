/*
 * Holds the results of a retirement projection: one RetirementYear row per simulated year, summary
 * figures for fund depletion and real balances, Monte Carlo percentile rows with a success
 * probability, and Social Security spousal and survivor benefit figures. RetirementProjection
 * keeps the RetirementInputs it was built from, so PlausibilityWarnings can check its rows against
 * those inputs.
 */
namespace ZenviVia.FinanceCore;

public class RetirementYear
{
    public int Year { get; set; }
    public int PrimaryAge { get; set; }
    public int SpouseAge { get; set; }
    public decimal NominalBalance { get; set; }
    public decimal RealBalance { get; set; }
    public decimal Contributions { get; set; }
    public decimal Income { get; set; }
    public decimal Spending { get; set; }
    public decimal ReturnRate { get; set; }
    public bool BothRetired { get; set; }
    public bool FundsDepleted { get; set; }
}

public class RetirementProjection
{
    public RetirementInputs Inputs { get; set; } = new();
    public List<RetirementYear> Years { get; set; } = new();

    public int? AgeFundsDeplete { get; set; }
    public int? YearFundsDeplete { get; set; }
    public decimal FinalRealBalance { get; set; }
    public decimal PeakRealBalance { get; set; }

    /// <summary>
    /// Returns the first row in list order where either person has the given age, or null. For
    /// example, if the first row has the primary at 60 and the spouse at 63, AtAge(63) returns that
    /// row even if a later row has the primary at 63.
    /// </summary>
    public RetirementYear? AtAge(int age) =>
        Years.FirstOrDefault(y => y.PrimaryAge == age || y.SpouseAge == age);

    /// <summary>
    /// Project-health signals that mean the simulation is broken, not that the plan is weak — surfaced
    /// as a warning banner so a user doesn't treat a 0% success "answer" as a real verdict.
    /// </summary>
    public List<string> PlausibilityWarnings
    {
        // A new list is built on every read, so the warnings always reflect the current Years and
        // Inputs.
        get
        {
            var warnings = new List<string>();
            // An empty projection returns only this warning and skips every other check.
            if (Years.Count == 0)
            {
                warnings.Add("Retirement projection produced zero rows — the simulation didn't run. Check the inputs (current age, retirement age, planning age) and try again.");
                return warnings;
            }
            // The 0.01 tolerance lets rounding residue of under a cent pass without a warning.
            if (FinalRealBalance < -0.01m)
            {
                warnings.Add($"Final real balance is {FinalRealBalance:C0} — negative balances mean a math bug, not just depleted funds. Real balance should clamp at $0.");
            }
            if (PeakRealBalance < -0.01m)
            {
                warnings.Add($"Peak real balance is {PeakRealBalance:C0} — negative peak means a math bug.");
            }
            if (Inputs.Inflation > 0m)
            {
                // Only the first year whose real balance exceeds its nominal balance is reported.
                // The check runs only when inflation is above zero.
                var broken = Years.FirstOrDefault(y => y.RealBalance > y.NominalBalance + 0.01m);
                if (broken is not null)
                    warnings.Add($"Year @ age {broken.PrimaryAge}: real balance ({broken.RealBalance:C0}) exceeds nominal ({broken.NominalBalance:C0}) under positive inflation — the inflation conversion is wrong.");
            }
            // ReturnRate is compared as a fraction: 0.5 is 50%, and the P1 format prints 0.62 as
            // 62.0%.
            var implausible = Years.FirstOrDefault(y => Math.Abs(y.ReturnRate) > 0.5m);
            if (implausible is not null)
                warnings.Add($"Year @ age {implausible.PrimaryAge}: return rate {implausible.ReturnRate:P1} is outside ±50% — implausible for a real portfolio, likely a unit-mismatch bug.");
            // This fires only when there is a starting balance, so an empty plan with no spending
            // raises no warning.
            if (Inputs.AnnualSpendingToday <= 0m && Inputs.StartingBalance > 0m)
                warnings.Add("Annual spending is $0 — the projection assumes you draw nothing in retirement, which makes the success probability meaningless. Fill in Annual Spending on the Inputs tab.");
            // This uses StartingBalance, which still includes any 401k loan and pension balance,
            // unlike ProjectionStartingBalance.
            if (Inputs.PreRetReturn == 0m && Inputs.PostRetReturn == 0m && Inputs.StartingBalance > 1000m)
                warnings.Add("Both pre- and post-retirement return rates are 0% — the portfolio is assumed to neither grow nor lose value. Verify the return rates on the Inputs tab.");
            // This is true only when both the pension balance and the monthly pension are above
            // zero.
            if (Inputs.PensionDoubleEntered)
                warnings.Add($"You entered both a pension cash balance ({Inputs.PrimaryPensionBalance:C0}) and a monthly pension ({Inputs.PrimaryPensionMonthly:C0}/mo). A cash-balance pension is taken as a lump sum OR an annuity, not both — so the projection counts only the monthly annuity and leaves the lump sum out of the invested portfolio. If you'll actually roll it over instead, set the monthly to $0.");
            return warnings;
        }
    }
}

public class MonteCarloYear
{
    public int Year { get; set; }
    public int PrimaryAge { get; set; }
    public int SpouseAge { get; set; }
    public decimal P10 { get; set; }
    public decimal P50 { get; set; }
    public decimal P90 { get; set; }
}

public class MonteCarloResult
{
    public List<MonteCarloYear> Percentiles { get; set; } = new();
    public decimal SuccessProbability { get; set; }
    public int Trials { get; set; }
}

public class SpousalSurvivorOutlook
{
    public decimal PrimaryPia { get; set; }
    public decimal SpousePia { get; set; }
    public decimal PrimaryOwnBenefit { get; set; }
    public decimal SpouseOwnBenefit { get; set; }
    public decimal PrimarySpousalOffSpouse { get; set; }
    public decimal SpouseSpousalOffPrimary { get; set; }
    public decimal PrimaryEffectiveBothAlive { get; set; }
    public decimal SpouseEffectiveBothAlive { get; set; }
    public decimal SpouseSurvivorBenefit { get; set; }
    public decimal PrimarySurvivorBenefit { get; set; }
}
