/*
 * Keeps one generated P-256 key pair per household and role in a single file. Its JSON text passes
 * through DataProtector on the way in and out, and the file is written with
 * DurableFile.WriteAllBytesAtomic. GetOrCreate is the only public path. Under a per-instance lock
 * it loads the whole ring, finds or adds the household entry, then either returns the stored key
 * for the role or generates one and rewrites the whole file. Loading checks the schema number
 * before full deserialization and then validates the ring, so a file that fails any check raises
 * an exception instead of yielding a partial ring.
 */
using ZenviVia.Core;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZenviVia.Services;

/// <summary>
/// Owns exactly one P-256 key per role for each household in one protected key ring.
/// </summary>
public sealed class ProtectedMobileSyncKeyStore : IMobileSyncKeyStore
{
    private const string FileName = "mobile-sync-keys.dat";

/// <summary>
/// Serialized root of the file; Version defaults to SchemaVersion, so a freshly created ring is
/// written as the current schema.
/// </summary>
private sealed class KeyRing
{
    public const int SchemaVersion = 2;

    [JsonPropertyName("schema_version")] public int Version { get; set; } = SchemaVersion;
    [JsonPropertyName("households")] public List<StoredHouseholdKeyRing> Households { get; set; } = [];
}

private sealed class StoredHouseholdKeyRing
{
    [JsonPropertyName("household_id")] public string HouseholdId { get; set; } = "";
    [JsonPropertyName("keys")] public List<StoredP256Key> Keys { get; set; } = [];
}

/// <summary>
/// Keys are kept as Base64 text, and Role holds the enum name, which GetOrCreate matches ordinally
/// against role.ToString().
/// </summary>
private sealed class StoredP256Key
{
    [JsonPropertyName("role")] public string Role { get; set; } = "";
    [JsonPropertyName("private_pkcs8_b64")] public string PrivateKeyPkcs8B64 { get; set; } = "";
    [JsonPropertyName("public_uncompressed_b64")] public string PublicKeyB64 { get; set; } = "";

    /// <summary>
    /// Enum.Parse throws on a name outside MobileSyncKeyRole; during loading that failure surfaces
    /// as the generic unreadable-store exception.
    /// </summary>
    public MobileP256KeyMaterial ToMaterial() => new(
        Enum.Parse<MobileSyncKeyRole>(Role),
        Convert.FromBase64String(PrivateKeyPkcs8B64),
        Convert.FromBase64String(PublicKeyB64));

    public static StoredP256Key From(MobileP256KeyMaterial material) => new()
    {
        Role = material.Role.ToString(),
        PrivateKeyPkcs8B64 = Convert.ToBase64String(material.PrivateKeyPkcs8),
        PublicKeyB64 = Convert.ToBase64String(material.PublicKeyUncompressed)
    };
}

private readonly string _path;
    public ProtectedMobileSyncKeyStore(DataService data) : this(data.HomeDataFolder)
    {
    }

/// <summary>
/// Per-instance lock covering the whole load, modify and save sequence in GetOrCreate; it
/// serializes calls on this object only.
/// </summary>
private readonly object _gate = new();

public ProtectedMobileSyncKeyStore(string dataFolder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataFolder);
        _path = Path.Combine(dataFolder, FileName);
    }

public MobileP256KeyMaterial GetOrCreate(string householdId, MobileSyncKeyRole role)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(householdId);
        lock (_gate)
        {
            var ring = LoadLocked();
            // Ordinal comparison makes household IDs case-sensitive, so "h1" and "H1" get separate
            // entries.
            var household = ring.Households.FirstOrDefault(h => string.Equals(h.HouseholdId, householdId, StringComparison.Ordinal));
            if (household is null)
            {
                household = new StoredHouseholdKeyRing { HouseholdId = householdId };
                ring.Households.Add(household);
            }
            var existing = household.Keys.FirstOrDefault(k => string.Equals(k.Role, role.ToString(), StringComparison.Ordinal));
            if (existing is not null) return existing.ToMaterial();
            // Example: household A holds two keys and a request arrives for new household B. B is
            // added, one key is generated, its public key is compared against A's two, and only
            // then is the ring saved.
            var material = Generate(role);
            // The duplicate check spans every household's keys, matching the cross-household
            // uniqueness that ValidateRing enforces on the next load.
            if (ring.Households.SelectMany(h => h.Keys).Any(k => k.PublicKeyB64 == Convert.ToBase64String(material.PublicKeyUncompressed)))
                throw new CryptographicException("Mobile sync key role separation failed: duplicate public key.");
            household.Keys.Add(StoredP256Key.From(material));
            SaveLocked(ring);
            return material;
        }
    }

    private KeyRing LoadLocked()
    {
        // A missing file reads as an empty ring; nothing is written until GetOrCreate adds a key.
        if (!File.Exists(_path)) return new KeyRing();
        try
        {
            var raw = DataProtector.UnprotectString(DurableFile.ReadAllBytesShared(_path));
            using var probe = JsonDocument.Parse(raw);
            // The schema is probed on the raw JSON first, so a missing, non-numeric or different
            // schema_version raises the legacy-state exception instead of deserializing with the
            // default version.
            if (!probe.RootElement.TryGetProperty("schema_version", out var version) ||
                version.ValueKind != JsonValueKind.Number || version.GetInt32() != KeyRing.SchemaVersion)
            {
                throw new MobileSyncLegacyTrustStateException(FileName);
            }
            var ring = JsonSerializer.Deserialize<KeyRing>(raw);
            if (ring is null) throw new CryptographicException("Mobile sync key store is unreadable.");
            ValidateRing(ring);
            return ring;
        }
        catch (MobileSyncLegacyTrustStateException)
        {
            throw;
        }
        catch
        {
            throw new CryptographicException("Mobile sync key store is unreadable.");
        }
    }

    private void SaveLocked(KeyRing ring)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // The whole ring is serialized and rewritten on each save, not just the changed household.
        var json = JsonSerializer.Serialize(ring);
        DurableFile.WriteAllBytesAtomic(_path, DataProtector.ProtectString(json));
    }

    private static MobileP256KeyMaterial Generate(MobileSyncKeyRole role)
    {
        // The key object is disposed at the end of the method, after its PKCS#8 private key and
        // its public key have been exported as byte arrays.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return new MobileP256KeyMaterial(
            role,
            key.ExportPkcs8PrivateKey(),
            MobileCryptoBytes.ExportP256PublicKey(key));
    }

    private static void ValidateRing(KeyRing ring)
    {
        if (ring.Version != KeyRing.SchemaVersion || ring.Households is null)
            throw new CryptographicException("Mobile sync key store has an unsupported schema.");
        // Rejects blank household IDs, null key lists and household IDs that repeat under ordinal
        // comparison.
        if (ring.Households.Any(h => string.IsNullOrWhiteSpace(h.HouseholdId) || h.Keys is null) ||
            ring.Households.Select(h => h.HouseholdId).Distinct(StringComparer.Ordinal).Count() != ring.Households.Count)
            throw new CryptographicException("Mobile sync key store has invalid household ownership.");
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var household in ring.Households)
        {
            // Within one household each role name may appear only once.
            if (household.Keys.Select(k => k.Role).Distinct(StringComparer.Ordinal).Count() != household.Keys.Count)
                throw new CryptographicException("Mobile sync key store has duplicate role material.");
            foreach (var key in household.Keys)
            {
                // ToMaterial decodes the Base64 fields and parses the role, so a malformed entry
                // throws here before the uniqueness check.
                var material = key.ToMaterial();
                if (!seen.Add(Convert.ToBase64String(material.PublicKeyUncompressed)))
                    throw new CryptographicException("Mobile sync key store reuses key material across households or roles.");
            }
        }
    }
}
