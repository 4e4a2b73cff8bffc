/*
 * Tallies invoices and attachments as proof of billing, with a flag for a store that could not be
 * read.
 */
namespace ZenviVia.Core;

public sealed record InvoiceProofSummary(
    int InvoiceCount,
    int BilledInvoiceCount,
    int AttachmentCount,
    int InvoicesWithAttachments,
    int BilledInvoicesWithoutAttachments,
    bool StoreUnreadable = false)
{
    /// <summary>
    /// With 8 billed and 3 lacking attachments, 500 / 8 = 62.5 rounds to 63; zero billed gives 100.
    /// </summary>
    public int ProofCoveragePercent => BilledInvoiceCount > 0
        ? (int)Math.Round((decimal)(BilledInvoiceCount - BilledInvoicesWithoutAttachments) * 100m / BilledInvoiceCount, MidpointRounding.AwayFromZero)
        : 100;

    public static InvoiceProofSummary Empty { get; } = new(0, 0, 0, 0, 0);

    public static InvoiceProofSummary Unreadable { get; } = new(0, 0, 0, 0, 0, StoreUnreadable: true);
}
