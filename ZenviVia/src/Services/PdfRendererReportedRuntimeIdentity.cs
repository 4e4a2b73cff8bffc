/*
 * Immutable records hold a PDF renderer's reported settings and its runtime files, with each file
 * given as a path, a length and a SHA-256 digest.
 */
namespace ZenviVia.Services;

internal sealed record PdfRendererReportedIdentity(
    string RendererId,
    string RendererVersion,
    string RendererConfiguration,
    string PixelFormat,
    string EncoderRevision,
    uint RasterDpi,
    uint RenderFlags);

/// <summary>
/// Generated record equality compares Sha256 by array reference, not by its bytes.
/// </summary>
internal sealed record PdfRendererReportedFileIdentity(
    string Path,
    ulong Length,
    byte[] Sha256);

/// <summary>
/// Pairs a runtime identifier with five separate file identities.
/// </summary>
internal sealed record PdfRendererReportedRuntimeIdentity(
    string RuntimeIdentifier,
    PdfRendererReportedFileIdentity LaunchExecutable,
    PdfRendererReportedFileIdentity WorkerAssembly,
    PdfRendererReportedFileIdentity DependencyManifest,
    PdfRendererReportedFileIdentity RuntimeConfig,
    PdfRendererReportedFileIdentity NativeLibrary);
