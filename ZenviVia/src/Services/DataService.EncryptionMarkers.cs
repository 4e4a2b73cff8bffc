using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using System.Text;
using System.Text.Json;
using ZenviVia.Core;

namespace ZenviVia.Services;

public sealed partial class DataService
{
    /// <summary>The fingerprint of an absent encryption marker, so creating or deleting the marker
    /// changes the fingerprint.</summary>
    private const string MarkerAbsentFingerprint = "missing";

    /// <summary>The fingerprint of a marker path that holds something that can't be read as a
    /// marker; it never equals the SHA-256 of written bytes.</summary>
    private const string MarkerUnreadableFingerprint = "unreadable";

    /// <summary>The first line of the seal-as-is record.</summary>
    private const string SealAsIsRecordHeader = "brimemex-sealed-as-is-v1";

    /// <summary>The seal-as-is record names one file per line (a SHA-256 and a base64 path); a
    /// record larger than this isn't one BrimeMex wrote.</summary>
    private const long SealAsIsRecordMaxBytes = 8L * 1024 * 1024;

    /// <summary>The file an encryption change stopped on, and why; null while none stopped.</summary>
    private EncryptionMigrationStop? _encMigrationStoppedOn;

    private string EncMarkerPath => Path.Combine(_dataFolder, EncMarkerFile);

    /// <summary>
    /// The SHA-256 hex of the marker's raw bytes, the same form WriteEncMarker returns;
    /// <see cref="MarkerAbsentFingerprint"/> when nothing is at its path, and
    /// "unreadable" when what is there can't be read or is too large to be a marker.
    /// </summary>
    private string EncMarkerFingerprint()
    {
        var path = EncMarkerPath;
        if (PathProbe.Probe(path) == PathKind.Absent)
        {
            return MarkerAbsentFingerprint;
        }
        try
        {
            return EncryptionMarkerJson.TryReadBounded(path, out var bytes)
                ? Convert.ToHexString(SHA256.HashData(bytes))
                : MarkerUnreadableFingerprint;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return MarkerUnreadableFingerprint;
        }
    }

    /// <summary>True when anything (a file, a folder, a link, or an entry that can't be
    /// probed) is at the marker's path.</summary>
    private bool EncMarkerPathMayBeOccupied() => PathProbe.MayBeOccupied(EncMarkerPath);

    /// <summary>
    /// Parses marker bytes strictly: invalid UTF-8 or JSON throws JsonException, and an enabled
    /// marker whose wrapped key (or, for a passphrase, salt) isn't base64 throws FormatException.
    /// The JSON literal null gives null.
    /// </summary>
    private static EncMarker? ParseEncMarkerStrict(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        var marker = JsonSerializer.Deserialize(bytes, DataServiceDefaultJsonContext.Default.EncMarker);
        if (marker is { Enabled: true })
        {
            _ = Convert.FromBase64String(marker.WrappedDek);
            if (string.Equals(marker.Mode, "passphrase", StringComparison.OrdinalIgnoreCase))
            {
                _ = Convert.FromBase64String(marker.SaltB64);
            }
        }
        return marker;
    }

    /// <summary>Writes the marker's exact bytes back (a restore of an earlier marker) and
    /// returns their fingerprint.</summary>
    private string WriteEncMarkerBytes(byte[] bytes)
    {
        Directory.CreateDirectory(_dataFolder);
        DurableFile.WriteAllBytesAtomic(EncMarkerPath, bytes);
        return Convert.ToHexString(SHA256.HashData(bytes));
    }

    /// <summary>
    /// The SHA-256 hex of a file's bytes, or "" when it can't be read as a plain file (absent,
    /// a link, a folder, or a read failure). An empty fingerprint proves nothing, so callers
    /// never release or rewrite a copy on it.
    /// </summary>
    private static string FileFingerprintOrEmpty(string path)
    {
        try
        {
            if (PathProbe.Probe(path) != PathKind.File)
            {
                return "";
            }
            return Convert.ToHexString(SHA256.HashData(DurableFile.ReadAllBytesShared(path)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return "";
        }
    }

    /// <summary>
    /// The state of the financial stores without a marker: each candidate's name, size and
    /// write time, hashed. A later read compares it to tell whether the folder changed since
    /// markerless Off was proven.
    /// </summary>
    private string MarkerlessSignature()
    {
        MarkerlessSignatureComputing?.Invoke();
        var text = new StringBuilder();
        try
        {
            foreach (var relative in MarkerlessCandidates().Order(StringComparer.Ordinal))
            {
                var info = new FileInfo(DataPath(relative));
                text.Append(relative).Append('|');
                if (info.Exists)
                {
                    text.Append(info.Length).Append('|').Append(info.LastWriteTimeUtc.Ticks);
                }
                else
                {
                    text.Append(MarkerAbsentFingerprint);
                }
                text.Append('\n');
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException or InvalidOperationException)
        {
            // A folder that can't be listed gets a signature of its own, which no proven verdict
            // carries.
            text.Append(MarkerUnreadableFingerprint).Append('|').Append(ex.GetType().Name);
        }
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text.ToString())));
    }

    /// <summary>
    /// True when the cached verdict still holds for this marker fingerprint. With a marker it
    /// always does (the fingerprint itself is compared by the caller). Without one, only a
    /// proven markerless Off holds, and only while the folder's signature is unchanged; the
    /// signature is handed back then.
    /// </summary>
    private bool MarkerlessVerdictIsCurrent(string fingerprint, out string? signature, string? markerlessReadSignature)
    {
        signature = null;
        if (!string.Equals(fingerprint, MarkerAbsentFingerprint, StringComparison.Ordinal))
        {
            return true;
        }
        if (_encMode != EncMode.Off || _markerlessOffSignature is null)
        {
            return false;
        }
        var now = markerlessReadSignature ?? MarkerlessSignature();
        if (!string.Equals(now, _markerlessOffSignature, StringComparison.Ordinal))
        {
            return false;
        }
        signature = now;
        return true;
    }

    /// <summary>The text stores and the two SQLite stores a markerless folder is checked over.</summary>
    private IEnumerable<string> MarkerlessCandidates()
        => MarkerSafetyCandidates(true)
            .Append(PersonalSqliteFileName)
            .Append(BusinessSqliteFileName)
            .Distinct(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Looks through a folder without a marker for a store that may be sealed under a data key
    /// (SealedStore, the first found) or that can't be read (UnreadableStore). Null candidates
    /// means every financial store. Links and anything that isn't a plain file count as
    /// unreadable, so the scan fails closed.
    /// </summary>
    private MarkerlessScan ScanMarkerlessFolder(IEnumerable<string>? candidates)
    {
        string? unreadable = null;
        IEnumerable<string> names;
        try
        {
            names = (candidates ?? MarkerlessCandidates()).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException or InvalidOperationException)
        {
            return new MarkerlessScan(null, _dataFolder);
        }
        foreach (var relative in names)
        {
            var path = DataPath(relative);
            switch (PathProbe.Probe(path))
            {
                case PathKind.Absent:
                    continue;
                case PathKind.File:
                    break;
                default:
                    unreadable ??= relative;
                    continue;
            }
            try
            {
                if (MayBeUnderTheDataKey(path))
                {
                    return new MarkerlessScan(relative, unreadable);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                unreadable ??= relative;
            }
        }
        return new MarkerlessScan(null, unreadable);
    }

    /// <summary>
    /// Proves, from what the stores hold, that a folder without a marker is still plain before
    /// Off is trusted. A verdict proven for the same folder signature is reused unless
    /// <paramref name="reuseVerdict"/> is false. A sealed or unreadable store turns the state
    /// to Error and is recorded as the evidence.
    /// </summary>
    private void ReproveMarkerlessOffByContent(string? markerlessReadSignature = null, bool reuseVerdict = true)
    {
        lock (_encGate)
        {
            if (_encMode != EncMode.Off
                || !string.Equals(EncMarkerFingerprint(), MarkerAbsentFingerprint, StringComparison.Ordinal))
            {
                return;
            }
            var signature = markerlessReadSignature ?? MarkerlessSignature();
            if (reuseVerdict && string.Equals(signature, _markerlessOffSignature, StringComparison.Ordinal))
            {
                return;
            }
            var scan = ScanMarkerlessFolder(null);
            var plain = scan.SealedStore == null && scan.UnreadableStore == null;
            _markerMissingEvidence = scan.SealedStore;
            _markerUndeterminedStore = scan.SealedStore == null ? scan.UnreadableStore : null;
            _markerlessOffSignature = plain ? signature : null;
            if (!plain)
            {
                _encMode = EncMode.Error;
            }
        }
    }

    /// <summary>
    /// True when every financial store is proven plain: none is a link, and none holds bytes
    /// that may be an envelope. A link is kept in _markerSafetyLinkedRecord. A store that can't
    /// be inspected answers false when <paramref name="allowUnreadable"/>, and otherwise throws
    /// <see cref="MarkerSafetyInspectionUnavailableException"/>.
    /// </summary>
    private bool MarkerSafetyStoresArePlain(bool allowUnreadable = false)
    {
        MarkerSafetyScanStarting?.Invoke(allowUnreadable);
        _markerSafetyLinkedRecord = null;
        var current = ".";
        try
        {
            foreach (var relative in MarkerSafetyCandidates(allowUnreadable).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                current = relative;
                var path = DataPath(relative);
                var kind = PathProbe.Probe(path);
                if (kind == PathKind.Absent)
                {
                    continue;
                }
                if (PathProbe.IsLink(kind))
                {
                    _markerSafetyLinkedRecord = relative;
                    return false;
                }
                if (kind != PathKind.File)
                {
                    if (allowUnreadable)
                    {
                        return false;
                    }
                    throw new MarkerSafetyInspectionUnavailableException(relative,
                        new IOException("Something other than a file is at " + relative + "."));
                }
                ProveMarkerSafetyParents(relative);
                if (AesGcmEnvelope.MayBeEnvelope(DurableFile.ReadAllBytesShared(path)))
                {
                    return false;
                }
            }
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            if (ex is MarkerSafetyInspectionUnavailableException && !allowUnreadable)
            {
                throw;
            }
            if (allowUnreadable)
            {
                return false;
            }
            throw new MarkerSafetyInspectionUnavailableException(current, ex);
        }
    }
    /// <summary>
    /// Finishes a change of encryption the marker says is under way, under the data key held
    /// now, and marks the marker ready. "encrypting" seals every data file that doesn't open
    /// under the key yet; "decrypting" (a turn-off that stopped part-way) seals again what
    /// the turn-off already wrote back as plain, so the data ends encrypted as the marker still
    /// says. A file that begins like an envelope but doesn't open is sealed only when the
    /// seal-as-is record names its exact content; otherwise the change stops on it.
    /// A stop is kept in _encMigrationStoppedOn and leaves the marker, and the files, as the
    /// pass left them; on the first pass (the change just started) it is thrown to the caller.
    /// </summary>
    private void CompleteEncryptionMigration(EncMarker marker, bool firstPass)
    {
        if (!EncMarker.IsMigrating(marker.MigrationState))
        {
            _encMigrationPending = false;
            _encMigrationStoppedOn = null;
            return;
        }
        var dek = _dek ?? throw new InvalidOperationException("Unlock data encryption before finishing the file migration.");
        _encMigrationPending = true;
        _encMigrationStoppedOn = null;
        try
        {
            var recorded = ReadSealAsIsRecord(dek);
            if (string.Equals(marker.MigrationState, EncMarker.DecryptingState, StringComparison.Ordinal))
            {
                ResealRecordedMovedCopiesLocked(dek, recorded);
                ResealRecordedClutterLocked(dek, recorded, true);
            }
            else
            {
                ResealOldFormatClutterLocked(dek, recorded, false);
            }
            SealContinuityAsideCopiesLocked(dek);
            foreach (var file in EncryptableFiles())
            {
                var path = DataPath(file);
                byte[] stored;
                try
                {
                    if (!File.Exists(path))
                    {
                        continue;
                    }
                    stored = DurableFile.ReadAllBytesShared(path);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    _encMigrationStoppedOn = new EncryptionMigrationStop(file, EncryptionMigrationStop.Classify(ex), null, true);
                    throw;
                }
                // A file that already opens was sealed before, so running the pass again
                // converges instead of sealing a file twice.
                if (OpensUnder(dek, stored))
                {
                    continue;
                }
                if (AesGcmEnvelope.BeginsWithVersionByte(stored) && !recorded.Contains(SealAsIsEntry(file, stored)))
                {
                    _encMigrationStoppedOn = new EncryptionMigrationStop(file, EncryptionMigrationStopCause.DoesNotOpen);
                    throw new InvalidDataException("The encryption change cannot prove " + file
                        + " was plaintext; restore a complete backup before retrying.");
                }
                // Sealing a quarantined file keeps its write time, which says when it was set aside.
                var keptWriteTime = IsQuarantinePath(file) ? File.GetLastWriteTimeUtc(path) : default;
                try
                {
                    WriteRawAtomic(file, AesGcmEnvelope.Encrypt(dek, stored), false);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    _encMigrationStoppedOn = new EncryptionMigrationStop(file, EncryptionMigrationStop.Classify(ex));
                    throw;
                }
                if (IsQuarantinePath(file))
                {
                    KeepWriteTime(path, keptWriteTime);
                }
            }
            // The marker says ready before the record goes, so an interruption in between leaves
            // only a record nothing reads, never a migrating marker without its record.
            marker.MigrationState = EncMarker.ReadyState;
            WriteEncMarker(marker);
            _encMarkerFingerprint = EncMarkerFingerprint();
            DeleteSealAsIsRecord();
            _encMigrationPending = false;
            InvalidatePersonalSqliteReadSnapshotCache();
        }
        catch (Exception ex) when (!firstPass && ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            _encMigrationStoppedOn ??= new EncryptionMigrationStop(SealAsIsRecordFile, EncryptionMigrationStop.Classify(ex));
            _log?.LogWarning(ex, "The encryption change stopped on {File}; it stays as it is until it is finished",
                _encMigrationStoppedOn.FileName);
        }
    }
    /// <summary>
    /// The encryption mode a backup's marker records: Off for a disabled marker, Os or
    /// Passphrase for an enabled one. A marker that can't be represented (malformed, null, or
    /// of an unknown mode) throws InvalidDataException, so it is never read as plain.
    /// </summary>
    public static EncMode ValidateBackupEncryptionMarker(byte[] markerBytes)
    {
        ArgumentNullException.ThrowIfNull(markerBytes);
        EncMarker? marker;
        try
        {
            marker = ParseEncMarkerStrict(markerBytes);
        }
        catch (Exception ex) when (ex is JsonException or FormatException)
        {
            throw new InvalidDataException("The backup's encryption information can't be read.", ex);
        }
        if (marker is null)
        {
            throw new InvalidDataException("The backup's encryption information can't be read.");
        }
        if (!marker.Enabled)
        {
            return EncMode.Off;
        }
        if (string.Equals(marker.Mode, "passphrase", StringComparison.OrdinalIgnoreCase))
        {
            return EncMode.Passphrase;
        }
        if (string.Equals(marker.Mode, "os", StringComparison.OrdinalIgnoreCase))
        {
            return EncMode.Os;
        }
        throw new InvalidDataException("The backup's encryption information names a mode this BrimeMex doesn't know.");
    }

    /// <summary>A text store BrimeMex itself writes (the financial text stores the marker-safety
    /// check covers), so an empty read of it while locked can't be told from one with no content yet.</summary>
    private static bool IsAppOwnedMarkerlessTextName(string fileName)
        => IsMarkerSafetyTextName(fileName.Replace('\\', '/'));

    /// <summary>Only files the household added itself (invoice attachments, receipt photos, the
    /// invoice logo) may be moved aside; BrimeMex's own files never are.</summary>
    private static bool MayBeMovedAside(string name)
        => HolderAddedSubtrees.Any(subtree => name.StartsWith(subtree + "/", StringComparison.OrdinalIgnoreCase))
            || (!name.Contains('/') && name.StartsWith("invoice-logo.", StringComparison.OrdinalIgnoreCase));
}
