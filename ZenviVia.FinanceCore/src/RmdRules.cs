namespace ZenviVia.FinanceCore;

/// <summary>
/// Age-based only. SECURE Act 2.0: the RMD starting age becomes 73 on 2023-01-01
/// and 75 on 2033-01-01 (the original SECURE 2019 start at 72 remains historical
/// context). Birth-year bands implemented here:
///   - born 1950 or earlier → RMD age 72 (already running under the 2019 rules)
///   - born 1951–1959       → RMD age 73
///   - born 1960 or later   → RMD age 75
/// </summary>
public static class RmdRules
{
    /// <summary>RMD age authority: born 1951-1959 is 73; born in 1960 or later is 75.</summary>
    public static int RmdAgeForBirthYear(int birthYear) =>
        birthYear > 1950 ? (birthYear > 1959 ? 75 : 73) : 72;
}
