/*
 * The three review steps must run in order: prepare, authorize, replay. Each step renders and
 * recognizes the PDF bytes afresh, so no page text is kept between calls. Prepare seals only the
 * snapshot identity. Authorize checks the new reading against that identity, turns the chosen
 * lines into rows, and issues a grant (identity and choices) and a replay token (identity and
 * reviewed-rows digest). Replay needs both tokens and rebuilds the rows from the grant's choices.
 * It succeeds only when their digest equals the one sealed at authorize time. Each token type has
 * its own protector purpose.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;

namespace ZenviVia.Services;

/// <summary>
/// The scanned-PDF review. The renderer worker draws each page and Tesseract reads it; the person
/// then picks the recognized lines that are transactions, and their dates and amounts are read
/// strictly into rows. Nothing posted back is trusted: authorizing, exporting and importing each
/// read the current bytes again, and the tokens only say which snapshot and which lines were
/// reviewed, so a changed file or a different reading is refused.
/// </summary>
public sealed class PdfOcrReviewReplayService
{
    /// <summary>
    /// Separate purposes mean a token from one step cannot be passed as another step's token.
    /// </summary>
    private readonly IDataProtector _authorizationProtector;
    private readonly IDataProtector _grantProtector;
    private readonly IDataProtector _replayProtector;
    private readonly PdfRendererWorkerClient _renderer;
    private readonly PdfOcrAssetPaths _tesseract;

    /// <summary>
    /// Uses a default renderer client and whatever Tesseract installation Locate finds.
    /// </summary>
    public PdfOcrReviewReplayService(IDataProtectionProvider protectionProvider)
        : this(protectionProvider, new PdfRendererWorkerClient(), PdfOcrTesseract.Locate())
    {
    }

    internal PdfOcrReviewReplayService(IDataProtectionProvider protectionProvider, PdfRendererWorkerClient renderer, PdfOcrAssetPaths tesseract)
    {
        _authorizationProtector = protectionProvider.CreateProtector("ZenviVia.PdfOcrReview.Authorization");
        _grantProtector = protectionProvider.CreateProtector("ZenviVia.PdfOcrReview.Grant");
        _replayProtector = protectionProvider.CreateProtector("ZenviVia.PdfOcrReview.Replay");
        _renderer = renderer;
        _tesseract = tesseract;
    }

    /// <summary>True where the renderer worker sits beside the app and Tesseract with its English data is installed.</summary>
    public bool IsAvailable => _tesseract.Available && _renderer.Assets.Available;

    private const string UnavailableMessage = "Scanned-PDF review needs the PDF renderer and Tesseract text recognition, and one of them is missing on this computer.";

    /// <summary>
    /// Choices are stored already de-duplicated and ordinally sorted, as AuthorizeAsync normalizes
    /// them.
    /// </summary>
    private sealed record GrantPayload(PdfOcrSnapshotIdentity Identity, string[] Choices);

    private sealed record ReplayPayload(PdfOcrSnapshotIdentity Identity, string ReviewedRowsDigest);

    /// <summary>
    /// A null Identity marks a failed reading; Status and Message then say why and Pages is empty.
    /// </summary>
    private sealed record RecognizedSnapshot(
        PdfOcrAuthorizationSourceStatus Status,
        PdfOcrSnapshotIdentity? Identity,
        IReadOnlyList<PdfOcrReviewedRegionTextEvidence> Pages,
        string Message);

    /// <summary>Reads the scan and offers every recognized line for review; no row exists yet.</summary>
    internal async Task<PdfOcrAuthorizationReviewOutcome<PdfOcrAuthorizationReviewPresentation>> PrepareAuthorizationAsync(
        byte[] pdf, CancellationToken cancellationToken)
    {
        if (!IsAvailable) return new(PdfOcrAuthorizationReviewStatus.Unavailable, null, UnavailableMessage);
        if (pdf.Length == 0) return new(PdfOcrAuthorizationReviewStatus.InvalidPdf, null, "The PDF is empty.");
        var snapshot = await RecognizeAsync(pdf, cancellationToken).ConfigureAwait(false);
        // Failures from the reading keep its message and become Unavailable or SourceFailed.
        if (snapshot.Identity is null)
            return new(SourceStatus(snapshot.Status), null, snapshot.Message);
        var lines = snapshot.Pages.SelectMany(page => page.Lines)
            .Select(line => new PdfOcrAuthorizationLine(Choice(line), line.PageNumber, line.Text))
            .ToList();
        // Only the identity is sealed, not the lines, so authorizing must read the scan again to
        // get them.
        var token = _authorizationProtector.Protect(JsonSerializer.Serialize(snapshot.Identity));
        return new(PdfOcrAuthorizationReviewStatus.Success, new PdfOcrAuthorizationReviewPresentation(token, lines), "");
    }

    /// <summary>
    /// Reads the scan again and, when it reproduces the snapshot the person reviewed, turns the
    /// lines they chose into rows. The grant keeps the choices; the replay token keeps the rows' digest.
    /// </summary>
    internal async Task<PdfOcrAuthorizationReviewOutcome<PdfOcrReviewPresentation>> AuthorizeAsync(
        byte[] pdf, string? authorizationToken, string[]? choices, CancellationToken cancellationToken)
    {
        if (!IsAvailable) return new(PdfOcrAuthorizationReviewStatus.Unavailable, null, UnavailableMessage);
        if (!TryUnprotect<PdfOcrSnapshotIdentity>(_authorizationProtector, authorizationToken, out var identity))
            return new(PdfOcrAuthorizationReviewStatus.InvalidToken, null, "The scanned-PDF authorization is missing or invalid. Start a fresh scanned-PDF review.");
        // The byte hash is compared before the costly re-render, so a changed file fails fast.
        if (!string.Equals(identity.PdfSha256, PdfSha256(pdf), StringComparison.Ordinal))
            return new(PdfOcrAuthorizationReviewStatus.SnapshotMismatch, null, "This PDF changed since its lines were reviewed. Start a fresh scanned-PDF review.");
        // Blanks are dropped, duplicates removed and the rest sorted ordinally, so form order does
        // not matter: ["2:5"," ","1:3","2:5"] becomes ["1:3","2:5"].
        var chosen = (choices ?? []).Where(choice => !string.IsNullOrWhiteSpace(choice)).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray();
        if (chosen.Length == 0)
            return new(PdfOcrAuthorizationReviewStatus.InvalidChoices, null, "Choose the recognized lines that are transactions, then continue.");
        var snapshot = await RecognizeAsync(pdf, cancellationToken).ConfigureAwait(false);
        if (snapshot.Identity is null)
            return new(SourceStatus(snapshot.Status), null, snapshot.Message);
        // Record equality compares the byte hash, page count and text digest, so the same bytes
        // read into different text are refused.
        if (snapshot.Identity != identity)
            return new(PdfOcrAuthorizationReviewStatus.SnapshotMismatch, null, "The scan read differently this time than the lines you reviewed. Start a fresh scanned-PDF review.");
        var review = Apply(identity, snapshot.Pages, chosen);
        if (!review.IsSuccess)
            return new(PdfOcrAuthorizationReviewStatus.InvalidChoices, null, review.Failure?.Message ?? "Those lines could not be read as transactions.");
        var candidate = review.Candidate!;
        // The grant keeps the normalized choices so replay can rebuild the same rows from them.
        var grant = _grantProtector.Protect(JsonSerializer.Serialize(new GrantPayload(identity, chosen)));
        var replay = _replayProtector.Protect(JsonSerializer.Serialize(new ReplayPayload(identity, candidate.ReviewedRowsDigest)));
        return new(PdfOcrAuthorizationReviewStatus.Success, new PdfOcrReviewPresentation(replay, grant, candidate.Rows), "");
    }

    /// <summary>Reads the scan again and rebuilds the reviewed rows; they must match the reviewed digest exactly.</summary>
    internal async Task<PdfOcrReviewReplayOutcome> ReplayAsync(
        byte[] pdf, string? replayToken, string? authorizationGrantToken, CancellationToken cancellationToken)
    {
        if (!IsAvailable) return new(PdfOcrReviewReplayStatus.Unavailable, null, null, UnavailableMessage);
        if (pdf.Length == 0) return new(PdfOcrReviewReplayStatus.InvalidPdf, null, null, "The PDF is empty.");
        // Both tokens must open; either one failing refuses the replay.
        if (!TryUnprotect<GrantPayload>(_grantProtector, authorizationGrantToken, out var grant)
            || !TryUnprotect<ReplayPayload>(_replayProtector, replayToken, out var replay))
            return new(PdfOcrReviewReplayStatus.InvalidToken, null, null, "The scanned-PDF review is missing or invalid. Review the statement again.");
        // Matching identities tie the grant and replay token to the same authorization, and the
        // byte hash ties them to this file.
        if (grant.Identity != replay.Identity || !string.Equals(grant.Identity.PdfSha256, PdfSha256(pdf), StringComparison.Ordinal))
            return new(PdfOcrReviewReplayStatus.SnapshotMismatch, null, null, "This PDF changed since its rows were reviewed. Review it again.");
        var snapshot = await RecognizeAsync(pdf, cancellationToken).ConfigureAwait(false);
        if (snapshot.Identity is null)
            return new(snapshot.Status == PdfOcrAuthorizationSourceStatus.Unavailable ? PdfOcrReviewReplayStatus.Unavailable : PdfOcrReviewReplayStatus.SourceFailed, null, null, snapshot.Message);
        // Choices are applied only when the new reading has the granted identity; otherwise review
        // stays null and the replay is a mismatch.
        var review = snapshot.Identity == grant.Identity ? Apply(grant.Identity, snapshot.Pages, grant.Choices) : null;
        // The digest covers each row's position, page, fingerprint, date, description and signed
        // amount, so any change in these refuses the replay.
        if (review?.Candidate is not { } candidate || !string.Equals(candidate.ReviewedRowsDigest, replay.ReviewedRowsDigest, StringComparison.Ordinal))
            return new(PdfOcrReviewReplayStatus.ReplayMismatch, null, null, "The scan read differently this time than the rows you reviewed. Review the statement again.");
        // The incoming tokens are handed back unchanged; both are non-null because they
        // unprotected above.
        return new(PdfOcrReviewReplayStatus.Success, new PdfOcrReviewExecution(candidate),
            new PdfOcrReviewPresentation(replayToken!, authorizationGrantToken!, candidate.Rows), "");
    }

    /// <summary>Renders every page in the worker and recognizes each; a scan with no text at all is refused.</summary>
    private async Task<RecognizedSnapshot> RecognizeAsync(byte[] pdf, CancellationToken cancellationToken)
    {
        // Any render status other than Success stops the reading; only Unavailable keeps its own
        // status.
        var rendered = await _renderer.RenderAsync(pdf, cancellationToken).ConfigureAwait(false);
        if (rendered.Status != PdfPageRasterizationStatus.Success)
            return new(rendered.Status == PdfPageRasterizationStatus.Unavailable ? PdfOcrAuthorizationSourceStatus.Unavailable : PdfOcrAuthorizationSourceStatus.RenderFailed,
                null, [], rendered.Message);
        var pages = new List<PdfOcrReviewedRegionTextEvidence>();
        foreach (var page in rendered.Pages)
        {
            // Pages are recognized one after another. NoTextFound is accepted and leaves that page
            // with zero lines.
            var read = await PdfOcrTesseract.ReadPageAsync(_tesseract, page, cancellationToken).ConfigureAwait(false);
            if (read.Status is not (PdfOcrStatus.Success or PdfOcrStatus.NoTextFound))
                return new(read.Status == PdfOcrStatus.Unavailable ? PdfOcrAuthorizationSourceStatus.Unavailable : PdfOcrAuthorizationSourceStatus.OcrFailed,
                    null, [], read.Message);
            // A page's digest is the SHA-256 of its lines' text joined by newlines.
            pages.Add(new(page.PageNumber, Sha256(string.Join('\n', read.Lines.Select(line => line.Text))), read.Lines));
        }
        // This also refuses a rendering with no pages, since All is true for an empty list.
        if (pages.All(page => page.Lines.Count == 0))
            return new(PdfOcrAuthorizationSourceStatus.OcrFailed, null, [],
                "No text was recognized on this scanned statement, so nothing can be reviewed. Check that the scan is upright and legible, or enter its rows by hand.");
        // The text digest hashes the page digests joined by newlines, so reordered or changed
        // pages change it.
        var identity = new PdfOcrSnapshotIdentity(PdfSha256(pdf), pages.Count, Sha256(string.Join('\n', pages.Select(page => page.TextSha256))));
        return new(PdfOcrAuthorizationSourceStatus.Success, identity, pages, "");
    }

    /// <summary>
    /// Each chosen line must read as a date first, an amount last and a description between; the
    /// first line that does not refuses the whole review and says which line and token failed.
    /// </summary>
    private static PdfOcrAppliedReviewResult Apply(
        PdfOcrSnapshotIdentity identity, IReadOnlyList<PdfOcrReviewedRegionTextEvidence> pages, string[] choices)
    {
        var known = pages.SelectMany(page => page.Lines).Select(Choice).ToHashSet(StringComparer.Ordinal);
        // The first choice that names no recognized line refuses the whole review.
        if (choices.FirstOrDefault(choice => !known.Contains(choice)) is { } unknown)
            return PdfOcrAppliedReviewResult.FailureResult(PdfOcrAppliedReviewStatus.AuthorizationMismatch, "unknown-line",
                $"'{unknown}' is not one of the recognized lines. Review the statement again.");
        var requests = new List<PdfOcrPageAuthorizationRequest>();
        // The ordinal runs across all pages in page and line order.
        var ordinal = 0;
        foreach (var page in pages)
        {
            var lines = new List<PdfOcrReviewedLineAuthorizationRequest>();
            // Lines are taken in page order, whatever order the choices arrive in.
            foreach (var line in page.Lines.Where(line => choices.Contains(Choice(line), StringComparer.Ordinal)))
            {
                // A line is split on spaces. For "03/14 COFFEE SHOP -4.50", tokens[0] is "03/14",
                // the description is "COFFEE SHOP" and tokens[^1] is "-4.50".
                var tokens = line.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                var date = PdfOcrValueParser.ParseDate(tokens[0]);
                // A one-token line has no amount token.
                var money = PdfOcrValueParser.ParseMoney(tokens.Length > 1 ? tokens[^1] : null);
                if (tokens.Length < 3 || !date.IsSuccess || !money.IsSuccess)
                {
                    // The reason reported follows this precedence: too few tokens, then the date
                    // token, then the amount token.
                    var (token, reason) = tokens.Length < 3 ? (line.Text, "needs a date, a description and an amount")
                        : !date.IsSuccess ? (tokens[0], date.Error) : (tokens[^1], money.Error);
                    return PdfOcrAppliedReviewResult.FailureResult(PdfOcrAppliedReviewStatus.ReaderRejected, "unreadable-line",
                        $"Page {page.PageNumber}, line \"{line.Text}\": {reason}", page.PageNumber, line.LineIndex, token);
                }
                // Only the first value read from the amount token is used.
                var value = money.Values[0];
                // The fingerprint hashes the whole line text, so any change in the recognized text
                // gives a different fingerprint.
                var fingerprint = Sha256(line.Text);
                var direction = value.IsPrintedMinus ? PdfOcrTransactionDirection.Outflow : PdfOcrTransactionDirection.Inflow;
                lines.Add(new(line.LineIndex, ordinal++, fingerprint, PdfOcrReviewedLineDisposition.Transaction,
                    PdfOcrReviewDecision.Confirmed, string.Join(' ', tokens[1..^1]), date.Value, value.Magnitude, direction,
                    new([fingerprint], PdfOcrReviewDecision.Confirmed, tokens[0]),
                    new([fingerprint], PdfOcrReviewDecision.Confirmed, value.TokenText),
                    new([fingerprint], PdfOcrReviewDecision.Confirmed, direction.ToString())));
            }
            // A page with no chosen lines is still listed, marked as having no transaction
            // activity.
            requests.Add(new(page.PageNumber,
                lines.Count > 0 ? PdfOcrPageDisposition.ReviewedRegionsCoverAllTransactionActivity : PdfOcrPageDisposition.NoTransactionActivity,
                [new(page, lines)]));
        }
        // SourceRowIndex counts rows continuously across pages, starting at 0.
        var rows = requests
            .SelectMany(request => request.Regions.SelectMany(region => region.Lines.Select(line => (request.PageNumber, Line: line))))
            .Select((entry, index) => new PdfOcrAppliedReviewRow(index, entry.PageNumber, entry.Line.LineIndex, entry.Line.LineFingerprint,
                entry.Line.Date!.Value, entry.Line.Text!, entry.Line.AmountMagnitude!.Value, entry.Line.Direction, entry.Line.AmountField.Text!))
            .ToList();
        // The stable digest uses only position and fingerprint.
        var stable = Sha256(string.Join('\n', rows.Select(row => string.Join('|', row.PageNumber, row.LineIndex, row.LineFingerprint))));
        // The reviewed digest also holds the date, description and signed amount, which is what
        // replay must reproduce.
        var reviewed = Sha256(string.Join('\n', rows.Select(row => string.Join('|', row.SourceRowIndex, row.PageNumber, row.LineFingerprint,
            row.Date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), row.Description,
            row.SignedAsPrinted.ToString(System.Globalization.CultureInfo.InvariantCulture)))));
        // The choices digest uses the choices in the order given, which callers pass sorted.
        return PdfOcrAppliedReviewResult.Success(new PdfOcrAppliedReviewCandidate(identity, Sha256(string.Join('\n', choices)), rows, reviewed, stable));
    }

    private static PdfOcrAuthorizationReviewStatus SourceStatus(PdfOcrAuthorizationSourceStatus status)
        => status == PdfOcrAuthorizationSourceStatus.Unavailable ? PdfOcrAuthorizationReviewStatus.Unavailable : PdfOcrAuthorizationReviewStatus.SourceFailed;

    private static string Choice(PdfOcrLine line) => $"{line.PageNumber}:{line.LineIndex}";

    /// <summary>
    /// Lowercased so ordinal comparisons with the lowercase hashes in tokens succeed.
    /// </summary>
    private static string PdfSha256(byte[] pdf) => DataService.CapturedPdfHash(pdf).ToLowerInvariant();

    /// <summary>
    /// Lowercase hex of the UTF-8 text's SHA-256. Other services also use it for ledger bindings
    /// and OCR source-row identities.
    /// </summary>
    internal static string Sha256(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

    /// <summary>
    /// Returns false, without throwing, for a blank token, a token from another purpose, tampered
    /// data, or JSON that does not deserialize to T.
    /// </summary>
    private static bool TryUnprotect<T>(IDataProtector protector, string? token, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out T? value)
        where T : class
    {
        value = null;
        if (string.IsNullOrWhiteSpace(token)) return false;
        try
        {
            value = JsonSerializer.Deserialize<T>(protector.Unprotect(token));
            return value is not null;
        }
        catch (Exception exception) when (exception is CryptographicException or JsonException or FormatException)
        {
            return false;
        }
    }
}
