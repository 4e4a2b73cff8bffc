using ZenviVia.FinanceCore;

namespace ZenviVia.Services;

/// <summary>
/// The household tax facts a tax estimate reads: the filing status ("single" or "joint", or ""
/// when none was saved), annual household income and the two-letter state. With no saved status
/// the estimate files as single, and FilingStatusChosen says whether that was a choice.
/// </summary>
public sealed record AccountantTaxContext(string HouseholdType, decimal AnnualHouseholdIncome, string StateCode)
{
    public static bool IsSupportedHouseholdType(string? householdType) =>
        householdType?.Trim().ToLowerInvariant() is "single" or "joint";

    public bool FilingStatusChosen => IsSupportedHouseholdType(HouseholdType);

    public FilingStatus Filing =>
        string.Equals(HouseholdType, "joint", StringComparison.OrdinalIgnoreCase) ? FilingStatus.Mfj : FilingStatus.Single;

    public bool IsSingle => Filing == FilingStatus.Single;
}
