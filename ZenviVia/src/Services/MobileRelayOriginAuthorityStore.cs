using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace ZenviVia.Services;

/// <summary>
/// Pins each household to the relay origin its phones were paired through. A configured relay that
/// differs from the pinned one blocks mobile sync rather than sending keys, wraps or revocations to
/// another server; only the first pairing may establish the pin.
/// </summary>
public sealed class MobileRelayOriginAuthorityStore
{
    public const string FileName = "mobile-relay-origins.dat";
    private readonly string _path;
    private readonly object _gate = new();

    public MobileRelayOriginAuthorityStore(string homeDataFolder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(homeDataFolder);
        _path = Path.Combine(homeDataFolder, FileName);
    }

    /// <summary>Returns the household's canonical relay origin, which must equal the configured one.</summary>
    public string RequireExact(
        string householdId,
        string configuredRelayBaseUrl,
        IReadOnlyList<MobilePairedDeviceRecord> devices,
        bool allowFirstPairingEstablishment)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(householdId);
        var configured = MobilePairingService.CanonicalizeRelayOrigin(configuredRelayBaseUrl);
        lock (_gate)
        {
            var file = Load();
            var pinned = file.Origins.FirstOrDefault(item => string.Equals(item.HouseholdId, householdId, StringComparison.Ordinal));
            if (pinned is null)
            {
                // Phones already paired name their relay; a pin is never created over them from
                // configuration alone.
                if (!allowFirstPairingEstablishment || devices.Count > 0)
                    throw new InvalidOperationException(
                        "This household has no established mobile relay. Pair a phone before using mobile sync.");
                file.Origins.Add(new StoredOrigin { HouseholdId = householdId, RelayOrigin = configured });
                MobileTrustFile.Save(_path, file);
                return configured;
            }
            if (!string.Equals(pinned.RelayOrigin, configured, StringComparison.Ordinal))
                throw new InvalidOperationException(
                    "The configured mobile relay differs from the relay this household's phones were paired with. Mobile sync was blocked.");
            if (devices.Any(device => !string.Equals(
                    MobilePairingService.CanonicalizeRelayOrigin(device.RelayBaseUrl), pinned.RelayOrigin, StringComparison.Ordinal)))
                throw new InvalidOperationException("A paired phone belongs to another relay origin. Mobile sync was blocked.");
            return pinned.RelayOrigin;
        }
    }

    private OriginFile Load()
    {
        var file = MobileTrustFile.Load<OriginFile>(_path, FileName, OriginFile.SchemaVersion) ?? new OriginFile();
        if (file.Origins is null ||
            file.Origins.Any(item => string.IsNullOrWhiteSpace(item.HouseholdId) || string.IsNullOrWhiteSpace(item.RelayOrigin)) ||
            file.Origins.Select(item => item.HouseholdId).Distinct(StringComparer.Ordinal).Count() != file.Origins.Count)
            throw new CryptographicException("Mobile relay origin store has invalid household ownership.");
        return file;
    }

    private sealed class OriginFile
    {
        public const int SchemaVersion = 2;

        [JsonPropertyName("schema_version")] public int Version { get; set; } = SchemaVersion;
        [JsonPropertyName("origins")] public List<StoredOrigin> Origins { get; set; } = [];
    }

    private sealed class StoredOrigin
    {
        [JsonPropertyName("household_id")] public string HouseholdId { get; set; } = "";
        [JsonPropertyName("relay_origin")] public string RelayOrigin { get; set; } = "";
    }
}
