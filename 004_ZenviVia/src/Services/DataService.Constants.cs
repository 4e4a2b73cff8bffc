namespace ZenviVia.Services;

/// <summary>
/// Limits, states and record prefixes the DataService pieces share.
/// </summary>
public partial class DataService
{
    // Balance-transfer promos: fewer days left than this put the card on the action queue; it is
    // also the band between 90 and 180 in BtMilestoneBands. Short text fields share the same cap.
    private const int CardPromoAttentionDays = 120;

    // Listed property must be used over 50% for business (Section 179 and the vehicle rules test
    // "at or below" this); recurring-charge detection keeps this many of the largest.
    private const int MaxCrossSourceMatchesPerCandidate = 50;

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
}
