using System.Globalization;

namespace ZenviVia.FinanceCore;

/// <summary>
/// What the QBI deduction is worth in federal tax: the tax before and after the deduction,
/// the saving, and the deduction actually applied against taxable income.
/// </summary>
public readonly record struct QbiTaxValue(
    decimal FederalTaxBeforeDollars,
    decimal FederalTaxAfterDollars,
    decimal FederalSavingDollars,
    decimal DeductionLoweringTaxableIncomeDollars);

/// <summary>
/// The federal Qualified Business Income (QBI) deduction under IRC §199A —
/// the up-to-20% deduction for owners of pass-through businesses (sole
/// proprietorships, partnerships, S corporations). Planning estimate.
///
/// The deduction is the lesser of (a) 20% of QBI, or (b) the greater of
/// 50% of W-2 wages, or 25% of W-2 wages + 2.5% of qualified property. For
/// incomes above the year's threshold the W-2/property limit phases in, and for a
/// <b>specified service business (SSTB)</b> the whole deduction phases out across the
/// phase-in range above the threshold. Overall: never more than 20% of taxable
/// income less net capital gains; a materially participating business with at least
/// the year's QBI floor gets at least the year's minimum deduction.
/// </summary>
public static class QbiDeductionMath
{
    /// <param name="materiallyParticipates">Whether the owner materially participates
    /// in the activity. Only a materially participating owner gets the minimum deduction;
    /// the default (false) leaves it out.</param>
    public static QbiDeductionResult Compute(
        decimal qualifiedBusinessIncome,
        bool isSstb,
        decimal w2Wages,
        decimal ubiaQualifiedProperty,
        decimal taxableIncomeBeforeQbi,
        decimal netCapitalGains,
        FilingStatus filing,
        int taxYear,
        bool materiallyParticipates = false)
        => Evaluate(qualifiedBusinessIncome, isSstb, w2Wages, ubiaQualifiedProperty,
            taxableIncomeBeforeQbi, netCapitalGains, filing, taxYear, materiallyParticipates,
            wholeDollars: true);

    /// <summary>
    /// The change in the §199A deduction from stepping QBI by <paramref name="qbiStep"/> and
    /// taxable income by <paramref name="taxableIncomeStep"/>, holding the business profile and
    /// participation constant, without rounding to whole dollars. QBI gets its own step because
    /// the two are independent inputs.
    /// </summary>
    public static decimal DeductionChange(
        decimal qualifiedBusinessIncome, decimal qbiStep, decimal taxableIncomeBeforeQbi,
        decimal taxableIncomeStep, bool isSstb, decimal w2Wages, decimal ubiaQualifiedProperty,
        decimal netCapitalGains, FilingStatus filing, int taxYear, bool materiallyParticipates = false)
    {
        // Both points are left unrounded so the difference is not swamped by whole-dollar steps.
        // Below the threshold, a $1 QBI step changes 20% of QBI by 0.20, which rounding would turn
        // into 0 or 1.
        var at = Evaluate(qualifiedBusinessIncome, isSstb, w2Wages, ubiaQualifiedProperty,
            taxableIncomeBeforeQbi, netCapitalGains, filing, taxYear, materiallyParticipates,
            wholeDollars: false);
        var above = Evaluate(qualifiedBusinessIncome + qbiStep, isSstb, w2Wages, ubiaQualifiedProperty,
            taxableIncomeBeforeQbi + taxableIncomeStep, netCapitalGains, filing, taxYear,
            materiallyParticipates, wholeDollars: false);
        return above.Deduction - at.Deduction;
    }

    private static QbiDeductionResult Evaluate(
        decimal qualifiedBusinessIncome,
        bool isSstb,
        decimal w2Wages,
        decimal ubiaQualifiedProperty,
        decimal taxableIncomeBeforeQbi,
        decimal netCapitalGains,
        FilingStatus filing,
        int taxYear,
        bool materiallyParticipates,
        bool wholeDollars)
    {
        var t = TaxYearTables.For(taxYear);
        // Every status other than Single uses the married-filing-jointly threshold and range.
        bool single = filing == FilingStatus.Single;
        // The loss flag is read from the raw input before clamping. A loss or zero QBI then yields
        // a zero computed deduction.
        bool loss = qualifiedBusinessIncome <= 0;
        decimal qbi = Math.Max(0, qualifiedBusinessIncome);
        decimal businessQbi = qbi;
        decimal wages = Math.Max(0, w2Wages);
        decimal property = Math.Max(0, ubiaQualifiedProperty);
        decimal tiBefore = Math.Max(0, taxableIncomeBeforeQbi);
        // tiBefore is already clamped to at least 0, so the Clamp bounds stay ordered (Math.Clamp
        // throws when min exceeds max). The overall cap's base therefore never goes negative.
        decimal gains = Math.Clamp(netCapitalGains, 0, tiBefore);

        decimal threshold = single ? t.Qbi199AThresholdSingle : t.Qbi199AThresholdMfj;
        decimal phaseIn = single ? t.Qbi199APhaseInRangeSingle : t.Qbi199APhaseInRangeMfj;
        decimal top = threshold + phaseIn;

        // Overall cap: 20% of taxable income less net capital gains.
        decimal overallCap = Round(0.20m * Math.Max(0, tiBefore - gains));

        QbiPhase phase;
        decimal phaseInFraction;
        // Income exactly at the threshold counts as below it, and income exactly at the top counts
        // as above. A zero-width range never reaches the division, because any income over the
        // threshold is then at or above the top.
        if (tiBefore <= threshold)
        {
            phase = QbiPhase.BelowThreshold;
            phaseInFraction = 0m;
        }
        else if (tiBefore >= top)
        {
            phase = QbiPhase.AbovePhaseIn;
            phaseInFraction = 1m;
        }
        else
        {
            phase = QbiPhase.PhaseIn;
            // E.g. a threshold of 100,000, a range of 50,000 and income of 125,000 give 0.5.
            phaseInFraction = (tiBefore - threshold) / phaseIn;
        }

        // An SSTB with income exactly at the top is already fully phased out.
        bool sstbPhasedOut = isSstb && phase == QbiPhase.AbovePhaseIn;

        // This figure is reported on the unhaircut QBI, apart from the deduction actually applied.
        decimal twentyPct = Round(0.20m * qbi);
        decimal wageLimit = 0m;
        bool wagesBound = false;
        bool spendingDependent = phase != QbiPhase.BelowThreshold && !sstbPhasedOut;
        decimal preCap;
        string label;

        if (phase == QbiPhase.BelowThreshold)
        {
            // Below the threshold wages and property play no part, so wageLimit stays 0 and
            // wagesBound stays false.
            preCap = Round(0.20m * businessQbi);
            label = "20% of your qualified business income";
        }
        else if (sstbPhasedOut)
        {
            // SSTB above the top of the phase-in: no deduction at all.
            preCap = 0m;
            label = "a specified-service business over the income threshold — the deduction fully phases out";
        }
        else
        {
            if (isSstb && phase == QbiPhase.PhaseIn)
            {
                // E.g. halfway through the range, only 50% of the QBI, wages and property count.
                decimal sstbHaircutFactor = 1m - phaseInFraction;
                businessQbi *= sstbHaircutFactor;
                wages *= sstbHaircutFactor;
                property *= sstbHaircutFactor;
            }

            decimal businessTwentyPct = 0.20m * businessQbi;
            decimal fiftyLimit = 0.50m * wages;
            decimal propertyLimit = 0.25m * wages + 0.025m * property;
            decimal combinedLimit = Math.Max(fiftyLimit, propertyLimit);
            // Round once to whole dollars — the combined limit taken whole, never the
            // two parts rounded separately.
            wageLimit = Round(combinedLimit);
            // A tie is labelled as the 50%-of-wages limit.
            wagesBound = fiftyLimit >= propertyLimit;

            // The unrounded limit is compared, so rounding cannot flip which rule applies.
            if (businessTwentyPct <= combinedLimit)
            {
                preCap = Round(businessTwentyPct);
                label = isSstb && phase == QbiPhase.PhaseIn
                    ? "20% of QBI after the SSTB phase-in haircut"
                    : "20% of your qualified business income";
            }
            else if (phase == QbiPhase.AbovePhaseIn)
            {
                preCap = wageLimit;
                label = wagesBound
                    ? "the 50%-of-W-2-wages limit"
                    : "the 25%-of-W-2 + 2.5%-of-property limit";
            }
            else
            {
                // E.g. 20% of QBI = 30,000, a limit of 10,000 and a fraction of 0.5 give a
                // reduction of 10,000 and a deduction of 20,000.
                decimal reduction = (businessTwentyPct - combinedLimit) * phaseInFraction;
                preCap = Round(businessTwentyPct - reduction);
                label = "the W-2-wage limit phasing in";
            }
        }

        // The overall cap applies on every path. A tie keeps the path's own label.
        decimal finalDeduction = Math.Min(preCap, overallCap);
        bool limitedByOverall = overallCap < preCap;
        if (limitedByOverall)
        {
            label = "20% of your taxable income minus net capital gains";
        }

        // The minimum deduction: an active business with at least the year's QBI floor
        // gets at least the year's minimum amount, when that beats the computed deduction.
        decimal minimumDeduction = t.Qbi199AMinimumDeduction;
        // businessQbi is the haircut QBI for a phasing-in SSTB, so the haircut can drop it below
        // the floor. A table minimum of 0 turns this off.
        bool minimumApplicable = minimumDeduction > 0 && !sstbPhasedOut && businessQbi >= t.Qbi199AMinimumQbiFloor
            && minimumDeduction > finalDeduction;
        decimal minimumValue = minimumApplicable && materiallyParticipates
            ? minimumDeduction
            : 0m;
        // Worked out apart from participation, so the result can report a minimum lost only for
        // lack of participation.
        bool blockedByStatus = minimumApplicable && !materiallyParticipates;
        decimal displayedDeduction = finalDeduction;
        if (minimumValue > 0)
        {
            // The minimum replaces the capped figure and can exceed the overall cap.
            // finalDeduction is still passed on separately.
            displayedDeduction = minimumValue;
            limitedByOverall = false;
            // Invariant culture keeps the thousands separator independent of the server's locale.
            label = $"the ${minimumDeduction.ToString("#,0", CultureInfo.InvariantCulture)} minimum deduction for an active business with at least ${t.Qbi199AMinimumQbiFloor.ToString("#,0", CultureInfo.InvariantCulture)} of QBI";
        }

        return new QbiDeductionResult(
            displayedDeduction, twentyPct, wageLimit, spendingDependent, wagesBound,
            overallCap, limitedByOverall, phase,
            Round2(phaseInFraction * 100m),
            isSstb, sstbPhasedOut, minimumValue, loss,
            threshold, top, taxYear, label, finalDeduction, materiallyParticipates,
            blockedByStatus);

        decimal Round(decimal v) => wholeDollars ? RoundHalfUp(v) : v;
    }

    /// <summary>
    /// Midpoints round away from zero, so 2.5 becomes 3, where the default banker's rounding would
    /// give 2.
    /// </summary>
    private static decimal RoundHalfUp(decimal value)
        => Math.Round(value, 0, MidpointRounding.AwayFromZero);

    private static decimal Round2(decimal value)
        => Math.Round(value, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// What the deduction is worth in dollars of federal tax. Tax is
    /// progressive, so the worth is the tax on the full taxable income — <paramref name="taxableIncomeBeforeQbi"/> —
    /// <b>minus</b> the tax on that income less the deduction, each on the stacked long-term-gain schedule.
    /// </summary>
    public static QbiTaxValue TaxValueOf(decimal deduction,
        decimal taxableIncomeBeforeQbi, decimal netCapitalGains, FilingStatus filing, int taxYear)
    {
        bool single = filing == FilingStatus.Single;
        decimal before = Math.Max(0, taxableIncomeBeforeQbi);
        decimal gains = Math.Clamp(netCapitalGains, 0, before);
        // The deduction is capped at taxable income so the after-deduction income never goes
        // negative. The returned deduction is this capped figure.
        decimal d = Math.Min(Math.Max(0, deduction), before);

        decimal taxBefore = FederalTaxMath.TaxOnTaxableIncomeWithGains(before, gains, single, taxYear);
        // The same gains amount is passed on both sides, and only the total taxable income drops.
        decimal taxAfter = FederalTaxMath.TaxOnTaxableIncomeWithGains(before - d, gains, single, taxYear);
        return new QbiTaxValue(taxBefore, taxAfter, taxBefore - taxAfter, d);
    }
}

/// <summary>
/// What the QBI deduction is worth in federal tax, and what the state QBI deduction is
/// worth on top of the state return, side by side. Separate from
/// <see cref="QbiDeductionResult"/> because the state value needs the user's own state rate and
/// tax-health state, which the federal calculation does not.
/// </summary>
/// <param name="FederalValue">The federal tax saving, in whole dollars.</param>
/// <param name="StateValue">The deduction × the state's share of it × the state rate, in whole dollars.</param>
/// <param name="TotalValue">Federal plus state.</param>
public readonly record struct StateQbiTaxValue(
    decimal FederalValue,
    decimal StateValue,
    decimal TotalValue,
    decimal StateRatePct,
    decimal StateShare,
    StateQbiBenefit State);

public static class QbiTaxValueMath
{
    /// <summary>
    /// Both values in whole dollars, so the figures the user drags are the figures this tool
    /// would file. <paramref name="stateRatePct"/> is the user's own marginal rate from the
    /// *Tax Health* projection — never a state average — and is ignored entirely for a state
    /// that allows none of the deduction, which rightly shows as $0.
    /// </summary>
    public static StateQbiTaxValue Compute(
        QbiTaxValue federal, decimal stateRatePct, StateQbiBenefit state)
    {
        decimal share = Math.Clamp(state.Share, 0m, 1m);
        // A state allowing none of the deduction reports a rate of 0. A negative rate is treated
        // as 0.
        decimal rate = share > 0 ? Math.Max(0, stateRatePct) : 0m;

        // Both values rounded to whole dollars.
        decimal federalValue = Math.Round(federal.FederalSavingDollars, 0, MidpointRounding.AwayFromZero);
        // E.g. a deduction of 10,000, a share of 0.5 and a 5% rate give 250.
        decimal stateValue = Math.Round(
            Math.Max(0, federal.DeductionLoweringTaxableIncomeDollars) * share * rate / 100m,
            0, MidpointRounding.AwayFromZero);

        // The total is built from the rounded parts, so it always equals the sum of the two shown
        // figures.
        return new StateQbiTaxValue(
            federalValue,
            stateValue,
            federalValue + stateValue,
            rate,
            share,
            state);
    }
}
