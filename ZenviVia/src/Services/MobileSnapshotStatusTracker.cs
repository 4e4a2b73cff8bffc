/*
 * Status reads one household's entry. RequirePush and RecordPushed both go through Update, which
 * loads the whole file under a lock, applies a change to the household's entry, or to null when it
 * has none, and saves the file. RequirePush keeps the last push's snapshot fields but sets the
 * vault key and the push-required flag. RecordPushed replaces the entry outright and clears the
 * flag. Every read rejects the file if any entry lacks a household or two entries share one.
 */
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace ZenviVia.Services;

/// <summary>The last snapshot pushed for a household, and whether a change since then requires another push.</summary>
public sealed record MobileSnapshotPushStatus(
    string HouseholdId,
    string? SnapshotId,
    long? Generation,
    string? VaultKeyId,
    long? RotationEpoch,
    DateTimeOffset? SignedAtUtc,
    bool PushRequired,
    string? PushRequiredReason);

/// <summary>Keeps each household's snapshot push status in a protected file, so it survives restarts.</summary>
public sealed class MobileSnapshotStatusTracker
{
    public const string FileName = "mobile-snapshot-status.dat";
    private readonly string _path;
    private readonly object _gate = new();

    public MobileSnapshotStatusTracker(string homeDataFolder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(homeDataFolder);
        _path = Path.Combine(homeDataFolder, FileName);
    }

    public MobileSnapshotPushStatus? Status(string householdId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(householdId);
        lock (_gate)
        {
            return LoadFile().Statuses.FirstOrDefault(status => string.Equals(status.HouseholdId, householdId, StringComparison.Ordinal));
        }
    }

    /// <summary>Marks the phones' current snapshot stale: a mobile-authority change under this vault key needs a new push.</summary>
    public void RequirePush(string householdId, MobileVaultKeyRecord vaultKey, string reason)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(householdId);
        ArgumentNullException.ThrowIfNull(vaultKey);
        Update(householdId, current => (current ?? Empty(householdId)) with
        {
            VaultKeyId = vaultKey.VaultKeyId,
            RotationEpoch = vaultKey.RotationEpoch,
            PushRequired = true,
            PushRequiredReason = reason,
        });
    }

    /// <summary>
    /// Builds a fresh entry whatever was stored before, so a pending reason is dropped once a push
    /// succeeds.
    /// </summary>
    public void RecordPushed(string householdId, string snapshotId, long generation, MobileVaultKeyRecord vaultKey, DateTimeOffset signedAtUtc)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(householdId);
        ArgumentNullException.ThrowIfNull(vaultKey);
        Update(householdId, _ => new MobileSnapshotPushStatus(
            householdId, snapshotId, generation, vaultKey.VaultKeyId, vaultKey.RotationEpoch, signedAtUtc, false, null));
    }

    /// <summary>
    /// The change is applied inside the lock to the freshly loaded entry, so two updates in this
    /// instance cannot overwrite each other; a new household is appended.
    /// </summary>
    private void Update(string householdId, Func<MobileSnapshotPushStatus?, MobileSnapshotPushStatus> change)
    {
        lock (_gate)
        {
            var file = LoadFile();
            var index = file.Statuses.FindIndex(status => string.Equals(status.HouseholdId, householdId, StringComparison.Ordinal));
            var updated = change(index >= 0 ? file.Statuses[index] : null);
            if (index >= 0) file.Statuses[index] = updated;
            else file.Statuses.Add(updated);
            MobileTrustFile.Save(_path, file);
        }
    }

    /// <summary>
    /// Starting point when RequirePush finds no entry: no snapshot yet and no push flagged.
    /// </summary>
    private static MobileSnapshotPushStatus Empty(string householdId) => new(householdId, null, null, null, null, null, false, null);

    /// <summary>
    /// A null load becomes an empty file; a bad entry throws CryptographicException, which also
    /// stops Update before it saves.
    /// </summary>
    private StatusFile LoadFile()
    {
        var file = MobileTrustFile.Load<StatusFile>(_path, FileName, StatusFile.SchemaVersion) ?? new StatusFile();
        if (file.Statuses is null || file.Statuses.Any(status => string.IsNullOrWhiteSpace(status.HouseholdId)) ||
            file.Statuses.Select(status => status.HouseholdId).Distinct(StringComparer.Ordinal).Count() != file.Statuses.Count)
            throw new CryptographicException("Mobile snapshot status has invalid household ownership.");
        return file;
    }

    private sealed class StatusFile
    {
        public const int SchemaVersion = 2;

        [JsonPropertyName("schema_version")] public int Version { get; set; } = SchemaVersion;
        [JsonPropertyName("statuses")] public List<MobileSnapshotPushStatus> Statuses { get; set; } = [];
    }
}
