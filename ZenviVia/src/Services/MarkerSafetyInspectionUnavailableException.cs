using System;
using System.IO;

namespace ZenviVia.Services;

/// <summary>
/// A safety-marker path could not be inspected, so callers must stop before
/// deleting or moving anything.
/// </summary>
public sealed class MarkerSafetyInspectionUnavailableException(string relativePath, Exception inner)
    : IOException(
        $"BrimeMex could not inspect '{relativePath}'. Another app may be using it, or access may be temporarily unavailable. Nothing from this write was replaced. Close other apps using the data folder, check access and free space, then retry.",
        inner);
