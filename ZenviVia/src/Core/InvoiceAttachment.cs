/*
 * Describes a file attached to an invoice: its uploaded and stored names, content type, size and
 * upload time.
 */
namespace ZenviVia.Core;

public class InvoiceAttachment
{
    public string Id { get; set; } = "";
    public string OriginalFileName { get; set; } = "";
    public string StoredFileName { get; set; } = "";
    public string ContentType { get; set; } = "application/octet-stream";
    public long SizeBytes { get; set; }
    public DateTime UploadedAtUtc { get; set; }
}
