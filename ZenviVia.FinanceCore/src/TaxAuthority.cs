namespace ZenviVia.FinanceCore;

public sealed record TaxAuthoritySource(
    string Id,
    string Name,
    string Url,
    IReadOnlyList<string> Covers)
{
    /// <summary>
    /// A source built this way covers no families: Covers is an empty list, never null.
    /// </summary>
    public TaxAuthoritySource(string id, string name, string url)
        : this(id, name, url, [])
    {
    }

    public bool IsOfficialGovernmentSource
    {
        get
        {
            // Every fundamental fact should trace back to an official/government
            // source. The URL must be absolute HTTPS and its host must be one of:
            //
            //   irs.gov             (apex)
            //   *.irs.gov           (e.g. www.irs.gov)
            //   *.gov               (other federal agencies)
            //   floridarevenue.com  (Florida DOR)
            //   *.state.mn.us       (Minnesota tax, e.g. www.revenue.state.mn.us)
            //
            // Hosts are compared as whole names or dotted suffixes, never as
            // arbitrary substrings.
            if (!Uri.TryCreate(Url, UriKind.Absolute, out Uri? uri)
                || !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                // A relative URL, an unparseable string or a non-HTTPS scheme such as http never
                // counts as official.
                return false;
            }

            return string.Equals(uri.Host, "irs.gov", StringComparison.OrdinalIgnoreCase)
                || uri.Host.EndsWith(".irs.gov", StringComparison.OrdinalIgnoreCase)
                || uri.Host.EndsWith(".gov", StringComparison.OrdinalIgnoreCase)
                || string.Equals(uri.Host, "floridarevenue.com", StringComparison.OrdinalIgnoreCase)
                || uri.Host.EndsWith(".state.mn.us", StringComparison.OrdinalIgnoreCase);
        }
    }
}

public static class TaxAuthorityFamilies
{
    /// <summary>
    /// These strings are the persisted family keys. Renaming a value changes the key, not just the
    /// display.
    /// </summary>
    public const string OrdinaryIncomeTax = "ordinary-income-tax";
    public const string CapitalGainsTax = "capital-gains-tax";
    public const string BusinessExpensingAndQbi = "business-expensing-and-qbi";
    public const string InformationReporting = "information-reporting";
    public const string DeMinimisSafeHarbor = "de-minimis-safe-harbor";
    public const string Mileage = "mileage";
    public const string SocialSecurityWageBase = "social-security-wage-base";
    public const string AcaPovertyGuidelines = "aca-poverty-guidelines";
    public const string AcaPremiumTaxCredit = "aca-premium-tax-credit";
    public const string SeniorBonusDeduction = "senior-bonus-deduction";
    public const string RetirementPlanLimits = "retirement-plan-limits";
    public const string HsaContributionLimits = "hsa-contribution-limits";
    public const string Irmaa = "irmaa";

    /// <summary>
    /// The set of families a federal year needs sourced, one entry per constant above.
    /// </summary>
    public static IReadOnlyList<string> RequiredFederal { get; } =
    [
        OrdinaryIncomeTax,
        CapitalGainsTax,
        BusinessExpensingAndQbi,
        InformationReporting,
        DeMinimisSafeHarbor,
        Mileage,
        SocialSecurityWageBase,
        AcaPovertyGuidelines,
        AcaPremiumTaxCredit,
        SeniorBonusDeduction,
        RetirementPlanLimits,
        HsaContributionLimits,
        Irmaa
    ];
}

/// <summary>
/// Revision and VerifiedOn are carried as given. Nothing here checks that VerifiedOn is set only
/// when the status says verified.
/// </summary>
public sealed record TaxAuthorityContract(
    string Id,
    int TaxYear,
    TaxAuthorityStatus Status,
    DateOnly? VerifiedOn,
    string Revision,
    IReadOnlyList<TaxAuthoritySource> Sources)
{
    // Draft and unverified tax years carry a filing warning so the condition
    // cannot be silently omitted; verified years carry none.
    public const string DraftFilingWarning =
        "Based on the current IRS draft—reverify before filing.";

    public const string UnverifiedFilingWarning =
        "This tax year has not been verified in this version—update BrimeMex before relying on it for filing.";

    /// <summary>
    /// Draft and Unverified each map to their fixed warning. Every other status yields null,
    /// meaning no warning is shown.
    /// </summary>
    public string? FilingWarning => Status switch
    {
        TaxAuthorityStatus.Draft => DraftFilingWarning,
        TaxAuthorityStatus.Unverified => UnverifiedFilingWarning,
        _ => null
    };
}

/// <summary>
/// A year is described by two independent contracts. Each has its own status, so either can carry a
/// filing warning on its own.
/// </summary>
public sealed record TaxYearAuthorityStatus(
    int TaxYear,
    TaxAuthorityContract FederalTables,
    TaxAuthorityContract ScheduleCForm);
