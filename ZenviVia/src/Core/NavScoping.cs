/*
 * Filters navigation for partner-scoped views: pages in the case-insensitive holder-only set are
 * hidden, and unscoped views show everything.
 */
namespace ZenviVia.Core;

public static class NavScoping
{
    public static readonly IReadOnlySet<string> HolderOnlyPages = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "/About",
        "/Actions",
        "/AutoImport",
        "/Backup",
        "/Business",
        "/Captured",
        "/DataHealth",
        "/DataSecurity",
        "/DecisionStudio",
        "/FinancialSites",
        "/FireDrills",
        "/Import",
        "/Invoices",
        "/License",
        "/MobileSync",
        "/MonthlyClose",
        "/PayeeRenames",
        "/PdfReview",
        "/Readiness",
        "/Reports",
        "/Vault",
        "/Insurance",
        "/TaxDocuments",
        "/Settings",
        "/Setup",
        "/Statement",
        "/Strategy",
    };

    /// <summary>
    /// A null or empty page is never holder-only, so its link stays shown.
    /// </summary>
    public static bool IsHolderOnly(string? page) =>
        !string.IsNullOrEmpty(page) && HolderOnlyPages.Contains(page);

    public static bool ShowNavLink(string? page, bool partnerScoped) =>
        !partnerScoped || !IsHolderOnly(page);

    /// <summary>
    /// A group shows if any of its pages is visible; a partner-scoped group with no pages passed is
    /// hidden.
    /// </summary>
    public static bool ShowNavGroup(bool partnerScoped, params string[] pages) =>
        !partnerScoped || pages.Any(p => !IsHolderOnly(p));
}
