namespace ZenviVia.FinanceCore;

public static class TaxYearAge
{
    /// <summary>
    /// With a birth date, the age is the tax year minus the birth year, which is the age reached by
    /// year end. Without one, the plan age is used unchanged.
    /// </summary>
    public static int AttainedBy(DateTime? birthDate, int taxYear, int planAge) =>
        birthDate.HasValue ? taxYear - birthDate.Value.Year : planAge;

    /// <summary>
    /// IRS attainment: a person counts as 65 for a tax year when their 65th
    /// birthday falls on or before January 1 of the following year. Without a
    /// recorded date of birth the plan age decides.
    /// </summary>
    public static bool Is65OrOlder(DateTime? birthDate, int taxYear, int planAge) =>
        birthDate.HasValue
            ? birthDate.Value.Date < new DateTime(taxYear - 64, 1, 2)
            : planAge >= 65;

    /// <summary>
    /// A person whose death age is under 65 never counts. Nor does anyone past their death age.
    /// </summary>
    public static bool Is65OrOlderWhileAlive(DateTime? birthDate, int taxYear, int planAge, int deathAge) =>
        planAge <= deathAge && deathAge >= 65 && Is65OrOlder(birthDate, taxYear, planAge);
}
