using System.Runtime.InteropServices;
using System.Text;

namespace ZenviVia.Services;

/// <summary>
/// Supplies the macOS implementation of <see cref="LinuxSandboxLauncher"/>'s pre-execution hook.
/// It confines the current process with a Seatbelt profile through libSystem's sandbox_init that
/// grants exactly the resolved filesystem/process operations, applies resource limits and then
/// hands off to the shared exec path.
/// </summary>
internal static class MacSandboxLauncher
{
    private const string LibSystem = "/usr/lib/libSystem.B.dylib";
    /// <summary>
    /// Darwin resource numbers for setrlimit and getrlimit.
    /// </summary>
    private const int RlimitCpu = 0;
    private const int RlimitFsize = 1;
    private const int RlimitCore = 4;
    // FIOCLEX from <sys/filio.h>.
    private const ulong Fioclex = 0x20006601;
    // Darwin's RLIM_INFINITY, expressed as ulong.
    private const ulong DarwinRlimInfinity = long.MaxValue;

    [DllImport(LibSystem, SetLastError = true)]
    private static extern int execve([MarshalAs(UnmanagedType.LPUTF8Str)] string path, nint[] argv, nint[] envp);

    [DllImport(LibSystem)]
    private static extern void _exit(int status);

    [DllImport(LibSystem, SetLastError = true)]
    private static extern int sandbox_init([MarshalAs(UnmanagedType.LPUTF8Str)] string profile, ulong flags, out nint errorBuffer);

    [DllImport(LibSystem)]
    private static extern void sandbox_free_error(nint errorBuffer);

    [DllImport(LibSystem, SetLastError = true)]
    private static extern nint realpath([MarshalAs(UnmanagedType.LPUTF8Str)] string path, nint resolved);

    [DllImport(LibSystem)]
    private static extern void free(nint pointer);

    [DllImport(LibSystem)]
    private static extern int getdtablesize();

    [DllImport(LibSystem, SetLastError = true)]
    private static extern int ioctl(int fd, ulong request);

    [DllImport(LibSystem, SetLastError = true)]
    private static extern int setrlimit(int resource, ref Rlimit limit);

    [DllImport(LibSystem, SetLastError = true)]
    private static extern int getrlimit(int resource, out Rlimit limit);

    internal static void ApplyAndExec(LinuxSandboxLauncher.Policy policy)
    {
        // Paths are resolved before sandbox_init, while the process can still reach them; each
        // grant is decided as subpath or literal by whether it is a directory at this moment.
        var profile = BuildProfile(
            policy.ReadOnly.Select(Canonical).ToArray(),
            policy.ReadWrite.Select(Canonical).ToArray(),
            policy.Execute.Select(Canonical).ToArray());
        SetLimit(RlimitCpu, policy.CpuSeconds);
        SetLimit(RlimitFsize, policy.FileSizeBytes);
        // Core dumps are disabled so process memory is never written to disk.
        SetLimit(RlimitCore, 0);
        // Limits are applied before the profile is installed. A refused profile throws before any
        // exec, so the helper never runs unconfined.
        if (sandbox_init(profile, 0, out var error) != 0)
        {
            var detail = error == IntPtr.Zero ? "(no detail)" : Marshal.PtrToStringUTF8(error);
            if (error != IntPtr.Zero) sandbox_free_error(error);
            throw new InvalidOperationException("sandbox_init refused the profile: " + detail);
        }
        // The sandbox still allows operations on already-open descriptors, so they are marked
        // close-on-exec before the handoff.
        MarkDescriptorsCloseOnExec();
        LinuxSandboxLauncher.Exec(policy);
    }

    internal static string BuildProfile(
        IReadOnlyList<Grant> readOnly, IReadOnlyList<Grant> readWrite, IReadOnlyList<Grant> execute)
    {
        var profile = new StringBuilder();
        profile.AppendLine("(version 1)");
        profile.AppendLine("(deny default)");
        // Metadata reads are allowed everywhere; file contents remain confined to the grants below.
        profile.AppendLine("(allow file-read-metadata)");
        // Only the filesystem root itself is readable, not arbitrary directory contents.
        profile.AppendLine("(allow file-read-data (literal \"/\"))");
        profile.AppendLine("(allow sysctl-read)");
        profile.AppendLine("(allow signal (target self))");
        profile.AppendLine("(allow process-info* (target self))");
        // The .NET runtime generates machine code at run time.
        profile.AppendLine("(allow dynamic-code-generation)");
        profile.AppendLine("(allow file-read* (literal \"/dev/null\") (literal \"/dev/random\") (literal \"/dev/urandom\"))");
        profile.AppendLine("(allow file-write-data (literal \"/dev/null\"))");
        AppendRule(profile, "file-read*", readOnly.Concat(execute));
        // Libraries and executable text need executable mappings.
        AppendRule(profile, "file-map-executable", readOnly.Concat(execute));
        AppendRule(profile, "file-read* file-write*", readWrite);
        // Exec grants are always emitted as literal, so a directory in Execute permits exec of
        // that exact path only, never of files beneath it.
        AppendRule(profile, "process-exec", execute.Select(grant => grant with { IsDirectory = false }));
        return profile.ToString();
    }

    private static void AppendRule(StringBuilder profile, string operations, IEnumerable<Grant> grants)
    {
        // Distinct drops duplicate clauses, such as a path granted both read-only and execute.
        var clauses = grants
            .Select(grant => $"({(grant.IsDirectory ? "subpath" : "literal")} \"{Escape(grant.Path)}\")")
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        // With no grants the rule is skipped entirely, because an allow with no path filters would
        // apply to every path.
        if (clauses.Length == 0) return;
        profile.Append("(allow ").Append(operations);
        foreach (var clause in clauses) profile.Append(' ').Append(clause);
        profile.AppendLine(")");
    }

    internal static string Escape(string path)
    {
        // A null byte or newline in a policy path fails the launch; the profile is line-oriented text.
        if (path.Contains('\0') || path.Contains('\n'))
            throw new InvalidOperationException("A sandbox path contains a control character.");
        // Backslashes are escaped first so the backslashes added for quotes are not doubled.
        return path.Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("\"", "\\\"", StringComparison.Ordinal);
    }

    private static Grant Canonical(string path)
    {
        // With a null buffer, realpath allocates the result, so it must be released with free. A
        // path that does not exist fails the launch.
        var resolved = realpath(path, IntPtr.Zero);
        if (resolved == IntPtr.Zero)
            throw new InvalidOperationException(
                $"Sandbox path '{path}' could not be resolved ({Marshal.GetLastPInvokeError()}).");
        try
        {
            var value = Marshal.PtrToStringUTF8(resolved)!;
            // Symlinked locations such as /var resolve to their real paths (/private/var) here.
            return new Grant(value, Directory.Exists(value));
        }
        finally { free(resolved); }
    }

    private static void MarkDescriptorsCloseOnExec()
    {
        // Descriptors 0 to 2 stay open as the helper's standard streams. The scan is capped at
        // 65536, and failures on unopened descriptors are ignored.
        var last = Math.Min(getdtablesize(), 65536);
        for (var descriptor = 3; descriptor < last; descriptor++)
            ioctl(descriptor, Fioclex);
    }

    internal static ulong EffectiveLimit(ulong requested, ulong currentHard)
    {
        // For example, requested ulong.MaxValue with a hard limit of 2^63-1 gives 2^63-1, and
        // requested 60 with a hard limit of 30 gives 30.
        return Math.Min(Math.Min(requested, DarwinRlimInfinity), currentHard);
    }

    private static void SetLimit(int resource, ulong value)
    {
        if (getrlimit(resource, out var current) != 0)
            throw new InvalidOperationException($"getrlimit({resource}) failed ({Marshal.GetLastPInvokeError()}).");
        // RLIM_INFINITY is 2^63-1 on Darwin; the limit never exceeds it or the current hard limit.
        var hard = EffectiveLimit(value, current.Maximum);
        // Soft and hard limits are set equal, so the helper cannot raise its soft limit
        // afterwards, and a lowered hard limit cannot be raised again without privilege.
        var limit = new Rlimit { Current = hard, Maximum = hard };
        if (setrlimit(resource, ref limit) != 0)
            throw new InvalidOperationException($"setrlimit({resource}) failed ({Marshal.GetLastPInvokeError()}).");
    }

    /// <summary>
    /// These wrappers expose execve and _exit to the shared exec path. _exit skips managed cleanup.
    /// </summary>
    internal static int Execve(string path, nint[] argv, nint[] envp) => execve(path, argv, envp);
    internal static void Exit(int status) => _exit(status);

    /// <summary>
    /// IsDirectory selects a subpath clause covering the whole tree; otherwise the clause is
    /// literal.
    /// </summary>
    internal readonly record struct Grant(string Path, bool IsDirectory);

    /// <summary>
    /// Field order matches struct rlimit: the soft limit first, then the hard limit.
    /// </summary>
    private struct Rlimit
    {
        public ulong Current;
        public ulong Maximum;
    }
}
