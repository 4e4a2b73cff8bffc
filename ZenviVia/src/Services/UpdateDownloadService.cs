using System.Security.Cryptography;
using System.Text.Json;

namespace ZenviVia.Services;

/// <summary>
/// Which configured download file a shelf bundle should offer — decided by the shelf,
/// not by the shelf's home machine's operating system. The flow relaying the shelf
/// writes <c>Windows/manifest.json</c> once it has verified the Windows installer;
/// before that, the shelf carries only the portable zip and a spare household's
/// Control Panel omits the Windows "Save as" choice. The sentence beneath the
/// download — what the archive is and what its files are — is the shelf's voice,
/// quoted by every surface presenting the download (the Control Panel's confirmation,
/// the Let's Talk card, the rung under it), which reads it back with
/// <see cref="UpdateDownloadService.ReadDownloadChoiceAsync"/>.
/// </summary>
public sealed record UpdateDownloadChoice(bool OffersWindowsInstaller, string FloorNote);

/// <summary>
/// One Whisper column state for the Welcome screen's upgrade notice. Gray means an
/// optional layer is unavailable or has never been ready to measure; the link names the
/// repair action only while the layer is installed but needs attention. SecondaryHref
/// lets one tile carry two related repairs: Windows synthetic voice preview needs both
/// the Windows Speech layer and, separately, the Narration voice catalog to report
/// Healthy before the companion can approve pre-spoken answer cards. Detail becomes
/// "Needs attention" on an installed unhealthy column — owning the column as a whole
/// without claiming the specific component at fault.
/// </summary>
public sealed record WhisperStatusItem(
    string Key,
    string Label,
    string Href,
    string Detail,
    string DetailLinkLabel,
    string? SecondaryHref = null,
    string? SecondaryLinkLabel = null);

/// <summary>
/// Refuses to arm the sandbox for a data folder that overlaps a worker package folder,
/// comparing each folder both as written and as the file system resolves it. Package
/// data is disposable cache; household data is neither, so the two folders may not
/// overlap in either direction.
/// </summary>
internal static class WindowsPdfWorkerDataGuard
{
    internal const string UserMessage =
        "Scanned-PDF reading is unavailable because the household data folder overlaps an OCR or PDF worker package folder. " +
        "Move the household data folder outside those package folders and restart BrimeMex. " +
        "Text-based PDFs and other imports still work.";

    // Each folder is compared in its final form as the file system resolves it, not only
    // as written. CreateFileW opens with no access rights and FILE_FLAG_BACKUP_SEMANTICS so
    // that a directory opens; GetFinalPathNameByHandleW then expands short names and links,
    // returning a \\?\ or \\?\UNC\ form that Normalize strips again.
    [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
    private static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFileW(
        string path, uint access, uint share, nint security, uint disposition, uint flags, nint template);

    [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "GetFinalPathNameByHandleW", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
    private static extern uint GetFinalPathNameByHandleW(
        Microsoft.Win32.SafeHandles.SafeFileHandle handle, System.Text.StringBuilder path, int capacity, uint flags);

    /// <summary>
    /// Windows only. An empty household list passes without any comparison. Every folder must be
    /// absolute and have an existing ancestor.
    /// </summary>
    internal static void RequireSeparateFolders(
        IEnumerable<string> householdDirectories,
        params string[] packageDirectories)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException();
        try
        {
            // Package folders are resolved once, before any household folder, and one that fails
            // to resolve stops the whole check.
            var packages = packageDirectories.Select(PathForms).ToArray();
            foreach (var householdDirectory in householdDirectories)
            {
                var data = PathForms(householdDirectory);
                // Every written and resolved form of the data folder is checked against every form
                // of each package folder, in both directions. A link or short name on either side
                // cannot hide an overlap.
                if (packages.Any(grant => data.Any(d => grant.Any(
                    g => IsSameOrBeneath(d, g) || IsSameOrBeneath(g, d)))))
                    throw new PdfWorkerSandboxUnavailableException(UserMessage, null!);
            }
        }
        catch (PdfWorkerSandboxUnavailableException)
        {
            // Rethrown unchanged so the overlap message is what reaches the user.
            throw;
        }
        // Anything about the install's own folders — a path the resolver refuses, an
        // access denied — means the sandbox cannot be armed on this computer.
        catch (Exception e) when (
            e is IOException or UnauthorizedAccessException or
            System.ComponentModel.Win32Exception or ArgumentException or NotSupportedException)
        {
            // Only the listed exception types are wrapped, and any other failure propagates as
            // thrown.
            throw new PdfWorkerSandboxUnavailableException(
                "Scanned-PDF reading is unavailable because its sandbox (a locked-down space that limits what it can touch) " +
                "cannot start on this computer. Text-based PDFs and other imports still work.", e);
        }
    }

    // Returns the folder as written and as resolved by the file system; a tail that does
    // not exist yet is appended to the final path of its nearest existing ancestor.
    private static string[] PathForms(string path)
    {
        var absolute = Normalize(path);
        var full = absolute;
        var missing = new Stack<string>();
        while (true)
        {
            // Access 0 with the read, write and delete share modes all set keeps the open from
            // conflicting with other holders. Disposition 3 opens only an existing entry and never
            // creates one.
            using var handle = CreateFileW(full, 0, 0x7, 0, 3, 0x02000000, 0);
            if (!handle.IsInvalid)
            {
                // An existing file in place of a folder is refused rather than compared as one.
                if (!File.GetAttributes(full).HasFlag(FileAttributes.Directory))
                    throw new IOException("The worker data layout requires directories.");
                var resolved = FinalPath(handle);
                // Stack enumeration starts from the last name pushed, which is the shallowest
                // missing one. For C:\a\b\c with only C:\a present, "c" then "b" were pushed, so
                // the result is the final path of C:\a followed by \b\c.
                foreach (var name in missing) resolved = Path.Combine(resolved, name);
                return [absolute, Normalize(resolved)];
            }

            // Read straight after CreateFileW, before File.GetAttributes or any other call can
            // replace the stored error.
            var win32 = System.Runtime.InteropServices.Marshal.GetLastPInvokeError();
            // A local path with nothing yet beneath it has no final path to read; that is
            // not a capability held there, so skip to the first ancestor that exists.
            if (win32 is not (2 or 3))
                throw new System.ComponentModel.Win32Exception(win32);
            // Distinguish "nothing beneath" from "present but unclaimable right now": an
            // access denied or sharing violation on GetAttributes means the path can never
            // yield a final name here, and silently walking to an ancestor would let an
            // unguarded overlap below pass. Only a true not-found may be treated as absent.
            try
            { File.GetAttributes(full); throw new IOException("The worker data layout contains an unresolved path."); }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
            // At a root, GetDirectoryName returns null, so a path whose drive or share is missing
            // fails with the original error.
            var parent = Path.GetDirectoryName(full);
            if (parent is null || parent.Equals(full, StringComparison.OrdinalIgnoreCase))
                throw new System.ComponentModel.Win32Exception(win32);
            // A component that does not exist cannot yet be an expanded name or symlink.
            missing.Push(Path.GetFileName(full));
            full = parent;
        }
    }

    private static string FinalPath(Microsoft.Win32.SafeHandles.SafeFileHandle handle)
    {
        // Longer final paths take the resize below.
        var sb = new System.Text.StringBuilder(512);
        var needed = GetFinalPathNameByHandleW(handle, sb, sb.Capacity, 0);
        if (needed == 0)
            throw new System.ComponentModel.Win32Exception(System.Runtime.InteropServices.Marshal.GetLastPInvokeError());
        // On a short buffer the call returns the size it needs including the terminating null, and
        // on success the length without it. A result equal to the capacity therefore still means
        // truncation. A 700-character path first returns 701, the buffer grows to 702, and the
        // retry returns 700.
        if (needed >= (uint)sb.Capacity)
        {
            sb.EnsureCapacity(checked((int)needed + 1));
            needed = GetFinalPathNameByHandleW(handle, sb, sb.Capacity, 0);
            // The final path can change between the two calls. A result that still does not fit is
            // refused rather than retried again.
            if (needed == 0 || needed >= (uint)sb.Capacity)
                throw new System.ComponentModel.Win32Exception(System.Runtime.InteropServices.Marshal.GetLastPInvokeError());
        }
        return sb.ToString();
    }

    private static string Normalize(string path)
    {
        // Eight is the prefix length, and two backslashes are put back to form an ordinary UNC
        // path. For example, \\?\UNC\srv\share\x becomes \\srv\share\x.
        if (path.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase))
            path = @"\\" + path[8..];
        else if (path.StartsWith(@"\\?\", StringComparison.Ordinal))
            path = path[4..];
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path) || path.StartsWith(@"\\.\", StringComparison.Ordinal))
            throw new ArgumentException("An absolute filesystem folder is required.");
        // Check before Path.GetFullPath collapses a name with one trailing dot into the
        // previous one ("x." passes the GetFileName check by resolving to "x"), and within
        // the resolved path too: Path.GetFullPath is lexical and its parent step can itself
        // surface a trailing-space component that no input named.
        var root = Path.GetPathRoot(path)!;
        foreach (var component in path[root.Length..].Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
            if (component.EndsWith(' ') || (component.EndsWith('.') && component is not ("." or "..")) || component.Contains(':'))
                throw new ArgumentException("The worker data layout contains an ambiguous path.");
        var full = Path.GetFullPath(path);
        var resolvedRoot = Path.GetPathRoot(full)!;
        // GetFullPath has removed every "." and "..", so any trailing dot here is refused.
        foreach (var component in full[resolvedRoot.Length..].Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
            if (component.EndsWith(' ') || component.EndsWith('.') || component.Contains(':'))
                throw new ArgumentException("The worker data layout contains an ambiguous path.");
        // Trimming makes C:\data\ and C:\data compare equal, while a root keeps its separator.
        return Path.TrimEndingDirectorySeparator(full);
    }

    /// <summary>
    /// The separator is appended so C:\data2 is not taken as beneath C:\data. A root such as C:\
    /// already ends in one and is used as it is.
    /// </summary>
    private static bool IsSameOrBeneath(string path, string ancestor) =>
        path.Equals(ancestor, StringComparison.OrdinalIgnoreCase) ||
        path.StartsWith(
            ancestor.EndsWith(Path.DirectorySeparatorChar) ? ancestor : ancestor + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// What the supervisor needs to judge a worker profile's owner record: where the records
/// live, the clocks to age them, whether the recorded worker has exited, and how to
/// delete a profile it owns.
/// </summary>
internal sealed record WindowsPdfWorkerOwnership(
    string Registry,
    Func<DateTime> UtcNow,
    Func<long> MillisecondsSinceBoot,
    Func<WindowsPdfWorkerProfile.OwnerRecord, bool> WorkerExited,
    Action<WindowsPdfWorkerProfile.OwnerRecord> DeleteOwnedProfile);
