/*
 * Represents the outcome of an applied OCR review. A candidate bundles a copied snapshot identity,
 * an authorization fingerprint, a frozen row list and two digests. A result wraps either that
 * candidate or a contract failure with a status. Results are built only through the three
 * factories, so success carries no failure and each failure carries no candidate.
 */
using System.Collections.ObjectModel;

namespace ZenviVia.Services;

internal sealed class PdfOcrAppliedReviewCandidate
{
    private readonly ReadOnlyCollection<PdfOcrAppliedReviewRow> _rows;

    internal PdfOcrAppliedReviewCandidate(
        PdfOcrSnapshotIdentity identity,
        string authorizationFingerprint,
        IReadOnlyList<PdfOcrAppliedReviewRow> rows,
        string reviewedRowsDigest,
        string stableRowsDigest)
    {
        // Copies the identity so the candidate does not share the caller's instance.
        Identity = identity with { };
        AuthorizationFingerprint = authorizationFingerprint;
        // ToArray takes a snapshot, so later edits to the caller's list do not change Rows.
        _rows = Array.AsReadOnly(rows.ToArray());
        ReviewedRowsDigest = reviewedRowsDigest;
        StableRowsDigest = stableRowsDigest;
    }

    internal PdfOcrSnapshotIdentity Identity { get; }
    internal string AuthorizationFingerprint { get; }
    internal IReadOnlyList<PdfOcrAppliedReviewRow> Rows => _rows;
    internal string ReviewedRowsDigest { get; }
    internal string StableRowsDigest { get; }
    /// <summary>
    /// Fixed for every candidate rather than taken from the rows.
    /// </summary>
    internal PdfMoneyContract MoneyContract => PdfMoneyContract.SplitOutflowInflow;
    internal PdfDateOrder DateOrder => PdfDateOrder.MonthFirst;
}

internal sealed class PdfOcrAppliedReviewResult
{
    private PdfOcrAppliedReviewResult(
        PdfOcrAppliedReviewStatus status,
        PdfOcrAppliedReviewCandidate? candidate,
        PdfOcrContractFailure? failure)
    {
        Status = status;
        Candidate = candidate;
        Failure = failure;
    }

    internal PdfOcrAppliedReviewStatus Status { get; }
    internal PdfOcrAppliedReviewCandidate? Candidate { get; }
    internal PdfOcrContractFailure? Failure { get; }
    /// <summary>
    /// Checks the candidate too, so callers seeing true can use Candidate without a null check.
    /// </summary>
    internal bool IsSuccess => Status == PdfOcrAppliedReviewStatus.Success && Candidate is not null;

    internal static PdfOcrAppliedReviewResult Success(PdfOcrAppliedReviewCandidate candidate)
        => new(
            PdfOcrAppliedReviewStatus.Success,
            candidate,
            null);

    internal static PdfOcrAppliedReviewResult FailureResult(
        PdfOcrAppliedReviewStatus status,
        string code,
        string message,
        int? pageNumber = null,
        int? sourceRowIndex = null,
        string? tokenText = null)
        => new(
            status,
            null,
            new(code, pageNumber, sourceRowIndex, null, tokenText, message));

    internal static PdfOcrAppliedReviewResult FromAuthorizationFailure(PdfOcrContractFailure failure)
        => new(
            PdfOcrAppliedReviewStatus.AuthorizationFailed,
            null,
            failure);
}
