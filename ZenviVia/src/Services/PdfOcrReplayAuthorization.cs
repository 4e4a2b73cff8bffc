using System;
using System.Collections.Generic;

namespace ZenviVia.Services;

/// <summary>
/// Source word fingerprints paired with a user review decision and the
/// reviewed text, if any.
/// </summary>
internal sealed record PdfOcrCriticalFieldReview(
    IReadOnlyList<string> SourceWordFingerprints,
    PdfOcrReviewDecision Decision,
    string? Text);

/// <summary>
/// A reviewed parse-line row accompanied by its critical-field reviews.
/// </summary>
/// <remarks>
/// The date, amount, and direction fields reuse the same
/// <see cref="PdfOcrCriticalFieldReview"/> shape.
/// </remarks>
internal sealed record PdfOcrReviewedLineAuthorizationRequest(
    int LineIndex,
    int VisualRowOrdinal,
    string LineFingerprint,
    PdfOcrReviewedLineDisposition Disposition,
    PdfOcrReviewDecision TextDecision,
    string? Text,
    DateOnly? Date,
    decimal? AmountMagnitude,
    PdfOcrTransactionDirection Direction,
    PdfOcrCriticalFieldReview DateField,
    PdfOcrCriticalFieldReview AmountField,
    PdfOcrCriticalFieldReview DirectionField);

/// <summary>
/// Reviewed line authorizations grouped with the reviewed region text evidence.
/// </summary>
internal sealed record PdfOcrReviewedRegionAuthorizationRequest(
    PdfOcrReviewedRegionTextEvidence Evidence,
    IReadOnlyList<PdfOcrReviewedLineAuthorizationRequest> Lines);

/// <summary>
/// Reviewed region groups for one page, together with the page's disposition.
/// </summary>
internal sealed record PdfOcrPageAuthorizationRequest(
    int PageNumber,
    PdfOcrPageDisposition Disposition,
    IReadOnlyList<PdfOcrReviewedRegionAuthorizationRequest> Regions);

/// <summary>
/// Statement-period start and end dates with a separate user decision.
/// </summary>
internal sealed record PdfOcrStatementPeriodReview(
    DateOnly Start,
    DateOnly End,
    PdfOcrReviewDecision Decision);
