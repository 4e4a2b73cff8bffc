namespace ZenviVia.FinanceCore;

/// <summary>
/// A poverty-guideline schedule: the HHS figure for the 48 contiguous states plus
/// DC and for Alaska and Hawaii. Every value in
/// <see cref="PovertyGuidelines.All"/> belongs to its guideline year.
/// </summary>
public readonly record struct PovertyGuideline(
    int GuidelineYear,
    PovertyGuidelineRegion Region,
    decimal OnePersonDollars,
    decimal AdditionalPersonDollars,
    string Source)
{
    /// <summary>Poverty-guideline dollars for a tax family of a given size.</summary>
    /// <exception cref="ArgumentOutOfRangeException">
    /// <paramref name="familySize"/> is less than one - a tax family is never empty.
    /// </exception>
    public decimal ForFamilySize(int familySize)
    {
        // Without this guard, a size of zero would yield OnePersonDollars minus one increment
        // instead of failing.
        if (familySize < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(familySize), familySize, "A tax family has at least one person.");
        }

        // Example, 2025 contiguous states, family of four: 15,650 + 3 × 5,500 = 32,150.
        return OnePersonDollars + ((familySize - 1) * AdditionalPersonDollars);
    }
}
