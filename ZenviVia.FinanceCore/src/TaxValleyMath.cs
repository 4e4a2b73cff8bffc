/*
 * Projects each retired year before the first required minimum distribution, in today's dollars,
 * and works out how much extra ordinary income fits under the 12% and 22% bracket tops, plus the
 * amount that would reach the IRMAA threshold and a fixed NIIT threshold. Each year derives
 * pension, Social Security, the portfolio withdrawal covering the rest of spending, taxable Social
 * Security and deductions, then asks FederalTaxMath for the headroom, letting deductions be
 * recomputed at the higher income. Years are appended to a TaxValleyAnalysis with running headroom
 * totals; ComputeTaxValleyResult pairs that analysis with TaxValleyConfidenceAssessor and adds a
 * warning when no pre-RMD year remains.
 */
namespace ZenviVia.FinanceCore;

public static class TaxValleyMath
{
    public static TaxValleyAnalysis ComputeTaxValley(RetirementInputs i)
    {
        // Runs the Social Security validation before any projection work starts.
        SocialSecurityInputValidation.RequireEstimate(i);
        var analysis = new TaxValleyAnalysis();

        // Without a birth date the RMD age falls back to 75, matching the RmdAge default on
        // TaxValleyAnalysis.
        int primaryRmdAge = i.PrimaryBirthDate.HasValue
            ? RmdRules.RmdAgeForBirthYear(i.PrimaryBirthDate.Value.Year)
            : 75;
        int spouseRmdAge = i.IsSingle || !i.SpouseBirthDate.HasValue
            ? primaryRmdAge
            : RmdRules.RmdAgeForBirthYear(i.SpouseBirthDate.Value.Year);

        const int startYear = TaxYearTables.CurrentTaxYear;
        // Example: RMD age 75 and an attained age of 68 in 2026 give 7 years, so FirstRmdYear is
        // 2033 and the last pre-RMD offset is 6.
        int primaryYearsToRmd = primaryRmdAge - TaxYearAge.AttainedBy(i.PrimaryBirthDate, startYear, i.PrimaryCurrentAge);
        // int.MaxValue for a single filer makes Math.Min pick the primary and keeps spouseBinds
        // false.
        int spouseYearsToRmd = i.IsSingle
            ? int.MaxValue
            : spouseRmdAge - TaxYearAge.AttainedBy(i.SpouseBirthDate, startYear, i.SpouseCurrentAge);

        bool spouseBinds = spouseYearsToRmd < primaryYearsToRmd;
        int yearsToRmd = Math.Min(primaryYearsToRmd, spouseYearsToRmd);
        analysis.RmdAge = spouseBinds ? spouseRmdAge : primaryRmdAge;
        analysis.RmdBindsSpouse = spouseBinds;
        analysis.FirstRmdYear = startYear + yearsToRmd;
        // Zero or less means RMDs already apply in the start year; lastPreRmdYear is then negative
        // and the loop adds no years.
        analysis.PreRmdWindowPassed = yearsToRmd <= 0;

        decimal primarySsMonthly = i.PrimarySsMonthly;
        decimal spouseSsMonthly = i.SpouseSsMonthly;
        SocialSecurityMath.FraFor(i.PrimaryBirthDate);
        SocialSecurityMath.FraFor(i.SpouseBirthDate);
        decimal primaryOwnBenefit = SocialSecurityMath.ResolveOwnBenefitValidated(i, false);
        decimal spouseOwnBenefit = SocialSecurityMath.ResolveOwnBenefitValidated(i, true);
        decimal inflation = i.Inflation / 100m;
        int horizonYears = HouseholdYearStatus.HorizonYears(i);
        // With no retirement year the value is int.MaxValue, so the loop start exceeds any bound
        // and Years stays empty.
        int firstRetiredYear = HouseholdYearStatus.FirstRetiredYear(i) ?? int.MaxValue;
        int lastPreRmdYear = yearsToRmd - 1;

        // year is an offset from the start tax year; both bounds are inclusive, so the horizon
        // year and the last pre-RMD year are each projected.
        for (int year = Math.Max(0, firstRetiredYear); year <= Math.Min(horizonYears, lastPreRmdYear); year++)
        {
            var status = HouseholdYearStatus.For(i, year);
            int primaryAge = status.PrimaryAge;
            int spouseAge = status.SpouseAge;
            bool primaryAlive = status.PrimaryAlive;
            bool spouseAlive = status.SpouseAlive;
            // Once nobody is alive no later year can have income, so the loop stops instead of
            // skipping ahead.
            if (!status.AnyAlive)
                break;

            bool effectiveSingle = status.FilesSingle;
            // Compounds inflation through double; example: 3% inflation in year 2 gives 1.0609,
            // turning 50,000 nominal into about 47,130 in today's dollars.
            decimal deflator = (decimal)Math.Pow(1d + (double)inflation, year);
            var (_, benefitsNominal, spendingNominal) = RetirementProjectionEngine.YearCashFlowsValidated(
                i, year, primarySsMonthly, spouseSsMonthly, primaryOwnBenefit, spouseOwnBenefit);
            decimal spending = spendingNominal / deflator;
            decimal benefits = benefitsNominal / deflator;

            decimal pension = 0m;
            if (primaryAge <= i.PrimaryDeathAge && primaryAge >= i.PrimaryPensionStartAge)
                pension = i.PrimaryPensionMonthly * 12m / deflator;

            // The pension amount is removed from benefits to leave the part treated as Social
            // Security, clamped at zero.
            decimal ssTotal = Math.Max(0m, benefits - pension);
            // Only spending above benefits is drawn from the portfolio; a surplus gives zero, not
            // a negative withdrawal.
            decimal withdrawal = Math.Max(0m, spending - benefits);
            decimal otherIncome = pension + withdrawal;
            decimal ssTaxable = FederalTaxMath.TaxableSs(ssTotal, otherIncome, effectiveSingle);
            decimal ordinaryIncome = otherIncome + ssTaxable;

            int calendarYear = TaxYearTables.CurrentTaxYear + year;
            int seniorCount = 0;
            if (TaxYearAge.Is65OrOlderWhileAlive(i.PrimaryBirthDate, calendarYear, primaryAge, i.PrimaryDeathAge))
                seniorCount++;
            if (!i.IsSingle && TaxYearAge.Is65OrOlderWhileAlive(i.SpouseBirthDate, calendarYear, spouseAge, i.SpouseDeathAge))
                seniorCount++;

            // Sized from ordinaryIncome so the baseline deduction matches the income actually
            // projected for this year.
            decimal seniorDeduction = FederalTaxMath.ComputeSeniorDeduction(effectiveSingle, seniorCount, ordinaryIncome, calendarYear);
            decimal deductions = FederalTaxMath.StdDeduction(effectiveSingle) + seniorDeduction;
            decimal taxableIncome = Math.Max(0m, ordinaryIncome - deductions);
            decimal marginalRate = FederalTaxMath.MarginalRateAt(taxableIncome, effectiveSingle);

            decimal[] bracketTops = FederalTaxMath.BracketTops(effectiveSingle);
            // Index 1 and 2 of the ascending tops are the 12% and 22% bracket ceilings, e.g.
            // 50,400 and 105,700 for a single filer in the 2026 table.
            decimal top12 = bracketTops[1];
            decimal top22 = bracketTops[2];

            // A local function so ConversionHeadroom can re-evaluate deductions at each income it
            // tries; a fixed deductions value would misstate the room once added income changes
            // the senior deduction.
            decimal DeductionsAt(decimal magi) =>
                FederalTaxMath.StdDeduction(effectiveSingle)
                + FederalTaxMath.ComputeSeniorDeduction(effectiveSingle, seniorCount, magi, calendarYear);

            decimal headroom12 = FederalTaxMath.ConversionHeadroom(top12, ssTotal, otherIncome, DeductionsAt, effectiveSingle);
            decimal headroom22 = FederalTaxMath.ConversionHeadroom(top22, ssTotal, otherIncome, DeductionsAt, effectiveSingle);

            decimal irmaaThreshold = effectiveSingle
                ? TaxYearTables.Current().IrmaaTier1Single
                : TaxYearTables.Current().IrmaaTier1Mfj;
            // These thresholds are literal here rather than read from TaxYearTables.
            decimal niitThreshold = effectiveSingle ? 200_000m : 250_000m;
            // Looks two years ahead in both calendar year and age, matching the two-year lookback:
            // income in this year counts for a person who is 65 two years later.
            bool irmaaApplies =
                TaxYearAge.Is65OrOlderWhileAlive(i.PrimaryBirthDate, calendarYear + 2, primaryAge + 2, i.PrimaryDeathAge)
                || TaxYearAge.Is65OrOlderWhileAlive(i.SpouseBirthDate, calendarYear + 2, spouseAge + 2, i.SpouseDeathAge);
            // Both ceilings are computed for every year; TaxValleyYear.PracticalCeiling22 applies
            // the IRMAA one only when IrmaaApplies is true.
            decimal irmaaCeiling = FederalTaxMath.ConversionToReachMagi(irmaaThreshold, ssTotal, otherIncome, effectiveSingle);
            decimal niitCeiling = FederalTaxMath.ConversionToReachMagi(niitThreshold, ssTotal, otherIncome, effectiveSingle);

            bool primaryOnSs = primaryAlive && primaryAge >= i.PrimarySsClaimAge;
            bool spouseCounts = !i.IsSingle && spouseAlive;
            bool spouseOnSs = spouseCounts && spouseAge >= i.SpouseSsClaimAge;
            int livingCount = (primaryAlive ? 1 : 0) + (spouseCounts ? 1 : 0);
            int onSsCount = (primaryOnSs ? 1 : 0) + (spouseOnSs ? 1 : 0);
            // Example: a couple both alive with only the primary past the claim age gives
            // onSsCount 1 and livingCount 2, so "Partial SS".
            string phase = onSsCount == 0
                ? "Bridge — no SS"
                : onSsCount < livingCount
                    ? "Partial SS"
                    : livingCount == 2 ? "Both on SS" : "On SS";

            analysis.Years.Add(new TaxValleyYear
            {
                Year = year,
                PrimaryAge = primaryAge,
                SpouseAge = spouseAge,
                Phase = phase,
                Pension = pension,
                SsTotal = ssTotal,
                SsTaxable = ssTaxable,
                PortfolioWithdrawal = withdrawal,
                OrdinaryIncome = ordinaryIncome,
                SeniorDeduction = seniorDeduction,
                TaxableIncome = taxableIncome,
                MarginalRate = marginalRate,
                HeadroomTo12 = headroom12,
                HeadroomTo22 = headroom22,
                IrmaaApplies = irmaaApplies,
                IrmaaCeiling = irmaaCeiling,
                NiitCeiling = niitCeiling,
            });
            // The totals span only the years added, so a year beyond the horizon or after both
            // deaths contributes nothing.
            analysis.CumulativeHeadroom12 += headroom12;
            analysis.CumulativeHeadroom22 += headroom22;
        }

        return analysis;
    }

    public static CalcResult<TaxValleyAnalysis> ComputeTaxValleyResult(RetirementInputs i)
    {
        var analysis = ComputeTaxValley(i);
        var confidence = TaxValleyConfidenceAssessor.Assess(i);

        // The warning names whoever's RMD age binds; when the window is still open it is null, not
        // an empty list.
        IReadOnlyList<string>? warnings = analysis.PreRmdWindowPassed
            ? new[]
            {
                $"The pre-RMD conversion window has passed: RMDs begin for the calendar year {(i.IsSingle ? "the owner" : analysis.RmdBindsSpouse ? "the spouse" : "the primary")} reaches age {analysis.RmdAge}, which is {analysis.FirstRmdYear}, so no pre-RMD year remains."
            }
            : null;

        // Only the assessor's level and assumptions are passed through; its honored and missing
        // lists are not.
        return CalcResult.Of<TaxValleyAnalysis>(analysis, warnings, confidence.Level, confidence.Assumptions, null);
    }
}

public class TaxValleyAnalysis
{
    public decimal CumulativeHeadroom12 { get; set; }
    public decimal CumulativeHeadroom22 { get; set; }
    public List<TaxValleyYear> Years { get; set; } = new();
    /// <summary>
    /// Overwritten by ComputeTaxValley on every run.
    /// </summary>
    public int RmdAge { get; set; } = 75;
    public bool RmdBindsSpouse { get; set; }
    /// <summary>First calendar year RMDs are required — the year the pre-RMD window closes.</summary>
    public int FirstRmdYear { get; set; }

    /// <summary>True when RMDs start this year or earlier — there are no pre-RMD conversion years left at all.</summary>
    public bool PreRmdWindowPassed { get; set; }

    public int ValleyYearsCount => Years.Count;
    /// <summary>
    /// Any year whose marginal rate is at or below 0.12 counts, so lower-rate years are included
    /// with the 12% ones.
    /// </summary>
    public int LowBracketYears => Years.Count(y => y.MarginalRate <= 0.12m);
    public bool AnySeniorDeduction => Years.Any(y => y.SeniorDeduction > 0);
}

public class TaxValleyYear
{
    public int Year { get; set; }
    public int PrimaryAge { get; set; }
    public int SpouseAge { get; set; }
    public string Phase { get; set; } = "";
    public decimal Pension { get; set; }
    public decimal SsTotal { get; set; }
    public decimal SsTaxable { get; set; }
    public decimal PortfolioWithdrawal { get; set; }
    public decimal OrdinaryIncome { get; set; }
    public decimal SeniorDeduction { get; set; }
    public decimal TaxableIncome { get; set; }
    public decimal MarginalRate { get; set; }
    public decimal HeadroomTo12 { get; set; }
    public decimal HeadroomTo22 { get; set; }
    public bool IrmaaApplies { get; set; }
    public decimal IrmaaCeiling { get; set; }
    public decimal NiitCeiling { get; set; }
    /// <summary>
    /// When IRMAA applies, the lower of bracket headroom and IRMAA ceiling wins; example: 40,000 of
    /// headroom and a 25,000 IRMAA ceiling give 25,000.
    /// </summary>
    public decimal PracticalCeiling22 => Math.Min(HeadroomTo22, IrmaaApplies ? IrmaaCeiling : decimal.MaxValue);
    /// <summary>
    /// The half-dollar margin keeps ceilings that differ only by rounding from being flagged; in
    /// the example above it reads "IRMAA".
    /// </summary>
    public string BindingCliff22 => PracticalCeiling22 < HeadroomTo22 - 0.5m ? "IRMAA" : "";
}
