/*
 * Builds a fixed catalog of tax-authority contracts, each pairing a contract id, a tax year, a
 * verification status, an optional date, a description and a list of sources. Shared source rows
 * are defined once as static fields and placed into the per-year federal tables, the Schedule C
 * tables and a 51-entry state table. Lookups return the stored contract, or for missing years
 * build an Unverified one on each call. The collection properties rebuild their results on every
 * read. AllSources combines every contract and keeps the first source seen for each id.
 */
namespace ZenviVia.FinanceCore;

/// <summary>
/// Static field initializers run in textual order, so every source field must stay above any table
/// or list that reads it; moving one below would leave null in those lists.
/// </summary>
public static class TaxAuthorityCatalog
{
    /// <summary>
    /// These three families are the covers list of the inflation index and of each year's
    /// revenue-procedure row. The 2025 and 2026 law rows name one of them again.
    /// </summary>
    private static readonly string[] IncomeTaxFamilies =
    [
        "ordinary-income-tax",
        "capital-gains-tax",
        "business-expensing-and-qbi"
    ];

    /// <summary>
    /// Forwards its arguments unchanged to Government, so which of the two helpers a row uses makes
    /// no difference to the source that comes out.
    /// </summary>
    private static TaxAuthoritySource Irs(string id, string name, string url, params string[] covers)
        => Government(id, name, url, covers);

    /// <summary>
    /// Rows called with no covers arguments, such as the draft-forms index and every Schedule C
    /// row, get an empty covers array through params.
    /// </summary>
    private static TaxAuthoritySource Government(string id, string name, string url, params string[] covers)
        => new(id, name, url, covers);

    private static TaxAuthoritySource Government(string id, string name, string url, IReadOnlyList<string> covers)
        => new(id, name, url, covers);

    /// <summary>
    /// This row is reachable only through FederalDiscoverySources and through the FederalFor
    /// fallback for any missing year other than 2027.
    /// </summary>
    private static readonly TaxAuthoritySource IrsInflationIndex = Irs(
        "irs-inflation-by-year",
        "IRS inflation-adjusted tax items by tax year",
        "https://www.irs.gov/newsroom/inflation-adjusted-tax-items-by-tax-year",
        IncomeTaxFamilies);

    /// <summary>
    /// No year table lists this row; it appears only in FederalDiscoverySources, so it surfaces
    /// only through the 2027 fallback.
    /// </summary>
    private static readonly TaxAuthoritySource IrsMileageIndex = Irs(
        "irs-standard-mileage-rates",
        "IRS standard mileage rates by year",
        "https://www.irs.gov/tax-professionals/standard-mileage-rates",
        "mileage");

    /// <summary>
    /// Each year-specific wage-base row is placed in exactly one year table and in no other list.
    /// </summary>
    private static readonly TaxAuthoritySource SsaWageBase2024 = Government(
        "federal-register-ssa-wage-base-2024",
        "SSA 2024 contribution and benefit base determination",
        "https://www.federalregister.gov/d/2023-23317",
        "social-security-wage-base");

    private static readonly TaxAuthoritySource SsaWageBase2025 = Government(
        "federal-register-ssa-wage-base-2025",
        "SSA 2025 contribution and benefit base determination",
        "https://www.federalregister.gov/d/2024-24871",
        "social-security-wage-base");

    private static readonly TaxAuthoritySource SsaWageBase2026 = Government(
        "federal-register-ssa-wage-base-2026",
        "SSA 2026 contribution and benefit base determination",
        "https://www.federalregister.gov/d/2025-19763",
        "social-security-wage-base");

    /// <summary>
    /// Covers the same family as the yearly wage-base rows but appears only in
    /// FederalDiscoverySources.
    /// </summary>
    private static readonly TaxAuthoritySource SsaColaIndex = Government(
        "ssa-cola-index",
        "Social Security annual COLA and wage-indexed amounts",
        "https://www.federalregister.gov/documents/search?conditions%5Bagencies%5D%5B%5D=social-security-administration&conditions%5Bterm%5D=Cost-of-Living%20Increase%20and%20Other%20Determinations",
        "social-security-wage-base");

    /// <summary>
    /// One instance is reused in all three year tables and the discovery list. Because AllSources
    /// keeps one source per id, it is listed there once.
    /// </summary>
    private static readonly TaxAuthoritySource HhsPovertyGuidelines = Government(
        "hhs-poverty-guidelines",
        "HHS current and prior poverty guidelines",
        "https://aspe.hhs.gov/topics/poverty-economic-mobility/poverty-guidelines/prior-hhs-poverty-guidelines-federal-register-references",
        "aca-poverty-guidelines");

    private static readonly TaxAuthoritySource IrsPremiumTaxCredit = Irs(
        "irs-premium-tax-credit-qa",
        "IRS Premium Tax Credit eligibility and annual percentages",
        "https://www.irs.gov/affordable-care-act/individuals-and-families/questions-and-answers-on-the-premium-tax-credit",
        "aca-premium-tax-credit");

    private static readonly TaxAuthoritySource IrsInformationReporting = Irs(
        "irs-1099-reporting-threshold",
        "IRS Form 1099 reporting threshold guidance",
        "https://www.irs.gov/businesses/small-businesses-self-employed/am-i-required-to-file-a-form-1099-or-other-information-return",
        "information-reporting");

    /// <summary>
    /// This regulation row and the notice row below both cover de-minimis-safe-harbor. All three
    /// year tables and the discovery list carry both rows.
    /// </summary>
    private static readonly TaxAuthoritySource EcfDeMinimis = Government(
        "ecfr-de-minimis-safe-harbor",
        "26 CFR 1.263(a)-1 de minimis safe harbor",
        "https://www.ecfr.gov/current/title-26/part-1/section-1.263(a)-1",
        "de-minimis-safe-harbor");

    private static readonly TaxAuthoritySource IrsDeMinimisAmount = Irs(
        "irs-notice-2015-82",
        "IRS Notice 2015-82: $2,500 no-AFS safe harbor from 2016",
        "https://www.irs.gov/pub/irs-drop/n-15-82.pdf",
        "de-minimis-safe-harbor");

    private static readonly TaxAuthoritySource IrsRetirementIndex = Irs(
        "irs-retirement-cola-index",
        "IRS retirement and IRA cost-of-living limits",
        "https://www.irs.gov/retirement-plans/cola-increases-for-dollar-limitations-on-benefits-and-contributions",
        "retirement-plan-limits");

    /// <summary>
    /// The year tables use their own per-year irmaa rows instead, so this row is reached only
    /// through the 2027 discovery list.
    /// </summary>
    private static readonly TaxAuthoritySource CmsNewsroom = Government(
        "cms-medicare-premiums-newsroom",
        "CMS Medicare premium and IRMAA announcements",
        "https://www.cms.gov/newsroom",
        "irmaa");

    /// <summary>
    /// Only FederalDiscoverySources holds this row, so it appears through FederalFor(2027) and
    /// AllSources.
    /// </summary>
    private static readonly TaxAuthoritySource IrsHsa2027 = Irs(
        "irs-rp-2026-24",
        "IRS Revenue Procedure 2026-24 (2027 HSA limits)",
        "https://www.irs.gov/pub/irs-drop/rp-26-24.pdf",
        "hsa-contribution-limits");

    /// <summary>
    /// Shared by the 2026 Schedule C table and the ScheduleCFor fallback; it covers nothing.
    /// </summary>
    private static readonly TaxAuthoritySource IrsDraftFormsIndex = Irs(
        "irs-draft-tax-forms",
        "IRS draft tax forms index",
        "https://www.irs.gov/draft-tax-forms");

    private static readonly TaxAuthoritySource IrsCurrentScheduleC = Irs(
        "irs-current-schedule-c",
        "IRS current final Schedule C",
        "https://www.irs.gov/pub/irs-pdf/f1040sc.pdf");

    /// <summary>
    /// Holds tax years 2024 to 2026, all Final. Each contract's year argument matches its key, so a
    /// contract reached by key reports the year that was asked for. The law row carries the same id
    /// in every year but different covers: one family in 2024 and two in 2025 and 2026.
    /// </summary>
    private static readonly IReadOnlyDictionary<int, TaxAuthorityContract> FederalByYear =
        new Dictionary<int, TaxAuthorityContract>
        {
            [2024] = new(
                "federal-tables-2024",
                2024,
                TaxAuthorityStatus.Final,
                new DateOnly(2026, 5, 31),
                "Rev. Proc. 2023-34 and 2024 year-specific notices",
                [
                    Irs("irs-rp-2023-34", "IRS Revenue Procedure 2023-34", "https://www.irs.gov/pub/irs-drop/rp-23-34.pdf", IncomeTaxFamilies),
                    Irs("irs-notice-2024-08", "IRS Notice 2024-08", "https://www.irs.gov/pub/irs-drop/n-24-08.pdf", "mileage"),
                    SsaWageBase2024,
                    HhsPovertyGuidelines,
                    IrsPremiumTaxCredit,
                    IrsInformationReporting,
                    EcfDeMinimis,
                    IrsDeMinimisAmount,
                    Irs("irs-notice-2023-75", "IRS Notice 2023-75", "https://www.irs.gov/pub/irs-drop/n-23-75.pdf", "retirement-plan-limits"),
                    Irs("irs-rp-2023-23", "IRS Revenue Procedure 2023-23", "https://www.irs.gov/pub/irs-drop/rp-23-23.pdf", "hsa-contribution-limits"),
                    Government("cms-irmaa-2024", "CMS 2024 Medicare Parts A & B premiums and IRMAA", "https://www.cms.gov/newsroom/fact-sheets/2024-medicare-parts-b-premiums-and-deductibles", "irmaa"),
                    Irs("congress-pl-119-21", "Public Law 119-21", "https://www.congress.gov/119/plaws/publ21/PLAW-119publ21.pdf", "senior-bonus-deduction")
                ]),
            [2025] = new(
                "federal-tables-2025",
                2025,
                TaxAuthorityStatus.Final,
                new DateOnly(2026, 5, 31),
                "Rev. Proc. 2024-40, P.L. 119-21, and 2025 year-specific notices",
                [
                    Irs("irs-rp-2024-40", "IRS Revenue Procedure 2024-40", "https://www.irs.gov/pub/irs-drop/rp-24-40.pdf", IncomeTaxFamilies),
                    Irs("irs-notice-2025-05", "IRS Notice 2025-05", "https://www.irs.gov/pub/irs-drop/n-25-05.pdf", "mileage"),
                    SsaWageBase2025,
                    HhsPovertyGuidelines,
                    IrsPremiumTaxCredit,
                    IrsInformationReporting,
                    EcfDeMinimis,
                    IrsDeMinimisAmount,
                    Irs("irs-notice-2024-80", "IRS Notice 2024-80", "https://www.irs.gov/pub/irs-drop/n-24-80.pdf", "retirement-plan-limits"),
                    Irs("irs-rp-2024-25", "IRS Revenue Procedure 2024-25", "https://www.irs.gov/pub/irs-drop/rp-24-25.pdf", "hsa-contribution-limits"),
                    Government("cms-irmaa-2025", "CMS 2025 Medicare Parts A & B premiums and IRMAA", "https://www.cms.gov/newsroom/fact-sheets/2025-medicare-parts-b-premiums-and-deductibles", "irmaa"),
                    Irs("congress-pl-119-21", "Public Law 119-21", "https://www.congress.gov/119/plaws/publ21/PLAW-119publ21.pdf", ["business-expensing-and-qbi", "senior-bonus-deduction"])
                ]),
            [2026] = new(
                "federal-tables-2026",
                2026,
                TaxAuthorityStatus.Final,
                new DateOnly(2026, 7, 22),
                "Rev. Proc. 2025-32, Notice 2025-67, Notice 2026-10 as modified by " +
                    "Announcement 2026-11, and P.L. 119-21",
                [
                    Irs("irs-rp-2025-32", "IRS Revenue Procedure 2025-32", "https://www.irs.gov/pub/irs-drop/rp-25-32.pdf", IncomeTaxFamilies),
                    Irs("irs-notice-2025-67", "IRS Notice 2025-67", "https://www.irs.gov/pub/irs-drop/n-25-67.pdf", "retirement-plan-limits"),
                    Irs("irs-notice-2026-10", "IRS Notice 2026-10", "https://www.irs.gov/pub/irs-drop/n-26-10.pdf", "mileage"),
                    Irs("irs-announcement-2026-11", "IRS Announcement 2026-11 (July 1 mileage change)", "https://www.irs.gov/irb/2026-29_irb", "mileage"),
                    SsaWageBase2026,
                    HhsPovertyGuidelines,
                    Irs("irs-rp-2025-25", "IRS Revenue Procedure 2025-25", "https://www.irs.gov/pub/irs-drop/rp-25-25.pdf", "aca-premium-tax-credit"),
                    IrsInformationReporting,
                    EcfDeMinimis,
                    IrsDeMinimisAmount,
                    Irs("irs-rp-2025-19", "IRS Revenue Procedure 2025-19", "https://www.irs.gov/pub/irs-drop/rp-25-19.pdf", "hsa-contribution-limits"),
                    Government("cms-irmaa-2026", "CMS 2026 Medicare Parts A & B premiums and IRMAA", "https://www.cms.gov/newsroom/fact-sheets/2026-medicare-parts-b-premiums-deductibles", "irmaa"),
                    Irs("congress-pl-119-21", "Public Law 119-21", "https://www.congress.gov/119/plaws/publ21/PLAW-119publ21.pdf", ["business-expensing-and-qbi", "senior-bonus-deduction"])
                ])
        };

    /// <summary>
    /// The 2026 entry is the only Draft contract in the class. It lists the draft form together
    /// with the draft-forms index and the current final form, while 2024 and 2025 each list one
    /// final form.
    /// </summary>
    private static readonly IReadOnlyDictionary<int, TaxAuthorityContract> ScheduleCByYear =
        new Dictionary<int, TaxAuthorityContract>
        {
            [2024] = new(
                "schedule-c-form-2024",
                2024,
                TaxAuthorityStatus.Final,
                new DateOnly(2026, 7, 22),
                "Final 2024 Schedule C",
                [Irs("irs-schedule-c-2024", "IRS 2024 Schedule C", "https://www.irs.gov/pub/irs-prior/f1040sc--2024.pdf")]),
            [2025] = new(
                "schedule-c-form-2025",
                2025,
                TaxAuthorityStatus.Final,
                new DateOnly(2026, 7, 22),
                "Final 2025 Schedule C",
                [Irs("irs-schedule-c-2025", "IRS 2025 Schedule C", "https://www.irs.gov/pub/irs-prior/f1040sc--2025.pdf")]),
            [2026] = new(
                "schedule-c-form-2026",
                2026,
                TaxAuthorityStatus.Draft,
                new DateOnly(2026, 7, 22),
                "IRS early-release draft posted 2026-05-28 (form created 2026-05-15)",
                [
                    Irs("irs-schedule-c-2026-draft", "IRS 2026 draft Schedule C", "https://www.irs.gov/pub/irs-dft/f1040sc--dft.pdf"),
                    IrsDraftFormsIndex,
                    IrsCurrentScheduleC
                ])
        };

    /// <summary>
    /// Filled once when the type initializes, from the tuple list built below.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, TaxAuthorityContract> StateByCode = BuildStateContracts();

    /// <summary>
    /// Turns each (code, name, url) tuple into a 2026 Unverified contract with no date and a single
    /// source. For "NY", the contract id is "state-withholding-ny" and the source id is
    /// "state-ny-revenue". Keys compare case-insensitively, so codes must stay unique ignoring
    /// case. A duplicate would make ToDictionary throw during type initialization, and every member
    /// of the class would then fail.
    /// </summary>
    private static IReadOnlyDictionary<string, TaxAuthorityContract> BuildStateContracts()
        => new[]
        {
            ("AL", "Alabama Department of Revenue", "https://revenue.alabama.gov/individual-corporate/withholding-tax/"),
            ("AK", "Alaska Legislature — Taxation statutes", "https://www.akleg.gov/basis/statutes.asp#43.20.011"),
            ("AZ", "Arizona Department of Revenue", "https://azdor.gov/business/withholding-tax"),
            ("AR", "Arkansas Department of Finance and Administration", "https://www.dfa.arkansas.gov/office/taxes/income-tax-administration/withholding-tax/"),
            ("CA", "California Employment Development Department", "https://edd.ca.gov/en/payroll_taxes/rates_and_withholding/"),
            ("CO", "Colorado Department of Revenue", "https://tax.colorado.gov/withholding-tax"),
            ("CT", "Connecticut Department of Revenue Services", "https://portal.ct.gov/drs/drs-forms/current-year-forms/withholding-forms"),
            ("DE", "Delaware Division of Revenue", "https://revenue.delaware.gov/business-tax-forms/withholding-tax/"),
            ("DC", "District of Columbia Office of Tax and Revenue", "https://otr.cfo.dc.gov/am/node/1697946"),
            ("FL", "Florida Department of State — Constitution (November 2024)", "https://dos.fl.gov/media/708636/2024-florida-const-index-with-covers.pdf"),
            ("GA", "Georgia Department of Revenue", "https://dor.georgia.gov/taxes/withholding-tax-employers"),
            ("HI", "Hawaii Department of Taxation", "https://tax.hawaii.gov/geninfo/a2_b2_4empl_whhold/"),
            ("ID", "Idaho State Tax Commission", "https://tax.idaho.gov/taxes/income-tax/withholding/"),
            ("IL", "Illinois Department of Revenue", "https://tax.illinois.gov/forms/withholding.html"),
            ("IN", "Indiana Department of Revenue", "https://www.in.gov/dor/resources/tax-rates-and-reports/rates-fees-and-penalties/"),
            ("IA", "Iowa Department of Revenue", "https://revenue.iowa.gov/taxes/tax-guidance/withholding-tax"),
            ("KS", "Kansas Department of Revenue", "https://www.ksrevenue.gov/bustaxtypeswh.html"),
            ("KY", "Kentucky Department of Revenue", "https://revenue.ky.gov/Business/Pages/Employer-Payroll-Withholding.aspx"),
            ("LA", "Louisiana Department of Revenue", "https://revenue.louisiana.gov/businesses/widely-used-tax-types/withholding/"),
            ("ME", "Maine Revenue Services", "https://www1.maine.gov/revenue/taxes/income-estate-tax/employer-withholding"),
            ("MD", "Comptroller of Maryland", "https://services.marylandcomptroller.gov/taxes/en/employer-withholding?id=kb_article_view&sysparm_article=KB0010017"),
            ("MA", "Massachusetts General Court — General Laws Chapter 62, Section 4", "https://malegislature.gov/Laws/GeneralLaws/PartI/TitleIX/Chapter62/Section4"),
            ("MI", "Michigan Department of Treasury — 2026 Withholding Guide", "https://www.michigan.gov/taxes/-/media/Project/Websites/taxes/Forms/SUW/TY2026/446_Withholding-Guide_2026.pdf"),
            ("MN", "Minnesota Department of Revenue", "https://www.revenue.state.mn.us/withholding-tax"),
            ("MS", "Mississippi Legislature — 2025 General Legislation Summary", "https://www.legislature.ms.gov/media/1363/senate-summary-2025.pdf"),
            ("MO", "Missouri Department of Revenue", "https://dor.mo.gov/taxation/business/tax-types/withholding/"),
            ("MT", "Montana Department of Revenue — 2025 Form 2 Instructions", "https://revenue.mt.gov/files/forms/Montana-Individual-Income-Tax-Return-Form-2-Instructions/2025_Montana_Individual_Income_Tax_Return_Form_2_Instructions.pdf"),
            ("NE", "Nebraska Department of Revenue", "https://revenue.nebraska.gov/businesses/nebraska-income-tax-withholding"),
            ("NV", "Nevada Department of Taxation", "https://tax.nv.gov/"),
            ("NH", "New Hampshire General Court — RSA Chapter 77", "https://gc.nh.gov/rsa/html/V/77/77-mrg.htm"),
            ("NJ", "New Jersey Division of Taxation", "https://www.nj.gov/treasury/taxation/njit10.shtml"),
            ("NM", "New Mexico Taxation and Revenue Department", "https://www.tax.newmexico.gov/businesses/wage-withholding-tax/"),
            ("NY", "New York State Department of Taxation and Finance", "https://www.tax.ny.gov/bus/wt/wtidx.htm"),
            ("NC", "North Carolina Department of Revenue", "https://www.ncdor.gov/taxes-forms/withholding-tax"),
            ("ND", "North Dakota Office of State Tax Commissioner", "https://www.tax.nd.gov/income-tax-withholding"),
            ("OH", "Ohio Administrative Code", "https://codes.ohio.gov/ohio-administrative-code/rule-5703-7-10"),
            ("OK", "Oklahoma Tax Commission", "https://www.oklahoma.gov/tax/businesses/withholding.html"),
            ("OR", "Oregon Department of Revenue", "https://www.oregon.gov/dor/programs/businesses/pages/withholding-and-payroll-tax.aspx"),
            ("PA", "Pennsylvania Department of Revenue", "https://www.pa.gov/agencies/revenue/resources/tax-types-and-information/employer-withholding.html"),
            ("RI", "Rhode Island Division of Taxation", "https://tax.ri.gov/tax-sections/withholding-tax"),
            ("SC", "South Carolina Department of Revenue", "https://dor.sc.gov/tax/withholding"),
            ("SD", "South Dakota Department of Revenue", "https://dor.sd.gov/individuals/taxes/"),
            ("TN", "Tennessee General Assembly — enacted HB 0534 / IMPROVE Act", "https://wapp.capitol.tn.gov/apps/BillInfo/Default?billnumber=hb0534&ga=110"),
            ("TX", "Texas Comptroller of Public Accounts", "https://comptroller.texas.gov/taxes/"),
            ("UT", "Utah State Tax Commission", "https://tax.utah.gov/withholding/"),
            ("VT", "Vermont Department of Taxes", "https://tax.vermont.gov/business/withholding"),
            ("VA", "Virginia Tax", "https://www.tax.virginia.gov/withholding-tax"),
            ("WA", "Washington Department of Revenue", "https://dor.wa.gov/taxes-rates"),
            ("WV", "West Virginia State Tax Department", "https://tax.wv.gov/Business/Withholding/Pages/WithholdingTaxForms.aspx"),
            ("WI", "Wisconsin Department of Revenue", "https://www.revenue.wi.gov/Pages/FAQS/pcs-with.aspx"),
            ("WY", "Wyoming Department of Revenue", "https://revenue.wyo.gov/")
        }.ToDictionary(
            item => item.Item1,
            item => new TaxAuthorityContract(
                $"state-withholding-{item.Item1.ToLowerInvariant()}",
                2026,
                TaxAuthorityStatus.Unverified,
                null,
                "Planning estimates audited against primary sources for 2026 (payroll 2026-09-28, income 2026-10-30); not a payroll or state-return calculation",
                [new TaxAuthoritySource(
                    $"state-{item.Item1.ToLowerInvariant()}-revenue",
                    item.Item2,
                    item.Item3)]),
            StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A table hit returns the shared stored contract. Any other year gets a new Unverified
    /// contract on each call. FederalFor(2027) gets the full discovery list, while FederalFor(2023)
    /// or FederalFor(2028) get only the inflation index.
    /// </summary>
    public static TaxAuthorityContract FederalFor(int year)
        => FederalByYear.TryGetValue(year, out var contract)
            ? contract
            : new TaxAuthorityContract(
                $"federal-tables-{year}",
                year,
                TaxAuthorityStatus.Unverified,
                null,
                year == 2027
                    ? $"Official {year} publications are monitored, but a complete reviewed calculation table is not shipped"
                    : $"No verified federal calculation table is shipped for {year}",
                year == 2027
                    ? FederalDiscoverySources
                    : [IrsInflationIndex]);

    /// <summary>
    /// Works the same way as FederalFor, but the fallback is the same for every missing year: the
    /// draft-forms index and the current final form, with a description naming the year.
    /// </summary>
    public static TaxAuthorityContract ScheduleCFor(int year)
        => ScheduleCByYear.TryGetValue(year, out var contract)
            ? contract
            : new TaxAuthorityContract(
                $"schedule-c-form-{year}",
                year,
                TaxAuthorityStatus.Unverified,
                null,
                $"No verified Schedule C form schema is shipped for {year}",
                [IrsDraftFormsIndex, IrsCurrentScheduleC]);

    /// <summary>
    /// Null, empty or whitespace input returns null without a lookup. Other input is trimmed and
    /// matched case-insensitively, so " ca " finds the CA contract. Unknown codes also return null.
    /// </summary>
    public static TaxAuthorityContract? StateFor(string code)
        => string.IsNullOrWhiteSpace(code) || !StateByCode.TryGetValue(code.Trim(), out var contract)
            ? null
            : contract;

    /// <summary>
    /// Copies the stored table values into a new array on each read, so fallback contracts for
    /// missing years never appear here.
    /// </summary>
    public static IReadOnlyCollection<TaxAuthorityContract> FederalContracts => FederalByYear.Values.ToArray();

    public static IReadOnlyCollection<TaxAuthorityContract> ScheduleCContracts => ScheduleCByYear.Values.ToArray();

    /// <summary>
    /// Holds the 51 stored state contracts, copied into a fresh array on each read.
    /// </summary>
    public static IReadOnlyCollection<TaxAuthorityContract> StateContracts => StateByCode.Values.ToArray();

    // State qualified business income deduction rules from StateQbiConformity.
    // Each contract carries the tax year of the state forms (2025) together with
    // the statute in force for 2026, because the 2026 state forms are not yet
    // published.
    public static IReadOnlyCollection<TaxAuthorityContract> StateQbiContracts =>
        StateQbiConformity.Rules
            .Select(rule => new TaxAuthorityContract(
                $"state-qbi-{rule.Code.ToLowerInvariant()}",
                2025,
                TaxAuthorityStatus.Final,
                StateQbiConformity.VerifiedOn,
                $"{2025} state forms and the statute in force for {2026}; 2026 state forms not yet published",
                rule.Sources))
            .ToArray();

    /// <summary>
    /// Maps a state code to its QBI contract by rebuilding the whole QBI collection and matching on
    /// the contract id.
    /// </summary>
    public static TaxAuthorityContract? StateQbiFor(string code)
    {
        var rule = StateQbiConformity.Find(code);

        // If no rule is found for the code, there is no QBI contract for it.
        if (rule is null)
        {
            return null;
        }

        // The id is formatted here exactly as in StateQbiContracts. If the two formats ever
        // diverge, First finds no match and throws.
        return StateQbiContracts.First(contract => contract.Id == $"state-qbi-{rule.Code.ToLowerInvariant()}");
    }

    /// <summary>
    /// Range(2026, 2) gives 2026 and 2027. The 2026 status pairs the stored Final federal table
    /// with the Draft Schedule C form. The 2027 status pairs the two Unverified fallbacks, with the
    /// federal one carrying the discovery list. The result is recomputed on every read.
    /// </summary>
    public static IReadOnlyList<TaxYearAuthorityStatus> CurrentAndNextYearStatuses =>
        Enumerable.Range(2026, 2)
            .Select(year => new TaxYearAuthorityStatus(
                year,
                FederalFor(year),
                ScheduleCFor(year)))
            .ToArray();

    /// <summary>
    /// The year statuses are included because the 2027 fallbacks bring in rows that no stored
    /// contract holds, such as the mileage index, the COLA index and the 2027 HSA row. GroupBy
    /// keeps group order by first appearance and First keeps the earliest instance, so for the law
    /// row, which has one id and several covers lists, which list survives depends on the order the
    /// dictionaries enumerate their values.
    /// </summary>
    public static IReadOnlyCollection<TaxAuthoritySource> AllSources =>
        FederalContracts
            .Concat(ScheduleCContracts)
            .Concat(StateContracts)
            .Concat(StateQbiContracts)
            .Concat(CurrentAndNextYearStatuses.SelectMany(status => new[]
            {
                status.FederalTables,
                status.ScheduleCForm
            }))
            .SelectMany(contract => contract.Sources)
            .GroupBy(source => source.Id, StringComparer.Ordinal)
            .Select(group => group.First())
            .ToArray();

    /// <summary>
    /// Declared last but read only inside FederalFor, which runs after all initializers have
    /// finished. Any new field initializer that reads this list must sit below it. Its law row
    /// names only senior-bonus-deduction.
    /// </summary>
    private static readonly IReadOnlyList<TaxAuthoritySource> FederalDiscoverySources =
    [
        IrsInflationIndex,
        IrsMileageIndex,
        SsaColaIndex,
        HhsPovertyGuidelines,
        IrsPremiumTaxCredit,
        IrsInformationReporting,
        EcfDeMinimis,
        IrsDeMinimisAmount,
        IrsRetirementIndex,
        IrsHsa2027,
        CmsNewsroom,
        Irs(
            "congress-pl-119-21",
            "Public Law 119-21",
            "https://www.congress.gov/119/plaws/publ21/PLAW-119publ21.pdf",
            "senior-bonus-deduction")
    ];
}
