/*
 * Builds the confidence level, improvement hints and assumption text shown beside the
 * card-to-401(k) simulation. Assess starts from RetirementConfidenceAssessor's result for the same
 * inputs, so the level, Strong flag and base hints match the retirement view. It then adds its own
 * hints and an assumption list. Two entries in that list are computed: a bracket sentence based on
 * the marginal rate after the standard deduction and the recorded deferral, and a deferral-room
 * sentence from DeferralRoomAssumption, which reads the current TaxYearTables limits.
 */
namespace ZenviVia.FinanceCore;

/// <summary>Confidence and next-best-question for the card→401(k) simulation. Reuses retirement certainty so Plan Health and this surface agree.</summary>
public static class BtSimConfidenceAssessor
{
    public static BtSimConfidence Assess(RetirementInputs i, bool isApplicable)
    {
        // Strong and the base ToImprove hints come straight from this result, so the two surfaces
        // cannot disagree on them.
        var retirement = RetirementConfidenceAssessor.Assess(i);
        // When the simulation does not apply, the level is forced to "rough" whatever the
        // retirement certainty is.
        var level = isApplicable ? retirement.Level : "rough";
        // Estimates the bottom of the taxable stack: income minus the standard deduction minus the
        // recorded employee deferral. A negative deferral counts as zero and the result is floored
        // at zero. For example, income 100,000 with a 15,000 deduction and a 10,000 deferral gives
        // 75,000.
        decimal deductionMath(RetirementInputs r) =>
            Math.Max(0m, r.AnnualHouseholdIncome - FederalTaxMath.StdDeduction(r.IsSingle) - Math.Max(0m, r.PrimaryAnnualDeferral));

        // Returns null when no positive income is recorded, which selects the 22% fallback text.
        // Otherwise it returns the marginal rate at the stack bottom, multiplied by 100 so that
        // 0.22 displays as 22.
        decimal? fillMarginalRatePercent()
        {
            if (i.AnnualHouseholdIncome <= 0) return null;
            var bottom = deductionMath(i);
            return FederalTaxMath.MarginalRateAt(bottom, i.IsSingle) * 100m;
        }

        var bottomRate = fillMarginalRatePercent();
        // The "0.#" format prints 22 as "22" and 22.5 as "22.5".
        var bracketText = bottomRate is { } fillRate
            ? $"For the separate tax estimate, assumes an additional pre-tax 401(k) contribution and compares progressive federal ordinary-income tax before and after it. The modeled stack starts in the {fillRate:0.#}% bracket after the standard deduction and your recorded employee deferral; lower slices use their lower rates."
            : "For the separate tax estimate, assumes an additional pre-tax 401(k) contribution and illustrates it at 22% — set your Annual Household Income on the Retirement page to use progressive federal brackets.";

        // Fixed text and computed entries are mixed in one list. The catch-up entry formats both
        // catch-up amounts from the current tax-year table.
        var assumptions = new List<string>
        {
            "The retirement comparison adds the card balance to the primary 401(k) starting balance and re-runs your plan. It does NOT model paying the card off, where that cash would come from, or the freed-up monthly payment — read it as “if these dollars were already invested, how much better would the plan look?”",
            "The success-probability change is the rigorous number (a 500-trial Monte-Carlo re-run); the “future value at retirement” line is simple compound interest at your pre-retirement return, for orientation.",
            bracketText,
            "The plan records household income, not the primary worker's plan-eligible compensation. Because an individual 401(k) contribution cannot exceed that worker's eligible compensation, the tax figure is a planning ceiling and can be lower; confirm that cap with payroll or the plan.",
            DeferralRoomAssumption(i),
            $"For 50 and over, that ceiling includes the age-based catch-up — {TaxYearTables.Current().DeferralCatchUp50:C0}, or {TaxYearTables.Current().DeferralCatchUp60to63:C0} in the years you turn 60 through 63, and back down from the year you turn 64. Eligibility runs on your age at December 31, not your age today, and a plan doesn't have to offer the higher 60-63 amount.",
            "From 2026, catch-up dollars have to go in as Roth — with no deduction that year — if your prior-year Social Security wages from the plan's employer were over $150,000. That test is on a W-2 this app never sees, so the catch-up portion is shown as pre-tax here. It doesn't apply if your income is self-employment income rather than wages.",
            "A single destination (a 401(k)) is modeled — a Roth, taxable, or savings target would change the tax and growth picture.",
            "It's a modeled comparison of two scenarios, not a recommendation to pay the balance off.",
        };

        // ToList makes a new list, so the hints added below go into this list and not into the
        // retirement result's collection.
        var toImprove = retirement.ToImprove.ToList();
        // At most one extra hint is added, and a missing contribution takes precedence over a
        // missing deferral. Values of zero or below count as missing.
        if (i.PrimaryAnnualContribution <= 0)
            toImprove.Add("Add your annual 401(k) contribution on the Retirement page — with it blank, this treats the whole year's deferral limit as still open.");
        else if (i.PrimaryAnnualDeferral <= 0)
            toImprove.Add("Add your own 401(k) deferral (your payroll contribution, not counting employer match) on the Retirement page — it turns the tax saving from a range into one figure.");

        return new BtSimConfidence(level, retirement.Strong, toImprove, assumptions);
    }

    /// <summary>
    /// The one figure this surface's whole number rests on, stated as data rather than
    /// inferred from a null.
    /// </summary>
    private static string DeferralRoomAssumption(RetirementInputs i)
    {
        // Limits come from the current tax-year table. Catch-up eligibility uses the primary's age
        // at the end of AssumptionDefaults.CurrentYear, not the age today.
        var limits = TaxYearTables.Current();
        var catchUp = limits.CatchUpForAgeAtYearEnd(i.PrimaryAgeAtYearEnd(AssumptionDefaults.CurrentYear));
        // The total room is the base elective limit plus any catch-up. Under the catch-up age the
        // catch-up is 0, so the total is just the base limit.
        var annual = limits.ElectiveDeferralLimit + catchUp;

        // The branches run in priority order. A recorded deferral gives exact room. Otherwise a
        // recorded contribution, which includes match, can only give a range. Otherwise the full
        // limit is treated as open.
        if (i.PrimaryAnnualDeferral > 0)
        {
            // Remaining room is floored at zero. A deferral of 35,000 against a 30,000 total
            // yields 0, not -5,000.
            var remaining = Math.Max(0m, annual - i.PrimaryAnnualDeferral);
            // catchUpPart is used only by the catch-up branch below. When there is no catch-up,
            // the other message is returned and this value is ignored.
            var catchUpPart = catchUp > 0
                ? $" — {limits.ElectiveDeferralLimit:C0} plus your {catchUp:C0} age-based catch-up —"
                : null;
            return catchUp > 0
                ? $"Your own 401(k) deferral is recorded as {i.PrimaryAnnualDeferral:C0}, so the remaining {remaining:C0} of this year's {annual:C0} deferral limit{catchUpPart} is what the tax saving is computed on. The room is arithmetic, not a guess; whether the catch-up part is deductible this year is the open question below."
                : $"Your own 401(k) deferral is recorded as {i.PrimaryAnnualDeferral:C0}, so the remaining {remaining:C0} of this year's {annual:C0} deferral limit is what the tax saving is computed on — no estimating.";
        }

        // This branch is reached only when no positive deferral is recorded. The contribution
        // figure cannot be split between employee and match, so no remaining-room figure is given.
        if (i.PrimaryAnnualContribution > 0)
            return $"Your plan records {i.PrimaryAnnualContribution:C0} a year going into the 401(k), and that figure includes employer match — but only your own deferrals count against the {annual:C0} deferral limit, and the plan never stores the split. That's why the tax saving can only be shown as a range. Entering your own deferral on the Retirement page collapses it to one number.";

        // With neither figure recorded, the message quotes the whole annual total, including any
        // catch-up, as open room.
        return $"No annual 401(k) contribution is recorded, so this treats the whole {annual:C0} deferral limit as still open for the year. If you're already deferring, enter it on the Retirement page and the tax saving will come down.";
    }
}
