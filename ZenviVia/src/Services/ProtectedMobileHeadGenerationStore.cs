/*
 * Persists, per household, the highest freshness-head generation issued or observed, as protected
 * JSON in a single file under the data folder. NextGeneration raises the stored high-water mark by
 * one and saves it, while Observe only raises it when given a larger value. Each call loads,
 * changes and rewrites the whole file while holding one lock, so calls on the same instance are
 * serialized; separate instances on the same folder share no lock. A file with another schema
 * version raises the legacy-state exception, and any other read or validation failure becomes a
 * CryptographicException.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZenviVia.Core;

namespace ZenviVia.Services;

public sealed class ProtectedMobileHeadGenerationStore : IMobileHeadGenerationStore
{
    private const string FileName = "mobile-freshness-head-state.dat";
    private readonly string _path;
    private readonly object _gate = new();

    public ProtectedMobileHeadGenerationStore(DataService data)
        : this(data.HomeDataFolder) { }

    public ProtectedMobileHeadGenerationStore(string dataFolder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataFolder);
        _path = Path.Combine(dataFolder, FileName);
    }

    public long NextGeneration(string householdId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(householdId);
        lock (_gate)
        {
            var state = LoadLocked();
            // Ordinal comparison, so household ids differing only in case are separate entries.
            var household = state.Households.FirstOrDefault(item =>
                string.Equals(item.HouseholdId, householdId, StringComparison.Ordinal));
            if (household == null)
            {
                // An unknown household starts at 0, so its first NextGeneration returns 1.
                household = new StoredHouseholdHeadState { HouseholdId = householdId };
                state.Households.Add(household);
            }
            var next = household.HighWaterGeneration + 1L;
            household.HighWaterGeneration = next;
            // The file is saved before the number is returned, so if saving throws, the caller
            // receives no generation.
            SaveLocked(state);
            return next;
        }
    }

    public void Observe(string householdId, long generation)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(householdId);
        if (generation < 0)
            throw new ArgumentOutOfRangeException(nameof(generation));
        lock (_gate)
        {
            var state = LoadLocked();
            var household = state.Households.FirstOrDefault(item =>
                string.Equals(item.HouseholdId, householdId, StringComparison.Ordinal));
            if (household == null)
            {
                household = new StoredHouseholdHeadState { HouseholdId = householdId };
                state.Households.Add(household);
            }
            // Equal or lower values leave the file untouched, including a new household observed
            // at 0. Example: high-water 5, Observe 3 changes nothing; Observe 8 stores 8, and the
            // next NextGeneration returns 9.
            if (generation <= household.HighWaterGeneration)
                return;
            household.HighWaterGeneration = generation;
            SaveLocked(state);
        }
    }

    private StoredHeadState LoadLocked()
    {
        if (!File.Exists(_path))
            return new StoredHeadState();
        try
        {
            var json = DataProtector.UnprotectString(DurableFile.ReadAllBytesShared(_path));
            using var document = JsonDocument.Parse(json);
            // The version is read from raw JSON before typed deserialization, so a different
            // layout is reported as legacy state rather than as unreadable.
            if (!document.RootElement.TryGetProperty("schema_version", out var version) ||
                version.ValueKind != JsonValueKind.Number ||
                version.GetInt32() != StoredHeadState.SchemaVersion)
                throw new MobileSyncLegacyTrustStateException(FileName);
            var state = JsonSerializer.Deserialize<StoredHeadState>(json)
                ?? throw new CryptographicException("Mobile freshness head state is unreadable.");
            ValidateState(state);
            return state;
        }
        catch (MobileSyncLegacyTrustStateException)
        {
            // Rethrown explicitly so the catch-all below does not turn it into a
            // CryptographicException.
            throw;
        }
        catch
        {
            // Decryption, parse and validation errors all collapse into this one message.
            throw new CryptographicException("Mobile freshness head state is unreadable.");
        }
    }

    private void SaveLocked(StoredHeadState state)
    {
        // The folder is created on the first save, since loading a missing file just returns empty
        // state.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        DurableFile.WriteAllBytesAtomic(_path, DataProtector.ProtectString(JsonSerializer.Serialize(state)));
    }

    private static void ValidateState(StoredHeadState state)
    {
        // Rejects a wrong version, a null list, blank ids, negative generations, and duplicate ids
        // under ordinal comparison.
        if (state.Version != StoredHeadState.SchemaVersion ||
            state.Households == null ||
            state.Households.Any(item =>
                string.IsNullOrWhiteSpace(item.HouseholdId) || item.HighWaterGeneration < 0) ||
            state.Households.Select(item => item.HouseholdId).Distinct(StringComparer.Ordinal).Count()
                != state.Households.Count)
            throw new CryptographicException("Mobile freshness head state has invalid household ownership.");
    }

    private sealed class StoredHeadState
    {
        /// <summary>
        /// LoadLocked rejects files carrying any other value as legacy state.
        /// </summary>
        public const int SchemaVersion = 2;

        [JsonPropertyName("schema_version")]
        public int Version { get; set; } = SchemaVersion;

        [JsonPropertyName("households")]
        public List<StoredHouseholdHeadState> Households { get; set; } = [];
    }

    private sealed class StoredHouseholdHeadState
    {
        [JsonPropertyName("high_water_generation")]
        public long HighWaterGeneration { get; set; }

        [JsonPropertyName("household_id")]
        public string HouseholdId { get; set; } = "";
    }
}
