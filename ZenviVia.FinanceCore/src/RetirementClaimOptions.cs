namespace ZenviVia.FinanceCore;

// Social Security claim-age choices. A benefit already received, or a claim age the
// person has already passed, stays fixed at its recorded age; otherwise any age from
// the later of 62 and the current age through 70 is allowed.
public static class RetirementClaimOptions
{
    /// <summary>
    /// A recorded age at or after the current age accepts any proposed age from the current age up,
    /// with no 62–70 bounds applied here. Otherwise only the recorded age passes. E.g. current 66
    /// with recorded 64 allows only 64.
    /// </summary>
    public static bool AllowsRetirement(int currentAge, int recordedAge, int proposedAge)
        => recordedAge >= currentAge ? proposedAge >= currentAge : proposedAge == recordedAge;

    /// <summary>
    /// A claim age equal to the current age still counts as changeable.
    /// </summary>
    public static bool CanChangePrimary(RetirementInputs i)
        => !i.PrimarySsAlreadyReceiving && i.PrimarySsClaimAge >= i.PrimaryCurrentAge;

    /// <summary>
    /// For a single filer the spouse claim is never changeable, so AllowsSpouse accepts only the
    /// stored spouse claim age.
    /// </summary>
    public static bool CanChangeSpouse(RetirementInputs i)
        => !i.IsSingle && !i.SpouseSsAlreadyReceiving && i.SpouseSsClaimAge >= i.SpouseCurrentAge;

    /// <summary>
    /// E.g. current age 60 allows 62–70, and current age 65 allows 65–70.
    /// </summary>
    public static bool AllowsPrimary(RetirementInputs i, int age) =>
        CanChangePrimary(i) ? age >= Math.Max(62, i.PrimaryCurrentAge) && age <= 70 : age == i.PrimarySsClaimAge;
    public static bool AllowsSpouse(RetirementInputs i, int age) =>
        CanChangeSpouse(i) ? age >= Math.Max(62, i.SpouseCurrentAge) && age <= 70 : age == i.SpouseSsClaimAge;
}

/// <summary>
/// How much the user should trust a Retirement Plan projection — derived from
/// which inputs were actually entered versus left on seeded placeholders.
/// </summary>
/// <param name="Level">"planning-grade" (every key lens), "better", or "rough"
/// (a meaningful input is still a placeholder).</param>
/// <param name="Strong">Inputs that are set for real.</param>
/// <param name="ToImprove">Inputs still running on a placeholder.</param>
/// <param name="Assumptions">Model assumptions that hold regardless of inputs.</param>
public sealed record RetirementConfidence(
    string Level,
    IReadOnlyList<string> Strong,
    IReadOnlyList<string> ToImprove,
    IReadOnlyList<string> Assumptions) : IResultConfidence
{
    /// <summary>A one-line verdict for the top of the confidence breakdown.</summary>
    public string Headline => Level switch
    {
        "planning-grade" => "Planning-grade — the inputs that move the answer most are all set.",
        "better" => "Better than a rough estimate — a few inputs would sharpen it.",
        _ => "Rough estimate — it's running on placeholder figures until you set a plan.",
    };
}

/// <summary>
/// Scores how much a projection can be trusted, from the meaningful drivers of
/// the answer: real balances, a spending target, and Social Security data.
/// A placeholder (a seed value or nothing) means that driver is unknown, which
/// is exactly what "rough estimate" should convey.
/// </summary>
public static class RetirementConfidenceAssessor
{
    public static RetirementConfidence Assess(RetirementInputs i)
    {
        var strong = new List<string>();
        var toImprove = new List<string>();

        // What the user actually set, not the parameter's default — a fresh or
        // partial profile leaves these at 0.
        bool hasSpending = i.AnnualSpendingToday > 0;
        // Only the projection's starting balance is checked, not individual accounts.
        bool hasBalances = i.ProjectionStartingBalance > 0;
        var benefit = SocialSecurityInputValidation.Assess(i);
        bool hasSocialSecurity = benefit.CanEstimate;
        // Only the primary's birth date is checked.
        bool hasBirthDates = i.PrimaryBirthDate.HasValue;

        if (hasSpending) strong.Add("A spending target is set — the single biggest driver of the result");
        else toImprove.Add("Set your annual spending — until then the whole projection runs on a placeholder");

        if (hasBalances) strong.Add("Real account balances are entered");
        else toImprove.Add("Add your retirement balances (401(k) / IRA / pension)");

        if (hasSocialSecurity) strong.Add("Social Security benefits are entered");
        else toImprove.Add(benefit.Summary);

        if (hasBirthDates) strong.Add("Birth dates are set — exact full-retirement-age and RMD timing");
        else toImprove.Add("Add birth dates for exact Social Security and RMD ages");

        // Each past-claim notice is listed to improve and also keeps the level below
        // planning-grade.
        var pastClaims = SocialSecurityInputValidation.PastClaimNotices(i);
        foreach (var notice in pastClaims)
        {
            toImprove.Add(notice.Message);
        }

        // Without spending the level is always "rough". With spending, it needs balances, usable
        // Social Security data and no past-claim notices to reach "planning-grade". Birth dates
        // never affect the level.
        string level = !hasSpending
            ? "rough"
            : hasBalances && hasSocialSecurity && pastClaims.Count == 0 ? "planning-grade" : "better";

        // These lines appear whatever the inputs.
        var assumptions = new List<string>
        {
            // Taxes are not modeled. Standing, permanent line.
            "Federal and state income taxes are not calculated in this projection. Include expected income tax in your spending target.",
            $"Returns: {i.PreRetReturn:0.#}% before retirement, {i.PostRetReturn:0.#}% in retirement, with {i.ReturnVolatility:0.#}% volatility and {i.Inflation:0.#}% inflation.",
            // Each year's return is drawn independently from a normal distribution, so
            // fat-tailed, bad-years-together history is understated and the worst-case
            // band may be optimistic.
            "Each year's return is drawn independently from a normal distribution — real markets have fatter tails and string bad years together, so the worst-case band here may understate true sequence-of-returns risk.",
            // Explain the 1,000-market probability meter.
            "The success probability is a Monte-Carlo estimate across 1,000 market futures — an honest probability, not a guarantee.",
        };

        // Make the claim-age assumption explicit: a claim age already in the past, not
        // marked as already received, is modeled as received since that age. Spell out
        // which age's amount is used.
        foreach (bool isSpouse in new[] { false, true })
        {
            string person = isSpouse ? "Spouse" : "Primary";
            var claim = SocialSecurityInputValidation.ClassifyPastClaimAge(i, isSpouse);
            if (claim == SocialSecurityInputValidation.PastClaimAge.NotPastClaim)
            {
                continue;
            }

            // The stored claim age is shown, not an age worked out from birth dates.
            int age = isSpouse ? i.SpouseSsClaimAge : i.PrimarySsClaimAge;
            assumptions.Add(claim == SocialSecurityInputValidation.PastClaimAge.Recorded
                ? $"{person}'s Social Security is modeled as being received since the recorded claim age of {age}, at that age's amount, although it is not marked as already received."
                : $"{person}'s Social Security is modeled as received since the saved claim age of {age}, at the amount for claiming at {age}, although it is not marked as already received.");
        }

        // Any level string other than the two named ones shows the rough-estimate headline.
        return new RetirementConfidence(level, strong, toImprove, assumptions);
    }
}
