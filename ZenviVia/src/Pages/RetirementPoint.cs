using ZenviVia.FinanceCore;

namespace ZenviVia.Pages;

/// <summary>
/// The year the household first counts as retired, with the ages at that point — or the planned
/// retirement offset when no such year exists (or nobody is alive by then).
/// </summary>
public sealed class RetirementPoint
{
    public int? Year { get; private init; }
    public int PrimaryAge { get; private init; }
    public int SpouseAge { get; private init; }

    /// <summary>One age that describes the point: single, a survivor year, or both the same age.</summary>
    public int? SharedAge { get; private init; }

    /// <summary>
    /// Year is an offset from now, so zero means the household already counts as retired today.
    /// </summary>
    public bool AlreadyRetired => Year == 0;
    public bool NobodyAliveRetired { get; private init; }

    /// <summary>Only one partner is alive at the point.</summary>
    public bool AloneAtPoint { get; private init; }

    public bool BeforePlannedRetirement { get; private init; }
    public bool PrimarySurvives { get; private init; }

    /// <summary>
    /// Null when the point has no year or the projection has no row for it.
    /// </summary>
    public decimal? MedianIn(MonteCarloResult mc) =>
        Year is int y ? mc.Percentiles.FirstOrDefault(p => p.Year == y)?.P50 : null;

    public string ShortAgeText(string primaryLabel, string spouseLabel)
    {
        // A survivor point names only the living partner, with that partner's age as the shared
        // age.
        if (AloneAtPoint)
            return $"{(PrimarySurvives ? primaryLabel : spouseLabel)} {SharedAge}";
        return SharedAge is int shared
            ? $"age {shared}"
            : $"{primaryLabel} {PrimaryAge} · {spouseLabel} {SpouseAge}";
    }

    public string WhenAgeText(string primaryLabel, string spouseLabel)
    {
        if (AloneAtPoint)
            return $"when {(PrimarySurvives ? primaryLabel : spouseLabel)} is {SharedAge}";
        return SharedAge is int shared
            ? $"at age {shared}"
            : $"when {primaryLabel} is {PrimaryAge} and {spouseLabel} is {SpouseAge}";
    }

    public static RetirementPoint From(RetirementInputs i)
    {
        // Planned offset is the later partner's years to retirement, never below zero: ages 60/62
        // retiring at 65/65 give max(5, 3) = 5.
        var planned = Math.Max(0, Math.Max(
            i.PrimaryRetirementAge - i.PrimaryCurrentAge,
            i.SpouseRetirementAge - i.SpouseCurrentAge));

        int? year = HouseholdYearStatus.FirstRetiredYear(i);
        // A first retired year with nobody alive is dropped, so ages below are then read at the
        // planned offset instead.
        bool nobodyAlive = year is int first && !HouseholdYearStatus.For(i, first).AnyAlive;
        if (nobodyAlive) year = null;

        var status = HouseholdYearStatus.For(i, year ?? planned);
        bool alone = status.IsSurvivorYear;

        // Single households always have a shared age; couples only when one survives or both are
        // the same age, otherwise the text shows both ages.
        int? shared = i.IsSingle
            ? status.PrimaryAge
            : alone
                ? (status.PrimaryAlive ? status.PrimaryAge : status.SpouseAge)
                : (status.PrimaryAge == status.SpouseAge ? status.PrimaryAge : (int?)null);

        return new RetirementPoint
        {
            Year = year,
            PrimaryAge = status.PrimaryAge,
            SpouseAge = status.SpouseAge,
            SharedAge = shared,
            AloneAtPoint = alone,
            BeforePlannedRetirement = year < planned,
            PrimarySurvives = alone && status.PrimaryAlive,
            NobodyAliveRetired = nobodyAlive,
        };
    }
}
