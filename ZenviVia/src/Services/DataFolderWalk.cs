using ZenviVia.Core;

namespace ZenviVia.Services;

/// <summary>
/// Helpers for walking the data folder.
/// </summary>
internal static class DataFolderWalk
{
    /// <summary>
    /// Whether <paramref name="entry"/> is a link (as <see cref="PathProbe"/> judges it).
    /// </summary>
    internal static bool IsLink(FileSystemInfo entry) => PathProbe.IsLink(entry);

    /// <summary>
    /// Every file under <paramref name="folder"/>, descending into real subfolders only: a link
    /// (to a file or a folder) is neither listed nor followed, only handed to <paramref name="onLink"/>.
    /// </summary>
    internal static IEnumerable<string> FilesNotFollowingLinks(string folder, Action<FileSystemInfo>? onLink = null)
    {
        var pending = new Stack<DirectoryInfo>();
        pending.Push(new DirectoryInfo(folder));
        while (pending.Count > 0)
        {
            foreach (var entry in pending.Pop().EnumerateFileSystemInfos())
            {
                if (IsLink(entry)) { onLink?.Invoke(entry); continue; }
                if (entry is DirectoryInfo sub) pending.Push(sub);
                else yield return entry.FullName;
            }
        }
    }
}
