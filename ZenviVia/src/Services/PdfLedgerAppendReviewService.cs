/*
 * Each call previews the rows, lists the ones that may repeat another source's rows as overlaps
 * keyed "row-<index>", and seals a binding of the direction, statement hash, account and rows into
 * a fresh token. A call writes nothing until it brings back a token whose binding matches what the
 * current inputs produce. It also needs a decision for every overlap. beforeAppend then sees the
 * rows that survive the skips, and the append happens after it.
 */
using System.Security.Cryptography;
using Microsoft.AspNetCore.DataProtection;

namespace ZenviVia.Services;

/// <summary>
/// Reviews a PDF's ledger append before writing it. The first submission returns what the append
/// would add and skip and every row that may repeat a row from another source; the rows are written
/// only when a later submission echoes that review's token for the same statement, account and
/// rows, with each possible overlap decided ("key=import" or "key=skip").
/// </summary>
internal sealed class PdfLedgerAppendReviewService
{
    private readonly DataService _data;
    private readonly IDataProtector _protector;

    internal PdfLedgerAppendReviewService(DataService data, IDataProtectionProvider protectionProvider)
    {
        _data = data;
        // The purpose string keeps these tokens apart from other protectors' tokens, so a token
        // sealed for another review step fails to unprotect here.
        _protector = protectionProvider.CreateProtector("ZenviVia.PdfReview.LedgerAppend");
    }

    internal PdfLedgerAppendOutcome Execute(
        PdfLedgerAppendDirection direction,
        string statementSha256,
        Account account,
        List<LedgerTransaction> rows,
        string? reviewToken,
        string[]? decisions,
        Action<List<LedgerTransaction>>? beforeAppend)
    {
        // PossibleCrossSourceMatches is read by row position, so entry i must describe rows[i].
        var preview = _data.PreviewLedgerAppendForReview(rows);
        var overlaps = rows
            .Select((row, index) => (Row: row, Key: "row-" + index, Matches: preview.PossibleCrossSourceMatches[index]))
            .Where(entry => entry.Matches.Length > 0)
            .Select(entry => new PdfLedgerPossibleOverlap(entry.Key, entry.Row.Date, entry.Row.Payee, entry.Row.Amount,
                entry.Matches.Select(match => new PdfLedgerExistingMatch(match.Date, match.Payee, match.Amount, match.Source)).ToList()))
            .ToList();
        // The binding is rebuilt from the current inputs on every call, so changing the statement,
        // account or any row between review and confirm breaks the echo.
        var binding = Binding(direction, statementSha256, account.AccountId, rows);
        var presentation = new PdfLedgerAppendReviewPresentation(direction, _protector.Protect(binding), preview.WouldAdd, preview.WouldSkipDuplicate, overlaps);
        if (!Echoes(reviewToken, binding))
            return PdfLedgerAppendOutcome.Review("Review what this import adds to your ledger, then confirm it.", presentation);

        // Decisions match as exact ordinal strings, duplicates collapse, and null means no
        // decisions at all.
        var chosen = (decisions ?? []).ToHashSet(StringComparer.Ordinal);
        // Example: rows 0 and 2 overlap and decisions hold only "row-0=import"; row-2 is
        // undecided, so the review comes back and nothing is written.
        if (overlaps.Any(overlap => !chosen.Contains(overlap.DecisionKey + "=import") && !chosen.Contains(overlap.DecisionKey + "=skip")))
            return PdfLedgerAppendOutcome.Review("Decide for each possible overlap whether to import it or skip it. Nothing was imported.", presentation);

        // Only "=skip" entries remove a row, so a key sent with both "=import" and "=skip" is
        // skipped.
        var toAppend = rows.Where((_, index) => !chosen.Contains("row-" + index + "=skip")).ToList();
        beforeAppend?.Invoke(toAppend);
        // The reviewed flag is true only when the review actually showed overlaps.
        var (added, skipped) = _data.AppendLedgerTransactions(toAppend, possibleCrossSourceOverlapsReviewed: overlaps.Count > 0);
        // Rows the person skipped count as skipped. Example: 10 rows, 2 skipped, 1 duplicate
        // refused by the append gives 3.
        return PdfLedgerAppendOutcome.Committed(added, skipped + rows.Count - toAppend.Count);
    }

    private bool Echoes(string? reviewToken, string binding)
    {
        if (string.IsNullOrWhiteSpace(reviewToken)) return false;
        try
        {
            // A blank, tampered or foreign token never matches: blank returns early and a failed
            // unprotect throws CryptographicException.
            return string.Equals(_protector.Unprotect(reviewToken), binding, StringComparison.Ordinal);
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    /// <summary>
    /// The first line is the direction, statement hash and account id joined by NUL. Then comes one
    /// line per row in order: invariant date, G29 amount, payee and source-row identity. The whole
    /// text is hashed, so reordering rows also changes it.
    /// </summary>
    private static string Binding(PdfLedgerAppendDirection direction, string statementSha256, int accountId, IEnumerable<LedgerTransaction> rows)
        => PdfOcrReviewReplayService.Sha256(string.Join('\n', rows.Select(row => string.Join('\0',
            row.Date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            row.Amount.ToString("G29", System.Globalization.CultureInfo.InvariantCulture),
            row.Payee, row.SourceRowIdentity ?? "")).Prepend(string.Join('\0', direction, statementSha256, accountId))));
}
