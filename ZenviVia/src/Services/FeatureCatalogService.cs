/*
 * Holds a fixed, read-only catalog of six pillars and the app's features, built once in static
 * fields, and hands it out either whole through Catalog or grouped by pillar through
 * GroupedFeatures. Each feature points at one of the shared pillar instances, and the grouping
 * finds a group's position by comparing that pillar with the pillar list. Records compare by
 * value, so two pillars with the same four fields count as the same pillar in both the grouping
 * and the ordering. Nothing here changes after type initialization, so every call returns the same
 * data.
 */
namespace ZenviVia.Services;

/// <summary>A group of features by the job they help finish.</summary>
public sealed record FeaturePillar(string Id, string Name, string Icon, string Promise);

/// <summary>One capability of the app: what it provides, what it needs from the household, and where to start.</summary>
public sealed record FeatureCatalogItem(string Id, string Name, FeaturePillar Pillar, string Provides, string Needs, string Href);

/// <summary>The whole catalog: its pillars in display order and every feature.</summary>
public sealed record FeatureCatalogDocument(IReadOnlyList<FeaturePillar> Pillars, IReadOnlyList<FeatureCatalogItem> Features);

/// <summary>The model handed to the feature-card partial.</summary>
public sealed class FeatureCardModel
{
    /// <summary>
    /// Set through init by whoever builds the card model; until it is set it holds null despite the
    /// non-nullable type, so the partial must not be given a model without a feature.
    /// </summary>
    public FeatureCatalogItem Feature { get; init; } = null!;
}

/// <summary>
/// The feature catalog behind Help and Explore: every screen of the app grouped by the job it helps
/// finish, each with what it provides, what it needs and the page to start on.
/// </summary>
public sealed class FeatureCatalogService
{
    /// <summary>
    /// Arguments are Id, Name, Icon and Promise. A pillar's place in the Document's pillar list,
    /// not the order of these fields, decides where its group appears.
    /// </summary>
    private static readonly FeaturePillar Overview = new("overview", "See where you stand", "home",
        "One place that says what changed, what needs you, and what's coming.");
    /// <summary>
    /// Money is second in the pillar list, so its features group right after Overview's.
    /// </summary>
    private static readonly FeaturePillar Money = new("money", "Run the month", "wallet",
        "Know where the money went and keep each month on plan.");
    /// <summary>
    /// Debt's features, cards through the payoff simulator, group third.
    /// </summary>
    private static readonly FeaturePillar Debt = new("debt", "Pay down debt", "credit-card",
        "Cards, promos and payoff plans in one view.");
    /// <summary>
    /// Plan holds the most features, from goals through equity, and groups fourth.
    /// </summary>
    private static readonly FeaturePillar Plan = new("plan", "Plan ahead", "compass",
        "Goals, retirement and the big decisions, modeled on your own numbers.");
    /// <summary>
    /// The pillar Id "business" is also the Id of the Business feature; pillar and feature Ids are
    /// compared separately, so the two do not collide.
    /// </summary>
    private static readonly FeaturePillar Business = new("business", "Run the business", "briefcase",
        "Books, invoices and tax readiness for a small business.");
    /// <summary>
    /// Data is last in the pillar list, so import, backup, encryption and the other data features
    /// always group at the end.
    /// </summary>
    private static readonly FeaturePillar Data = new("data", "Bring in and protect your data", "shield",
        "Imports, rules, backups and encryption, all on this computer.");

    /// <summary>
    /// Must stay below the six pillar fields: static initializers run in declaration order, so
    /// moving this above them would put null pillars into the document. Within a pillar, features
    /// keep the order written here, because GroupBy keeps each element's original order inside its
    /// group.
    /// </summary>
    private static readonly FeatureCatalogDocument Document = new(
        [Overview, Money, Debt, Plan, Business, Data],
        [
            new("overview", "Overview", Overview, "The money story at a glance: balances, what changed and what needs attention.", "At least one account with transactions.", "/Index"),
            new("actions", "Actions", Overview, "The action queue: each commitment with its state, severity and the way to resolve it.", "Nothing; it fills in as the app finds work.", "/Actions"),
            new("weekly-digest", "Weekly digest", Overview, "What your money did this week, leaving business rows out of the totals.", "A week of transactions.", "/WeeklyDigest"),
            new("monthly-close", "Monthly close", Overview, "Close a month: check card statements against the ledger and record the result.", "Card statement balances.", "/MonthlyClose"),
            new("readiness", "Readiness", Overview, "Household readiness and fragility review.", "Accounts and a budget.", "/Readiness"),
            new("reports", "Reports", Overview, "Reports and the advisor packet PDF from your own figures.", "Transactions and accounts.", "/Reports"),
            new("calendar", "Calendar", Overview, "Bills and income on a calendar, with a download for your phone's calendar.", "Recurring bills or income.", "/Calendar"),
            new("cash-flow", "Cash flow", Money, "Money in and out by month, and where the coming weeks are heading.", "Imported transactions.", "/CashFlow"),
            new("transactions", "Transactions", Money, "Every transaction, searchable, with categories, splits and notes.", "An import or a manual entry.", "/Transactions"),
            new("uncategorized", "Uncategorized", Money, "The queue of rows without a category, cleared one payee at a time.", "Imported transactions.", "/Uncategorized"),
            new("budgets", "Budgets", Money, "A monthly budget by category, compared with what was spent.", "Categories and a few months of spending.", "/Budgets"),
            new("spending", "Spending", Money, "Spending by merchant and category over whole months.", "A few months of transactions.", "/Spending"),
            new("subscriptions", "Subscriptions", Money, "Recurring charges found in your transactions, and what they cost a year.", "A few months of card transactions.", "/Subscriptions"),
            new("accounts", "Accounts", Money, "Every account with its balance and where its data comes from.", "Nothing to start.", "/Accounts"),
            new("net-worth", "Net worth", Money, "Net worth over time from your personal accounts.", "Account balances.", "/NetWorth"),
            new("cards", "Cards", Debt, "Your cards and their perks.", "Card accounts.", "/Cards"),
            new("credit-health", "Credit health", Debt, "Utilization and score history in one place.", "Card balances and limits.", "/CreditHealth"),
            new("balance-transfers", "Balance transfers", Debt, "Active transfers, promo deadlines and payoff status.", "A transfer's amount, fee and promo end.", "/BalanceTransfers"),
            new("simulator", "Payoff simulator", Debt, "Avalanche, snowball and promo-aware payoff plans over the same cards and budget.", "Card balances, rates and a monthly budget.", "/Simulator"),
            new("goals", "Goals", Plan, "Goals you save toward, with progress and pace.", "A target and a date.", "/Goals"),
            new("retirement-starter", "Retirement starter", Plan, "The plain-English front door to retirement planning.", "Nothing to start.", "/RetirementStarter"),
            new("retirement", "Retirement", Plan, "A retirement projection on your own accounts and assumptions.", "Retirement accounts and ages.", "/Retirement"),
            new("backdoor-roth", "Backdoor Roth", Plan, "The pro-rata worksheet for a backdoor Roth contribution.", "The year's IRA values.", "/BackdoorRoth"),
            new("decision-studio", "Decision studio", Plan, "Weigh a big decision against your spending and savings.", "Monthly spending.", "/DecisionStudio"),
            new("fire-drills", "Fire drills", Plan, "Rehearse a job loss or a big bill against what you hold.", "Balances and monthly spending.", "/FireDrills"),
            new("insurance", "Insurance", Plan, "Your policies and the coverage gaps worth a look.", "Policies you add.", "/Insurance"),
            new("tax-documents", "Tax documents", Plan, "The tax documents you expect and the ones you have.", "Accounts that issue tax forms.", "/TaxDocuments"),
            new("holdings", "Holdings", Plan, "Investment holdings with refreshed prices.", "Holdings you import or add.", "/Holdings"),
            new("equity", "Equity", Plan, "Equity grants, vesting, sales and prices.", "A grant.", "/Equity"),
            new("business", "Business", Business, "Business books: income, expenses and the business snapshot.", "A business account or business rows.", "/Business"),
            new("invoices", "Invoices", Business, "Invoices and estimates with PDFs, payments and client statements.", "A client and a line item.", "/Invoices"),
            new("qbi", "QBI deduction", Business, "The §199A deduction estimated from your business records.", "A year of business income.", "/Qbi"),
            new("import", "Import", Data, "Bring in bank and card files (CSV, OFX, PDF statements); nothing imports without your review.", "A file from your bank.", "/Import"),
            new("financial-sites", "Financial sites", Data, "The sites you download statements from, and a private refresh for each.", "Nothing to start.", "/FinancialSites"),
            new("category-rules", "Category rules", Data, "Rules that categorize payees the same way every time, previewed before they run.", "Categorized transactions.", "/CategoryRules"),
            new("payee-renames", "Payee renames", Data, "Friendly names for the payees your bank spells oddly.", "Imported transactions.", "/PayeeRenames"),
            new("backup", "Backup", Data, "Backups of the whole data folder, and restores from them.", "Nothing to start.", "/Backup"),
            new("data-security", "Data security", Data, "Encryption of your data folder with this computer's key store or a passphrase.", "Nothing to start.", "/DataSecurity"),
            new("vault", "Vault", Data, "The sealed vault and survivor sheet for the people who'd need them.", "A passphrase.", "/Vault"),
            new("trust-center", "Trust center", Data, "What the app keeps, what leaves this computer, and the app lock.", "Nothing.", "/TrustCenter"),
        ]);

    /// <summary>
    /// Returns the one shared document; its lists are exposed as read-only interfaces, so callers
    /// can read but not reorder or extend the catalog.
    /// </summary>
    public FeatureCatalogDocument Catalog => Document;

    /// <summary>The features grouped by pillar, in the catalog's pillar order.</summary>
    public IEnumerable<IGrouping<FeaturePillar, FeatureCatalogItem>> GroupedFeatures()
        => Document.Features.GroupBy(f => f.Pillar).OrderBy(g => IndexOf(g.Key));

    /// <summary>
    /// Gives the sort key for GroupedFeatures: the pillar's index in the Document's pillar list,
    /// found by value equality. For example, a group keyed by Debt gets 2 and sorts after Overview
    /// (0) and Money (1).
    /// </summary>
    private static int IndexOf(FeaturePillar pillar)
    {
        // A linear scan over six pillars; OrderBy computes the key once per group, so this runs at
        // most once for each pillar that has features.
        for (var i = 0; i < Document.Pillars.Count; i++)
            if (Document.Pillars[i] == pillar) return i;
        // A pillar that is not in the list sorts after all listed ones; OrderBy is stable, so
        // several such groups keep the order in which their first features appear.
        return int.MaxValue;
    }
}
