/*
 * Keeps a durable ownership record for each Windows app-container profile that a PDF worker uses,
 * so that profiles left behind by a crash can be found and removed later. Create first recovers
 * abandoned records for the same role, then opens an exclusive JSON lease in a locked registry
 * directory. The caller then advances the record through the stages creating-profile, prelaunch,
 * creating-worker and started, and every Save rewrites the whole file. Each save stamps a
 * wall-clock sample and a tick sample, which PredatesCurrentBoot later compares. CompleteCleanup
 * deletes the profile and only then marks the lease file for deletion, which takes effect when
 * Dispose closes the handle.
 */
using System.Buffers;
using System.Net.Sockets;
using System.Text.Json;
using ZenviVia.Core;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Microsoft.Win32.SafeHandles;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Core;

namespace ZenviVia.Services;

#nullable disable

internal sealed partial class WindowsPdfWorkerProfile : IDisposable
{
    /// <summary>FILE_TIME and GetTickCount64 sample boot and save independently.
    /// A restart can make the tick difference negative even for retained scratch,
    /// and either clock can move by more than NTP's short drift allowance. Normal
    /// saves refresh both samples, leaving abandoned scratch a ten-minute clock
    /// margin without an artificially long scratch lifetime.</summary>
    internal static readonly TimeSpan BootClockTolerance = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Opened with share mode zero, so no other handle can open the registry file while this
    /// instance holds it. Save writes through this handle, and the deletion mark is set on it.
    /// </summary>
    private readonly FileStream _lease;
    /// <summary>
    /// Supplies the registry path, both clocks, the exit probe and the profile deleter.
    /// DefaultOwnership wires these to the real clocks, WorkerExited and DeleteOwnedProfile.
    /// </summary>
    private readonly WindowsPdfWorkerOwnership _ownership;
    /// <summary>
    /// Only ever replaced through with-expressions, and each replacement is followed by Save, so
    /// the file on disk tracks the latest stage.
    /// </summary>
    private OwnerRecord _record;
    private bool _disposed;

    /// <remarks>The owner stores the process identity with its exact creation time,
    /// kept as a FILE_TIME value.</remarks>
    internal sealed record OwnerRecord(string Profile, string Stage, int ProcessId,
        long Created, string PackageDirectory, long? SavedFileTimeUtc = null,
        long? SavedTickMs = null);

    /// <summary>
    /// Reports the process creation time as a FILE_TIME, which serves as the identity check
    /// alongside the process id.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetProcessTimes(SafeProcessHandle handle,
        out long created, out long exited, out long kernel, out long user);

    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    private static extern SafeProcessHandle OpenProcess(uint access, bool inherit, int processId);

    /// <summary>
    /// Called with a zero timeout as a poll; a result of zero means the process object is signaled,
    /// that is, the process has exited.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint WaitForSingleObject(SafeProcessHandle handle, uint timeout);

    /// <summary>
    /// Used here only to set the delete-on-close disposition of the lease handle.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetFileInformationByHandle(SafeFileHandle handle,
        int informationClass, byte[] information, uint length);

    /// <summary>
    /// Called directly so the lease handle can carry Delete access, which changing the file
    /// disposition requires.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode,
        SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(string path, uint access,
        uint share, IntPtr security, uint disposition, uint flags, IntPtr template);

    /// <summary>
    /// Returns an HRESULT where a negative value means failure; the SID it yields is released with
    /// FreeSid.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("userenv.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int DeriveAppContainerSidFromAppContainerName(string name,
        out IntPtr sid);

    [System.Runtime.InteropServices.DllImport("userenv.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int DeleteAppContainerProfile(string name);

    /// <summary>
    /// The returned folder string is released with FreeCoTaskMem.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("userenv.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int GetAppContainerFolderPath(string sid, out IntPtr path);

    /// <summary>
    /// The returned text is released with LocalFree.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool ConvertSidToStringSidW(IntPtr sid, out IntPtr text);

    [System.Runtime.InteropServices.DllImport("advapi32.dll")]
    private static extern IntPtr FreeSid(IntPtr sid);

    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr memory);

    /// <summary>
    /// Private, so instances come only from Create, after the lease exists and the first record has
    /// been saved.
    /// </summary>
    private WindowsPdfWorkerProfile(FileStream lease, OwnerRecord record,
        WindowsPdfWorkerOwnership ownership)
    {
        _lease = lease;
        _record = record;
        _ownership = ownership;
    }

    internal string Name => _record.Profile;

    /// <summary>
    /// Produces a name such as "MinoVo.GPM.Renderer." followed by 32 hex digits, the only shape
    /// that IsOwnedName and RolePrefix accept. An unlisted role throws.
    /// </summary>
    internal static string NewName(PdfWorkerAppContainerProfile role) =>
        // Only GUID text is joined to a fixed role literal: no runtime path text,
        // document bytes, or process output can become this owner-file name.
        string.Concat("MinoVo.GPM.", role switch
        {
            PdfWorkerAppContainerProfile.Renderer => "Renderer",
            PdfWorkerAppContainerProfile.Tesseract => "Tesseract",
            _ => throw new ArgumentOutOfRangeException(nameof(role))
        }, ".", Guid.NewGuid().ToString("N"));

    /// Creates an exclusive owner lease with a durable ownerless precommit
    /// record. The product role is paired with the caller before any backend
    /// scratch exists; no path is accepted from product input.
    internal static WindowsPdfWorkerProfile Create(PdfWorkerAppContainerProfile role)
        => Create(role, DefaultOwnership());

    internal static WindowsPdfWorkerProfile Create(PdfWorkerAppContainerProfile role,
        WindowsPdfWorkerOwnership ownership)
    {
        // Recovery must finish first: if abandoned scratch for this role is retained, the
        // exception stops creation before any new lease or profile exists.
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        RecoverAbandoned(ownership, role);
        var name = NewName(role);
        // The file is named after the profile, so a leftover file is itself the key that recovery
        // uses to find the profile.
        var lease = OpenLease(Path.Combine(ownership.Registry, name + ".json"), true);
        // The initial record has no process id, no creation time and no package directory;
        // DeleteOwnedProfile derives the storage path from the name for this stage.
        var profile = new WindowsPdfWorkerProfile(lease, new OwnerRecord(name,
            "creating-profile", 0, 0, null), ownership);
        // If the first save fails, the handle is closed before the exception is rethrown.
        try { profile.Save(); return profile; } catch { lease.Dispose(); throw; }
    }

    internal static WindowsPdfWorkerOwnership DefaultOwnership()
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        // The registry sits under LocalApplicationData\ZenviVia\PdfWorkerOwners, and its access
        // rules are reapplied on every call.
        var registry = PrepareRegistryDirectory(Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "ZenviVia", "PdfWorkerOwners"));
        return new WindowsPdfWorkerOwnership(registry, () => DateTime.UtcNow, () => Environment.TickCount64,
            WorkerExited, DeleteOwnedProfile);
    }

    /// Durably binds the exclusive package ancestor before any controlled-parent
    /// activity can create external scratch.
    internal void RecordProfileCreated(string sandboxDirectory)
    {
        // Takes the sandbox's great-grandparent. For example, "...\Packages\P\a\b\c" gives
        // "...\Packages\P", which DeleteOwnedProfile later requires to sit directly under
        // Packages. Missing ancestry throws.
        var package = Directory.GetParent(sandboxDirectory)?.Parent?.Parent?.FullName
            ?? throw new IOException("Invalid PDF scratch ancestry.");
        _record = _record with { Stage = "prelaunch", PackageDirectory = package };
        Save();
    }

    /// <summary>
    /// Only marks the lease file; no profile is deleted. The file disappears when Dispose closes
    /// the handle.
    /// </summary>
    internal void DiscardUncreatedReservation() => MarkLeaseForDeletion(_lease);

    /// Durably records that the worker is about to be created, before a
    /// start-time tuple can be captured.
    internal void BeforeProcessCreation()
    {
        _record = _record with { Stage = "creating-worker" };
        Save();
    }

    internal void RecordProcess(SafeProcessHandle process, int processId)
    {
        // The creation time pins the process identity, so a later process that reuses the same id
        // but has a different creation time counts as proof that this worker exited.
        if (!GetProcessTimes(process, out var created, out _, out _, out _))
            throw new System.ComponentModel.Win32Exception(System.Runtime.InteropServices.Marshal.GetLastPInvokeError(),
                "Recording PDF worker ownership failed.");
        _record = _record with { Stage = "started", ProcessId = processId, Created = created };
        Save();
    }

    /// <summary>
    /// Deleting the profile comes first: if it throws, the lease stays unmarked and the record
    /// survives for the next recovery.
    /// </summary>
    internal void CompleteCleanup()
    {
        _ownership.DeleteOwnedProfile(_record);
        MarkLeaseForDeletion(_lease);
    }

    /// <summary>
    /// Rewrites the whole record in place through the held handle, so no second file or rename is
    /// involved.
    /// </summary>
    private void Save()
    {
        // Every durable write refreshes both boot probe samples.
        _record = _record with
        {
            SavedFileTimeUtc = _ownership.UtcNow().ToFileTimeUtc(),
            SavedTickMs = _ownership.MillisecondsSinceBoot()
        };
        _lease.Position = 0;
        JsonSerializer.Serialize(_lease, _record);
        // Truncates to the new JSON length, so a shorter record leaves no trailing bytes from the
        // previous one.
        _lease.SetLength(_lease.Position);
        // Flush(true) pushes the data through to disk, which the durability of each stage depends
        // on.
        _lease.Flush(true);
    }

    internal static string PrepareRegistryDirectory(string path)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        // Reparse points are checked before the directory is created and again afterwards.
        _ = PdfWorkerSandboxCleanup.RequireNoReparseAncestors(path);
        using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
        var owner = identity.User ?? throw new InvalidOperationException("The PDF worker owner has no SID.");
        var access = new System.Security.AccessControl.DirectorySecurity();
        // Removes inherited rules without copying them, so only the rules added below apply.
        access.SetAccessRuleProtection(true, false);
        access.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(owner,
            System.Security.AccessControl.FileSystemRights.FullControl,
            System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
            System.Security.AccessControl.PropagationFlags.None,
            System.Security.AccessControl.AccessControlType.Allow));
        access.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(new System.Security.Principal.SecurityIdentifier(
                System.Security.Principal.WellKnownSidType.LocalSystemSid, null),
            System.Security.AccessControl.FileSystemRights.FullControl,
            System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
            System.Security.AccessControl.PropagationFlags.None,
            System.Security.AccessControl.AccessControlType.Allow));
        // App containers are denied all access to the ledger; only the owner
        // and SYSTEM may write it.
        foreach (var attacker in new[] { "S-1-15-2-1", "S-1-15-2-2" })
            access.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                new System.Security.Principal.SecurityIdentifier(attacker),
                System.Security.AccessControl.FileSystemRights.FullControl,
                System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                System.Security.AccessControl.PropagationFlags.None,
                System.Security.AccessControl.AccessControlType.Deny));
        var directory = new DirectoryInfo(path);
        // Create applies the rules to a new directory, while SetAccessControl reapplies them when
        // the directory already exists.
        directory.Create(access);
        directory.SetAccessControl(access);
        // The second check covers ancestors that changed while the directory was being created.
        _ = PdfWorkerSandboxCleanup.RequireNoReparseAncestors(path);
        return path;
    }

    /// <summary>
    /// Considers only well-formed names with this role's prefix, so the other role's records are
    /// left alone. Retained failures are collected and rethrown together after every file has been
    /// tried, while any other exception propagates at once.
    /// </summary>
    internal static void RecoverAbandoned(WindowsPdfWorkerOwnership ownership, PdfWorkerAppContainerProfile role)
    {
        var prefix = RolePrefix(role);
        List<Exception> retained = null;
        foreach (var record in Directory.EnumerateFiles(ownership.Registry, "*.json"))
        {
            var name = Path.GetFileNameWithoutExtension(record);
            if (!IsOwnedName(name) || !name.StartsWith(prefix, StringComparison.Ordinal)) continue;
            try { RecoverOne(record, ownership); }
            catch (PdfWorkerOwnershipRetainedException exception)
            {
                (retained ??= new List<Exception>()).Add(exception.InnerException!);
            }
        }
        // One inner exception is passed through directly; two or more are wrapped in an
        // AggregateException.
        if (retained is not null)
            throw new PdfWorkerOwnershipRetainedException(
                "Abandoned PDF worker scratch could not be recovered safely.",
                retained.Count == 1 ? retained[0] : new AggregateException(retained));
    }

    /// <summary>
    /// Example: a save at wall time T with 3,600,000 ticks implies boot at T-1h. At T+2h with
    /// 600,000 ticks the current boot is T+1h50m, and T-1h is earlier than T+1h40m, so the result
    /// is true. Missing or negative samples return false.
    /// </summary>
    internal static bool PredatesCurrentBoot(OwnerRecord record, DateTime utcNow,
        long millisecondsSinceBoot)
    {
        // The two samples use different clocks and their relationship can drift
        // across restart or manual clock changes. A saved tick count above the
        // current one means a restart; otherwise the ten-minute margin covers
        // clock drift between the derived boot times.
        if (record.SavedFileTimeUtc is not { } fileTime || record.SavedTickMs is not { } ticks ||
            ticks < 0 || millisecondsSinceBoot < 0)
            return false;
        // The saved tick count exceeding the current one can only follow a restart.
        if (ticks > millisecondsSinceBoot) return true;
        try
        {
            // Out-of-range file times or differences throw, and those cases are treated as not
            // predating the current boot.
            var boot = DateTime.FromFileTimeUtc(fileTime) - TimeSpan.FromMilliseconds(ticks);
            // Converts the injected clock's value to UTC before deriving the current boot time.
            var currentBoot = utcNow.ToUniversalTime() - TimeSpan.FromMilliseconds(millisecondsSinceBoot);
            return boot < currentBoot - BootClockTolerance;
        }
        catch (Exception exception) when (exception is ArgumentOutOfRangeException or OverflowException)
        {
            return false;
        }
    }

    /// <summary>
    /// Matches the literals that NewName concatenates, including the trailing dot.
    /// </summary>
    private static string RolePrefix(PdfWorkerAppContainerProfile role) => role switch
    {
        PdfWorkerAppContainerProfile.Renderer => "MinoVo.GPM.Renderer.",
        PdfWorkerAppContainerProfile.Tesseract => "MinoVo.GPM.Tesseract.",
        _ => throw new ArgumentOutOfRangeException(nameof(role))
    };

    internal static bool IsOwnedName(string name)
    {
        // Only a fixed role prefix followed by a 32-digit GUID is accepted.
        var prefix = name?.StartsWith("MinoVo.GPM.Renderer.", StringComparison.Ordinal) == true ? "MinoVo.GPM.Renderer."
            : name?.StartsWith("MinoVo.GPM.Tesseract.", StringComparison.Ordinal) == true ? "MinoVo.GPM.Tesseract."
            : null;
        // "MinoVo.GPM.Tesseract." is 21 characters, so a valid name is exactly 53 characters long;
        // a null name, an extra suffix or non-hex text is rejected.
        return prefix is not null && name.Length == prefix.Length + 32 &&
            Guid.TryParseExact(name[prefix.Length..], "N", out _);
    }

    /// <summary>
    /// Makes up to five probes with 875 ms of total sleep and returns true on the first confirmed
    /// exit.
    /// </summary>
    private static bool WorkerExited(OwnerRecord record)
    {
        // The kernel object and exact process times close the brief gap between
        // worker exit and the helper's post-exit file release.
        foreach (var delay in new[] { 0, 25, 100, 250, 500 })
        {
            if (delay > 0) Thread.Sleep(delay);
            if (WorkerExitedOnce(record)) return true;
        }
        return false;
    }

    private static bool WorkerExitedOnce(OwnerRecord record)
    {
        // Stages before started have no process id or creation time, so exit cannot be proven.
        if (record.ProcessId <= 0 || record.Created <= 0) return false;
        using var process = OpenProcess(0x101000u, false, record.ProcessId);
        // A failed open counts as an exit only for this one error code; any other failure proves
        // nothing.
        if (process.IsInvalid)
            return System.Runtime.InteropServices.Marshal.GetLastPInvokeError() == 87;
        if (!GetProcessTimes(process, out var created, out _, out _, out _)) return false;
        // A different creation time means the id now belongs to another process, so the recorded
        // worker is gone.
        return created != record.Created || WaitForSingleObject(process, 0) == 0;
    }

    internal static void DeleteOwnedProfile(OwnerRecord record)
    {
        if (!IsOwnedName(record.Profile)) throw new IOException("Refusing an unowned PDF profile.");
        var packages = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "Packages");
        // Only a creating-profile record may lack a package path; for that stage the path is
        // Packages\<profile>.
        var package = record.PackageDirectory
            ?? (record.Stage == "creating-profile" ? Path.Combine(packages, record.Profile)
                : throw new IOException("Missing owned profile storage."));
        // A pre-cleanup record may contain only packages\<profile>. Any other
        // parent means this is not owned profile storage.
        if (!string.Equals(Path.GetDirectoryName(package), packages, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Invalid owned profile storage.");
        // The whole package tree is checked for reparse points before any profile API runs.
        try { _ = PdfWorkerSandboxCleanup.RequireNoReparseTree(package); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw new PdfWorkerSandboxCleanupException(
                "The PDF worker profile could not be removed safely.", exception);
        }
        var derived = DeriveAppContainerSidFromAppContainerName(record.Profile, out var sid);
        // If derivation fails, the exception is thrown before the try block, so FreeSid runs only
        // for a derived SID.
        if (derived < 0) System.Runtime.InteropServices.Marshal.ThrowExceptionForHR(derived);
        try
        {
            if (!ConvertSidToStringSidW(sid, out var text))
                throw new System.ComponentModel.Win32Exception(System.Runtime.InteropServices.Marshal.GetLastPInvokeError());
            string profileSid;
            try
            { profileSid = System.Runtime.InteropServices.Marshal.PtrToStringUni(text) ?? throw new IOException("Empty owned SID."); }
            finally { LocalFree(text); }

            var folderResult = GetAppContainerFolderPath(profileSid, out var folder);
            const int noProfileFolder = unchecked((int)0x80070002);
            // When the profile is unmapped and its storage is gone, the method returns without
            // calling DeleteAppContainerProfile.
            if (folderResult == noProfileFolder)
            {
                // Windows no longer maps this profile. Keep the record while its
                // storage remains so the same record is retried.
                if (Directory.Exists(package) || File.Exists(package))
                    throw new IOException("Unmapped owned profile storage remains.");
                return;
            }
            if (folderResult < 0) System.Runtime.InteropServices.Marshal.ThrowExceptionForHR(folderResult);
            try
            {
                var mapped = System.Runtime.InteropServices.Marshal.PtrToStringUni(folder)
                    ?? throw new IOException("Empty owned profile folder.");
                // Windows' mapped folder must sit directly inside the recorded package; for
                // example, "...\Packages\P\AC" has the parent "...\Packages\P".
                if (!string.Equals(Directory.GetParent(mapped)?.FullName, package,
                        StringComparison.OrdinalIgnoreCase))
                    throw new IOException("Owned profile storage disagrees with Windows.");
            }
            finally { System.Runtime.InteropServices.Marshal.FreeCoTaskMem(folder); }
            // The tree is checked again just before deletion.
            _ = PdfWorkerSandboxCleanup.RequireNoReparseTree(package);

            var deleted = DeleteAppContainerProfile(record.Profile);
            if (deleted < 0) System.Runtime.InteropServices.Marshal.ThrowExceptionForHR(deleted);
            // Success is confirmed by the storage being absent, not only by the HRESULT.
            if (Directory.Exists(package) || File.Exists(package))
                throw new IOException("Owned profile storage remains after deletion.");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or
            System.Runtime.InteropServices.ExternalException)
        {
            // IO, access and external Win32 or COM failures are wrapped in one cleanup exception;
            // other exceptions pass through unwrapped.
            throw new PdfWorkerSandboxCleanupException(
                "The PDF worker profile could not be removed safely.", exception);
        }
        finally
        {
            FreeSid(sid);
        }
    }

    /// Marks the retained lease handle for deletion, so the registry file is
    /// removed when the handle closes. A refused mark blocks cleanup.
    private static void MarkLeaseForDeletion(FileStream lease)
    {
        // The file is deleted when its last handle closes, which for this exclusive lease happens
        // at Dispose.
        byte[] information = [1]; // FILE_DISPOSITION_INFO.DeleteFile
        if (!SetFileInformationByHandle(lease.SafeFileHandle, 4, information, 1))
            throw new System.ComponentModel.Win32Exception(System.Runtime.InteropServices.Marshal.GetLastPInvokeError(),
                "Retiring PDF worker ownership failed.");
    }

    private static FileStream OpenLease(string path, bool create)
    {
        const uint Read = 0x80000000, Write = 0x40000000, Delete = 0x00010000;
        // The create flag selects between two creation dispositions.
        var handle = CreateFileW(path, Read | Write | Delete, 0, IntPtr.Zero,
            create ? 1u : 3u, 0x80u, IntPtr.Zero);
        if (handle.IsInvalid)
        {
            var error = System.Runtime.InteropServices.Marshal.GetLastPInvokeError();
            handle.Dispose();
            // The Win32 error is folded into an HRESULT-style code on the IOException.
            throw new IOException("Opening PDF worker ownership failed.", unchecked((int)0x80070000 | error));
        }
        return new FileStream(handle, FileAccess.ReadWrite);
    }

    /// <summary>
    /// Safe to call more than once. An unmarked lease file stays on disk as a record for later
    /// recovery.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _lease.Dispose();
    }
}
