using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;

namespace ZenviVia.Services;

/// <summary>Builds the kernel confinement policy for the PDF worker processes.</summary>
internal static class LinuxPdfWorkerSandbox
{
    internal const string PolicyEnvironmentVariable = "GPM_PDF_SANDBOX_POLICY";
    internal const int LauncherFailureExitCode = 71;
    internal const int PolicySchemaVersion = 2;
    /// <summary>
    /// 1024 * 1024 = 1,048,576 bytes for OCR output files.
    /// </summary>
    internal const ulong OcrFileSizeBytes = 1024 * 1024;
    internal const ulong OcrCpuSeconds = 600;
    internal const int MinimumLandlockAbi = 3;
    internal const ulong RendererCpuSeconds = 600;
    /// <summary>
    /// The kernel is probed at most once per process, and Lazy's default mode makes the first
    /// caller's result the only one.
    /// </summary>
    private static readonly Lazy<LinuxLandlockProbe> HostProbe = new(ProbeHost);
    /// <summary>
    /// This syscall number comes from the x86-64 table, and other architectures number it
    /// differently. That is why ProbeHost reports UnsupportedHost for every host that is not Linux
    /// x64.
    /// </summary>
    private const long SysLandlockCreateRuleset = 444;
    private const uint LandlockCreateRulesetVersion = 1;
    private const int Enosys = 38;   // ENOSYS: the syscall does not exist
    private const int Eopnotsupp = 95; // EOPNOTSUPP: present but disabled at boot
    internal const ulong RendererFileSizeBytes = ulong.MaxValue;
    /// <summary>
    /// 2 × 1024³ = 2,147,483,648 bytes of data segment for either worker.
    /// </summary>
    internal const ulong WorkerDataBytes = 2UL * 1024 * 1024 * 1024;

    [DllImport("libc", EntryPoint = "realpath", SetLastError = true, CharSet = CharSet.Ansi)]
    private static extern IntPtr RealPath(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string path, IntPtr resolved);

    [DllImport("libc", EntryPoint = "free")]
    private static extern void Free(IntPtr pointer);

    [DllImport("libc", EntryPoint = "syscall", SetLastError = true)]
    private static extern long Syscall(long number, IntPtr a1, IntPtr a2, IntPtr a3);

    /// <summary>Asks the kernel for its Landlock ABI. Cached: the answer cannot change in a process's life.</summary>
    internal static LinuxLandlockProbe CurrentLandlockProbe => HostProbe.Value;

    /// <summary>The usable ABI on this host, or 0.</summary>
    internal static int CurrentLandlockAbi => HostProbe.Value.UsableAbi;

    private static LinuxLandlockProbe ProbeHost()
    {
        if (!OperatingSystem.IsLinux() ||
            RuntimeInformation.ProcessArchitecture != Architecture.X64)
        {
            return LinuxLandlockProbe.UnsupportedHost;
        }

        try
        {
            // A null attribute pointer, size 0 and the VERSION flag ask the kernel for its highest
            // Landlock ABI. No ruleset is created, so no descriptor needs closing.
            var abi = Syscall(SysLandlockCreateRuleset, IntPtr.Zero, IntPtr.Zero,
                (IntPtr)LandlockCreateRulesetVersion);
            if (abi < 0)
            {
                // Only ENOSYS and EOPNOTSUPP get their own outcome. Every other errno becomes
                // ProbeFailed.
                return ClassifyErrno(Marshal.GetLastPInvokeError());
            }

            // The return is a long. Anything that would not fit an int, or is zero, counts as a
            // failed probe rather than a usable ABI.
            return abi is > 0 and < int.MaxValue
                ? LinuxLandlockProbe.WithAbi((int)abi)
                : LinuxLandlockProbe.ProbeFailed;
        }
        catch (Exception exception) when (
            exception is DllNotFoundException or EntryPointNotFoundException)
        {
            return LinuxLandlockProbe.ProbeFailed;
        }
    }

    /// <summary>
    /// Classifies the errno of createruleset(VERSION).
    /// ENOSYS – syscall not built in; EOPNOTSUPP – built in but disabled at boot.
    /// </summary>
    internal static LinuxLandlockProbe ClassifyErrno(int errno) => errno switch
    {
        Enosys => LinuxLandlockProbe.NotInKernel,
        Eopnotsupp => LinuxLandlockProbe.DisabledAtBoot,
        _ => LinuxLandlockProbe.ProbeFailed
    };

    /// <summary>The exact strict policy for the preview renderer.</summary>
    internal static string RendererPolicy(
        PdfRendererWorkerAssets assets, IReadOnlyDictionary<string, string> environment,
        IReadOnlyList<string>? householdDataDirectories = null)
    {
        ArgumentNullException.ThrowIfNull(assets);
        ArgumentNullException.ThrowIfNull(environment);
        if (!assets.HasValidLaunchShape())
        {
            throw new InvalidOperationException("The renderer launch plan is not exact.");
        }
        // The policy travels in this variable, so a caller-supplied environment carrying it is
        // rejected instead of being passed through to the confined process.
        if (environment.ContainsKey(PolicyEnvironmentVariable))
        {
            throw new InvalidOperationException("The confined environment may not carry the sandbox policy.");
        }

        // The lexical launch path is the one granted execute and placed in argv. The link-resolved
        // image is used only for its directory grant and for reading its ELF header.
        var launch = Path.GetFullPath(assets.LaunchPath);
        var launchImage = ResolveFinalPath(launch);
        List<string> readOnly =
        [
            Path.GetFullPath(assets.WorkingDirectory),
            Path.GetFullPath(assets.NativeLibraryPath)
        ];
        if (assets.LaunchKind is PdfRendererLaunchKind.FrameworkDependentDotnet)
        {
            // Only a launch through the dotnet host needs the directory of its real image (the
            // dotnet root) readable. An apphost launch gets just the working directory and native library.
            readOnly.Add(Path.GetDirectoryName(launchImage)!);
        }
        readOnly.AddRange(ExistingSystemPaths());

        List<string> execute = [launch];
        // A dynamically linked image cannot start unless its loader is also executable under the
        // policy. A static or non-ELF image yields null and adds nothing.
        var interpreter = ReadElfInterpreter(launchImage);
        if (interpreter is not null)
        {
            execute.Add(interpreter);
        }

        return BuildPolicy(launch, assets.Arguments, environment, readOnly, execute,
            RendererCpuSeconds, RendererFileSizeBytes, householdDataDirectories);
    }

    /// <summary>The exact strict policy for the OCR worker.</summary>
    internal static string OcrPolicy(
        PdfOcrAssetPaths assets, IReadOnlyList<string> arguments,
        IReadOnlyDictionary<string, string> environment,
        bool usesModelPrelude, IReadOnlyList<string>? householdDataDirectories = null)
    {
        ArgumentNullException.ThrowIfNull(assets);
        ArgumentNullException.ThrowIfNull(arguments);
        ArgumentNullException.ThrowIfNull(environment);
        if (!assets.Available)
        {
            throw new InvalidOperationException("The OCR assets are not available.");
        }
        if (environment.ContainsKey(PolicyEnvironmentVariable))
        {
            throw new InvalidOperationException("The confined environment may not carry the sandbox policy.");
        }

        var executable = Path.GetFullPath(assets.ExecutablePath);
        List<string> readOnly = [];
        // With the model prelude the tessdata folder is not granted at all, so this read grant
        // exists only on the plain path.
        if (!usesModelPrelude)
        {
            readOnly.Add(Path.GetFullPath(assets.TessdataDirectory));
        }
        // System paths are added after the asset grants, so both checks in BuildPolicy see them
        // too. A home or household folder under a system path would make every policy fail.
        readOnly.AddRange(ExistingSystemPaths());
        List<string> execute = [executable];
        var interpreter = ReadElfInterpreter(ResolveFinalPath(executable));
        if (interpreter is not null)
        {
            execute.Add(interpreter);
        }
        return BuildPolicy(executable, arguments, environment,
                readOnly, execute, OcrCpuSeconds, OcrFileSizeBytes, householdDataDirectories);
    }

    private static string BuildPolicy(string target, IReadOnlyList<string> arguments,
        IReadOnlyDictionary<string, string> environment,
        IReadOnlyList<string> readOnly, IReadOnlyList<string> execute,
        ulong cpuSeconds, ulong fileSizeBytes,
        IReadOnlyList<string>? householdDataDirectories = null)
    {
        // No grant may cover the user's home directory.
        RequireNoGrantCovers(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            readOnly.Concat(execute));
        // Any one grant covering, contained in, or reaching a household data folder would
        // reopen it to the worker.
        RequireNoGrantOverlaps(
            householdDataDirectories ?? HouseholdDataLocations.Current(),
            readOnly.Concat(execute));
        JsonArray argv = [target];
        foreach (var argument in arguments)
        {
            argv.Add(argument);
        }
        // Environment keys are sorted so the same request always serializes to the same bytes
        // (JsonObject preserves insertion order and reviewable policy output must be stable).
        JsonObject environmentJson = new();
        foreach (var variable in environment.OrderBy(static pair => pair.Key, StringComparer.Ordinal))
        {
            environmentJson[variable.Key] = variable.Value;
        }

        return new JsonObject
        {
            ["schemaVersion"] = PolicySchemaVersion,
            ["target"] = target,
            ["argv"] = argv,
            ["environment"] = environmentJson,
            ["readOnly"] = ToJson(readOnly.Distinct(StringComparer.Ordinal)),
            ["readWrite"] = new JsonArray(),
            ["execute"] = ToJson(execute.Distinct(StringComparer.Ordinal)),
            ["minimumLandlockAbi"] = MinimumLandlockAbi,
            ["cpuSeconds"] = cpuSeconds,
            ["fileSizeBytes"] = fileSizeBytes,
            ["dataBytes"] = WorkerDataBytes
        }.ToJsonString();
    }

    /// <summary>
    /// Platform paths a confined process must still be able to read: the dynamic loader and
    /// shared libraries, the loader cache, /proc/self, and memory and CPU-topology files.
    /// </summary>
    private static IEnumerable<string> ExistingSystemPaths()
        => OperatingSystem.IsMacOS() ? ExistingMacOSSystemPaths() : ExistingLinuxSystemPaths();

    /// <summary>
    /// macOS counterpart: system libraries, ICU data, the Cryptex roots and the dyld cache directory.
    /// </summary>
    private static IEnumerable<string> ExistingMacOSSystemPaths()
    {
        foreach (var path in new[] { "/usr/lib", "/usr/share/icu", "/System/Library",
            "/System/Cryptexes", "/System/Volumes/Preboot/Cryptexes", "/private/var/db/dyld" })
        {
            if (Directory.Exists(path))
            {
                yield return path;
            }
        }
    }

    private static IEnumerable<string> ExistingLinuxSystemPaths()
    {
        foreach (var path in new[] { "/lib", "/lib64", "/usr/lib", "/usr/lib64" })
        {
            if (Directory.Exists(path))
            {
                yield return path;
            }
        }
        if (File.Exists("/etc/ld.so.cache"))
        {
            yield return "/etc/ld.so.cache";
        }
        // /proc/self is always granted, without the existence check the other paths get.
        yield return "/proc/self";
        foreach (var path in new[] { "/proc/meminfo", "/sys/fs/cgroup", "/sys/devices/system/cpu" })
        {
            // These entries may be files or directories, so either form counts as existing.
            if (File.Exists(path) || Directory.Exists(path))
            {
                yield return path;
            }
        }
    }

    /// <summary>
    /// The path with every symlink resolved, falling back to the final link target when
    /// realpath cannot resolve it.
    /// </summary>
    internal static string ResolveExecutableImage(string path)
    {
        var full = Path.GetFullPath(path);
        var resolved = realpath(full, IntPtr.Zero);
        if (resolved == IntPtr.Zero)
        {
            return ResolveFinalPath(full);
        }
        try
        {
            // The string is copied out before the finally block frees the buffer that realpath
            // allocated. Reading it after free would be invalid.
            return Marshal.PtrToStringUTF8(resolved)!;
        }
        finally
        {
            free(resolved);
        }
    }

    /// <summary>The image a process is executing right now, or null when it cannot be read.</summary>
    internal static string? RunningImage(int pid)
    {
        try
        {
            if (!OperatingSystem.IsMacOS())
            {
                // This reads the process's exe link. LinkTarget is null when it is not a link, and
                // I/O or permission errors also yield null.
                return new FileInfo($"/proc/{pid}/exe").LinkTarget;
            }
            var buffer = new byte[4096];
            var length = proc_pidpath(pid, buffer, (uint)buffer.Length);
            // proc_pidpath returns the byte count written, and 0 or less means no path.
            return length > 0 ? Encoding.UTF8.GetString(buffer, 0, length) : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    [DllImport("libc", EntryPoint = "realpath", SetLastError = true)]
    private static extern IntPtr realpath(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string path, IntPtr resolved);

    [DllImport("libc", EntryPoint = "free")]
    private static extern void free(IntPtr pointer);

    /// <summary>
    /// Proves no path in the policy equals the protected directory or covers it from above.
    /// Paths are compared lexically.
    /// </summary>
    /// <exception cref="InvalidOperationException">
    /// A grant would expose the protected directory.
    /// </exception>
    internal static void RequireNoGrantCovers(string protectedDirectory, IEnumerable<string> grants)
    {
        // Unset or relative directory: nothing to verify.
        if (string.IsNullOrWhiteSpace(protectedDirectory)
            || !Path.IsPathFullyQualified(protectedDirectory))
        {
            return;
        }
        // Both sides are normalized the same way, so a trailing separator on either cannot defeat
        // the equality or prefix test.
        var home = Path.TrimEndingDirectorySeparator(Path.GetFullPath(protectedDirectory));
        foreach (var grant in grants)
        {
            var path = Path.TrimEndingDirectorySeparator(Path.GetFullPath(grant));
            // Trimming leaves "/" as "/", and home.StartsWith("//") would miss it, hence the
            // explicit root test. Example: home "/home/u" rejects grants "/", "/home" and
            // "/home/u", but allows "/home/u2" and "/home/u/docs".
            if (path.Length != 0
                && !string.Equals(path, home, StringComparison.Ordinal)
                && !home.StartsWith(path + Path.DirectorySeparatorChar, StringComparison.Ordinal)
                // The root covers home as surely as any other ancestor.
                && path != Path.DirectorySeparatorChar.ToString())
            {
                continue;
            }
            throw new InvalidOperationException(
                $"The worker sandbox would grant '{path}', which covers the user's home directory.");
        }
    }

    /// <summary>
    /// Proves no worker grant reaches a protected household data directory in either
    /// direction — at any depth below it or anywhere above it. Checked on the lexical path
    /// and on the resolved real path, so an alias cannot hide the overlap.
    /// </summary>
    internal static void RequireNoGrantOverlaps(
        IEnumerable<string> protectedDirectories, IEnumerable<string> grants)
    {
        // Blank grants are dropped once here rather than per protected directory. Relative or
        // blank protected directories are skipped below.
        var grantList = grants.Where(grant => !string.IsNullOrWhiteSpace(grant)).ToList();
        foreach (var directory in protectedDirectories)
        {
            if (string.IsNullOrWhiteSpace(directory) || !Path.IsPathFullyQualified(directory))
            {
                continue;
            }
            var protectedForms = PathForms(directory);
            foreach (var grant in grantList)
            {
                var grantForms = PathForms(grant);
                // Each side has up to two forms (lexical and resolved), so up to four pairs are
                // compared in both directions. One hit in any pair throws.
                if (protectedForms.Any(p => grantForms.Any(g => IsSameOrBeneath(p, g)
                    || IsSameOrBeneath(g, p))))
                {
                    throw new InvalidOperationException(
                        $"The worker sandbox would grant '{grant}', which overlaps the household data folder '{directory}'.");
                }
            }
        }
    }

    /// <summary>The lexical path form plus, where different, its fully resolved spelling.</summary>
    private static string[] PathForms(string path)
    {
        var lexical = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        var resolved = RealPathOrNull(lexical);
        // When realpath fails, for example because the path does not exist, only the lexical form
        // is checked.
        return resolved is null
            || string.Equals(resolved, lexical, StringComparison.Ordinal)
            ? [lexical]
            : [lexical, Path.TrimEndingDirectorySeparator(resolved)];
    }

    private static bool IsSameOrBeneath(string path, string ancestor)
    {
        // On Windows paths are compared case-insensitively. Elsewhere a case difference means a
        // different path.
        var comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        if (string.Equals(path, ancestor, comparison))
        {
            return true;
        }
        // A root ancestor already ends in a separator, so the prefix stays "/" instead of "//".
        // Appending the separator otherwise keeps "/data2" from matching ancestor "/data".
        var prefix = ancestor.EndsWith(Path.DirectorySeparatorChar)
            ? ancestor : ancestor + Path.DirectorySeparatorChar;
        return path.StartsWith(prefix, comparison);
    }

    /// <summary>The system-resolved absolute path, or null off POSIX or when unresolvable.</summary>
    private static string? RealPathOrNull(string path)
    {
        if (OperatingSystem.IsWindows())
        {
            return null;
        }
        try
        {
            // Passing IntPtr.Zero makes realpath allocate the result, and it must then be released
            // with free.
            var resolved = RealPath(path, IntPtr.Zero);
            if (resolved == IntPtr.Zero)
            {
                return null;
            }
            try
            {
                return Marshal.PtrToStringUTF8(resolved);
            }
            finally
            {
                Free(resolved);
            }
        }
        catch (Exception exception) when (
            exception is DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }
    }

    /// <summary>
    /// The file <paramref name="path"/> finally resolves to through its chain of links, or the
    /// path itself when it is not a link.
    /// </summary>
    internal static string ResolveFinalPath(string path)
    {
        // This returns null when the path is not a link, so the path is returned unchanged and not
        // re-normalized.
        var info = new FileInfo(path).ResolveLinkTarget(returnFinalTarget: true);
        return info is not null ? Path.GetFullPath(info.FullName) : path;
    }

    /// <summary>The PT_INTERP inside the ELF at <paramref name="path"/>, or null when it has none.</summary>
    internal static string? ReadElfInterpreter(string path)
    {
        using var stream = File.OpenRead(path);
        Span<byte> header = stackalloc byte[64];
        // 64 bytes is the ELF64 header size. Only 64-bit little-endian images are parsed, and any
        // other file yields no interpreter.
        if (stream.Read(header) != 64 || header[0] != 0x7f || header[1] != (byte)'E'
            || header[2] != (byte)'L' || header[3] != (byte)'F'
            || header[4] != 2 /*ELFCLASS64*/ || header[5] != 1 /*ELFDATA2LSB*/)
        {
            return null;
        }
        // e_phoff sits at byte 32, e_phentsize at 54 and e_phnum at 56 of the ELF64 header.
        var programHeaderOffset = BinaryPrimitives.ReadInt64LittleEndian(header[32..]);
        var entrySize = BinaryPrimitives.ReadUInt16LittleEndian(header[54..]);
        var entryCount = BinaryPrimitives.ReadUInt16LittleEndian(header[56..]);
        // 56 is the ELF64 program-header size, and at most 256 entries are walked, which bounds
        // the reads on a malformed file.
        if (programHeaderOffset <= 0 || entrySize < 56 || entryCount == 0 || entryCount > 256)
        {
            return null;
        }
        var entry = new byte[entrySize];
        for (var index = 0; index < entryCount; index++)
        {
            // The multiplication is done in long. Example: offset 64, entry 3 of size 56 gives
            // position 64 + 168 = 232.
            stream.Position = programHeaderOffset + (long)index * entrySize;
            if (stream.Read(entry) != entrySize)
            {
                return null;
            }
            if (BinaryPrimitives.ReadUInt32LittleEndian(entry) != 3 /*PT_INTERP*/)
            {
                continue;
            }
            // p_offset is read at byte 8 and p_filesz at byte 32 of the program-header entry.
            var offset = BinaryPrimitives.ReadInt64LittleEndian(entry.AsSpan(8));
            var length = BinaryPrimitives.ReadInt64LittleEndian(entry.AsSpan(32));
            // The length must leave at least one character before the terminating NUL and stays
            // capped at 4096 bytes.
            if (offset <= 0 || length <= 1 || length > 4096)
            {
                return null;
            }
            var bytes = new byte[length];
            stream.Position = offset;
            if (stream.Read(bytes) != length)
            {
                return null;
            }
            // PT_INTERP is a NUL-terminated absolute path naming the loader.
            var value = Encoding.UTF8.GetString(bytes, 0, (int)length - 1);
            // A relative interpreter is ignored rather than granted.
            return Path.IsPathFullyQualified(value) ? value : null;
        }
        return null;
    }

    [DllImport("/usr/lib/libSystem.B.dylib", EntryPoint = "proc_pidpath")]
    private static extern int proc_pidpath(int pid, byte[] buffer, uint size);

    private static JsonArray ToJson(IEnumerable<string> values)
    {
        var array = new JsonArray();
        foreach (var value in values)
        {
            array.Add(value);
        }
        return array;
    }
}

/// <summary>
/// How the kernel's Landlock ABI answer must be read. The ABI is meaningful only from Reported.
/// </summary>
internal enum LinuxLandlockProbeOutcome
{
    /// <summary>createruleset(VERSION) returned a strictly positive kernel ABI.</summary>
    Reported,
    /// <summary>createruleset(VERSION) returned ENOSYS: the syscall does not exist in this kernel.</summary>
    NotInKernel,
    /// <summary>createruleset(VERSION) returned EOPNOTSUPP: Landlock is built in but disabled at boot.</summary>
    DisabledAtBoot,
    /// <summary>Any other kernel answer: an out-of-range return, any other errno, or no libc.</summary>
    ProbeFailed,
    /// <summary>The host is not Linux x64.</summary>
    UnsupportedHost
}

/// <summary>
/// A kernel's Landlock ABI answer together with the outcome that explains it.
/// </summary>
internal readonly record struct LinuxLandlockProbe(LinuxLandlockProbeOutcome Outcome, int Abi)
{
    internal static LinuxLandlockProbe WithAbi(int abi)
        => new(LinuxLandlockProbeOutcome.Reported, abi);

    internal static LinuxLandlockProbe NotInKernel
        => new(LinuxLandlockProbeOutcome.NotInKernel, 0);

    internal static LinuxLandlockProbe DisabledAtBoot
        => new(LinuxLandlockProbeOutcome.DisabledAtBoot, 0);

    internal static LinuxLandlockProbe UnsupportedHost
        => new(LinuxLandlockProbeOutcome.UnsupportedHost, 0);

    internal static LinuxLandlockProbe ProbeFailed
        => new(LinuxLandlockProbeOutcome.ProbeFailed, 0);

    /// <summary>The reported ABI when positive, otherwise 0.</summary>
    internal int UsableAbi => Outcome is LinuxLandlockProbeOutcome.Reported && Abi > 0 ? Abi : 0;
}

/// <summary>
/// How a worker process starts under Linux sandbox confinement: the executable to launch,
/// its leading arguments, and the host runtime environment entries it needs.
/// </summary>
internal sealed record LinuxWorkerLaunchHost(
    string FileName,
    IReadOnlyList<string> Arguments,
    IReadOnlyDictionary<string, string>? RuntimeEnvironment = null)
{
    private static readonly string[] HostRuntimeVariables =
        ["HOME", "TMPDIR", "DOTNET_BUNDLE_EXTRACT_BASE_DIR", "DOTNET_ROOT"];

    /// <summary>
    /// Settable so another launch host can be substituted. CurrentProcess is the default.
    /// </summary>
    internal static Func<LinuxWorkerLaunchHost> Default { get; set; } = CurrentProcess;

    internal static LinuxWorkerLaunchHost CurrentProcess()
    {
        var current = Environment.ProcessPath
            ?? throw new InvalidOperationException("The current process path is unknown.");
        // Only these host runtime entries are carried over; nothing else is copied from the
        // enclosing process environment.
        var runtimeEnvironment = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var name in HostRuntimeVariables)
        {
            var value = Environment.GetEnvironmentVariable(name);
            // Unset or empty variables are left out entirely rather than passed as empty strings.
            if (!string.IsNullOrEmpty(value))
            {
                runtimeEnvironment[name] = value;
            }
        }

        // This comparison is ordinal and case-sensitive, and the extension is ignored, so
        // "dotnet.exe" also matches.
        if (!string.Equals(
                Path.GetFileNameWithoutExtension(current), "dotnet", StringComparison.Ordinal))
        {
            return new LinuxWorkerLaunchHost(current, [], runtimeEnvironment);
        }

        // Under the dotnet host the entry assembly must be passed as the first argument.
        var entryAssembly = System.Reflection.Assembly.GetEntryAssembly()?.Location;
        // A blank or relative entry-assembly location cannot be launched through the dotnet host,
        // so it fails rather than starting the wrong thing.
        if (string.IsNullOrWhiteSpace(entryAssembly)
            || !Path.IsPathFullyQualified(entryAssembly))
        {
            throw new InvalidOperationException(
                "The app's entry assembly cannot host the sandbox launcher.");
        }
        return new LinuxWorkerLaunchHost(
            current, [entryAssembly], runtimeEnvironment);
    }
}
