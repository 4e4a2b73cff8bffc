using System.Collections.Concurrent;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;

namespace ZenviVia.Services;

/// <summary>What a change to the watcher's settings did: whether it was saved, and whether watching is on and running.</summary>
public sealed record WatcherToggleResult(bool Saved, bool Enabled, bool Armed, string Folder);

/// <summary>A bank or card export that appeared in a watched folder and waits for review.</summary>
public sealed record DetectedDownload(string Id, string FileName, string FullPath, string Folder, long SizeBytes,
    DateTime ModifiedUtc, DateTime DetectedAtUtc)
{
    /// <summary>The Private Refresh this download arrived during, when one was running.</summary>
    public PrivateRefreshDownloadAssociation? PrivateRefresh { get; init; }
}

/// <summary>
/// Watches the Downloads folder (or the folder the user chose instead) and one additional import
/// folder for bank and card exports. A detected file only waits in <see cref="Pending"/>: nothing is
/// imported until the user reviews it on the Import page. The on/off switch and the folders are kept in
/// the app preferences (DownloadsWatcherEnabled, DownloadsFolderOverride, AdditionalImportFolder).
/// </summary>
public sealed class DownloadsWatcherService : IDisposable
{
    /// <summary>The file kinds the import page can read.</summary>
    private static readonly string[] ExportExtensions = [".csv", ".ofx", ".qfx", ".qbo", ".pdf", ".xlsx", ".xls", ".txt"];
    /// <summary>Partial downloads: the browser is still writing these.</summary>
    private static readonly string[] PartialExtensions = [".crdownload", ".part", ".download", ".partial", ".tmp"];
    /// <summary>The largest export a review reads, the same cap as the import upload.</summary>
    internal const long MaxReviewBytes = 110L * 1024 * 1024;

    private readonly PreferencesService _prefs;
    private readonly ILogger<DownloadsWatcherService> _log;
    private readonly PrivateRefreshIntentCoordinator? _privateRefresh;
    private readonly object _gate = new();
    private readonly List<FileSystemWatcher> _watchers = new();
    private readonly ConcurrentDictionary<string, DetectedDownload> _pending = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, byte> _reviewLeases = new(StringComparer.Ordinal);

    public DownloadsWatcherService(PreferencesService prefs, ILogger<DownloadsWatcherService> log,
        PrivateRefreshIntentCoordinator? privateRefresh = null)
    {
        _prefs = prefs;
        _log = log;
        _privateRefresh = privateRefresh;
        Rearm();
    }

    public bool Enabled => _prefs.Get().DownloadsWatcherEnabled;

    public bool IsArmed
    {
        get { lock (_gate) return _watchers.Any(w => w.EnableRaisingEvents); }
    }

    /// <summary>The user's Downloads folder.</summary>
    public string DefaultWatchFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");

    /// <summary>The main watched folder: the user's chosen folder, else Downloads.</summary>
    public string WatchFolder =>
        string.IsNullOrWhiteSpace(_prefs.Get().DownloadsFolderOverride) ? DefaultWatchFolder : _prefs.Get().DownloadsFolderOverride!;

    public string AdditionalWatchFolder => _prefs.Get().AdditionalImportFolder ?? "";

    public IReadOnlyList<string> WatchFolders =>
        new[] { WatchFolder, AdditionalWatchFolder }
            .Where(f => !string.IsNullOrWhiteSpace(f))
            .Distinct(OperatingSystem.IsLinux() ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>Detected exports still waiting for review, newest first; a file that has since gone is dropped.</summary>
    public IEnumerable<DetectedDownload> Pending
    {
        get
        {
            foreach (var gone in _pending.Values.Where(d => !File.Exists(d.FullPath)).ToList())
                _pending.TryRemove(gone.Id, out _);
            return _pending.Values.OrderByDescending(d => d.DetectedAtUtc).ToList();
        }
    }

    public WatcherToggleResult SetEnabled(bool enable) => Save(p => p.DownloadsWatcherEnabled = enable);

    /// <summary>Watches <paramref name="folder"/> instead of Downloads; null goes back to Downloads.</summary>
    public WatcherToggleResult SetFolderOverride(string? folder)
        => Save(p => p.DownloadsFolderOverride = string.IsNullOrWhiteSpace(folder) ? null : Path.GetFullPath(folder.Trim()));

    /// <summary>Also watches <paramref name="folder"/>; null stops watching the additional folder.</summary>
    public WatcherToggleResult SetAdditionalFolder(string? folder)
    {
        var saved = _prefs.Update(p => p.AdditionalImportFolder = string.IsNullOrWhiteSpace(folder) ? null : Path.GetFullPath(folder.Trim()));
        if (saved) Rearm();
        return new WatcherToggleResult(saved, Enabled, IsArmed, AdditionalWatchFolder);
    }

    private WatcherToggleResult Save(Action<AppPreferences> change)
    {
        var saved = _prefs.Update(change);
        if (saved) Rearm();
        return new WatcherToggleResult(saved, Enabled, IsArmed, WatchFolder);
    }

    /// <summary>Reads a pending export for the review step, with a fingerprint of exactly the bytes read.</summary>
    public WatcherReviewReadResult ReadForReview(string id)
    {
        if (!_pending.TryGetValue(id, out var detected))
            return WatcherReviewReadResult.Fail("not_pending", "That file is no longer waiting for review.");
        if (!File.Exists(detected.FullPath))
        {
            _pending.TryRemove(id, out _);
            return WatcherReviewReadResult.Fail("missing", detected.FileName + " is no longer in " + detected.Folder + ".");
        }
        var info = new FileInfo(detected.FullPath);
        if (info.Length != detected.SizeBytes || info.LastWriteTimeUtc != detected.ModifiedUtc)
        {
            // Still being written (or replaced): the review waits for the finished file.
            _pending[id] = detected with { SizeBytes = info.Length, ModifiedUtc = info.LastWriteTimeUtc };
            return WatcherReviewReadResult.Fail("completed_upload_required",
                detected.FileName + " is still being saved. Wait for the download to finish, then review it again.");
        }
        if (info.Length > MaxReviewBytes)
            return WatcherReviewReadResult.Fail("too_large", detected.FileName + " is larger than an import can read.");
        byte[] bytes;
        try
        {
            bytes = DurableFile.ReadAllBytesShared(detected.FullPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return WatcherReviewReadResult.Fail("unreadable", detected.FileName + " couldn't be read: " + ex.Message);
        }
        var preset = Path.GetExtension(detected.FileName).TrimStart('.').ToLowerInvariant();
        var refresh = detected.PrivateRefresh;
        return WatcherReviewReadResult.Success(detected.FileName, bytes, preset, false, true, Fingerprint(bytes),
            refresh?.IntentId ?? "", refresh?.FinancialSiteId ?? 0, refresh?.SiteName ?? "", refresh?.InstitutionId ?? "",
            refresh?.CaptureEvidence ?? "");
    }

    /// <summary>Holds one review of a detected file at a time, so the same export is never staged twice.</summary>
    public IDisposable AcquireReviewStagingLease(string id, string contentFingerprint)
    {
        var key = id + "|" + contentFingerprint;
        if (!_reviewLeases.TryAdd(key, 0))
            throw new InvalidOperationException("That file is already being reviewed.");
        return new Lease(() => _reviewLeases.TryRemove(key, out _));
    }

    /// <summary>Takes a reviewed export off the pending list when the file still holds the bytes that were reviewed.</summary>
    public bool CompleteReviewStaging(string id, string contentFingerprint)
    {
        if (!_pending.TryGetValue(id, out var detected)) return false;
        try
        {
            if (!string.Equals(Fingerprint(DurableFile.ReadAllBytesShared(detected.FullPath)), contentFingerprint, StringComparison.Ordinal))
                return false;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
        return _pending.TryRemove(id, out _);
    }

    /// <summary>Takes a detected export off the list without importing it; the file itself stays where it is.</summary>
    public void Dismiss(string id) => _pending.TryRemove(id, out _);

    private void Rearm()
    {
        lock (_gate)
        {
            foreach (var w in _watchers) w.Dispose();
            _watchers.Clear();
            if (!Enabled) return;
            foreach (var folder in WatchFolders)
            {
                if (!Directory.Exists(folder)) continue;
                try
                {
                    var watcher = new FileSystemWatcher(folder) { IncludeSubdirectories = false, NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.Size };
                    watcher.Created += (_, e) => Observe(e.FullPath);
                    watcher.Renamed += (_, e) => Observe(e.FullPath);
                    watcher.Changed += (_, e) => Observe(e.FullPath);
                    watcher.EnableRaisingEvents = true;
                    _watchers.Add(watcher);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
                {
                    _log.LogWarning(ex, "Could not watch {Folder} for bank exports", folder);
                }
            }
        }
    }

    private void Observe(string path)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        if (!ExportExtensions.Contains(ext) || PartialExtensions.Contains(ext)) return;
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists) return;
            var id = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(info.FullName)))[..16].ToLowerInvariant();
            _pending.AddOrUpdate(id,
                _ => new DetectedDownload(id, info.Name, info.FullName, info.DirectoryName ?? "", info.Length, info.LastWriteTimeUtc, DateTime.UtcNow)
                {
                    PrivateRefresh = _privateRefresh?.AssociateDownload(info.LastWriteTimeUtc, DateTime.UtcNow),
                },
                (_, seen) => seen with { SizeBytes = info.Length, ModifiedUtc = info.LastWriteTimeUtc });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log.LogDebug(ex, "A watched file vanished before it could be read: {Path}", path);
        }
    }

    private static string Fingerprint(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));

    public void Dispose()
    {
        lock (_gate)
        {
            foreach (var w in _watchers) w.Dispose();
            _watchers.Clear();
        }
    }

    private sealed class Lease(Action release) : IDisposable
    {
        private int _released;
        public void Dispose()
        {
            if (Interlocked.Exchange(ref _released, 1) == 0) release();
        }
    }
}
