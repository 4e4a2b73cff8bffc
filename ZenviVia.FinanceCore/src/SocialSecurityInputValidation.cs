using System.Globalization;

namespace ZenviVia.FinanceCore;

/// <summary>
/// One Social Security input problem. <paramref name="Field"/> names the
/// <see cref="RetirementInputs"/> property (or household-record field) it belongs to.
/// </summary>
public sealed record SocialSecurityInputIssue(string Field, string Message);

/// <summary>
/// The verdict on a household's Social Security inputs. <paramref name="Errors"/> are entries
/// that must be corrected (unreadable or negative figures); <paramref name="Gaps"/> are what keeps
/// an estimate unavailable without the entry itself being wrong (a benefit not entered yet, a
/// claim age Social Security does not allow, a household record that needs correcting).
/// </summary>
public sealed record SocialSecurityInputAssessment(
    IReadOnlyList<SocialSecurityInputIssue> Errors,
    IReadOnlyList<SocialSecurityInputIssue> Gaps)
{
    /// <summary>True when nothing stands in the way of a Social Security estimate.</summary>
    public bool CanEstimate => Errors.Count == 0 && Gaps.Count == 0;

    /// <summary>One plain-language line: every issue's message, errors first.</summary>
    public string Summary => CanEstimate
        ? "Social Security inputs are complete."
        : string.Join(" ", Errors.Concat(Gaps).Select(issue => issue.Message));
}

/// <summary>A claim age already past for someone not marked as already receiving.</summary>
public sealed record PastClaimNotice(string Message);

/// <summary>Result of reading a typed or saved dollar amount: a value, or the unreadable raw text.</summary>
public readonly record struct SocialSecurityAmountParseResult(decimal? Value, string? InvalidRaw);

/// <summary>Thrown by an estimate asked for on inputs the validation refuses.</summary>
public sealed class SocialSecurityEstimateUnavailableException : InvalidOperationException
{
    public SocialSecurityEstimateUnavailableException(SocialSecurityInputAssessment assessment)
        : base(assessment.Summary)
    {
        Assessment = assessment;
    }

    public SocialSecurityInputAssessment Assessment { get; }
}

/// <summary>
/// Checks a household's Social Security inputs before any estimate uses them, and describes claims
/// whose age has already passed. Every estimate entry point calls <see cref="RequireEstimate"/>.
/// </summary>
public static class SocialSecurityInputValidation
{
    /// <summary>How a person's saved claim age stands against their current age.</summary>
    public enum PastClaimAge
    {
        /// <summary>Already receiving, or the claim age is this year or later.</summary>
        NotPastClaim,
        /// <summary>Past, and the person's birth date is on record, so the claim age is exact.</summary>
        Recorded,
        /// <summary>Past, read from the saved claim age alone (no birth date on record).</summary>
        SavedClaimAge,
    }

    public static SocialSecurityInputAssessment Assess(RetirementInputs i)
    {
        var errors = new List<SocialSecurityInputIssue>();
        var gaps = new List<SocialSecurityInputIssue>();
        AssessPerson(i, spouse: false, errors, gaps);
        // A single household has no spouse, so the spouse slot's figures are never read.
        if (!i.IsSingle)
            AssessPerson(i, spouse: true, errors, gaps);

        foreach (var issue in i.HouseholdRecordIssues)
        {
            if (i.IsSingle && issue.Field.StartsWith("Spouse", StringComparison.Ordinal)) continue;
            gaps.Add(issue);
        }
        return new SocialSecurityInputAssessment(errors, gaps);
    }

    /// <summary>Throws <see cref="SocialSecurityEstimateUnavailableException"/> unless the inputs can be estimated.</summary>
    public static void RequireEstimate(RetirementInputs i)
    {
        var assessment = Assess(i);
        if (!assessment.CanEstimate)
            throw new SocialSecurityEstimateUnavailableException(assessment);
    }

    public static PastClaimAge ClassifyPastClaimAge(RetirementInputs i, bool spouse)
    {
        if (spouse && i.IsSingle) return PastClaimAge.NotPastClaim;
        bool receiving = spouse ? i.SpouseSsAlreadyReceiving : i.PrimarySsAlreadyReceiving;
        int claimAge = spouse ? i.SpouseSsClaimAge : i.PrimarySsClaimAge;
        int currentAge = spouse ? i.SpouseCurrentAge : i.PrimaryCurrentAge;
        if (receiving || claimAge >= currentAge) return PastClaimAge.NotPastClaim;
        DateTime? birthDate = spouse ? i.SpouseBirthDate : i.PrimaryBirthDate;
        return birthDate.HasValue ? PastClaimAge.Recorded : PastClaimAge.SavedClaimAge;
    }

    public static IReadOnlyList<PastClaimNotice> PastClaimNotices(RetirementInputs i)
        => PastClaims(i)
            .Select(p => new PastClaimNotice(
                $"{p.Person}'s Social Security claim age of {p.ClaimAge} has already passed (age now {p.CurrentAge}), but the benefit is not marked as already received. Mark it as received and enter the current monthly amount for an exact figure."))
            .ToList();

    public static IReadOnlyList<string> PastClaimCaptions(RetirementInputs i)
        => PastClaims(i)
            .Select(p => $"{p.Person}'s Social Security is modeled as received since age {p.ClaimAge}.")
            .ToList();

    /// <summary>
    /// A notice when a joint plan's spouse carries exactly the birth date and Social Security
    /// estimate of a household member already counted, which usually means the spouse slot was
    /// filled with a copy of that person. Null when there is nothing to say.
    /// </summary>
    public static string? SpouseTwinNotice(RetirementInputs i)
    {
        if (i.IsSingle || i.SpouseBirthDate is not { } spouseBirth || !i.SpouseSsPiaKnown) return null;
        var twin = i.SpouseTwinCandidates.FirstOrDefault(c =>
            c.BirthDate.Date == spouseBirth.Date && c.SsMonthlyAtFra == i.SpouseSsMonthly);
        return twin is null
            ? null
            : $"The spouse in this plan has the same birth date and Social Security estimate as {twin.Name}. If your spouse is a different person, enter their own figures in Household & partners; if you file alone, choose a single household.";
    }

    /// <summary>
    /// Reads a dollar amount. Blank is "not entered" (no value, no error); text that is not a
    /// number keeps its raw form so it can be shown back and saved unchanged.
    /// </summary>
    public static SocialSecurityAmountParseResult ParseAmount(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return new SocialSecurityAmountParseResult(null, null);
        return decimal.TryParse(raw.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var value)
            ? new SocialSecurityAmountParseResult(value, null)
            : new SocialSecurityAmountParseResult(null, raw);
    }

    private static IEnumerable<(string Person, int ClaimAge, int CurrentAge)> PastClaims(RetirementInputs i)
    {
        foreach (bool spouse in new[] { false, true })
        {
            if (ClassifyPastClaimAge(i, spouse) == PastClaimAge.NotPastClaim) continue;
            yield return spouse
                ? ("Spouse", i.SpouseSsClaimAge, i.SpouseCurrentAge)
                : ("Primary", i.PrimarySsClaimAge, i.PrimaryCurrentAge);
        }
    }

    private static void AssessPerson(RetirementInputs i, bool spouse,
        List<SocialSecurityInputIssue> errors, List<SocialSecurityInputIssue> gaps)
    {
        string person = spouse ? "Spouse" : "Primary";

        void Unreadable(string? raw, string field, string what, string fix)
        {
            if (raw is not null)
                errors.Add(new SocialSecurityInputIssue($"{person}{field}",
                    $"{person}'s {what} needs correcting (saved as \"{raw}\"). {fix}"));
        }

        void Negative(decimal? value, string field, string what)
        {
            if (value is < 0m)
                errors.Add(new SocialSecurityInputIssue($"{person}{field}",
                    $"{person}'s {what} cannot be negative. Enter 0 or more."));
        }

        string? piaRaw = spouse ? i.SpouseSsMonthlyInvalidRaw : i.PrimarySsMonthlyInvalidRaw;
        string? claimRaw = spouse ? i.SpouseSsClaimAgeInvalidRaw : i.PrimarySsClaimAgeInvalidRaw;
        string? receivingRaw = spouse ? i.SpouseSsReceivingInvalidRaw : i.PrimarySsReceivingInvalidRaw;
        string? currentRaw = spouse ? i.SpouseCurrentSsMonthlyInvalidRaw : i.PrimaryCurrentSsMonthlyInvalidRaw;
        string? delayedRaw = spouse ? i.SpouseCurrentSsDelayedCreditsMonthlyInvalidRaw : i.PrimaryCurrentSsDelayedCreditsMonthlyInvalidRaw;
        bool piaKnown = spouse ? i.SpouseSsPiaKnown : i.PrimarySsPiaKnown;
        decimal pia = spouse ? i.SpouseSsMonthly : i.PrimarySsMonthly;
        int claimAge = spouse ? i.SpouseSsClaimAge : i.PrimarySsClaimAge;
        bool receiving = spouse ? i.SpouseSsAlreadyReceiving : i.PrimarySsAlreadyReceiving;
        decimal? current = spouse ? i.SpouseCurrentSsMonthly : i.PrimaryCurrentSsMonthly;
        decimal? delayed = spouse ? i.SpouseCurrentSsDelayedCreditsMonthly : i.PrimaryCurrentSsDelayedCreditsMonthly;

        Unreadable(piaRaw, "SsMonthly", "Social Security estimate at full retirement age",
            "Enter a monthly dollar amount, or leave it blank if unknown.");
        Unreadable(claimRaw, "SsClaimAge", "Social Security claim age", "Enter a whole age from 62 to 70.");
        Unreadable(receivingRaw, "SsAlreadyReceiving", "already-receiving answer",
            "Choose whether this person is already receiving their own benefit.");
        Unreadable(currentRaw, "CurrentSsMonthly", "current monthly Social Security benefit",
            "Enter a monthly dollar amount.");
        Unreadable(delayedRaw, "CurrentSsDelayedCreditsMonthly", "monthly delayed retirement credits",
            "Enter a monthly dollar amount, or leave it blank.");
        if (piaRaw is null && piaKnown) Negative(pia, "SsMonthly", "Social Security estimate");
        if (currentRaw is null) Negative(current, "CurrentSsMonthly", "current monthly Social Security benefit");
        if (delayedRaw is null) Negative(delayed, "CurrentSsDelayedCreditsMonthly", "monthly delayed retirement credits");

        // An unreadable claim age is reported above; a readable one must be an age Social
        // Security allows claiming at.
        if (claimRaw is null && (claimAge < RetirementPlanFields.EarliestSsClaimAge || claimAge > RetirementPlanFields.LatestSsClaimAge))
            gaps.Add(new SocialSecurityInputIssue($"{person}SsClaimAge",
                $"{person}'s Social Security claim age of {claimAge} is outside the 62 to 70 range Social Security allows. Estimates stay unavailable until it is corrected."));

        if (receiving)
        {
            // An already-receiving person's estimate is the amount received now, so it must be there.
            if (current is null && currentRaw is null)
                gaps.Add(new SocialSecurityInputIssue($"{person}CurrentSsMonthly",
                    $"Enter the monthly Social Security benefit {person} receives now. Estimates stay unavailable until then."));
        }
        else if (!piaKnown && piaRaw is null)
        {
            gaps.Add(new SocialSecurityInputIssue($"{person}SsMonthly",
                $"Enter {person}'s Social Security estimate at full retirement age (from ssa.gov/myaccount), or 0 if no benefit is expected. Estimates stay unavailable until then."));
        }
    }
}
