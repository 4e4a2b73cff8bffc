/*
 * Publishes the fixed identity of the PDF rendering worker: identifiers, protocol and coordinate
 * names, raster and encoding settings, and the name of the native library path variable.
 * BitmapFormatBgrx, RenderFlags and RenderRotation are taken from PdfiumNative, so the published
 * values match the ones used when calling PDFium.
 */
namespace ZenviVia.PdfRenderer;

public static class PdfRendererWorkerMarker
{
    public const string RendererId = "pdfium-worker";
    public const string AssemblyName = "ZenviVia.PdfRenderer";
    public const string ProtocolName = "GPM-PDF-RENDER/5";
    public const string CoordinateSpace = "normalized-display-v1";
    public const int RasterDpi = 300;
    public const int BitmapFormatBgrx = PdfiumNative.BitmapFormatBgrx;
    public const int RenderFlags = PdfiumNative.RenderFlags;
    public const int RenderRotation = PdfiumNative.RenderRotation;
    public const string PixelFormat = "pdfium-bgrx-white-to-png-rgb8";
    public const string RasterDigestRevision = "gpm-rgb8-raster-v1";
    public const string PngEncoderRevision = "gpm-rgb8-png-v1";
    public const string NativeLibraryPathEnvironmentVariable =
        "GPM_PDFIUM_NATIVE_LIBRARY_PATH";
    public const string RendererVersion = "152.0.7961";
    /// <summary>
    /// Built once when the type initializes. With the current constants it contains ";dpi=300",
    /// ";flags=0x201" and ";rotate=0", because RenderFlags 513 formats as hex 201.
    /// </summary>
    public static string RendererConfiguration { get; } =
        "pdfium-config-v3" +
        ";v8=false;xfa=false;partition-alloc=false" +
        ";dpi=" +
        RasterDpi +
        ";background=white" +
        ";pixel-format=bgrx32" +
        ";flags=0x" +
        RenderFlags.ToString("x") +
        ";rotate=" +
        RenderRotation +
        ";render-api=progressive-status-required-done";
}
