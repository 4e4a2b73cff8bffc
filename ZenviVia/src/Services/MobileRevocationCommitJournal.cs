/*
 * Keeps at most one pending phone-revocation record per household in a single file, reading and
 * rewriting the whole file under a lock on each call. Save replaces any record for the same
 * household, Clear removes it, and Load returns it or null. Every read checks the whole file and
 * throws if any record lacks a household, rotation, revocation, wrap list or device list, or if
 * two records share a household. One bad entry therefore blocks every household.
 * MobileSnapshotProducer calls Load before a push and refuses to push while a record exists.
 */
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace ZenviVia.Services;

public enum MobileRevocationCommitPhase
{
    /// <summary>Receipt signed and successor key prepared; relay denial and wrap uploads still to do.</summary>
    Prepared,
    /// <summary>Every remaining phone holds the new wrap; only local commits remain.</summary>
    ReadyToCommit,
}

/// <summary>A phone revocation in flight: the signed receipt, the key rotation, the new wraps and the device list to commit.</summary>
public sealed record MobileRevocationCommitRecord(
    string HouseholdId,
    string DeviceId,
    string RelayOrigin,
    MobileVaultKeyRotation Rotation,
    MobileRelayDeviceRevocationRecord Revocation,
    IReadOnlyList<MobileRelayDeviceWrapRecord> Wraps,
    IReadOnlyList<MobilePairedDeviceRecord> Devices,
    MobileRevocationCommitPhase Phase);

/// <summary>Crash-durable journal of at most one pending revocation per household.</summary>
public sealed class MobileRevocationCommitJournal
{
    public const string FileName = "mobile-revocation-commits.dat";
    private readonly string _path;
    /// <summary>
    /// Serializes load-modify-save within this instance only; a second instance over the same
    /// folder has its own lock.
    /// </summary>
    private readonly object _gate = new();

    public MobileRevocationCommitJournal(string homeDataFolder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(homeDataFolder);
        _path = Path.Combine(homeDataFolder, FileName);
    }

    /// <summary>
    /// Household ids match ordinally, so ids that differ only in case are separate records; returns
    /// null when no record matches.
    /// </summary>
    public MobileRevocationCommitRecord? Load(string householdId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(householdId);
        lock (_gate)
        {
            return LoadFile().Commits.FirstOrDefault(commit => string.Equals(commit.HouseholdId, householdId, StringComparison.Ordinal));
        }
    }

    /// <summary>
    /// Remove-then-add keeps the one-record-per-household rule that LoadFile enforces, so moving a
    /// record from Prepared to ReadyToCommit is just another Save of the updated record.
    /// </summary>
    public void Save(MobileRevocationCommitRecord commit)
    {
        ArgumentNullException.ThrowIfNull(commit);
        ArgumentException.ThrowIfNullOrWhiteSpace(commit.HouseholdId);
        lock (_gate)
        {
            var file = LoadFile();
            file.Commits.RemoveAll(existing => string.Equals(existing.HouseholdId, commit.HouseholdId, StringComparison.Ordinal));
            file.Commits.Add(commit);
            MobileTrustFile.Save(_path, file);
        }
    }

    /// <summary>
    /// Writes only when a record was removed, so clearing a household with nothing pending leaves
    /// the file untouched.
    /// </summary>
    public void Clear(string householdId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(householdId);
        lock (_gate)
        {
            var file = LoadFile();
            if (file.Commits.RemoveAll(commit => string.Equals(commit.HouseholdId, householdId, StringComparison.Ordinal)) > 0)
                MobileTrustFile.Save(_path, file);
        }
    }

    /// <summary>
    /// A null result from MobileTrustFile.Load becomes an empty journal; anything it returns must
    /// pass the checks below or the read throws CryptographicException, which also aborts Save and
    /// Clear before they write.
    /// </summary>
    private JournalFile LoadFile()
    {
        var file = MobileTrustFile.Load<JournalFile>(_path, FileName, JournalFile.SchemaVersion) ?? new JournalFile();
        if (file.Commits is null ||
            file.Commits.Any(commit => string.IsNullOrWhiteSpace(commit.HouseholdId) || commit.Rotation is null || commit.Revocation is null ||
                                       commit.Wraps is null || commit.Devices is null) ||
            file.Commits.Select(commit => commit.HouseholdId).Distinct(StringComparer.Ordinal).Count() != file.Commits.Count)
            throw new CryptographicException("Mobile revocation journal has invalid household ownership.");
        return file;
    }

    private sealed class JournalFile
    {
        public const int SchemaVersion = 2;

        [JsonPropertyName("schema_version")] public int Version { get; set; } = SchemaVersion;
        [JsonPropertyName("commits")] public List<MobileRevocationCommitRecord> Commits { get; set; } = [];
    }
}
