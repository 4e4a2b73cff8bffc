/*
 * Holds an in-code catalog of outside reference links, learn-more guides for some of them, and
 * glossary definitions, and answers lookups over that data for the app's views. ForTopics and
 * ForPage filter All case-insensitively and lazily, keeping the list order. TopicLabel and
 * PageSections turn the lowercase topic keys into display headings and section order. A link
 * reaches its guide by joining its Url to the Guides dictionary, and each guide's Concepts keys
 * resolve through GlossaryByKey to Glossary entries. AnchorId and GlossaryAnchor build the
 * fragment strings used for deep links into the learn page.
 */
namespace ZenviVia.Services;

/// <summary>
/// Every member is static and every data field is static readonly, so the catalog is built once by
/// the type's field initializers, in the order they are written, and is shared by all callers.
/// ForTopics and ForPage return deferred LINQ sequences, so each enumeration rescans All, and their
/// arguments are read only when the result is enumerated. A caller that needs a fixed snapshot, or
/// enumerates the result more than once, can materialize it with ToList. GlossaryByKey and GuideFor
/// run at once and return a single item or null. ForTopics with no topics yields an empty sequence
/// rather than everything.
/// </summary>
public static class ResourceCatalog
{
    /// <summary>Resources for the given topics, in catalog order.</summary>
    public static IEnumerable<ResourceLink> ForTopics(params string[] topics) =>
        All.Where(r => topics.Contains(r.Topic, StringComparer.OrdinalIgnoreCase));

    /// <summary>Resources for a single page key (e.g. "simulator").</summary>
    public static IEnumerable<ResourceLink> ForPage(string page) =>
        All.Where(r => string.Equals(r.Page, page, StringComparison.OrdinalIgnoreCase));

    // Learn-more guide for a resource's Url, or null if it has none.
    public static ResourceGuide? GuideFor(ResourceLink r) =>
        Guides.TryGetValue(r.Url, out var g) ? g : null;

    // #fragment the /learn page uses to land on a resource's deep-dive anchor.
    public static string AnchorId(ResourceLink r) => "guide-" + Slug(r.Title);

    /// <summary>
    /// Turns a title into a URL-fragment-friendly token by keeping lowercase letters and digits and
    /// collapsing each run of any other characters into one hyphen. Example: "401(k) and
    /// profit-sharing plan contribution limits" becomes
    /// "401-k-and-profit-sharing-plan-contribution-limits", because "(" and ")" each start a new
    /// run and the following space joins the run after ")". A second example is "Pub 915 — Are your
    /// Social Security benefits taxable?": the space, dash and space collapse to one hyphen, and
    /// the trailing "?" is trimmed. Titles that differ only in case or punctuation produce the same
    /// slug, so their anchors collide.
    /// </summary>
    private static string Slug(string s)
    {
        // The initial capacity matches the input length because the loop appends at most one
        // character for each character of the lowercased title, so the builder seldom has to grow.
        var sb = new System.Text.StringBuilder(s.Length);
        // True when the last character appended was a hyphen. It is reset by every kept letter or
        // digit, which lets only the first separator in a run emit a hyphen.
        bool dash = false;
        // ToLowerInvariant gives the same lowercase form whatever the process culture is, so an
        // anchor built on one machine matches the same title on another. A culture-specific
        // lowering can map some letters differently.
        foreach (var ch in s.ToLowerInvariant())
        {
            // char.IsLetterOrDigit is Unicode-aware, so accented letters and non-Latin digits are
            // kept as they are rather than being dropped. The sb.Length > 0 test in the else
            // branch stops a hyphen from being written before the first kept character, so titles
            // that start with punctuation never get a leading hyphen.
            if (char.IsLetterOrDigit(ch)) { sb.Append(ch); dash = false; }
            else if (!dash && sb.Length > 0) { sb.Append('-'); dash = true; }
        }
        // Because leading hyphens are already prevented, Trim only removes the single hyphen that
        // a trailing separator run leaves, as with a title ending in "?" or ")". A title with no
        // letters or digits becomes an empty string, so AnchorId then returns just "guide-".
        return sb.ToString().Trim('-');
    }

    // Plain-English definition of a domain term, for the plays' inline tooltips. Null if unknown.
    public static GlossaryTerm? GlossaryByKey(string? key) =>
        key is null ? null : Glossary.FirstOrDefault(t => string.Equals(t.Key, key, StringComparison.OrdinalIgnoreCase));

    // #fragment the /learn page uses to land on a term's entry.
    public static string GlossaryAnchor(string key) => "term-" + key;

    /// <summary>Human display label for a resource topic tag. Data (All) keeps its
    /// lowercase keys for matching; this is target-blind and reusable by any view.</summary>
    public static string TopicLabel(string topic) => topic switch
    {
        "retirement-starter" => "Retirement starter",
        "workplace-plans"    => "Workplace retirement plans",
        "ira-basics"         => "IRA basics",
        "compound-growth"    => "Compound growth",
        "ss-claiming"        => "Social Security — when to claim",
        "ss-input"           => "Social Security — your estimate",
        "spousal-survivor"   => "Spousal & survivor benefits",
        "ss-taxation"        => "How Social Security is taxed",
        "rmd"                => "Required Minimum Distributions",
        "roth-conversion"    => "Roth conversions",
        "senior-deduction"   => "Senior (65+) deductions",
        "aca-bridge"         => "ACA health-insurance bridge",
        "irmaa"              => "IRMAA (Medicare surcharge)",
        "biz-general"        => "Small business basics",
        "schedule-c"         => "Schedule C",
        "se-tax"             => "Self-employment tax",
        "depreciation"       => "Depreciation & Section 179",
        "mileage"            => "Vehicle / mileage",
        "home-office"        => "Home office",
        "form-1099"          => "1099 contractors",
        "estimated-tax"      => "Quarterly estimated taxes",
        "qbi"                => "QBI deduction",
        "recordkeeping"      => "Recordkeeping",
        "credit-factors"      => "What drives your score",
        "credit-score-free"   => "Get your score (free)",
        "credit-report"      => "Your credit report",
        _ => topic,
    };

    /// <summary>
    /// Order here is the order ForTopics and ForPage return, so within a topic the Official entries
    /// listed first come before the Educational ones appended later. For example, "roth-conversion"
    /// yields the two IRS pages before the community guide. Each Topic used here has a TopicLabel
    /// case and a PageSections entry, and each Category is one of the PageSections keys. Url is the
    /// join key into Guides. That dictionary compares with OrdinalIgnoreCase, so only case may
    /// differ: a changed path or trailing slash, such as the one on the retirees page, silently
    /// drops the guide. Page is left at its "" default in these entries.
    /// </summary>
    public static readonly IReadOnlyList<ResourceLink> All = new[]
    {
        new ResourceLink(
            "Retirement benefits",
            "https://www.ssa.gov/retirement",
            "SSA",
            "SSA's front door for retirement benefits: eligibility, planning tools, and the claim-age basics a newcomer needs before entering a Social Security estimate.",
            Topic: "retirement-starter", Category: "Retirement", Kind: ResourceKind.Official),
        new ResourceLink(
            "Brokerage accounts",
            "https://www.investor.gov/introduction-investing/investing-basics/glossary/brokerage-accounts",
            "Investor.gov",
            "A short SEC glossary entry explaining taxable brokerage accounts — useful when a user needs to distinguish flexible investing from retirement-account tax shelters.",
            Topic: "retirement-starter", Category: "Retirement", Kind: ResourceKind.Official),
        new ResourceLink(
            "Retirement Plans, Benefits and Savings",
            "https://www.dol.gov/general/topic/retirement",
            "DOL",
            "The Department of Labor's plain overview of pensions, 401(k)-style plans, and ERISA protections — a useful orientation before reading a plan document.",
            Topic: "workplace-plans", Category: "Retirement", Kind: ResourceKind.Official),
        new ResourceLink(
            "401(k) and profit-sharing plan contribution limits",
            "https://www.irs.gov/retirement-plans/plan-participant-employee/retirement-topics-401k-and-profit-sharing-plan-contribution-limits",
            "IRS",
            "The current IRS contribution-limit page for 401(k)-style workplace plans, including catch-up rules and overall annual additions.",
            Topic: "workplace-plans", Category: "Retirement", Kind: ResourceKind.Official),
        new ResourceLink(
            "IRA contribution limits",
            "https://www.irs.gov/retirement-plans/plan-participant-employee/retirement-topics-ira-contribution-limits",
            "IRS",
            "The current IRS limits for traditional and Roth IRA contributions, including catch-up amounts and the taxable-compensation cap.",
            Topic: "ira-basics", Category: "Retirement", Kind: ResourceKind.Official),
        new ResourceLink(
            "Compound Interest Calculator",
            "https://www.investor.gov/financial-tools-calculators/calculators/compound-interest-calculator",
            "Investor.gov",
            "A simple SEC-run calculator for seeing how time, contributions, and return assumptions interact before you put numbers into BrimeMex.",
            Topic: "compound-growth", Category: "Retirement", Kind: ResourceKind.Official),
        new ResourceLink(
            "Retirement Age and Benefit Reduction",
            "https://www.ssa.gov/benefits/retirement/planner/agereduction.html",
            "SSA",
            "See exactly how much your monthly benefit shrinks for each month you claim before full retirement age — the chart behind the 62-vs-67-vs-70 trade-off BrimeMex models.",
            Topic: "ss-claiming", Category: "Retirement", Kind: ResourceKind.Official),
        new ResourceLink(
            "Full retirement age (born 1960 or later)",
            "https://www.ssa.gov/benefits/retirement/planner/1960.html",
            "SSA",
            "Confirms your full retirement age is 67 if you were born in 1960 or later (66 plus a few months for the late-1950s cohort) — the anchor every claiming decision turns on.",
            Topic: "ss-claiming", Category: "Retirement", Kind: ResourceKind.Official),
        new ResourceLink(
            "Plan for Retirement (SSA's own tool)",
            "https://www.ssa.gov/retirement/plan-for-retirement",
            "SSA",
            "SSA's interactive tool to compare your estimated monthly benefit at different claim ages — a good gut-check against BrimeMex's claim-age scenarios.",
            Topic: "ss-claiming", Category: "Retirement", Kind: ResourceKind.Official),
        new ResourceLink(
            "Get your benefit estimate (my Social Security)",
            "https://www.ssa.gov/myaccount",
            "SSA",
            "Create a free account to pull your personalized benefit estimate at full retirement age — this is the 'SS / month' figure BrimeMex asks you to enter.",
            Topic: "ss-input", Category: "Retirement", Kind: ResourceKind.Official),
        new ResourceLink(
            "Filing Rules for Retirement and Spouses Benefits",
            "https://www.ssa.gov/benefits/retirement/planner/claiming.html",
            "SSA",
            "How a spousal benefit (up to 50% of the higher earner's amount) actually works and when it's reduced — the rules behind BrimeMex's spousal numbers.",
            Topic: "spousal-survivor", Category: "Retirement", Kind: ResourceKind.Official),
        new ResourceLink(
            "What you could get from Survivor benefits",
            "https://www.ssa.gov/survivor/amount",
            "SSA",
            "A surviving spouse gets up to 100% of the deceased's benefit — but as little as 71.5% if claimed at 60 — the age-by-age reduction BrimeMex now models.",
            Topic: "spousal-survivor", Category: "Retirement", Kind: ResourceKind.Official),
        new ResourceLink(
            "Survivor benefits (overview)",
            "https://www.ssa.gov/survivor",
            "SSA",
            "Who qualifies for survivor benefits and how to claim them — the human side of the 'widow's tax' cliff the planner warns about.",
            Topic: "spousal-survivor", Category: "Retirement", Kind: ResourceKind.Official),
        new ResourceLink(
            "Pub 915 — Are your Social Security benefits taxable?",
            "https://www.irs.gov/publications/p915",
            "IRS",
            "The official worksheet for how much of your Social Security gets taxed — why a Roth conversion can quietly pull more of your benefit into taxable income (the 'tax torpedo').",
            Topic: "ss-taxation", Category: "Retirement", Kind: ResourceKind.Official),
        new ResourceLink(
            "Social Security Income (FAQ)",
            "https://www.irs.gov/faqs/social-security-income",
            "IRS",
            "Quick plain-language answers on when Social Security is taxable, using the provisional-income thresholds BrimeMex applies.",
            Topic: "ss-taxation", Category: "Retirement", Kind: ResourceKind.Official),
        new ResourceLink(
            "Required Minimum Distribution FAQs",
            "https://www.irs.gov/retirement-plans/retirement-plan-and-ira-required-minimum-distributions-faqs",
            "IRS",
            "When the IRS forces withdrawals from traditional accounts — age 73 or 75 depending on your birth year (SECURE 2.0) — the event that ends your low-tax window.",
            Topic: "rmd", Category: "Retirement", Kind: ResourceKind.Official),
        new ResourceLink(
            "Roth IRAs",
            "https://www.irs.gov/retirement-plans/roth-iras",
            "IRS",
            "The official basics on Roth accounts: tax-free growth, no lifetime RMDs — why the valley years are the cheap time to move money in.",
            Topic: "roth-conversion", Category: "Retirement", Kind: ResourceKind.Official),
        new ResourceLink(
            "Pub 590-A — Contributions to IRAs (incl. conversions)",
            "https://www.irs.gov/publications/p590a",
            "IRS",
            "The detailed rules on Roth conversions, including the 5-year clock — read before you actually execute a conversion at your brokerage.",
            Topic: "roth-conversion", Category: "Retirement", Kind: ResourceKind.Official),
        new ResourceLink(
            "The new enhanced deduction for seniors",
            "https://www.irs.gov/newsroom/check-your-eligibility-for-the-new-enhanced-deduction-for-seniors",
            "IRS",
            "The OBBBA $6,000-per-person deduction for age 65+ (2025–2028), on top of the existing extra standard deduction — extra low-bracket room BrimeMex folds into your conversion headroom.",
            Topic: "senior-deduction", Category: "Retirement", Kind: ResourceKind.Official),
        new ResourceLink(
            "Health coverage for retirees",
            "https://www.healthcare.gov/retirees/",
            "HealthCare.gov",
            "The government's direct guide for retiring before 65: Marketplace coverage, Special Enrollment Periods, premium tax credits, Medicaid checks, and how to bridge until Medicare.",
            Topic: "aca-bridge", Category: "Retirement", Kind: ResourceKind.Official),
        new ResourceLink(
            "Premium Tax Credit questions and answers",
            "https://www.irs.gov/affordable-care-act/individuals-and-families/questions-and-answers-on-the-premium-tax-credit",
            "IRS",
            "Current eligibility, employer-coverage, Form 8962 reconciliation, and excess-advance-credit repayment rules for the subsidy that offsets marketplace premiums.",
            Topic: "aca-bridge", Category: "Retirement", Kind: ResourceKind.Official),
        new ResourceLink(
            "See plans & lower your costs",
            "https://www.healthcare.gov/lower-costs/",
            "HealthCare.gov",
            "Estimate your actual marketplace premium and subsidy for your zip code and income — the real number behind BrimeMex's benchmark estimate.",
            Topic: "aca-bridge", Category: "Retirement", Kind: ResourceKind.Official),
        new ResourceLink(
            "Continuation of health coverage (COBRA)",
            "https://www.dol.gov/general/topic/health-plans/cobra",
            "DOL",
            "The official COBRA branch of the decision: keeping employer coverage temporarily, usually by paying the full premium yourself.",
            Topic: "aca-bridge", Category: "Retirement", Kind: ResourceKind.Official),
        new ResourceLink(
            "Medicare Premiums (IRMAA / higher-income rules)",
            "https://www.ssa.gov/benefits/medicare/medicare-premiums.html",
            "SSA",
            "Why a high-income year (including a big Roth conversion) can raise your Medicare premiums two years later — the cliff BrimeMex flags on large conversions.",
            Topic: "irmaa", Category: "Retirement", Kind: ResourceKind.Official),
        new ResourceLink(
            "Lower your IRMAA after a life-changing event (Form SSA-44)",
            "https://www.ssa.gov/medicare/lower-irmaa",
            "SSA",
            "Retired and your income just dropped? You can ask SSA to use your current income instead of the 2-year-old figure — a genuinely useful lever most people miss.",
            Topic: "irmaa", Category: "Retirement", Kind: ResourceKind.Official),
        new ResourceLink(
            "Roth conversion (deep DIY guide)",
            "https://www.bogleheads.org/wiki/Roth_conversion",
            "Bogleheads",
            "A thorough, plain-English DIY walkthrough of when and how much to convert — bracket-filling, the Social-Security-taxation interplay, and the trade-offs BrimeMex's headroom number leaves to you.",
            Topic: "roth-conversion", Category: "Retirement", Kind: ResourceKind.Educational),
        new ResourceLink(
            "Required Minimum Distribution (community explainer)",
            "https://www.bogleheads.org/wiki/Required_Minimum_Distribution",
            "Bogleheads",
            "A deep explainer of RMD timing, the 73-or-75 age rule, aggregating across accounts, and qualified charitable distributions — useful background before you act on your valley window.",
            Topic: "rmd", Category: "Retirement", Kind: ResourceKind.Educational),
        new ResourceLink(
            "How Social Security benefits are taxed",
            "https://www.bogleheads.org/wiki/Taxation_of_Social_Security_benefits",
            "Bogleheads",
            "How the provisional-income formula makes 0%, 50%, or 85% of your benefit taxable — the mechanism behind the 'tax torpedo' BrimeMex models, worked through with examples.",
            Topic: "ss-taxation", Category: "Retirement", Kind: ResourceKind.Educational),
        new ResourceLink(
            "Social Security — claiming strategy overview",
            "https://www.bogleheads.org/wiki/Social_Security",
            "Bogleheads",
            "A broad, non-commercial overview of how benefits work and the claim-age trade-offs, from the DIY-investor community.",
            Topic: "ss-claiming", Category: "Retirement", Kind: ResourceKind.Educational),
        new ResourceLink(
            "Required Minimum Distributions: Know Your Deadlines",
            "https://www.finra.org/investors/insights/required-minimum-distributions",
            "FINRA",
            "A short, readable investor explainer of RMD deadlines and penalties from FINRA — the non-profit that regulates U.S. brokers (so no product is being sold to you).",
            Topic: "rmd", Category: "Retirement", Kind: ResourceKind.Educational),

        // ---- Business / self-employed ----
        new ResourceLink(
            "Small Business & Self-Employed Tax Center",
            "https://www.irs.gov/businesses/small-businesses-self-employed",
            "IRS",
            "The IRS hub for sole proprietors and the self-employed — the front door to everything the Business section touches.",
            Topic: "biz-general", Category: "Business", Kind: ResourceKind.Official),
        new ResourceLink(
            "Pub 334 — Tax Guide for Small Business",
            "https://www.irs.gov/forms-pubs/about-publication-334",
            "IRS",
            "The plain-language IRS guide for Schedule C: what counts as income, what's deductible, and how it all flows together.",
            Topic: "biz-general", Category: "Business", Kind: ResourceKind.Official),
        new ResourceLink(
            "About Schedule C — Profit or Loss from Business",
            "https://www.irs.gov/forms-pubs/about-schedule-c-form-1040",
            "IRS",
            "The actual form (and instructions) your Accountant Pack maps to — see exactly what each line means.",
            Topic: "schedule-c", Category: "Business", Kind: ResourceKind.Official),
        new ResourceLink(
            "Self-employment tax (Social Security & Medicare)",
            "https://www.irs.gov/businesses/small-businesses-self-employed/self-employment-tax-social-security-and-medicare-taxes",
            "IRS",
            "Why the self-employed owe 15.3% on top of income tax (12.4% Social Security up to the wage base + 2.9% Medicare, no cap), and the half you deduct.",
            Topic: "se-tax", Category: "Business", Kind: ResourceKind.Official),
        new ResourceLink(
            "Pub 946 — How to Depreciate Property",
            "https://www.irs.gov/forms-pubs/about-publication-946",
            "IRS",
            "How multi-year cost recovery actually works — the rules behind the asset write-offs BrimeMex estimates.",
            Topic: "depreciation", Category: "Business", Kind: ResourceKind.Official),
        new ResourceLink(
            "About Form 4562 — Depreciation & Amortization",
            "https://www.irs.gov/forms-pubs/about-form-4562",
            "IRS",
            "Where Section 179, bonus depreciation, and MACRS get reported — the official form behind the depreciation tracker.",
            Topic: "depreciation", Category: "Business", Kind: ResourceKind.Official),
        new ResourceLink(
            "Standard mileage rates",
            "https://www.irs.gov/tax-professionals/standard-mileage-rates",
            "IRS",
            "The IRS per-mile rate, reset each year — the figure BrimeMex uses for your vehicle deduction. (Standard mileage and actual-vehicle depreciation are mutually exclusive per vehicle.)",
            Topic: "mileage", Category: "Business", Kind: ResourceKind.Official),
        new ResourceLink(
            "Pub 587 — Business Use of Your Home",
            "https://www.irs.gov/forms-pubs/about-publication-587",
            "IRS",
            "Who qualifies for a home-office deduction, simplified vs. actual method, and the gross-income limit that caps it.",
            Topic: "home-office", Category: "Business", Kind: ResourceKind.Official),
        new ResourceLink(
            "About Form 8829 — Expenses for Business Use of Your Home",
            "https://www.irs.gov/forms-pubs/about-form-8829",
            "IRS",
            "The form behind the actual-expense home-office method (and its carryover) BrimeMex estimates.",
            Topic: "home-office", Category: "Business", Kind: ResourceKind.Official),
        new ResourceLink(
            "Am I required to file a Form 1099?",
            "https://www.irs.gov/businesses/small-businesses-self-employed/am-i-required-to-file-a-form-1099-or-other-information-return",
            "IRS",
            "The official 'who needs a 1099' rules — which contractor payments are reportable, and the corporation / credit-card exceptions BrimeMex's 1099 panel flags.",
            Topic: "form-1099", Category: "Business", Kind: ResourceKind.Official),
        new ResourceLink(
            "Estimated taxes",
            "https://www.irs.gov/businesses/small-businesses-self-employed/estimated-taxes",
            "IRS",
            "Why the self-employed pay quarterly, who must, the due dates, and how underpayment penalties work.",
            Topic: "estimated-tax", Category: "Business", Kind: ResourceKind.Official),
        new ResourceLink(
            "About Form 1040-ES — Estimated Tax for Individuals",
            "https://www.irs.gov/forms-pubs/about-form-1040-es",
            "IRS",
            "The worksheet + payment vouchers behind BrimeMex's quarterly set-aside estimate.",
            Topic: "estimated-tax", Category: "Business", Kind: ResourceKind.Official),
        new ResourceLink(
            "Qualified Business Income deduction (Section 199A)",
            "https://www.irs.gov/newsroom/qualified-business-income-deduction",
            "IRS",
            "The official IRS overview for the 20% QBI deduction. BrimeMex estimates the one-business planning math; your preparer confirms the filed Form 8995 / 8995-A figure.",
            Topic: "qbi", Category: "Business", Kind: ResourceKind.Official),
        new ResourceLink(
            "Recordkeeping for small business",
            "https://www.irs.gov/businesses/small-businesses-self-employed/recordkeeping",
            "IRS",
            "What records the IRS expects, and for how long — the backstop behind everything in your Accountant Pack.",
            Topic: "recordkeeping", Category: "Business", Kind: ResourceKind.Official),

        // ---- Credit health ----
        new ResourceLink(
            "What's in my FICO Score",
            "https://www.myfico.com/credit-education/whats-in-your-credit-score",
            "myFICO",
            "The five factors and their weights — payment history (35%), amounts owed / utilization (30%), length, new credit, mix — from the company that makes the FICO score.",
            Topic: "credit-factors", Category: "CreditHealth", Kind: ResourceKind.Educational),
        new ResourceLink(
            "Credit reports and scores — the basics",
            "https://www.consumerfinance.gov/consumer-tools/credit-reports-and-scores/",
            "CFPB",
            "The government's plain-English explainer on what credit scores and reports are, what moves them, and your rights.",
            Topic: "credit-factors", Category: "CreditHealth", Kind: ResourceKind.Official),
        new ResourceLink(
            "Discover Credit Scorecard",
            "https://www.discover.com/credit-cards/free-credit-score.html",
            "Discover",
            "Free FICO Score 8 (TransUnion), updated monthly — and you do NOT need a Discover account to use it.",
            Topic: "credit-score-free", Category: "CreditHealth", Kind: ResourceKind.Educational),
        new ResourceLink(
            "Experian — free FICO Score",
            "https://www.experian.com/credit/credit-score/",
            "Experian",
            "Free FICO Score 8 plus your Experian report — no credit card required.",
            Topic: "credit-score-free", Category: "CreditHealth", Kind: ResourceKind.Educational),
        new ResourceLink(
            "American Express MyCredit Guide",
            "https://www.americanexpress.com/us/credit-cards/features-benefits/free-credit-score/",
            "Amex",
            "Free FICO Score 8 + Experian report, open to anyone — you don't have to be a cardholder.",
            Topic: "credit-score-free", Category: "CreditHealth", Kind: ResourceKind.Educational),
        new ResourceLink(
            "Credit Karma",
            "https://www.creditkarma.com/",
            "Credit Karma",
            "Free VantageScore 3.0 (a different model than FICO) from two bureaus — no card, no upsell.",
            Topic: "credit-score-free", Category: "CreditHealth", Kind: ResourceKind.Educational),
        new ResourceLink(
            "AnnualCreditReport.com",
            "https://www.annualcreditreport.com/",
            "AnnualCreditReport",
            "The one federally-authorized site for your free credit reports — now free weekly from all three bureaus. These are the reports (the detail lenders see), not a score. Run by the bureaus, not a government site.",
            Topic: "credit-report", Category: "CreditHealth", Kind: ResourceKind.Educational),
        new ResourceLink(
            "Free credit reports — how it works",
            "https://consumer.ftc.gov/articles/free-credit-reports",
            "FTC",
            "The FTC's guide to your legal right to free reports — and how to avoid the lookalike sites that charge you.",
            Topic: "credit-report", Category: "CreditHealth", Kind: ResourceKind.Official),
    };

    // Rich Learn-More guides keyed by resource URL — the canonical catalog target,
    // independent of any feature's link object. Surfaces join on Url; only the
    // curated headline links get a guide.
    public static readonly IReadOnlyDictionary<string, ResourceGuide> Guides =
        new Dictionary<string, ResourceGuide>(StringComparer.OrdinalIgnoreCase)
        {
            ["https://www.ssa.gov/retirement"] = new ResourceGuide(
                "SSA's main retirement-benefits hub. It is the best starting point for understanding when retirement benefits can begin, how eligibility works, and where to get a personal estimate.",
                new[]
                {
                    "Start with the basic eligibility and age sections before jumping into calculators.",
                    "Use the links to create or open a my Social Security account when you are ready for your actual estimate.",
                    "Bring the full-retirement-age monthly benefit back to BrimeMex as the first Social Security input.",
                },
                new[]
                {
                    "Benefit eligibility is based on your own work record and Social Security taxes paid over time.",
                    "Age 62 is the earliest common retirement-benefit start age, but claiming early permanently reduces the monthly check.",
                    "Your personal estimate matters more than a generic average, because it is built from your earnings history.",
                },
                Concepts: new[] { "fra" }),
            ["https://www.dol.gov/general/topic/retirement"] = new ResourceGuide(
                "The Department of Labor's orientation page for retirement plans. It explains the broad plan families — defined contribution plans like 401(k)s and traditional defined-benefit pensions — plus the consumer-protection frame around employer plans.",
                new[]
                {
                    "Use this page for vocabulary first: what kind of plan do you have, and who sponsors it?",
                    "If you have a plan through work, compare the DOL overview with your employer's summary plan description.",
                    "Look for whether the plan is a defined contribution plan, a defined benefit plan, or something else.",
                },
                new[]
                {
                    "The plan type: it changes who contributes, who bears investment risk, and how money is paid later.",
                    "ERISA protections — the federal rules that govern many private employer retirement plans.",
                    "Whether your employer contribution is subject to vesting before it is fully yours.",
                },
                Concepts: new[] { "workplace-plan", "defined-contribution", "defined-benefit", "vesting" }),
            ["https://www.irs.gov/retirement-plans/plan-participant-employee/retirement-topics-401k-and-profit-sharing-plan-contribution-limits"] = new ResourceGuide(
                "The IRS limit page for 401(k)-style workplace plans. It answers the narrow but important question: how much can go in this year, including catch-up contribution rules and employer-plus-employee totals.",
                new[]
                {
                    "Find the elective-deferral limit first — that is the employee contribution ceiling for the year.",
                    "If you are age 50 or older, read the catch-up section separately; special age-60-to-63 rules may apply.",
                    "Scan the annual-additions limit if you have large employer contributions, profit-sharing, or self-employed plan design questions.",
                },
                new[]
                {
                    "The employee limit is separate from the employer-plus-employee annual additions limit.",
                    "Catch-up contributions are age-based and can change by year.",
                    "Employer match is not the same thing as your employee deferral, but both can matter to the total account contribution.",
                },
                Concepts: new[] { "workplace-plan", "employer-match", "catch-up-contribution" }),
            ["https://www.irs.gov/retirement-plans/plan-participant-employee/retirement-topics-ira-contribution-limits"] = new ResourceGuide(
                "The IRS contribution-limit page for traditional and Roth IRAs. It tells you the combined IRA limit, catch-up amount, and the taxable-compensation rule that keeps IRA contributions tied to earned income.",
                new[]
                {
                    "Read the headline limit for the tax year you are contributing for.",
                    "Remember that the traditional IRA and Roth IRA share one combined annual limit.",
                    "Use the linked deduction and Roth-income pages if your income or workplace plan coverage may limit what you can deduct or contribute.",
                },
                new[]
                {
                    "The limit is combined across traditional and Roth IRAs, not one limit for each.",
                    "The taxable-compensation cap means you generally cannot contribute more than your earned compensation for the year.",
                    "Eligibility to contribute to a Roth IRA and eligibility to deduct a traditional IRA contribution are separate questions.",
                },
                Concepts: new[] { "traditional-ira", "roth-ira", "taxable-compensation" }),
            ["https://www.investor.gov/financial-tools-calculators/calculators/compound-interest-calculator"] = new ResourceGuide(
                "A government-run calculator for experimenting with compounding. It is not a retirement plan, but it is a good way to see why time, ongoing contributions, and return assumptions matter so much.",
                new[]
                {
                    "Try a tiny monthly contribution first, then increase the years to see why time is powerful.",
                    "Change only one input at a time — starting balance, contribution, years, or return — so you can see which lever moved the result.",
                    "Bring realistic contribution and return assumptions back to BrimeMex rather than chasing the biggest-looking output.",
                },
                new[]
                {
                    "Compound interest works slowly at first and then accelerates as prior growth starts earning growth too.",
                    "Contribution consistency often matters more than finding a perfect starting number.",
                    "Higher assumed returns also mean higher uncertainty; BrimeMex's Monte Carlo view exists because straight-line growth is too neat.",
                },
                Concepts: new[] { "compound-interest" }),
            ["https://www.irs.gov/publications/p915"] = new ResourceGuide(
                "The IRS's official rulebook for a fact that surprises a lot of people: depending on your total income, somewhere between 0% and 85% of your Social Security check can be counted as taxable income. To be clear, 85% isn't a tax rate — it means up to 85% of the benefit gets added to the income your tax is figured on.",
                new[]
                {
                    "Skip the dense legal intro and scroll to the worksheet (titled something like \"Worksheet 1 — Figuring Your Taxable Benefits\").",
                    "Plug in your total Social Security for the year (it's box 5 on your SSA-1099) and your other income.",
                    "Follow the worksheet down line by line — it does the math for you and lands on the taxable portion. No math degree required, just follow the arrows."
                },
                new[]
                {
                    "The income thresholds: $25,000 / $34,000 if you file single, $32,000 / $44,000 if married filing jointly. Below the first, none of your benefit is taxed; above the second, up to 85% is.",
                    "The phrase \"combined income\" (sometimes called provisional income) — it's your other income plus half your Social Security. That single number decides which threshold you land in.",
                    "The worked examples near the back — they're real-life stories that often match your situation better than the bare worksheet."
                },
                Concepts: new[] { "provisional-income", "tax-torpedo" }),
            ["https://www.irs.gov/retirement-plans/retirement-plan-and-ira-required-minimum-distributions-faqs"] = new ResourceGuide(
                "Once you reach a certain age, the IRS requires you to start pulling a minimum amount out of your traditional retirement accounts every year — and pay tax on it — whether you need the money or not. This page answers the common \"when, how much, and what if I forget\" questions in Q&A form.",
                new[]
                {
                    "Start with \"When must I take my RMD?\" to pin down your start age — it's 73 or 75 depending on the year you were born.",
                    "Read \"How is the amount calculated?\" — it's just your account balance divided by a life-expectancy number from an IRS table.",
                    "If you have more than one account, check the aggregation rules — they decide whether you can take it all from one account or a piece from each."
                },
                new[]
                {
                    "Your start age: 73 if you were born 1951–1959, 75 if 1960 or later.",
                    "The deadline quirk: your very first RMD can wait until April 1 of the next year — but that means taking two RMDs in one year, which can bump your tax bracket.",
                    "The penalty for missing one — it's steep (25%, dropping to 10% if you fix it quickly), which is why this is the one not to put off."
                },
                Concepts: new[] { "rmd" }),
            ["https://www.healthcare.gov/retirees/"] = new ResourceGuide(
                "This is the practical starting point if you retire before Medicare age. It explains how a retiree without job-based coverage can use the Marketplace, why losing job-based coverage creates a Special Enrollment Period, and where premium tax credits, Medicaid, retiree coverage, COBRA, and Medicare handoff rules fit.",
                new[]
                {
                    "Start with \"If you retire before age 65 without health coverage\" — that is the exact bridge BrimeMex is modeling.",
                    "Note the Special Enrollment Period window before and after job-based coverage ends, especially if retirement timing is flexible.",
                    "Use the Marketplace application or plan preview to get real plan prices for your zip, ages, and income, then put that silver-plan annual cost into BrimeMex's benchmark field.",
                },
                new[]
                {
                    "Whether you have retiree health benefits available — that can change your premium-tax-credit eligibility.",
                    "Whether COBRA is a temporary bridge worth comparing against Marketplace coverage.",
                    "The year you turn 65 — Marketplace coverage can carry you only until Medicare begins, then you cancel it.",
                },
                Concepts: new[] { "aca-cliff", "magi" }),
            ["https://www.irs.gov/affordable-care-act/individuals-and-families/questions-and-answers-on-the-premium-tax-credit"] = new ResourceGuide(
                "If you buy your own health insurance through the marketplace — common if you retire before 65 and Medicare hasn't kicked in — the government may cover part of your monthly premium. This IRS Q&A explains who qualifies, how the credit is figured, and how advance payments are reconciled.",
                new[]
                {
                    "Read \"Who qualifies\" first — it hinges mostly on your income and on not having other affordable coverage available.",
                    "The credit is based on your estimated income for the year, so the reconciliation section matters — after 2025 there is no cap on repaying excess advance credit.",
                    "When you're ready to see real numbers, follow the link to HealthCare.gov for actual plan prices in your zip code."
                },
                new[]
                {
                    "How your income compares to the federal poverty line — the help shrinks as income rises, and there's a cliff to watch near the top.",
                    "The word \"reconcile\" — at tax time you square the advance credit taken during the year against what final income actually supports.",
                    "That a Roth conversion or a big withdrawal raises the income this credit is based on — which is exactly why BrimeMex shows your ACA bridge right next to your Tax Valley."
                },
                Concepts: new[] { "aca-cliff", "magi" }),
            ["https://www.irs.gov/forms-pubs/about-schedule-c-form-1040"] = new ResourceGuide(
                "Schedule C is the form where a sole proprietor or freelancer reports a business's income and expenses, so the profit (or loss) flows onto your personal 1040 tax return. BrimeMex's Accountant Pack is laid out to mirror it line for line.",
                new[]
                {
                    "Open the form PDF next to BrimeMex's Schedule C preview — the line numbers match, so you can read them side by side.",
                    "Part I is your income; Part II is your expenses, each on its own numbered line (advertising, supplies, and so on).",
                    "When you're unsure which line an expense belongs on, open the linked instructions — that's the single most common question, and it's answered there."
                },
                new[]
                {
                    "Line 31 — net profit. That's the number that flows to your 1040 and that your self-employment tax is figured on.",
                    "The expense categories in Part II — matching your spending to the right line is exactly what BrimeMex's category mapping does for you.",
                    "The \"car and truck\" and \"home office\" lines — they each have their own rules and their own forms, which is why BrimeMex breaks them out separately."
                },
                Concepts: new[] { "net-profit", "se-tax" }),
            ["https://www.irs.gov/businesses/small-businesses-self-employed/self-employment-tax-social-security-and-medicare-taxes"] = new ResourceGuide(
                "When you work for an employer, they quietly pay half of your Social Security and Medicare taxes. When you work for yourself, you pay both halves — that's self-employment tax, about 15.3% of your business profit, and it's on top of regular income tax. This page explains where that number comes from.",
                new[]
                {
                    "Read \"What is self-employment tax?\" to see the two pieces: 12.4% for Social Security (up to an income ceiling) plus 2.9% for Medicare (no ceiling).",
                    "Find the part about deducting half of it — you subtract one half back on your 1040, which softens the hit.",
                    "Read it alongside BrimeMex's tax set-aside, which already bakes a rough self-employment-tax slice into the percentage it holds back for you."
                },
                new[]
                {
                    "The 15.3% headline rate — and that it applies to your net profit, not your gross revenue.",
                    "The Social Security \"wage base\" — the income ceiling where the 12.4% piece stops. It changes a little every year.",
                    "The \"one-half deduction\" — the built-in relief that keeps you from being taxed on the tax itself."
                },
                Concepts: new[] { "se-tax", "wage-base" }),
            ["https://www.irs.gov/businesses/small-businesses-self-employed/estimated-taxes"] = new ResourceGuide(
                "If no employer is withholding tax from your pay, the IRS still wants its money during the year — not in one lump in April. Estimated taxes are the four quarterly payments that keep you current and penalty-free. This page is the how-much and when.",
                new[]
                {
                    "Check \"Who must pay\" — generally, if you expect to owe $1,000 or more when you file, you're in.",
                    "Note the four due dates (roughly April, June, September, and the following January) — they're not evenly spaced, which is what trips most people up.",
                    "Use BrimeMex's quarterly set-aside figure as your starting estimate, then pay through one of the IRS options linked on the page."
                },
                new[]
                {
                    "The four due dates — and that the \"quarters\" are uneven (the second one lands just two months after the first).",
                    "The \"safe harbor\" rule — paying either 90% of this year's tax or 100–110% of last year's keeps you penalty-free even if your estimate is off.",
                    "How the underpayment penalty works — it's really just interest on what you paid late, so close-and-on-time beats perfect-but-late."
                },
                Concepts: new[] { "safe-harbor" }),
            ["https://www.irs.gov/tax-professionals/standard-mileage-rates"] = new ResourceGuide(
                "The IRS sets one simple per-mile rate you can multiply your business driving by to get a deduction — no need to track gas, oil, repairs, and depreciation separately. This page lists the current rate, plus the rates for past years.",
                new[]
                {
                    "Find the line for the current tax year — the business rate is the one you want (there are separate, lower rates for medical and charity driving).",
                    "Multiply your business miles for the year by that rate. BrimeMex does this for you on the Mileage tab.",
                    "Keep a simple log of the trips (date, purpose, miles) — that's the record the IRS expects if it ever asks."
                },
                new[]
                {
                    "The business rate for THIS year — it's reset annually, so last year's number is usually a few cents off.",
                    "The rule that you can't use the standard mileage rate AND deduct actual car costs (gas, repairs, depreciation) for the same vehicle — you pick one method.",
                    "That commuting (home to your regular workplace) doesn't count — only business trips do."
                },
                Concepts: new[] { "standard-mileage" }),
            ["https://www.irs.gov/forms-pubs/about-publication-587"] = new ResourceGuide(
                "If you use part of your home regularly and only for business, you can deduct a slice of your home costs — rent or mortgage interest, utilities, insurance. This guide covers who qualifies and the two ways to figure the deduction.",
                new[]
                {
                    "Check the \"Qualifying for a Deduction\" section first — the two tests are regular use and exclusive use (the space is used only for business).",
                    "Compare the two methods: the Simplified one ($5 per square foot, up to 300 sq ft) versus the Actual-expense one (a percentage of your real home costs). BrimeMex estimates both.",
                    "If you use the actual method, read the part about the income limit — it can't create a loss, but the unused piece carries forward to a future year."
                },
                new[]
                {
                    "The exclusive-use rule — a desk in the corner of a room you also use personally usually doesn't qualify; a dedicated room does.",
                    "Simplified vs. actual: simplified is easier and needs no receipts; actual can be larger if your home costs are high.",
                    "The income limit — your home-office deduction can't push your business into a loss for the year."
                },
                Concepts: new[] { "exclusive-use" }),
            ["https://www.irs.gov/publications/p590a"] = new ResourceGuide(
                "The detailed IRS rulebook for putting money INTO IRAs — including the rules for Roth conversions (moving money from a traditional IRA to a Roth and paying the tax now). If you're going to actually do a conversion, this is the fine print worth reading first.",
                new[]
                {
                    "For conversions, jump to the \"Converting From Any Traditional IRA Into a Roth IRA\" section — you can skip the contribution-limit chapters unless that's also your question.",
                    "Read how the conversion is taxed — the amount you convert is added to your income for that year.",
                    "Look up the \"5-year rule\" for conversions — it controls when you can touch the converted money without a penalty."
                },
                new[]
                {
                    "The 5-year clock — each conversion starts its own, and pulling converted money out too early can mean a penalty even though you already paid the tax.",
                    "The pro-rata rule — if your traditional IRAs hold both pre-tax and after-tax money, a conversion is treated as a blend, not just the after-tax part.",
                    "That there's no income limit on conversions (unlike Roth contributions) — anyone can convert, which is exactly why the valley-year strategy works."
                },
                Concepts: new[] { "roth-5-year", "pro-rata" }),
            ["https://www.ssa.gov/myaccount"] = new ResourceGuide(
                "Your personal Social Security account on SSA.gov. It shows the actual benefit estimate SSA has calculated for you — from your real earnings history — at different claim ages. This is where the \"Social Security per month\" figure BrimeMex asks you to enter comes from.",
                new[]
                {
                    "Create a free account (you'll verify your identity, so have an ID handy).",
                    "Open your Social Security Statement — it shows your estimated monthly benefit at 62, at full retirement age, and at 70.",
                    "Use the full-retirement-age number as the figure you enter into BrimeMex — it treats that as your baseline benefit."
                },
                new[]
                {
                    "Your estimated benefit at full retirement age — that's the anchor BrimeMex wants, not the age-62 or age-70 number.",
                    "Your earnings history — scan it for any missing or wrong years, since your benefit is built from it.",
                    "The fine print that estimates assume you keep earning about the same until you claim — if you're about to stop working, your real number may be a touch lower."
                },
                Concepts: new[] { "fra" }),
            ["https://www.ssa.gov/benefits/medicare/medicare-premiums.html"] = new ResourceGuide(
                "Most people pay the standard Medicare premium, but higher-income retirees pay a surcharge on top — called IRMAA. The catch: it's based on your tax return from two years ago, so a one-time income spike (like a big Roth conversion) can raise your premiums later. This page lays out the brackets.",
                new[]
                {
                    "Find the income-brackets table — it shows the premium add-on at each income level, for both Part B and Part D.",
                    "Read across the column that matches your filing status (single vs. married filing jointly).",
                    "Keep the two-year lookback in mind: your 2026 premium is set by your 2024 income — so a conversion today can show up as a higher premium two years out. BrimeMex flags this on large conversions."
                },
                new[]
                {
                    "The first surcharge threshold — cross it by even a dollar and the whole surcharge applies (it's a cliff, not a gradual phase-in).",
                    "The two-year lookback — today's income decision shows up in your premium two years later.",
                    "Form SSA-44 — if your income dropped because you retired, you can ask SSA to use your current, lower income instead (we link that form separately)."
                },
                Concepts: new[] { "irmaa", "magi" }),
        };

    /// <summary>
    /// GlossaryByKey searches this list in order with a case-insensitive key match, so if two
    /// entries shared a key, the earlier one would always win. Each Concepts key in Guides has a
    /// matching entry here, which keeps those lookups from returning null. Removing or renaming a
    /// key here therefore needs a matching edit in Guides. GlossaryAnchor appends the key exactly
    /// as given, without Slug, so unlike the lookup it is case-sensitive. That is why the keys are
    /// kept lowercase with hyphens: spaces or capitals would pass straight into the fragment.
    /// </summary>
    public static readonly IReadOnlyList<GlossaryTerm> Glossary = new[]
    {
        new GlossaryTerm(
            "workplace-plan",
            "Workplace retirement plan",
            "A retirement plan connected to work — often a 401(k), 403(b), TSP, SIMPLE, SEP, profit-sharing plan, or pension. The employer or business sponsors it, and the rules come from the plan document plus federal law."),
        new GlossaryTerm(
            "employer-match",
            "Employer match",
            "Money an employer contributes because you contributed. It is usually formula-based, such as matching part of the first few percent of pay you put in, and it can be subject to vesting."),
        new GlossaryTerm(
            "catch-up-contribution",
            "Catch-up contribution",
            "An extra retirement contribution amount the IRS allows once you reach certain ages, commonly 50 or older, with special higher catch-up rules for some plans and years."),
        new GlossaryTerm(
            "traditional-ira",
            "Traditional IRA",
            "An individual retirement account you open yourself. Contributions may be deductible depending on income and workplace-plan coverage; withdrawals are generally taxable later."),
        new GlossaryTerm(
            "roth-ira",
            "Roth IRA",
            "An individual retirement account funded with after-tax dollars. Qualified withdrawals can be tax-free, contribution eligibility has income rules, and current IRS rules do not require owner lifetime RMDs."),
        new GlossaryTerm(
            "taxable-compensation",
            "Taxable compensation",
            "Earned income that can support an IRA contribution, such as wages, salaries, commissions, tips, bonuses, or net self-employment income. Investment income by itself usually does not count."),
        new GlossaryTerm(
            "compound-interest",
            "Compound interest",
            "Growth earning growth. The original dollars can earn a return, then the return can also earn a return, which is why time can matter as much as the starting amount."),
        new GlossaryTerm(
            "defined-contribution",
            "Defined contribution plan",
            "A retirement plan where contributions go into an account for you, and the final value depends on contributions, investment results, fees, and withdrawals. A 401(k) is the common example."),
        new GlossaryTerm(
            "defined-benefit",
            "Defined benefit plan",
            "A traditional pension-style plan where the benefit is usually based on a formula, such as pay and years of service, rather than the balance of an individual investment account."),
        new GlossaryTerm(
            "vesting",
            "Vesting",
            "The schedule that decides when employer-provided retirement money fully belongs to you. Your own salary deferrals are yours, but employer contributions may take time to vest."),
        new GlossaryTerm(
            "provisional-income",
            "Provisional income (a.k.a. combined income)",
            "A special income total the IRS uses just to decide how much of your Social Security is taxed: your other income, plus any tax-exempt interest, plus half your Social Security benefit. It isn't what you're taxed on — it's the yardstick that picks which taxable-percentage band (0%, up to 50%, up to 85%) you land in."),
        new GlossaryTerm(
            "magi",
            "MAGI — modified adjusted gross income",
            "Your adjusted gross income with a few deductions added back. Several programs use it as their income yardstick — ACA premium help, IRMAA Medicare surcharges, IRA rules — so one MAGI number can ripple into health-insurance and Medicare costs, not just income tax."),
        new GlossaryTerm(
            "rmd",
            "RMD — required minimum distribution",
            "The minimum the IRS makes you withdraw from traditional retirement accounts each year once you reach your start age (73 or 75, by birth year), so the tax that was deferred finally gets paid. You can always take more; you just can't take less."),
        new GlossaryTerm(
            "fra",
            "FRA — full retirement age",
            "The age at which you get 100% of your Social Security benefit — 66-and-some-months for people born 1955–1959, and 67 for 1960 or later. Claim earlier and each check is permanently smaller; wait past it (to as late as 70) and each check grows."),
        new GlossaryTerm(
            "tax-torpedo",
            "The Social Security \"tax torpedo\"",
            "The surprise where adding a bit more income (say, a Roth conversion) drags more of your Social Security into the taxable column at the same time — so each extra dollar can be taxed at a higher effective rate than the bracket alone suggests."),
        new GlossaryTerm(
            "irmaa",
            "IRMAA — the Medicare high-income surcharge",
            "An extra amount added to your Medicare Part B and Part D premiums when your income is over a threshold. It's based on your tax return from two years earlier and works as a cliff — a dollar over a bracket triggers the whole surcharge."),
        new GlossaryTerm(
            "aca-cliff",
            "The ACA subsidy cliff (400% of poverty)",
            "Marketplace health-insurance help shrinks as income rises and, under the cliff rule, disappears entirely just past 400% of the federal poverty line. Landing a dollar over can cost thousands in lost subsidy — which is why pre-Medicare income planning matters."),
        new GlossaryTerm(
            "roth-5-year",
            "The Roth 5-year rule",
            "A waiting period on Roth money. Each conversion starts its own five-year clock; touch the converted amount before it's up and you can owe a 10% penalty — even though you already paid the income tax when you converted."),
        new GlossaryTerm(
            "pro-rata",
            "The pro-rata rule",
            "If your traditional IRAs hold a mix of pre-tax and already-taxed money, the IRS won't let you convert only the after-tax part. Every conversion is treated as the same blend of taxable and non-taxable dollars as your overall IRA balance."),
        new GlossaryTerm(
            "safe-harbor",
            "Safe harbor (estimated taxes)",
            "A \"you won't be penalized\" guarantee: pay in at least 90% of this year's tax, or 100–110% of last year's, and you're in the clear even if your income turns out higher than you guessed."),
        new GlossaryTerm(
            "wage-base",
            "Social Security wage base",
            "The income ceiling on the 12.4% Social Security part of payroll (and self-employment) tax — earnings above it aren't hit by that piece. The cap rises a little most years; the 2.9% Medicare part has no cap."),
        new GlossaryTerm(
            "net-profit",
            "Net profit (Schedule C, line 31)",
            "Your business income minus your business expenses — the single number that flows from Schedule C onto your personal 1040 and that your self-employment tax is figured on."),
        new GlossaryTerm(
            "se-tax",
            "Self-employment tax",
            "The Social Security + Medicare tax (about 15.3% of net profit) the self-employed pay on both the \"employee\" and \"employer\" side, since there's no employer to cover half. You deduct half of it back on your 1040."),
        new GlossaryTerm(
            "exclusive-use",
            "Exclusive use (home office)",
            "The home-office rule that a space counts only if it's used solely for business. A spare room that's just your office qualifies; the kitchen table you also eat at usually doesn't."),
        new GlossaryTerm(
            "standard-mileage",
            "Standard mileage rate",
            "A single IRS per-mile number you can multiply your business driving by, instead of tracking gas, repairs, and depreciation. You pick either this method or actual expenses for a given vehicle — not both."),
    };

    // Canonical /learn section order (key, heading, topics). TopicOrder is the first section.
    public static readonly (string Key, string Label, string[] Topics)[] PageSections =
    {
        ("Retirement", "Retirement & Social Security", new[] {
            "retirement-starter", "workplace-plans", "ira-basics", "compound-growth",
            "ss-claiming", "ss-input", "spousal-survivor", "ss-taxation",
            "rmd", "roth-conversion",
            "senior-deduction", "aca-bridge", "irmaa",
        }),
        ("Business", "Business & self-employment", new[] {
            "biz-general", "schedule-c", "se-tax", "depreciation", "mileage",
            "home-office", "form-1099", "estimated-tax", "qbi", "recordkeeping",
        }),
        ("CreditHealth", "Credit", new[] { "credit-factors", "credit-score-free", "credit-report" }),
    };

    /// <summary>
    /// This is the same array instance as the first section's Topics, not a copy, so a write
    /// through either one would show in both. It depends on PageSections being initialized first.
    /// Static readonly initializers run top to bottom, and if this field were moved above
    /// PageSections it would read null and fail type initialization. Because of the literal order
    /// in PageSections, index 0 is the Retirement section, so this holds only retirement topics.
    /// </summary>
    public static readonly string[] TopicOrder = PageSections[0].Topics;
    /// <summary>
    /// Builds a new flat array of every section's topics in section order. It starts with
    /// "retirement-starter" through "irmaa", then runs from "biz-general" through "recordkeeping",
    /// and ends with the three credit topics. No topic appears in more than one section, so each
    /// key occurs once. A topic used in All but not listed in PageSections would be missing here.
    /// Like TopicOrder, it relies on PageSections being initialized earlier in the file.
    /// </summary>
    public static readonly string[] AllOrderedTopics = PageSections.SelectMany(s => s.Topics).ToArray();
}

/// <summary>One outside resource: title, address, publisher, why it helps, and where the app lists it.</summary>
public sealed record ResourceLink(
    string Title,
    string Url,
    string Source,
    string Description,
    string Topic,
    string Category,
    ResourceKind Kind,
    string Page = "");

/// <summary>The learn-more guide for a resource: what it is, how to use it, what to take from it, and the glossary terms it leans on.</summary>
public sealed record ResourceGuide(
    string Summary,
    IReadOnlyList<string> HowToUse,
    IReadOnlyList<string> KeyPoints,
    IReadOnlyList<string>? Concepts = null);

/// <summary>One glossary entry.</summary>
public sealed record GlossaryTerm(string Key, string Term, string Definition);
