/*
 * Works out the tax rate on one more dollar for five income types, as labeled components whose
 * rounded percentages add up to the shown total. Both public entry points call Resolve, which uses
 * Context.Build to make one or two Context snapshots from the same inputs. BuildSegment then turns
 * a context into a SegmentRate by calling the Add* helpers in a fixed order for each type. Context
 * gathers the bracket, payroll-tax, state and §199A figures once, so every segment shares them.
 * Only the self-employment segment can get its own context, chosen between a specified-service and
 * a non-specified-service reading of the §199A deduction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ZenviVia.FinanceCore;

/// <summary>
/// A rate per <em>income type</em> for the next dollar — the full stack (federal + FICA or SECA + state + the special
/// surtaxes), with every component listed so the rate is an arithmetic sum the page can show.
/// </summary>
/// <remarks>
/// Ordinary earnings carry the employee's half of FICA and the additional Medicare surtax once earned income is over
/// the line (Form 8959); passive ordinary income skips FICA; investment ordinary income and qualified dividends /
/// long-term gains add the 3.8% NIIT once MAGI is over the threshold (IRC §1411); long-term gains read the
/// preferential band stacked on ordinary taxable income. Net SE profit pays SECA on 92.35% of the profit — 12.4% +
/// 2.9% under the Social Security wage base, 2.9% beyond it — reads the federal bracket past the half-SE deduction,
/// and carries the §199A qualified business income deduction as its own line.
/// </remarks>
public static class MarginalStackMath
{
    /// <summary>
    /// Serves as the label of every QBI component and, in Resolve, as the key for finding that
    /// component in the other reading's segment, so both uses stay matched through this one
    /// constant.
    /// </summary>
    private const string QbiLabel = "Qualified business income deduction (§199A)";

    /// <summary>
    /// Every income type's rate for the next dollar in a single pass, so filing and year resolution runs once rather
    /// than once per type — <see cref="RateForNextDollar"/> answers one type for a caller that only needs one.
    /// </summary>
    public static NextDollarBreakdown AllSegments(
        decimal annualHouseholdIncome,
        decimal currentMagi,
        decimal netInvestmentIncome,
        decimal earnedIncomeYtd,
        decimal scheduleCNetProfit,
        FilingStatus filing,
        string? stateCode,
        int taxYear,
        decimal w2OasdiWagesYtd = 0m,
        decimal? netCapitalGains = null,
        bool? isSstb = null)
    {
        // Resolve returns the context for the four non-SE types first and the SE context second;
        // the tuple is split here so each type gets its own.
        var (gainsContext, sstbContext) =
            Resolve(annualHouseholdIncome, currentMagi, netInvestmentIncome, earnedIncomeYtd,
                scheduleCNetProfit, filing, stateCode, taxYear, w2OasdiWagesYtd, netCapitalGains, isSstb);

        // Follows the NextDollarBreakdown constructor order: the five segments, then the tax year
        // and whether a state rate was found, taken from the gains context (every context is built
        // with the same state code and year).
        return new NextDollarBreakdown(
            BuildSegment(MarginalIncomeType.OrdinaryEarned, gainsContext),
            BuildSegment(MarginalIncomeType.OrdinaryPassive, gainsContext),
            BuildSegment(MarginalIncomeType.OrdinaryInvestment, gainsContext),
            BuildSegment(MarginalIncomeType.LtcgQualifiedDividend, gainsContext),
            BuildSegment(MarginalIncomeType.SelfEmployment, sstbContext),
            taxYear,
            gainsContext.HasState);
    }

    /// <summary>
    /// The rate for <paramref name="incomeType"/> on the next dollar. Same resolution as <see cref="AllSegments"/>.
    /// </summary>
    public static SegmentRate RateForNextDollar(
        MarginalIncomeType incomeType,
        decimal annualHouseholdIncome,
        decimal currentMagi,
        decimal netInvestmentIncome,
        decimal earnedIncomeYtd,
        decimal scheduleCNetProfit,
        FilingStatus filing,
        string? stateCode,
        int taxYear,
        decimal w2OasdiWagesYtd = 0m,
        decimal? netCapitalGains = null,
        bool? isSstb = null)
    {
        var (gainsContext, sstbContext) =
            Resolve(annualHouseholdIncome, currentMagi, netInvestmentIncome, earnedIncomeYtd,
                scheduleCNetProfit, filing, stateCode, taxYear, w2OasdiWagesYtd, netCapitalGains, isSstb);

        // Only SelfEmployment reads the SE context, the same choice AllSegments makes for each
        // type.
        return BuildSegment(incomeType, incomeType == MarginalIncomeType.SelfEmployment ? sstbContext : gainsContext);
    }

    /// <summary>
    /// Builds the context once. When there is SE profit inside or above the §199A band, both the specified-service
    /// and the other reading are built: the SE line uses the answered one (or, with no answer, the one with the
    /// higher rate) and carries the other reading's QBI line and total for its disclosure.
    /// </summary>
    private static (Context Gains, Context Sstb) Resolve(
        decimal annualHouseholdIncome,
        decimal currentMagi,
        decimal netInvestmentIncome,
        decimal earnedIncomeYtd,
        decimal scheduleCNetProfit,
        FilingStatus filing,
        string? stateCode,
        int taxYear,
        decimal w2OasdiWagesYtd,
        decimal? netCapitalGains,
        bool? isSstb)
    {
        // Every context comes from the same inputs and differs only in the SSTB flag; the last
        // argument records whether the caller answered, which later decides whether the disclosure
        // says the higher-rate case was assumed.
        Context ContextFor(bool sstb) =>
            Context.Build(annualHouseholdIncome, currentMagi, netInvestmentIncome, earnedIncomeYtd,
                scheduleCNetProfit, filing, stateCode, taxYear, w2OasdiWagesYtd, netCapitalGains, sstb,
                isSstb is not null);

        // This first context only decides whether the two-reading work below is needed; with no
        // answer it uses the specified-service reading.
        var sstbContext = ContextFor(isSstb ?? true);
        // When profit is zero or negative, or taxable income is below the §199A threshold, one
        // context serves the SE line and every other line, and no other reading is built.
        if (scheduleCNetProfit <= 0m || sstbContext.QbiPhase == QbiPhase.BelowThreshold)
            return (sstbContext, sstbContext);

        // Both readings are built explicitly so the two SE segments can be compared, and the
        // unused one can supply its QBI line and total to the disclosure.
        sstbContext = ContextFor(true);
        var nonSstbContext = ContextFor(false);
        var sstbSeSegment = BuildSegment(MarginalIncomeType.SelfEmployment, sstbContext);
        var nonSstbSeSegment = BuildSegment(MarginalIncomeType.SelfEmployment, nonSstbContext);

        // With no answer, the reading with the higher total SE rate wins, and a tie goes to
        // specified service because of >=; for example, 31.2% against 29.8% picks specified
        // service.
        var useSstb = isSstb ?? sstbSeSegment.TotalRatePct >= nonSstbSeSegment.TotalRatePct;
        var otherSegment = useSstb ? nonSstbSeSegment : sstbSeSegment;
        // Context is a record struct, so with makes a copy; only this SE copy carries the other
        // reading's figures, which Build leaves at zero.
        var seContext = (useSstb ? sstbContext : nonSstbContext) with
        {
            QbiOtherLinePct = otherSegment.Components.Where(x => x.Label == QbiLabel).Sum(x => x.RatePct),
            QbiOtherTotalPct = otherSegment.TotalRatePct
        };
        // The non-SE types use the non-specified-service reading only when the caller answered
        // false; with no answer they use the specified-service context, whose QBI deduction lowers
        // ordinary taxable income when gains are known.
        return (isSstb is false ? nonSstbContext : sstbContext, seContext);
    }

    /// <summary>
    /// Appends components in display order; the order of calls within each case is the order the
    /// page lists the lines.
    /// </summary>
    private static SegmentRate BuildSegment(MarginalIncomeType type, Context c)
    {
        var components = new List<RateComponent>();
        switch (type)
        {
            case MarginalIncomeType.OrdinaryEarned:
                AddFederalOrdinary(components, c);
                AddEmployeeFica(components, c);
                AddState(components, c, MarginalIncomeType.OrdinaryEarned);
                AddEarnedSurtax(components, c);
                break;
            case MarginalIncomeType.OrdinaryPassive:
                AddFederalOrdinary(components, c);
                AddState(components, c, MarginalIncomeType.OrdinaryPassive);
                break;
            case MarginalIncomeType.OrdinaryInvestment:
                AddFederalOrdinary(components, c);
                if (c.NiitApplies)
                    components.Add(new RateComponent("Net Investment Income Tax",
                        Round2(3.8m),
                        false,
                        "3.8% — MAGI is over the " + Money(c.NiitThreshold) +
                        " threshold (IRC §1411) and this is net investment income"));
                AddState(components, c, MarginalIncomeType.OrdinaryInvestment);
                break;
            case MarginalIncomeType.LtcgQualifiedDividend:
                components.Add(new RateComponent("Federal long-term capital gains",
                    Round2(c.LtcgRate * 100m),
                    false,
                    "preferential " + Pct(c.LtcgRate) + " band — gains stack on " + Money(c.OrdinaryTaxable) +
                    " of ordinary taxable income (" + c.Year + ")"));
                if (c.NiitApplies)
                    components.Add(new RateComponent("Net Investment Income Tax",
                        Round2(3.8m),
                        false,
                        "3.8% — MAGI is over the " + Money(c.NiitThreshold) +
                        " threshold (IRC §1411) and you have net investment income"));
                AddState(components, c, MarginalIncomeType.LtcgQualifiedDividend);
                break;
            case MarginalIncomeType.SelfEmployment:
                AddSelfEmployment(components, c);
                break;
        }
        // The total sums rates that are already rounded, so the shown parts add exactly to the
        // shown total; the segment is marked approximate when any component is.
        return new SegmentRate(type, components.Sum(x => x.RatePct), components,
            components.Any(x => x.Approx), c.IncomeKnown, c.HasState);
    }

    /// <summary>
    /// The federal line shared by the three ordinary types. Below the standard deduction FedRate is
    /// zero and the text says so; otherwise the text names the taxable income the bracket was read
    /// at and any QBI deduction counted. Every status other than Single is worded as married filing
    /// jointly.
    /// </summary>
    private static void AddFederalOrdinary(List<RateComponent> components, Context c) =>
        components.Add(new RateComponent("Federal income tax",
            Round2(c.FedRate * 100m), false,
            c.BelowStdDeduction
                ? "your next dollar is still absorbed by the " + Money(c.StdDeduction) + " standard deduction — 0% until your income passes it"
                : "marginal bracket at " + Money(c.OrdinaryTaxable) + " taxable income" +
                  (c.QbiDeduction > 0m
                      ? " — after the " + Money(c.QbiDeduction) + " qualified business income deduction"
                      : "") + " (" + c.Year + ", " + (c.Single ? "single" : "married filing jointly") + ")"));

    private static void AddEmployeeFica(List<RateComponent> components, Context c)
    {
        // The 1.45% Medicare share is always included; 6.2% Social Security is added only while
        // W-2 OASDI wages are under the wage base, giving 7.65% or 1.45%.
        var employeeFicaRate = 0.0145m + (c.W2OasdiUnderBase ? 0.062m : 0m);
        components.Add(new RateComponent("Social Security & Medicare (employee FICA)",
            Round2(employeeFicaRate * 100m), false,
            c.W2OasdiUnderBase
                ? "6.2% Social Security under the " + Money(c.SsWageBase) +
                  " wage base + 1.45% Medicare — your share; the employer's matching half isn't yours"
                : "1.45% Medicare only — W-2 Social Security wages are already past the " + Money(c.SsWageBase) +
                  " wage base; the employer's matching half isn't yours"));
    }

    private static void AddEarnedSurtax(List<RateComponent> components, Context c)
    {
        // Added only once year-to-date earned income has reached the threshold set in Build.
        if (!c.EarnedSurtaxApplies) return;
        components.Add(new RateComponent("Additional Medicare (0.9%)",
            Round2(0.9m), false,
            "0.9% on earned income over " + Money(c.AddlMedThreshold) + " (Form 8959)"));
    }

    private static void AddState(List<RateComponent> components, Context c, MarginalIncomeType type)
    {
        // Because && binds tighter than ||, this skips the line when there is no state data, or
        // when the rate is zero and nothing needs disclosing; a zero-rate state still shows if
        // disclosure is needed.
        if (!c.HasState || c.StateRatePct <= 0m && !c.StateNeedsDisclosure) return;
        // The state line for long-term gains is always marked approximate, whatever the state data
        // says.
        var approx = c.StateApprox || type == MarginalIncomeType.LtcgQualifiedDividend;
        components.Add(new RateComponent("State income tax", Round2(c.StateRatePct), approx || c.StateNeedsDisclosure, c.StateBasis));
    }

    private static void AddSelfEmployment(List<RateComponent> components, Context c)
    {
        // SECA applies to 92.35% of the profit dollar: 0.9235 × (0.124 + 0.029) = 0.1412955, shown
        // as 14.13%. Past the wage base it is 0.9235 × 0.029 = 0.0267815, shown as 2.68%. Under
        // the floor it is zero. Build computes the same rate for QbiSlope.
        var seRate = c.SeBelowFloor
            ? 0m
            : 0.9235m * ((c.SeOasdiApplies ? 0.124m : 0m) + 0.029m);

        components.Add(new RateComponent("Self-employment tax (SECA)", Round2(seRate * 100m), false,
            c.SeBelowFloor
                ? "below the " + Money(400m) +
                  " net-earnings filing floor — no self-employment tax yet (Schedule SE)"
                : c.SeOasdiApplies
                    ? "92.35% of profit × (12.4% Social Security + 2.9% Medicare)"
                    : "92.35% of profit × 2.9% Medicare — past the Social Security wage base, so no more OASDI"));

        // Additional Medicare on SE income also falls on the 92.35% base: 0.9235 × 0.9 = 0.83115,
        // shown as 0.83%. The line is skipped under the floor.
        if (c.EarnedSurtaxApplies && !c.SeBelowFloor)
            components.Add(new RateComponent("Additional Medicare (0.9%)",
                Round2(0.9235m * 0.9m), false,
                "0.9% on earned income over " + Money(c.AddlMedThreshold) + " (Form 8959)"));

        // The above-the-line half-SE deduction cuts taxable income, so the bracket applies only to what's left of
        // each profit dollar.
        var seOneHalfDeduct = seRate / 2m;
        // Example: seRate 0.1412955 halves to 0.07064775, so 0.92935225 of each profit dollar
        // stays taxable; at a 22% bracket fedRate is 0.2044575, shown as 20.45%. Under the floor
        // seRate is zero, so the whole bracket applies.
        var fedFraction = 1m - seOneHalfDeduct;
        var fedRate = c.FedRate * fedFraction;
        components.Add(c.SeBelowFloor
            ? new RateComponent("Federal income tax", Round2(fedRate * 100m), false,
                Pct(c.FedRate) + " bracket on the whole profit dollar — under the " +
                Money(400m) + " net-earnings floor there is no self-employment tax to deduct")
            : new RateComponent("Federal income tax (after ½ SE deduction)",
                Round2(fedRate * 100m), false,
                Pct(c.FedRate) + " bracket on the " + Pct(1m - seOneHalfDeduct) +
                " of each profit dollar left after the half-SE deduction"));

        // Passes fedRate, already scaled by the after-half-SE fraction, so the QBI line prices 20%
        // of the same taxable slice.
        AddQbi(components, c, fedRate);
        AddState(components, c, MarginalIncomeType.SelfEmployment);
    }

    private static void AddQbi(List<RateComponent> components, Context c, decimal fedSliceFraction)
    {
        // No QBI line when the next dollar isn't taxed federally, since a deduction would then
        // save nothing.
        if (c.BelowStdDeduction || c.FedRate <= 0m) return;

        // Appended to every QBI basis text; with gains unknown, Build leaves the deduction out of
        // ordinary taxable income, so the bracket was read before it.
        var unknownGains = c.QbiGainsKnown ? ""
            : "; your bracket above is read before this deduction because net capital gains aren't known here";

        // In or above the phase-in band the taper and the wage/property wording apply, so that
        // case is handled separately.
        if (c.QbiPhase != QbiPhase.BelowThreshold)
        {
            AddQbiInOrAboveBand(components, c, QbiLabel, unknownGains);
            return;
        }

        string basis;
        // QbiCliffTo is nonzero only when the minimum deduction starts with the next profit
        // dollar; that lump can't be a per-dollar rate, so the line is 0% and approximate.
        if (c.QbiCliffTo > 0m)
        {
            // Just under the minimum deduction's QBI floor: the next dollar steps the deduction up at once.
            var taxData = TaxYearTables.For(c.Year);
            components.Add(new RateComponent(QbiLabel, 0m, true,
                "your qualified business income is just under the " + Money(taxData.Qbi199AMinimumQbiFloor) +
                " floor for the " + Money(taxData.Qbi199AMinimumDeduction) +
                " minimum deduction, so the next dollar crosses it: the deduction jumps from " +
                Money(c.QbiDeductionNow) + " to " + Money(c.QbiCliffTo) +
                " at once — a one-time step a per-dollar rate can't show, so it is left out of this rate (Form 8995)" + unknownGains));
            return;
        }
        // The flat minimum is already in force and the taxable-income cap doesn't bind, so another
        // dollar leaves the deduction unchanged. The rate is 0, approximate only when gains are
        // unknown.
        if (c.QbiMinimumApplied > 0m && !c.QbiOverallLimitBinds)
        {
            // The flat minimum deduction applies, so the next dollar doesn't move it.
            components.Add(new RateComponent(QbiLabel, 0m, !c.QbiGainsKnown,
                "the flat " + Money(c.QbiMinimumApplied) + " minimum deduction applies to about " + Money(c.QbiBase) +
                " of qualified business income (20% would be less), so the next dollar doesn't change it (Form 8995)" +
                unknownGains));
            return;
        }

        // Both texts describe the same rate; the first adds that the cap at 20% of taxable income
        // binds and rises with the next dollar.
        basis = c.QbiOverallLimitBinds
            ? "20% of each profit dollar (after the half-SE deduction) is deductible — " + Money(c.TaxableBeforeQbi) +
              " taxable income is under the " + Money(c.QbiThreshold) +
              " threshold, so no wage or property limit applies; the deduction is capped at 20% of taxable income, and the next dollar raises that cap (Form 8995; the QBI calculator shows the full-year figure)"
            : "20% of each profit dollar (after the half-SE deduction) is deductible — " + Money(c.TaxableBeforeQbi) +
              " taxable income is under the " + Money(c.QbiThreshold) +
              " threshold, so no wage or property limit applies (Form 8995; the QBI calculator shows the full-year figure)";
        // Negative because the deduction lowers tax: with fedSliceFraction 0.2044575, −0.20 ×
        // 0.2044575 × 100 = −4.08915, shown as −4.09%.
        components.Add(new RateComponent(QbiLabel,
            Round2(-0.20m * fedSliceFraction * 100m), !c.QbiGainsKnown,
            basis + unknownGains));
    }

    private static void AddQbiInOrAboveBand(List<RateComponent> components, Context c, string label, string unknownGains)
    {
        // The dollar range of the phase-in band, printed in every in-band text.
        var band = Money(c.QbiThreshold) + "–" + Money(c.QbiPhaseInTop);
        var taxData = TaxYearTables.For(c.Year);

        // The minimum deduction starting or ending on the next dollar is a lump, so it shows as 0%
        // and approximate. This check comes before the phase checks below.
        if (c.QbiCliffTo > 0m || c.QbiMinimumEnds)
        {
            components.Add(new RateComponent(label, 0m, true,
                "assuming no business wages or qualified property, the next dollar " + (c.QbiMinimumEnds ? "ends" : "starts") +
                " the " + Money(taxData.Qbi199AMinimumDeduction) + " minimum deduction, so the deduction " +
                (c.QbiMinimumEnds ? "drops" : "jumps") + " from " + Money(c.QbiDeductionNow) + " to " + Money(c.QbiDeductionNext) +
                " at once — a one-time step a per-dollar rate can't show, so it is left out of this rate (Form 8995-A). " +
                "Business wages or qualified property can make the actual rate higher or lower. The QBI calculator models wages and property" + unknownGains));
        }
        else if (c.QbiPhase == QbiPhase.AbovePhaseIn)
        {
            // QbiSlope came from Build with the after-half-SE fraction already applied, so it is
            // priced here at the plain bracket rate.
            components.Add(new RateComponent(label, Round2(-c.FedRate * c.QbiSlope * 100m), true,
                Money(c.TaxableBeforeQbi) + " taxable income is above the §199A phase-in band (" + band +
                "). A specified service business gets no deduction there, and any other business gets only what its " +
                "W-2 wages and qualified property allow — assumed to be none here" +
                (c.QbiMinimumApplied > 0m ? ", which leaves the flat " + Money(c.QbiMinimumApplied) + " minimum" : "") +
                " — so the next dollar has nothing to change. " +
                "Business wages or qualified property can make the actual rate higher or lower. The QBI calculator models wages and property" + unknownGains));
        }
        else if (c.QbiMinimumApplied > 0m && !c.QbiOverallLimitBinds)
        {
            // Inside the band the taper has fallen below the flat minimum, which the next dollar doesn't move.
            components.Add(new RateComponent(label, 0m, true,
                Money(c.TaxableBeforeQbi) + " taxable income is inside the §199A phase-in band (" + band +
                "), where the deduction has phased down below the flat " + Money(c.QbiMinimumApplied) +
                " minimum under the no-business-wages/property assumption, so the next dollar doesn't change it (Form 8995-A). " +
                "Business wages or qualified property can make the actual rate higher or lower. The QBI calculator models wages and property" + unknownGains));
        }
        else
        {
            // In band with the taper biting: the deduction's change per profit dollar, priced at the federal rate.
            var slope = c.QbiSlope;
            // Names the reading actually used, which Resolve chose from the caller's answer or by
            // comparing rates.
            var type = c.QbiSstbUsed
                ? "a specified service business (consulting, law, health, accounting and similar)"
                : "a business that isn't a specified service (consulting, law, health, accounting and similar)";
            // With no answer, the note says the higher-rate case was picked and asks for an
            // answer; otherwise it confirms that the caller's answer was used.
            var answerNote = c.QbiSstbAnswer is null
                ? "Tax Ready doesn't have your answer on whether this business is a specified service, so this uses the case with the higher rate here; answer it in Tax Ready to replace this assumption."
                : "That's your Tax Ready answer.";
            // A slope of zero or below means each profit dollar shrinks the deduction; the sign is
            // flipped so Cents prints a positive amount.
            var slopeNote = slope <= 0m
                ? "each profit dollar shrinks the deduction by about " + Cents(-slope)
                : "each profit dollar adds about " + Cents(slope) + " to the deduction";
            // Introduces the figures of the reading not used, which Resolve copied into
            // QbiOtherLinePct and QbiOtherTotalPct.
            var otherNote = c.QbiSstbUsed
                ? "If the business isn't a specified service"
                : "If the business is a specified service";
            // Invariant culture keeps the decimal point fixed in the two percentages printed
            // below.
            var inv = CultureInfo.InvariantCulture;

            // A shrinking deduction raises tax, so a negative slope gives a positive line: FedRate
            // 0.24 with slope −0.10 gives −0.24 × −0.10 × 100 = 2.4%.
            components.Add(new RateComponent(label, Round2(-c.FedRate * slope * 100m),
                true,
                Money(c.TaxableBeforeQbi) + " taxable income is inside the §199A phase-in band (" + band +
                "): the taxable-income range where the deduction phases down as income rises. Figured for " + type +
                " paying no W-2 wages and owning no qualified property (equipment and other property it uses), " + slopeNote +
                " (Form 8995-A). " + answerNote + " " + otherNote +
                ", this line is " + c.QbiOtherLinePct.ToString("0.##", inv) + "% and the rate about " +
                c.QbiOtherTotalPct.ToString("0.##", inv) + "%. " +
                "Business wages or qualified property can make the actual rate higher or lower. The QBI calculator models wages and property" + unknownGains));
        }
    }

    // Rounded half away from zero rather than .NET's default banker's rounding.
    private static decimal Round2(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);

    // Invariant $0.00 for the per-dollar QBI change printed in its basis string.
    private static string Cents(decimal dollars) => dollars.ToString("$0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Whole-dollar US currency with grouping, whatever the thread culture; for example, 200000
    /// prints as "$200,000".
    /// </summary>
    private static string Money(decimal value) => value.ToString("C0", CultureInfo.GetCultureInfo("en-US"));

    // 0.##: no padded decimals on whole or one-decimal rates.
    private static string Pct(decimal fraction) =>
        (fraction * 100m).ToString("0.##", CultureInfo.InvariantCulture) + "%";

    /// <summary>
    /// A snapshot of every figure the Add* helpers read. Build fills every field except
    /// QbiOtherLinePct and QbiOtherTotalPct, which Resolve sets only on the SE copy.
    /// </summary>
    private readonly record struct Context(
        bool Single,
        int Year,
        bool IncomeKnown,
        decimal OrdinaryTaxable,
        decimal FedRate,
        decimal LtcgRate,
        bool BelowStdDeduction,
        decimal StdDeduction,
        bool HasState,
        decimal StateRatePct,
        bool StateApprox,
        string StateBasis,
        bool StateNeedsDisclosure,
        bool EarnedSurtaxApplies,
        bool NiitApplies,
        bool SeOasdiApplies,
        bool SeBelowFloor,
        decimal AddlMedThreshold,
        decimal NiitThreshold,
        decimal SsWageBase,
        bool W2OasdiUnderBase,
        decimal TaxableBeforeQbi,
        decimal QbiDeduction,
        bool QbiGainsKnown,
        QbiPhase QbiPhase,
        decimal QbiMinimumApplied,
        bool QbiOverallLimitBinds,
        decimal QbiBase,
        decimal QbiThreshold,
        decimal QbiPhaseInTop,
        decimal QbiDeductionNow,
        decimal QbiCliffTo,
        bool QbiMinimumEnds,
        decimal QbiDeductionNext,
        bool? QbiSstbAnswer,
        bool QbiSstbUsed,
        decimal QbiSlope,
        decimal QbiOtherLinePct,
        decimal QbiOtherTotalPct)
    {
        /// <summary>
        /// Derives every field from the raw inputs; sstb picks the §199A reading and answered
        /// records whether that choice came from the caller.
        /// </summary>
        public static Context Build(
            decimal annualHouseholdIncome,
            decimal currentMagi,
            decimal netInvestmentIncome,
            decimal earnedIncomeYtd,
            decimal scheduleCNetProfit,
            FilingStatus filing,
            string? stateCode,
            int taxYear,
            decimal w2OasdiWagesYtd = 0m,
            decimal? netCapitalGains = null,
            bool sstb = true,
            bool answered = false)
        {
            // Only Single counts as single; every other filing status takes the joint standard
            // deduction and the 250,000 thresholds below.
            var single = filing == FilingStatus.Single;
            var taxData = TaxYearTables.For(taxYear);
            // Negative wage input is clamped to zero before it reaches the SE computation and the
            // wage-base tests.
            var w2Wages = Math.Max(0m, w2OasdiWagesYtd);
            var se = SelfEmploymentTaxMath.Compute(scheduleCNetProfit, filing, taxYear, w2Wages, 0m);
            var stdDeduction = single ? taxData.StdDeductionSingle : taxData.StdDeductionMfj;
            // AGI here is annual income less the half-SE deduction; it drives both the
            // standard-deduction test and taxable income before QBI.
            var agi = annualHouseholdIncome - se.OneHalfDeduction;
            var taxableBeforeQbi = Math.Max(0m, agi - stdDeduction);
            // The QBI base is profit less the half-SE deduction, clamped at zero when there is a
            // loss.
            var qbiBase = Math.Max(0m, scheduleCNetProfit - se.OneHalfDeduction);
            var gainsKnown = netCapitalGains.HasValue;
            var gains = Math.Max(0m, netCapitalGains ?? 0m);
            // Zero is passed for the two amounts after the SSTB flag; the QBI texts describe the
            // result as assuming no W-2 wages or qualified property.
            var qbi = QbiDeductionMath.Compute(qbiBase, sstb, 0m, 0m, taxableBeforeQbi, gains, filing, taxYear, true);

            // One more profit dollar tells whether the minimum deduction starts or ends right here.
            var cliffTo = 0m;
            var minimumEnds = false;
            var deductionNext = qbi.Deduction;
            // With profit, a second computation runs at one more dollar. That dollar is added to
            // both profit and household income and passes through the half-SE deduction again, so
            // the QBI base and taxable income move together.
            if (scheduleCNetProfit > 0m)
            {
                var seNext = SelfEmploymentTaxMath.Compute(scheduleCNetProfit + 1m, filing, taxYear, w2Wages, 0m);
                var qbiNext = QbiDeductionMath.Compute(
                    Math.Max(0m, scheduleCNetProfit + 1m - seNext.OneHalfDeduction), sstb, 0m, 0m,
                    Math.Max(0m, annualHouseholdIncome + 1m - seNext.OneHalfDeduction - stdDeduction),
                    gains, filing, taxYear, true);
                deductionNext = qbiNext.Deduction;
                // When the minimum is absent now but present next, the deduction jumps to
                // qbiNext.Deduction; the reverse case sets minimumEnds instead.
                if (qbi.MinimumApplied == 0m && qbiNext.MinimumApplied > 0m)
                    cliffTo = qbiNext.Deduction;
                if (qbi.MinimumApplied > 0m && qbiNext.MinimumApplied == 0m)
                    minimumEnds = true;
            }

            // Without known gains the deduction isn't subtracted, so the bracket is read on
            // taxable income before QBI, as the unknown-gains note says.
            var qbiDeduction = gainsKnown ? qbi.Deduction : 0m;
            var ordinaryTaxable = Math.Max(0m, taxableBeforeQbi - qbiDeduction);
            // Null means no state data for this code and year; HasState is then false and every
            // state line is hidden.
            var state = StateTaxData.ForIncomePlanning(stateCode, taxYear);
            // Both surtax thresholds are fixed figures here rather than values from the year
            // tables.
            var addlMedThreshold = single ? 200000m : 250000m;
            var niitThreshold = single ? 200000m : 250000m;
            var netEarnings = SelfEmploymentTaxMath.NetEarningsFromSe(scheduleCNetProfit);
            // OASDI still applies to SE income while W-2 wages plus SE net earnings stay under the
            // year's wage base; the employee FICA test below looks at wages alone.
            var seOasdiApplies = w2Wages + netEarnings < taxData.SsTaxableMax;
            // Under 400 of net earnings there is no SE tax, and the SE lines switch to their floor
            // wording.
            var seBelowFloor = netEarnings < 400m;
            // Tested on AGI, not on taxable income, so a dollar still within the standard
            // deduction has FedRate forced to zero.
            var belowStdDeduction = agi < stdDeduction;
            // Must equal the seRate in AddSelfEmployment; otherwise the QBI slope would be priced
            // on a different slice than the federal line.
            var seRate = seBelowFloor ? 0m : 0.9235m * ((seOasdiApplies ? 0.124m : 0m) + 0.029m);
            var fedFraction = 1m - seRate / 2m;
            // The after-half-SE fraction is passed twice because, as agi and qbiBase show, one
            // profit dollar raises both the QBI base and taxable income by that same fraction.
            var qbiSlope = QbiDeductionMath.DeductionChange(qbiBase, fedFraction, taxableBeforeQbi, fedFraction, sstb,
                0m, 0m, gains, filing, taxYear, true);

            return new Context(
                Single: single,
                Year: taxYear,
                IncomeKnown: annualHouseholdIncome > 0m,
                OrdinaryTaxable: ordinaryTaxable,
                FedRate: belowStdDeduction ? 0m : FederalTaxMath.MarginalRateAt(ordinaryTaxable, single, taxYear),
                LtcgRate: FederalTaxMath.LtcgRateAt(ordinaryTaxable, single, taxYear),
                BelowStdDeduction: belowStdDeduction,
                StdDeduction: stdDeduction,
                HasState: state != null,
                StateRatePct: (state?.Rate ?? 0m) * 100m,
                StateApprox: state?.Approx ?? false,
                StateBasis: state == null ? "" : $"{state.RateYear} assumption: {state.Basis}",
                StateNeedsDisclosure: state != null && state.UsesFallbackYear || state?.Code == "WA",
                EarnedSurtaxApplies: earnedIncomeYtd >= addlMedThreshold,
                NiitApplies: netInvestmentIncome >= 0m && currentMagi >= niitThreshold,
                SeOasdiApplies: seOasdiApplies,
                SeBelowFloor: seBelowFloor,
                AddlMedThreshold: addlMedThreshold,
                NiitThreshold: niitThreshold,
                SsWageBase: taxData.SsTaxableMax,
                W2OasdiUnderBase: w2Wages < taxData.SsTaxableMax,
                TaxableBeforeQbi: taxableBeforeQbi,
                QbiDeduction: qbiDeduction,
                QbiGainsKnown: gainsKnown,
                QbiPhase: qbi.Phase,
                QbiMinimumApplied: qbi.MinimumApplied,
                QbiOverallLimitBinds: qbi.OverallLimitBinds,
                QbiBase: qbiBase,
                QbiThreshold: qbi.Threshold,
                QbiPhaseInTop: qbi.PhaseInTop,
                QbiDeductionNow: qbi.Deduction,
                QbiCliffTo: cliffTo,
                QbiMinimumEnds: minimumEnds,
                QbiDeductionNext: deductionNext,
                QbiSstbAnswer: answered ? sstb : null,
                QbiSstbUsed: sstb,
                QbiSlope: qbiSlope,
                QbiOtherLinePct: 0m,
                QbiOtherTotalPct: 0m);
        }
    }
}
