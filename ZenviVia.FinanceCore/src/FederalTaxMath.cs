namespace ZenviVia.FinanceCore;

/// <summary>
/// Federal ordinary-income bracket math over the yearly tables in <see cref="TaxYearTables"/>:
/// the tax on taxable income, the rate on the next dollar, the taxable share of Social Security,
/// the age-65 and OBBBA senior deductions, and the room a Roth conversion has under a bracket top
/// or a MAGI threshold. Calls without a tax year read the current year's tables.
/// </summary>
public static class FederalTaxMath
{
    // Social Security taxation thresholds (IRC §86) are fixed in statute and never indexed, so they
    // are not kept in the yearly tables.
    private const decimal SsBaseSingle = 25_000m;
    private const decimal SsAdjustedBaseSingle = 34_000m;
    private const decimal SsBaseJoint = 32_000m;
    private const decimal SsAdjustedBaseJoint = 44_000m;

    // OBBBA senior deduction: the per-person amount phases out by 6% of MAGI above these
    // statutory thresholds, for tax years 2025 through 2028.
    private const decimal SeniorBonusPhaseOutSingle = 75_000m;
    private const decimal SeniorBonusPhaseOutJoint = 150_000m;
    private const decimal SeniorBonusPhaseOutRate = 0.06m;
    private const int SeniorBonusFirstYear = 2025;
    private const int SeniorBonusLastYear = 2028;

    /// <summary>The six ascending ordinary-bracket tops for the current tax year.</summary>
    public static decimal[] BracketTops(bool single) => TopsOf(TaxYearTables.Current(), single);

    /// <summary>The current year's standard deduction, before any age-65 amounts.</summary>
    public static decimal StdDeduction(bool single)
    {
        var t = TaxYearTables.Current();
        return single ? t.StdDeductionSingle : t.StdDeductionMfj;
    }

    /// <summary>
    /// The taxable part of a year's Social Security benefits (IRC §86): provisional income is the
    /// other taxable income plus half the benefits; up to 50% of benefits is taxable above the base
    /// amount and up to 85% above the adjusted base amount.
    /// </summary>
    public static decimal TaxableSs(decimal ssAnnual, decimal otherTaxable, bool single = false)
    {
        if (ssAnnual <= 0m) return 0m;
        decimal baseAmount = single ? SsBaseSingle : SsBaseJoint;
        decimal adjustedBase = single ? SsAdjustedBaseSingle : SsAdjustedBaseJoint;
        decimal provisional = Math.Max(0m, otherTaxable) + ssAnnual * 0.5m;
        if (provisional <= baseAmount) return 0m;
        if (provisional <= adjustedBase)
            return Math.Min(0.5m * (provisional - baseAmount), 0.5m * ssAnnual);

        // Above the adjusted base: 85% of the excess plus the lesser of the first tier's cap and
        // half the benefits, never more than 85% of the benefits.
        decimal firstTier = Math.Min(0.5m * (adjustedBase - baseAmount), 0.5m * ssAnnual);
        return Math.Min(0.85m * (provisional - adjustedBase) + firstTier, 0.85m * ssAnnual);
    }

    /// <summary>
    /// The ordinary rate on the next dollar of taxable income: a figure exactly at a bracket top
    /// reads the next bracket's rate. Without a tax year the current tables are used.
    /// </summary>
    public static decimal MarginalRateAt(decimal taxable, bool single = false, int? taxYear = null)
    {
        var t = taxYear is { } y ? TaxYearTables.For(y) : TaxYearTables.Current();
        decimal[] tops = TopsOf(t, single);
        for (int k = 0; k < tops.Length; k++)
        {
            if (taxable < tops[k]) return t.FedBracketRates[k];
        }
        return t.FedBracketRates[tops.Length];
    }

    /// <summary>
    /// The long-term capital gains rate (0%, 15% or 20%) on the next dollar of gain stacked on the
    /// given ordinary taxable income.
    /// </summary>
    public static decimal LtcgRateAt(decimal ordinaryTaxable, bool single, int taxYear)
    {
        decimal[] breaks = LtcgBreaksOf(TaxYearTables.For(taxYear), single);
        if (ordinaryTaxable < breaks[0]) return 0m;
        return ordinaryTaxable < breaks[1] ? 0.15m : 0.20m;
    }

    /// <summary>
    /// Ordinary income tax on taxable income: each slice between bracket tops taxed at its rate.
    /// </summary>
    public static decimal IncomeTaxOn(decimal taxable, bool single, int taxYear)
    {
        if (taxable <= 0m) return 0m;
        var t = TaxYearTables.For(taxYear);
        decimal[] tops = TopsOf(t, single);
        decimal tax = 0m;
        decimal floor = 0m;
        for (int k = 0; k <= tops.Length; k++)
        {
            decimal top = k < tops.Length ? tops[k] : decimal.MaxValue;
            if (taxable <= floor) break;
            tax += (Math.Min(taxable, top) - floor) * t.FedBracketRates[k];
            floor = top;
        }
        return tax;
    }

    /// <summary>
    /// Tax on taxable income that includes long-term gains and qualified dividends (the IRS
    /// qualified-dividends-and-capital-gain worksheet): the gains stack on top of the ordinary
    /// part and are taxed at 0%, 15% and 20% by the breakpoints; the result never exceeds the
    /// all-ordinary tax.
    /// </summary>
    public static decimal TaxOnTaxableIncomeWithGains(decimal ordinaryTaxable, decimal gains, bool single, int taxYear)
    {
        decimal total = Math.Max(0m, ordinaryTaxable);
        decimal preferential = Math.Clamp(gains, 0m, total);
        decimal ordinaryPart = total - preferential;
        decimal[] breaks = LtcgBreaksOf(TaxYearTables.For(taxYear), single);

        decimal atZero = Math.Max(0m, Math.Min(total, breaks[0]) - ordinaryPart);
        decimal atFifteen = Math.Max(0m, Math.Min(total, breaks[1]) - Math.Max(ordinaryPart, breaks[0]));
        atFifteen = Math.Min(atFifteen, preferential - atZero);
        decimal atTwenty = preferential - atZero - atFifteen;

        decimal tax = IncomeTaxOn(ordinaryPart, single, taxYear) + atFifteen * 0.15m + atTwenty * 0.20m;
        return Math.Min(tax, IncomeTaxOn(total, single, taxYear));
    }

    /// <summary>
    /// The deduction a household's seniors add to the standard deduction: the age-65 additional
    /// standard deduction for each person 65 or older, plus the OBBBA senior bonus for 2025-2028,
    /// which phases out per person by 6% of MAGI above $75,000 ($150,000 joint). A year past the
    /// tables reads the latest table; a year past 2028 has no bonus.
    /// </summary>
    public static decimal ComputeSeniorDeduction(bool single, int seniorCount, decimal baselineMagi, int calendarYear)
    {
        if (seniorCount <= 0) return 0m;
        var t = TaxYearTables.For(calendarYear);
        decimal additional = (single ? t.AddlStdDeduction65Single : t.AddlStdDeduction65MfjPerSpouse) * seniorCount;

        decimal bonus = 0m;
        if (calendarYear >= SeniorBonusFirstYear && calendarYear <= SeniorBonusLastYear)
        {
            decimal threshold = single ? SeniorBonusPhaseOutSingle : SeniorBonusPhaseOutJoint;
            decimal reduction = Math.Max(0m, baselineMagi - threshold) * SeniorBonusPhaseOutRate;
            bonus = Math.Max(0m, t.SeniorBonusDeduction - reduction) * seniorCount;
        }
        return additional + bonus;
    }

    /// <summary>
    /// How much more ordinary income (a Roth conversion) fits before taxable income reaches the
    /// bracket top, counting the Social Security it drags into tax. Zero when already at or above.
    /// </summary>
    public static decimal ConversionHeadroom(decimal bracketTop, decimal realSs, decimal otherOrdinary, decimal deduction, bool single)
        => ConversionHeadroom(bracketTop, realSs, otherOrdinary, _ => deduction, single);

    /// <summary>
    /// Overload whose deduction is read at each trial MAGI (other income plus conversion plus
    /// taxable Social Security), for deductions that phase out with income such as
    /// <see cref="ComputeSeniorDeduction"/>.
    /// </summary>
    public static decimal ConversionHeadroom(decimal bracketTop, decimal realSs, decimal otherOrdinary, Func<decimal, decimal> deductionAtMagi, bool single)
    {
        decimal TaxableAt(decimal conversion)
        {
            decimal magi = MagiAt(conversion, realSs, otherOrdinary, single);
            return magi - deductionAtMagi(magi);
        }

        decimal startMagi = MagiAt(0m, realSs, otherOrdinary, single);
        decimal upper = Math.Max(0m, bracketTop + Math.Max(deductionAtMagi(startMagi), deductionAtMagi(0m)));
        return LargestWithin(TaxableAt, bracketTop, upper);
    }

    /// <summary>
    /// How much more ordinary income fits before MAGI (other income plus taxable Social Security)
    /// reaches the target, e.g. an IRMAA or NIIT threshold. Zero when already at or above.
    /// </summary>
    public static decimal ConversionToReachMagi(decimal targetMagi, decimal realSs, decimal otherOrdinary, bool single)
        => LargestWithin(c => MagiAt(c, realSs, otherOrdinary, single), targetMagi, Math.Max(0m, targetMagi));

    private static decimal MagiAt(decimal conversion, decimal realSs, decimal otherOrdinary, bool single)
    {
        decimal other = otherOrdinary + conversion;
        return other + TaxableSs(realSs, other, single);
    }

    // The largest amount, to the cent, at which the non-decreasing measure stays at or under the
    // limit, searched between zero and the upper bound.
    private static decimal LargestWithin(Func<decimal, decimal> measure, decimal limit, decimal upper)
    {
        if (measure(0m) >= limit) return 0m;
        if (measure(upper) <= limit) return Math.Floor(upper * 100m) / 100m;
        decimal lo = 0m, hi = upper;
        while (hi - lo > 0.0001m)
        {
            decimal mid = (lo + hi) / 2m;
            if (measure(mid) <= limit) lo = mid;
            else hi = mid;
        }
        decimal cents = Math.Floor(lo * 100m) / 100m;
        return measure(cents + 0.01m) <= limit ? cents + 0.01m : cents;
    }

    private static decimal[] TopsOf(TaxYearData t, bool single) => single ? t.FedBracketTopsSingle : t.FedBracketTopsMfj;

    private static decimal[] LtcgBreaksOf(TaxYearData t, bool single) => single ? t.FedLtcgBreaksSingle : t.FedLtcgBreaksMfj;
}
