using System.Text.Json;

using ZenviVia.FinanceCore;

namespace ZenviVia.Services;

/// <summary>
/// Read-side proof summary: how many invoices, and how many billed invoices, carry supporting attachments.
/// </summary>
public sealed record InvoiceProofSummary(
    int InvoiceCount,
    int BilledInvoiceCount,
    int AttachmentCount,
    int InvoicesWithAttachments,
    int BilledInvoicesWithoutAttachments)
{
    public static InvoiceProofSummary Empty { get; } = new(0, 0, 0, 0, 0);

    /// <summary>
    /// With 8 billed and 3 lacking attachments, that is 5 × 100 / 8 = 62.5, which rounds to 63.
    /// With no billed invoices it reads 100.
    /// </summary>
    public int ProofCoveragePercent => BilledInvoiceCount > 0
        ? (int)Math.Round((decimal)(BilledInvoiceCount - BilledInvoicesWithoutAttachments) * 100m / BilledInvoiceCount, MidpointRounding.AwayFromZero)
        : 100;
}

/// <summary>Thrown when an invoice save is refused.</summary>
public sealed class InvoiceSaveBlockedException : InvalidOperationException
{
    public InvoiceSaveBlockedException(string message) : base(message) { }
}

/// <summary>Outcome of adding an invoice attachment — a plain success or failure result.</summary>
public sealed class InvoiceAttachmentResult
{
    private InvoiceAttachmentResult(bool success, string message, InvoiceAttachment? attachment)
    { Success = success; Message = message; Attachment = attachment; }

    public bool Success { get; }
    public string Message { get; }
    public InvoiceAttachment? Attachment { get; }

    /// <summary>
    /// A success carries an empty message.
    /// </summary>
    public static InvoiceAttachmentResult Ok(InvoiceAttachment attachment) => new(true, "", attachment);
    public static InvoiceAttachmentResult Fail(string message) => new(false, message, null);
}
