namespace ZenviVia.Services;

/// <summary>
/// The snapshot one scanned-PDF review stands on: the PDF's bytes (lowercase SHA-256), its page
/// count, and the digest of the text recognized on every page. A replay must reproduce all three.
/// </summary>
internal sealed record PdfOcrSnapshotIdentity(string PdfSha256, int PageCount, string RecognizedTextSha256);

/// <summary>Why a reviewed OCR line could not become a row, named by page, row and the token at fault.</summary>
internal sealed record PdfOcrContractFailure(
    string Code,
    int? PageNumber,
    int? SourceRowIndex,
    string? LineFingerprint,
    string? TokenText,
    string Message);

/// <summary>One approved row of a scanned statement, with its amount as printed.</summary>
internal sealed record PdfOcrAppliedReviewRow(
    int SourceRowIndex,
    int PageNumber,
    int LineIndex,
    string LineFingerprint,
    DateOnly Date,
    string Description,
    decimal AmountMagnitude,
    PdfOcrTransactionDirection Direction,
    string AmountText)
{
    /// <summary>A printed minus (or parentheses, or DR) is money out; anything else is money in.</summary>
    internal decimal SignedAsPrinted => Direction == PdfOcrTransactionDirection.Outflow ? -AmountMagnitude : AmountMagnitude;
}

/// <summary>The lines recognized on one page and the SHA-256 of their text.</summary>
internal sealed record PdfOcrReviewedRegionTextEvidence(int PageNumber, string TextSha256, IReadOnlyList<PdfOcrLine> Lines);

/// <summary>One recognized line offered for the person's review; Choice names it in the form.</summary>
internal sealed record PdfOcrAuthorizationLine(string Choice, int PageNumber, string Text);

/// <summary>What the person reviews before any row exists: every recognized line, and the token that binds them to the snapshot.</summary>
internal sealed record PdfOcrAuthorizationReviewPresentation(string AuthorizationToken, IReadOnlyList<PdfOcrAuthorizationLine> Lines);

/// <summary>The rows the reviewed lines produced, and the tokens that let export and import replay them.</summary>
internal sealed record PdfOcrReviewPresentation(string ReplayToken, string AuthorizationGrantToken, IReadOnlyList<PdfOcrAppliedReviewRow> Rows);

internal sealed record PdfOcrAuthorizationReviewOutcome<TPresentation>(
    PdfOcrAuthorizationReviewStatus Status,
    TPresentation? Presentation,
    string UserMessage)
    where TPresentation : class
{
    internal bool IsSuccess => Status == PdfOcrAuthorizationReviewStatus.Success && Presentation is not null;
}

internal sealed record PdfOcrReviewReplayOutcome(
    PdfOcrReviewReplayStatus Status,
    PdfOcrReviewExecution? Execution,
    PdfOcrReviewPresentation? Presentation,
    string UserMessage)
{
    internal bool IsSuccess => Status == PdfOcrReviewReplayStatus.Success && Execution is not null;
}

/// <summary>
/// A replayed review's rows, turned into an export or ledger rows. Selections are positions into
/// the reviewed rows; a position outside them refuses the whole selection.
/// </summary>
internal sealed class PdfOcrReviewExecution
{
    private readonly PdfOcrAppliedReviewCandidate _candidate;

    internal PdfOcrReviewExecution(PdfOcrAppliedReviewCandidate candidate) => _candidate = candidate;

    internal bool TryCreateExportResult(int[]? include, out StatementTransactionResult selected, out string error)
    {
        selected = new StatementTransactionResult();
        if (!TrySelect(include, out var rows, out error)) return false;
        selected.Supported = true;
        selected.Bank = "Scanned statement (OCR)";
        selected.AppliedMoneyContract = _candidate.MoneyContract;
        selected.AppliedDateOrder = _candidate.DateOrder;
        selected.Transactions = rows.Select(row => new StatementTransaction
        {
            Date = row.Date.ToDateTime(TimeOnly.MinValue),
            Description = row.Description,
            Amount = row.SignedAsPrinted,
            RawAmountText = row.AmountText,
        }).ToList();
        return true;
    }

    internal int CountPrintedMinusRows(int[]? include)
        => TrySelect(include, out var rows, out _) ? rows.Count(row => row.Direction == PdfOcrTransactionDirection.Outflow) : 0;

    /// <summary>
    /// Each row carries a v2 OCR source-row identity (this PDF's hash and the hash of its page,
    /// line and text), so a later import of the same scan meets its earlier rows.
    /// </summary>
    internal bool TryCreateLedgerTransactions(
        int[]? include, Account account, string fileName,
        out List<LedgerTransaction> rows, out string error, bool invertPrintedSigns = false)
    {
        rows = [];
        if (!TrySelect(include, out var selected, out error)) return false;
        rows = selected.Select(row => new LedgerTransaction
        {
            Date = row.Date.ToDateTime(TimeOnly.MinValue),
            AccountId = account.AccountId,
            AccountName = account.AccountName,
            Amount = invertPrintedSigns ? -row.SignedAsPrinted : row.SignedAsPrinted,
            Description = row.Description,
            Payee = row.Description,
            Source = "PDF",
            Notes = "Imported from " + fileName + " (verified OCR)",
            SourceRowIdentity = "pdf-ocr-v2:" + _candidate.Identity.PdfSha256 + ":"
                + PdfOcrReviewReplayService.Sha256(string.Join('|', row.PageNumber, row.LineIndex, row.LineFingerprint)),
        }).ToList();
        return true;
    }

    private bool TrySelect(int[]? include, out List<PdfOcrAppliedReviewRow> rows, out string error)
    {
        var positions = (include ?? []).Distinct().Order().ToArray();
        rows = [];
        error = "";
        if (positions.Length == 0)
        {
            error = "No verified OCR rows were selected. Tick the rows you want, then try again.";
            return false;
        }
        if (positions.Any(position => position < 0 || position >= _candidate.Rows.Count))
        {
            error = "A selected row is not one of the verified OCR rows. Review the statement again.";
            return false;
        }
        rows = positions.Select(position => _candidate.Rows[position]).ToList();
        return true;
    }
}
