/*
 * Collects fixed tax rates, dollar thresholds and counts as shared public values grouped by topic.
 * Int values are const and are compiled into referencing assemblies, so changing one means
 * rebuilding those assemblies; decimals are static readonly and are read at run time.
 */
namespace ZenviVia.FinanceCore;

public static class TaxConstants
{
    public const int RmdAge = 75;
    /// <summary>
    /// Each filing status has a lower and upper bound, giving bands 12,000 wide for MFJ and 9,000
    /// wide for single.
    /// </summary>
    public static readonly decimal SsProvLowerMfj = 32_000m;
    public static readonly decimal SsProvUpperMfj = 44_000m;
    public static readonly decimal SsProvLowerSingle = 25_000m;
    public static readonly decimal SsProvUpperSingle = 34_000m;
    /// <summary>
    /// These equal the MedicareAdditionalThreshold values below for each filing status.
    /// </summary>
    public static readonly decimal NiitThresholdMfj = 250_000m;
    public static readonly decimal NiitThresholdSingle = 200_000m;
    public static readonly decimal HsaCatchUp55 = 1_000m;

    // Federal supplemental withholding flat rates.
    public static readonly decimal FederalSupplementalRate = 0.22m;
    public static readonly decimal FederalSupplementalHighRate = 0.37m;
    public static readonly decimal FederalSupplementalHighThreshold = 1_000_000m;

    // FICA rates.
    public static readonly decimal SocialSecurityRate = 0.062m;
    public static readonly decimal MedicareRate = 0.0145m;
    public static readonly decimal MedicareAdditionalRate = 0.009m;
    public static readonly decimal MedicareAdditionalThresholdSingle = 200_000m;
    public static readonly decimal MedicareAdditionalThresholdMfj = 250_000m;
    /// <summary>
    /// One value with no filing-status split, unlike the two thresholds above it.
    /// </summary>
    public static readonly decimal MedicareAdditionalWithholdingThreshold = 200_000m;

    // Self-employment tax.
    public static readonly decimal SeNetEarningsFactor = 0.9235m;
    /// <summary>
    /// Each SE rate is twice the matching employee rate above, 0.062 and 0.0145.
    /// </summary>
    public static readonly decimal SeSocialSecurityRate = 0.124m;
    public static readonly decimal SeMedicareRate = 0.029m;
    public static readonly decimal SeMinNetEarnings = 400m;
    // Safe-harbor rates: 90% current-year, 100% prior-year, 110% if
    // prior-year AGI exceeded $150,000.
    public static readonly decimal EstimatedTaxCurrentYearSafeHarborRate = 0.90m;
    public static readonly decimal EstimatedTaxPriorYearSafeHarborRate = 1.00m;
    /// <summary>
    /// For example, 20,000 of prior-year tax at this rate gives 22,000, or 5,500 per installment if
    /// split evenly over four.
    /// </summary>
    public static readonly decimal EstimatedTaxPriorYearHighIncomeRate = 1.10m;
    public static readonly decimal EstimatedTaxHighIncomeAgiThreshold = 150_000m;
    public static readonly decimal EstimatedTaxDeMinimis = 1_000m;
    public const int EstimatedTaxInstallments = 4;
    // Tax-loss-harvest estimates.
    public static readonly decimal LtcgRateEstimate = 0.15m;
    public const int LongTermHoldingDays = 365;
    public static readonly decimal NiitRate = 0.038m;

    // Senior bonus deduction: phases out 6% per dollar above
    // $75,000 single / $150,000 MFJ; effective through 2028.
    public static readonly decimal SeniorBonusPhaseoutStartSingle = 75_000m;
    public static readonly decimal SeniorBonusPhaseoutStartMfj = 150_000m;
    /// <summary>
    /// Example: 85,000 single is 10,000 over the start, so the reduction is 10,000 × 0.06 = 600.
    /// </summary>
    public static readonly decimal SeniorBonusPhaseoutRate = 0.06m;
    public const int SeniorBonusLastYear = 2028;
}
