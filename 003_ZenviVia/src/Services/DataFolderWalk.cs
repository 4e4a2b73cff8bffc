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
}
