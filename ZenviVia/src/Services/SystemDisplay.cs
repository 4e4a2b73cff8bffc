/*
 * Produces readable operating-system labels, mainly to tell Windows 11 from Windows 10, which both
 * report major version 10. The current OS uses the live runtime version, while a stored
 * description has its version parsed from its own text. Both return the input unchanged when no
 * friendlier label applies.
 */
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace ZenviVia.Services;

/// <summary>Small, dependency-free OS labels for display.</summary>
public static class SystemDisplay
{
    public static string FriendlyCurrentOsDescription()
    {
        var raw = RuntimeInformation.OSDescription.Trim();
        if (!OperatingSystem.IsWindows()) return raw;
        return FriendlyWindowsDescription(raw, Environment.OSVersion.Version) ?? raw;
    }

    /// <summary>Normalize a stored OS description.</summary>
    public static string FriendlyStoredOsDescription(string? raw)
    {
        var value = raw?.Trim() ?? "";
        if (value.Length == 0) return "";
        return FriendlyWindowsDescription(value, TryParseWindowsVersion(value)) ?? value;
    }

    private static string? FriendlyWindowsDescription(string raw, Version? version)
    {
        if (version is null || !raw.Contains("Windows", StringComparison.OrdinalIgnoreCase)) return null;
        if (raw.Contains("Server", StringComparison.OrdinalIgnoreCase)) return null;
        // Build 22000 is the split point. "Microsoft Windows 10.0.22631" becomes "Microsoft
        // Windows 11 (build 22631)", and build 19045 gives Windows 10. Other major versions keep
        // their raw text.
        if (version.Major == 10 && version.Build > 0)
        {
            var family = version.Build >= 22000 ? "Microsoft Windows 11" : "Microsoft Windows 10";
            return $"{family} (build {version.Build})";
        }
        return null;
    }

    private static Version? TryParseWindowsVersion(string raw)
    {
        var match = Regex.Match(raw, @"\b(?<major>\d+)\.(?<minor>\d+)\.(?<build>\d+)(?:\.\d+)?\b");
        return match.Success
            ? new Version(int.Parse(match.Groups["major"].Value), int.Parse(match.Groups["minor"].Value), int.Parse(match.Groups["build"].Value))
            : null;
    }
}
