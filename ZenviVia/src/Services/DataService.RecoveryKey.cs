using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using ZenviVia.Core;

namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>
    /// CRLF and lone CR are both normalised to LF before trimming, so "a\r\nb " becomes "a\nb".
    /// </summary>
    private static string ScoreCell(string value) =>
        (value ?? "").Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n')
            .Trim();

    public RecordRemovalResult DeleteFollowThroughRule(int ruleId)
    {
        // Ids are positive, so zero or a negative value is reported as not found without taking
        // the lock.
        if (ruleId <= 0) return RecordRemovalResult.NotFound("");
        return WithDataWriteLock(() =>
        {
            var existing = LoadFollowThroughRules().FirstOrDefault(r => r.RuleId == ruleId);
            if (existing == null) return RecordRemovalResult.NotFound("");
            // The high-water mark is raised from the ids on disk before the delete, for the same
            // reason as in DeleteSubscription: removed ids must not be reissued.
            RaiseRecordIdHighWater(FollowThroughRuleIdStore, RecordIdsIn(FollowThroughRulesFileName, "RuleId"));
            int removed = RemoveCsvRows(FollowThroughRulesFileName, row =>
                int.TryParse(row.GetValueOrDefault("RuleId"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int id) && id == ruleId);
            return removed > 0
                ? RecordRemovalResult.DeletedRows(existing.Action, removed)
                : RecordRemovalResult.NotFound(existing.Action);
        });
    }

    public RecordRemovalResult Delete401kQuarter(
        DateTime quarterEnd,
        string fileName = "retirement-401k-history.csv")
    {
        string label = quarterEnd.ToString("MMM d, yyyy", CultureInfo.InvariantCulture);
        return WithDataWriteLock(() =>
        {
            if (!DataFileExists(fileName)) return RecordRemovalResult.NotFound(label);
            var lines = ReadDataLines(fileName).ToList();
            var kept = new List<string>(lines.Count);
            int removed = 0;
            foreach (string raw in lines)
            {
                // Comment lines, the QuarterEnd header and blank lines are always kept. Every row
                // whose first field parses to the same calendar date is removed, so duplicate rows
                // for one quarter all go.
                if (!raw.StartsWith("#", StringComparison.Ordinal)
                    && !raw.StartsWith("QuarterEnd", StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(raw)
                    && IsK401QuarterRow(raw, quarterEnd))
                    removed++;
                else
                    kept.Add(raw);
            }
            if (removed == 0) return RecordRemovalResult.NotFound(label);
            WriteDataLines(fileName, kept);
            return RecordRemovalResult.DeletedRows(label, removed);
        });
    }

    private static bool IsK401QuarterRow(string line, DateTime quarterEnd)
    {
        string[] p = ParseCsvLine(line);
        // A row needs at least four fields. The time of day is ignored, so "2024-03-31 15:00"
        // matches a quarterEnd of March 31.
        return p.Length >= 4
            && DateTime.TryParse(p[0], CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsed)
            && parsed.Date == quarterEnd.Date;
    }

    public RecordRemovalResult DeleteSubscription(int subscriptionId)
    {
        if (subscriptionId <= 0) return RecordRemovalResult.NotFound("");
        return WithDataWriteLock(() =>
        {
            var existing = LoadSubscriptions().FirstOrDefault(s => s.SubscriptionId == subscriptionId);
            if (existing == null) return RecordRemovalResult.NotFound("");
            // Deleted-row high-water BEFORE the write, so the id just retired is
            // recorded even if the post-write reservation is interrupted.
            RaiseRecordIdHighWater(SubscriptionIdStore,
                RecordIdsIn("subscriptions.csv", "SubscriptionId"));
            int removed = RemoveCsvRows("subscriptions.csv", row =>
                int.TryParse(row.GetValueOrDefault("SubscriptionId"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int id) && id == subscriptionId);
            return removed > 0
                ? RecordRemovalResult.DeletedRows(existing.Merchant, removed)
                : RecordRemovalResult.NotFound(existing.Merchant);
        });
    }

    public RecordRemovalResult DeleteBusinessRecurring(string item)
    {
        // Null and whitespace-only names are treated as empty and are not found. The match trims
        // the stored item and ignores case, and it deletes every business-owned row with that
        // name.
        string name = (item ?? "").Trim();
        if (name.Length == 0) return RecordRemovalResult.NotFound(name);
        return WithDataWriteLock(() =>
        {
            int removed = RemoveCsvRows(PersonalRecurringFile,
                row => RecurringRowIsBusinessOwned(row.GetValueOrDefault("Owner", ""))
                       && string.Equals(row.GetValueOrDefault("Item", "").Trim(), name, StringComparison.OrdinalIgnoreCase));
            return removed > 0
                ? RecordRemovalResult.DeletedRows(name, removed)
                : RecordRemovalResult.NotFound(name);
        });
    }

    public RecordRemovalResult ClearHomeOffice(int year)
    {
        string label = year.ToString(CultureInfo.InvariantCulture);
        return WithDataWriteLock(() =>
        {
            if (!LoadHomeOffice(year).IsConfigured) return RecordRemovalResult.NotFound(label);
            // Clearing saves zeroed values rather than deleting the row. The result always reports
            // one row for the year.
            SaveHomeOffice(year, 0m, 0m, 0m, "auto", 0);
            return RecordRemovalResult.DeletedRows(label, 1);
        });
    }

    private int RemoveCsvRows(string fileName, Func<Dictionary<string, string>, bool> matcher, int maxRows = int.MaxValue)
    {
        int removed = 0;
        RewriteCsvRows(fileName, rows =>
        {
            // The index advances only when a row is kept, because RemoveAt shifts the next row
            // into the current slot.
            for (int i = 0; i < rows.Count && removed < maxRows;)
            {
                if (matcher(rows[i]))
                {
                    rows.RemoveAt(i);
                    removed++;
                }
                else
                {
                    i++;
                }
            }
            // Returning false when nothing matched makes RewriteCsvRows skip the write, so the
            // file is left untouched.
            return removed > 0;
        });
        return removed;
    }

    private bool RewriteCsvRows(string fileName, Func<List<Dictionary<string, string>>, bool> edit) =>
        WithDataWriteLock(() =>
        {
            if (!DataFileExists(fileName)) return false;
            string[] lines = ReadDataLines(fileName);
            var commentLines = new List<string>();
            int tableStart = 0;
            // Only the leading block of '#' lines is kept verbatim and written back first. A '#'
            // line that appears after the header is parsed as data.
            for (; tableStart < lines.Length
                   && lines[tableStart].TrimStart().StartsWith("#", StringComparison.Ordinal);
                 tableStart++)
            {
                commentLines.Add(lines[tableStart]);
            }
            OwnedCsvTable table = OwnedCsvReader.Parse(string.Join("\n", lines.Skip(tableStart)), false);
            List<string> headers = table.Headers.ToList();
            // A file with no header row is left as it is and is not rewritten.
            if (headers.Count == 0) return false;

            var rows = new List<Dictionary<string, string>>();
            foreach (OwnedCsvRow sourceRow in table.Rows)
            {
                var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (string header in headers)
                {
                    row[header] = sourceRow.GetField(header) ?? string.Empty;
                }
                rows.Add(row);
            }
            if (!edit(rows)) return false;

            var output = new StringBuilder();
            foreach (string commentLine in commentLines) output.AppendLine(commentLine);
            // The file is rewritten with the same header order, and every field is escaped. A
            // column missing from a row is written as empty.
            output.AppendLine(string.Join(",", headers.Select(CsvEscape)));
            foreach (var row in rows)
            {
                output.AppendLine(string.Join(",", headers.Select(h => CsvEscape(row.GetValueOrDefault(h, "")))));
            }
            WriteDataText(fileName, output.ToString());
            return true;
        });

    public RecoveryKeyStatus RecoveryKeyInfo(TimeSpan? leaseWait = null)
    {
        using (AcquireDataWriteLease(leaseWait))
        lock (_encGate)
        {
            // Marker only — no DEK. An unreadable marker says so (Malformed) rather than
            // presenting as plain "Off", which is what hid the damage before.
            EncMarker? marker = ReadEncMarker();
            if (marker == null || !marker.Enabled
                || !string.Equals(marker.Mode, "os", StringComparison.OrdinalIgnoreCase))
            {
                return new RecoveryKeyStatus(EncryptionMarkerRecovery.State.None, null, null);
            }
            EncryptionMarkerRecovery.State state = EncryptionMarkerRecovery.Read(
                marker.Extra, out DataRecoveryWrap wrap);
            return state == EncryptionMarkerRecovery.State.Supported
                ? new RecoveryKeyStatus(state, wrap.KeyId, wrap.CreatedUtc)
                : new RecoveryKeyStatus(state, null, null);
        }
    }

    /// <summary>
    /// Binding for the next save, taken AHEAD of the first modal: the exact data object the
    /// user is choosing about. Null means saving cannot proceed right now.
    /// </summary>
    public RecoveryKeyBinding? RecoveryKeySetupBinding()
    {
        using IDisposable _ = AcquireDataWriteLease();
        if (HasAccountSourceRestoreIncompleteMarker) return null;
        EnsureEncryptionInit(false, false, null, false);
        lock (_encGate)
        {
            if (!CanHoldRecoveryKeyLocked(out EncMarker marker)) return null;
            return new RecoveryKeyBinding(
                CanonicalDataFolder,
                Convert.ToBase64String(DataRecoveryWrap.DeriveDekId(_dek!)),
                EncMarkerFingerprint());
        }
    }

    public RecoveryKeySaveOutcome SaveRecoveryKey(byte[] rk, RecoveryKeyBinding expected)
    {
        ArgumentNullException.ThrowIfNull(rk);
        ArgumentNullException.ThrowIfNull(expected);
        // A key of any length other than exactly 20 bytes is rejected before the lock is taken.
        if (rk.Length != 20)
            throw new ArgumentException("A recovery key is 20 bytes.", nameof(rk));
        return MutateRecoveryObject(expected, (marker, dek) =>
        {
            var wrap = DataRecoveryWrap.Create(rk, dek, DateTimeOffset.UtcNow);
            marker.Extra ??= new Dictionary<string, JsonElement>(StringComparer.Ordinal);
            if (!EncryptionMarkerRecovery.TrySet(marker.Extra, wrap)) return null;
            return wrap.KeyId;
        }, (marker, dek) => HoldsThisKeyFor(marker, rk, dek));
    }

    public RecoveryKeySaveOutcome RemoveRecoveryKey(RecoveryKeyBinding expected)
    {
        ArgumentNullException.ThrowIfNull(expected);
        return MutateRecoveryObject(expected, (marker, _) =>
        {
            if (marker.Extra == null) return "";
            if (!EncryptionMarkerRecovery.TryRemove(marker.Extra)) return null;
            // An Extra dictionary emptied by the removal is set to null, so no empty object stays
            // in the marker.
            if (marker.Extra.Count == 0) marker.Extra = null;
            return "";
        }, null);
    }

    /// <summary>
    /// One expected write target for the recovery key: the data is this process's open data
    /// key, the live folder is still that data, and the marker bytes are the ones that
    /// produced this binding. The change is made under the encryption lock, and the result is
    /// read back and verified before success and before the fingerprint is cached.
    /// </summary>
    private RecoveryKeySaveOutcome MutateRecoveryObject(
        RecoveryKeyBinding expected, Func<EncMarker, byte[], string?> change,
        Func<EncMarker, byte[], bool>? alreadyDone)
    {
        using IDisposable _ = AcquireDataWriteLease();
        if (HasAccountSourceRestoreIncompleteMarker)
            return RecoveryKeySaveOutcome.RestoreIncomplete;
        EnsureEncryptionInit(false, false, null, false);
        lock (_encGate)
        {
            if (!CanHoldRecoveryKeyLocked(out EncMarker marker))
                return RecoveryKeySaveOutcome.Unavailable;
            // The binding is checked against the canonical folder path and a derived id of the
            // live DEK, so a binding taken for another folder or another key returns Stale and is
            // never applied here.
            byte[] dekId = DataRecoveryWrap.DeriveDekId(_dek!);
            if (!string.Equals(expected.DataFolder, CanonicalDataFolder, StringComparison.Ordinal)
                || !CryptographicOperations.FixedTimeEquals(dekId, Convert.FromBase64String(expected.DataKeyId)))
                return RecoveryKeySaveOutcome.StaleWouldAmbiguous;

            // Marker bytes changed since we asked? Decided against the marker that is actually
            // there now, under the lock: the state the user asked for succeeds without being
            // re-asked, anything else is stale.
            if (!string.Equals(expected.MarkerFingerprint, EncMarkerFingerprint(), StringComparison.Ordinal))
                return alreadyDone != null && alreadyDone(marker, _dek!)
                    ? RecoveryKeySaveOutcome.Saved : RecoveryKeySaveOutcome.StaleWouldAmbiguous;

            string? wrote = change(marker, _dek!);
            // A null from the change means the marker's recovery slot could not be set or removed
            // as this code understands it. The marker is then left unwritten.
            if (wrote == null) return RecoveryKeySaveOutcome.SetUpByANewerBrimeMex;
            // The marker's bytes as WriteEncMarker writes them, so the fingerprint is of what was written.
            string fingerprint = WriteEncMarkerBytes(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(marker));

            // Read back until the engine reflects ours; retry on disagreement, never write
            // again.
            for (int attempt = 0; ; attempt++)
            {
                _recoveryConfirmReadHook?.Invoke(attempt);
                if (ReadBackMatches(fingerprint, wrote))
                {
                    // The fingerprint is cached only after the bytes on disk hash to what was
                    // written and the parsed wrap agrees, so a write that failed never becomes the
                    // expected state.
                    _encMarkerFingerprint = fingerprint;
                    return RecoveryKeySaveOutcome.Saved;
                }
                if (attempt >= RecoveryConfirmRetryDelays.Length)
                    return RecoveryKeySaveOutcome.Unconfirmed;
                Thread.Sleep(RecoveryConfirmRetryDelays[attempt]);
            }
        }
    }

    /// <summary>Engine view of the marker: same bytes we wrote, ours (or deliberately gone).</summary>
    private bool ReadBackMatches(string writtenFingerprint, string wroteKeyId)
    {
        string path = Path.Combine(_dataFolder, "data-encryption.json");
        byte[] bytes;
        try { if (!EncryptionMarkerJson.TryReadBounded(path, out bytes)) return false; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
        // The hash is SHA-256 hex of the raw file bytes, the same form as the fingerprint returned
        // by WriteEncMarker. Any byte difference fails the match before the file is parsed.
        if (!Convert.ToHexString(SHA256.HashData(bytes)).Equals(writtenFingerprint, StringComparison.Ordinal))
            return false;
        EncMarker? parsed;
        try { parsed = ParseEncMarkerStrict(bytes); } catch { return false; }
        EncryptionMarkerRecovery.State state = EncryptionMarkerRecovery.Read(parsed?.Extra, out DataRecoveryWrap wrap);
        // An empty key id means a removal was written. A removal matches only when a marker still
        // parses and carries no recovery wrap.
        if (wroteKeyId.Length != 0)
            return state == EncryptionMarkerRecovery.State.Supported
                   && string.Equals(wrap.KeyId, wroteKeyId, StringComparison.Ordinal);
        return parsed != null
            ? state == EncryptionMarkerRecovery.State.None
            : false; // wiped marker: the ceremony no longer applies
    }

    /// <summary>True only when this marker carries a supported recovery wrap that unwraps to OUR DEK.</summary>
    private static bool HoldsThisKeyFor(EncMarker marker, byte[] rk, byte[] dek)
    {
        if (EncryptionMarkerRecovery.Read(marker.Extra, out DataRecoveryWrap wrap)
            != EncryptionMarkerRecovery.State.Supported) return false;
        DataRecoveryWrap.UnwrapResult candidate = wrap.Unwrap(rk);
        if (candidate.Status != DataRecoveryWrap.UnwrapStatus.Unwrapped) return false;
        // The unwrapped candidate is zeroed whatever the comparison result, so a DEK recovered
        // during the check does not stay in memory.
        try { return CryptographicOperations.FixedTimeEquals(candidate.Dek!, dek); }
        finally { CryptographicOperations.ZeroMemory(candidate.Dek!); }
    }

    /// <summary>
    /// Test seam (not part of the public engine surface): runs before each recovery-key
    /// read-back. Refuses outside an xunit run so production can never be handed this hook.
    /// </summary>
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    public IDisposable InterceptRecoveryKeyReadBackForTests(Action<int> beforeRead)
    {
        ArgumentNullException.ThrowIfNull(beforeRead);
        // The hook is armed only when an assembly whose name starts with "xunit" is loaded.
        // Otherwise the call throws.
        if (!AppDomain.CurrentDomain.GetAssemblies().Any(a =>
            (a.GetName().Name ?? "").StartsWith("xunit", StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException(
                "DataService.InterceptRecoveryKeyReadBackForTests is a test seam and only arms inside a test run.");
        _recoveryConfirmReadHook = beforeRead;
        return new ReadBackHookScope(this);
    }

    /// <summary>
    /// THE entitlement, against current engine state: unlocked this process under OS mode,
    /// the marker is enabled in OS mode, and no migration is running.
    /// </summary>
    private bool CanHoldRecoveryKeyLocked(out EncMarker marker)
    {
        marker = null!;
        // Recovery keys apply only to OS mode with a DEK held in this process. A passphrase-locked
        // or locked state always returns false.
        if (_encMode != EncMode.Os || _dek == null) return false;
        marker = ReadEncMarker()!;
        return marker != null && marker.Enabled
            && string.Equals(marker.Mode, "os", StringComparison.OrdinalIgnoreCase)
            && !EncMarker.IsMigrating(marker.MigrationState);
    }

    private string CanonicalDataFolder =>
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(_dataFolder));

    /// <summary>
    /// True when encryption is keyed by the SESSION KEY — the key exists only in this
    /// process.
    /// </summary>
    public bool EncryptionKeyIsSessionOnly
    {
        get
        {
            lock (_encGate)
                return _dek != null && _dek == _sessionOnlyDek;
        }
    }

    /// <summary>
    /// Recovery-key unlock: only under OS mode and only while the data is locked. The typed
    /// key parses and unwraps a candidate DEK; the candidate must open the live data in this
    /// folder — never proven by the recovery object itself, which anyone can replace. Only
    /// then is the key adopted into the OS keyring.
    /// </summary>
    public RecoveryUnlockResult UnlockWithRecoveryKey(string typedKey)
    {
        using IDisposable _ = AcquireDataWriteLease();
        if (HasAccountSourceRestoreIncompleteMarker)
            return new RecoveryUnlockResult(
                RecoveryUnlockOutcome.KeyedRestoreUnfinished, null, DataRecoveryKey.ParseStatus.Ok);
        EnsureEncryptionInit(false, false, null, false);
        lock (_encGate)
        {
            // Already unlocked is a stable state — not a stale read: the user may have
            // unlocked with another key in the meantime, and "go away, already" must not
            // reveal that a wrap existed here.
            if (_dek != null)
                return new RecoveryUnlockResult(
                    RecoveryUnlockOutcome.AlreadyOpen, null, DataRecoveryKey.ParseStatus.Ok);

            EncMarker? marker = ReadEncMarker();
            if (marker == null || !marker.Enabled
                || !string.Equals(marker.Mode, "os", StringComparison.OrdinalIgnoreCase))
                return new RecoveryUnlockResult(
                    RecoveryUnlockOutcome.KeyedDataUnavailable, null, DataRecoveryKey.ParseStatus.Ok);

            DataRecoveryKey.ParseStatus parse =
                DataRecoveryKey.TryParse(typedKey, out byte[] rk);
            if (parse != DataRecoveryKey.ParseStatus.Ok)
                return new RecoveryUnlockResult(
                    RecoveryUnlockOutcome.NotACorrectKey, null, parse);

            byte[]? dek = null;
            try
            {
                switch (EncryptionMarkerRecovery.Read(marker.Extra, out DataRecoveryWrap wrap))
                {
                    case EncryptionMarkerRecovery.State.None:
                        return new RecoveryUnlockResult(
                            RecoveryUnlockOutcome.NoKeyConfigured, null, DataRecoveryKey.ParseStatus.Ok);
                    case EncryptionMarkerRecovery.State.Unsupported:
                        return new RecoveryUnlockResult(
                            RecoveryUnlockOutcome.UnsupportedRecoveryFormat, null, DataRecoveryKey.ParseStatus.Ok);
                    case EncryptionMarkerRecovery.State.Malformed:
                        return new RecoveryUnlockResult(
                            RecoveryUnlockOutcome.InformationUnreadable, null,
                            DataRecoveryKey.ParseStatus.Ok);
                }

                DataRecoveryWrap.UnwrapResult candidate = wrap.Unwrap(rk);
                if (candidate.Status != DataRecoveryWrap.UnwrapStatus.Unwrapped)
                    return new RecoveryUnlockResult(
                        RecoveryUnlockOutcome.DifferentDataFolder, null, DataRecoveryKey.ParseStatus.Ok);
                dek = candidate.Dek!;

                // Only the candidate that IS this folder's DEK opens it: the proof opens
                // the LIVE files.
                DataKeyProof proof = ProveDataKeyAgainstLiveFolder(dek, null, false, null);
                if (!proof.AuthorizesWrite)
                    return new RecoveryUnlockResult(
                        RecoveryUnlockOutcome.NotAProofOfThisData, proof, DataRecoveryKey.ParseStatus.Ok);

                KeyringAdoption adoption = TryAdoptRecoveredKeyIntoKeyring(marker, dek);
                if (adoption == KeyringAdoption.MarkerNotRestored)
                    return new RecoveryUnlockResult(
                        RecoveryUnlockOutcome.BindingRefused, proof, DataRecoveryKey.ParseStatus.Ok);
                bool persistent = adoption == KeyringAdoption.Adopted;
                // A clone is kept because the local dek buffer is zeroed in the finally block
                // below.
                _dek = (byte[])dek.Clone();
                // When keyring adoption did not persist, the DEK is marked session-only.
                // EncryptionKeyIsSessionOnly compares by reference, so it then reports true.
                _sessionOnlyDek = persistent ? null : _dek;
                _encMode = EncMode.Os;
                // Engine-local historical state rows are encrypted with the DEK
                // LAST SAVED, so rebuild them from the verified flat files the
                // same way an external folder replacement is handled.
                RebuildSqliteStoresFromVerifiedFlatFiles();
                InvalidatePersonalSqliteReadSnapshotCache();
                if (persistent)
                {
                    EncMarker? adopted = ReadEncMarker();
                    if (adopted is { Enabled: true })
                        CompleteEncryptionMigration(adopted, false);
                }
                return new RecoveryUnlockResult(
                    persistent ? RecoveryUnlockOutcome.Opened
                               : RecoveryUnlockOutcome.OpenedButKeyNotRemembered,
                    proof, DataRecoveryKey.ParseStatus.Ok);
            }
            finally
            {
                // The parsed key and the candidate DEK are wiped on every return path, including
                // the early returns inside the switch.
                CryptographicOperations.ZeroMemory(rk);
                if (dek != null) CryptographicOperations.ZeroMemory(dek);
            }
        }
    }

    /// <summary>
    /// Test/diagnostic checkpoint during key adoption, for kill-and-restart proofs.
    /// Null in production.
    /// </summary>
    public Action<string>? RecoveryAdoptionCheckpoint { get; set; }

    /// <summary>
    /// Adoption of the dek we just proved this data with: replaces the marker's wrappedDek
    /// with the PROTECTED form, so on this machine the data unlocks automatically from now
    /// on. Runs under the unlock's own encryption lock. Adopted only when the protected form
    /// reads back; otherwise the original marker bytes are put back.
    /// </summary>
    private KeyringAdoption TryAdoptRecoveredKeyIntoKeyring(EncMarker marker, byte[] dek)
    {
        if (!_dataKeyProtector.IsAvailable) return KeyringAdoption.NotAdopted;
        string path = Path.Combine(_dataFolder, "data-encryption.json");

        string protectedDek;
        byte[] originalBytes;
        byte[]? roundTrip = null;
        try
        {
            byte[] sealedDek = _dataKeyProtector.Protect(dek);
            // The protector is round-tripped before the marker is touched, so a keyring that
            // cannot give the DEK back is never written into the marker.
            roundTrip = _dataKeyProtector.Unprotect(sealedDek);
            if (roundTrip.Length != dek.Length || !CryptographicOperations.FixedTimeEquals(roundTrip, dek))
                return KeyringAdoption.NotAdopted;
            protectedDek = Convert.ToBase64String(sealedDek);
            // The original marker bytes are captured here so that a failed adoption can restore
            // them exactly.
            if (!EncryptionMarkerJson.TryReadBounded(path, out originalBytes))
                return KeyringAdoption.NotAdopted;
        }
        catch (Exception ex) when (ex is CryptographicException or InvalidOperationException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return KeyringAdoption.NotAdopted;
        }
        finally
        {
            if (roundTrip != null) CryptographicOperations.ZeroMemory(roundTrip);
        }

        string savedWrappedDek = marker.WrappedDek;
        marker.WrappedDek = protectedDek;
        bool adopted = false;
        try
        {
            WriteEncMarker(marker);
            // The checkpoint fires after the new marker is on disk but before it is verified, so a
            // process killed here leaves the protected form in place.
            RecoveryAdoptionCheckpoint?.Invoke("marker-replaced");
            EncMarker? reread = ReadEncMarker();
            adopted = reread != null && reread.Enabled
                && string.Equals(reread.WrappedDek, protectedDek, StringComparison.Ordinal);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or NotSupportedException)
        {
            // Not adopted: the original marker is put back below.
        }
        if (adopted) return KeyringAdoption.Adopted;

        // On failure the in-memory marker and the file are both reverted. If the file cannot be
        // restored, the caller returns MarkerNotRestored and does not unlock.
        marker.WrappedDek = savedWrappedDek;
        if (!RestoreEncMarkerBytes(originalBytes))
            return KeyringAdoption.MarkerNotRestored;
        return KeyringAdoption.NotAdopted;
    }

    private bool RestoreEncMarkerBytes(byte[] original)
    {
        string path = Path.Combine(_dataFolder, "data-encryption.json");
        bool restored = false;
        try
        {
            // The file is written again only when its bytes differ from the original, and it is
            // then re-read to confirm the restore.
            if (!MarkerBytesAre(path, original))
            {
                RecoveryAdoptionCheckpoint?.Invoke("marker-restoring");
                WriteEncMarkerBytes(original);
                RecoveryAdoptionCheckpoint?.Invoke("marker-restored");
            }
            restored = MarkerBytesAre(path, original);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            restored = false;
        }
        // After a restore attempt, the cached fingerprint is reset to the current bytes, or
        // cleared when the restore could not be confirmed.
        _encMarkerFingerprint = restored ? EncMarkerFingerprint() : "";
        return restored;
    }

    private static bool MarkerBytesAre(string path, byte[] expected)
    {
        try
        {
            return File.Exists(path)
                && EncryptionMarkerJson.TryReadBounded(path, out byte[] bytes)
                && bytes.AsSpan().SequenceEqual(expected);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private void RebuildSqliteStoresFromVerifiedFlatFiles()
    {
        // Both shadows are deleted first so that a failed refresh leaves no store built under the
        // old key. A refresh failure deletes that shadow again instead of throwing.
        DeleteBusinessSqliteShadowIfExists();
        DeletePersonalSqliteShadowIfExists();
        try
        {
            RefreshBusinessSqliteShadowAfterDataFolderReplace();
        }
        catch (Exception)
        {
            DeleteBusinessSqliteShadowIfExists();
        }
        try
        {
            RefreshPersonalSqliteShadowAfterDataFolderReplace();
        }
        catch (Exception)
        {
            DeletePersonalSqliteShadowIfExists();
        }
    }

    private static bool? ReadReportExclusionOverride(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        if (bool.TryParse(value, out bool parsed)) return parsed;
        // An empty value means no override, while any other value that is not a boolean throws
        // instead of falling back to the default.
        throw new InvalidDataException("The transaction report-exclusion choice is invalid.");
    }

    public static bool IsExcludedFromSummary(Transaction row, bool isIncome)
    {
        bool? exclusionOverride = row.ReportExclusionOverride;
        // Without an override, only non-income rows marked "yes" are excluded. An override applies
        // to income rows as well.
        if (!exclusionOverride.HasValue)
            return !isIncome && string.Equals(row.Exclusion, "yes", StringComparison.OrdinalIgnoreCase);
        return exclusionOverride.Value;
    }

    public ZenviVia.FinanceCore.RetirementInputs LoadRetirementInputs() =>
        LoadRetirementInputs(true);

    public ZenviVia.FinanceCore.RetirementInputs LoadRetirementInputsForEditing() =>
        LoadRetirementInputs(false);
}
