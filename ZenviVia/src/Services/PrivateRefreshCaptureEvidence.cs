/*
 * Holds two string constants naming evidence kinds for private refresh captures.
 */
namespace ZenviVia.Services;

public static class PrivateRefreshCaptureEvidence
{
    public const string WatcherTimeWindow = "watcher-time-window";
    public const string ExtensionExplicitDownload = "extension-explicit-download";
}
