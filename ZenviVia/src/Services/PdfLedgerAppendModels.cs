/*
 * Records describing the result of appending parsed PDF rows to a ledger. The result is a review
 * that previews staged counts and candidate rows overlapping existing entries, a failure message,
 * or a committed count.
 */
namespace ZenviVia.Services;

/// <summary>
/// Preview summary for one reviewable PDF ledger append. Existing ledger rows remain
/// the historical evidence; this contract only explains the staged candidate.
/// </summary>
internal sealed record PdfLedgerExistingMatch(
    DateTime Date,
    string Payee,
    decimal Amount,
    string Source,
    string? SourceFile = null,
    DateTime? CapturedAt = null);

/// <summary>
/// Pairs one candidate row with the existing ledger rows it may duplicate.
/// </summary>
internal sealed record PdfLedgerPossibleOverlap(
    string DecisionKey,
    DateTime Date,
    string Payee,
    decimal Amount,
    IReadOnlyList<PdfLedgerExistingMatch> ExistingMatches);

internal sealed record PdfLedgerAppendReviewPresentation(
    PdfLedgerAppendDirection Direction,
    string ReviewToken,
    int WouldAdd,
    int WouldSkipDuplicate,
    IReadOnlyList<PdfLedgerPossibleOverlap> PossibleOverlaps);

/// <summary>
/// Only Committed sets IsCommitted true, and only Review supplies a Presentation.
/// </summary>
internal sealed record PdfLedgerAppendOutcome(
    bool IsCommitted,
    int Added,
    int Skipped,
    string UserMessage,
    PdfLedgerAppendReviewPresentation? Presentation)
{
    /// <summary>
    /// Added and Skipped stay zero here, because the preview counts live in the presentation's
    /// WouldAdd and WouldSkipDuplicate.
    /// </summary>
    internal static PdfLedgerAppendOutcome Review(
        string message,
        PdfLedgerAppendReviewPresentation presentation)
        => new(false, 0, 0, message, presentation);

    internal static PdfLedgerAppendOutcome Failure(string message)
        => new(false, 0, 0, message, null);

    /// <summary>
    /// A commit carries an empty message, leaving the caller to build any user-facing text.
    /// </summary>
    internal static PdfLedgerAppendOutcome Committed(int added, int skipped)
        => new(true, added, skipped, string.Empty, null);
}
