using System.Security.Cryptography;

namespace ZenviVia.Services;

/// <summary>
/// A random, install-scoped id, plus the machine's friendly name and OS.
/// </summary>
/// <remarks>
/// The id is kept in device.json in the home data folder. It is not a fingerprint of the
/// hardware - it is a random id that happens to be per-install.
/// </remarks>
public class DeviceFingerprintService
{
    private sealed class DeviceInfo
    {
        [System.Text.Json.Serialization.JsonPropertyName("device_id")]
        public string DeviceId { get; set; } = "";

        [System.Text.Json.Serialization.JsonPropertyName("device_name")]
        public string DeviceName { get; set; } = "";

        [System.Text.Json.Serialization.JsonPropertyName("machine_os")]
        public string MachineOs { get; set; } = "";
    }

    private readonly string _path;
    private readonly DeviceInfo _info;

    // True while a legacy data migration has not finished. No file is written into the data
    // folder meanwhile.
    private readonly bool _holdWrites;

    public DeviceFingerprintService(DataService data, LegacyMigrationRecoveryGate? migration = null)
    {
        _path = Path.Combine(data.HomeDataFolder, "device.json");
        // This is read once, at construction. Writes stay held for the life of this instance even
        // if the migration finishes later.
        _holdWrites = migration?.Blocking == true;
        _info = LoadOrCreate();
    }

    /// <summary>The install-scoped id, stable for the life of this install. Use it, not the name, for attribution.</summary>
    public string DeviceId => _info.DeviceId;

    /// <summary>The friendly name. Settable, so the user can rename it.</summary>
    public string DeviceName
    {
        get => _info.DeviceName;
        // A blank name falls back to the machine name. The save may be skipped or fail silently,
        // so a rename can last only for this run.
        set { _info.DeviceName = string.IsNullOrWhiteSpace(value) ? Environment.MachineName : value.Trim(); Save(); }
    }

    public string MachineOs => _info.MachineOs;

    private DeviceInfo LoadOrCreate()
    {
        if (File.Exists(_path))
        {
            try
            {
                var parsed = System.Text.Json.JsonSerializer.Deserialize<DeviceInfo>(File.ReadAllText(_path));
                // A file that cannot be parsed, or that has no id, gives a new random id, so the
                // install's identity changes.
                if (parsed != null && !string.IsNullOrEmpty(parsed.DeviceId))
                {
                    // MachineOs tracks the OS as it is now. Only the id is the install's
                    // identity. The name is not touched here, so a user's own rename is not
                    // reverted on the next launch; an empty name falls back to the machine's name.
                    parsed.MachineOs = SafeOsDescription();
                    // A blank stored name is filled in memory only, not saved back.
                    if (string.IsNullOrWhiteSpace(parsed.DeviceName))
                        parsed.DeviceName = Environment.MachineName;
                    return parsed;
                }
            }
            catch { }
        }

        var fresh = new DeviceInfo
        {
            DeviceId = NewDeviceId(),
            DeviceName = Environment.MachineName,
            MachineOs = SafeOsDescription(),
        };
        // While writes are held the new id is never saved, so each launch in that state makes a
        // different id.
        if (_holdWrites) return fresh;

        try
        {
            // The write goes to a temp file first and then replaces the real one, so a reader
            // never sees a half-written device.json.
            AtomicWrite(System.Text.Json.JsonSerializer.Serialize(fresh));
        }
        catch { }
        return fresh;
    }

    private void Save()
    {
        if (_holdWrites) return;

        try
        {
            AtomicWrite(System.Text.Json.JsonSerializer.Serialize(_info));
        }
        catch { }
    }

    private void AtomicWrite(string json)
    {
        var temp = _path + ".tmp";
        File.WriteAllText(temp, json);
        File.Move(temp, _path, overwrite: true);
    }

    private static string NewDeviceId()
        => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    private static string SafeOsDescription()
    {
        // If the OS description throws, the fallback is "unknown", so load never fails over it.
        try { return SystemDisplay.FriendlyCurrentOsDescription(); }
        catch { return "unknown"; }
    }
}
