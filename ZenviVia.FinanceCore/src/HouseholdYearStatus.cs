namespace ZenviVia.FinanceCore;

/// <summary>
/// Who is alive, and whether working, in a given projection year.
/// </summary>
public readonly record struct HouseholdYearStatus(
    int Year,
    int PrimaryAge,
    int SpouseAge,
    bool PrimaryAlive,
    bool SpouseAlive,
    bool PrimaryWorking,
    bool SpouseWorking,
    bool IsSingleHousehold)
{
    /// <summary>At least one member is alive.</summary>
    public bool AnyAlive => PrimaryAlive || SpouseAlive;

    /// <summary>Both members are alive.</summary>
    public bool BothAlive => PrimaryAlive && SpouseAlive;

    /// <summary>
    /// The household has no working member. A household is "retired" the
    /// year the last working member stops; an empty household is not also
    /// drawing down assets — see <see cref="DrawingDown"/> for that.
    /// </summary>
    public bool HouseholdRetired => !PrimaryWorking && !SpouseWorking;

    /// <summary>
    /// The household is retired and at least one member is alive — living
    /// on assets rather than earning.
    /// </summary>
    public bool DrawingDown => HouseholdRetired && AnyAlive;

    /// <summary>
    /// Exactly one member survives. False in a single household.
    /// </summary>
    public bool IsSurvivorYear => !IsSingleHousehold && PrimaryAlive ^ SpouseAlive;

    /// <summary>
    /// True while the household files alone rather than jointly: a single
    /// household, or a year in which exactly one member is alive. A member
    /// counts as alive through the year of their death age, so that year
    /// still files jointly.
    /// </summary>
    public bool FilesSingle => IsSingleHousehold || PrimaryAlive ^ SpouseAlive;

    /// <summary>
    /// The household's tax-return size this year: 2 while both members of a
    /// couple are alive, 1 for a single household or after one dies, 0 once
    /// neither is.
    /// </summary>
    public int TaxFamilySize => AnyAlive ? (IsSingleHousehold || !BothAlive ? 1 : 2) : 0;

    /// <summary>
    /// The demographic view of projection year <paramref name="y"/>, years
    /// after the primary's current age.
    /// </summary>
    public static HouseholdYearStatus For(RetirementInputs i, int y)
    {
        var age = i.PrimaryCurrentAge + y;
        var spouseAge = i.SpouseCurrentAge + y;
        // This is inclusive, so the death-age year still counts as alive and still files jointly.
        var alive = age <= i.PrimaryDeathAge;
        var spouseAlive = spouseAge <= i.SpouseDeathAge;
        return new(
            y, age, spouseAge,
            PrimaryAlive: alive,
            SpouseAlive: spouseAlive,
            // Each member stops working at their own retirement age, so one
            // may keep working after the other has retired.
            PrimaryWorking: alive && age < i.PrimaryRetirementAge,
            SpouseWorking: spouseAlive && spouseAge < i.SpouseRetirementAge,
            IsSingleHousehold: i.IsSingle);
    }

    /// <summary>
    /// The number of years the projection covers. For a single household,
    /// until the primary reaches the planning age. For a couple, the later of
    /// the older member reaching the planning age and either member's death
    /// age (capped at the planning age). Never negative.
    /// </summary>
    public static int HorizonYears(RetirementInputs i)
    {
        if (i.IsSingle)
        {
            // A single household's horizon ignores the primary's death age.
            return Math.Max(0, i.PlanningAge - i.PrimaryCurrentAge);
        }

        // This is the older member's current age, so PlanningAge minus it is the years until the
        // older member reaches the planning age.
        var later = Math.Max(i.PrimaryCurrentAge, i.SpouseCurrentAge);
        // These are the years until this member's death age or the planning age, whichever comes
        // first. Both this and the spouse's count can be negative before the clamp below.
        var lastPrimary = Math.Min(i.PlanningAge, i.PrimaryDeathAge) - i.PrimaryCurrentAge;
        var lastSpouse = Math.Min(i.PlanningAge, i.SpouseDeathAge) - i.SpouseCurrentAge;
        // Clamped at zero so that a household already past the planning age gets an empty horizon
        // rather than a negative one. For example, with ages 60 and 55, planning age 95 and death
        // ages 90 and 85, the result is max(35, 30, 30) = 35.
        return Math.Max(0, Math.Max(i.PlanningAge - later, Math.Max(lastPrimary, lastSpouse)));
    }

    /// <summary>
    /// The first projection year in which the household has no working
    /// member, or <see langword="null"/> if it never does within the horizon.
    /// </summary>
    public static int? FirstRetiredYear(RetirementInputs i)
    {
        var horizon = HorizonYears(i);
        // The loop includes the horizon year itself, so it checks horizon + 1 years. Year 0 is
        // returned when nobody works now.
        for (var y = 0; y <= horizon; y++)
        {
            // This is also true once both members are dead, since a dead member is never working.
            if (For(i, y).HouseholdRetired)
            {
                return y;
            }
        }

        return null;
    }
}
