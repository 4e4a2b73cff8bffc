using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace ZenviVia.PdfRenderer;

/// <summary>
/// The files this worker process actually runs from, reported in the hello record so the host can
/// compare them with the files it meant to launch. Every path is the normalized real path.
/// </summary>
internal sealed record RuntimeExecutionIdentity(
    string RuntimeIdentifier,
    RuntimeFileIdentity LaunchExecutable,
    RuntimeFileIdentity WorkerAssembly,
    RuntimeFileIdentity DependencyManifest,
    RuntimeFileIdentity RuntimeConfig,
    RuntimeFileIdentity NativeLibrary)
{
    /// <summary>
    /// Loads PDFium through the exact-path resolver first, so the native library reported is the
    /// live module, not just the configured file.
    /// </summary>
    internal static RuntimeExecutionIdentity Capture()
    {
        PdfiumNative.PreloadExactNativeLibrary();
        var assemblyPath = typeof(RuntimeExecutionIdentity).Assembly.Location;
        if (string.IsNullOrEmpty(assemblyPath))
            throw new InvalidOperationException("The renderer assembly path is unavailable.");
        var directory = Path.GetDirectoryName(assemblyPath)!;
        var baseName = Path.GetFileNameWithoutExtension(assemblyPath);
        return new RuntimeExecutionIdentity(
            RuntimeInformation.RuntimeIdentifier,
            Describe(Environment.ProcessPath
                ?? throw new InvalidOperationException("The renderer process path is unavailable.")),
            Describe(assemblyPath),
            Describe(Path.Combine(directory, baseName + ".deps.json")),
            Describe(Path.Combine(directory, baseName + ".runtimeconfig.json")),
            Describe(PdfiumNative.GetLoadedNativeLibraryPath()));
    }

    private static RuntimeFileIdentity Describe(string path)
    {
        var realPath = NormalizeRealPath(path);
        using var stream = new FileStream(realPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        var digest = SHA256.HashData(stream);
        return new RuntimeFileIdentity(realPath, stream.Length, digest);
    }

    /// <summary>
    /// Makes the path absolute and resolves every symbolic link along it, component by component,
    /// like realpath(3). Missing components are kept as written.
    /// </summary>
    internal static string NormalizeRealPath(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        return NormalizeRealPath(path, 0);
    }

    private static string NormalizeRealPath(string path, int hops)
    {
        var full = Path.GetFullPath(path);
        var root = Path.GetPathRoot(full)!;
        var resolved = root;
        var parts = full[root.Length..].Split(
            [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar],
            StringSplitOptions.RemoveEmptyEntries);
        for (var i = 0; i < parts.Length; i++)
        {
            var candidate = Path.Combine(resolved, parts[i]);
            FileSystemInfo info = Directory.Exists(candidate)
                ? new DirectoryInfo(candidate)
                : new FileInfo(candidate);
            if (info.LinkTarget is { } target)
            {
                // 40 link hops is the Linux ELOOP limit.
                if (hops >= 40)
                    throw new IOException("Too many symbolic links in a renderer runtime path.");
                var rest = parts.Skip(i + 1);
                var next = Path.GetFullPath(target, resolved);
                return NormalizeRealPath(Path.Combine([next, .. rest]), hops + 1);
            }
            resolved = candidate;
        }
        return resolved;
    }

    /// <summary>
    /// Windows and macOS file systems compare names without case by default; Linux compares them
    /// exactly.
    /// </summary>
    internal static bool PathsEqual(string left, string right) =>
        string.Equals(
            left,
            right,
            OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal);
}
