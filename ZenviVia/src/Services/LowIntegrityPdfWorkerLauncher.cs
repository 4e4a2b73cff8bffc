/*
 * Starts a helper process in a capability-free Windows AppContainer, suspended, with its standard
 * streams redirected over anonymous pipes and already assigned to a caller-supplied Job Object.
 * Start runs the sequence: it creates the AppContainer profile and a per-launch scratch directory,
 * builds three pipes, duplicates the current token as a primary token, builds a three-entry
 * process attribute list, and calls CreateProcessAsUserW with an environment that points profile
 * and temp variables at the scratch directory. On success, the process, thread, parent pipe
 * streams, scratch path, resume API and ledger pass to the returned LowIntegrityWorkerHandles. On
 * failure, it terminates any created process, releases everything, and deletes the scratch
 * directory only after the process exit is confirmed.
 */
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace ZenviVia.Services;

/// <summary>Starts a redirected worker as a fresh low-integrity primary token.</summary>
internal static class LowIntegrityPdfWorkerLauncher
{
    private const string LowIntegritySid = "S-1-16-4096";
    /// <summary>
    /// Renderer and Tesseract workers get separate AppContainer names through ProfileNameFor, so
    /// each kind has its own SID and storage folder.
    /// </summary>
    private const string RendererAppContainerProfileName = "MinoVo.ZenviVia.PdfRenderer";
    private const string TesseractAppContainerProfileName = "MinoVo.ZenviVia.Tesseract";
    /// <summary>
    /// Attribute keys given to UpdateProcThreadAttribute in CreateProcessAttributeList for the
    /// handle list, the AppContainer security capabilities and the job list.
    /// </summary>
    private static readonly IntPtr ProcThreadAttributeHandleList = new(0x00020002);
    private static readonly IntPtr ProcThreadAttributeSecurityCapabilities = new(0x00020009);
    private static readonly IntPtr ProcThreadAttributeJobList = new(0x0002000D);
    /// <summary>
    /// Token access rights requested both when the current token is opened and when it is
    /// duplicated in CreatePrimaryToken.
    /// </summary>
    private const uint TokenDuplicate = 0x0002;
    private const uint TokenQuery = 0x0008;
    private const uint TokenAdjustDefault = 0x0080;
    private const uint TokenAssignPrimary = 0x0001;
    private const uint TokenAdjustSessionId = 0x0100;
    /// <summary>
    /// Impersonation level and token type for DuplicateTokenEx; TokenPrimary makes the duplicate
    /// usable with CreateProcessAsUserW.
    /// </summary>
    private const int SecurityImpersonation = 2;
    private const int TokenPrimary = 1;
    private const int TokenIntegrityLevel = 25;
    private const uint SeGroupIntegrity = 0x00000020;
    /// <summary>
    /// Creation flags for CreateProcessAsUserW: suspended so the worker does not run until resumed,
    /// no console window, a UTF-16 environment block, and a StartupInfoEx that carries an attribute
    /// list.
    /// </summary>
    private const uint CreateSuspended = 0x00000004;
    private const uint CreateNoWindow = 0x08000000;
    private const uint CreateUnicodeEnvironment = 0x00000400;
    private const uint ExtendedStartupInfoPresent = 0x00080000;
    /// <summary>
    /// Makes the child use the hStdInput, hStdOutput and hStdError pipe handles set in StartupInfo.
    /// </summary>
    private const int StartfUseStdHandles = 0x00000100;
    /// <summary>
    /// Mask and flag for SetHandleInformation; CreateRedirectionPipe clears inheritance with it on
    /// each parent pipe end.
    /// </summary>
    private const uint HandleFlagInherit = 0x00000001;
    private const int HResultAlreadyExists = unchecked((int)0x800700B7);

    /// <summary>
    /// Filled by CreateProcessAsUserW; Start wraps both raw handles in owning safe handles right
    /// after a successful call.
    /// </summary>
    private struct ProcessInformation
    {
        public IntPtr Process;
        public IntPtr Thread;
        public int ProcessId;
        public int ThreadId;
    }

    /// <summary>
    /// Mirrors SECURITY_ATTRIBUTES; Start sets InheritHandle so both ends of every new pipe begin
    /// inheritable.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SecurityAttributes
    {
        public int Length;
        public IntPtr Descriptor;
        public int InheritHandle;
    }

    /// <summary>
    /// Mirrors SECURITY_CAPABILITIES; the launcher passes a null capability array with a count of
    /// zero, so the AppContainer gets no capabilities.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SecurityCapabilities
    {
        public IntPtr AppContainerSid;
        public IntPtr Capabilities;
        public uint CapabilityCount;
        public uint Reserved;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SidAndAttributes
    {
        public IntPtr Sid;
        public uint Attributes;
    }

    /// <summary>
    /// Mirrors STARTUPINFOW; the Unicode charset marshals the string fields as UTF-16, and Start
    /// sets only cb, dwFlags and the three standard handles.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        public int cb;
        public string? lpReserved;
        public string? lpDesktop;
        public string? lpTitle;
        public int dwX;
        public int dwY;
        public int dwXSize;
        public int dwYSize;
        public int dwXCountChars;
        public int dwYCountChars;
        public int dwFillAttribute;
        public int dwFlags;
        public short wShowWindow;
        public short cbReserved2;
        public IntPtr lpReserved2;
        public IntPtr hStdInput;
        public IntPtr hStdOutput;
        public IntPtr hStdError;
    }

    /// <summary>
    /// Extended startup block; CreateProcessAsUserW reads AttributeList because
    /// ExtendedStartupInfoPresent is passed and cb holds the size of this whole struct.
    /// </summary>
    private struct StartupInfoEx
    {
        public StartupInfo StartupInfo;
        public IntPtr AttributeList;
    }

    private struct TokenMandatoryLabel
    {
        public SidAndAttributes Label;
    }

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(
        IntPtr process,
        uint access,
        out IntPtr token);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DuplicateTokenEx(
        IntPtr existing,
        uint access,
        IntPtr attributes,
        int impersonationLevel,
        int tokenType,
        out IntPtr duplicate);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool SetTokenInformation(
        IntPtr token,
        int informationClass,
        ref TokenMandatoryLabel information,
        int length);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool ConvertStringSidToSidW(
        string sid,
        out IntPtr resolved);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool ConvertSidToStringSidW(
        IntPtr sid,
        out IntPtr text);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern int GetLengthSid(IntPtr sid);

    /// <summary>
    /// Start passes the environment as one string whose entries are separated by null characters,
    /// built by BuildEnvironmentBlock.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessAsUserW(
        IntPtr token,
        string? applicationName,
        string commandLine,
        IntPtr processAttributes,
        IntPtr threadAttributes,
        bool bInheritHandles,
        uint creationFlags,
        string environment,
        string currentDirectory,
        ref StartupInfoEx startupInfo,
        out ProcessInformation information);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CreatePipe(
        out IntPtr readHandle,
        out IntPtr writeHandle,
        ref SecurityAttributes attributes,
        int size);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetHandleInformation(
        IntPtr handle,
        uint mask,
        uint flags);

    /// <summary>
    /// Called twice: first with a null list to learn the required size, then to initialize the
    /// allocated buffer.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool InitializeProcThreadAttributeList(
        IntPtr list,
        int attributeCount,
        int flags,
        ref IntPtr size);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool UpdateProcThreadAttribute(
        IntPtr list,
        uint flags,
        IntPtr attribute,
        IntPtr value,
        IntPtr size,
        IntPtr previousValue,
        IntPtr returnSize);

    [DllImport("kernel32.dll")]
    private static extern void DeleteProcThreadAttributeList(IntPtr list);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool TerminateProcess(
        SafeProcessHandle process,
        int exitCode);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint WaitForSingleObject(
        SafeProcessHandle process,
        uint milliseconds);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr LocalFree(IntPtr memory);

    [DllImport("advapi32.dll")]
    private static extern IntPtr FreeSid(IntPtr sid);

    [DllImport("ole32.dll")]
    private static extern void CoTaskMemFree(IntPtr memory);

    [DllImport("userenv.dll", CharSet = CharSet.Unicode)]
    private static extern int CreateAppContainerProfile(
        string appContainerName,
        string displayName,
        string description,
        IntPtr capabilities,
        uint capabilityCount,
        out IntPtr appContainerSid);

    [DllImport("userenv.dll", CharSet = CharSet.Unicode)]
    private static extern int DeriveAppContainerSidFromAppContainerName(
        string appContainerName,
        out IntPtr appContainerSid);

    [DllImport("userenv.dll", CharSet = CharSet.Unicode)]
    private static extern int GetAppContainerFolderPath(
        string appContainerSid,
        out IntPtr path);

    /// <summary>
    /// Start throws PlatformNotSupportedException when this is false.
    /// </summary>
    internal static bool IsSupported => OperatingSystem.IsWindows();

    /// <summary>Create a suspended redirected worker bound to its creation Job Object.</summary>
    internal static LowIntegrityWorkerHandles Start(
        string fileName,
        IReadOnlyList<string> arguments,
        string workingDirectory,
        IReadOnlyDictionary<string, string> environment,
        PdfWorkerAppContainerProfile profile,
        IWindowsJobHandle creationJob,
        ILowIntegrityWorkerResumeApi resumeApi,
        IPdfWorkerSandboxCleanup sandboxCleanup)
    {
        // Arguments are checked before anything is created, so a rejected call leaves nothing to
        // clean up.
        ArgumentException.ThrowIfNullOrWhiteSpace(fileName);
        ArgumentNullException.ThrowIfNull(arguments);
        ArgumentException.ThrowIfNullOrWhiteSpace(workingDirectory);
        ArgumentNullException.ThrowIfNull(environment);
        ArgumentNullException.ThrowIfNull(creationJob);
        ArgumentNullException.ThrowIfNull(resumeApi);
        ArgumentNullException.ThrowIfNull(sandboxCleanup);
        if (!IsSupported)
        {
            throw new PlatformNotSupportedException(
                "The low-integrity launcher is Windows-only.");
        }

        // Passed by reference to each CreatePipe call; InheritHandle = 1 makes both pipe ends
        // inheritable until CreateRedirectionPipe clears it on the parent end.
        var security = new SecurityAttributes
        {
            Length = Marshal.SizeOf<SecurityAttributes>(),
            InheritHandle = 1
        };

        // Every resource starts null or zero so the catch and finally blocks can tell what exists.
        // Each is set back to null once its ownership moves elsewhere, which stops it from being
        // released twice.
        SafeFileHandle? childInput = null;
        SafeFileHandle? childOutput = null;
        SafeFileHandle? childError = null;
        SafeFileHandle? parentInput = null;
        SafeFileHandle? parentOutput = null;
        SafeFileHandle? parentError = null;
        FileStream? inputStream = null;
        FileStream? outputStream = null;
        FileStream? errorStream = null;
        SafeProcessHandle? process = null;
        SafeWaitHandle? thread = null;
        var attributes = IntPtr.Zero;
        var handlesBuffer = IntPtr.Zero;
        var capabilitiesBuffer = IntPtr.Zero;
        var jobListBuffer = IntPtr.Zero;
        IntPtr token = IntPtr.Zero;
        IntPtr appContainerSid = IntPtr.Zero;
        string? sandboxDirectory = null;
        string? tempDirectory = null;
        WindowsPdfWorkerProfile? ledger = null;
        // Set only after the AppContainer profile exists; the catch block uses it to choose
        // between completing cleanup and discarding an unused ledger reservation.
        var sandboxCreated = false;
        try
        {
            // The ledger exists before the profile, so a failure inside ResolveAppContainerSid
            // still reaches DiscardUncreatedReservation.
            ledger = WindowsPdfWorkerProfile.Create(profile);
            appContainerSid = ResolveAppContainerSid(profile, ledger.Name);
            sandboxCreated = true;
            sandboxDirectory = CreateSandboxDirectory(appContainerSid, out tempDirectory);
            ledger.RecordProfileCreated(sandboxDirectory);
            // The child input pipe is read by the worker and written by the parent; output and
            // error run the other way, so forChildInput picks which end the worker receives.
            CreateRedirectionPipe(ref security, forChildInput: true, out childInput, out parentInput);
            CreateRedirectionPipe(ref security, forChildInput: false, out childOutput, out parentOutput);
            CreateRedirectionPipe(ref security, forChildInput: false, out childError, out parentError);
            // Each parent end moves into a FileStream and its handle variable is cleared, so from
            // here the stream alone owns and closes it.
            inputStream = new FileStream(parentInput!, FileAccess.Write);
            parentInput = null;
            outputStream = new FileStream(parentOutput!, FileAccess.Read);
            parentOutput = null;
            errorStream = new FileStream(parentError!, FileAccess.Read);
            parentError = null;

            // The duplicated token is closed in finally whether or not the process starts.
            token = CreatePrimaryToken();
            // The handle list names exactly the three child pipe ends, so although bInheritHandles
            // is true the worker inherits only those; the job entry puts the worker in creationJob
            // at creation, before its thread is resumed.
            attributes = CreateProcessAttributeList(
                appContainerSid,
                [childInput.DangerousGetHandle(),
                 childOutput.DangerousGetHandle(),
                 childError.DangerousGetHandle()],
                creationJob.DangerousGetHandle(),
                out handlesBuffer,
                out capabilitiesBuffer,
                out jobListBuffer);
            var startup = new StartupInfoEx
            {
                StartupInfo =
                {
                    cb = Marshal.SizeOf<StartupInfoEx>(),
                    dwFlags = StartfUseStdHandles,
                    hStdInput = childInput.DangerousGetHandle(),
                    hStdOutput = childOutput.DangerousGetHandle(),
                    hStdError = childError.DangerousGetHandle()
                },
                AttributeList = attributes
            };
            var commandLine = BuildCommandLine(fileName, arguments);
            // A case-insensitive copy lets the overrides below replace a caller value under any
            // casing, so a caller's "Temp" is overwritten by "TEMP" rather than kept alongside it.
            var values = new Dictionary<string, string>(environment, StringComparer.OrdinalIgnoreCase);
            // Profile and temp variables point into the scratch directory, and
            // DOTNET_EnableDiagnostics=0 turns off the .NET diagnostic endpoints in the worker.
            values["APPDATA"] = sandboxDirectory;
            values["DOTNET_EnableDiagnostics"] = "0";
            values["LOCALAPPDATA"] = sandboxDirectory;
            values["TEMP"] = tempDirectory;
            values["TMP"] = tempDirectory;
            values["USERPROFILE"] = sandboxDirectory;
            var block = BuildEnvironmentBlock(values);
            ledger.BeforeProcessCreation();
            // applicationName is null, so Windows takes the executable from the first quoted token
            // of commandLine.
            if (!CreateProcessAsUserW(
                    token,
                    null,
                    commandLine,
                    IntPtr.Zero,
                    IntPtr.Zero,
                    true,
                    CreateSuspended | CreateNoWindow | CreateUnicodeEnvironment | ExtendedStartupInfoPresent,
                    block,
                    profile == PdfWorkerAppContainerProfile.Tesseract
                        ? sandboxDirectory
                        : workingDirectory,
                    ref startup,
                    out var information))
            {
                // Read straight after the failed call so no later P/Invoke can overwrite the error
                // code.
                var error = Marshal.GetLastPInvokeError();
                throw new Win32Exception(error, $"Starting the low-integrity PDF worker failed (Win32 {error}).");
            }

            // Wrapped at once so the catch block can terminate and close the process if any later
            // step throws.
            process = new SafeProcessHandle(information.Process, ownsHandle: true);
            thread = new SafeWaitHandle(information.Thread, ownsHandle: true);
            ledger.RecordProcess(process, information.ProcessId);
            // The worker now holds its own inherited copies; closing the parent's copies of the
            // child ends lets reads on the output and error streams reach end-of-file once the
            // worker exits.
            childInput.Dispose();
            childOutput.Dispose();
            childError.Dispose();
            childError = null;
            childOutput = null;
            childInput = null;
            var handles = new LowIntegrityWorkerHandles(
                information.ProcessId,
                process,
                inputStream,
                outputStream,
                errorStream,
                sandboxDirectory,
                thread,
                resumeApi,
                sandboxCleanup,
                ledger);
            // Clearing the locals hands these resources to the handles object, so the catch and
            // finally blocks leave them alone.
            process = null;
            thread = null;
            errorStream = null;
            outputStream = null;
            inputStream = null;
            sandboxDirectory = null;
            ledger = null;
            return handles;
        }
        catch (Exception startupFailure)
        {
            // With no process created there is nothing to wait for, so exit counts as confirmed.
            var processExited = process is null;
            if (process is not null && !process.IsInvalid)
            {
                // Exit is confirmed only when the wait returns 0, meaning the process handle
                // signalled within 5000 ms; a timeout or failed wait leaves the scratch directory
                // in place.
                TerminateProcess(process, 1);
                var waitResult = WaitForSingleObject(process, 5000);
                processExited = waitResult == 0;
            }
            // Handles and streams are released whether or not exit was confirmed.
            childInput?.Dispose();
            childOutput?.Dispose();
            childError?.Dispose();
            inputStream?.Dispose();
            outputStream?.Dispose();
            errorStream?.Dispose();
            parentInput?.Dispose();
            parentOutput?.Dispose();
            parentError?.Dispose();
            thread?.Dispose();
            process?.Dispose();
            try
            {
                // An unconfirmed exit is raised as a cleanup failure so it is combined with the
                // startup failure instead of deleting files a running worker may still use.
                if (!processExited)
                {
                    throw new PdfWorkerSandboxCleanupException(
                        "The PDF worker exit could not be confirmed; scratch was retained.",
                        new IOException());
                }

                // sandboxDirectory is still null if the failure happened before
                // CreateSandboxDirectory returned.
                sandboxCleanup.DeleteOrThrow(sandboxDirectory);
                if (sandboxCreated)
                {
                    ledger?.CompleteCleanup();
                }
                else
                {
                    ledger?.DiscardUncreatedReservation();
                }
            }
            catch (PdfWorkerSandboxCleanupException cleanupFailure)
            {
                // A cleanup failure is thrown combined with the startup exception; any other
                // exception from cleanup propagates on its own.
                throw PdfWorkerSandboxCleanupException.Combine(startupFailure, cleanupFailure);
            }

            // With cleanup done, the original startup exception is rethrown with its stack trace.
            throw;
        }
        finally
        {
            // The attribute list and its buffers are needed only until CreateProcessAsUserW
            // returns, so they are freed here on both success and failure.
            if (attributes != IntPtr.Zero)
            {
                // The list is deleted before its own memory is freed, and the value buffers it
                // points into are freed after it.
                DeleteProcThreadAttributeList(attributes);
                Marshal.FreeHGlobal(attributes);
            }
            if (handlesBuffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(handlesBuffer);
            }
            if (capabilitiesBuffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(capabilitiesBuffer);
            }
            if (jobListBuffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(jobListBuffer);
            }
            if (appContainerSid != IntPtr.Zero)
            {
                // Releases the SID returned by CreateAppContainerProfile; the profile itself stays
                // registered.
                FreeSid(appContainerSid);
            }
            if (token != IntPtr.Zero)
            {
                CloseHandle(token);
            }
            // Non-null only on failure, because the success path hands the ledger off and clears
            // the local.
            ledger?.Dispose();
        }
    }

    /// <summary>
    /// Maps each supported profile to its AppContainer name; any other enum value throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    internal static string ProfileNameFor(PdfWorkerAppContainerProfile profile) => profile switch
    {
        PdfWorkerAppContainerProfile.Renderer => RendererAppContainerProfileName,
        PdfWorkerAppContainerProfile.Tesseract => TesseractAppContainerProfileName,
        _ => throw new ArgumentOutOfRangeException(nameof(profile))
    };

    /// <summary>Create a capability-free AppContainer profile and return its SID.</summary>
    private static IntPtr ResolveAppContainerSid(
        PdfWorkerAppContainerProfile profile,
        string profileName)
    {
        // Picks the display name and description for the profile; both kinds pass zero
        // capabilities.
        var renderer = profile == PdfWorkerAppContainerProfile.Renderer;
        var result = CreateAppContainerProfile(
            profileName,
            renderer ? "BrimeMex Money PDF renderer" : "BrimeMex Money Tesseract OCR",
            renderer
                ? "Capability-free local sandbox for untrusted PDF rendering."
                : "Capability-free local sandbox for untrusted local OCR.",
            IntPtr.Zero,
            0,
            out var sid);
        // CreateAppContainerProfile reports through an HRESULT, so any negative value is turned
        // into an exception.
        if (result < 0)
        {
            Marshal.ThrowExceptionForHR(result);
        }
        // Guards against a success code that still left the out SID unset.
        if (sid == IntPtr.Zero)
        {
            throw new InvalidOperationException("The PDF AppContainer profile returned no security identifier.");
        }

        return sid;
    }

    /// <summary>Create a fresh scratch directory under the profile's storage folder.</summary>
    private static string CreateSandboxDirectory(
        IntPtr appContainerSid,
        out string tempDirectory)
    {
        // GetAppContainerFolderPath takes the SID as text, so it is converted first; the converted
        // text is released with LocalFree once copied.
        if (!ConvertSidToStringSidW(appContainerSid, out var sidText))
        {
            throw new Win32Exception(
                Marshal.GetLastPInvokeError(),
                "Reading the PDF AppContainer SID failed.");
        }

        string sid;
        try
        {
            sid = Marshal.PtrToStringUni(sidText)
                ?? throw new InvalidOperationException("The PDF AppContainer SID was empty.");
        }
        finally
        {
            LocalFree(sidText);
        }

        // The returned path buffer is released with CoTaskMemFree once copied into a managed
        // string.
        var result = GetAppContainerFolderPath(sid, out var folderText);
        if (result < 0)
        {
            Marshal.ThrowExceptionForHR(result);
        }

        if (folderText == IntPtr.Zero)
        {
            throw new InvalidOperationException("The PDF AppContainer profile returned no storage folder.");
        }
        string folder;
        try
        {
            folder = Marshal.PtrToStringUni(folderText)
                ?? throw new InvalidOperationException("The PDF AppContainer folder was empty.");
        }
        finally
        {
            CoTaskMemFree(folderText);
        }

        // A fresh GUID in "N" form (32 hex digits, no hyphens) gives each launch its own scratch
        // directory under the profile's Temp folder.
        var directory = Path.Combine(folder, "Temp", Guid.NewGuid().ToString("N"));
        var folderInfo = new DirectoryInfo(folder);
        // The last two names of the profile folder are reused below; if either is blank the layout
        // cannot be rebuilt, so the call fails before creating anything.
        var packageParent = folderInfo.Parent?.Name;
        if (string.IsNullOrWhiteSpace(packageParent) || string.IsNullOrWhiteSpace(folderInfo.Name))
        {
            throw new InvalidOperationException("The PDF AppContainer package directory was invalid.");
        }

        // For a profile folder ending in Packages\p\AC this gives <directory>\Packages\p\AC\Temp,
        // which becomes the worker's TEMP and TMP.
        var scratchTemp = Path.Combine(
            [
                directory,
                "Packages",
                packageParent,
                folderInfo.Name,
                "Temp"
            ]);
        try
        {
            // CreateDirectory creates missing parents, so the second call builds every
            // intermediate folder under directory.
            Directory.CreateDirectory(directory);
            Directory.CreateDirectory(scratchTemp);
            tempDirectory = scratchTemp;
            return directory;
        }
        catch (Exception creationFailure)
        {
            // A partly created tree is removed before rethrowing; if that removal also fails, both
            // errors are raised together.
            try
            {
                PdfWorkerSandboxCleanup.Instance.DeleteOrThrow(directory);
            }
            catch (PdfWorkerSandboxCleanupException cleanupFailure)
            {
                throw PdfWorkerSandboxCleanupException.Combine(creationFailure, cleanupFailure);
            }

            throw;
        }
    }

    /// <summary>
    /// Requests termination with exit code 1 only for an open, valid handle; the result is not
    /// checked and the call does not wait for exit.
    /// </summary>
    internal static void TryTerminate(SafeProcessHandle process)
    {
        if (!process.IsInvalid && !process.IsClosed)
        {
            TerminateProcess(process, 1);
        }
    }

    /// <summary>
    /// Creates one anonymous pipe and splits it into a child end and a parent end, both returned as
    /// owning SafeFileHandle objects.
    /// </summary>
    private static void CreateRedirectionPipe(
        ref SecurityAttributes security,
        bool forChildInput,
        out SafeFileHandle childEnd,
        out SafeFileHandle parentEnd)
    {
        // A size of 0 asks for the system's default pipe buffer size.
        if (!CreatePipe(out var read, out var write, ref security, 0))
        {
            throw new Win32Exception(Marshal.GetLastPInvokeError(), "Creating a worker pipe failed.");
        }

        // For child input the worker reads and the parent writes; for output and error the worker
        // writes and the parent reads.
        var raw = forChildInput ? read : write;
        var parentRaw = forChildInput ? write : read;
        // Only the parent end loses inheritance, so the worker can inherit just its own end.
        if (!SetHandleInformation(parentRaw, HandleFlagInherit, 0))
        {
            // Both raw ends are closed here because neither has been wrapped in a safe handle yet.
            CloseHandle(read);
            CloseHandle(write);
            throw new Win32Exception(Marshal.GetLastPInvokeError(), "Clearing inheritance on the parent pipe end failed.");
        }
        childEnd = new SafeFileHandle(raw, ownsHandle: true);
        parentEnd = new SafeFileHandle(parentRaw, ownsHandle: true);
    }

    /// <summary>
    /// Returns a raw primary-token handle duplicated from the current process token; the caller
    /// must close it.
    /// </summary>
    private static IntPtr CreatePrimaryToken()
    {
        using var current = System.Diagnostics.Process.GetCurrentProcess();
        if (!OpenProcessToken(
                current.Handle,
                TokenDuplicate | TokenQuery | TokenAdjustDefault |
                TokenAssignPrimary | TokenAdjustSessionId,
                out var parent))
        {
            throw new Win32Exception(Marshal.GetLastPInvokeError(), "Opening the current token failed.");
        }

        try
        {
            // TokenPrimary yields a token CreateProcessAsUserW accepts; the AppContainer
            // restriction comes from the attribute list, not from this token.
            if (!DuplicateTokenEx(
                    parent,
                    TokenDuplicate | TokenQuery | TokenAdjustDefault | TokenAssignPrimary |
                    TokenAdjustSessionId,
                    IntPtr.Zero,
                    SecurityImpersonation,
                    TokenPrimary,
                    out var child))
            {
                throw new Win32Exception(Marshal.GetLastPInvokeError(), "Duplicating the worker token failed.");
            }

            return child;
        }
        finally
        {
            // The source token is closed whether duplication succeeded or failed.
            CloseHandle(parent);
        }
    }

    /// <summary>
    /// Builds a three-entry attribute list and returns it with the three buffers its entries point
    /// to; the caller frees list and buffers only after process creation.
    /// </summary>
    private static IntPtr CreateProcessAttributeList(
        IntPtr appContainerSid,
        IReadOnlyList<IntPtr> handles,
        IntPtr creationJob,
        out IntPtr handlesBuffer,
        out IntPtr capabilitiesBuffer,
        out IntPtr jobListBuffer)
    {
        // Outputs are zeroed first so a throw before any allocation leaves the caller nothing to
        // free.
        handlesBuffer = IntPtr.Zero;
        capabilitiesBuffer = IntPtr.Zero;
        jobListBuffer = IntPtr.Zero;
        // 0 and -1 are the null and invalid-handle values, rejected before any memory is
        // allocated.
        if (creationJob is 0 or -1)
        {
            throw new ArgumentException("The creation Job Object handle is invalid.", nameof(creationJob));
        }

        var size = IntPtr.Zero;
        // This sizing call reports failure by design; only the size it writes back is checked.
        InitializeProcThreadAttributeList(IntPtr.Zero, 3, 0, ref size);
        if (size == IntPtr.Zero)
        {
            throw new Win32Exception(Marshal.GetLastPInvokeError(), "Sizing the process attribute list failed.");
        }
        var list = Marshal.AllocHGlobal(size);
        var initialized = false;
        try
        {
            if (!InitializeProcThreadAttributeList(list, 3, 0, ref size))
            {
                throw new Win32Exception(
                    Marshal.GetLastPInvokeError(),
                    "Preparing the handle list failed.");
            }
            initialized = true;
            // One pointer-sized slot per handle; three handles take 24 bytes in a 64-bit process.
            handlesBuffer = Marshal.AllocHGlobal(IntPtr.Size * handles.Count);
            for (var i = 0; i < handles.Count; i++)
            {
                Marshal.WriteIntPtr(handlesBuffer, i * IntPtr.Size, handles[i]);
            }
            if (!UpdateProcThreadAttribute(
                    list,
                    0,
                    ProcThreadAttributeHandleList,
                    handlesBuffer,
                    IntPtr.Size * handles.Count,
                    IntPtr.Zero,
                    IntPtr.Zero))
            {
                throw new Win32Exception(Marshal.GetLastPInvokeError(), "Restricting inherited handles failed.");
            }
            // The struct is copied into unmanaged memory because the attribute list keeps a
            // pointer to the value rather than a copy of it.
            capabilitiesBuffer = Marshal.AllocHGlobal(Marshal.SizeOf<SecurityCapabilities>());
            Marshal.StructureToPtr(
                new SecurityCapabilities
                {
                    AppContainerSid = appContainerSid,
                    Capabilities = IntPtr.Zero,
                    CapabilityCount = 0,
                    Reserved = 0
                },
                capabilitiesBuffer,
                fDeleteOld: false);
            if (!UpdateProcThreadAttribute(
                    list,
                    0,
                    ProcThreadAttributeSecurityCapabilities,
                    capabilitiesBuffer,
                    Marshal.SizeOf<SecurityCapabilities>(),
                    IntPtr.Zero,
                    IntPtr.Zero))
            {
                throw new Win32Exception(
                    Marshal.GetLastPInvokeError(),
                    "Applying the capability-free PDF AppContainer failed.");
            }
            // A single job handle, so the job list holds one entry of IntPtr.Size bytes.
            jobListBuffer = Marshal.AllocHGlobal(IntPtr.Size);
            Marshal.WriteIntPtr(jobListBuffer, creationJob);
            if (!UpdateProcThreadAttribute(
                    list,
                    0,
                    ProcThreadAttributeJobList,
                    jobListBuffer,
                    IntPtr.Size,
                    IntPtr.Zero,
                    IntPtr.Zero))
            {
                throw new Win32Exception(
                    Marshal.GetLastPInvokeError(),
                    "Binding the PDF worker to its creation Job Object failed.");
            }

            return list;
        }
        catch
        {
            // DeleteProcThreadAttributeList applies only to an initialized list; the raw memory is
            // freed either way.
            if (initialized)
            {
                DeleteProcThreadAttributeList(list);
            }
            Marshal.FreeHGlobal(list);
            // Each freed buffer is reset to zero so the caller's finally does not free it a second
            // time.
            if (handlesBuffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(handlesBuffer);
                handlesBuffer = IntPtr.Zero;
            }
            if (capabilitiesBuffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(capabilitiesBuffer);
                capabilitiesBuffer = IntPtr.Zero;
            }
            if (jobListBuffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(jobListBuffer);
                jobListBuffer = IntPtr.Zero;
            }
            throw;
        }
    }

    /// <summary>
    /// The file name and each argument are quoted and escaped by AppendArgument and joined by
    /// single spaces; with no arguments the result is just the quoted file name.
    /// </summary>
    internal static string BuildCommandLine(string fileName, IReadOnlyList<string> arguments)
    {
        var builder = new StringBuilder();
        AppendArgument(builder, fileName);
        foreach (var argument in arguments)
        {
            builder.Append(' ');
            AppendArgument(builder, argument);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Quotes one argument so the standard Windows command-line parser reads it back unchanged;
    /// backslashes are counted and written only once the next character shows whether a quote
    /// follows them.
    /// </summary>
    private static void AppendArgument(StringBuilder builder, string argument)
    {
        builder.Append('"');
        var backslashes = 0;
        foreach (var character in argument)
        {
            if (character == '\\')
            {
                backslashes++;
                continue;
            }
            if (character == '"')
            {
                // Backslashes before a quote are doubled and one more escapes the quote itself:
                // the input a\"b becomes "a\\\"b".
                builder.Append('\\', backslashes * 2 + 1);
                backslashes = 0;
            }
            else if (backslashes > 0)
            {
                // Backslashes not followed by a quote are literal and written as they were.
                builder.Append('\\', backslashes);
                backslashes = 0;
            }
            builder.Append(character);
        }
        // Trailing backslashes are doubled because the closing quote follows: C:\dir\ becomes
        // "C:\dir\\", and an empty argument becomes "".
        builder.Append('\\', backslashes * 2);
        builder.Append('"');
    }

    /// <summary>
    /// Builds a Windows environment block: entries sorted case-insensitively by name, each written
    /// as name=value plus a null character, and one extra null ending the block, so {B=2, a=1}
    /// gives a=1\0B=2\0\0.
    /// </summary>
    internal static string BuildEnvironmentBlock(IReadOnlyDictionary<string, string> environment)
    {
        var builder = new StringBuilder();
        foreach (var pair in environment.OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase))
        {
            builder.Append(pair.Key).Append('=').Append(pair.Value).Append('\0');
        }
        builder.Append('\0');
        return builder.ToString();
    }
}
