/*
 * Declares the status and classification enums for OCR of PDF statements: review, authorization,
 * replay, evidence and qualification outcomes, plus money, sign, direction, date and page
 * categories. Members take implicit values from zero in order, so reordering or inserting one
 * renumbers those after it and changes any stored or cast integers.
 */
namespace ZenviVia.Services;

/// <summary>
/// Success is zero here and in every status enum in this file, so a default-initialised status
/// field reads as Success until it is assigned.
/// </summary>
internal enum PdfOcrAppliedReviewStatus
{
    Success,
    AuthorizationFailed,
    AuthorizationMismatch,
    ProjectionFailed,
    ReaderRejected,
}

internal enum PdfOcrAuthorizationReviewStatus
{
    Success,
    Unavailable,
    InvalidPdf,
    InvalidToken,
    SourceFailed,
    SnapshotMismatch,
    InvalidChoices,
}

internal enum PdfOcrAuthorizationSourceStatus
{
    Success,
    Unavailable,
    RenderFailed,
    OcrFailed,
    Failed,
}

internal enum PdfOcrCandidateSourceStatus
{
    Success,
    Unavailable,
    RenderFailed,
    OcrFailed,
    AuthorizationFailed,
    Failed,
}

internal enum PdfOcrDocumentAuthorizationStatus
{
    Success,
    OcrIncomplete,
    SnapshotMismatch,
    InvalidDocumentReview,
    InvalidPageDisposition,
    CoverageIncomplete,
    InvalidTextReview,
    InvalidCriticalValue,
}

public enum PdfOcrDocumentStatus
{
    Success,
    InvalidPageSet,
    ResourceLimitExceeded,
    PageFailed,
}

internal enum PdfOcrLedgerUnit
{
    Unknown,
    Usd,
}

/// <summary>
/// Ambiguous is zero, so default(PdfOcrMoneyHeaderDirection) is Ambiguous rather than a concrete
/// direction.
/// </summary>
internal enum PdfOcrMoneyHeaderDirection
{
    Ambiguous,
    Directional,
    Outflow,
    Inflow,
}

internal enum PdfOcrMoneySemantics
{
    Signed,
    SplitMagnitude,
}

/// <summary>
/// Unknown is the zero default, so an unset disposition is neither of the two reviewed outcomes.
/// </summary>
internal enum PdfOcrPageDisposition
{
    Unknown,
    NoTransactionActivity,
    ReviewedRegionsCoverAllTransactionActivity,
}

/// <summary>
/// None is the zero default, so an unset sign kind records no printed sign.
/// </summary>
internal enum PdfOcrPrintedSignKind
{
    None,
    Minus,
    Parentheses,
    Plus,
    DebitCode,
    CreditCode,
}

internal enum PdfOcrRegionReviewStatus
{
    Success,
    OcrIncomplete,
    SnapshotMismatch,
    InvalidRegion,
}

internal enum PdfOcrRegionTextEvidenceStatus
{
    Success,
    OcrIncomplete,
    SnapshotMismatch,
    InvalidEvidence,
}

internal enum PdfOcrReviewDecision
{
    Unknown,
    Confirmed,
    Corrected,
}

internal enum PdfOcrReviewLineRestriction
{
    None,
    MultipleDates,
    MultipleAmountLines,
}

internal enum PdfOcrReviewReplayStatus
{
    Success,
    Unavailable,
    InvalidPdf,
    InvalidToken,
    SourceFailed,
    SnapshotMismatch,
    ReplayMismatch,
}

internal enum PdfOcrReviewedLineDisposition
{
    Unknown,
    NotTransaction,
    Transaction,
}

public enum PdfOcrStatus
{
    Success,
    Unavailable,
    NoTextFound,
    TimedOut,
    ResourceLimitExceeded,
    Failed,
}

internal enum PdfOcrStrictDateStatus
{
    Success,
    Blank,
    InvalidDate,
}

internal enum PdfOcrStrictMoneyStatus
{
    Success,
    Blank,
    InvalidMoney,
    AmbiguousCriticalToken,
    DirectionNotAllowed,
}

internal enum PdfOcrTableEvidenceStatus
{
    Success,
    OcrIncomplete,
    SnapshotMismatch,
    UnsupportedDocumentShape,
    NoCandidateTable,
    CoverageIncomplete,
    InvalidEvidence,
}

internal enum PdfOcrTableQualificationStatus
{
    Success,
    PlanMismatch,
    AmbiguousCriticalToken,
    InvalidMoney,
    InvalidDate,
    CandidateRowNotMapped,
}

/// <summary>
/// Unknown is zero, so an unset direction is neither Outflow nor Inflow.
/// </summary>
internal enum PdfOcrTransactionDirection
{
    Unknown,
    Outflow,
    Inflow,
}
