namespace ZenviVia.Services;

/// <summary>What stands at a path, judged without following a link at the path itself.</summary>
public enum PathKind
{
    /// <summary>Something is there, or may be, but it could not be read.</summary>
    Unknown,
    Absent,
    Missing = Absent,
    File,
    Directory,
    /// <summary>A link (symbolic link, junction or other reparse point) that does not lead to a folder.</summary>
    Link,
    Symbolic = Link,
    /// <summary>A link that leads to a folder.</summary>
    FolderLink,
    Reparse = FolderLink,
    /// <summary>A device or other entry that is neither a file nor a folder.</summary>
    Special,
}

/// <summary>Looks at a path without following links at it, and says what is there.</summary>
public static class PathProbe
{
    public static PathKind Probe(string path)
    {
        try
        {
            var attributes = File.GetAttributes(path);
            if (attributes.HasFlag(FileAttributes.ReparsePoint))
                return Directory.Exists(path) ? PathKind.FolderLink : PathKind.Link;
            if (attributes.HasFlag(FileAttributes.Directory)) return PathKind.Directory;
            if (attributes.HasFlag(FileAttributes.Device)) return PathKind.Special;
            return PathKind.File;
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            return PathKind.Absent;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return PathKind.Unknown;
        }
    }

    /// <summary>Anything but a proven absence: an unreadable path counts as occupied.</summary>
    public static bool MayBeOccupied(string path) => Probe(path) != PathKind.Absent;

    public static bool IsLink(PathKind kind) => kind is PathKind.Link or PathKind.FolderLink;

    public static bool IsLink(FileSystemInfo entry)
        => entry.LinkTarget != null || entry.Attributes.HasFlag(FileAttributes.ReparsePoint);

    public static bool IsFolderShaped(PathKind kind) => kind is PathKind.Directory or PathKind.FolderLink;
}
