/*
 * Stores one vault key record per household in a single file: a key ID, a rotation epoch and a
 * 32-byte key. The JSON text passes through DataProtector and is written with
 * DurableFile.WriteAllBytesAtomic. Load reads and validates the whole file, then returns the
 * household's record or null. Save reads the current file if there is one, replaces or appends the
 * household's entry, and rewrites the file. Both check schema_version on the raw JSON before
 * deserializing, so an unmarked or differently versioned file raises
 * MobileSyncLegacyTrustStateException.
 */
using ZenviVia.Core;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZenviVia.Services;

/// <summary>
/// Holds the shared mobile vault key for each household in a protected file.
/// </summary>
public sealed class ProtectedMobileVaultKeyStore : IMobileVaultKeyStore
{
    private const string FileName = "mobile-vault-key.dat";

/// <summary>
/// Serialized root; Version defaults to SchemaVersion, so a file created by Save is written as the
/// current schema.
/// </summary>
private sealed class StoredVaultKeyFile
{
    public const int SchemaVersion = 2;

    [JsonPropertyName("schema_version")] public int Version { get; set; } = SchemaVersion;
    [JsonPropertyName("households")] public List<StoredVaultKey> Households { get; set; } = [];
}

private sealed class StoredVaultKey
{
    [JsonPropertyName("household_id")] public string HouseholdId { get; set; } = "";
    [JsonPropertyName("vault_key_id")] public string VaultKeyId { get; set; } = "";
    [JsonPropertyName("rotation_epoch")] public long RotationEpoch { get; set; }
    [JsonPropertyName("vault_key_b64")] public string VaultKeyB64 { get; set; } = "";

    /// <summary>
    /// Decodes the key without checking its length. Length and epoch rules are applied by From on
    /// the way in and by ValidateFile on the way out.
    /// </summary>
    public MobileVaultKeyRecord ToRecord() => new(
        VaultKeyId,
        RotationEpoch,
        Convert.FromBase64String(VaultKeyB64));

    /// <summary>
    /// Rejects a blank household or key ID, a key other than 32 bytes, or an epoch below 1. Save
    /// calls it after reading the existing file and before writing, so an invalid record leaves the
    /// file untouched.
    /// </summary>
    public static StoredVaultKey From(string householdId, MobileVaultKeyRecord record)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(householdId);
        if (record.VaultKey.Length != 32) throw new ArgumentException("Mobile vault key must be 32 bytes.", nameof(record));
        if (record.RotationEpoch < 1) throw new ArgumentException("Rotation epoch must be positive.", nameof(record));
        ArgumentException.ThrowIfNullOrWhiteSpace(record.VaultKeyId);
        return new StoredVaultKey
        {
            HouseholdId = householdId,
            VaultKeyId = record.VaultKeyId,
            RotationEpoch = record.RotationEpoch,
            VaultKeyB64 = Convert.ToBase64String(record.VaultKey)
        };
    }
}

private readonly string _path;
    /// <summary>
    /// Static, so one lock is shared by every instance in the process; it guards Save's
    /// read-modify-write, while Load does not take it.
    /// </summary>
    private static readonly object SaveGate = new();
    public ProtectedMobileVaultKeyStore(DataService data) : this(data.HomeDataFolder)
    {
    }

public ProtectedMobileVaultKeyStore(string dataFolder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataFolder);
        _path = Path.Combine(dataFolder, FileName);
    }

public MobileVaultKeyRecord? Load(string householdId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(householdId);
        // A missing file and an unknown household both return null.
        if (!File.Exists(_path)) return null;
        try
        {
            var raw = DataProtector.UnprotectString(DurableFile.ReadAllBytesShared(_path));
            using var probe = JsonDocument.Parse(raw);
            if (!probe.RootElement.TryGetProperty("schema_version", out var version) ||
                version.ValueKind != JsonValueKind.Number || version.GetInt32() != StoredVaultKeyFile.SchemaVersion)
            {
                throw new MobileSyncLegacyTrustStateException(FileName);
            }
            var file = JsonSerializer.Deserialize<StoredVaultKeyFile>(raw);
            if (file is null) throw new CryptographicException("Mobile vault key store is unreadable.");
            ValidateFile(file);
            var stored = file.Households.FirstOrDefault(item => string.Equals(item.HouseholdId, householdId, StringComparison.Ordinal));
            return stored?.ToRecord();
        }
        catch (MobileSyncLegacyTrustStateException)
        {
            throw;
        }
        catch
        {
            throw new CryptographicException("Mobile vault key store is unreadable.");
        }
    }

public void Save(string householdId, MobileVaultKeyRecord record)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(householdId);
        // The folder is created outside the lock, before any read.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        lock (SaveGate)
        {
        StoredVaultKeyFile file;
        if (File.Exists(_path))
        {
            // Unlike Load, this read is not wrapped in a catch, so unprotect, parse and validation
            // errors reach the caller with their own types.
            var raw = DataProtector.UnprotectString(DurableFile.ReadAllBytesShared(_path));
            using var probe = JsonDocument.Parse(raw);
            if (!probe.RootElement.TryGetProperty("schema_version", out var version) ||
                version.ValueKind != JsonValueKind.Number || version.GetInt32() != StoredVaultKeyFile.SchemaVersion)
            {
                throw new MobileSyncLegacyTrustStateException(FileName);
            }
            file = JsonSerializer.Deserialize<StoredVaultKeyFile>(raw) ??
                throw new CryptographicException("Mobile vault key store is unreadable.");
            ValidateFile(file);
        }
        else
        {
            file = new StoredVaultKeyFile();
        }

        var stored = StoredVaultKey.From(householdId, record);
        // Replacing at the found index keeps the other households in place. Example: with entries
        // [A, B], a save for B gives [A, B'], while a save for C gives [A, B, C].
        var index = file.Households.FindIndex(item => string.Equals(item.HouseholdId, householdId, StringComparison.Ordinal));
        if (index >= 0) file.Households[index] = stored;
        else file.Households.Add(stored);

        var json = JsonSerializer.Serialize(file);
        DurableFile.WriteAllBytesAtomic(_path, DataProtector.ProtectString(json));
        }
    }

    private static void ValidateFile(StoredVaultKeyFile file)
    {
        // One check covers the version, a null list, blank household IDs and household IDs
        // repeated under ordinal comparison.
        if (file.Version != StoredVaultKeyFile.SchemaVersion || file.Households is null ||
            file.Households.Any(item => string.IsNullOrWhiteSpace(item.HouseholdId)) ||
            file.Households.Select(item => item.HouseholdId).Distinct(StringComparer.Ordinal).Count() != file.Households.Count)
        {
            throw new CryptographicException("Mobile vault key store has invalid household ownership.");
        }
        // Each entry is decoded and passed to MobileVaultKeyService.ValidateRecord with the "file"
        // label; invalid Base64 also throws at this point.
        foreach (var item in file.Households) MobileVaultKeyService.ValidateRecord(item.ToRecord(), "file");
    }
}
