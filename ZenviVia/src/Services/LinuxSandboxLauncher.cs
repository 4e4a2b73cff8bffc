using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace ZenviVia.Services;

/// <summary>
/// Confines the PDF worker process before it starts (sibling of
/// <see cref="MacSandboxLauncher"/>).
///
/// <para>When the trusted parent sets <see cref="PolicyEnvironmentVariable"/>,
/// this process applies resource limits, sets <c>PR_SET_NO_NEW_PRIVS</c>,
/// restricts itself with a Landlock ruleset built from the policy's paths,
/// installs a seccomp filter, marks every descriptor above 2 close-on-exec
/// and replaces itself with the policy's target.</para>
///
/// <para>Every step fails closed: any error exits with
/// <see cref="FailureExitCode"/> instead of running the worker unconfined.</para>
/// </summary>
internal static class LinuxSandboxLauncher
{
    /// <summary>Set by the trusted managed caller for exactly the confined hop.</summary>
    public const string PolicyEnvironmentVariable = "GPM_PDF_SANDBOX_POLICY";

    public const int FailureExitCode = 71;
    public const int PolicySchemaVersion = 2;

    // Landlock syscall numbers, the same on x86_64 and aarch64.
    private const long SysLandlockCreateRuleset = 444;
    private const long SysLandlockAddRule = 445;
    private const long SysLandlockRestrictSelf = 446;
    private const uint LandlockCreateRulesetVersion = 1;
    private const int LandlockRulePathBeneath = 1;

    // landlock_access_fs bit values up to ABI 5.
    internal const ulong FsExecute = 1UL << 0;
    internal const ulong FsWriteFile = 1UL << 1;
    internal const ulong FsReadFile = 1UL << 2;
    internal const ulong FsReadDir = 1UL << 3;
    internal const ulong FsRemoveDir = 1UL << 4;
    internal const ulong FsRemoveFile = 1UL << 5;
    internal const ulong FsMakeChar = 1UL << 6;
    internal const ulong FsMakeDir = 1UL << 7;
    internal const ulong FsMakeReg = 1UL << 8;
    internal const ulong FsMakeSock = 1UL << 9;
    internal const ulong FsMakeFifo = 1UL << 10;
    internal const ulong FsMakeBlock = 1UL << 11;
    internal const ulong FsMakeSym = 1UL << 12;
    internal const ulong FsRefer = 1UL << 13;
    internal const ulong FsTruncate = 1UL << 14;
    internal const ulong FsIoctlDev = 1UL << 15;

    // landlock_access_net (bit0 bind, bit1 connect) and landlock_scope (bit0, bit1).
    internal const ulong NetBindTcp = 1UL << 0;
    internal const ulong NetConnectTcp = 1UL << 1;
    internal const ulong ScopeAbstractUnixSocket = 1UL << 0;
    internal const ulong ScopeSignal = 1UL << 1;

    // Rights that mean something on a regular file; passing a directory rule's
    // mask to a file rule makes landlock_add_rule reject the whole rule.
    internal const ulong FileOnlyRights =
        FsExecute | FsWriteFile | FsReadFile | FsTruncate | FsIoctlDev;

    private const int PrSetNoNewPrivs = 38;
    private const int RlimitCpu = 0;
    private const int RlimitFsize = 1;
    private const int RlimitData = 2;
    private const int RlimitCore = 4;

    private const long SysCloseRange = 436;
    private const int CloseRangeCloexec = 4;

    private const long SysSeccomp = 317;
    private const uint SeccompSetModeFilter = 1;
    private const int OPath = 0x200000;
    private const int OCloexec = 0x80000;

    // Classic BPF instruction codes and seccomp return values.
    private const ushort BpfLdWAbs = 0x20;
    private const ushort BpfJeqK = 0x15;
    private const ushort BpfJgeK = 0x35;
    private const ushort BpfJsetK = 0x45;
    private const ushort BpfRetK = 0x06;
    private const uint AuditArchX8664 = 0xC000003E;
    private const uint RetKillProcess = 0x80000000;
    private const uint RetAllow = 0x7FFF0000;
    private const uint RetErrno = 0x00050000;

    // Errno values returned for denied syscalls. clone3 carries its flags
    // behind an opaque pointer, so it fails with ENOSYS for glibc to fall
    // back to clone.
    internal const uint Eperm = 1;
    internal const uint Eacces = 13;
    internal const uint Enosys = 38;

    // Legacy clone's fork-vs-thread distinction lives in argument 0 itself.
    private const uint CloneThread = 0x00010000;
    private const uint SysClone = 56;
    private const uint Arg0Low = 16;

    internal static readonly (uint Number, uint Errno)[] DeniedSyscalls =
    [
        (57, Eperm),      // fork
        (58, Eperm),      // vfork
        (435, Enosys),    // clone3 (opaque flags; glibc falls back to clone)
        (101, Eperm),     // ptrace
        (310, Eperm),     // process_vm_readv
        (311, Eperm),     // process_vm_writev
        (425, Eperm),     // io_uring_setup
        (426, Eperm),     // io_uring_enter
        (427, Eperm),     // io_uring_register
        (321, Eperm),     // bpf
        (323, Eperm),     // userfaultfd
        (298, Eperm),     // perf_event_open
        (246, Eperm),     // kexec_load
        (165, Eperm),     // mount
        (272, Eperm),     // unshare
        (308, Eperm),     // setns
        (248, Eperm),     // add_key
        (249, Eperm),     // request_key
        (250, Eperm),     // keyctl
        (29, Eperm),      // shmget
        (30, Eperm),      // shmat
        (31, Eperm),      // shmctl
        (67, Eperm),      // shmdt
        (64, Eperm),      // semget
        (65, Eperm),      // semop
        (66, Eperm),      // semctl
        (220, Eperm),     // semtimedop
        (68, Eperm),      // msgget
        (69, Eperm),      // msgsnd
        (70, Eperm),      // msgrcv
        (71, Eperm),      // msgctl
        (240, Eperm),     // mq_open
        (241, Eperm),     // mq_unlink
        (242, Eperm),     // mq_timedsend
        (243, Eperm),     // mq_timedreceive
        (244, Eperm),     // mq_notify
        (245, Eperm),     // mq_getsetattr
        (41, Eacces),     // socket
        (424, Eperm),     // pidfd_send_signal
    ];

    /// <summary>Denied only while targeting some other thread or process.</summary>
    internal static readonly (uint Number, bool Reversed)[] SelfOnlySyscalls =
    [
        (62, false),      // kill — allowed only for the worker's own tgid
        (200, false),     // tkill
        (234, false),     // tgkill
        (129, false),     // rt_sigqueueinfo
        (297, false),     // rt_tgsigqueueinfo
        (302, true),      // prlimit64 — allowed only for pid 0 (the caller)
    ];

    /// <summary>
    /// If this process was spawned by the trusted managed parent as the
    /// sandbox launcher, restrict it, close inherited descriptors on exec,
    /// and replace this process with the policy-named target.
    /// </summary>
    internal static void ExecIfRequested()
    {
        var encoded = Environment.GetEnvironmentVariable(PolicyEnvironmentVariable);
        // Without the variable this is an ordinary process and starts normally.
        if (encoded is null) return;

        try
        {
            var policy = ParsePolicy(encoded);
            if (OperatingSystem.IsMacOS())
                MacSandboxLauncher.ApplyAndExec(policy);
            else if (OperatingSystem.IsLinux())
            {
                // The syscall table is x86_64's.
                if (RuntimeInformation.ProcessArchitecture != Architecture.X64)
                    throw new PlatformNotSupportedException(
                        "The Linux worker sandbox supports x64 only.");
                ApplyAndExec(policy);
            }
            else throw new PlatformNotSupportedException(
                "A worker sandbox was requested on a platform without one.");
        }
        catch (Exception ex)
        {
            // Any parse or setup error ends the process here rather than continuing unconfined.
            Fail(ex.Message);
        }

        // Reached only if the platform path returned without replacing the process.
        Fail("execve returned.");
    }

    /// <summary>Every field is required.</summary>
    internal sealed record Policy(
        string Target,
        IReadOnlyList<string> Argv,
        IReadOnlyDictionary<string, string> Environment,
        IReadOnlyList<string> ReadOnly,
        IReadOnlyList<string> ReadWrite,
        IReadOnlyList<string> Execute,
        int MinimumLandlockAbi,
        ulong CpuSeconds,
        ulong FileSizeBytes,
        ulong DataBytes);

    internal static Policy ParsePolicy(string json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        Require(root.GetProperty("schemaVersion").GetInt32() == PolicySchemaVersion,
            "Unknown sandbox policy schema.");

        var policy = new Policy(
            Target: root.GetProperty("target").GetString()!,
            Argv: [.. root.GetProperty("argv").EnumerateArray()
                .Select(e => e.GetString()!)],
            Environment: root.GetProperty("environment").EnumerateObject()
                .ToDictionary(p => p.Name, p => p.Value.GetString()!, StringComparer.Ordinal),
            ReadOnly: [.. root.GetProperty("readOnly").EnumerateArray()
                .Select(e => e.GetString()!)],
            ReadWrite: [.. root.GetProperty("readWrite").EnumerateArray()
                .Select(e => e.GetString()!)],
            Execute: [.. root.GetProperty("execute").EnumerateArray()
                .Select(e => e.GetString()!)],
            MinimumLandlockAbi: root.GetProperty("minimumLandlockAbi").GetInt32(),
            CpuSeconds: root.GetProperty("cpuSeconds").GetUInt64(),
            FileSizeBytes: root.GetProperty("fileSizeBytes").GetUInt64(),
            DataBytes: root.GetProperty("dataBytes").GetUInt64());

        // A relative target would resolve against whatever the current directory is at exec.
        Require(Path.IsPathFullyQualified(policy.Target),
            "The sandbox target is not an absolute path.");
        Require(policy.Argv.Count >= 1, "The sandbox argv is empty.");
        // Target must be listed under Execute, or Landlock would refuse the execve below.
        Require(policy.Execute.Contains(policy.Target, StringComparer.Ordinal),
            "The sandbox target is not executable under the policy.");
        // A policy variable reaching the worker would make it run this launcher again.
        Require(!policy.Environment.ContainsKey(PolicyEnvironmentVariable),
            "The confined environment may not carry the policy itself.");
        Require(policy.MinimumLandlockAbi >= 1,
            "A Landlock ABI of at least 1 is required.");
        // A zero limit would leave no CPU time, file size or data segment for the worker at all.
        Require(policy.CpuSeconds > 0 && policy.FileSizeBytes > 0 && policy.DataBytes != 0,
            "The sandbox limits must be positive.");

        foreach (var path in policy.ReadOnly.Concat(policy.ReadWrite).Concat(policy.Execute))
            Require(Path.IsPathFullyQualified(path),
                $"Sandbox path '{path}' is not absolute.");

        return policy;
    }

    private static void ApplyAndExec(Policy policy)
    {
        // rlimits survive execve; a zero core limit keeps the worker's memory
        // out of core dumps.
        SetLimit(RlimitCpu, policy.CpuSeconds);
        SetLimit(RlimitFsize, policy.FileSizeBytes);
        // rlimits survive execve, and a zero core limit keeps the worker's memory out of core
        // dumps.
        SetLimit(RlimitCore, 0);
        SetLimit(RlimitData, policy.DataBytes);

        // no_new_privs must be set before an unprivileged process may call landlock_restrict_self
        // or install a seccomp filter. It also keeps setuid or file capabilities from taking
        // effect on the execve below.
        Require(prctl(PrSetNoNewPrivs, 1, 0, 0, 0) == 0,
            $"PR_SET_NO_NEW_PRIVS failed ({Marshal.GetLastPInvokeError()}).");

        // With a null attribute, size 0 and the version flag, this returns the highest Landlock
        // ABI the kernel supports rather than a descriptor. A kernel without Landlock returns -1,
        // which fails the check because the policy minimum is at least 1.
        var abi = (int)Syscall(SysLandlockCreateRuleset, 0, 0,
            (nint)LandlockCreateRulesetVersion);
        Require(abi >= policy.MinimumLandlockAbi,
            $"Landlock ABI {abi} is below the required {policy.MinimumLandlockAbi}.");

        var handledFs = HandledFsRights(abi);
        var attr = new RulesetAttr
        {
            HandledAccessFs = handledFs,
            HandledAccessNet = abi >= 4 ? NetBindTcp | NetConnectTcp : 0,
            Scoped = abi >= 6 ? ScopeAbstractUnixSocket | ScopeSignal : 0,
        };
        // The attribute size tells the kernel which fields it is given, 8 bytes per ulong field.
        // Below ABI 4 only the filesystem mask is passed (8). ABI 4 and 5 add the network mask
        // (16). ABI 6 adds scopes (24). Passing a field the running kernel does not know would
        // make the call fail.
        var ruleset = abi switch { >= 6 => 24, >= 4 => 16, _ => 8 };
        var rulesetFd = (int)SyscallRef(SysLandlockCreateRuleset, ref attr,
            (nint)ruleset, 0);
        Require(rulesetFd >= 0,
            $"landlock_create_ruleset failed ({Marshal.GetLastPInvokeError()}).");

        const ulong readOnly = FsReadFile | FsReadDir;
        // Read-write paths may create, remove, rename and truncate regular files and directories.
        // They may not execute, create device nodes, sockets or fifos, or issue device ioctls.
        var readWrite = handledFs & ~(FsExecute | FsMakeChar | FsMakeSock | FsMakeFifo
            | FsMakeBlock | FsIoctlDev);
        foreach (var path in policy.ReadOnly) AddPathRule(rulesetFd, path, readOnly, handledFs);
        foreach (var path in policy.ReadWrite) AddPathRule(rulesetFd, path, readWrite, handledFs);
        foreach (var path in policy.Execute)
            AddPathRule(rulesetFd, path, readOnly | FsExecute, handledFs);

        Require(Syscall(SysLandlockRestrictSelf, rulesetFd, 0, 0) == 0,
            $"landlock_restrict_self failed ({Marshal.GetLastPInvokeError()}).");

        // execve keeps the pid, so this process's own tgid is the worker's tgid once the target
        // replaces it.
        InstallSeccomp(checked((uint)Environment.ProcessId));

        // Nothing but fds 0-2 survives into the worker: in particular this
        // process must not keep an ambient directory fd granting read or
        // write regardless of what was just decided.
        Require(Syscall(SysCloseRange, 3, unchecked((nint)uint.MaxValue), CloseRangeCloexec) == 0,
            $"close_range failed ({Marshal.GetLastPInvokeError()}).");

        Exec(policy);
    }

    /// <summary>Minimum Landlock ABI 1 keeps the filesystem rules without
    /// refer/truncate/ioctl_dev (ABI 2/3/5); they are requested only when the
    /// running kernel already proved it understands them.</summary>
    internal static ulong HandledFsRights(int abi)
    {
        ulong rights = FsExecute | FsWriteFile | FsReadFile | FsReadDir | FsRemoveDir
            | FsRemoveFile | FsMakeChar | FsMakeDir | FsMakeReg | FsMakeSock
            | FsMakeFifo | FsMakeBlock | FsMakeSym;
        // Refer, truncate and ioctl_dev are handled only when the detected ABI provides them;
        // asking an older kernel for unknown bits would fail ruleset creation.
        if (abi >= 2) rights |= FsRefer;
        if (abi >= 3) rights |= FsTruncate;
        if (abi >= 5) rights |= FsIoctlDev;
        return rights;
    }

    private static void AddPathRule(int rulesetFd, string path, ulong requested, ulong handled)
    {
        var parentFd = open(path, OPath | OCloexec);
        Require(parentFd >= 0,
            $"Sandbox path '{path}' cannot be opened ({Marshal.GetLastPInvokeError()}).");

        var isDirectory = Directory.Exists(path);
        // Rights the ruleset does not handle cannot appear in a rule, so the requested mask is
        // narrowed to what this ABI handles.
        var allowed = requested & handled;
        // File rules keep only file rights, since directory-only bits would make landlock_add_rule
        // reject the rule.
        if (!isDirectory) allowed &= FileOnlyRights;

        var rule = new PathBeneathAttr { AllowedAccess = allowed, ParentFd = parentFd };
        Require(SyscallRef(SysLandlockAddRule, rulesetFd, LandlockRulePathBeneath,
                ref rule, 0) == 0,
            $"landlock_add_rule failed for '{path}' ({Marshal.GetLastPInvokeError()}).");

        // The rule is already registered in the ruleset, so the path descriptor is no longer
        // needed here.
        close(parentFd);
    }

    /// <summary>The exact post-Landlock seccomp program.</summary>
    internal static SockFilter[] BuildSeccompProgram(uint ownTgid)
    {
        // The filter compares only the low 32 bits of argument 0. Zero would collide with the
        // prlimit64 "self" form, and values above int.MaxValue are not valid pid_t values.
        if (ownTgid > int.MaxValue || ownTgid == 0)
            throw new ArgumentOutOfRangeException(nameof(ownTgid),
                "A worker tgid is a positive pid_t.");

        // A classic-BPF jump offset is a single byte, so each check branches
        // only over its own few instructions; a foreign architecture or the
        // x32 ABI is killed outright.
        var program = new List<SockFilter>
        {
            Stmt(BpfLdWAbs, 4), // seccomp_data.arch
            Jump(BpfJeqK, AuditArchX8664, 1, 0),
            Stmt(BpfRetK, RetKillProcess),
            Stmt(BpfLdWAbs, 0), // seccomp_data.nr
            // x32 ABI syscall numbers have the 0x40000000 bit set.
            Jump(BpfJgeK, 0x4000_0000, 0, 1),
            Stmt(BpfRetK, RetKillProcess),
        };

        foreach (var (number, errno) in DeniedSyscalls)
        {
            program.Add(Jump(BpfJeqK, number, 0, 1));
            program.Add(Stmt(BpfRetK, RetErrno | errno));
        }

        foreach (var (number, reversed) in SelfOnlySyscalls)
        {
            // On a different syscall number, jump 4 instructions to the next entry. On a match,
            // load the low 32 bits of argument 0; offset 16 is args[0] in seccomp_data on
            // little-endian x86_64.
            program.Add(Jump(BpfJeqK, number, 0, 4));
            program.Add(Stmt(BpfLdWAbs, Arg0Low));
            // Only the worker's own tgid (pid 0 for the reversed entries) passes.
            program.Add(Jump(BpfJeqK, reversed ? 0u : ownTgid, 0, 1));
            program.Add(Stmt(BpfRetK, RetAllow));
            program.Add(Stmt(BpfRetK, RetErrno | Eperm));
        }

        // Process fork / new mm only; pthread_create keeps working.
        program.Add(Jump(BpfJeqK, SysClone, 0, 4));
        program.Add(Stmt(BpfLdWAbs, Arg0Low));
        // When the CLONE_THREAD bit is set, jt 0 falls through to Allow. Otherwise jf 1 lands on
        // EPERM, so only thread creation gets through legacy clone.
        program.Add(Jump(BpfJsetK, CloneThread, 0, 1));
        program.Add(Stmt(BpfRetK, RetAllow));
        program.Add(Stmt(BpfRetK, RetErrno | Eperm));

        // Anything not matched above is allowed. The filter only subtracts from what Landlock
        // already permits.
        program.Add(Stmt(BpfRetK, RetAllow));
        return [.. program];
    }

    private static SockFilter Stmt(ushort code, uint k) =>
        new() { Code = code, K = k };

    private static SockFilter Jump(ushort code, uint k, byte jt, byte jf) =>
        new() { Code = code, Jt = jt, Jf = jf, K = k };

    private static void InstallSeccomp(uint ownTgid)
    {
        var program = BuildSeccompProgram(ownTgid);
        // The array is pinned so the garbage collector cannot move it while the kernel reads it
        // through the raw pointer.
        var pinned = GCHandle.Alloc(program, GCHandleType.Pinned);
        try
        {
            var prog = new SockFprog
            {
                Length = (ushort)program.Length,
                Filter = pinned.AddrOfPinnedObject(),
            };
            Require(SyscallRef(SysSeccomp, (nint)SeccompSetModeFilter, 0, ref prog) == 0,
                $"seccomp filter install failed ({Marshal.GetLastPInvokeError()}).");
        }
        finally
        {
            pinned.Free();
        }
    }

    internal static void Exec(Policy policy)
    {
        var argv = ToNullTerminated(policy.Argv);
        var envp = ToNullTerminated([.. policy.Environment.Select(pair => pair.Key + "=" + pair.Value)]);

        if (OperatingSystem.IsMacOS())
            MacSandboxLauncher.Execve(policy.Target, argv, envp);
        else
            execve(policy.Target, argv, envp);

        // execve returns only on failure; success never comes back here.
        Fail($"execve '{policy.Target}' failed ({Marshal.GetLastPInvokeError()}).");
    }

    private static nint[] ToNullTerminated(IReadOnlyList<string> values)
    {
        // The extra last slot stays zero as the NULL terminator execve requires. The strings are
        // never freed because execve replaces the image, or Fail exits.
        var pointers = new nint[values.Count + 1];
        for (var index = 0; index < values.Count; index++)
            pointers[index] = Marshal.StringToCoTaskMemUTF8(values[index]);
        return pointers;
    }

    /// <summary>
    /// Field order must match landlock_ruleset_attr; only the prefix given by the size argument is
    /// read.
    /// </summary>
    private struct RulesetAttr
    {
        public ulong HandledAccessFs;
        public ulong HandledAccessNet;
        public ulong Scoped;
    }

    /// <summary>
    /// The kernel's landlock_path_beneath_attr is packed to 12 bytes. Default alignment would pad
    /// it to 16 and shift what the kernel reads.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct PathBeneathAttr
    {
        public ulong AllowedAccess;
        public int ParentFd;
    }

    private struct Rlimit
    {
        public ulong Current;
        public ulong Maximum;
    }

    /// <summary>
    /// Layout mirrors the kernel's 8-byte sock_filter: code, jt, jf, k.
    /// </summary>
    internal struct SockFilter
    {
        public ushort Code;
        public byte Jt;
        public byte Jf;
        public uint K;
    }

    /// <summary>
    /// Default alignment places Filter at offset 8, matching struct sock_fprog on 64-bit.
    /// </summary>
    private struct SockFprog
    {
        public ushort Length;
        public nint Filter;
    }

    private static void SetLimit(int resource, ulong value)
    {
        // Soft and hard limits are equal, so the confined worker cannot raise them again.
        var rlimit = new Rlimit { Current = value, Maximum = value };
        Require(setrlimit(resource, ref rlimit) == 0,
            $"setrlimit({resource}) failed ({Marshal.GetLastPInvokeError()}).");
    }

    private static void Require(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException(message);
    }

    private static void Fail(string message)
    {
        try
        {
            // Raw UTF-8 bytes straight to the standard error stream.
            var line = Encoding.UTF8.GetBytes(
                "GPM sandbox launcher refused to start the worker: " + message + "\n");
            using var standardError = Console.OpenStandardError();
            standardError.Write(line);
            standardError.Flush();
        }
        catch { /* best effort only; the exit code is the contract */ }

        // On macOS the sibling exit routine is used first; _exit follows in case it returns.
        if (OperatingSystem.IsMacOS()) MacSandboxLauncher.Exit(FailureExitCode);
        // _exit skips managed shutdown and finalizers, so nothing else runs after the refusal.
        _exit(FailureExitCode);
    }

    [DllImport("libc", EntryPoint = "syscall", SetLastError = true)]
    private static extern long Syscall(long number, nint a1, nint a2, nint a3);

    [DllImport("libc", EntryPoint = "syscall", SetLastError = true)]
    private static extern long SyscallRef(long number, ref RulesetAttr attr, nint size, nint flags);

    [DllImport("libc", EntryPoint = "syscall", SetLastError = true)]
    private static extern long SyscallRef(long number, nint rulesetFd, nint ruleType,
        ref PathBeneathAttr attr, nint flags);

    [DllImport("libc", EntryPoint = "syscall", SetLastError = true)]
    private static extern long SyscallRef(long number, nint operation, nint flags,
        ref SockFprog program);

    [DllImport("libc", EntryPoint = "prctl", SetLastError = true)]
    private static extern int prctl(int option, nint arg2, nint arg3, nint arg4, nint arg5);

    [DllImport("libc", EntryPoint = "setrlimit", SetLastError = true)]
    private static extern int setrlimit(int resource, ref Rlimit limit);

    [DllImport("libc", EntryPoint = "open", SetLastError = true)]
    private static extern int open([MarshalAs(UnmanagedType.LPUTF8Str)] string path, int flags);

    [DllImport("libc", EntryPoint = "close", SetLastError = true)]
    private static extern int close(int fd);

    [DllImport("libc", EntryPoint = "execve", SetLastError = true)]
    private static extern int execve(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string path,
        nint[] argv,
        nint[] envp);

    [DllImport("libc", EntryPoint = "_exit")]
    private static extern void _exit(int status);
}
