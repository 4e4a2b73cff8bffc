namespace ZenviVia.Services;

/// <summary>
/// Limits, states and record prefixes the DataService pieces share.
/// </summary>
public partial class DataService
{
    // Balance-transfer promos: fewer days left than this put the card on the action queue; it is
    // also the band between 90 and 180 in BtMilestoneBands.
    private const int CardPromoAttentionDays = 120;

    // Cross-source overlap matching keeps at most this many unmarked ledger rows per incoming row.
    private const int MaxCrossSourceMatchesPerCandidate = 50;
    // The phone response limit (128 KiB), as DataService.PhoneBusinessPreparation applies to the business preparation.
    private const int PhoneTaxContextLimit = 128 * 1024;

    // Business correction receipts: business-record-changes/{32 hex}.json (BusinessCorrectionReceiptFile).
    private const string BusinessCorrectionHistoryFolder = "business-record-changes";
    // Rollback intents: import-review-rollback-intents/{packageId}.json.
    private const string ImportReviewRollbackIntentsDirectory = "import-review-rollback-intents";
    // Set-aside commit receipts live one level under "set-aside/" of the receipts folder (OwnSetAsidePackageRecord).
    private const string ImportReviewCommitReceiptsSetAsideDirectory = ImportReviewCommitReceiptsDirectory + "/set-aside";

    // import-account-reservations.csv: a reservation is written Reserved before the account row,
    // then marked Created once the account exists.
    private const string ImportAccountReservationsHeader = "OperationId,AccountId,State";
    private const string ImportAccountReservedState = "Reserved";
    private const string ImportAccountCreatedState = "Created";

    // Invoice deposit-link reasons; the Invoices page matches on "the deposit's amount changed".
    private const string DepositAmountChangedReasonPrefix = "the deposit's amount changed";

    // Names "Copy of <name> (n)" are tried up to this n.
    private const int MaxCopyNameAttempts = 999;

    // A captured statement "x.pdf" keeps its record beside it as "x.pdf.meta.json".
    private const string CapturedPdfSidecarSuffix = ".meta.json";

    // Staged extension captures: the 10 MiB content cap plus the 29-byte sealing header
    // (ExtensionImportStaging.CaptureFileCap); quarantined captures are the same files moved aside.
    private const long ExtensionCaptureMaxStoredBytes = 10 * 1024 * 1024 + 29;
    private const long ExtensionQuarantineMaxStoredBytes = ExtensionCaptureMaxStoredBytes;

    // Staged import review: at most this many source accounts per batch (the phone takes 100
    // accounts too).
    private const int MaxStagedImportSourceAccounts = 100;

    // Phone capture lists are paged 20 at a time.
    private const int LocalCapturePageSize = 20;

    // account-statements.json: the same 8 MiB ceiling as the other record files.
    private const int MaxAccountStatementRegistryUtf8Bytes = 8 * 1024 * 1024;

    // Business setting keys "EstimatedTaxPaymentYear:<txId>" hold the tax year a late Q4 payment counts for.
    private const string EstimatedTaxPaymentYearKeyPrefix = "EstimatedTaxPaymentYear:";

    // Asset vehicle class the user set to "Not a vehicle" (Business page).
    private const string DeclaredNotVehicleClass = "NotVehicle";

    // Holding-lot note tags, in the "[gpm:...]" form WithLotIdentity writes.
    private const string LotIdentityPattern = @"\[gpm:lot-identity:([^\]\s]+)\]";
    private const string BasisUnconfirmedMarker = "[gpm:basis-unconfirmed]";
    private const string AllocationUnconfirmedMarker = "[gpm:allocation-unconfirmed]";

    // Record-id high-water stores (record-id-high-water.csv), one per record file.
    private const string SubscriptionIdStore = "subscriptions";
    private const string CardPerkIdStore = "card-perks";
    private const string FollowThroughRuleIdStore = "follow-through-rules";

    // Phone transaction exports come in chunks of at most 1000 bytes, header included.
    private const int LocalTransactionCsvChunkBytes = 1000;

    // The other invoice deposit-link reason that keeps its Line 1 activity (DataService.InvoiceDepositLinking).
    private const string DepositSplitGoesOutReasonPrefix = "the deposit's split puts";

    private const string NewestAccountStaysMessage =
        "The newest account can't be removed: new account IDs count up from it. Set it aside instead, or remove another account.";
    private const string NegativeContributionMessage =
        "The annual contribution can't be negative. Enter 0 if nothing is contributed.";
    private const string AccountSourceRecoveryExitBusyMessage =
        "BrimeMex is finishing an account-source recovery in this data folder. Wait a moment and try again.";
    private const string Section179BusinessUseMessage =
        "Section 179 needs more than 50% business use in the year placed in service (IRS Pub. 946). Choose another method or correct the business-use percentage.";
    private const string SavedReportsUnreadableMessage =
        "BrimeMex could not read your saved reports, so this report was not saved and the file was left unchanged.";

    // Transaction fingerprints name the account by id ("account:12"), or "legacy:" plus the
    // account name when a row has no id.
    private const string FingerprintPrefix = "account:";

    // Seal-as-is record lines for gateway-subtree leftovers ("sealed-clutter:" then the
    // SealAsIsEntry digest and base64 path, like "moved-copy:" lines); the version line marks a
    // record set written in this form, so older sets go to the old-format pass.
    private const string SealedClutterRecordPrefix = "sealed-clutter:";
    private const string SealedClutterRecordVersion = "sealed-clutter-records-v1";
}
