using QuestPDF.Infrastructure;

namespace ZenviVia.Services;

/// <summary>
/// Tells a genuinely decodable image apart from a file that merely has an image name or
/// an image content type, so the logo upload is judged by what the file actually is
/// rather than by what it claims.
///
/// Rejecting a fake or corrupt upload when it is <em>added</em> turns it into a response
/// to the person who chose it, where it can also say why, instead of a failure later
/// when an invoice PDF is built.
///
/// QuestPDF's decoder is the same one that draws the logo, so this accepts and refuses
/// exactly the files the PDF itself could or could not use.
/// </summary>
public static class InvoiceLogoImage
{
    /// <summary>Text shown on the Logo page when one supplied nothing readable.</summary>
    public const string RefusedUploadMessage =
        "⚠ That file is not an image BrimeMex can read, so your current logo was kept. Upload a PNG, JPG, WEBP, or GIF.";

    /// <summary>
    /// The decoded image, or <c>null</c> when the bytes are empty or not a readable image.
    /// An empty input returns <c>null</c> rather than throwing.
    /// </summary>
    public static Image? TryDecode(byte[]? bytes)
    {
        // Null and empty input are turned away before the decoder is called, so neither reaches
        // it.
        if (bytes is null || bytes.Length == 0) return null;
        try
        {
            // The decoder used here is the same one the PDF uses to draw the logo, so an image
            // that fails here could not be drawn on an invoice either.
            return Image.FromBinaryData(bytes);
        }
        catch
        {
            // Every decode failure returns null, so the caller shows one refusal message instead
            // of a separate one for each way decoding can fail.
            return null;
        }
    }
}
