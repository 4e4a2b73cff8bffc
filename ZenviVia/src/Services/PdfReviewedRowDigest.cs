using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace ZenviVia.Services;

/// <summary>
/// The SHA-256 (64 lowercase hex digits) of the candidate rows a review showed: each row's
/// position, date, amount and description, so the same rows in another order or with one changed
/// give another digest.
/// </summary>
internal static class PdfReviewedRowDigest
{
    internal static string Compute(IEnumerable<StatementTransaction> rows)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('\n', rows.Select((row, index) => string.Join('\0',
            index.ToString(CultureInfo.InvariantCulture),
            row.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            row.Amount.ToString("G29", CultureInfo.InvariantCulture),
            row.Description)))))).ToLowerInvariant();
}

/// <summary>The limits a PDF must meet before it is sent to the renderer worker.</summary>
internal sealed record PdfPageRenderLimits(long MaxPdfBytes)
{
    /// <summary>The worker refuses a PDF over 50 MiB (WorkerProtocol.MaxPdfBytes in the renderer).</summary>
    internal static PdfPageRenderLimits Default { get; } = new(52_428_800);
}
