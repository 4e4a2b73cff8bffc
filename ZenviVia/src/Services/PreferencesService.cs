using System.Text.Json;
using System.Text.Json.Serialization;
using ZenviVia.Core;
using Microsoft.Extensions.Logging;

namespace ZenviVia.Services;

public class PreferencesService
{
    private readonly DataService _data;
    private readonly ILogger<PreferencesService> _log;
    private AppPreferences? _cached;
    private bool _cacheStale;
    // Set while the on-disk preferences file exists but can't be read or
    // deserialized. Get() then serves in-memory defaults that are never written
    // back (saving goes through Update(), which requires a readable file), so
    // the unreadable file is left as it was. Reset on every successful load.
    private bool _fileUnreadable;
    private readonly object _lock = new();

    public const string FileUnreadableMessage =
        "Your settings file (app-preferences.json) couldn't be read. " +
        "BrimeMex is running on default settings for now and is leaving " +
        "that file as it is, so choices saved there, such as startup " +
        "backups, auto-lock after idle and where your Recovery USB was " +
        "saved, are not in effect, and changes on this page can't be saved. " +
        "To start fresh, move that file out of your data folder; if a " +
        "backup has a readable copy, copy that file back instead.";

    public PreferencesService(DataService data, ILogger<PreferencesService> log)
    {
        _data = data;
        _log = log;
    }

    // Single source of truth for the on-disk settings path.
    public string PreferencesPath =>
        System.IO.Path.Combine(_data.HomeDataFolder, "app-preferences.json");

    // First read loads the on-disk file, then the cached copy is served until it
    // goes stale. Call Update() to mutate-and-save in one step, or GetFromDisk()
    // to re-read the file. If that read fails while a file exists, defaults are
    // served but never written back (see FileUnreadableMessage).
    public AppPreferences Get()
    {
        lock (_lock)
        {
            if (_cached != null && !_cacheStale) return _cached;
            Refresh();
            return _cached!;
        }
    }

    // Always reads the disk. Defaults on failure are returned to the caller
    // only when nothing was cached yet, and are never saved.
    public AppPreferences GetFromDisk()
    {
        lock (_lock)
        {
            // A failed read keeps any existing cached copy rather than replacing it with defaults.
            if (TryLoad(out var fresh))
            {
                _cached = fresh;
                _cacheStale = false;
            }
            else if (_cached == null)
            {
                _cached = fresh;
            }
            return _cached;
        }
    }

    // True while the on-disk settings file exists but can't be read/deserialized
    // (see FileUnreadableMessage). Refreshes the cached state the way Get() does,
    // so polling it picks up a file that was repaired or restored.
    public bool IsFileUnreadable()
    {
        lock (_lock)
        {
            Refresh();
            return _fileUnreadable;
        }
    }

    /// <summary>
    /// Serves a fresh load only when nothing is cached or the cache is stale, so a successful read
    /// never replaces a current cached copy. On failure an existing cache is kept, and defaults are
    /// cached only when there was nothing before.
    /// </summary>
    private void Refresh()
    {
        if (TryLoad(out var fresh))
        {
            if (_cached == null || _cacheStale)
            {
                _cached = fresh;
                _cacheStale = false;
            }
        }
        else if (_cached == null)
        {
            _cached = fresh;
        }
    }

    public bool Update(Action<AppPreferences> mutate)
    {
        lock (_lock)
        {
            // Refuses to save when the file can't be read, so a mutation applied to defaults never
            // overwrites the unreadable file. A false return means nothing was written and the
            // cache is unchanged.
            if (!TryLoad(out var prefs)) return false;
            mutate(prefs);
            // The cache is updated only after the write succeeds, so a failed save leaves the
            // cache matching the file on disk.
            if (!Save(prefs)) return false;
            _cached = prefs;
            _cacheStale = false;
            return true;
        }
    }

    private bool TryLoad(out AppPreferences prefs)
    {
        try
        {
            // A missing file isn't a failure: it yields defaults, clears the unreadable flag and
            // lets the first Update() create the file.
            if (!System.IO.File.Exists(PreferencesPath))
            {
                prefs = new AppPreferences();
                _fileUnreadable = false;
                return true;
            }
            string json = System.IO.File.ReadAllText(PreferencesPath);
            // A JSON "null" document deserializes to null and is treated as defaults, not as
            // unreadable.
            prefs = JsonSerializer.Deserialize<AppPreferences>(json)
                    ?? new AppPreferences();
            _fileUnreadable = false;
            return true;
        }
        catch (Exception ex)
        {
            // Keep the unreadable file exactly as it is rather than serving
            // defaults that the next save would overwrite. The warning is logged
            // once per bad file, not once per read.
            if (!_fileUnreadable)
                _log.LogWarning("Failed to load preferences ({Msg}); running on defaults and leaving the file unchanged.", ex.Message);
            _fileUnreadable = true;
            // Marks the cache stale so the next Get() or IsFileUnreadable() retries the disk and
            // picks up a repaired file.
            _cacheStale = true;
            prefs = new AppPreferences();
            return false;
        }
    }

    private bool Save(AppPreferences prefs)
    {
        try
        {
            string json = JsonSerializer.Serialize(prefs, new JsonSerializerOptions { WriteIndented = true });
            // Writes through DurableFile.WriteAllTextAtomic so the settings file is replaced in
            // one step rather than written in place.
            DurableFile.WriteAllTextAtomic(PreferencesPath, json);
            return true;
        }
        catch (Exception ex)
        {
            _log.LogError("Failed to save preferences: {Msg}", ex.Message);
            return false;
        }
    }
}

public class AppPreferences
{
    [JsonPropertyName("last_opened_utc")]
    public DateTime? LastOpenedUtc { get; set; }

    [JsonPropertyName("check_in_year")]
    public int CheckInYear { get; set; }

    [JsonPropertyName("check_in_count")]
    public int CheckInCount { get; set; }

    [JsonPropertyName("last_check_in_date")]
    public DateTime? LastCheckInDate { get; set; }

    public bool AutoBackupOnStartup { get; set; }
    public int AutoBackupMinHoursBetween { get; set; } = 6;
    public int LockIdleMinutes { get; set; } = 15;
    /// <summary>
    /// Properties without JsonPropertyName are serialized under their C# names, so renaming one
    /// changes the on-disk key and earlier values stop loading.
    /// </summary>
    public string NotificationEmailTone { get; set; } = "friendly";

    public string AppVoice { get; set; } = "warm";
    public int AppPort { get; set; } = AppPortRange.Default;

    public bool WeeklyDigestEmailEnabled { get; set; }
    public bool BillReminderEmailEnabled { get; set; }

    // Whether a bill's amount/vendor appear in those emails. Off by default.
    public bool IncludeFinancialDetailsInEmails { get; set; }

    public string? LastWeeklyDigestSentDate { get; set; }

    public string? LastBillReminderHandledDate { get; set; }

    public bool BillReminderDesktopEnabled { get; set; }
    public string? LastDesktopBillReminderDate { get; set; }
    public bool DownloadsWatcherEnabled { get; set; }
    public string? DownloadsFolderOverride { get; set; }
    public string? AdditionalImportFolder { get; set; }

    [JsonPropertyName("vault_recovery_id")]
    public string? VaultRecoveryId { get; set; }

    // Last folder the user saved their Recovery USB to.
    [JsonPropertyName("vault_recovery_location")]
    public string? VaultRecoveryLocation { get; set; }

    [JsonPropertyName("vault_recovery_saved_utc")]
    public DateTime? VaultRecoverySavedUtc { get; set; }

    [JsonPropertyName("vault_recovery_content_fingerprint")]
    public string? VaultRecoveryContentFingerprint { get; set; }

    [JsonPropertyName("vault_recovery_marker_fingerprint")]
    public string? VaultRecoveryMarkerFingerprint { get; set; }

    [JsonPropertyName("vault_survivor_sheet_confirmed_utc")]
    public DateTime? VaultSurvivorSheetConfirmedUtc { get; set; }

    [JsonPropertyName("vault_survivor_sheet_marker_fingerprint")]
    public string? VaultSurvivorSheetMarkerFingerprint { get; set; }

    [JsonPropertyName("vault_recovery_has_items")]
    public bool VaultRecoveryHasItems { get; set; }

    // Which room-detail callouts are expanded, keyed by section name
    // (case-insensitive).
    [JsonPropertyName("room_detail_expanded")]
    public Dictionary<string, bool> RoomDetailExpanded { get; set; }
        = new(StringComparer.OrdinalIgnoreCase);
}

public static class AppPortRange
{
    public const int Min = 1024;
    public const int Max = 65533;
    public const int Default = 5000;

    public static bool IsValid(int port) => port >= Min && port <= Max;
    /// <summary>
    /// Any out-of-range port falls back to Default, e.g. 80 or 70000 become 5000, while 1024 and
    /// 65533 are kept.
    /// </summary>
    public static int Sanitize(int port) => IsValid(port) ? port : Default;
}
