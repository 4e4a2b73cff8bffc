/*
 * Sorts Calc 7's inputs into honored and missing lists, grades them with a three-step confidence
 * label, and attaches the fixed caveat texts the tax-valley page shows beside its numbers. The
 * label is "rough" whenever spending is unset, "planning-grade" only when spending, birth dates
 * and a Social Security estimate are all present with no past-claim notices, and "better"
 * otherwise. ComputeTaxValleyResult reads the result and passes its level and assumptions into the
 * CalcResult it returns.
 */
namespace ZenviVia.FinanceCore;

/// <summary>
/// Whether Calc 7's inputs are good enough for the numbers it reports, and what would
/// sharpen them. The engine runs on sample values when an input is missing, so without
/// this the page silently reports a confident answer built on placeholder assumptions —
/// it has to say so instead. Pure: same inputs as <see cref="TaxValleyMath.ComputeTaxValley"/>,
/// so the citation and the math can't disagree about what was assumed.
/// </summary>
public static class TaxValleyConfidenceAssessor
{
    public static TaxValleyConfidence Assess(RetirementInputs i)
    {
        var honored = new List<string>();
        var missing = new List<string>();

        // Zero or a negative amount counts as unset, the same as leaving the field empty.
        bool spendingSet = i.AnnualSpendingToday > 0m;
        if (spendingSet)
            honored.Add("A spending target is set — it sizes the baseline income, so each year's bracket headroom is real, not a placeholder");
        else
            missing.Add("Set your annual spending — until then the baseline income, and so the bracket headroom, runs on a placeholder");

        // A single filer needs only the primary birth date; a couple needs both, so a couple
        // missing the spouse's date stays unset.
        bool birthDates = i.PrimaryBirthDate.HasValue && (i.IsSingle || i.SpouseBirthDate.HasValue);
        if (birthDates)
            honored.Add("Birth date(s) are set — the exact RMD age (when the low-bracket window closes) and Social Security timing");
        else
            missing.Add("Add birth date(s) for the exact RMD age — it sets when the low-bracket window closes");

        // When no estimate is possible, the validator's own summary becomes the missing-input
        // text, so the page shows its specific reason rather than a generic prompt.
        var ssAssessment = SocialSecurityInputValidation.Assess(i);
        bool ssEntered = ssAssessment.CanEstimate;
        if (ssEntered)
            honored.Add("Social Security benefits are entered — the tax-torpedo drag on each conversion is modeled");
        else
            missing.Add(ssAssessment.Summary);

        // Each past-claim notice is listed as missing, and any notice keeps the label below
        // planning-grade even when every other input is set.
        var pastNotices = SocialSecurityInputValidation.PastClaimNotices(i);
        foreach (var notice in pastNotices)
            missing.Add(notice.Message);

        // Example: spending set, both birth dates set, Social Security estimable, but one
        // past-claim notice gives "better"; clearing that notice gives "planning-grade".
        string reviewConfidence = !spendingSet
            ? "rough"
            : birthDates && ssEntered && pastNotices.Count == 0
                ? "planning-grade"
                : "better";

        const int tables = TaxYearTables.CurrentTaxYear;
        var assumptions = new List<string>
        {
            "The headroom is the room under the 12% / 22% bracket tops — a ceiling on what fits, not a recommendation to convert.",
            "The Social Security “tax torpedo” and the age-65 senior deductions (incl. the temporary OBBBA bonus through its 2028 sunset) are folded into each year's room.",
            "IRMAA (a Medicare premium surcharge, on a two-year MAGI lookback from age 63) is shown as a separate ceiling — and that ceiling assumes the plan's income is all you have, so any other investment income (interest, dividends, capital gains) puts you at it on a smaller conversion than shown. NIIT isn't modeled for the same reason — the plan has no investment-income input.",
            "Long-term capital gains and qualified dividends aren't modeled. In a taxable brokerage account they stack on top of ordinary income, so a conversion can push gains that would have been taxed at 0% up into the 15% band — the real cost is higher than the bracket math here shows.",
            "The income thresholds that decide how much of your Social Security is taxable are fixed in law and never indexed to inflation, while these projections are in today's dollars — so the tax-torpedo drag above is understated in later years, and the room there is narrower than shown.",
            "State income tax is not modeled, and the conversion 5-year rules aren't either.",
        };
        // With CurrentTaxYear at 2026 the label reads OBBBA; only a current year before 2025 would
        // name TCJA.
        assumptions.Add($"Figures use {tables} federal tax tables ({(tables >= 2025 ? "OBBBA" : "TCJA")}), in today's dollars, assuming you retire at the ages entered.");

        return new TaxValleyConfidence(reviewConfidence, honored, missing, assumptions);
    }
}
