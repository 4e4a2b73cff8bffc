namespace ZenviVia.FinanceCore;

/// <summary>
/// Federal poverty-guideline figures as <see cref="PovertyGuideline"/> values, one per
/// year and region: the 48-contiguous-states/DC schedule and the Alaska and Hawaii
/// figures published alongside it.
/// </summary>
public static class PovertyGuidelines
{
    private const string Fr2023 = "2023 HHS poverty guidelines, 88 FR 3424 (2023-01-19)";
    private const string Fr2024 = "2024 HHS poverty guidelines, 89 FR 2961 (2024-01-17)";
    private const string Fr2025 = "2025 HHS poverty guidelines, 90 FR 5917 (2025-01-17)";

    /// <summary>
    /// Keep each (year, region) pair unique. For returns the first match in list order, so a
    /// duplicate entry would be silently shadowed.
    /// </summary>
    public static readonly IReadOnlyList<PovertyGuideline> All =
    [
        new(2023, PovertyGuidelineRegion.Contiguous48, 14_580m, 5_140m, Fr2023),
        new(2023, PovertyGuidelineRegion.Alaska, 18_210m, 6_430m, Fr2023),
        new(2023, PovertyGuidelineRegion.Hawaii, 16_770m, 5_910m, Fr2023),
        new(2024, PovertyGuidelineRegion.Contiguous48, 15_060m, 5_380m, Fr2024),
        new(2024, PovertyGuidelineRegion.Alaska, 18_810m, 6_730m, Fr2024),
        new(2024, PovertyGuidelineRegion.Hawaii, 17_310m, 6_190m, Fr2024),
        new(2025, PovertyGuidelineRegion.Contiguous48, 15_650m, 5_500m, Fr2025),
        new(2025, PovertyGuidelineRegion.Alaska, 19_550m, 6_880m, Fr2025),
        new(2025, PovertyGuidelineRegion.Hawaii, 17_990m, 6_330m, Fr2025),
    ];

    /// <summary>The guideline for a calendar year and region, or
    /// <c>null</c> when no table in the pack covers that combination.</summary>
    public static PovertyGuideline? For(int guidelineYear, PovertyGuidelineRegion region)
    {
        foreach (PovertyGuideline guideline in All)
        {
            if (guideline.GuidelineYear == guidelineYear && guideline.Region == region)
            {
                return guideline;
            }
        }

        // Any year outside 2023 to 2025 lands here, as does a region value with no entry.
        return null;
    }

    /// <summary>The one pack guideline whose poverty-guideline dollars for the
    /// given family size equal the supplied value. <c>null</c> when no guideline
    /// matches, and also when more than one does, so that ambiguity is not hidden
    /// behind a single result.</summary>
    public static PovertyGuideline? MatchLine(decimal line, int familySize)
    {
        PovertyGuideline? match = null;
        foreach (PovertyGuideline guideline in All)
        {
            // Exact decimal comparison, so a line that was rounded or otherwise adjusted matches
            // nothing. A familySize below one throws from ForFamilySize here.
            if (guideline.ForFamilySize(familySize) == line)
            {
                if (match.HasValue)
                {
                    // A second hit ends the search at once, and which entries collided is not
                    // reported.
                    return null;
                }

                match = guideline;
            }
        }

        return match;
    }
}
