namespace ZenviVia.FinanceCore;

/// <summary>
/// Immutable once built: every required member must be set in the initializer, so a year's figures
/// cannot be left half-filled or changed later.
/// </summary>
public sealed class TaxYearData
{
    public required int Year { get; init; }
    public required TaxAuthorityContract Authority { get; init; }

    /// <summary>
    /// Federal marginal-tax bracket tops for MFJ.
    /// </summary>
    public required decimal[] FedBracketTopsMfj { get; init; }
    /// <summary>
    /// Seven rates in ascending order; each rate pairs by index with the bracket top at the same
    /// position in either tops array, so the tops arrays are expected to line up with this one.
    /// </summary>
    public decimal[] FedBracketRates { get; init; } = new[]
    {
        0.10m, // 10%
        0.12m, // 12%
        0.22m, // 22%
        0.24m, // 24%
        0.32m, // 32%
        0.35m, // 35%
        0.37m  // 37%
    };

    /// <summary>
    /// Federal marginal-tax bracket tops for a single filer.
    /// </summary>
    public required decimal[] FedBracketTopsSingle { get; init; }

    /// <summary>Long-term capital gains bracket breaks.</summary>
    public required decimal[] FedLtcgBreaksMfj { get; init; }
    /// <summary>
    /// Single-filer counterpart of the joint breaks; pick by FilingStatus rather than mixing the
    /// two arrays.
    /// </summary>
    public required decimal[] FedLtcgBreaksSingle { get; init; }

    public required decimal StdDeductionMfj { get; init; }
    public required decimal StdDeductionSingle { get; init; }

    /// <summary>
    /// IRS standard business-mileage deduction rate per mile.
    /// </summary>
    public required decimal MileageRate { get; init; }

    /// <summary>
    /// Social Security wage base: earnings above this figure carry no Social Security tax.
    /// </summary>
    public required decimal SsTaxableMax { get; init; }

    /// <summary>ACA federal poverty level base for a two-person household.</summary>
    public required decimal AcaFplBase2Person { get; init; }

    /// <summary>
    /// Single-person counterpart of the two-person poverty level base.
    /// </summary>
    public required decimal AcaFplBase1Person { get; init; }

    /// <summary>
    /// ACA subsidy rule in effect for the year.
    /// </summary>
    public required string AcaRule { get; init; }

    /// <summary>
    /// Fraction of income used as the premium cap in the subsidy math.
    /// </summary>
    public required decimal AcaCapRate { get; init; }
    /// <summary>
    /// FPL multiple at which the ACA subsidy cliff applies.
    /// </summary>
    public required decimal AcaCliffMultiple { get; init; }

    /// <summary>Section 179 deduction dollar limit.</summary>
    public required decimal Section179DeductionCap { get; init; }

    /// <summary>Section 179 investment phase-out threshold.</summary>
    public required decimal Section179PhaseOutThreshold { get; init; }

    /// <summary>
    /// Latest Section 179 sport-utility-vehicle deduction cap for qualifying vehicles.
    /// </summary>
    public required decimal HeavySuvSection179Cap { get; init; }

    // Freelance 1099-NEC and safe-harbor exposure checks.
    public required decimal Reportable1099NecThreshold { get; init; }
    /// <summary>
    /// Per-item dollar ceiling for the de minimis safe harbor check.
    /// </summary>
    public required decimal DeMinimisSafeHarborThreshold { get; init; }
    /// <summary>
    /// Added on top of StdDeductionSingle for a filer aged 65 or over.
    /// </summary>
    public required decimal AddlStdDeduction65Single { get; init; }
    /// <summary>
    /// Counted once for each qualifying spouse, so a joint return can add it twice.
    /// </summary>
    public required decimal AddlStdDeduction65MfjPerSpouse { get; init; }
    /// <summary>
    /// Senior deduction figure held apart from the age-65 additional standard deduction amounts.
    /// </summary>
    public required decimal SeniorBonusDeduction { get; init; }

    /// <summary>Annual IRA contribution limit before catch-up.</summary>
    public required decimal IraContributionLimit { get; init; }

    /// <summary>Age 50+ IRA catch-up contribution.</summary>
    public required decimal IraCatchUpContribution { get; init; }

    /// <summary>
    /// Elective-deferral cap for the tax year, without age catch-up.
    /// </summary>
    public required decimal ElectiveDeferralLimit { get; init; }

    /// <summary>
    /// Age 50+ elective-deferral catch-up.
    /// </summary>
    public required decimal DeferralCatchUp50 { get; init; }

    /// <summary>
    /// Elective-deferral catch-up for ages 60–63.
    /// </summary>
    public required decimal DeferralCatchUp60to63 { get; init; }

    /// <summary>
    /// Defined-contribution (415(c)) annual addition ceiling.
    /// </summary>
    public required decimal DefinedContributionLimit { get; init; }

    // Section 199A QBI thresholds for phase-in math.
    public required decimal Qbi199AThresholdSingle { get; init; }
    /// <summary>
    /// Joint counterpart of the single-filer threshold; the phase-in range is read starting from
    /// the threshold that matches the filing status.
    /// </summary>
    public required decimal Qbi199AThresholdMfj { get; init; }
    public required decimal Qbi199APhaseInRangeSingle { get; init; }
    public required decimal Qbi199APhaseInRangeMfj { get; init; }
    public required decimal Qbi199AMinimumDeduction { get; init; }
    public required decimal Qbi199AMinimumQbiFloor { get; init; }

    /// <summary>Annual HSA contribution limit for self-only coverage.</summary>
    public required decimal HsaContributionLimitSelf { get; init; }

    /// <summary>Annual HSA contribution limit for family coverage.</summary>
    public required decimal HsaContributionLimitFamily { get; init; }

    // IRMAA Tier 1 thresholds.
    public required decimal IrmaaTier1Single { get; init; }
    /// <summary>
    /// Joint counterpart of the single Tier 1 threshold.
    /// </summary>
    public required decimal IrmaaTier1Mfj { get; init; }

    /// <summary>
    /// Catch-up amount keyed by age at year end: the larger of DeferralCatchUp60to63 (ages 60–63)
    /// and DeferralCatchUp50 (age 50+); zero below 50.
    /// </summary>
    public decimal CatchUpForAgeAtYearEnd(int ageAtYearEnd) =>
        Math.Max((ageAtYearEnd >= 60 && ageAtYearEnd <= 63 ? DeferralCatchUp60to63 : decimal.Zero)
            , ageAtYearEnd >= 50 ? DeferralCatchUp50 : decimal.Zero);

    /// <summary>
    /// Free text kept with the year's figures.
    /// </summary>
    public required string Notes { get; init; }
}
