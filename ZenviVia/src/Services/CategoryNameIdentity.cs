/*
 * Normalizes category names by trimming whitespace-like characters from both ends, and recognizes
 * the reserved "Uncategorized" name case-insensitively after that trim.
 */
namespace ZenviVia.Services;

public static class CategoryNameIdentity
{
    private static readonly char[] Edges = "\t\n\v\f\r \u0085\u00a0\u1680\u2000\u2001\u2002\u2003\u2004\u2005\u2006\u2007\u2008\u2009\u200a\u2028\u2029\u202f\u205f\u3000\ufeff".ToCharArray();
    public static string TrimEdges(string? name) => (name ?? "").Trim(Edges);
    public static bool IsUncategorized(string? name) =>
        string.Equals(TrimEdges(name), "Uncategorized", StringComparison.OrdinalIgnoreCase);
}

public sealed class CategoryNameCollisionException : ArgumentException
{
    public CategoryNameCollisionException()
        : base("Multiple stored categories match that name. Choose an existing category manually.")
    {
    }
}
