/*
 * Outcome of an attachment operation, either success holding the attachment or failure holding a
 * message.
 */
namespace ZenviVia.Core;

public sealed class InvoiceAttachmentResult
{
    /// <summary>
    /// Private so results come only from Ok (empty message) or Fail (null attachment).
    /// </summary>
    private InvoiceAttachmentResult(bool success, string message, InvoiceAttachment? attachment)
    {
        Success = success;
        Message = message;
        Attachment = attachment;
    }

    public bool Success { get; }
    public string Message { get; }
    public InvoiceAttachment? Attachment { get; }

    public static InvoiceAttachmentResult Ok(InvoiceAttachment attachment) => new(true, "", attachment);

    public static InvoiceAttachmentResult Fail(string message) => new(false, message, null);
}
