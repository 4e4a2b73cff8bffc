/*
 * Holds the fixed data that the partial DataService class reads. It groups the household's CSV,
 * JSON and SQLite store files by purpose and compiles patterns for hash-named, staging and capture
 * files and for day-of-month phrases in recurring items. It also keeps word sets for payee and
 * commitment matching, a seed category tree, a payee rule table, and money limits, thresholds and
 * depreciation rates. Nothing here runs by itself; methods of the class read these values. Within
 * this file static initializers run top to bottom, so a field built from another must stay below
 * its source or it reads an unset field. Several lists repeat the same names by hand, so editing
 * one does not update the others.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using ZenviVia.FinanceCore;

namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>
    /// Finds a run of 64 hex digits, the length of a hex-encoded 32-byte value, anywhere in the
    /// input because the pattern has no anchors; a longer run still matches on its first 64
    /// characters. The NonBacktracking engine keeps matching time linear in the input length.
    /// </summary>
    private static readonly Regex AccountSourceMutationPlanHashRun = new("[0-9a-f]{64}", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);

    /// <summary>
    /// The seven values keep their written order; CardPromoAttentionDays sits between 90 and 180,
    /// so the array is ascending only while that value lies in that range. As with every public
    /// array here, readonly fixes only the reference: a write to an element changes it for every
    /// reader in the process.
    /// </summary>
    public static readonly int[] BtMilestoneBands = [7, 14, 30, 60, 90, CardPromoAttentionDays, 180];
    /// <summary>
    /// Both folders named here also appear in GatewayOwnedSubtrees, but the two arrays are
    /// separate, so adding a folder to one does not add it to the other.
    /// </summary>
    public static readonly string[] HolderAddedSubtrees = ["invoice-attachments", ReceiptAttachmentFolder];

    /// <summary>
    /// Keys compare case-insensitively, so "credit card" or "CREDIT CARD" both yield "Business
    /// Credit Card". Any other debt type has no entry, and a TryGetValue lookup returns false. The
    /// IReadOnlyDictionary type stops code that goes through this field from adding entries.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> BusinessSubtypeByBoundedDebtType = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["Credit Card"] = "Business Credit Card"
    };

    /// <summary>
    /// Nine flat files, written as a mix of literal names and constants. Unlike
    /// PersonalSqliteFlatSourceFileSet, a plain array carries no comparer, so any membership test
    /// on it uses whatever comparison the calling code picks.
    /// </summary>
    private static readonly string[] BusinessSqliteFlatSourceFiles =
        [InvoiceStoreFileName, ExpenseReceiptStoreFile, ExpenseReceiptBindingFile, "business-1099-payments.csv", "business-assets.csv", "business-mileage.csv", "business-monthly.csv", PhoneBusinessSettingsFile, "schedule-c-mapping.csv"];

    /// <summary>
    /// These are eight of the twelve PersonalRecurringColumns. Amount, Monthly Equivalent, Status
    /// and Notes are left out, so two rows that differ only in those columns have equal values in
    /// every column listed here.
    /// </summary>
    private static readonly string[] RecurringIdentityColumns = ["Owner", "Item", "Type", "Category", "Customer / Vendor", "Account / Source", "Frequency", "Day / Date"];
    /// <summary>
    /// Anchored at both ends and tolerant of surrounding spaces. It matches "last", "last day",
    /// "last of month" and "Last Day of the Month". It rejects "last business day", "end of month"
    /// and "eom", which only RecurringDayWindowPattern accepts as the end of a range.
    /// </summary>
    private static readonly Regex LastDayOfMonthPattern = new(@"^\s*last(?:\s+day)?(?:\s+of(?:\s+the)?\s+month)?\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Group 1 captures one or two digits, which must carry an ordinal suffix. "the 15th", "every
    /// 1st of the month", "5th monthly" and "20th each month" match, while "15" and "15th of March"
    /// do not. The suffix is not checked against the digits, and the value is not limited to a
    /// month's days, so "45th" matches with 45.
    /// </summary>
    private static readonly Regex DefiniteOrdinalDayPattern = new(@"^\s*(?:(?:on|every|each)\s+)?(?:the\s+)?(\d{1,2})(?:st|nd|rd|th)(?:\s+(?:of\s+)?(?:(?:the|each|every)\s+)?month|\s+monthly)?\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Reads a day range such as "the 1st - 15th" (first=1, last=15) or "25th to end of month". In
    /// the second case the last group does not take part in the match, so the kind of end has to be
    /// read from whether that group succeeded. The lookahead rejects an end that runs into a letter
    /// or digit, so "1-15abc" fails. The pattern has no end anchor, so text after the range, as in
    /// "1-15 monthly", is left unmatched.
    /// </summary>
    private static readonly Regex RecurringDayWindowPattern = new(@"^\s*(?:(?:on|every|each)\s+)?(?:the\s+)?(?<first>\d{1,3})(?:st|nd|rd|th)?\s*(?:[-–—]|to\b|through\b|thru\b|until\b)\s*(?:(?<last>\d{1,3})(?:st|nd|rd|th)?|last(?:\s+(?:business\s+)?day)?(?:\s+of(?:\s+the)?\s+month)?|end\s+of(?:\s+the)?\s+month|month[\s-]+end|eom)(?![\d\p{L}])\s*", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// The false argument means no byte-order mark is emitted. The true argument makes decoding
    /// throw on malformed bytes instead of putting U+FFFD in their place, so bad input fails loudly
    /// rather than being quietly altered.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    /// <summary>
    /// The on-disk cap for a sealed capture sits 29 bytes under
    /// DataKeyProofLimits.Default.MaxFileBytes. SealedClutterMaxBytes further down uses that limit
    /// with nothing taken off.
    /// </summary>
    private static readonly long CapturedPdfDoorFileMaxBytes = DataKeyProofLimits.Default.MaxFileBytes - 29;

    // A captured statement is stored sealed: the on-disk cap is CapturedPdfDoorFileMaxBytes and
    // the opened PDF is that less the AES-GCM envelope (version byte, nonce, tag). Both stand after
    // CapturedPdfDoorFileMaxBytes in this file, as the other files' static initializers may run first.
    private static readonly long CapturedPdfMaxStoredBytes = CapturedPdfDoorFileMaxBytes;
    private static readonly long CapturedPdfMaxBytes = CapturedPdfDoorFileMaxBytes - ZenviVia.Core.AesGcmEnvelope.Overhead;

    /// <summary>
    /// Anchored pattern for temporary capture names. It takes either "~" or any non-empty prefix
    /// ending in a dot, followed by 32 hex digits and ".tmp". "~&lt;32 hex&gt;.tmp" and
    /// "statement.pdf.&lt;32 hex&gt;.tmp" both match, while a name with 31 hex digits does not.
    /// </summary>
    private static readonly Regex CapturedPdfTempName = new(@"^(?:~|.+\.)[0-9a-f]{32}\.tmp$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Three fixed vocabularies for card perks: type, how often a perk recurs, and its state. The
    /// values are stored as written, with PascalCase and no spaces.
    /// </summary>
    public static readonly string[] CardPerkTypes = ["SignupBonus", "Credit", "Benefit"];
    public static readonly string[] CardPerkFrequencies = ["OneTime", "Monthly", "Quarterly", "Annual"];
    public static readonly string[] CardPerkStatuses = ["Active", "Used", "Posted", "Expired", "Ignored"];

    /// <summary>
    /// Membership is an exact, case-insensitive match of the whole string, so "Yes" and "OFF" are
    /// found but " yes " with spaces is not. A word in neither set, an empty string for example, is
    /// neither positive nor negative.
    /// </summary>
    private static readonly HashSet<string> AutopayNegativeWords = new(StringComparer.OrdinalIgnoreCase) { "off", "none", "false", "n", "disabled" };
    private static readonly HashSet<string> AutopayPositiveWords = new(StringComparer.OrdinalIgnoreCase) { "yes", "on", "true", "y" };

    /// <summary>
    /// The m suffix keeps 300 an exact decimal for money arithmetic. Being static readonly rather
    /// than const, the value is read at run time instead of being copied into each place that uses
    /// it.
    /// </summary>
    public static readonly decimal DefaultCashFlowReserveAmount = 300m;

    /// <summary>
    /// Every format needs a four-digit year, so "1/5/24" fits none of them. In exact parsing,
    /// "yyyy-M-d" also accepts zero-padded parts such as "2024-01-05", and "M/d/yyyy" accepts
    /// "01/05/2024". All of these put the month before the day.
    /// </summary>
    private static readonly string[] StrictFullDateFormats = ["yyyy-MM-dd", "yyyy-M-d", "M/d/yyyy", "MM/dd/yyyy", "MMM d, yyyy", "MMMM d, yyyy", "MMM d yyyy", "MMMM d yyyy"];

    /// <summary>
    /// Kept as the decimal 0.15. Taken as a share of an amount, it gives 12.00 against 80.00.
    /// </summary>
    private static readonly decimal RecurringAmountTolerance = 0.15m;

    /// <summary>
    /// Broad words that carry little identity: saving or goal terms, calendar words, company
    /// suffixes and payment-rail words. Lookups ignore case, so "LLC" and "llc" both count.
    /// </summary>
    private static readonly HashSet<string> GenericCommitmentWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "long", "term", "short", "savings", "saving", "debt", "target", "goal", "account", "fund", "funds", "extra", "payment", "payments", "paydown",
        "each", "every", "month", "paycheck", "investment", "investments", "brokerage", "retirement", "contribution", "contributions",
        "inc", "llc", "corp", "ltd", "company", "ach", "debit", "credit"
    };
    /// <summary>
    /// Overlaps GenericCommitmentWords but is not the same list. It adds "monthly" and "or", and
    /// lacks "fund", "funds", the company suffixes, "ach", "debit" and "credit", so a word such as
    /// "fund" is generic yet not a purpose suffix.
    /// </summary>
    private static readonly HashSet<string> CommitmentPurposeSuffixes = new(StringComparer.OrdinalIgnoreCase)
    {
        "long", "term", "short", "savings", "saving", "debt", "target", "goal", "account", "extra", "payment", "payments", "paydown",
        "each", "every", "month", "monthly", "paycheck", "investment", "investments", "brokerage", "retirement", "contribution", "contributions", "or"
    };
    /// <summary>
    /// Payment-channel and company-suffix words. "transfer", "online" and "electronic" appear here
    /// but not in GenericCommitmentWords, so the two sets give different answers for those words.
    /// </summary>
    private static readonly HashSet<string> CommitmentPaymentDescriptors = new(StringComparer.OrdinalIgnoreCase)
    {
        "ach", "debit", "payment", "payments", "transfer", "online", "electronic", "inc", "llc", "corp", "ltd", "company"
    };
    /// <summary>
    /// Filler and bank-statement tokens, compared without regard to case. Every entry has at least
    /// three letters, so one- and two-letter words such as "a" or "of" are not in the set.
    /// </summary>
    private static readonly HashSet<string> StopWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "from", "the", "and", "for", "with", "into", "onto", "this", "that", "des", "indn", "info", "ref", "ach", "ppd", "web", "edi", "pos", "ext",
        "trn", "tran", "deposit", "payment", "purchase", "credit", "debit", "transfer", "withdrawal", "online", "branch", "mobile", "atm", "card",
        "check", "direct", "automatic", "scheduled", "billing", "biller", "payee", "received", "sent", "thank", "you"
    };

    /// <summary>
    /// The category names use ':' to join a parent and a child, as in "Personal Income:Paycheck".
    /// The flag is true for the six income names and false for every other name. The field is
    /// neither readonly nor per-instance, so reassigning it or changing the list affects every
    /// DataService in the process.
    /// </summary>
    private static List<SeedCategory> _seedCategories =
    [
        new("Personal Income", true), new("Personal Income:Paycheck", true), new("Personal Income:Tax Refund", true),
        new("Personal Income:Other Income", true), new("Personal Income:Credit Balance Refund", true), new("Business Income", true),
        new("Groceries", false), new("Dining", false), new("Gas", false), new("Rideshare", false), new("Shopping", false), new("Pets", false),
        new("Healthcare", false), new("Fitness", false), new("Subscriptions", false), new("Telecom", false), new("Utilities", false),
        new("Insurance", false), new("Travel", false), new("Entertainment", false), new("Home", false), new("Home:Mortgage", false),
        new("Home Improvement", false), new("Transfer", false), new("Credit Card Payment", false), new("Investments", false),
        new("Charity", false), new("Finance Charge", false), new("Service Fee", false), new("Software", false),
        new("Taxes:Federal Tax", false), new("Taxes:Property Tax", false), new("Taxes:Federal Estimated Tax Payment", false),
        new(UncategorizedLabel, false)
    ];

    /// <summary>
    /// Two separate decimal floors, 100 for the flat case and 50 for the flow case. Changing one
    /// leaves the other as it is.
    /// </summary>
    private static readonly decimal ContinuityFlatFloor = 100m;
    private static readonly decimal ContinuityFlowFloor = 50m;

    /// <summary>
    /// Ten thresholds in ascending order, from 100,000 to 100,000,000. A net worth under 100,000 is
    /// below all of them, and one of 300,000 is at or above the first two only.
    /// </summary>
    public static readonly decimal[] NetWorthMilestones =
    [
        100_000m, 250_000m, 500_000m, 1_000_000m, 2_000_000m, 5_000_000m, 10_000_000m, 25_000_000m, 50_000_000m, 100_000_000m
    ];

    /// <summary>
    /// Five outflow type names, stored with spaces and title case exactly as written.
    /// </summary>
    public static readonly string[] PlannedOutflowTypes = ["Bill", "Subscription", "Periodic Big Hit", "Debt Service", "Variable Estimate"];

    /// <summary>
    /// All entries are lowercase single tokens, some with digits such as "4runner", "rav4" and
    /// "f150". A multi-word model name cannot appear here as one entry.
    /// </summary>
    public static readonly string[] VehicleWords =
    [
        "car", "truck", "vehicle", "auto", "automobile", "van", "minivan", "suv", "sedan", "pickup", "jeep",
        "transit", "sprinter", "tesla", "toyota", "honda", "ford", "chevy", "chevrolet", "subaru", "nissan",
        "tacoma", "tundra", "silverado", "4runner", "rav4", "wrangler", "prius", "camry", "f150", "yukon",
        "denali", "escalade", "tahoe", "suburban", "navigator", "expedition", "sequoia", "armada", "durango",
        "wagoneer", "bronco", "rover", "f250", "f350"
    ];

    /// <summary>
    /// Stored on a 0–100 percent scale, not as a fraction. A business-use value of 60 is at or
    /// above it, but a fraction of 0.6 would compare as far below 50.
    /// </summary>
    private static readonly decimal Section179MinimumBusinessUsePct = 50m;

    /// <summary>
    /// Finds a run of 32 hex digits anywhere in the input. Because the pattern has no anchors, a
    /// 64-digit run also matches on its first 32 digits, so this pattern alone cannot tell a
    /// 32-character id from a longer hex string.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex BusinessCorrectionRequestIdRun = new("[0-9a-f]{32}", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant | System.Text.RegularExpressions.RegexOptions.NonBacktracking);

    /// <summary>
    /// Pairs each root file name with the wording shown to the user. Eleven files map to eight
    /// nouns, because "your license", "the app lock" and "remote access sign-in" each cover two
    /// files.
    /// </summary>
    private static readonly (string File, string Noun)[] SetAsideKeptRootFileLabels =
    [
        ("license.dat", "your license"),
        ("license.json", "your license"),
        ("activation.dat", "activation"),
        ("legal-acceptance.dat", "your acceptance of the terms"),
        ("app-password.dat", "the app lock"),
        ("app-lock-throttle.dat", "the app lock"),
        ("app-preferences.json", "app preferences"),
        ("device.json", "this computer's identity"),
        ("glide-key.dat", "the Glide helper's key"),
        ("cf-access.dat", "remote access sign-in"),
        ("cf-access.json", "remote access sign-in"),
    ];
    /// <summary>
    /// Built from SetAsideKeptRootFileLabels when the type initializes, so it must stay below that
    /// field. Names compare case-insensitively, so "License.DAT" is a member.
    /// </summary>
    private static readonly HashSet<string> SetAsideKeptRootFiles = new(SetAsideKeptRootFileLabels.Select(k => k.File), StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Takes the nouns from SetAsideKeptRootFileLabels, adds "phone links" and removes exact
    /// duplicates, leaving nine labels from twelve strings. ToList runs once when the type
    /// initializes, so this list is fixed from then on.
    /// </summary>
    private static IReadOnlyList<string> SetAsideStaysInPlaceLabels { get; } =
        SetAsideKeptRootFileLabels.Select(k => k.Noun).Append("phone links").Distinct(StringComparer.Ordinal).ToList();

    /// <summary>
    /// Two root files kept in their own list, apart from SetAsideKeptRootFileLabels.
    /// </summary>
    public static readonly string[] SetAsideOwnKeyRootFiles = ["household-vault.dat", "vault-kit.dat"];

    /// <summary>
    /// The 16-byte header that starts every unencrypted SQLite database file: "SQLite format 3"
    /// followed by a zero byte. The u8 literal is a read-only span, and ToArray copies it into a
    /// new array that this field keeps.
    /// </summary>
    public static readonly byte[] PlainSqliteHeader = "SQLite format 3\0"u8.ToArray();

    /// <summary>
    /// Five names, compared case-insensitively. "tax-rules-year.txt" and CalendarUidSecretFile also
    /// appear in GatewayOwnedNamedFiles, so a name can belong to both sets at once.
    /// </summary>
    private static readonly HashSet<string> NoHouseholdDataFiles = new(StringComparer.OrdinalIgnoreCase)
    {
        "categories.csv", "tax-rules-year.txt", CalendarUidSecretFile, "schema-state.json", "schema-v1-migration.json"
    };

    /// <summary>
    /// Mixes wildcard patterns ("*.csv", "*.md", "invoice-logo.*") with one exact name,
    /// InvoiceStoreFileName, which matches only itself.
    /// </summary>
    public static readonly string[] EncryptableGlobs = ["*.csv", "*.md", InvoiceStoreFileName, "invoice-logo.*"];

    /// <summary>
    /// Eighteen exact file names, literal and constant. There is no comparer on an array, so how
    /// letter case is treated depends on the code that searches it.
    /// </summary>
    public static readonly string[] GatewayOwnedNamedFiles =
    [
        "import-layout-offer.json", "import-layout-offer-off.txt", ExpenseReceiptStoreFile, FinancialIntentFile, BusinessCorrectionPendingFile,
        AccountStatementRegistryFile, AccountSourceRestoreIncompleteMarkerFile, AccountSourceTransactionStateFile, CalendarUidSecretFile,
        "household-basics.json", LocalBudgetJournalFile, CaptureJournalFile, LocalHouseholdFile, LocalRecordJournalFile, ContinuityInboxFile,
        SavedReportsFile, SignalDismissalsFile, "tax-rules-year.txt"
    ];
    /// <summary>
    /// The ten folders include every entry of MarkerSafetyTextSubtrees and
    /// MarkerlessFinancialSubtrees, plus four attachment and capture folders. Each list is kept
    /// separately.
    /// </summary>
    public static readonly string[] GatewayOwnedSubtrees =
    [
        BusinessCorrectionHistoryFolder, "invoice-attachments", "_staging", ImportReviewPackagesDirectory, ImportReviewCommitReceiptsDirectory,
        ImportReviewRollbackIntentsDirectory, AccountSourceMutationIntentsDirectory, ReceiptAttachmentFolder, LegacyCaptureSubtree, CapturedPdfFolder
    ];

    /// <summary>
    /// Matches content types with case-sensitive ordinal comparison and knows three types.
    /// "Application/PDF" finds no entry here, but it does in
    /// ReceiptAttachmentExtensionsByContentType, which ignores case and also knows HEIC and WebP.
    /// </summary>
    public static readonly Dictionary<string, string> ExpenseReceiptExtensions = new(StringComparer.Ordinal)
    {
        ["application/pdf"] = ".pdf",
        ["image/png"] = ".png",
        ["image/jpeg"] = ".jpg"
    };

    /// <summary>
    /// A decimal, so a fractional month such as 0.5m could be stored here.
    /// </summary>
    public static readonly decimal FireDrillReviewGapMonths = 1m;
    public static readonly TimeSpan FolderSwitchDrainTimeout = TimeSpan.FromSeconds(30);
    public static readonly string[] FollowThroughStatuses = ["Active", "Completed", "Dismissed", "Disabled"];
    public static readonly string[] AssetClasses = ["Stock", "Bond", "Cash", "Real Estate", "Other"];
    /// <summary>
    /// One trillion written as a decimal literal. Decimal holds it exactly and reaches about 7.9 ×
    /// 10^28, so the value itself cannot overflow.
    /// </summary>
    public static readonly decimal MaxImportReviewAbsoluteAmount = 1_000_000_000_000M;
    /// <summary>
    /// One shared empty dictionary. Every read returns the same object, so an entry added through
    /// any reference would show up for all readers.
    /// </summary>
    public static readonly Dictionary<int, string> NoDeadDepositLinks = [];

    public static readonly string[] LocalBudgetFiles = [BudgetMonthsFile, LocalBudgetJournalFile];
    /// <summary>
    /// PhoneCapacityRecordFiles is LocalRecordFiles followed by these three names, and
    /// PhoneRecoveryCaptureNames is these three plus CaptureJournalFile. All are typed out
    /// separately.
    /// </summary>
    public static readonly string[] CaptureRecordFiles = ["notes.csv", "business-mileage.csv", "receipt-evidence.csv"];
    /// <summary>
    /// The five extensions produced here are exactly the five that OwnReceiptAttachment accepts.
    /// Adding a content type here without adding its extension to that pattern would give names the
    /// pattern rejects.
    /// </summary>
    public static readonly Dictionary<string, string> ReceiptAttachmentExtensionsByContentType = new(StringComparer.OrdinalIgnoreCase)
    {
        ["image/jpeg"] = ".jpg",
        ["image/png"] = ".png",
        ["image/heic"] = ".heic",
        ["image/webp"] = ".webp",
        ["application/pdf"] = ".pdf"
    };

    public static readonly string[] LocalMoneyStateEvidenceFiles = ["categories.csv", "transaction-splits.csv", ActionItemsFile, MoneyStateClosesFile];
    public static readonly string[] LocalRecordFiles = ["accounts.csv", "account_balances.csv", "transactions.csv"];
    public static readonly string[] LocalScheduleCReadinessFiles = ["categories.csv", "schedule-c-mapping.csv", PhoneBusinessSettingsFile, "business-mileage.csv", "business-assets.csv", "business-1099-payments.csv"];

    /// <summary>
    /// AsyncLocal gives each asynchronous call flow its own value, even though the field is static.
    /// A value set inside an awaited child method does not flow back to its caller, and a flow that
    /// never set one reads null.
    /// </summary>
    private static readonly AsyncLocal<MarkerlessSignatureMemo> RequestSignatureMemo = new();

    /// <summary>
    /// A get-only auto-property, so each read returns the same array. It holds the same six
    /// entries, in the same order, as MarkerlessFinancialSubtrees, but as a separate array.
    /// </summary>
    public static string[] MarkerSafetyTextSubtrees { get; } = [BusinessCorrectionHistoryFolder, "_staging", ImportReviewPackagesDirectory, ImportReviewCommitReceiptsDirectory, ImportReviewRollbackIntentsDirectory, AccountSourceMutationIntentsDirectory];
    public static readonly decimal MobileIncomeDropFloor = 50m;
    public static readonly decimal MoverNoiseFloor = 25m;

    /// <summary>
    /// Each entry pairs an uppercase text fragment with a category name and a confidence word of
    /// "high", "medium" or "low". The first flag is true only for Tax Refund, Paycheck and Personal
    /// Income entries. Some fragments end in a space ("UBER ", "KFC ", "AWS "), and that space is
    /// part of the text. Fragments overlap: "UBER EATS" contains "UBER ", "WHOLE FOODS MKT"
    /// contains "WHOLE FOODS", and "PIZZA HUT" contains "PIZZA", so one description can fit several
    /// entries. "Paycheck", "Tax Refund" and "Federal Tax" exist among _seedCategories only as the
    /// last segment of a path.
    /// </summary>
    private static List<PayeeHeuristic> _heuristics =
    [
        new("IRS TREAS", "Tax Refund", "high", true, false),
        new("IRS DES", "Federal Tax", "high", false, false),
        new("TAX REF", "Tax Refund", "high", true, false),
        new("TAX REFUND", "Tax Refund", "high", true, false),
        new("DEPT OF REVENUE", "Tax Refund", "medium", true, false),
        new("STATE OF ILLINOIS", "Tax Refund", "low", true, false),
        new("PAYROLL", "Paycheck", "high", true, false),
        new("DIRECT DEP", "Paycheck", "medium", true, false),
        new("DIR DEP", "Paycheck", "medium", true, false),
        new("EPAYMENT", "Credit Card Payment", "high", false, false),
        new("CC PAYMENT", "Credit Card Payment", "high", false, false),
        new("CARD PAYMENT", "Credit Card Payment", "high", false, false),
        new("CITI CARD ONLINE", "Credit Card Payment", "high", false, false),
        new("CHASE CREDIT CRD", "Credit Card Payment", "high", false, false),
        new("BANK OF AMERICA CREDIT CARD", "Credit Card Payment", "high", false, false),
        new("AMEX EPAYMENT", "Credit Card Payment", "high", false, false),
        new("DISCOVER E-PAYMENT", "Credit Card Payment", "high", false, false),
        new("CAPITAL ONE MOBILE PYMT", "Credit Card Payment", "high", false, false),
        new("APPLECARD GSBANK", "Credit Card Payment", "high", false, false),
        new("PAYMENT THANK YOU", "Credit Card Payment", "high", false, false),
        new("BAL XFR", "Credit Card Payment", "high", false, false),
        new("BALANCE TRANSFER", "Credit Card Payment", "high", false, false),
        new("SPOTIFY", "Subscriptions", "high", false, false),
        new("NETFLIX", "Subscriptions", "high", false, false),
        new("HULU", "Subscriptions", "high", false, false),
        new("DISNEY PLUS", "Subscriptions", "high", false, false),
        new("DISNEY+", "Subscriptions", "high", false, false),
        new("APPLE.COM/BILL", "Subscriptions", "high", false, false),
        new("APPLE SVCS", "Subscriptions", "high", false, false),
        new("GOOGLE *YOUTUBE", "Subscriptions", "high", false, false),
        new("AMAZON PRIME", "Subscriptions", "high", false, false),
        new("DROPBOX", "Subscriptions", "high", false, false),
        new("ADOBE", "Subscriptions", "medium", false, false),
        new("MICROSOFT 365", "Subscriptions", "high", false, false),
        new("CHATGPT", "Subscriptions", "high", false, false),
        new("OPENAI", "Subscriptions", "high", false, false),
        new("ANTHROPIC", "Subscriptions", "high", false, false),
        new("NYTIMES", "Subscriptions", "high", false, false),
        new("WSJ", "Subscriptions", "medium", false, false),
        new("TRADER JOE", "Groceries", "high", false, true),
        new("WHOLE FOODS", "Groceries", "high", false, true),
        new("KROGER", "Groceries", "high", false, true),
        new("PUBLIX", "Groceries", "high", false, true),
        new("SAFEWAY", "Groceries", "high", false, true),
        new("WEGMANS", "Groceries", "high", false, true),
        new("ALDI", "Groceries", "high", false, true),
        new("MEIJER", "Groceries", "high", false, true),
        new("HEB", "Groceries", "medium", false, true),
        new("JEWEL-OSCO", "Groceries", "high", false, true),
        new("MARIANO", "Groceries", "high", false, true),
        new("STARBUCKS", "Dining", "high", false, true),
        new("MCDONALDS", "Dining", "high", false, true),
        new("CHIPOTLE", "Dining", "high", false, true),
        new("PANERA", "Dining", "high", false, true),
        new("CHICK-FIL-A", "Dining", "high", false, true),
        new("DOORDASH", "Dining", "high", false, true),
        new("GRUBHUB", "Dining", "high", false, true),
        new("UBER EATS", "Dining", "high", false, true),
        new("PIZZA", "Dining", "medium", false, true),
        new("SHELL OIL", "Gas", "high", false, true),
        new("BP#", "Gas", "high", false, true),
        new("CHEVRON", "Gas", "high", false, true),
        new("EXXON", "Gas", "high", false, true),
        new("MOBIL ", "Gas", "high", false, true),
        new("MARATHON PETRO", "Gas", "high", false, true),
        new("CITGO", "Gas", "high", false, true),
        new("UBER ", "Rideshare", "high", false, true),
        new("LYFT", "Rideshare", "high", false, true),
        new("COSTCO WHSE", "Shopping", "high", false, true),
        new("COSTCO", "Shopping", "high", false, true),
        new("SAM'S CLUB", "Shopping", "high", false, true),
        new("SAMSCLUB", "Shopping", "high", false, true),
        new("WALMART", "Shopping", "high", false, true),
        new("TARGET", "Shopping", "high", false, true),
        new("AMAZON.COM", "Shopping", "high", false, true),
        new("AMZN MKTP", "Shopping", "high", false, true),
        new("BEST BUY", "Shopping", "high", false, true),
        new("HOME DEPOT", "Home Improvement", "high", false, true),
        new("LOWES", "Home Improvement", "high", false, true),
        new("MENARDS", "Home Improvement", "high", false, true),
        new("IKEA", "Home", "medium", false, true),
        new("COMCAST", "Utilities", "high", false, false),
        new("XFINITY", "Utilities", "high", false, false),
        new("AT&T", "Telecom", "medium", false, false),
        new("VERIZON", "Telecom", "medium", false, false),
        new("T-MOBILE", "Telecom", "high", false, false),
        new("SPECTRUM", "Utilities", "high", false, false),
        new("CONEDISON", "Utilities", "high", false, false),
        new("COMED", "Utilities", "high", false, false),
        new("INTEREST CHARGED", "Finance Charge", "high", false, true),
        new("FINANCE CHARGE", "Finance Charge", "high", false, true),
        new("FOREIGN TRANSACTION FEE", "Service Fee", "high", false, true),
        new("ANNUAL MEMBERSHIP FEE", "Service Fee", "high", false, true),
        new("OVERDRAFT FEE", "Service Fee", "high", false, true),
        new("ZELLE", "Personal Income", "low", true, false),
        new("VENMO", "Personal Income", "low", true, false),
        new("SPROUTS FARMERS", "Groceries", "high", false, true),
        new("STOP & SHOP", "Groceries", "high", false, true),
        new("GIANT FOOD", "Groceries", "high", false, true),
        new("HARRIS TEETER", "Groceries", "high", false, true),
        new("WINCO FOODS", "Groceries", "high", false, true),
        new("FOOD LION", "Groceries", "high", false, true),
        new("FRESH MARKET", "Groceries", "high", false, true),
        new("WHOLE FOODS MKT", "Groceries", "high", false, true),
        new("INSTACART", "Groceries", "high", false, true),
        new("SHIPT", "Groceries", "medium", false, true),
        new("GOPUFF", "Groceries", "medium", false, true),
        new("DUNKIN", "Dining", "high", false, true),
        new("TACO BELL", "Dining", "high", false, true),
        new("WENDYS", "Dining", "high", false, true),
        new("BURGER KING", "Dining", "high", false, true),
        new("SUBWAY ", "Dining", "high", false, true),
        new("DOMINOS", "Dining", "high", false, true),
        new("PIZZA HUT", "Dining", "high", false, true),
        new("PAPA JOHNS", "Dining", "high", false, true),
        new("OLIVE GARDEN", "Dining", "high", false, true),
        new("OUTBACK STEAK", "Dining", "high", false, true),
        new("TEXAS ROADHOUSE", "Dining", "high", false, true),
        new("CHEESECAKE FACTORY", "Dining", "high", false, true),
        new("APPLEBEES", "Dining", "high", false, true),
        new("BUFFALO WILD WINGS", "Dining", "high", false, true),
        new("CRACKER BARREL", "Dining", "high", false, true),
        new("FIVE GUYS", "Dining", "high", false, true),
        new("SHAKE SHACK", "Dining", "high", false, true),
        new("IN-N-OUT", "Dining", "high", false, true),
        new("SONIC DRIVE", "Dining", "high", false, true),
        new("ARBYS", "Dining", "high", false, true),
        new("KFC ", "Dining", "high", false, true),
        new("POPEYES", "Dining", "high", false, true),
        new("RAISING CANES", "Dining", "high", false, true),
        new("CULVERS", "Dining", "high", false, true),
        new("PORTILLOS", "Dining", "high", false, true),
        new("POSTMATES", "Dining", "high", false, true),
        new("HBO MAX", "Subscriptions", "high", false, false),
        new("MAX.COM", "Subscriptions", "medium", false, false),
        new("APPLE TV", "Subscriptions", "high", false, false),
        new("ICLOUD", "Subscriptions", "high", false, false),
        new("GOOGLE ONE", "Subscriptions", "high", false, false),
        new("GOOGLE STORAGE", "Subscriptions", "high", false, false),
        new("YOUTUBE TV", "Subscriptions", "high", false, false),
        new("YOUTUBE PREMIUM", "Subscriptions", "high", false, false),
        new("PEACOCK", "Subscriptions", "high", false, false),
        new("PARAMOUNT+", "Subscriptions", "high", false, false),
        new("PARAMOUNT PLUS", "Subscriptions", "high", false, false),
        new("DISCOVERY+", "Subscriptions", "high", false, false),
        new("ESPN+", "Subscriptions", "high", false, false),
        new("SLING TV", "Subscriptions", "high", false, false),
        new("FUBO", "Subscriptions", "high", false, false),
        new("PANDORA", "Subscriptions", "high", false, false),
        new("AUDIBLE", "Subscriptions", "high", false, false),
        new("KINDLE UNLIMITED", "Subscriptions", "high", false, false),
        new("PATREON", "Subscriptions", "high", false, false),
        new("SUBSTACK", "Subscriptions", "high", false, false),
        new("MEDIUM", "Subscriptions", "medium", false, false),
        new("WASHINGTONPOST", "Subscriptions", "high", false, false),
        new("ATHLETIC.COM", "Subscriptions", "high", false, false),
        new("ZOOM.US", "Subscriptions", "high", false, false),
        new("SLACK ", "Subscriptions", "medium", false, false),
        new("NOTION ", "Subscriptions", "medium", false, false),
        new("FIGMA", "Subscriptions", "high", false, false),
        new("CANVA", "Subscriptions", "high", false, false),
        new("GITHUB", "Subscriptions", "high", false, false),
        new("MASTERCLASS", "Subscriptions", "high", false, false),
        new("DUOLINGO", "Subscriptions", "high", false, false),
        new("BABBEL", "Subscriptions", "high", false, false),
        new("SUNOCO", "Gas", "high", false, true),
        new("SPEEDWAY", "Gas", "high", false, true),
        new("VALERO", "Gas", "high", false, true),
        new("PHILLIPS 66", "Gas", "high", false, true),
        new("ARCO", "Gas", "high", false, true),
        new("76 GAS", "Gas", "high", false, true),
        new("WAWA", "Gas", "medium", false, true),
        new("SHEETZ", "Gas", "medium", false, true),
        new("RACETRAC", "Gas", "high", false, true),
        new("QUIKTRIP", "Gas", "high", false, true),
        new("BUC-EE", "Gas", "high", false, true),
        new("PILOT TRAVEL", "Gas", "high", false, true),
        new("FLYING J", "Gas", "high", false, true),
        new("LOVES TRAVEL", "Gas", "high", false, true),
        new("CIRCLE K", "Gas", "high", false, true),
        new("THORNTONS", "Gas", "high", false, true),
        new("KWIK TRIP", "Gas", "high", false, true),
        new("MINT MOBILE", "Telecom", "high", false, false),
        new("CRICKET WIRELESS", "Telecom", "high", false, false),
        new("VISIBLE.COM", "Telecom", "high", false, false),
        new("GOOGLE FI", "Telecom", "high", false, false),
        new("BOOST MOBILE", "Telecom", "high", false, false),
        new("METRO BY T-MOBILE", "Telecom", "high", false, false),
        new("STRAIGHT TALK", "Telecom", "high", false, false),
        new("RCN ", "Utilities", "medium", false, false),
        new("ASTOUND", "Utilities", "medium", false, false),
        new("WOW! INTERNET", "Utilities", "high", false, false),
        new("FRONTIER COMM", "Utilities", "high", false, false),
        new("CENTURYLINK", "Utilities", "high", false, false),
        new("OPTIMUM", "Utilities", "medium", false, false),
        new("COX COMM", "Utilities", "high", false, false),
        new("PG&E", "Utilities", "high", false, false),
        new("DUKE ENERGY", "Utilities", "high", false, false),
        new("FPL ", "Utilities", "high", false, false),
        new("DTE ENERGY", "Utilities", "high", false, false),
        new("CENTERPOINT", "Utilities", "high", false, false),
        new("ATMOS ENERGY", "Utilities", "high", false, false),
        new("PEPCO", "Utilities", "high", false, false),
        new("PSEG", "Utilities", "high", false, false),
        new("NATIONAL GRID", "Utilities", "high", false, false),
        new("SOCAL EDISON", "Utilities", "high", false, false),
        new("SOCALGAS", "Utilities", "high", false, false),
        new("NICOR GAS", "Utilities", "high", false, false),
        new("PEOPLES GAS", "Utilities", "high", false, false),
        new("CITIZENS GAS", "Utilities", "high", false, false),
        new("CVS/PHARMACY", "Healthcare", "high", false, true),
        new("CVS PHARMACY", "Healthcare", "high", false, true),
        new("WALGREENS", "Healthcare", "high", false, true),
        new("RITE AID", "Healthcare", "high", false, true),
        new("DUANE READE", "Healthcare", "high", false, true),
        new("GOODRX", "Healthcare", "high", false, true),
        new("SOUTHWEST AIR", "Travel", "high", false, false),
        new("DELTA AIR", "Travel", "high", false, false),
        new("AMERICAN AIR", "Travel", "high", false, false),
        new("UNITED AIR", "Travel", "high", false, false),
        new("JETBLUE", "Travel", "high", false, false),
        new("ALASKA AIR", "Travel", "high", false, false),
        new("HAWAIIAN AIR", "Travel", "high", false, false),
        new("SPIRIT AIRL", "Travel", "high", false, false),
        new("FRONTIER AIR", "Travel", "high", false, false),
        new("ALLEGIANT AIR", "Travel", "high", false, false),
        new("MARRIOTT", "Travel", "high", false, false),
        new("HILTON", "Travel", "high", false, false),
        new("HYATT", "Travel", "high", false, false),
        new("IHG HOTEL", "Travel", "high", false, false),
        new("HOLIDAY INN", "Travel", "high", false, false),
        new("BEST WESTERN", "Travel", "high", false, false),
        new("WYNDHAM", "Travel", "high", false, false),
        new("CHOICE HOTELS", "Travel", "high", false, false),
        new("LA QUINTA", "Travel", "high", false, false),
        new("HAMPTON INN", "Travel", "high", false, false),
        new("VRBO", "Travel", "high", false, false),
        new("AIRBNB", "Travel", "high", false, false),
        new("HERTZ", "Travel", "high", false, false),
        new("AVIS", "Travel", "high", false, false),
        new("ENTERPRISE RENT", "Travel", "high", false, false),
        new("BUDGET RENT", "Travel", "high", false, false),
        new("ALAMO RENT", "Travel", "high", false, false),
        new("NATIONAL CAR", "Travel", "high", false, false),
        new("SIXT", "Travel", "high", false, false),
        new("TURO ", "Travel", "high", false, false),
        new("AMZN MKTPL", "Shopping", "high", false, true),
        new("WAYFAIR", "Shopping", "high", false, true),
        new("MACYS", "Shopping", "high", false, true),
        new("NORDSTROM", "Shopping", "high", false, true),
        new("KOHLS", "Shopping", "high", false, true),
        new("APPLE STORE", "Shopping", "high", false, true),
        new("APPLE.COM/US", "Shopping", "medium", false, true),
        new("ETSY", "Shopping", "high", false, true),
        new("EBAY ", "Shopping", "high", false, true),
        new("DICKS SPORTING", "Shopping", "high", false, true),
        new("REI ", "Shopping", "high", false, true),
        new("CABELA", "Shopping", "high", false, true),
        new("BASS PRO", "Shopping", "high", false, true),
        new("OLD NAVY", "Shopping", "high", false, true),
        new("GAP ", "Shopping", "medium", false, true),
        new("BANANA REPUBLIC", "Shopping", "high", false, true),
        new("J CREW", "Shopping", "high", false, true),
        new("NIKE", "Shopping", "high", false, true),
        new("ADIDAS", "Shopping", "high", false, true),
        new("LULULEMON", "Shopping", "high", false, true),
        new("UNDER ARMOUR", "Shopping", "high", false, true),
        new("PATAGONIA", "Shopping", "high", false, true),
        new("NORTH FACE", "Shopping", "high", false, true),
        new("TJ MAXX", "Shopping", "high", false, true),
        new("TJMAXX", "Shopping", "high", false, true),
        new("MARSHALLS", "Shopping", "high", false, true),
        new("ROSS STORES", "Shopping", "high", false, true),
        new("DOLLAR GENERAL", "Shopping", "high", false, true),
        new("DOLLAR TREE", "Shopping", "high", false, true),
        new("FIVE BELOW", "Shopping", "high", false, true),
        new("SEPHORA", "Shopping", "high", false, true),
        new("ULTA BEAUTY", "Shopping", "high", false, true),
        new("CHEWY.COM", "Pets", "high", false, true),
        new("PETSMART", "Pets", "high", false, true),
        new("PETCO", "Pets", "high", false, true),
        new("BARKBOX", "Pets", "high", false, true),
        new("PELOTON", "Subscriptions", "high", false, false),
        new("CALM.COM", "Subscriptions", "high", false, false),
        new("HEADSPACE", "Subscriptions", "high", false, false),
        new("STRAVA", "Subscriptions", "high", false, false),
        new("PLANET FITNESS", "Fitness", "high", false, true),
        new("EQUINOX", "Fitness", "high", false, true),
        new("LA FITNESS", "Fitness", "high", false, true),
        new("24 HOUR FITNESS", "Fitness", "high", false, true),
        new("ANYTIME FITNESS", "Fitness", "high", false, true),
        new("CLASSPASS", "Fitness", "high", false, true),
        new("ORANGETHEORY", "Fitness", "high", false, true),
        new("CROSSFIT", "Fitness", "medium", false, true),
        new("GEICO", "Insurance", "high", false, true),
        new("PROGRESSIVE", "Insurance", "high", false, true),
        new("STATE FARM", "Insurance", "high", false, true),
        new("ALLSTATE", "Insurance", "high", false, true),
        new("LIBERTY MUTUAL", "Insurance", "high", false, true),
        new("USAA INS", "Insurance", "high", false, true),
        new("FARMERS INS", "Insurance", "high", false, true),
        new("TRAVELERS INS", "Insurance", "high", false, true),
        new("NATIONWIDE INS", "Insurance", "high", false, true),
        new("VANGUARD", "Investments", "medium", false, false),
        new("FIDELITY", "Investments", "medium", false, false),
        new("CHARLES SCHWAB", "Investments", "medium", false, false),
        new("ROBINHOOD", "Investments", "medium", false, false),
        new("ETRADE", "Investments", "medium", false, false),
        new("WEBULL", "Investments", "medium", false, false),
        new("COINBASE", "Investments", "medium", false, false),
        new("KRAKEN", "Investments", "medium", false, false),
        new("GEMINI ", "Investments", "medium", false, false),
        new("STEAM PURCHASE", "Entertainment", "high", false, true),
        new("STEAMPOWERED", "Entertainment", "high", false, true),
        new("EPIC GAMES", "Entertainment", "high", false, true),
        new("PLAYSTATION", "Entertainment", "high", false, true),
        new("XBOX", "Entertainment", "high", false, true),
        new("NINTENDO", "Entertainment", "high", false, true),
        new("AMC THEATRES", "Entertainment", "high", false, true),
        new("REGAL CINEMAS", "Entertainment", "high", false, true),
        new("FANDANGO", "Entertainment", "high", false, true),
        new("MOVIE TICKETS", "Entertainment", "high", false, true),
        new("TICKETMASTER", "Entertainment", "high", false, true),
        new("STUBHUB", "Entertainment", "high", false, true),
        new("LIVE NATION", "Entertainment", "high", false, true),
        new("RED CROSS", "Charity", "high", false, true),
        new("SALVATION ARMY", "Charity", "high", false, true),
        new("AMERICAN CANCER SOC", "Charity", "high", false, true),
        new("WORLD VISION", "Charity", "high", false, true),
        new("ST JUDE", "Charity", "high", false, true),
        new("FEEDING AMERICA", "Charity", "high", false, true),
        new("GOFUNDME", "Charity", "medium", false, true),
        new("AWS ", "Software", "high", false, false),
        new("AMAZON WEB SERV", "Software", "high", false, false),
        new("GOOGLE CLOUD", "Software", "high", false, false),
        new("AZURE ", "Software", "high", false, false),
        new("DIGITALOCEAN", "Software", "high", false, false),
        new("LINODE", "Software", "high", false, false),
        new("VERCEL", "Software", "high", false, false),
        new("NETLIFY", "Software", "high", false, false),
        new("CLOUDFLARE", "Software", "high", false, false),
        new("HEROKU", "Software", "high", false, false),
        new("STRIPE", "Software", "medium", false, false)
    ];

    /// <summary>
    /// Twelve headers in display order. As a get-only auto-property, it returns the same array on
    /// every read.
    /// </summary>
    public static string[] PersonalRecurringColumns { get; } = ["Item", "Type", "Category", "Owner", "Amount", "Frequency", "Monthly Equivalent", "Day / Date", "Customer / Vendor", "Account / Source", "Status", "Notes"];
    /// <summary>
    /// Four spellings of the due-date header, with and without a space and with and without "Next".
    /// A header outside these four, such as "next_due", is not listed.
    /// </summary>
    private static readonly string[] RecurringDueAliases = ["NextDueDate", "Next Due Date", "DueDate", "Due Date"];

    /// <summary>
    /// Fourteen flat files. The set below is built from this array, so the array must stay above
    /// it.
    /// </summary>
    public static readonly string[] PersonalSqliteFlatSourceFiles =
    [
        "accounts.csv", "account_balances.csv", "categories.csv", "transactions.csv",
        "transaction-splits.csv", "transaction-overrides.csv", "loans.csv", "holdings.csv",
        "holding_lots.csv", "prices.csv", PhoneTaxContextFile, "equity-grants.csv", "equity-vests.csv", "equity-sales.csv"
    ];
    /// <summary>
    /// A case-insensitive copy of the array above, taken once when the type initializes. Later
    /// writes to elements of the array do not change the set.
    /// </summary>
    public static readonly HashSet<string> PersonalSqliteFlatSourceFileSet = new(PersonalSqliteFlatSourceFiles, StringComparer.OrdinalIgnoreCase);

    public static readonly string[] PhoneAccountantPackFiles =
        ["accounts.csv", "account_balances.csv", "transactions.csv", LocalRecordJournalFile, "categories.csv", "schedule-c-mapping.csv", PhoneBusinessSettingsFile, "business-mileage.csv", "business-assets.csv", "business-1099-payments.csv", PhoneTaxContextFile];

    /// <summary>
    /// LocalRecordFiles followed by CaptureRecordFiles, typed out again here.
    /// </summary>
    public static readonly string[] PhoneCapacityRecordFiles =
        ["accounts.csv", "account_balances.csv", "transactions.csv", "notes.csv", "business-mileage.csv", "receipt-evidence.csv"];

    /// <summary>
    /// Includes "(ignore)" for skipping a column. It offers three ways to read money: one signed
    /// amount, an inflow and outflow pair, or an amount with a direction column.
    /// </summary>
    public static readonly string[] PhoneCsvImportFieldVocabulary =
        ["(ignore)", "Date", "Payee", "Description", "Category", "Notes", "Amount (signed)", "Amount (inflow)", "Amount (outflow)", "Direction (debit/credit)", "Account"];
    /// <summary>
    /// "auto" comes first, followed by month-first and day-first layouts. They conflict when the
    /// day is 12 or less: "03/04/2024" is March 4 under "MM/dd/yyyy" but 3 April under
    /// "dd/MM/yyyy".
    /// </summary>
    public static readonly string[] PhoneCsvImportDateFormatVocabulary =
        ["auto", "MM/dd/yyyy", "M/d/yyyy", "MM/dd/yy", "yyyy-MM-dd", "dd/MM/yyyy", "d/M/yyyy", "dd/MM/yy"];

    /// <summary>
    /// Six yearly rates that add up to exactly 1.0000. Applying the k-th rate in year k to a 10,000
    /// cost gives 2,000, 3,200, 1,920, 1,152, 1,152 and 576.
    /// </summary>
    private static readonly decimal[] Macrs5HalfYear =
    [
        0.20m, 0.32m, 0.192m, 0.1152m, 0.1152m, 0.0576m
    ];
    /// <summary>
    /// Eight yearly rates that add up to exactly 1.0000. On a 10,000 cost they give 1,429 in the
    /// first year and 446 in the last.
    /// </summary>
    private static readonly decimal[] Macrs7HalfYear =
    [
        0.1429m, 0.2449m, 0.1749m, 0.1249m, 0.0893m, 0.0892m, 0.0893m, 0.0446m
    ];

    public static readonly string[] PhoneRecoveryNames = [LocalHouseholdFile, "accounts.csv", "account_balances.csv", "transactions.csv", LocalRecordJournalFile];
    public static readonly string[] PhoneRecoveryCaptureNames = ["notes.csv", "business-mileage.csv", "receipt-evidence.csv", CaptureJournalFile];
    /// <summary>
    /// Same settings as StrictUtf8, with no BOM and an exception on malformed bytes, held as a
    /// separate instance.
    /// </summary>
    private static readonly UTF8Encoding PhoneRecoveryUtf8 = new(false, true);
    private static readonly HashSet<string> RecoveryScalarOrganizerFields = new(StringComparer.OrdinalIgnoreCase)
    {
        "entitytaxtreatment", "distinctbusinessscope", "addressline1", "city", "state", "postalcode", "einhandling", "materialparticipation",
        "payments1099required", "payments1099filed", "allincomerecorded", "receivedformsreconciled", "processorgrossrecorded", "forms1099necamount", "forms1099miscamount",
        "forms1099kamount", "hasinventory", "hasemployees", "hasmultistateactivity", "atriskstatus", "mealsdeductionmethod", "mealspreparerdeductibleamount", "mealsreviewedgrossamount",
        "mealsreviewedsourcefingerprint"
    };
    private static readonly string[] PhoneRecoveryPlanningNames = ["categories.csv", BudgetMonthsFile, LocalBudgetJournalFile, PhoneBusinessSettingsFile, "schedule-c-mapping.csv", "business-assets.csv", "business-1099-payments.csv", PhoneTaxContextFile];
    public static readonly string[] PhoneTaxContextKeys = ["Household Type", "Annual Household Income", "State"];

    /// <summary>
    /// Four waits that double each time: 50, 100, 200 and 400 ms, which is 750 ms in total.
    /// </summary>
    private static readonly TimeSpan[] RecoveryConfirmRetryDelays =
        [TimeSpan.FromMilliseconds(50), TimeSpan.FromMilliseconds(100), TimeSpan.FromMilliseconds(200), TimeSpan.FromMilliseconds(400)];

    /// <summary>
    /// One shared empty map, so anything added through it would be seen by every reader.
    /// </summary>
    private static readonly Dictionary<int, decimal> EmptyRsuMap = new();

    /// <summary>
    /// Two fixed thresholds, 250,000 for joint filers and 200,000 for single filers. No tax year is
    /// attached to them, and no other filing status is covered here.
    /// </summary>
    private static readonly decimal NiitThresholdMfj = 250_000m;
    private static readonly decimal NiitThresholdSingle = 200_000m;

    private static readonly string[] RetirementPlanFixedColumns = ["Id", "Name", "CreatedAtUtc", "UpdatedAtUtc"];

    /// <summary>
    /// Pairs each organizer property name with the phrase used to describe it, seven in all, kept
    /// in the written order.
    /// </summary>
    private static readonly (string Field, string Label)[] TaxOrganizerJsonFields =
    [
        ("ContractorsJson", "contractor 1099 details"),
        ("VehiclesJson", "vehicle details"),
        ("AssetsJson", "asset depreciation details"),
        ("HomeOfficeJson", "home-office details"),
        ("CogsJson", "cost of goods sold details"),
        ("AccrualJson", "cash-to-accrual details"),
        ("ReturnHandoffJson", "return handoff details"),
    ];

    /// <summary>
    /// The full default file limit. It is not reduced the way CapturedPdfDoorFileMaxBytes is.
    /// </summary>
    private static readonly long SealedClutterMaxBytes = DataKeyProofLimits.Default.MaxFileBytes;

    /// <summary>
    /// Maps a file name, compared case-insensitively, to its date columns; column names are plain
    /// strings. Indexer initializers overwrite on a repeated key instead of throwing, so if
    /// CardPerksFileName equals another key here, the later entry replaces the earlier one without
    /// any error.
    /// </summary>
    public static readonly Dictionary<string, string[]> DemoChronologyCsvColumns = new(StringComparer.OrdinalIgnoreCase)
    {
        ["account_balances.csv"] = ["AsOfDate"], ["accounts-snapshot.csv"] = ["Statement Date"], ["accounts.csv"] = ["OpenedDate"],
        ["balance-transfers.csv"] = ["TransferDate", "PromoEndDate"], ["business-1099-payments.csv"] = ["Date"], ["business-accounts.csv"] = ["Statement Date"],
        ["business-assets.csv"] = ["AcquiredDate", "DisposedDate"], ["business-mileage.csv"] = ["Date"], ["business-monthly.csv"] = ["Month"],
        [CardPerksFileName] = ["Deadline", "Expected Post", "Posted", "Added"], ["credit-card-tracker.csv"] = ["Statement Date", "BT Promo Ends", "Payment Due Date", "Opened"], ["credit-scores.csv"] = ["Date"],
        ["equity-grants.csv"] = ["GrantDate"], ["equity-sales.csv"] = ["SaleDate"], ["equity-vests.csv"] = ["VestDate"],
        ["gap-flags.csv"] = ["FlaggedDate"], ["goals.csv"] = ["TargetDate", "CreatedAt"], ["holding_lots.csv"] = ["PurchaseDate"],
        ["holdings.csv"] = ["AsOfDate"], ["loans.csv"] = ["OriginationDate", "MaturityDate", "NextPaymentDate"], ["net_worth_history.csv"] = ["Month"],
        ["prices.csv"] = ["LastUpdated"], ["retirement-401k-history.csv"] = ["QuarterEnd"], ["snapshots.csv"] = ["SnapshotDate"],
        ["subscriptions.csv"] = ["StartDate", "PromoEndDate", "CancelByDate", "LastReviewedDate"], ["transactions.csv"] = ["Date"]
    };

    /// <summary>
    /// A subset of DemoChronologyCsvColumns: each of its twelve files carries the same single
    /// column as in that map. Files such as loans.csv or goals.csv have date columns there but no
    /// entry here.
    /// </summary>
    public static readonly Dictionary<string, string[]> DemoChronologyAnchorColumns = new(StringComparer.OrdinalIgnoreCase)
    {
        ["transactions.csv"] = ["Date"], ["account_balances.csv"] = ["AsOfDate"], ["net_worth_history.csv"] = ["Month"], ["snapshots.csv"] = ["SnapshotDate"], ["credit-scores.csv"] = ["Date"], ["holdings.csv"] = ["AsOfDate"], ["prices.csv"] = ["LastUpdated"], ["business-monthly.csv"] = ["Month"], ["business-mileage.csv"] = ["Date"], ["business-1099-payments.csv"] = ["Date"], ["equity-sales.csv"] = ["SaleDate"], ["retirement-401k-history.csv"] = ["QuarterEnd"]
    };

    public static readonly HashSet<string> DemoInvoiceDateProperties = new(["IssueDate", "DueDate", "PaidDate", "CreatedAt"], StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Collection initializers call Add, which ignores a name that is already in the set, so a
    /// repeated name leaves one entry and raises no error. The seven JSON names also appear in
    /// ExploreFurnitureFileNames; the two receipt-store names do not.
    /// </summary>
    public static readonly HashSet<string> NeverDemoFileNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ExpenseReceiptBindingFile, ExpenseReceiptStoreFile,"device.json","license.json","app-preferences.json","data-encryption.json","cf-access.json","schema-state.json", "schema-v1-migration.json"
    };

    /// <summary>
    /// Adds the .dat files, categories.csv, tax-rules-year.txt and CalendarUidSecretFile to the
    /// JSON names shared with NeverDemoFileNames. app-lock-throttle.dat, which
    /// SetAsideKeptRootFileLabels lists, is not in this set.
    /// </summary>
    public static readonly HashSet<string> ExploreFurnitureFileNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "device.json","license.json","app-preferences.json","data-encryption.json","cf-access.json","schema-state.json", "schema-v1-migration.json",
        "license.dat","activation.dat","legal-acceptance.dat","cf-access.dat","app-password.dat","data-encryption.dat","glide-key.dat",
        "categories.csv","tax-rules-year.txt", CalendarUidSecretFile
    };

    public static readonly string[] ExplorePlayResidueFileNames =
    [
        "payee-rules.csv", "payee-renames.csv", "transaction-splits.csv", ActionItemsFile, "bank_account_mappings.csv", FinancialSitesFile, "strategy-summary.md", "cash-flow-summary.md", "payee-heuristics-extra.json", SavedReportsFile, BudgetMonthsFile, MoneyStateClosesFile, MoneyStateCloseLinesFile, CashFlowSettingsFile
    ];
    /// <summary>
    /// For each of the two database names, yields the name and its "-journal", "-wal" and "-shm"
    /// companions, which are SQLite's rollback journal, write-ahead log and shared-memory files.
    /// That gives eight names in this order: all four for the business database, then all four for
    /// the personal one.
    /// </summary>
    public static readonly string[] SqliteShadowEntryNames = [.. new[] { BusinessSqliteFileName, PersonalSqliteFileName }.SelectMany(name => new[] { name, name + "-journal", name + "-wal", name + "-shm" })];

    /// <summary>
    /// Anchored only at the end, so "transactions.csv.&lt;32 hex&gt;.tmp" matches. "~&lt;32
    /// hex&gt;.tmp", which CapturedPdfTempName accepts, has no dot before the hex and does not
    /// match here.
    /// </summary>
    private static readonly Regex GatewayTempSuffix = new(@"\.[0-9a-f]{32}\.tmp$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    /// <summary>
    /// A whole name of exactly 32 hex digits followed by ".json". OwnPackageRecord uses the
    /// identical pattern.
    /// </summary>
    private static readonly Regex OwnBusinessCorrectionReceipt = new(@"^[0-9a-f]{32}\.json$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    /// <summary>
    /// Exactly one path segment, a forward slash, then 32 hex digits and an extension of 1 to 10
    /// letters or digits. A path written with backslashes has no '/' and fails, and so does a path
    /// with two folder levels.
    /// </summary>
    private static readonly Regex OwnInvoiceAttachment = new(@"^[^/]+/[0-9a-f]{32}\.[a-z0-9]{1,10}$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    /// <summary>
    /// A base of 1 to 64 letters, digits, '_' or '-', with no dots. The base ends in ".json",
    /// ".batch.json" or ".committed", so "import_01.batch.json" matches and "a.b.json" does not.
    /// </summary>
    private static readonly Regex OwnStagingFile = new(@"^[a-z0-9_-]{1,64}\.(?:json|batch\.json|committed)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    private static readonly Regex OwnPackageRecord = new(@"^[0-9a-f]{32}\.json$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    /// <summary>
    /// Only under "set-aside/": 32 hex digits, a hyphen, 16 hex digits and ".json".
    /// </summary>
    private static readonly Regex OwnSetAsidePackageRecord = new(@"^set-aside/[0-9a-f]{32}-[0-9a-f]{16}\.json$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    /// <summary>
    /// Anchored at both ends, so it needs exactly 64 hex digits, unlike the unanchored
    /// AccountSourceMutationPlanHashRun.
    /// </summary>
    private static readonly Regex OwnMutationIntent = new(@"^[0-9a-f]{64}\.json$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    /// <summary>
    /// A positive whole number with no leading zero, from 1 to 9999999999, and one of five
    /// extensions. "42.jpg" matches, while "042.jpg" and "0.png" do not.
    /// </summary>
    private static readonly Regex OwnReceiptAttachment = new(@"^[1-9][0-9]{0,9}\.(?:jpg|png|heic|webp|pdf)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    /// <summary>
    /// Either a top-level "&lt;digits&gt;-&lt;8 hex&gt;.csv" or ".json" name, optionally ending in
    /// ".tmp", or the same name under "quarantine/" with ".q" added. With IgnoreCase,
    /// "1-ABCDEF12.CSV" matches here but not LegacyCaptureFileName, which is case-sensitive.
    /// </summary>
    private static readonly Regex OwnCapture = new(@"^(?:quarantine/[0-9]+-[0-9a-f]{8}\.(?:csv|json)(?:\.tmp)?\.q|[0-9]+-[0-9a-f]{8}\.(?:csv|json)(?:\.tmp)?)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);

    /// <summary>
    /// The four endings that OwnCapture and LegacyCaptureFileName allow after the hex part, in the
    /// same spelling.
    /// </summary>
    public static readonly string[] CaptureMemberSuffixes = [".csv", ".json", ".csv.tmp", ".json.tmp"];
    public static readonly string[] RecoveryJournalFiles = [FinancialIntentFile, BusinessCorrectionPendingFile, AccountSourceRestoreIncompleteMarkerFile];
    public static readonly string[] MarkerlessFinancialSubtrees = [BusinessCorrectionHistoryFolder, "_staging", ImportReviewPackagesDirectory, ImportReviewCommitReceiptsDirectory, ImportReviewRollbackIntentsDirectory, AccountSourceMutationIntentsDirectory];
    /// <summary>
    /// RecoveryJournalFiles followed by AccountSourceTransactionStateFile, typed out again.
    /// </summary>
    public static readonly string[] RecoveryRecordFiles = [FinancialIntentFile, BusinessCorrectionPendingFile, AccountSourceRestoreIncompleteMarkerFile, AccountSourceTransactionStateFile];
    /// <summary>
    /// Written as literal folder names, each with a trailing slash. Used as path prefixes, the
    /// slash keeps a sibling such as "business-record-changes-old/x" from counting as inside
    /// "business-record-changes/".
    /// </summary>
    public static readonly string[] RecoveryRecordSubtrees = ["account-source-mutation-intents/", "import-review-commit-receipts/", "import-review-rollback-intents/", "business-record-changes/"];
    /// <summary>
    /// Case-sensitive, with no IgnoreCase, so the hex part must be lowercase. QuarantineFileName
    /// below accepts the same names with ".q" added and carries no folder prefix.
    /// </summary>
    public static readonly System.Text.RegularExpressions.Regex LegacyCaptureFileName = new(@"^[0-9]+-[0-9a-f]{8}\.(?:csv|json)(?:\.tmp)?$", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    public static readonly System.Text.RegularExpressions.Regex QuarantineFileName = new(@"^[0-9]+-[0-9a-f]{8}\.(?:csv|json)(?:\.tmp)?\.q$", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);

    /// <summary>
    /// A fixed two-second span, built once when the type initializes.
    /// </summary>
    private static readonly TimeSpan AccountSourceRecoveryExitWait = TimeSpan.FromSeconds(2);
}
