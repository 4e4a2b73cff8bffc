using System.Globalization;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace ZenviVia.Core;

/// <summary>
/// Which filesystem object a path or an open handle is: its volume and file index (from
/// statx), and its resolved path spelling. Lets a caller tell a file or folder swapped for
/// another between a check and a use, or reached through a link. On a system without statx
/// the calls throw DllNotFoundException or EntryPointNotFoundException, which callers refuse on.
/// </summary>
public static class DirectoryIdentity
{
    private const int AtFdCwd = -100;
    private const int AtSymlinkNoFollow = 0x100;
    private const int AtEmptyPath = 0x1000;
    private const uint StatxBasicStats = 0x7ff;
    private const int StatxSize = 256;
    private const ushort FileTypeMask = 0xF000;
    private const ushort DirectoryType = 0x4000;

    [DllImport("libc", EntryPoint = "statx", SetLastError = true)]
    private static extern int Statx(int dirfd, string path, int flags, uint mask, byte[] buffer);

    [DllImport("libc", EntryPoint = "statx", SetLastError = true)]
    private static extern int StatxHandle(SafeFileHandle dirfd, string path, int flags, uint mask, byte[] buffer);

    private readonly record struct Stat(ulong Volume, ulong Index, uint LinkCount, ushort Mode)
    {
        public bool IsDirectory => (Mode & FileTypeMask) == DirectoryType;
    }

    private static Stat Read(byte[] buffer) => new(
        // stx_dev_major (offset 136) and stx_dev_minor (140) make the volume; stx_ino (32) the index.
        ((ulong)BitConverter.ToUInt32(buffer, 136) << 32) | BitConverter.ToUInt32(buffer, 140),
        BitConverter.ToUInt64(buffer, 32),
        BitConverter.ToUInt32(buffer, 16),
        BitConverter.ToUInt16(buffer, 28));

    private static Stat StatPath(string path, bool followLinks)
    {
        var buffer = new byte[StatxSize];
        if (Statx(AtFdCwd, path, followLinks ? 0 : AtSymlinkNoFollow, StatxBasicStats, buffer) != 0)
        {
            throw Failure(path);
        }
        return Read(buffer);
    }

    private static IOException Failure(string path)
    {
        var errno = Marshal.GetLastPInvokeError();
        // ENOENT and ENOTDIR say nothing is there; every other failure is an unreadable entry.
        return errno is 2 or 20
            ? new FileNotFoundException("Nothing is at " + path + ".", path)
            : new IOException("BrimeMex can't read what " + path + " is (error " + errno.ToString(CultureInfo.InvariantCulture) + ").");
    }

    /// <summary>The identity of the entry at a path; with followLinks false a link is itself
    /// the entry.</summary>
    public static EntryIdentity Of(string path, bool followLinks, Action<string>? beforeRead = null)
    {
        beforeRead?.Invoke(path);
        var full = Path.GetFullPath(path);
        var stat = StatPath(full, followLinks);
        return new EntryIdentity(stat.Volume, stat.Index, followLinks ? Resolve(full, null) : full);
    }

    /// <summary>The volume a path is on, as text that compares equal for the same volume.</summary>
    public static string VolumeOf(string path, bool followLinks, Action<string>? beforeRead = null)
        => Of(path, followLinks, beforeRead).Volume.ToString("x", CultureInfo.InvariantCulture);

    /// <summary>The identity of a folder read in place: refuses anything that is not a folder
    /// itself (a link to one included).</summary>
    public static EntryIdentity OpenedReadDirectoryIdentity(string path)
    {
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        var stat = StatPath(full, followLinks: false);
        if (!stat.IsDirectory)
        {
            throw new IOException(full + " is not a folder.");
        }
        return new EntryIdentity(stat.Volume, stat.Index, Resolve(full, null));
    }

    /// <summary>The identity of the file at a path, the link itself where the path is one.</summary>
    public static EntryIdentity FileObjectOf(string path)
    {
        var full = Path.GetFullPath(path);
        var stat = StatPath(full, followLinks: false);
        return new EntryIdentity(stat.Volume, stat.Index, Resolve(full, null));
    }

    /// <summary>The identity of the file an open handle reads.</summary>
    public static EntryIdentity FileObjectOf(SafeFileHandle handle)
    {
        var buffer = new byte[StatxSize];
        if (StatxHandle(handle, "", AtEmptyPath, StatxBasicStats, buffer) != 0)
        {
            throw Failure("an open file");
        }
        var stat = Read(buffer);
        return new EntryIdentity(stat.Volume, stat.Index, OpenedFilePath(handle));
    }

    /// <summary>The path an open handle reads, as the system resolves it now.</summary>
    public static string OpenedFilePath(SafeFileHandle handle)
    {
        var link = "/proc/self/fd/" + handle.DangerousGetHandle().ToInt64().ToString(CultureInfo.InvariantCulture);
        return new FileInfo(link).LinkTarget
            ?? throw new IOException("BrimeMex can't tell which file an open handle reads.");
    }

    /// <summary>The number of names the file at a path has (a link is not followed).</summary>
    public static uint LinkCountOf(string path) => StatPath(Path.GetFullPath(path), followLinks: false).LinkCount;

    /// <summary>True when the folder, or one of the folders above it, is the given folder.</summary>
    public static bool OpenedReadIsWithin(string openedParent, EntryIdentity root)
    {
        for (var current = Path.TrimEndingDirectorySeparator(Path.GetFullPath(openedParent));
             current != null;
             current = Path.GetDirectoryName(current))
        {
            var stat = StatPath(current, followLinks: false);
            if (stat.Volume == root.Volume && stat.Index == root.Index)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>The identities of a resolved folder and of every folder above it.</summary>
    public static HashSet<EntryIdentity> SelfAndAncestors(string resolvedDirectory, Action<string>? beforeRead = null)
    {
        var lineage = new HashSet<EntryIdentity>();
        for (var current = Path.TrimEndingDirectorySeparator(Path.GetFullPath(resolvedDirectory));
             current != null;
             current = Path.GetDirectoryName(current))
        {
            lineage.Add(Of(current, followLinks: false, beforeRead));
        }
        return lineage;
    }

    /// <summary>
    /// The path of an existing folder with every link on the way resolved; each link met is
    /// added to <paramref name="links"/>. Throws DirectoryNotFoundException when the path doesn't
    /// end at a folder.
    /// </summary>
    public static string ResolveExistingDirectory(string path, List<string>? links = null)
    {
        var resolved = Resolve(Path.GetFullPath(path), links);
        if (!Directory.Exists(resolved))
        {
            throw new DirectoryNotFoundException("No folder is at " + path + ".");
        }
        return resolved;
    }

    /// <summary>Resolves the links in a full path one segment at a time; a segment that doesn't
    /// exist ends the resolving, and the rest is kept as written.</summary>
    private static string Resolve(string fullPath, List<string>? links)
    {
        var root = Path.GetPathRoot(fullPath) ?? "/";
        var current = root;
        var segments = new Queue<string>(fullPath[root.Length..]
            .Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries));
        var hops = 0;
        while (segments.TryDequeue(out var segment))
        {
            var next = Path.Combine(current, segment);
            FileSystemInfo info = new FileInfo(next);
            if (info.LinkTarget is not { } target)
            {
                current = next;
                continue;
            }
            // A loop of links is refused rather than followed for ever.
            if (++hops > 40)
            {
                throw new IOException("Too many links in " + fullPath + ".");
            }
            links?.Add(next);
            var targetPath = Path.GetFullPath(target, current);
            var rest = segments.ToArray();
            var targetRoot = Path.GetPathRoot(targetPath) ?? "/";
            segments = new Queue<string>(targetPath[targetRoot.Length..]
                .Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries).Concat(rest));
            current = targetRoot;
        }
        return current;
    }
}
