namespace ZenviVia.PdfRenderer;

/// <summary>
/// One encoded page: SHA-256 of the RGB8 raster, SHA-256 of the PNG bytes, and the PNG itself.
/// </summary>
internal sealed record PngEncodingResult(byte[] RasterSha256, byte[] PngSha256, byte[] Png);
