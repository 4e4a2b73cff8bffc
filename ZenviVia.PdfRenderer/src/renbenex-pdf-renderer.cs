using System.Buffers;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;

namespace ZenviVia.PdfRenderer;

/// <summary>
/// Rendered page artifact.
/// </summary>
/// <param name="PageNumber">1-based page number.</param>
/// <param name="PixelWidth">Raster width in device pixels.</param>
/// <param name="PixelHeight">Raster height in device pixels.</param>
/// <param name="DisplayWidthPoints">Shown width after the rotation.</param>
/// <param name="DisplayHeightPoints">Shown height after the rotation.</param>
/// <param name="MediaBox">The page's <c>/MediaBox</c>.</param>
/// <param name="DeclaredCropBox">The page's <c>/CropBox</c>, or <see langword="null"/> when absent.</param>
/// <param name="VisibleBox">The box that becomes the visible area.</param>
/// <param name="RotationQuarterTurns">Page rotation in quarter turns.</param>
/// <param name="DeviceToPage">Top-left raster coordinates to PDF user space.</param>
/// <param name="CrossReferenceTableWasRepaired">True when the parser repaired a broken cross-reference table during loading.</param>
/// <param name="RasterSha256">SHA-256 of the raster bytes.</param>
/// <param name="PngSha256">SHA-256 of the PNG bytes.</param>
/// <param name="Png">PNG bytes.</param>
internal sealed record RenderedPage(
    int PageNumber,
    int PixelWidth,
    int PixelHeight,
    double DisplayWidthPoints,
    double DisplayHeightPoints,
    PdfBox MediaBox,
    PdfBox? DeclaredCropBox,
    PdfBox VisibleBox,
    int RotationQuarterTurns,
    DeviceToPageTransform DeviceToPage,
    bool CrossReferenceTableWasRepaired,
    byte[] RasterSha256,
    byte[] PngSha256,
    byte[] Png);

/// <summary>
/// Per-document envelope.
/// </summary>
/// <param name="PdfSha256">SHA-256 of the PDF bytes.</param>
/// <param name="PdfLength">PDF byte length.</param>
/// <param name="Pages">Rendered pages in order.</param>
internal sealed record RenderedDocument(
    byte[] PdfSha256,
    long PdfLength,
    IReadOnlyList<RenderedPage> Pages);
