/*
 * Builds one TaxYearData record per supported tax year in the static constructor and indexes them
 * by year, so every lookup reads the same three instances. The lookups differ on unknown years:
 * For clamps to the nearest table, while ForFilingYear throws, and the mileage helpers go through
 * the strict one. CurrentTaxYear is both the key of the newest table and, being const, the start
 * year compiled into callers such as TaxValleyMath; Current() reads the table stored under that
 * key.
 */
namespace ZenviVia.FinanceCore;

/// <summary>
/// Per-calendar-year federal income tax tables. Every numeric threshold
/// in FinanceCore/FederalTax.cs, Taxes.cs, and Withdrawal.cs should come
/// from `TaxYearTables.For(year)`, not from inline constants.
///
/// 2026 data comes from IRS Revenue Procedure 2025-32 (October 2025) and
/// IRS Notice 2026-10 (mileage rate, January 2026). Re-review each
/// November when the IRS publishes next year's inflation adjustments.
/// </summary>
public static class TaxYearTables
{
    /// <summary>
    /// As a const its value is copied into referencing code at compile time, so callers must be
    /// rebuilt when it changes.
    /// </summary>
    public const int CurrentTaxYear = 2026;
    /// <summary>
    /// The same instances stored in ByYear, exposed for callers that name a year directly.
    /// </summary>
    public static readonly TaxYearData Year2024;
    public static readonly TaxYearData Year2025;
    public static readonly TaxYearData Year2026;

    /// <summary>
    /// Private, so callers go through the lookup methods and get their clamping or throwing
    /// behaviour.
    /// </summary>
    private static readonly IReadOnlyDictionary<int, TaxYearData> ByYear;

    /// <summary>
    /// Runs once before any member is first used and sets all three fields plus ByYear, so no
    /// caller can see an unpopulated table.
    /// </summary>
    static TaxYearTables()
    {
        // Each bracket array holds six ascending taxable-income tops, which TaxValleyMath reads at
        // index 1 and 2 as the 12% and 22% ceilings; each capital-gains array holds two
        // breakpoints.
        Year2024 = new TaxYearData
        {
            Year = 2024,
            Authority = TaxAuthorityCatalog.FederalFor(2024),
            FedBracketTopsMfj    = [23_200m,  94_300m,  201_050m, 383_900m, 487_450m, 731_200m],
            FedBracketTopsSingle = [11_600m,  47_150m,  100_525m, 191_950m, 243_725m, 609_350m],
            FedLtcgBreaksMfj    = [94_050m,  583_750m],
            FedLtcgBreaksSingle = [47_025m,  518_900m],
            StdDeductionMfj = 29_200m,
            StdDeductionSingle = 14_600m,
            MileageRate = 0.67m,
            SsTaxableMax = 168_600m,
            AcaFplBase2Person = 19_720m,
            AcaFplBase1Person = 14_580m,
            AcaRule = "cap",
            AcaCapRate = 8.5m,
            AcaCliffMultiple = 4.0m,
            Section179DeductionCap = 1_220_000m,
            Section179PhaseOutThreshold = 3_050_000m,
            HeavySuvSection179Cap = 30_500m,
            Reportable1099NecThreshold = 600m,
            DeMinimisSafeHarborThreshold = 2_500m,
            AddlStdDeduction65Single = 1_950m,
            AddlStdDeduction65MfjPerSpouse = 1_550m,
            SeniorBonusDeduction = 0m,
            IraContributionLimit = 7_000m,
            IraCatchUpContribution = 1_000m,
            ElectiveDeferralLimit = 23_000m,
            DeferralCatchUp50 = 7_500m,
            DeferralCatchUp60to63 = 0m,
            DefinedContributionLimit = 69_000m,
            Qbi199AThresholdSingle = 191_950m,
            Qbi199AThresholdMfj = 383_900m,
            Qbi199APhaseInRangeSingle = 50_000m,
            Qbi199APhaseInRangeMfj = 100_000m,
            Qbi199AMinimumDeduction = 0m,
            Qbi199AMinimumQbiFloor = 0m,
            HsaContributionLimitSelf = 4_150m,
            HsaContributionLimitFamily = 8_300m,
            IrmaaTier1Single = 103_000m,
            IrmaaTier1Mfj = 206_000m,
            Notes = "2024: federal brackets + std deduction per Rev. Proc. 2023-34. Mileage $0.67/mi (Notice 2024-08). SS wage base $168,600. ACA enhanced PTC in effect (IRA, 8.5% cap, no cliff). Section 179 cap $1.22M / phase-out $3.05M (Rev. Proc. 2023-34 — earlier code carried the 2023 $1.16M/$2.89M figures by mistake). 1099-NEC reporting threshold $600. De-minimis safe harbor $2,500 (Reg. §1.263(a)-1(f), no AFS). Age-65 additional std deduction $1,950 single / $1,550 per spouse MFJ. No OBBBA senior bonus (pre-2025). IRMAA tier-1 $103,000 single / $206,000 MFJ (CMS)."
        };

        // First table with a nonzero SeniorBonusDeduction and a nonzero age 60 to 63 deferral
        // catch-up; the 2024 table carries zero for both.
        Year2025 = new TaxYearData
        {
            Year = 2025,
            Authority = TaxAuthorityCatalog.FederalFor(2025),
            FedBracketTopsMfj    = [23_850m,  96_950m,  206_700m, 394_600m, 501_050m, 751_600m],
            FedBracketTopsSingle = [11_925m,  48_475m,  103_350m, 197_300m, 250_525m, 626_350m],
            FedLtcgBreaksMfj    = [96_700m,  600_050m],
            FedLtcgBreaksSingle = [48_350m,  533_400m],
            StdDeductionMfj = 31_500m,
            StdDeductionSingle = 15_750m,
            MileageRate = 0.70m,
            SsTaxableMax = 176_100m,
            AcaFplBase2Person = 20_440m,
            AcaFplBase1Person = 15_060m,
            AcaRule = "cap",
            AcaCapRate = 8.5m,
            AcaCliffMultiple = 4.0m,
            Section179DeductionCap = 2_500_000m,
            Section179PhaseOutThreshold = 4_000_000m,
            HeavySuvSection179Cap = 31_300m,
            Reportable1099NecThreshold = 600m,
            DeMinimisSafeHarborThreshold = 2_500m,
            AddlStdDeduction65Single = 2_000m,
            AddlStdDeduction65MfjPerSpouse = 1_600m,
            SeniorBonusDeduction = 6_000m,
            IraContributionLimit = 7_000m,
            IraCatchUpContribution = 1_000m,
            ElectiveDeferralLimit = 23_500m,
            DeferralCatchUp50 = 7_500m,
            DeferralCatchUp60to63 = 11_250m,
            DefinedContributionLimit = 70_000m,
            Qbi199AThresholdSingle = 197_300m,
            Qbi199AThresholdMfj = 394_600m,
            Qbi199APhaseInRangeSingle = 50_000m,
            Qbi199APhaseInRangeMfj = 100_000m,
            Qbi199AMinimumDeduction = 0m,
            Qbi199AMinimumQbiFloor = 0m,
            HsaContributionLimitSelf = 4_300m,
            HsaContributionLimitFamily = 8_550m,
            IrmaaTier1Single = 106_000m,
            IrmaaTier1Mfj = 212_000m,
            Notes = "2025: federal brackets + std deduction per Rev. Proc. 2024-40. Mileage $0.70/mi. SS wage base $176,100. ACA enhanced PTC still in effect through 12/31/2025 (8.5% cap, no cliff). Section 179 cap $2.5M / phase-out $4M — raised by OBBBA (P.L. 119-21, July 2025) for tax years beginning after 12/31/2024, per the 2025 Form 4562 instructions (NOT the old $1.25M/$3.13M inflation figures). 1099-NEC threshold $600. De-minimis safe harbor $2,500. Age-65 additional std deduction $2,000 single / $1,600 per spouse MFJ. NEW OBBBA senior bonus $6,000/person 65+ (TY2025-2028, phases out 6% over $75k single / $150k MFJ). IRMAA tier-1 $106,000 single / $212,000 MFJ."
        };

        // The only table with AcaRule "cliff" and with nonzero QBI minimum-deduction values.
        Year2026 = new TaxYearData
        {
            Year = 2026,
            Authority = TaxAuthorityCatalog.FederalFor(2026),
            // Per Rev. Proc. 2025-32 (Oct 2025)
            FedBracketTopsMfj    = [24_800m,  100_800m, 211_400m, 403_550m, 512_450m, 768_700m],
            FedBracketTopsSingle = [12_400m,  50_400m,  105_700m, 201_775m, 256_225m, 640_600m],
            FedLtcgBreaksMfj    = [98_900m,  613_700m],
            FedLtcgBreaksSingle = [49_450m,  545_500m],
            StdDeductionMfj = 32_200m,
            StdDeductionSingle = 16_100m,
            MileageRate = 0.725m,             // Jan-Jun 2026, per Notice 2026-10
            SsTaxableMax = 184_500m,
            AcaFplBase2Person = 21_150m,
            AcaFplBase1Person = 15_650m,
            AcaRule = "cliff",
            AcaCapRate = 9.96m,               // statutory stair-step, 2026
            AcaCliffMultiple = 4.0m,
            Section179DeductionCap = 2_560_000m,
            Section179PhaseOutThreshold = 4_090_000m,
            HeavySuvSection179Cap = 32_000m,
            Reportable1099NecThreshold = 2_000m,    // OBBBA, payments after 2025
            DeMinimisSafeHarborThreshold = 2_500m,
            AddlStdDeduction65Single = 2_050m,
            AddlStdDeduction65MfjPerSpouse = 1_650m,
            SeniorBonusDeduction = 6_000m,
            IraContributionLimit = 7_500m,
            IraCatchUpContribution = 1_100m,
            ElectiveDeferralLimit = 24_500m,
            DeferralCatchUp50 = 8_000m,
            DeferralCatchUp60to63 = 11_250m,
            DefinedContributionLimit = 72_000m,
            Qbi199AThresholdSingle = 201_750m,   // Rev. Proc. 2025-32 threshold ($201,775 is the 24%-bracket top — NOT this)
            Qbi199AThresholdMfj = 403_500m,
            Qbi199APhaseInRangeSingle = 75_000m, // OBBBA §70105 — phase-in band widened from $50,000
            Qbi199APhaseInRangeMfj = 150_000m,   // OBBBA §70105 — phase-in band widened from $100,000
            // OBBBA §70105 — $400 minimum deduction for any taxpayer with at least
            // $1,000 of qualified business income from an active trade or business
            Qbi199AMinimumDeduction = 400m,
            Qbi199AMinimumQbiFloor = 1_000m,
            HsaContributionLimitSelf = 4_400m,
            HsaContributionLimitFamily = 8_750m,
            IrmaaTier1Single = 109_000m,
            IrmaaTier1Mfj = 218_000m,
            Notes = "2026: federal brackets + std deduction per Rev. Proc. 2025-32 (TCJA rates made permanent by OBBBA July 2025). Mileage $0.725/mi Jan-Jun (Notice 2026-10), $0.76/mi Jul-Dec (Announcement 2026-11). SS taxable max $184,500. ACA enhanced PTC expired 12/31/2025 — 400% FPL cliff reinstated, statutory cap rate 9.96% (vs 8.5% under IRA 2021-2025). Section 179 cap $2.56M / phase-out $4.09M (OBBBA $2.5M/$4M base inflation-indexed to 2026). 1099-NEC/MISC reporting threshold $2,000 (OBBBA raised it from $600 for payments made in 2026; inflation-indexed from 2027). Age-65 additional std deduction $2,050 single / $1,650 per spouse MFJ ($3,300 both). OBBBA senior bonus $6,000/person 65+ (TY2025-2028, phases out 6% over $75k single / $150k MFJ — sunset applied in the Tax Valley math by calendar year). IRMAA tier-1 $109,000 single / $218,000 MFJ. Section 199A (QBI) threshold $201,750 single / $403,500 MFJ (Rev. Proc. 2025-32 — diverges from the 24%-bracket top this year); OBBBA §70105 widened the phase-in to $75,000 single / $150,000 MFJ and added a $400 minimum deduction for $1,000+ of active-business QBI (both new for TY2026, inflation-indexed after). Re-review each November when IRS announces next year's tables."
        };

        // Indexer initializers overwrite rather than throw on a repeated key, so if CurrentTaxYear
        // equalled 2024 or 2025 the 2026 table would silently replace that entry.
        ByYear = new Dictionary<int, TaxYearData>
        {
            [2024] = Year2024,
            [2025] = Year2025,
            [CurrentTaxYear] = Year2026,
        };
    }

    /// <summary>Returns the table for the requested year; clamps to the nearest supported year on either side.</summary>
    public static TaxYearData For(int year)
    {
        // Exact match first; the fallback below runs only for years outside the dictionary.
        if (ByYear.TryGetValue(year, out var t)) return t;
        // Fall back to the nearest known year.
        var known = ByYear.Keys.OrderBy(k => k).ToArray();
        // Example: For(2020) is below the earliest key and returns the 2024 table.
        if (year < known[0]) return ByYear[known[0]];
        // Every other miss lands here; with consecutive keys 2024 to 2026 that means a later year,
        // so For(2030) returns the 2026 table.
        return ByYear[known[known.Length - 1]];
    }

    /// <summary>
    /// Exact membership only; unlike For, no clamping to a nearby year.
    /// </summary>
    public static bool IsSupportedYear(int year) => ByYear.ContainsKey(year);

    /// <summary>
    /// Returns the periods in ascending start order, which MileageRateForDate relies on when it
    /// takes the last one that has started.
    /// </summary>
    public static IReadOnlyList<(DateTime StartDate, decimal USDPerMile)> MileageRatePeriodsForYear(int year)
    {
        // The business mileage rate changes midyear in 2026: $0.725 from January 1
        // (Notice 2026-10) and $0.76 from July 1 (Announcement 2026-11). Every other
        // supported year prices business miles at one flat rate for the whole year.
        var t = ForFilingYear(year);
        // ForFilingYear above has already thrown for any unsupported year; here the first period's
        // rate comes from the table while the second is a literal, not a table field.
        if (year == CurrentTaxYear)    // the only year with a verified midyear change
            return
            [
                (new DateTime(year, 1, 1), t.MileageRate),
                (new DateTime(year, 7, 1), 0.76m),
            ];
        // Every other supported year gets a single period starting January 1.
        return [(new DateTime(year, 1, 1), t.MileageRate)];
    }

    public static decimal MileageRateForDate(DateTime tripDate)
    {
        // Picks the latest period that has started by the trip's date, ignoring time of day; a
        // mid-August 2026 trip takes the July rate of 0.76 and a March one gets 0.725. The first
        // period always starts January 1, so Last finds a match for any date in a supported year.
        return MileageRatePeriodsForYear(tripDate.Year)
            .Last(period => period.StartDate <= tripDate.Date)
            .USDPerMile;
    }

    public static TaxYearData ForFilingYear(int year)
    {
        // Strict lookup: unlike For, an unknown year is an error rather than a substitute table.
        if (!ByYear.TryGetValue(year, out var table))
        {
            // Lists the keys in ascending order, e.g. "2024, 2025, 2026".
            var supportedYears = string.Join(", ", ByYear.Keys.OrderBy(value => value));
            throw new NotSupportedException(
                $"Tax year {year} is not verified in this BrimeMex version. Supported years: {supportedYears}.");
        }

        return table;
    }

    /// <summary>
    /// CurrentTaxYear is always a key by construction, so this indexer lookup finds the newest
    /// table.
    /// </summary>
    public static TaxYearData Current() => ByYear[CurrentTaxYear];
    /// <summary>
    /// Ordered by year, oldest first, whatever order the dictionary enumerates in.
    /// </summary>
    public static IEnumerable<TaxYearData> AllYears() => ByYear.OrderBy(kv => kv.Key).Select(kv => kv.Value);
}
