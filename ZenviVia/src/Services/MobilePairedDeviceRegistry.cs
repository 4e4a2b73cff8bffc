/*
 * Keeps the paired phones of every household in one file sealed with DataProtector and read and
 * written through MobileTrustFile. Each registry method takes the instance lock and reads the
 * whole file again. Writes change the list in memory and save the whole list back, so changing one
 * household rewrites every other household's entries too. Load throws CryptographicException for a
 * list with a blank household or device id or a repeated (household, device) pair, so a bad file
 * stops reads and writes alike rather than being overwritten.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZenviVia.Core;

namespace ZenviVia.Services;

/// <summary>
/// One phone paired with a household. A pending relay activation keeps the exact wrap to upload;
/// a revocation whose relay denial has not been confirmed keeps the exact signed receipt to retry.
/// </summary>
public sealed record MobilePairedDeviceRecord(
    string HouseholdId,
    string DeviceId,
    string DeviceName,
    string DeviceToken,
    string DeviceWrapKeyB64,
    DateTimeOffset PairedAtUtc,
    DateTimeOffset? RevokedAtUtc,
    string RelayBaseUrl,
    string VaultKeyId,
    long RotationEpoch,
    bool RelayDenyPending,
    bool RelayActivationPending = false,
    MobileRelayDeviceRevocationRecord? RelayRevocationReceipt = null,
    MobileRelayDeviceWrapRecord? RelayActivationWrap = null)
{
    /// <summary>
    /// Decoded from DeviceWrapKeyB64 on every read and left out of the JSON, so only the base64
    /// form is stored.
    /// </summary>
    [JsonIgnore]
    public byte[] DeviceWrapKey => Convert.FromBase64String(DeviceWrapKeyB64);

    [JsonIgnore]
    public bool IsRevoked => RevokedAtUtc is not null;
}

/// <summary>The paired phones of every household on this desktop, in one protected file.</summary>
public sealed class MobilePairedDeviceRegistry
{
    public const string FileName = "mobile-paired-devices.dat";
    private readonly string _path;
    private readonly object _gate = new();

    public MobilePairedDeviceRegistry(string homeDataFolder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(homeDataFolder);
        _path = Path.Combine(homeDataFolder, FileName);
    }

    public IReadOnlyList<MobilePairedDeviceRecord> ForHousehold(string householdId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(householdId);
        lock (_gate)
        {
            // ToList returns a copy filtered by ordinal household id, so callers never hold the
            // list that Upsert or ReplaceForHousehold change.
            return Load().Devices
                .Where(device => string.Equals(device.HouseholdId, householdId, StringComparison.Ordinal))
                .ToList();
        }
    }

    /// <summary>Adds the device, or replaces the one with the same household and device id.</summary>
    public void Upsert(MobilePairedDeviceRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        ArgumentException.ThrowIfNullOrWhiteSpace(record.HouseholdId);
        ArgumentException.ThrowIfNullOrWhiteSpace(record.DeviceId);
        lock (_gate)
        {
            var file = Load();
            // A match needs both ids, so the same device id under another household is kept as a
            // separate entry.
            var index = file.Devices.FindIndex(device => SameDevice(device, record));
            if (index >= 0) file.Devices[index] = record;
            else file.Devices.Add(record);
            MobileTrustFile.Save(_path, file);
        }
    }

    /// <summary>Replaces the whole device list of one household; other households are kept as they are.</summary>
    public void ReplaceForHousehold(string householdId, IEnumerable<MobilePairedDeviceRecord> devices)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(householdId);
        var replacement = devices.ToList();
        // Both checks run before the lock and before the file is read, so a list that fails them
        // throws and the file stays as it was.
        if (replacement.Any(device => !string.Equals(device.HouseholdId, householdId, StringComparison.Ordinal)))
            throw new InvalidOperationException("A household's device list cannot hold another household's phone.");
        if (replacement.Select(device => device.DeviceId).Distinct(StringComparer.Ordinal).Count() != replacement.Count)
            throw new InvalidOperationException("A household's device list cannot hold the same phone twice.");
        lock (_gate)
        {
            var file = Load();
            // Remove then append: this household's phones move to the end of the list, and an
            // empty replacement removes them all.
            file.Devices.RemoveAll(device => string.Equals(device.HouseholdId, householdId, StringComparison.Ordinal));
            file.Devices.AddRange(replacement);
            MobileTrustFile.Save(_path, file);
        }
    }

    private DeviceFile Load()
    {
        // A missing file gives an empty list, so the first Upsert creates the file.
        var file = MobileTrustFile.Load<DeviceFile>(_path, FileName, DeviceFile.SchemaVersion) ?? new DeviceFile();
        // The tuple Distinct compares strings with default equality, which is ordinal, the same
        // rule SameDevice uses.
        if (file.Devices is null ||
            file.Devices.Any(device => string.IsNullOrWhiteSpace(device.HouseholdId) || string.IsNullOrWhiteSpace(device.DeviceId)) ||
            file.Devices.Select(device => (device.HouseholdId, device.DeviceId)).Distinct().Count() != file.Devices.Count)
            throw new CryptographicException("Mobile paired-device list has invalid household ownership.");
        return file;
    }

    private static bool SameDevice(MobilePairedDeviceRecord left, MobilePairedDeviceRecord right)
        => string.Equals(left.HouseholdId, right.HouseholdId, StringComparison.Ordinal) &&
           string.Equals(left.DeviceId, right.DeviceId, StringComparison.Ordinal);

    private sealed class DeviceFile
    {
        public const int SchemaVersion = 2;

        /// <summary>
        /// The name must stay "schema_version", because MobileTrustFile.Load looks for that
        /// property before it deserializes.
        /// </summary>
        [JsonPropertyName("schema_version")] public int Version { get; set; } = SchemaVersion;
        [JsonPropertyName("devices")] public List<MobilePairedDeviceRecord> Devices { get; set; } = [];
    }
}

/// <summary>
/// Reads and writes the small protected JSON files of mobile trust state. A file in another schema
/// is never rewritten: it raises <see cref="MobileSyncLegacyTrustStateException"/>.
/// </summary>
internal static class MobileTrustFile
{
    public static T? Load<T>(string path, string fileName, int schemaVersion) where T : class
    {
        if (!File.Exists(path)) return null;
        try
        {
            var raw = DataProtector.UnprotectString(DurableFile.ReadAllBytesShared(path));
            using var probe = JsonDocument.Parse(raw);
            // The version is checked on a raw JsonDocument first, so a file in another schema
            // fails here before any typed read, and a later Save never overwrites it.
            if (!probe.RootElement.TryGetProperty("schema_version", out var version) ||
                version.ValueKind != JsonValueKind.Number || version.GetInt32() != schemaVersion)
                throw new MobileSyncLegacyTrustStateException(fileName);
            return JsonSerializer.Deserialize<T>(raw) ?? throw new CryptographicException($"{fileName} is unreadable.");
        }
        catch (MobileSyncLegacyTrustStateException)
        {
            // Rethrown as is, so the catch below can't turn it into a CryptographicException.
            throw;
        }
        catch
        {
            // Any other failure (unprotect, parse, a non-integer version, deserialize, or a null
            // result) gives the same unreadable error.
            throw new CryptographicException($"{fileName} is unreadable.");
        }
    }

    public static void Save<T>(string path, T value)
    {
        // The folder is created first because the atomic write needs it to exist; it does nothing
        // when the folder is already there.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        DurableFile.WriteAllBytesAtomic(path, DataProtector.ProtectString(JsonSerializer.Serialize(value)));
    }
}
