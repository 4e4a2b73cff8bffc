namespace ZenviVia.FinanceCore;

/// <summary>
/// How reliable the ACA subsidy estimate is for this scenario, phrased in your
/// terms — what it's built on and what would make it sharper.
/// </summary>
public sealed record AcaConfidence(
    /// <summary><c>rough</c>, <c>better</c>, or <c>planning-grade</c>.</summary>
    string Level,
    /// <summary>What the user has entered or toggled on.</summary>
    IReadOnlyList<string> Strong,
    /// <summary>What's missing or left to a simplifying assumption.</summary>
    IReadOnlyList<string> ToImprove,
    /// <summary>The simplifying assumptions, always said out loud.</summary>
    IReadOnlyList<string> Assumptions,
    /// <summary>Survivor bridge years left out of the net-cost range because the
    /// entered poverty line is not a published share of the two-person guideline.</summary>
    int UnpricedSurvivorYears = 0,
    /// <summary>Bridge years in the scenario.</summary>
    int BridgeYears = 0,
    /// <summary>Bridge years with no published benchmark premium, so the
    /// premium and subsidy can't be estimated.</summary>
    int UnpricedPremiumYears = 0)
    : IResultConfidence
{
    /// <summary>The one-line version of the grade.</summary>
    public string Headline => UnpricedPremiumYears > 0
        ? "Needs a quote — premium cost and credits are unavailable without a benchmark silver-plan premium."
        : UnpricedSurvivorYears > 0
        ? $"Survivor years can't be priced from the entered poverty line — {BridgeYears - UnpricedSurvivorYears} of {BridgeYears} bridge year{(BridgeYears == 1 ? "" : "s")} estimated."
        : Level switch
        {
            "planning-grade" => "Planning-grade — the inputs that size the subsidy are all set.",
            "better"         => "Better than a rough estimate — a couple of inputs would sharpen it.",
            _                => "Rough estimate — review missing inputs and assumptions before relying on the result.",
        };
}

/// <summary>
/// Grades an ACA-subsidy estimate, in plain language. Your inputs first: a
/// spending target and a benchmark silver-plan cost are what size the subsidy.
/// </summary>
public static class AcaConfidenceAssessor
{
    /// <summary>Computes the bridge and assesses it.</summary>
    public static AcaConfidence Assess(RetirementInputs i)
        => Assess(i, SocialSecurityInputValidation.Assess(i).CanEstimate
            ? AcaMath.ComputeAca(i)
            : new AcaAnalysis());

    /// <summary>The normal path — the caller already holds the bridge it's showing,
    /// so the assessment reads it rather than recomputing an estimate.</summary>
    public static AcaConfidence Assess(RetirementInputs i, AcaAnalysis analysis)
    {
        var strong = new List<string>();
        var toImprove = new List<string>();

        // Zero or negative spending counts as not set.
        bool hasSpend = i.AnnualSpendingToday > 0;
        if (hasSpend)
            strong.Add("A spending target is set — it drives the MAGI that sizes your subsidy");
        else
            toImprove.Add("Set your annual spending — until then the MAGI, and so the subsidy, runs on a placeholder");

        // Zero or negative counts as missing; the premium and credits then can't be estimated.
        bool hasBenchmark = i.AcaBenchmarkAnnual > 0;
        if (hasBenchmark)
            strong.Add("A benchmark silver-plan cost is entered — the premium and subsidy are based on a real number");
        else
            toImprove.Add(
                "Enter a benchmark silver-plan premium for your household — without it, premium cost and credits are unavailable");

        // Run here as well as in the one-argument overload, because callers passing their own
        // analysis reach this path without it.
        var socialSecurityInput = SocialSecurityInputValidation.Assess(i);
        var socialSecurityTained = socialSecurityInput.CanEstimate;
        if (socialSecurityTained)
            strong.Add("Social Security is entered — it counts 100% toward the ACA MAGI");
        else
            toImprove.Add(socialSecurityInput.Summary);
        // Each notice is listed to improve, and any notice at all keeps the grade below
        // planning-grade.
        var pastClaimNotices = SocialSecurityInputValidation.PastClaimNotices(i);
        foreach (var notice in pastClaimNotices)
            toImprove.Add(notice.Message);

        // Missing spending or benchmark means rough whatever Social Security shows. With both set,
        // planning-grade also needs usable Social Security and no past-claim notice; anything else
        // is better.
        string level = !hasSpend || !hasBenchmark
            ? "rough"
            : (socialSecurityTained && pastClaimNotices.Count == 0
                ? "planning-grade"
                : "better");

        int unpricedSurvivorYears = analysis.FplUnavailableYears;
        if (unpricedSurvivorYears > 0)
        {
            // Survivor gaps only ever lower the grade: with no estimated year it falls to rough,
            // planning-grade drops to better, and better or rough stay as they are.
            level = analysis.EstimatedYears == 0 ? "rough"
                : level == "planning-grade"      ? "better"
                : level;

            // Name the published two-person figures so the user can compare
            // the entered poverty line against them.
            const int byHouseholdYear = 2025;
            // If no guideline is carried for that year and region, the null-conditional chain
            // yields null and the text shows "not carried" instead of a figure.
            string Two(PovertyGuidelineRegion region) => PovertyGuidelines.For(byHouseholdYear, region)
                                                              ?.ForFamilySize(2)
                                                              .ToString("C0") ?? "not carried";

            // Inserted at the front so this gap is listed before the spending, benchmark and
            // Social Security items.
            toImprove.Insert(0, $"Survivor years can't be priced from the entered poverty line " +
                $"({i.AcaFplBase:C0}): it isn't a published HHS two-person figure, so the one-person " +
                $"line after a death is unknown. {unpricedSurvivorYears} of {analysis.Years.Count} " +
                $"bridge years are left out. The published {byHouseholdYear} two-person figures are " +
                $"{Two(PovertyGuidelineRegion.Contiguous48)} (48 states and DC), " +
                $"{Two(PovertyGuidelineRegion.Alaska)} (Alaska) and {Two(PovertyGuidelineRegion.Hawaii)} (Hawaii)");
        }

        // Keep this one year after byHouseholdYear: the 2026 credit uses the 2025 guidelines named
        // above.
        const int acaYear = 2026;
        var assumptions = new List<string>
        {
            "Portfolio MAGI assumes every retirement withdrawal is fully taxable (traditional 401(k)/IRA). Roth or qualified HSA withdrawals can lower MAGI; taxable brokerage withdrawals contribute only their taxable income and gains, which are not modeled here.",
            "MAGI does not add planned Roth conversions, wages, business income, interest, dividends, capital gains, or tax-exempt interest. Any of those can reduce the real credit or cross the cliff sooner.",
            "The benchmark silver-plan cost is your estimate; real premiums for two adults near 62 often run $15K–$25K/yr depending on plan and ZIP.",
            "Premiums are held flat in today's dollars — real health costs usually rise faster than inflation, so treat these as a floor.",
            "The 400%-of-poverty subsidy cliff is modeled: one dollar of MAGI over it can cost the entire subsidy.",
            "Eligibility is assumed. Affordable employer coverage or other minimum essential coverage can make a household ineligible for the premium tax credit.",
            "This estimates the reconciled annual credit, not advance monthly payments or a filed Form 8962. After 2025 there is no repayment cap: excess advance credit must be repaid in full.",
            "The applicable percentage is continuously interpolated; Form 8962 uses table and whole-dollar rounding, so the filed credit can differ by a few dollars.",
            "After 65 it's Medicare, not the marketplace (not modeled here) — and the same Roth conversions can trigger IRMAA surcharges.",
            $"The {acaYear} credit uses {acaYear - 1} federal poverty guidelines. That current-law schedule and FPL base are held constant across future bridge years; later law can change.",
        };

        // BridgeYears is the count of analysis years, so the headline reads, say, "3 of 5" when 2
        // of 5 years are unpriced.
        return new(level, strong, toImprove, assumptions, unpricedSurvivorYears,
            analysis.Years.Count, analysis.PremiumUnavailableYears);
    }
}
