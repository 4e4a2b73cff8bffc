/*
 * Describes where a PDF renderer worker's launch files live and what size and SHA-256 hash each
 * should have, and decides whether that description is complete and consistent enough to use.
 * Available needs non-blank paths and runtime identifier, positive lengths, well-formed hashes, an
 * empty MissingReason and a passing HasValidLaunchShape. The shape check needs fully qualified
 * paths, arguments that fit the launch kind, dependency and runtime config files named after the
 * worker payload, and five distinct role paths. When a package inventory is given, it must list
 * every role path directly inside the working directory. Only strings and numbers are compared; no
 * file is opened.
 */
namespace ZenviVia.Services;

public sealed record PdfRendererWorkerAssets(
    string LaunchPath,
    IReadOnlyList<string> Arguments,
    string WorkingDirectory,
    string WorkerPayloadPath,
    string DependencyManifestPath,
    string RuntimeConfigPath,
    string NativeLibraryPath,
    string RuntimeIdentifier,
    long ExpectedLaunchLength,
    string ExpectedLaunchSha256,
    long ExpectedWorkerLength,
    string ExpectedWorkerSha256,
    long ExpectedDependencyManifestLength,
    string ExpectedDependencyManifestSha256,
    long ExpectedRuntimeConfigLength,
    string ExpectedRuntimeConfigSha256,
    long ExpectedNativeLibraryLength,
    string ExpectedNativeLibrarySha256,
    string MissingReason,
    PdfRendererLaunchKind LaunchKind = PdfRendererLaunchKind.FrameworkDependentDotnet,
    IReadOnlyList<PdfRendererPackageFile>? PackageInventory = null)
{
    /// <summary>
    /// Beyond the blank-path checks it shares with HasValidLaunchShape, this also covers
    /// RuntimeIdentifier, the lengths and the hashes, which the shape check never looks at.
    /// </summary>
    public bool Available =>
        !string.IsNullOrWhiteSpace(LaunchPath)
        && !string.IsNullOrWhiteSpace(WorkingDirectory)
        && !string.IsNullOrWhiteSpace(WorkerPayloadPath)
        && !string.IsNullOrWhiteSpace(DependencyManifestPath)
        && !string.IsNullOrWhiteSpace(RuntimeConfigPath)
        && !string.IsNullOrWhiteSpace(NativeLibraryPath)
        && !string.IsNullOrWhiteSpace(RuntimeIdentifier)
        && ExpectedLaunchLength > 0
        && IsSha256(ExpectedLaunchSha256)
        && ExpectedWorkerLength > 0
        && IsSha256(ExpectedWorkerSha256)
        && ExpectedDependencyManifestLength > 0
        && IsSha256(ExpectedDependencyManifestSha256)
        && ExpectedRuntimeConfigLength > 0
        && IsSha256(ExpectedRuntimeConfigSha256)
        && ExpectedNativeLibraryLength > 0
        && IsSha256(ExpectedNativeLibrarySha256)
        && HasValidLaunchShape()
        && string.IsNullOrWhiteSpace(MissingReason);

    /// <summary>
    /// Null or any length other than 64 fails, and Uri.IsHexDigit accepts both cases, so hash case
    /// is not normalized here.
    /// </summary>
    private static bool IsSha256(string? value) => value is { Length: 64 } && value.All(Uri.IsHexDigit);

    internal bool HasValidLaunchShape()
    {
        if (string.IsNullOrWhiteSpace(LaunchPath)
            || string.IsNullOrWhiteSpace(WorkingDirectory)
            || string.IsNullOrWhiteSpace(WorkerPayloadPath)
            || string.IsNullOrWhiteSpace(DependencyManifestPath)
            || string.IsNullOrWhiteSpace(RuntimeConfigPath)
            || string.IsNullOrWhiteSpace(NativeLibraryPath)
            || !Path.IsPathFullyQualified(LaunchPath)
            || !Path.IsPathFullyQualified(WorkingDirectory)
            || !Path.IsPathFullyQualified(WorkerPayloadPath)
            || !Path.IsPathFullyQualified(DependencyManifestPath)
            || !Path.IsPathFullyQualified(RuntimeConfigPath)
            || !Path.IsPathFullyQualified(NativeLibraryPath))
        {
            return false;
        }

        // WorkingDirectory is left out because it is a folder rather than a file that must appear
        // in the inventory.
        var rolePaths = new[]
        {
            LaunchPath,
            WorkerPayloadPath,
            DependencyManifestPath,
            RuntimeConfigPath,
            NativeLibraryPath
        };
        // Windows paths match case-insensitively, other systems exactly.
        var comparer = OperatingSystem.IsWindows()
            ? StringComparer.OrdinalIgnoreCase
            : StringComparer.Ordinal;
        // The launcher must receive exactly one argument that resolves to the same full path as
        // the worker payload.
        var frameworkDependentShape =
            LaunchKind == PdfRendererLaunchKind.FrameworkDependentDotnet
            && Arguments.Count == 1
            && Path.IsPathFullyQualified(Arguments[0])
            && PathsLexicallyEqual(Arguments[0], WorkerPayloadPath);
        // With no arguments, the launch file name must be the payload name without its extension,
        // plus ".exe" on Windows, so a payload of C:\w\Renderer.dll expects Renderer.exe.
        var selfContainedShape =
            LaunchKind == PdfRendererLaunchKind.SelfContainedAppHost
            && Arguments.Count == 0
            && HasExpectedAppHostName(LaunchPath, WorkerPayloadPath);
        // For a payload /opt/w/Renderer.dll, the manifest must be /opt/w/Renderer.deps.json and
        // the config /opt/w/Renderer.runtimeconfig.json, since ChangeExtension replaces ".dll".
        if (!(frameworkDependentShape || selfContainedShape)
            || !PathsLexicallyEqual(
                DependencyManifestPath,
                Path.ChangeExtension(WorkerPayloadPath, ".deps.json"))
            || !PathsLexicallyEqual(
                RuntimeConfigPath,
                Path.ChangeExtension(WorkerPayloadPath, ".runtimeconfig.json")))
        {
            return false;
        }

        // Normalizing first catches two roles naming one file through different spellings, such as
        // a ".." segment.
        if (rolePaths.Select(Path.GetFullPath)
            .Distinct(comparer)
            .Count() != rolePaths.Length)
        {
            return false;
        }

        return HasValidPackageInventory(
            rolePaths,
            comparer);
    }

    private bool HasValidPackageInventory(
        IReadOnlyList<string> rolePaths,
        StringComparer comparer)
    {
        // A null inventory skips this check, but an empty list fails below because five role paths
        // must be covered.
        if (PackageInventory is null)
        {
            return true;
        }

        if (PackageInventory.Count < rolePaths.Count)
        {
            return false;
        }

        var canonicalDirectory = Path.GetFullPath(WorkingDirectory);
        var inventoryPaths = new HashSet<string>(comparer);
        for (var index = 0; index < PackageInventory.Count; index++)
        {
            var inventoryFile = PackageInventory[index];
            // One malformed entry rejects the whole inventory.
            if (inventoryFile is null
                || string.IsNullOrWhiteSpace(inventoryFile.Path)
                || !Path.IsPathFullyQualified(inventoryFile.Path)
                || inventoryFile.Length <= 0
                || !IsSha256(inventoryFile.Sha256))
            {
                return false;
            }

            var canonicalPath = Path.GetFullPath(inventoryFile.Path);
            // An entry that repeats another after normalization, or that sits in a subfolder or
            // elsewhere rather than directly in the working directory, fails.
            if (!inventoryPaths.Add(canonicalPath)
                || !comparer.Equals(
                    Path.GetDirectoryName(canonicalPath),
                    canonicalDirectory))
            {
                return false;
            }
        }

        // Entries beyond the five role paths are allowed, but every role path must be listed.
        return rolePaths.All(rolePath => inventoryPaths.Contains(Path.GetFullPath(rolePath)));
    }

    private static bool HasExpectedAppHostName(string launchPath, string workerPayloadPath)
    {
        var workerName = Path.GetFileNameWithoutExtension(workerPayloadPath);
        var expectedName = OperatingSystem.IsWindows()
            ? workerName + ".exe"
            : workerName;
        var comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        return string.Equals(
            Path.GetFileName(launchPath),
            expectedName,
            comparison);
    }

    /// <summary>
    /// Only the normalized strings are compared, so symbolic links are not followed and the files
    /// need not exist.
    /// </summary>
    private static bool PathsLexicallyEqual(string left, string right)
    {
        var comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        return string.Equals(
            Path.GetFullPath(left),
            Path.GetFullPath(right),
            comparison);
    }
}
