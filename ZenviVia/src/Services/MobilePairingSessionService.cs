/*
 * Result records for pairing, activation, revocation and recovery-kit export sit beside an
 * in-memory, lock-guarded store of pairing ceremonies keyed by pairing id. A stored session
 * normally moves from AwaitingPhoneReveal to Revealed through CommitPhoneReveal, then to Consuming
 * through ClaimSasConfirmation. From Consuming it ends as Completed or Burned and leaves the
 * store, or ReleaseSasConfirmation returns it to Revealed. Sessions expire ten minutes after
 * CreatedAtUtc unless they are Consuming, and expired ones are evicted lazily by Get or
 * ClaimSasConfirmation. Release, Complete and Burn act only on the exact object that was claimed,
 * so a session saved again under the same id is left alone.
 */
using Microsoft.AspNetCore.Hosting;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Encodings.Web;
using QRCoder;

namespace ZenviVia.Services;

public sealed record MobileSasConfirmationResult(bool Paired, bool Burned, string Message);
public sealed record MobileDeviceActivationResult(string DeviceId, bool Activated, string Message);
public sealed record MobileDeviceRevocationResult(string DeviceId, bool RelayDenyConfirmed, long RotationEpoch, int RewrappedDeviceCount, bool RelayDenyRetryOnly);
/// <summary>
/// The JsonPropertyName attributes fix the snake_case keys of the exported kit, so renaming the C#
/// properties does not change the JSON.
/// </summary>
public sealed record MobileRecoveryKitExport(
    [property: System.Text.Json.Serialization.JsonPropertyName("v")] int V,
    [property: System.Text.Json.Serialization.JsonPropertyName("params_version")] int ParamsVersion,
    [property: System.Text.Json.Serialization.JsonPropertyName("household_id")] string HouseholdId,
    [property: System.Text.Json.Serialization.JsonPropertyName("created_at_utc")] string CreatedAtUtc,
    [property: System.Text.Json.Serialization.JsonPropertyName("recovery_kit")] string RecoveryKit,
    [property: System.Text.Json.Serialization.JsonPropertyName("wrap")] MobileRecoveryWrapExport Wrap)
{
    /// <summary>
    /// A null naming policy leaves any property without an attribute under its declared name.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new()
    {
        PropertyNamingPolicy = null,
        WriteIndented = true
    };
    /// <summary>
    /// Produces indented JSON followed by one trailing newline.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(this, JsonOptions) + Environment.NewLine;
}

public sealed class MobilePairingSessionStore
{
    /// <summary>
    /// Measured from CreatedAtUtc and never extended, so a ceremony created at 12:00 is still valid
    /// at exactly 12:10 (the checks use &lt;=) and expired just after.
    /// </summary>
    private static readonly TimeSpan CeremonyLifetime = TimeSpan.FromMinutes(10);
    private readonly object _gate = new();
    private readonly Dictionary<string, MobilePairingSession> _sessions = new(StringComparer.Ordinal);
    /// <summary>
    /// The clock is read on every expiry check; the internal constructor lets a caller supply a
    /// fixed clock.
    /// </summary>
    private readonly Func<DateTimeOffset> _utcNow;

    public MobilePairingSessionStore()
        : this(() => DateTimeOffset.UtcNow)
    {
    }

    internal MobilePairingSessionStore(Func<DateTimeOffset> utcNow)
    {
        _utcNow = utcNow ?? throw new ArgumentNullException(nameof(utcNow));
    }

    internal MobilePairingSession? Get(string pairingId)
    {
        lock (_gate)
        {
            if (!_sessions.TryGetValue(pairingId, out var session))
            {
                return null;
            }

            // A Consuming session never expires here, so a SAS confirmation already in flight
            // keeps its session even after the lifetime passes.
            if (session.Stage == MobilePairingStage.Consuming || _utcNow() - session.CreatedAtUtc <= CeremonyLifetime)
            {
                return session;
            }

            // The stage is set to Burned before removal so that any caller still holding the
            // object sees it as dead.
            session.Stage = MobilePairingStage.Burned;
            _sessions.Remove(pairingId);
            return null;
        }
    }

    internal void Save(MobilePairingSession session)
    {
        lock (_gate)
        {
            // Overwrites any session already stored under the same pairing id.
            _sessions[session.PairingId] = session;
        }
    }

    internal MobilePairingSession? Remove(string pairingId)
    {
        lock (_gate)
        {
            if (!_sessions.TryGetValue(pairingId, out var session))
            {
                return null;
            }

            // Unlike Get, this does not check expiry, so an expired but still stored session is
            // returned as well.
            if (session.Stage == MobilePairingStage.Consuming)
            {
                throw new InvalidOperationException("SAS confirmation is already in progress. Wait for it to finish before stopping this pairing.");
            }

            session.Stage = MobilePairingStage.Burned;
            _sessions.Remove(pairingId);
            return session;
        }
    }

    internal bool IsSasConfirmationInProgress(string pairingId)
    {
        lock (_gate)
        {
            return _sessions.TryGetValue(pairingId, out var session)
                && session.Stage == MobilePairingStage.Consuming;
        }
    }

    /// <summary>
    /// The checks run in this order: missing, already claimed, expired, not yet revealed. A
    /// Consuming session is therefore reported as busy rather than expired.
    /// </summary>
    internal MobilePairingSession ClaimSasConfirmation(string pairingId)
    {
        lock (_gate)
        {
            if (!_sessions.TryGetValue(pairingId, out var session))
            {
                throw new InvalidOperationException("That pairing ceremony is no longer active. Start again to link this phone.");
            }

            if (session.Stage == MobilePairingStage.Consuming)
            {
                throw new InvalidOperationException("SAS confirmation is already in progress. Wait for it to finish before trying again.");
            }

            if (_utcNow() - session.CreatedAtUtc > CeremonyLifetime)
            {
                session.Stage = MobilePairingStage.Burned;
                _sessions.Remove(pairingId);
                throw new InvalidOperationException("That pairing ceremony is no longer active. Start again to link this phone.");
            }

            if (session.Stage != MobilePairingStage.Revealed || session.PairingResult is null)
            {
                throw new InvalidOperationException("The phone has not revealed its pairing values yet.");
            }

            // The Consuming stage works as an exclusive claim: a second call fails until Release,
            // Complete or Burn runs on this object.
            session.Stage = MobilePairingStage.Consuming;
            return session;
        }
    }

    internal MobilePairingRevealCommitStatus CommitPhoneReveal(
        MobilePairingSession expectedSession,
        MobilePairingPhoneReveal phoneReveal,
        MobilePairingResult pairingResult)
    {
        lock (_gate)
        {
            // The reference check rejects the commit when the session was replaced under the same
            // id after the caller read it.
            if (!_sessions.TryGetValue(expectedSession.PairingId, out var session) || !ReferenceEquals(session, expectedSession))
            {
                return MobilePairingRevealCommitStatus.Missing;
            }

            // Only the first reveal is stored. There is no expiry check here, so an expired
            // session that is still stored can be revealed.
            if (session.Stage == MobilePairingStage.AwaitingPhoneReveal)
            {
                session.PhoneReveal = phoneReveal;
                session.OpeningPosted = true;
                session.PairingResult = pairingResult;
                session.Stage = MobilePairingStage.Revealed;
                return MobilePairingRevealCommitStatus.Committed;
            }

            // A repeat that carries the same public key and nonce is treated as idempotent, and
            // any other values count as a mismatch.
            if (session.Stage >= MobilePairingStage.Revealed && PhoneRevealEquals(session.PhoneReveal, phoneReveal))
            {
                return MobilePairingRevealCommitStatus.AlreadyCommitted;
            }

            return MobilePairingRevealCommitStatus.Mismatch;
        }
    }

    /// <summary>
    /// This is a silent no-op when the session is no longer stored, was replaced, or is no longer
    /// Consuming.
    /// </summary>
    internal void ReleaseSasConfirmation(MobilePairingSession claimedSession)
    {
        lock (_gate)
        {
            if (_sessions.TryGetValue(claimedSession.PairingId, out var session)
                && ReferenceEquals(session, claimedSession)
                && session.Stage == MobilePairingStage.Consuming)
            {
                session.Stage = MobilePairingStage.Revealed;
            }
        }
    }

    /// <summary>
    /// Unlike Release, losing ownership is an error here, so the caller learns that its completion
    /// did not take effect.
    /// </summary>
    internal void CompleteSasConfirmation(MobilePairingSession claimedSession)
    {
        lock (_gate)
        {
            if (!_sessions.TryGetValue(claimedSession.PairingId, out var session)
                || !ReferenceEquals(session, claimedSession)
                || session.Stage != MobilePairingStage.Consuming)
            {
                throw new InvalidOperationException("That pairing ceremony is no longer owned by this SAS confirmation.");
            }

            session.Stage = MobilePairingStage.Completed;
            _sessions.Remove(claimedSession.PairingId);
        }
    }

    /// <summary>
    /// Returns null instead of throwing when the claim is no longer held, and returns the burned
    /// session otherwise.
    /// </summary>
    internal MobilePairingSession? BurnClaimedSasConfirmation(MobilePairingSession claimedSession)
    {
        lock (_gate)
        {
            if (!_sessions.TryGetValue(claimedSession.PairingId, out var session)
                || !ReferenceEquals(session, claimedSession)
                || session.Stage != MobilePairingStage.Consuming)
            {
                return null;
            }

            session.Stage = MobilePairingStage.Burned;
            _sessions.Remove(claimedSession.PairingId);
            return session;
        }
    }

    internal void RemoveForDevice(string householdId, string deviceId)
    {
        lock (_gate)
        {
            // The matching keys are copied with ToList first, because removing from the dictionary
            // while enumerating it would throw. Sessions in every stage are removed, Consuming
            // ones included.
            foreach (var pairingId in _sessions
                .Where(entry => string.Equals(entry.Value.HouseholdId, householdId, StringComparison.Ordinal) &&
                                string.Equals(entry.Value.DeviceId, deviceId, StringComparison.Ordinal))
                .Select(entry => entry.Key)
                .ToList())
            {
                _sessions[pairingId].Stage = MobilePairingStage.Burned;
                _sessions.Remove(pairingId);
            }
        }
    }

    public IReadOnlyList<MobilePairingSessionView> ActiveViews()
    {
        lock (_gate)
        {
            // Applies the same validity rule as Get but evicts nothing, so expired sessions stay
            // stored and are only hidden. Results are newest first.
            return _sessions.Values
                .Where(s => s.Stage == MobilePairingStage.Consuming || _utcNow() - s.CreatedAtUtc <= CeremonyLifetime)
                .OrderByDescending(s => s.CreatedAtUtc)
                .Select(ToView)
                .ToList();
        }
    }

    public IReadOnlyList<MobilePairingSessionView> ActiveViews(string householdId)
    {
        // Rejects a null, empty or whitespace household id before taking the lock.
        ArgumentException.ThrowIfNullOrWhiteSpace(householdId);
        lock (_gate)
        {
            return _sessions.Values
                .Where(session => string.Equals(session.HouseholdId, householdId, StringComparison.Ordinal) &&
                                  (session.Stage == MobilePairingStage.Consuming || _utcNow() - session.CreatedAtUtc <= CeremonyLifetime))
                .OrderByDescending(session => session.CreatedAtUtc)
                .Select(ToView)
                .ToList();
        }
    }

    /// <summary>
    /// Drops every session without marking it Burned, including any Consuming claim.
    /// </summary>
    public void Clear()
    {
        lock (_gate)
        {
            _sessions.Clear();
        }
    }

    /// <summary>
    /// The last two flags differ: a Consuming session reports a reveal but is not shown as ready to
    /// confirm, because readiness requires the Revealed stage.
    /// </summary>
    internal static MobilePairingSessionView ToView(MobilePairingSession session) =>
        new(
            session.PairingId,
            session.DeviceId,
            session.DeviceName,
            session.CreatedAtUtc,
            session.QrPayloadJson,
            session.QrSvgDataUri,
            session.PhoneReveal is not null,
            session.Stage == MobilePairingStage.Revealed && session.PairingResult is not null);

    /// <summary>
    /// Compares bytes exactly and returns false when no reveal was stored.
    /// </summary>
    private static bool PhoneRevealEquals(MobilePairingPhoneReveal? existing, MobilePairingPhoneReveal incoming) =>
        existing is not null &&
        existing.PhonePublicKey.AsSpan().SequenceEqual(incoming.PhonePublicKey) &&
        existing.PhoneNonce.AsSpan().SequenceEqual(incoming.PhoneNonce);
}
