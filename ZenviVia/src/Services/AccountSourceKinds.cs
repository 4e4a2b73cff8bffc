/*
 * Holds five string constants and a set of exactly those five for membership checks.
 */
using System.Collections.Generic;
namespace ZenviVia.Services;

public static class AccountSourceKinds
{
    public const string File = "file";
    public const string Extension = "extension";
    public const string Connected = "connected";
    public const string DeviceStore = "device_store";
    public const string Manual = "manual";

    /// <summary>
    /// Uses the default case-sensitive comparer, so "File" fails a lookup where "file" matches.
    /// </summary>
    internal static readonly HashSet<string> All = new HashSet<string>
    {
        File, Extension, Connected, DeviceStore, Manual
    };
}
