/*
 * Fills DataService's static tables and thresholds in one static constructor. The runtime runs it
 * once, before the first static member is read or the first instance is built. The values are
 * fixed option lists, numeric floors and rates, file-name tables that sort data files into groups,
 * payee text patterns mapped to seed category names, and shared JSON serializer settings. Several
 * entries come from constants declared elsewhere in the class, and one set is built from an array
 * assigned earlier in the same body, so assignment order matters. If any statement throws, the
 * runtime wraps the error in TypeInitializationException, and every later use of DataService fails
 * the same way.
 */
using CsvHelper;
using ClosedXML.Excel;
using ZenviVia.FinanceCore;
using ZenviVia.Services;
using Microsoft.Extensions.Configuration;
using System.Runtime.Loader;
using System.Security.Cryptography;
using System.Text.Json;
using System.IO.Compression;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using UglyToad.PdfPig;
using Dapper;
using QRCoder;
using MoneyManager.Business;
using MoneyManager.Auth;
using MoneyManager.Legal;
using MoneyManager.Snapshots;
using MoneyManager.Ui;
using MoneyManager.Insights;
using MoneyManager.Imports;
using MoneyManager.Portability;
using MoneyManager.Withholding;
using MoneyManager.Reporting;

namespace ZenviVia.Services;
public partial class DataService
{
    /// <summary>
    /// A static constructor takes no access modifier or parameters and cannot be called directly.
    /// Static field initializers declared elsewhere in the class run before this body, so a field
    /// set both ways ends with the value assigned here. Nothing below reads instance state, so
    /// every DataService instance shares these values.
    /// </summary>
    static DataService()
    {
        // These day thresholds rise in order only while FireDrillStaleBalanceDays lies between 30
        // and 90. The fourth entry is that constant, so changing it also moves this band. With a
        // value of 60, for example, the bands read 7, 14, 30, 60, 90, 120, 180.
        BtMilestoneBands = new[] { 7, 14, 30, FireDrillStaleBalanceDays, 90, 120, 180 };
        // Four group names in a fixed order that any enumeration keeps. A plain string array has
        // no comparer, so a lookup is ordinal and case-sensitive unless the caller passes one.
        BudgetGroups = new[] { "Fixed", "Flexible", "Variable", "Other" };
        // Yearly depreciation rates for a five-year recovery class under the half-year convention.
        // There are six entries because the first and last years each count as half a year. The
        // rates sum to exactly 1.0000, so applying each one to the full cost basis writes the
        // asset off completely. A 10,000 basis yields 2,000, 3,200, 1,920, 1,152, 1,152 and 576,
        // which total 10,000. Decimal literals keep that sum exact.
        Macrs5HalfYear = new[] { 0.20m, 0.32m, 0.192m, 0.1152m, 0.1152m, 0.0576m };
        // The seven-year counterpart, with eight yearly rates. They also total 1.0000 (0.1429 +
        // 0.2449 + 0.1749 + 0.1249 + 0.0893 + 0.0892 + 0.0893 + 0.0446). On a 10,000 basis, year
        // one yields 1,429 and the final half year yields 446. Years five and seven are 0.0893
        // while year six is 0.0892, and that one-ten-thousandth difference is what brings the
        // total to exactly one.
        Macrs7HalfYear = new[] { 0.1429m, 0.2449m, 0.1749m, 0.1249m, 0.0893m, 0.0892m, 0.0893m, 0.0446m };
        // Lowercase vehicle words, mixing generic terms, makes and model tokens such as 'f150' and
        // '4runner'. The array carries no comparer, so text tested against it must already be
        // lowercased or compared with an ignore-case comparison.
        VehicleWords = new[]
        {
            "car", "truck", "vehicle", "auto", "automobile", "van", "minivan", "suv", "sedan", "pickup", "jeep",
            "transit", "sprinter", "tesla", "toyota", "honda", "ford", "chevy", "chevrolet", "subaru", "nissan",
            "tacoma", "tundra", "silverado", "4runner", "rav4", "wrangler", "prius", "camry", "f150", "yukon",
            "denali", "escalade", "tahoe", "suburban", "navigator", "expedition", "sequoia", "armada", "durango",
            "wagoneer", "bronco", "rover", "f250", "f350"
        };
        // The business flat files: one JSON file and six CSV files. Unlike the personal list
        // further down, no set copy of this array is built here, so membership checks on it are
        // linear scans using whatever comparison the caller supplies.
        BusinessSqliteFlatSourceFiles = new[]
        {
            "invoices.json", "business-1099-payments.csv", "business-assets.csv", "business-mileage.csv",
            "business-monthly.csv", "business-settings.csv", "schedule-c-mapping.csv"
        };
        // Card perk types, frequencies and statuses are plain string arrays compared as written,
        // so 'OneTime' and 'onetime' differ unless the caller ignores case.
        CardPerkTypes = new[] { "SignupBonus", "Credit", "Benefit" };
        // Frequencies run from a single occurrence through monthly and quarterly to annual, in
        // that order for anything that enumerates the array.
        CardPerkFrequencies = new[] { "OneTime", "Monthly", "Quarterly", "Annual" };
        // Five statuses, with 'Active' first. A status missing from this array is not in the list
        // at all, so a new one has to be added here.
        CardPerkStatuses = new[] { "Active", "Used", "Posted", "Expired", "Ignored" };
        // The m suffix makes this a decimal, so it joins currency sums without binary rounding:
        // 300m plus 0.10m is exactly 300.10.
        DefaultCashFlowReserveAmount = 300m;
        // Common filler words and banking abbreviations such as 'ach', 'ppd' and 'pos'. The
        // OrdinalIgnoreCase comparer makes lookups ignore case, so 'ACH' from an uppercase bank
        // description finds 'ach'. Every entry is at least three letters long.
        StopWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "from", "the", "and", "for", "with", "into", "onto", "this", "that", "des", "indn", "info", "ref",
            "ach", "ppd", "web", "edi", "pos", "ext", "trn", "tran", "deposit", "payment", "purchase", "credit",
            "debit", "transfer", "withdrawal", "online", "branch", "mobile", "atm", "card", "check", "direct",
            "automatic", "scheduled", "billing", "biller", "payee", "received", "sent", "thank", "you"
        };
        // Seed categories, each with a flag. The flag is true for the five 'Personal Income'
        // entries and 'Business Income' and false for the rest. A colon separates parent from
        // child, as in 'Home:Mortgage' under 'Home'. 'Personal Income' and 'Home' appear before
        // their children, while the 'Taxes:' entries have no standalone 'Taxes' entry. Every
        // category named by the payee patterns below equals one of these names or the part after
        // its last colon, as 'Paycheck' does for 'Personal Income:Paycheck'.
        _seedCategories = new List<SeedCategory>
        {
            new SeedCategory("Personal Income", true),
            new SeedCategory("Personal Income:Paycheck", true),
            new SeedCategory("Personal Income:Tax Refund", true),
            new SeedCategory("Personal Income:Other Income", true),
            new SeedCategory("Personal Income:Credit Balance Refund", true),
            new SeedCategory("Business Income", true),
            new SeedCategory("Groceries", false),
            new SeedCategory("Dining", false),
            new SeedCategory("Gas", false),
            new SeedCategory("Rideshare", false),
            new SeedCategory("Shopping", false),
            new SeedCategory("Pets", false),
            new SeedCategory("Healthcare", false),
            new SeedCategory("Fitness", false),
            new SeedCategory("Subscriptions", false),
            new SeedCategory("Telecom", false),
            new SeedCategory("Utilities", false),
            new SeedCategory("Insurance", false),
            new SeedCategory("Travel", false),
            new SeedCategory("Entertainment", false),
            new SeedCategory("Home", false),
            new SeedCategory("Home:Mortgage", false),
            new SeedCategory("Home Improvement", false),
            new SeedCategory("Transfer", false),
            new SeedCategory("Credit Card Payment", false),
            new SeedCategory("Investments", false),
            new SeedCategory("Charity", false),
            new SeedCategory("Finance Charge", false),
            new SeedCategory("Service Fee", false),
            new SeedCategory("Software", false),
            new SeedCategory("Taxes:Federal Tax", false),
            new SeedCategory("Taxes:Property Tax", false),
            new SeedCategory("Taxes:Federal Estimated Tax Payment", false),
            new SeedCategory("Uncategorized", false)
        };
        // The two continuity floors differ in size: the flat one is 100 and the flow one 50. An
        // amount of 75 clears the flow floor but not the flat one.
        ContinuityFlatFloor = 100m;
        ContinuityFlowFloor = 50m;
        // Ten net-worth thresholds in strictly rising order, from 100,000 to 100,000,000. A value
        // of 600,000 has passed the first three entries but not the fourth.
        NetWorthMilestones = new[]
        {
            100000m, 250000m, 500000m, 1000000m, 2000000m, 5000000m, 10000000m, 25000000m, 50000000m, 100000000m
        };
        // Maps each demo data file to the date columns it carries, by header name. The comparer
        // makes file-name lookups case-insensitive, so 'Transactions.CSV' finds the
        // 'transactions.csv' entry, but the column names inside each array are plain strings.
        // Index-style initializers overwrite on a repeated key instead of throwing. If
        // CardPerksFileName ever equalled another file name listed here, the later entry would
        // silently win. Several headers contain spaces, such as 'Statement Date' and 'BT Promo
        // Ends'.
        DemoChronologyCsvColumns = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["account_balances.csv"] = new[] { "AsOfDate" },
            ["accounts-snapshot.csv"] = new[] { "Statement Date" },
            ["accounts.csv"] = new[] { "OpenedDate" },
            ["balance-transfers.csv"] = new[] { "TransferDate", "PromoEndDate" },
            ["business-1099-payments.csv"] = new[] { "Date" },
            ["business-accounts.csv"] = new[] { "Statement Date" },
            ["business-assets.csv"] = new[] { "AcquiredDate", "DisposedDate" },
            ["business-mileage.csv"] = new[] { "Date" },
            ["business-monthly.csv"] = new[] { "Month" },
            [CardPerksFileName] = new[] { "Deadline", "Expected Post", "Posted", "Added" },
            ["credit-card-tracker.csv"] = new[] { "Statement Date", "BT Promo Ends", "Payment Due Date", "Opened" },
            ["credit-scores.csv"] = new[] { "Date" },
            ["equity-grants.csv"] = new[] { "GrantDate" },
            ["equity-sales.csv"] = new[] { "SaleDate" },
            ["equity-vests.csv"] = new[] { "VestDate" },
            ["gap-flags.csv"] = new[] { "FlaggedDate" },
            ["goals.csv"] = new[] { "TargetDate", "CreatedAt" },
            ["holding_lots.csv"] = new[] { "PurchaseDate" },
            ["holdings.csv"] = new[] { "AsOfDate" },
            ["loans.csv"] = new[] { "OriginationDate", "MaturityDate", "NextPaymentDate" },
            ["net_worth_history.csv"] = new[] { "Month" },
            ["prices.csv"] = new[] { "LastUpdated" },
            ["retirement-401k-history.csv"] = new[] { "QuarterEnd" },
            ["snapshots.csv"] = new[] { "SnapshotDate" },
            ["subscriptions.csv"] = new[] { "StartDate", "PromoEndDate", "CancelByDate", "LastReviewedDate" },
            ["transactions.csv"] = new[] { "Date" }
        };
        // A narrower map of twelve files, each with a single column. Every file-and-column pair
        // here also appears in the full chronology map above, so these columns are a subset of
        // those. Files with several date columns, such as loans or subscriptions, have no entry
        // here.
        DemoChronologyAnchorColumns = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["transactions.csv"] = new[] { "Date" },
            ["account_balances.csv"] = new[] { "AsOfDate" },
            ["net_worth_history.csv"] = new[] { "Month" },
            ["snapshots.csv"] = new[] { "SnapshotDate" },
            ["credit-scores.csv"] = new[] { "Date" },
            ["holdings.csv"] = new[] { "AsOfDate" },
            ["prices.csv"] = new[] { "LastUpdated" },
            ["business-monthly.csv"] = new[] { "Month" },
            ["business-mileage.csv"] = new[] { "Date" },
            ["business-1099-payments.csv"] = new[] { "Date" },
            ["equity-sales.csv"] = new[] { "SaleDate" },
            ["retirement-401k-history.csv"] = new[] { "QuarterEnd" }
        };
        // invoices.json is JSON rather than CSV, so its dates are named by property instead of by
        // column. The OrdinalIgnoreCase comparer matches 'issueDate' from camelCase JSON as well
        // as 'IssueDate'.
        DemoInvoiceDateProperties = new HashSet<string>(
            new[] { "IssueDate", "DueDate", "PaidDate", "CreatedAt" },
            StringComparer.OrdinalIgnoreCase);
        // Six case-insensitive names, one taken from EncMarkerFile. A HashSet collection
        // initializer calls Add, which ignores a duplicate instead of throwing. If EncMarkerFile
        // repeated one of the other names, the set would hold five entries with no error.
        NeverDemoFileNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "device.json", "license.json", "app-preferences.json", EncMarkerFile, "cf-access.json", "schema-state.json"
        };
        // Starts with the same six names as the set above, so it is a superset of that set. It
        // adds seven .dat files, categories.csv and tax-rules-year.txt. A name added to the
        // never-demo set but not here would end that superset relation.
        ExploreFurnitureFileNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "device.json", "license.json", "app-preferences.json", EncMarkerFile, "cf-access.json", "schema-state.json",
            "license.dat", "activation.dat", "legal-acceptance.dat", "cf-access.dat", "app-password.dat",
            "data-encryption.dat", "glide-key.dat", "categories.csv", "tax-rules-year.txt"
        };
        // Fourteen names: seven literals and seven from constants. Unlike the sets around it, this
        // is a plain array with no comparer, so a Contains check on it is ordinal and
        // case-sensitive unless the caller passes a comparer.
        ExplorePlayResidueFileNames = new[]
        {
            "payee-rules.csv", "payee-renames.csv", "transaction-splits.csv", ActionItemsFile,
            "bank_account_mappings.csv", FinancialSitesFile, "strategy-summary.md", "cash-flow-summary.md",
            "payee-heuristics-extra.json", SavedReportsFile, BudgetMonthsFile, MoneyStateClosesFile,
            MoneyStateCloseLinesFile, CashFlowSettingsFile
        };
        // Wildcard patterns covering every .csv and .md file, invoices.json by exact name, and
        // invoice-logo with any extension. Other JSON files, such as device.json, fall outside
        // these patterns.
        EncryptableGlobs = new[] { "*.csv", "*.md", "invoices.json", "invoice-logo.*" };
        // Three named files. tax-rules-year.txt appears both here and in the explore furniture
        // set, so it belongs to both groups at once.
        GatewayOwnedNamedFiles = new[] { "household-basics.json", SignalDismissalsFile, "tax-rules-year.txt" };
        GatewayOwnedSubtrees = new[] { "invoice-attachments" };
        // A decimal rather than an integer, so a fractional gap such as 0.5m could be expressed
        // without changing the field's type.
        FireDrillReviewGapMonths = 1m;
        // Four statuses kept in this order and compared as written, with no comparer attached.
        FollowThroughStatuses = new[] { "Active", "Completed", "Dismissed", "Disabled" };
        // Five asset classes. 'Real Estate' contains a space, so splitting it on whitespace would
        // yield two tokens.
        AssetClasses = new[] { "Stock", "Bond", "Cash", "Real Estate", "Other" };
        // A decimal floor of 50. The mover floor next to it is half that, so a change of 30 clears
        // the mover floor but not this one.
        MobileIncomeDropFloor = 50m;
        MoverNoiseFloor = 25m;
        // Ordered payee patterns, each with a category, a 'high', 'medium' or 'low' confidence and
        // two flags. The first flag is true only on the Tax Refund, Paycheck and Personal Income
        // rows. The second is true for day-to-day spending such as groceries, dining, gas,
        // shopping and fees. Patterns overlap: 'UBER EATS' (Dining) also contains 'UBER '
        // (Rideshare) and is listed earlier, and 'PIZZA HUT' contains 'PIZZA'. A trailing space,
        // as in 'MOBIL ' or 'AWS ', makes a containment test require a following space, so 'MOBIL
        // ' does not match 'T-MOBILE'.
        _heuristics = new List<PayeeHeuristic>
        {
            new PayeeHeuristic("IRS TREAS", "Tax Refund", "high", true, false),
            new PayeeHeuristic("IRS DES", "Federal Tax", "high", false, false),
            new PayeeHeuristic("TAX REF", "Tax Refund", "high", true, false),
            new PayeeHeuristic("TAX REFUND", "Tax Refund", "high", true, false),
            new PayeeHeuristic("DEPT OF REVENUE", "Tax Refund", "medium", true, false),
            new PayeeHeuristic("STATE OF ILLINOIS", "Tax Refund", "low", true, false),
            new PayeeHeuristic("PAYROLL", "Paycheck", "high", true, false),
            new PayeeHeuristic("DIRECT DEP", "Paycheck", "medium", true, false),
            new PayeeHeuristic("DIR DEP", "Paycheck", "medium", true, false),
            new PayeeHeuristic("EPAYMENT", "Credit Card Payment", "high", false, false),
            new PayeeHeuristic("CC PAYMENT", "Credit Card Payment", "high", false, false),
            new PayeeHeuristic("CARD PAYMENT", "Credit Card Payment", "high", false, false),
            new PayeeHeuristic("CITI CARD ONLINE", "Credit Card Payment", "high", false, false),
            new PayeeHeuristic("CHASE CREDIT CRD", "Credit Card Payment", "high", false, false),
            new PayeeHeuristic("BANK OF AMERICA CREDIT CARD", "Credit Card Payment", "high", false, false),
            new PayeeHeuristic("AMEX EPAYMENT", "Credit Card Payment", "high", false, false),
            new PayeeHeuristic("DISCOVER E-PAYMENT", "Credit Card Payment", "high", false, false),
            new PayeeHeuristic("CAPITAL ONE MOBILE PYMT", "Credit Card Payment", "high", false, false),
            new PayeeHeuristic("APPLECARD GSBANK", "Credit Card Payment", "high", false, false),
            new PayeeHeuristic("PAYMENT THANK YOU", "Credit Card Payment", "high", false, false),
            new PayeeHeuristic("BAL XFR", "Credit Card Payment", "high", false, false),
            new PayeeHeuristic("BALANCE TRANSFER", "Credit Card Payment", "high", false, false),
            new PayeeHeuristic("SPOTIFY", "Subscriptions", "high", false, false),
            new PayeeHeuristic("NETFLIX", "Subscriptions", "high", false, false),
            new PayeeHeuristic("HULU", "Subscriptions", "high", false, false),
            new PayeeHeuristic("DISNEY PLUS", "Subscriptions", "high", false, false),
            new PayeeHeuristic("DISNEY+", "Subscriptions", "high", false, false),
            new PayeeHeuristic("APPLE.COM/BILL", "Subscriptions", "high", false, false),
            new PayeeHeuristic("APPLE SVCS", "Subscriptions", "high", false, false),
            new PayeeHeuristic("GOOGLE *YOUTUBE", "Subscriptions", "high", false, false),
            new PayeeHeuristic("AMAZON PRIME", "Subscriptions", "high", false, false),
            new PayeeHeuristic("DROPBOX", "Subscriptions", "high", false, false),
            new PayeeHeuristic("ADOBE", "Subscriptions", "medium", false, false),
            new PayeeHeuristic("MICROSOFT 365", "Subscriptions", "high", false, false),
            new PayeeHeuristic("CHATGPT", "Subscriptions", "high", false, false),
            new PayeeHeuristic("OPENAI", "Subscriptions", "high", false, false),
            new PayeeHeuristic("ANTHROPIC", "Subscriptions", "high", false, false),
            new PayeeHeuristic("NYTIMES", "Subscriptions", "high", false, false),
            new PayeeHeuristic("WSJ", "Subscriptions", "medium", false, false),
            new PayeeHeuristic("TRADER JOE", "Groceries", "high", false, true),
            new PayeeHeuristic("WHOLE FOODS", "Groceries", "high", false, true),
            new PayeeHeuristic("KROGER", "Groceries", "high", false, true),
            new PayeeHeuristic("PUBLIX", "Groceries", "high", false, true),
            new PayeeHeuristic("SAFEWAY", "Groceries", "high", false, true),
            new PayeeHeuristic("WEGMANS", "Groceries", "high", false, true),
            new PayeeHeuristic("ALDI", "Groceries", "high", false, true),
            new PayeeHeuristic("MEIJER", "Groceries", "high", false, true),
            new PayeeHeuristic("HEB", "Groceries", "medium", false, true),
            new PayeeHeuristic("JEWEL-OSCO", "Groceries", "high", false, true),
            new PayeeHeuristic("MARIANO", "Groceries", "high", false, true),
            new PayeeHeuristic("STARBUCKS", "Dining", "high", false, true),
            new PayeeHeuristic("MCDONALDS", "Dining", "high", false, true),
            new PayeeHeuristic("CHIPOTLE", "Dining", "high", false, true),
            new PayeeHeuristic("PANERA", "Dining", "high", false, true),
            new PayeeHeuristic("CHICK-FIL-A", "Dining", "high", false, true),
            new PayeeHeuristic("DOORDASH", "Dining", "high", false, true),
            new PayeeHeuristic("GRUBHUB", "Dining", "high", false, true),
            new PayeeHeuristic("UBER EATS", "Dining", "high", false, true),
            new PayeeHeuristic("PIZZA", "Dining", "medium", false, true),
            new PayeeHeuristic("SHELL OIL", "Gas", "high", false, true),
            new PayeeHeuristic("BP#", "Gas", "high", false, true),
            new PayeeHeuristic("CHEVRON", "Gas", "high", false, true),
            new PayeeHeuristic("EXXON", "Gas", "high", false, true),
            new PayeeHeuristic("MOBIL ", "Gas", "high", false, true),
            new PayeeHeuristic("MARATHON PETRO", "Gas", "high", false, true),
            new PayeeHeuristic("CITGO", "Gas", "high", false, true),
            new PayeeHeuristic("UBER ", "Rideshare", "high", false, true),
            new PayeeHeuristic("LYFT", "Rideshare", "high", false, true),
            new PayeeHeuristic("COSTCO WHSE", "Shopping", "high", false, true),
            new PayeeHeuristic("COSTCO", "Shopping", "high", false, true),
            new PayeeHeuristic("SAM'S CLUB", "Shopping", "high", false, true),
            new PayeeHeuristic("SAMSCLUB", "Shopping", "high", false, true),
            new PayeeHeuristic("WALMART", "Shopping", "high", false, true),
            new PayeeHeuristic("TARGET", "Shopping", "high", false, true),
            new PayeeHeuristic("AMAZON.COM", "Shopping", "high", false, true),
            new PayeeHeuristic("AMZN MKTP", "Shopping", "high", false, true),
            new PayeeHeuristic("BEST BUY", "Shopping", "high", false, true),
            new PayeeHeuristic("HOME DEPOT", "Home Improvement", "high", false, true),
            new PayeeHeuristic("LOWES", "Home Improvement", "high", false, true),
            new PayeeHeuristic("MENARDS", "Home Improvement", "high", false, true),
            new PayeeHeuristic("IKEA", "Home", "medium", false, true),
            new PayeeHeuristic("COMCAST", "Utilities", "high", false, false),
            new PayeeHeuristic("XFINITY", "Utilities", "high", false, false),
            new PayeeHeuristic("AT&T", "Telecom", "medium", false, false),
            new PayeeHeuristic("VERIZON", "Telecom", "medium", false, false),
            new PayeeHeuristic("T-MOBILE", "Telecom", "high", false, false),
            new PayeeHeuristic("SPECTRUM", "Utilities", "high", false, false),
            new PayeeHeuristic("CONEDISON", "Utilities", "high", false, false),
            new PayeeHeuristic("COMED", "Utilities", "high", false, false),
            new PayeeHeuristic("INTEREST CHARGED", "Finance Charge", "high", false, true),
            new PayeeHeuristic("FINANCE CHARGE", "Finance Charge", "high", false, true),
            new PayeeHeuristic("FOREIGN TRANSACTION FEE", "Service Fee", "high", false, true),
            new PayeeHeuristic("ANNUAL MEMBERSHIP FEE", "Service Fee", "high", false, true),
            new PayeeHeuristic("OVERDRAFT FEE", "Service Fee", "high", false, true),
            new PayeeHeuristic("ZELLE", "Personal Income", "low", true, false),
            new PayeeHeuristic("VENMO", "Personal Income", "low", true, false),
            new PayeeHeuristic("SPROUTS FARMERS", "Groceries", "high", false, true),
            new PayeeHeuristic("STOP & SHOP", "Groceries", "high", false, true),
            new PayeeHeuristic("GIANT FOOD", "Groceries", "high", false, true),
            new PayeeHeuristic("HARRIS TEETER", "Groceries", "high", false, true),
            new PayeeHeuristic("WINCO FOODS", "Groceries", "high", false, true),
            new PayeeHeuristic("FOOD LION", "Groceries", "high", false, true),
            new PayeeHeuristic("FRESH MARKET", "Groceries", "high", false, true),
            new PayeeHeuristic("WHOLE FOODS MKT", "Groceries", "high", false, true),
            new PayeeHeuristic("INSTACART", "Groceries", "high", false, true),
            new PayeeHeuristic("SHIPT", "Groceries", "medium", false, true),
            new PayeeHeuristic("GOPUFF", "Groceries", "medium", false, true),
            new PayeeHeuristic("DUNKIN", "Dining", "high", false, true),
            new PayeeHeuristic("TACO BELL", "Dining", "high", false, true),
            new PayeeHeuristic("WENDYS", "Dining", "high", false, true),
            new PayeeHeuristic("BURGER KING", "Dining", "high", false, true),
            new PayeeHeuristic("SUBWAY ", "Dining", "high", false, true),
            new PayeeHeuristic("DOMINOS", "Dining", "high", false, true),
            new PayeeHeuristic("PIZZA HUT", "Dining", "high", false, true),
            new PayeeHeuristic("PAPA JOHNS", "Dining", "high", false, true),
            new PayeeHeuristic("OLIVE GARDEN", "Dining", "high", false, true),
            new PayeeHeuristic("OUTBACK STEAK", "Dining", "high", false, true),
            new PayeeHeuristic("TEXAS ROADHOUSE", "Dining", "high", false, true),
            new PayeeHeuristic("CHEESECAKE FACTORY", "Dining", "high", false, true),
            new PayeeHeuristic("APPLEBEES", "Dining", "high", false, true),
            new PayeeHeuristic("BUFFALO WILD WINGS", "Dining", "high", false, true),
            new PayeeHeuristic("CRACKER BARREL", "Dining", "high", false, true),
            new PayeeHeuristic("FIVE GUYS", "Dining", "high", false, true),
            new PayeeHeuristic("SHAKE SHACK", "Dining", "high", false, true),
            new PayeeHeuristic("IN-N-OUT", "Dining", "high", false, true),
            new PayeeHeuristic("SONIC DRIVE", "Dining", "high", false, true),
            new PayeeHeuristic("ARBYS", "Dining", "high", false, true),
            new PayeeHeuristic("KFC ", "Dining", "high", false, true),
            new PayeeHeuristic("POPEYES", "Dining", "high", false, true),
            new PayeeHeuristic("RAISING CANES", "Dining", "high", false, true),
            new PayeeHeuristic("CULVERS", "Dining", "high", false, true),
            new PayeeHeuristic("PORTILLOS", "Dining", "high", false, true),
            new PayeeHeuristic("POSTMATES", "Dining", "high", false, true),
            new PayeeHeuristic("HBO MAX", "Subscriptions", "high", false, false),
            new PayeeHeuristic("MAX.COM", "Subscriptions", "medium", false, false),
            new PayeeHeuristic("APPLE TV", "Subscriptions", "high", false, false),
            new PayeeHeuristic("ICLOUD", "Subscriptions", "high", false, false),
            new PayeeHeuristic("GOOGLE ONE", "Subscriptions", "high", false, false),
            new PayeeHeuristic("GOOGLE STORAGE", "Subscriptions", "high", false, false),
            new PayeeHeuristic("YOUTUBE TV", "Subscriptions", "high", false, false),
            new PayeeHeuristic("YOUTUBE PREMIUM", "Subscriptions", "high", false, false),
            new PayeeHeuristic("PEACOCK", "Subscriptions", "high", false, false),
            new PayeeHeuristic("PARAMOUNT+", "Subscriptions", "high", false, false),
            new PayeeHeuristic("PARAMOUNT PLUS", "Subscriptions", "high", false, false),
            new PayeeHeuristic("DISCOVERY+", "Subscriptions", "high", false, false),
            new PayeeHeuristic("ESPN+", "Subscriptions", "high", false, false),
            new PayeeHeuristic("SLING TV", "Subscriptions", "high", false, false),
            new PayeeHeuristic("FUBO", "Subscriptions", "high", false, false),
            new PayeeHeuristic("PANDORA", "Subscriptions", "high", false, false),
            new PayeeHeuristic("AUDIBLE", "Subscriptions", "high", false, false),
            new PayeeHeuristic("KINDLE UNLIMITED", "Subscriptions", "high", false, false),
            new PayeeHeuristic("PATREON", "Subscriptions", "high", false, false),
            new PayeeHeuristic("SUBSTACK", "Subscriptions", "high", false, false),
            new PayeeHeuristic("MEDIUM", "Subscriptions", "medium", false, false),
            new PayeeHeuristic("WASHINGTONPOST", "Subscriptions", "high", false, false),
            new PayeeHeuristic("ATHLETIC.COM", "Subscriptions", "high", false, false),
            new PayeeHeuristic("ZOOM.US", "Subscriptions", "high", false, false),
            new PayeeHeuristic("SLACK ", "Subscriptions", "medium", false, false),
            new PayeeHeuristic("NOTION ", "Subscriptions", "medium", false, false),
            new PayeeHeuristic("FIGMA", "Subscriptions", "high", false, false),
            new PayeeHeuristic("CANVA", "Subscriptions", "high", false, false),
            new PayeeHeuristic("GITHUB", "Subscriptions", "high", false, false),
            new PayeeHeuristic("MASTERCLASS", "Subscriptions", "high", false, false),
            new PayeeHeuristic("DUOLINGO", "Subscriptions", "high", false, false),
            new PayeeHeuristic("BABBEL", "Subscriptions", "high", false, false),
            new PayeeHeuristic("SUNOCO", "Gas", "high", false, true),
            new PayeeHeuristic("SPEEDWAY", "Gas", "high", false, true),
            new PayeeHeuristic("VALERO", "Gas", "high", false, true),
            new PayeeHeuristic("PHILLIPS 66", "Gas", "high", false, true),
            new PayeeHeuristic("ARCO", "Gas", "high", false, true),
            new PayeeHeuristic("76 GAS", "Gas", "high", false, true),
            new PayeeHeuristic("WAWA", "Gas", "medium", false, true),
            new PayeeHeuristic("SHEETZ", "Gas", "medium", false, true),
            new PayeeHeuristic("RACETRAC", "Gas", "high", false, true),
            new PayeeHeuristic("QUIKTRIP", "Gas", "high", false, true),
            new PayeeHeuristic("BUC-EE", "Gas", "high", false, true),
            new PayeeHeuristic("PILOT TRAVEL", "Gas", "high", false, true),
            new PayeeHeuristic("FLYING J", "Gas", "high", false, true),
            new PayeeHeuristic("LOVES TRAVEL", "Gas", "high", false, true),
            new PayeeHeuristic("CIRCLE K", "Gas", "high", false, true),
            new PayeeHeuristic("THORNTONS", "Gas", "high", false, true),
            new PayeeHeuristic("KWIK TRIP", "Gas", "high", false, true),
            new PayeeHeuristic("MINT MOBILE", "Telecom", "high", false, false),
            new PayeeHeuristic("CRICKET WIRELESS", "Telecom", "high", false, false),
            new PayeeHeuristic("VISIBLE.COM", "Telecom", "high", false, false),
            new PayeeHeuristic("GOOGLE FI", "Telecom", "high", false, false),
            new PayeeHeuristic("BOOST MOBILE", "Telecom", "high", false, false),
            new PayeeHeuristic("METRO BY T-MOBILE", "Telecom", "high", false, false),
            new PayeeHeuristic("STRAIGHT TALK", "Telecom", "high", false, false),
            new PayeeHeuristic("RCN ", "Utilities", "medium", false, false),
            new PayeeHeuristic("ASTOUND", "Utilities", "medium", false, false),
            new PayeeHeuristic("WOW! INTERNET", "Utilities", "high", false, false),
            new PayeeHeuristic("FRONTIER COMM", "Utilities", "high", false, false),
            new PayeeHeuristic("CENTURYLINK", "Utilities", "high", false, false),
            new PayeeHeuristic("OPTIMUM", "Utilities", "medium", false, false),
            new PayeeHeuristic("COX COMM", "Utilities", "high", false, false),
            new PayeeHeuristic("PG&E", "Utilities", "high", false, false),
            new PayeeHeuristic("DUKE ENERGY", "Utilities", "high", false, false),
            new PayeeHeuristic("FPL ", "Utilities", "high", false, false),
            new PayeeHeuristic("DTE ENERGY", "Utilities", "high", false, false),
            new PayeeHeuristic("CENTERPOINT", "Utilities", "high", false, false),
            new PayeeHeuristic("ATMOS ENERGY", "Utilities", "high", false, false),
            new PayeeHeuristic("PEPCO", "Utilities", "high", false, false),
            new PayeeHeuristic("PSEG", "Utilities", "high", false, false),
            new PayeeHeuristic("NATIONAL GRID", "Utilities", "high", false, false),
            new PayeeHeuristic("SOCAL EDISON", "Utilities", "high", false, false),
            new PayeeHeuristic("SOCALGAS", "Utilities", "high", false, false),
            new PayeeHeuristic("NICOR GAS", "Utilities", "high", false, false),
            new PayeeHeuristic("PEOPLES GAS", "Utilities", "high", false, false),
            new PayeeHeuristic("CITIZENS GAS", "Utilities", "high", false, false),
            new PayeeHeuristic("CVS/PHARMACY", "Healthcare", "high", false, true),
            new PayeeHeuristic("CVS PHARMACY", "Healthcare", "high", false, true),
            new PayeeHeuristic("WALGREENS", "Healthcare", "high", false, true),
            new PayeeHeuristic("RITE AID", "Healthcare", "high", false, true),
            new PayeeHeuristic("DUANE READE", "Healthcare", "high", false, true),
            new PayeeHeuristic("GOODRX", "Healthcare", "high", false, true),
            new PayeeHeuristic("SOUTHWEST AIR", "Travel", "high", false, false),
            new PayeeHeuristic("DELTA AIR", "Travel", "high", false, false),
            new PayeeHeuristic("AMERICAN AIR", "Travel", "high", false, false),
            new PayeeHeuristic("UNITED AIR", "Travel", "high", false, false),
            new PayeeHeuristic("JETBLUE", "Travel", "high", false, false),
            new PayeeHeuristic("ALASKA AIR", "Travel", "high", false, false),
            new PayeeHeuristic("HAWAIIAN AIR", "Travel", "high", false, false),
            new PayeeHeuristic("SPIRIT AIRL", "Travel", "high", false, false),
            new PayeeHeuristic("FRONTIER AIR", "Travel", "high", false, false),
            new PayeeHeuristic("ALLEGIANT AIR", "Travel", "high", false, false),
            new PayeeHeuristic("MARRIOTT", "Travel", "high", false, false),
            new PayeeHeuristic("HILTON", "Travel", "high", false, false),
            new PayeeHeuristic("HYATT", "Travel", "high", false, false),
            new PayeeHeuristic("IHG HOTEL", "Travel", "high", false, false),
            new PayeeHeuristic("HOLIDAY INN", "Travel", "high", false, false),
            new PayeeHeuristic("BEST WESTERN", "Travel", "high", false, false),
            new PayeeHeuristic("WYNDHAM", "Travel", "high", false, false),
            new PayeeHeuristic("CHOICE HOTELS", "Travel", "high", false, false),
            new PayeeHeuristic("LA QUINTA", "Travel", "high", false, false),
            new PayeeHeuristic("HAMPTON INN", "Travel", "high", false, false),
            new PayeeHeuristic("VRBO", "Travel", "high", false, false),
            new PayeeHeuristic("AIRBNB", "Travel", "high", false, false),
            new PayeeHeuristic("HERTZ", "Travel", "high", false, false),
            new PayeeHeuristic("AVIS", "Travel", "high", false, false),
            new PayeeHeuristic("ENTERPRISE RENT", "Travel", "high", false, false),
            new PayeeHeuristic("BUDGET RENT", "Travel", "high", false, false),
            new PayeeHeuristic("ALAMO RENT", "Travel", "high", false, false),
            new PayeeHeuristic("NATIONAL CAR", "Travel", "high", false, false),
            new PayeeHeuristic("SIXT", "Travel", "high", false, false),
            new PayeeHeuristic("TURO ", "Travel", "high", false, false),
            new PayeeHeuristic("AMZN MKTPL", "Shopping", "high", false, true),
            new PayeeHeuristic("WAYFAIR", "Shopping", "high", false, true),
            new PayeeHeuristic("MACYS", "Shopping", "high", false, true),
            new PayeeHeuristic("NORDSTROM", "Shopping", "high", false, true),
            new PayeeHeuristic("KOHLS", "Shopping", "high", false, true),
            new PayeeHeuristic("APPLE STORE", "Shopping", "high", false, true),
            new PayeeHeuristic("APPLE.COM/US", "Shopping", "medium", false, true),
            new PayeeHeuristic("ETSY", "Shopping", "high", false, true),
            new PayeeHeuristic("EBAY ", "Shopping", "high", false, true),
            new PayeeHeuristic("DICKS SPORTING", "Shopping", "high", false, true),
            new PayeeHeuristic("REI ", "Shopping", "high", false, true),
            new PayeeHeuristic("CABELA", "Shopping", "high", false, true),
            new PayeeHeuristic("BASS PRO", "Shopping", "high", false, true),
            new PayeeHeuristic("OLD NAVY", "Shopping", "high", false, true),
            new PayeeHeuristic("GAP ", "Shopping", "medium", false, true),
            new PayeeHeuristic("BANANA REPUBLIC", "Shopping", "high", false, true),
            new PayeeHeuristic("J CREW", "Shopping", "high", false, true),
            new PayeeHeuristic("NIKE", "Shopping", "high", false, true),
            new PayeeHeuristic("ADIDAS", "Shopping", "high", false, true),
            new PayeeHeuristic("LULULEMON", "Shopping", "high", false, true),
            new PayeeHeuristic("UNDER ARMOUR", "Shopping", "high", false, true),
            new PayeeHeuristic("PATAGONIA", "Shopping", "high", false, true),
            new PayeeHeuristic("NORTH FACE", "Shopping", "high", false, true),
            new PayeeHeuristic("TJ MAXX", "Shopping", "high", false, true),
            new PayeeHeuristic("TJMAXX", "Shopping", "high", false, true),
            new PayeeHeuristic("MARSHALLS", "Shopping", "high", false, true),
            new PayeeHeuristic("ROSS STORES", "Shopping", "high", false, true),
            new PayeeHeuristic("DOLLAR GENERAL", "Shopping", "high", false, true),
            new PayeeHeuristic("DOLLAR TREE", "Shopping", "high", false, true),
            new PayeeHeuristic("FIVE BELOW", "Shopping", "high", false, true),
            new PayeeHeuristic("SEPHORA", "Shopping", "high", false, true),
            new PayeeHeuristic("ULTA BEAUTY", "Shopping", "high", false, true),
            new PayeeHeuristic("CHEWY.COM", "Pets", "high", false, true),
            new PayeeHeuristic("PETSMART", "Pets", "high", false, true),
            new PayeeHeuristic("PETCO", "Pets", "high", false, true),
            new PayeeHeuristic("BARKBOX", "Pets", "high", false, true),
            new PayeeHeuristic("PELOTON", "Subscriptions", "high", false, false),
            new PayeeHeuristic("CALM.COM", "Subscriptions", "high", false, false),
            new PayeeHeuristic("HEADSPACE", "Subscriptions", "high", false, false),
            new PayeeHeuristic("STRAVA", "Subscriptions", "high", false, false),
            new PayeeHeuristic("PLANET FITNESS", "Fitness", "high", false, true),
            new PayeeHeuristic("EQUINOX", "Fitness", "high", false, true),
            new PayeeHeuristic("LA FITNESS", "Fitness", "high", false, true),
            new PayeeHeuristic("24 HOUR FITNESS", "Fitness", "high", false, true),
            new PayeeHeuristic("ANYTIME FITNESS", "Fitness", "high", false, true),
            new PayeeHeuristic("CLASSPASS", "Fitness", "high", false, true),
            new PayeeHeuristic("ORANGETHEORY", "Fitness", "high", false, true),
            new PayeeHeuristic("CROSSFIT", "Fitness", "medium", false, true),
            new PayeeHeuristic("GEICO", "Insurance", "high", false, true),
            new PayeeHeuristic("PROGRESSIVE", "Insurance", "high", false, true),
            new PayeeHeuristic("STATE FARM", "Insurance", "high", false, true),
            new PayeeHeuristic("ALLSTATE", "Insurance", "high", false, true),
            new PayeeHeuristic("LIBERTY MUTUAL", "Insurance", "high", false, true),
            new PayeeHeuristic("USAA INS", "Insurance", "high", false, true),
            new PayeeHeuristic("FARMERS INS", "Insurance", "high", false, true),
            new PayeeHeuristic("TRAVELERS INS", "Insurance", "high", false, true),
            new PayeeHeuristic("NATIONWIDE INS", "Insurance", "high", false, true),
            new PayeeHeuristic("VANGUARD", "Investments", "medium", false, false),
            new PayeeHeuristic("FIDELITY", "Investments", "medium", false, false),
            new PayeeHeuristic("CHARLES SCHWAB", "Investments", "medium", false, false),
            new PayeeHeuristic("ROBINHOOD", "Investments", "medium", false, false),
            new PayeeHeuristic("ETRADE", "Investments", "medium", false, false),
            new PayeeHeuristic("WEBULL", "Investments", "medium", false, false),
            new PayeeHeuristic("COINBASE", "Investments", "medium", false, false),
            new PayeeHeuristic("KRAKEN", "Investments", "medium", false, false),
            new PayeeHeuristic("GEMINI ", "Investments", "medium", false, false),
            new PayeeHeuristic("STEAM PURCHASE", "Entertainment", "high", false, true),
            new PayeeHeuristic("STEAMPOWERED", "Entertainment", "high", false, true),
            new PayeeHeuristic("EPIC GAMES", "Entertainment", "high", false, true),
            new PayeeHeuristic("PLAYSTATION", "Entertainment", "high", false, true),
            new PayeeHeuristic("XBOX", "Entertainment", "high", false, true),
            new PayeeHeuristic("NINTENDO", "Entertainment", "high", false, true),
            new PayeeHeuristic("AMC THEATRES", "Entertainment", "high", false, true),
            new PayeeHeuristic("REGAL CINEMAS", "Entertainment", "high", false, true),
            new PayeeHeuristic("FANDANGO", "Entertainment", "high", false, true),
            new PayeeHeuristic("MOVIE TICKETS", "Entertainment", "high", false, true),
            new PayeeHeuristic("TICKETMASTER", "Entertainment", "high", false, true),
            new PayeeHeuristic("STUBHUB", "Entertainment", "high", false, true),
            new PayeeHeuristic("LIVE NATION", "Entertainment", "high", false, true),
            new PayeeHeuristic("RED CROSS", "Charity", "high", false, true),
            new PayeeHeuristic("SALVATION ARMY", "Charity", "high", false, true),
            new PayeeHeuristic("AMERICAN CANCER SOC", "Charity", "high", false, true),
            new PayeeHeuristic("WORLD VISION", "Charity", "high", false, true),
            new PayeeHeuristic("ST JUDE", "Charity", "high", false, true),
            new PayeeHeuristic("FEEDING AMERICA", "Charity", "high", false, true),
            new PayeeHeuristic("GOFUNDME", "Charity", "medium", false, true),
            new PayeeHeuristic("AWS ", "Software", "high", false, false),
            new PayeeHeuristic("AMAZON WEB SERV", "Software", "high", false, false),
            new PayeeHeuristic("GOOGLE CLOUD", "Software", "high", false, false),
            new PayeeHeuristic("AZURE ", "Software", "high", false, false),
            new PayeeHeuristic("DIGITALOCEAN", "Software", "high", false, false),
            new PayeeHeuristic("LINODE", "Software", "high", false, false),
            new PayeeHeuristic("VERCEL", "Software", "high", false, false),
            new PayeeHeuristic("NETLIFY", "Software", "high", false, false),
            new PayeeHeuristic("CLOUDFLARE", "Software", "high", false, false),
            new PayeeHeuristic("HEROKU", "Software", "high", false, false),
            new PayeeHeuristic("STRIPE", "Software", "medium", false, false)
        };
        // Fourteen personal flat files, from accounts and transactions through loans, holdings,
        // prices and equity records. The array keeps this order for anything that walks it in
        // sequence.
        PersonalSqliteFlatSourceFiles = new[]
        {
            "accounts.csv", "account_balances.csv", "categories.csv", "transactions.csv", "transaction-splits.csv",
            "transaction-overrides.csv", "loans.csv", "holdings.csv", "holding_lots.csv", "prices.csv",
            "retirement-inputs.csv", "equity-grants.csv", "equity-vests.csv", "equity-sales.csv"
        };
        // Built from the array just assigned, so this line must stay after that assignment. With
        // the order swapped, ToHashSet would receive null and throw ArgumentNullException, which
        // would surface as TypeInitializationException. ToHashSet makes a new set, so later
        // changes to the array do not reach it. The OrdinalIgnoreCase comparer makes
        // 'Accounts.CSV' a member.
        PersonalSqliteFlatSourceFileSet = PersonalSqliteFlatSourceFiles.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // One shared empty map for callers that need a Dictionary<int, decimal> with no entries,
        // without allocating a new one each time. The dictionary is mutable, so nothing may add to
        // it: an added entry would appear for every user of the field.
        EmptyRsuMap = new Dictionary<int, decimal>();
        // Net Investment Income Tax thresholds: 250,000 for married filing jointly and 200,000 for
        // single filers. At 280,000 of income, a joint return is 30,000 over its threshold and a
        // single return is 80,000 over.
        NiitThresholdMfj = 250000m;
        NiitThresholdSingle = 200000m;
        // Web defaults give camelCase property names, case-insensitive reading and numbers
        // accepted as quoted strings. WriteIndented makes the output multi-line. An options
        // instance locks after its first use, so settings must be changed here, not afterwards.
        SavedReportJson = new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true };
        // No Web defaults here, so property names are written as declared in C#.
        // PropertyNameCaseInsensitive still lets input keys such as 'amount' or 'AMOUNT' bind to a
        // property named Amount.
        TaxOrganizerJsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        // Same settings as SavedReportJson but a separate instance, so a change to either one
        // leaves the other untouched.
        SignalDismissalJsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true };
        // Output uses camelCase names but stays compact on one line, and reading stays
        // case-sensitive, unlike the Web defaults. A property named Amount is written as 'amount',
        // and reading it back requires 'amount' in exactly that case.
        TransactionAuditJson = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    }
}
