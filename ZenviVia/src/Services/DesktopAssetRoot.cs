namespace ZenviVia.Services;

/// <summary>
/// The folder the shell's page mapping serves from, reduced to the kind of path every
/// module below the window can parse.
/// </summary>
/// <remarks>
/// The folder may arrive as "\\?\C:\Source\...", the verbatim (extended) form. That form is
/// right for Win32 calls, but other path handling may not accept the "\\?\" prefix, so it is
/// translated before use rather than stored as-is. UNC paths get their two leading slashes
/// back ("\\?\UNC\server\share" -> "\\server\share").
/// </remarks>
public static class DesktopAssetRoot
{
    private const string VerbatimUnc = @"\\?\UNC\";
    private const string Verbatim = @"\\?\";

    // A path that already reads normally passes through untouched.
    public static string Normalize(string raw)
    {
        // Null or empty is returned as it came, without throwing.
        if (string.IsNullOrEmpty(raw)) return raw;

        // The UNC check has to come first, because the UNC form also starts with the plain
        // verbatim prefix and would otherwise come out as "UNC\server\share".
        if (raw.StartsWith(VerbatimUnc, StringComparison.Ordinal))
            return @"\\" + raw[VerbatimUnc.Length..];

        if (raw.StartsWith(Verbatim, StringComparison.Ordinal))
            return raw[Verbatim.Length..];

        return raw;
    }
}
