/*
 * The relative names of the data files and folders, and the CSV header lines, that the DataService
 * pieces share.
 */
namespace ZenviVia.Services;

/// <summary>
/// The names of the data files and folders the DataService pieces read and write, relative to
/// the active data folder.
/// </summary>
public partial class DataService
{
    private const string InvoiceStoreFileName = "invoices.json";
    private const string PersonalRecurringFile = "recurring.csv";
    // Key/Value rows ("Household Type", "Annual Household Income", "State", ...).
    private const string PhoneTaxContextFile = "retirement-inputs.csv";
    private const string RetirementPlansFile = "retirement-plans.csv";
    private const string FinancialIntentFile = "financial-write-intent.json";
    private const string AccountSourceRestoreIncompleteMarkerFile = "account-source-restore-incomplete.json";
    private const string ExpenseReceiptStoreFile = "expense-receipts.json";
    private const string ExpenseReceiptBindingFile = "expense-receipt-bindings.csv";
    /// <summary>
    /// A receipt's binding row carries the transaction's revision along with its id.
    /// </summary>
    private const string ExpenseReceiptBindingHeader = "ReceiptId,TransactionId,TransactionRevision";
    // equity-grants.csv, in the column order SaveEquityGrant writes.
    private const string GrantGrantsHeader = "GrantId,AccountId,Ticker,GrantType,GrantDate,TotalShares,StrikePrice,FmvAtGrant,Employer,AwardCode,Notes";
    /// <summary>
    /// Public, so code outside DataService can name the receipt attachment folder the same way.
    /// </summary>
    public const string ReceiptAttachmentFolder = "receipt-evidence";

    private const string AccountSourceBindingsFile = "account-source-bindings.csv";
    private const string AccountSourceRowProvenanceFile = "account-source-row-provenance.csv";
    private const string AccountSourceTransactionStateFile = "account-source-transaction-state.json";
    /// <summary>
    /// Names a folder of intent files, not a single file.
    /// </summary>
    private const string AccountSourceMutationIntentsDirectory = "account-source-mutation-intents";
    private const string AccountStatementRegistryFile = "account-statements.json";
    private const string OfxSourceBindingsFile = "ofx-source-bindings.csv";
    /// <summary>
    /// Four columns that tie an OFX source account and institution to one local account.
    /// </summary>
    private const string OfxSourceBindingsHeader = "BindingId,AccountId,SourceAccountKey,InstitutionKey";
    // The column order AccountSourceBindingsText and RewriteAccountSourceRowProvenance write.
    private const string AccountSourceBindingsHeader =
        "BindingId,AccountId,SourceKind,ProviderKey,InstitutionKey,ConnectionKey,SourceAccountKey,Mask," +
        "OfficialName,AccountType,FirstSeenUtc,LastSeenUtc,LastSuccessUtc,Status,SourceIdentityVersion,NormalizationVersion";
    /// <summary>
    /// One row per transaction, giving the source row identity and the binding it came through.
    /// </summary>
    private const string AccountSourceRowProvenanceHeader = "TransactionId,SourceRowIdentity,BindingId,ReviewedFingerprint";

    private const string ImportReviewPackagesDirectory = "import-review-packages";
    private const string ImportReviewCommitReceiptsDirectory = "import-review-commit-receipts";

    // High-water files: a header line, then the highest id ever used (per store for records).
    private const string AccountIdHighWaterHeader = "AccountIdHighWater";
    /// <summary>
    /// Holds one id for all transactions, while the record high-water file keeps one row per store
    /// under its Store,HighWater header.
    /// </summary>
    private const string TransactionIdHighWaterHeader = "TransactionIdHighWater";
    private const string RecordIdHighWaterHeader = "Store,HighWater";
    private const string AccountIdHighWaterFile = "account-id-high-water.csv";
    private const string TransactionIdHighWaterFile = "transaction-id-high-water.csv";
    private const string RecordIdHighWaterFile = "record-id-high-water.csv";

    private const string BusinessCorrectionPendingFile = "business-record-change.pending.json";
    private const string CalendarUidSecretFile = "calendar-uid-secret.dat";

    /// <summary>
    /// The .jsonl files hold one JSON value per line.
    /// </summary>
    private const string CaptureJournalFile = "capture-journal.jsonl";
    private const string LocalRecordJournalFile = "local-records.jsonl";
    private const string LocalBudgetJournalFile = "local-budget.jsonl";
    private const string LocalHouseholdFile = "local-household.json";

    /// <summary>
    /// Folder paths use '/' as the separator, which is the form the subtree prefix checks compare
    /// against.
    /// </summary>
    private const string CapturedPdfFolder = "imports/pdfs";
    /// <summary>
    /// Built from the staging subfolder, so the quarantine folder sits inside the legacy capture
    /// subtree named below.
    /// </summary>
    private const string ExtensionQuarantineFolder = ExtensionImportStaging.StagingSubfolder + "/quarantine";
    private const string LegacyCaptureSubtree = ExtensionImportStaging.StagingSubfolder;

    /// <summary>
    /// Moved-aside copies are limited to files the household added, as MayBeMovedAside decides.
    /// </summary>
    private const string MovedAsideCustodyFile = "moved-aside-custody.txt";
    /// <summary>
    /// The seal-as-is record starts with its header line, then names one file per line as a SHA-256
    /// and a base64 path. A migration stop that names no file of its own is reported under this
    /// name.
    /// </summary>
    private const string SealAsIsRecordFile = "sealed-as-is.txt";
    private const string DataFolderReplacementStampFile = "data-folder-replacement.stamp";
}
