namespace ZenviVia.Services;

/// <summary>A started (or startable) PDF worker child: its pipes, its exit and its stop.</summary>
internal interface IPdfWorkerProcess
{
    int Id { get; }
    bool HasExited { get; }
    int ExitCode { get; }
    nint Handle { get; }
    Stream StandardInput { get; }
    Stream StandardOutput { get; }
    Stream StandardError { get; }
    bool Start();
    Task WaitForExitAsync(CancellationToken cancellationToken = default);
    void Kill(bool entireProcessTree);
}

/// <summary>A worker that is handed its OCR model over a ready line instead of a tessdata grant.</summary>
internal interface IPdfOcrModelPreludeProcess
{
    PdfOcrModelPreludeBinding? ModelPrelude { get; }
}

internal interface IPdfWorkerSandboxCleanup
{
    void DeleteOrThrow(string path);
}

/// <summary>One file of the renderer package, pinned by length and SHA-256 (64 hex digits).</summary>
public sealed record PdfRendererPackageFile(string Path, long Length, string Sha256);

/// <summary>The Tesseract executable and the tessdata folder the OCR worker reads its model from.</summary>
internal sealed record PdfOcrAssetPaths(string ExecutablePath, string TessdataDirectory)
{
    internal bool Available =>
        Path.IsPathFullyQualified(ExecutablePath)
        && Path.IsPathFullyQualified(TessdataDirectory)
        && File.Exists(ExecutablePath)
        && Directory.Exists(TessdataDirectory);
}

/// <summary>
/// The folders that hold household data. No worker sandbox grant may reach them; the host
/// registers its data folder at start.
/// </summary>
internal static class HouseholdDataLocations
{
    private static readonly List<string> Registered = [];

    internal static void Register(string dataFolder)
    {
        if (string.IsNullOrWhiteSpace(dataFolder)) return;
        lock (Registered)
        {
            var full = Path.GetFullPath(dataFolder);
            if (!Registered.Contains(full, StringComparer.Ordinal)) Registered.Add(full);
        }
    }

    internal static IReadOnlyList<string> Current()
    {
        lock (Registered) return Registered.ToArray();
    }
}

/// <summary>A PDF box in native page units, as the renderer reports it.</summary>
public sealed record PdfNativeBox(double Left, double Bottom, double Right, double Top)
{
    public double Width => Right - Left;
    public double Height => Top - Bottom;

    /// <summary>Every edge finite and the box not empty or inverted.</summary>
    internal void Validate(string parameterName)
    {
        if (!double.IsFinite(Left) || !double.IsFinite(Bottom) || !double.IsFinite(Right) || !double.IsFinite(Top)
            || Right <= Left || Top <= Bottom)
            throw new ArgumentException("A finite, non-empty PDF box is required.", parameterName);
    }
}
