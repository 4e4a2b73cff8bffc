namespace ZenviVia.Services;

/// <summary>
/// Decides whether the host opens a browser at startup and which local path it opens. Automatic
/// opening needs an explicit request and is never done in Development, so `dotnet run` during local
/// development still behaves like a normal ASP.NET Core app.
/// </summary>
public static class BrowserLaunchPolicy
{
    public const string OpenBrowserArgument = "--open-browser";
    public const string OpenPathArgumentPrefix = "--open-path=";
    public const string OpenBrowserEnvironmentVariable = "ZENVIVIA_OPEN_BROWSER";
    public const string NoBrowserEnvironmentVariable = "ZENVIVIA_NO_BROWSER";
    public const string ShellEnvironmentVariable = "ZENVIVIA_SHELL";

    /// <summary>
    /// The host-relative path requested with the --open-path= argument. A missing, unrooted,
    /// protocol-relative path, or one holding a backslash, a colon or a control character, falls
    /// back to "/".
    /// </summary>
    public static string GetOpenPath(IEnumerable<string> args)
    {
        // Only the first --open-path= argument counts, matched case-insensitively; later ones are
        // ignored.
        string? carrier = args.FirstOrDefault(arg => arg.StartsWith(
            OpenPathArgumentPrefix,
            StringComparison.OrdinalIgnoreCase));
        if (carrier == null) return "/";
        string requested = carrier[OpenPathArgumentPrefix.Length..];

        // Rejecting "//", backslashes and colons keeps the result a path on this host rather than
        // another host or a scheme; "/reports" passes, "//x" and "/a:b" give "/".
        return string.IsNullOrWhiteSpace(requested)
               || !requested.StartsWith('/')
               || requested.StartsWith("//", StringComparison.Ordinal)
               || requested.Contains('\\')
               || requested.Contains(':')
               || requested.Any(char.IsControl)
            ? "/"
            : requested;
    }

    public static bool ShouldAutoOpenBrowser(
        string environmentName,
        IEnumerable<string> args,
        Func<string, string?> getEnvironmentVariable,
        bool isLinux)
    {
        // Never in Development; otherwise only when requested, outside the launcher shell, and
        // when not suppressed.
        if (string.Equals(environmentName, "Development", StringComparison.OrdinalIgnoreCase)) return false;

        // The checks run in order: no request means no launch even when every other variable would
        // allow it.
        if (!BrowserOpenRequested(args, getEnvironmentVariable)) return false;
        // Any non-blank value of the shell variable blocks the launch, not only a truthy one.
        if (!string.IsNullOrWhiteSpace(getEnvironmentVariable(ShellEnvironmentVariable))) return false;
        if (IsTruthy(getEnvironmentVariable(NoBrowserEnvironmentVariable))) return false;
        // CI suppresses only when its value is exactly "true" in any case, so CI=1 does not
        // suppress.
        if (string.Equals(getEnvironmentVariable("CI"), "true", StringComparison.OrdinalIgnoreCase))
            return false;

        // A Linux container/server often has no desktop: avoid a pointless launch when there is
        // no display at all.
        if (isLinux
            && string.IsNullOrEmpty(getEnvironmentVariable("DISPLAY"))
            && string.IsNullOrEmpty(getEnvironmentVariable("WAYLAND_DISPLAY")))
        {
            return false;
        }

        return true;
    }

    private static bool BrowserOpenRequested(
        IEnumerable<string> args,
        Func<string, string?> getEnvironmentVariable)
        => args.Any(arg => string.Equals(arg, OpenBrowserArgument, StringComparison.OrdinalIgnoreCase))
           || IsTruthy(getEnvironmentVariable(OpenBrowserEnvironmentVariable));

    /// <summary>
    /// Only 1, true or yes, in any case, count; null, blank and other values are false.
    /// </summary>
    private static bool IsTruthy(string? value)
        => string.Equals(value, "1", StringComparison.OrdinalIgnoreCase)
           || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase)
           || string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase);
}
