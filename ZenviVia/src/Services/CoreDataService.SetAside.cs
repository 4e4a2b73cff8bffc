/*
 * Turns a path into an absolute form with trailing separators removed.
 */
namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>
    /// For example, "a/b/" and "a/b" yield the same result.
    /// </summary>
    private static string SetAsideCanonicalPath(string path) =>
        Path.GetFullPath((path ?? "").Trim())
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
}
