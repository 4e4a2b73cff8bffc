namespace ZenviVia.Services;

/// <summary>
/// The per-document version dates. Each legal document — EULA, Terms, Privacy,
/// Disclaimers, AUP — carries its own <c>Last updated</c> date, and each date is an
/// acceptance boundary: a version bump means "this person accepted terms that
/// no longer match," so a Privacy tweak must never force the EULA-acceptance
/// banner on someone who accepted under the EULA's own date.
///
/// Dates are ISO <c>yyyy-MM-dd</c> strings. <see cref="All"/> is the registry of
/// every document with its identifying fields.
/// </summary>
public static class LegalDocumentVersions
{
    /// <summary>One legal document's identifying fields.</summary>
    /// <param name="Type">The document's key (<c>eula</c>, <c>terms</c>, …).</param>
    /// <param name="Title">The document's heading.</param>
    /// <param name="Summary">One short line describing the document.</param>
    /// <param name="Version"><c>Last updated</c> date (ISO <c>yyyy-MM-dd</c>) — the acceptance boundary this document's bumps key on.</param>
    /// <param name="Url">Extensionless canonical path of the document page.</param>
    public record Document(string Type, string Title, string Summary, string Version, string Url);

    /// <summary>
    /// Bump only when the EULA text changes; the other documents' dates are separate acceptance
    /// boundaries, so a shared value here would resurface acceptance for unrelated edits.
    /// </summary>
    public const string EulaVersion = "2026-08-16";

    public const string TermsVersion = "2026-08-16";

    /// <summary>
    /// Newer than the EULA date on purpose is fine: each document is compared against its own
    /// acceptance, never against another's date.
    /// </summary>
    public const string PrivacyVersion = "2026-11-04";

    public const string InvestmentDisclaimerVersion = "2026-07-26";

    public const string TaxDisclaimerVersion = "2026-05-28";

    public const string AupVersion = "2026-05-26";

    /// <summary>
    /// The order here is the display order of the list; Type values must stay unique or the static
    /// constructor throws.
    /// </summary>
    public static IReadOnlyList<Document> All { get; } =
    [
        new("eula", "End User License Agreement",
            "The license terms for using the app: what the license includes, what you can do with it, and the limits on our responsibility.",
            EulaVersion, "/eula"),
        new("terms", "Terms of Service",
            "The service agreement for the cloud-side parts: activation, updates, purchases and refunds, and how disputes get resolved.",
            TermsVersion, "/terms"),
        new("privacy", "Privacy Policy",
            "What we collect (very little), what stays on your machine (almost everything), and how to request or delete the limited information tied to you.",
            PrivacyVersion, "/privacy"),
        new("investment_disclaimer", "Investment Advice Disclaimer",
            "BrimeMex isn't a registered investment adviser. The projections and scenarios are information, not personal recommendations.",
            InvestmentDisclaimerVersion, "/investment-disclaimer"),
        new("tax_disclaimer", "Tax Advice Disclaimer",
            "BrimeMex isn't a CPA or tax preparer. The tax math is for planning your year, not for filing your return.",
            TaxDisclaimerVersion, "/tax-disclaimer"),
        new("aup", "Acceptable Use Policy",
            "What you can't use the app for. The basics: no cracking the license, no fraud, no harming other customers.",
            AupVersion, "/aup"),
    ];

    // Throws when the registry itself is malformed: a duplicated Type would
    // make every per-Type lookup silently resolve to whichever duplicate came
    // last, with no build or test failure to flag the ambiguity. Caught when
    // the class initializes, on the first access to All.
    static LegalDocumentVersions()
    {
        // Type comparison is ordinal and case-sensitive, so "EULA" and "eula" would both pass this
        // check.
        var duplicateTypes = All.GroupBy(d => d.Type).Where(g => g.Count() > 1).Select(g => g.Key).ToList();
        if (duplicateTypes.Count > 0)
        {
            // A throw here becomes a TypeInitializationException, and every later access to the
            // class rethrows it, so the app cannot start with a bad registry.
            throw new InvalidOperationException(
                "LegalDocumentVersions.All has duplicate Type values: " + string.Join(", ", duplicateTypes));
        }
    }
}
