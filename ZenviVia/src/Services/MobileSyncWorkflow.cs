/*
 * Drives the desktop side of linking phones to a household and removing them. A ceremony is opened
 * with a relay registration and QR payload, polled for the phone's reveal, answered with the
 * desktop opening, and finished by a six-digit SAS check that enrolls and activates the device.
 * Revocation signs a receipt, prepares a vault-key rotation with fresh wraps for the other
 * unrevoked phones, journals that plan, and applies it locally only after the relay work. Mutators
 * hold the shared mutation gate, drop it around some relay awaits, and re-check the captured
 * activation authority before writing.
 */
using System.Security.Cryptography;
using System.Text;
using ZenviVia.FinanceCore;

namespace ZenviVia.Services;

/// <summary>
/// Coordinates account pairing, capability and vault-key mutations, and relay handoff. The mutating
/// members take the process-wide mobile-sync mutation gate themselves and are not reentrant with it.
/// The constructor also waits for it and resumes journaled mutations so a workflow cannot mutate
/// process-global trust over an unremediated activation-record conflict.
/// </summary>
public sealed class MobileSyncWorkflow
{
    /// <summary>
    /// Feature switch and configured relay base URL; read without the mutation gate by Enabled and
    /// EnsureEnabled, and passed to the origin store by RequireRelayOrigin.
    /// </summary>
    private readonly MobileSyncFeatureGate _gate;
    /// <summary>
    /// Source of activation snapshots holding a license key, household id and authority; each
    /// capture states whether the caller already holds _mutationGate through
    /// mutationGateAlreadyHeld.
    /// </summary>
    private readonly IMobileSyncActivationContext _activation;
    private readonly IMobileSyncKeyStore _keys;
    private readonly MobileVaultKeyService _vaultKeys;
    private readonly DeviceWrapService _deviceWraps;
    private readonly RecoveryKitService _recoveryKits;
    private readonly MobilePairingService _pairing;
    private readonly MobilePairingQrCodeService _qrCodes;
    private readonly MobilePairingSessionStore _sessions;
    private readonly MobilePairedDeviceRegistry _registry;
    private readonly MobileRelayOriginAuthorityStore _relayOrigins;
    /// <summary>
    /// Per-household journal of an in-flight revocation. While it holds a record, pairing starts,
    /// SAS confirmations, activation retries and recovery-kit exports are refused.
    /// </summary>
    private readonly MobileRevocationCommitJournal _revocationCommits;
    private readonly RelayClient _relay;
    private readonly MobileDeviceRevocationSigner _revocationSigner;
    /// <summary>
    /// Process-wide lock shared with rotation, revocation and reset. The private helpers
    /// RevokeDeviceLockedAsync, RevokeBurnedPairingLockedAsync and
    /// CompletePendingDeviceActivationAsync do not take it and expect their caller to hold it.
    /// </summary>
    private readonly MobileSyncMutationGate _mutationGate;
    private readonly MobileSnapshotStatusTracker _snapshotStatuses;
    private readonly MobileSyncLocalTrustResetService _localTrustReset;
    /// <summary>
    /// Supplies pairing ids, device ids and recovery secrets; when the caller passes none, a
    /// cryptographic source is used.
    /// </summary>
    private readonly IMobileSyncRandom _random;

    public MobileSyncWorkflow(
        MobileSyncFeatureGate gate,
        IMobileSyncActivationContext activation,
        IMobileSyncKeyStore keys,
        MobileVaultKeyService vaultKeys,
        DeviceWrapService deviceWraps,
        RecoveryKitService recoveryKits,
        MobilePairingService pairing,
        MobilePairingQrCodeService qrCodes,
        MobilePairingSessionStore sessions,
        MobilePairedDeviceRegistry registry,
        MobileRelayOriginAuthorityStore relayOrigins,
        MobileRevocationCommitJournal revocationCommits,
        RelayClient relay,
        MobileDeviceRevocationSigner revocationSigner,
        MobileSyncMutationGate mutationGate,
        MobileSnapshotStatusTracker snapshotStatuses,
        MobileSyncLocalTrustResetService localTrustReset,
        IMobileSyncRandom? random = null)
    {
        _gate = gate ?? throw new ArgumentNullException(nameof(gate));
        _activation = activation ?? throw new ArgumentNullException(nameof(activation));
        _keys = keys ?? throw new ArgumentNullException(nameof(keys));
        _vaultKeys = vaultKeys ?? throw new ArgumentNullException(nameof(vaultKeys));
        _deviceWraps = deviceWraps ?? throw new ArgumentNullException(nameof(deviceWraps));
        _recoveryKits = recoveryKits ?? throw new ArgumentNullException(nameof(recoveryKits));
        _pairing = pairing ?? throw new ArgumentNullException(nameof(pairing));
        _qrCodes = qrCodes ?? throw new ArgumentNullException(nameof(qrCodes));
        _sessions = sessions ?? throw new ArgumentNullException(nameof(sessions));
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        _relayOrigins = relayOrigins ?? throw new ArgumentNullException(nameof(relayOrigins));
        _revocationCommits = revocationCommits ?? throw new ArgumentNullException(nameof(revocationCommits));
        _relay = relay ?? throw new ArgumentNullException(nameof(relay));
        _revocationSigner = revocationSigner ?? throw new ArgumentNullException(nameof(revocationSigner));
        _mutationGate = mutationGate ?? throw new ArgumentNullException(nameof(mutationGate));
        _snapshotStatuses = snapshotStatuses ?? throw new ArgumentNullException(nameof(snapshotStatuses));
        _localTrustReset = localTrustReset ?? throw new ArgumentNullException(nameof(localTrustReset));
        _random = random ?? new CryptographicMobileSyncRandom();
        // The constructor blocks synchronously on the gate, so building a workflow waits for any
        // mutation in progress on the same gate.
        _mutationGate.Wait();
        try
        {
            // A pending local trust reset is finished first, so the activation captured next
            // reflects the post-reset state.
            _localTrustReset.ResumeIfPendingAlreadyHeld();
            var current = _activation.CaptureMobileSyncActivation(mutationGateAlreadyHeld: true);
            // Without both a license key and a household id there is no journal to look up, and
            // recovery is skipped instead of throwing as RequireActivationSnapshot would.
            if (!string.IsNullOrWhiteSpace(current.LicenseKey) &&
                !string.IsNullOrWhiteSpace(current.HouseholdId))
            {
                // Only a ReadyToCommit journal is applied here; a Prepared one needs relay calls
                // and is left for the next RevokeDeviceAsync on that household.
                RecoverReadyRevocationCommit(current);
            }
        }
        finally
        {
            // Released in finally so a failing resume or recovery does not leave the gate held for
            // every later caller.
            _mutationGate.Release();
        }
    }

    /// <summary>
    /// Reads the feature switch only; it neither takes the mutation gate nor consults activation.
    /// </summary>
    public bool Enabled => _gate.Enabled;

    public IReadOnlyList<MobilePairedDeviceRecord> Devices
    {
        get
        {
            // Taken so the list is read against one activation snapshot rather than while a
            // revocation is replacing the household's rows.
            _mutationGate.Wait();
            try
            {
                var activation = _activation.CaptureMobileSyncActivation(mutationGateAlreadyHeld: true);
                // A missing household yields an empty list instead of an exception, unlike the
                // mutating members.
                return string.IsNullOrWhiteSpace(activation.HouseholdId)
                    ? Array.Empty<MobilePairedDeviceRecord>()
                    : _registry.ForHousehold(activation.HouseholdId);
            }
            finally
            {
                _mutationGate.Release();
            }
        }
    }

    public IReadOnlyList<MobilePairingSessionView> ActivePairings
    {
        get
        {
            // This getter does not take the mutation gate; the store read is bracketed by two
            // snapshots instead.
            var activation = _activation.CaptureMobileSyncActivation(mutationGateAlreadyHeld: false);
            if (string.IsNullOrWhiteSpace(activation.HouseholdId)) return Array.Empty<MobilePairingSessionView>();
            var views = _sessions.ActiveViews(activation.HouseholdId);
            // The pairing store has its own locks, so verify the process-global season around the
            // read. A concurrent reset must not expose a pre-reset ceremony as live UI state.
            var afterRead = _activation.CaptureMobileSyncActivation(mutationGateAlreadyHeld: false);
            // Example: a reset that changes the household between the two captures makes
            // SameAuthority false, and an empty list is returned even though the store produced
            // views.
            return activation.SameAuthority(afterRead)
                ? views
                : Array.Empty<MobilePairingSessionView>();
        }
    }

    /// <summary>
    /// Opens a desktop-opened ceremony. The relay registration runs outside the global gate; the
    /// gate then freezes activation while every context-dependent desktop companion secret is
    /// derived and the ceremony is committed to that snapshot.
    /// </summary>
    public async Task<MobilePairingSessionView> StartPairingAsync(
        string? requestedDeviceName,
        CancellationToken ct = default)
    {
        // Enablement is checked before waiting on the gate, so a disabled feature fails without
        // queuing behind other mutations.
        EnsureEnabled();
        await _mutationGate.WaitAsync(ct);
        MobileSyncActivationSnapshot activation;
        string householdId;
        string deviceName;
        string pairingId;
        string deviceId;
        try
        {
            // First gate phase: everything the relay call needs is fixed here, then the gate is
            // dropped so the network round trip does not block other mutations.
            activation = RequireActivationSnapshot();
            householdId = activation.HouseholdId;
            // A journaled revocation must finish first, because its rotation would change the
            // vault key that the second phase locks into this ceremony.
            EnsureNoPendingRevocationCommit(activation);
            // The first-pairing allowance is passed to the origin store together with the
            // household's current registry rows; revocation paths call with it off.
            RequireRelayOrigin(activation, allowFirstPairingEstablishment: true);
            // Example: null or whitespace becomes "Phone"; "  Kitchen tablet " becomes "Kitchen
            // tablet"; a name longer than 80 characters after trimming keeps only its first 80.
            deviceName = string.IsNullOrWhiteSpace(requestedDeviceName) ? "Phone" : requestedDeviceName.Trim();
            if (deviceName.Length > 80) deviceName = deviceName[..80];
            // Both ids come from 16 random bytes; the device id gets a dev_ prefix and is sent to
            // the relay before any local session exists.
            pairingId = MobileCryptoBytes.Base64Url(_random.GetBytes(16));
            deviceId = "dev_" + MobileCryptoBytes.Base64Url(_random.GetBytes(16));
        }
        finally
        {
            _mutationGate.Release();
        }

        // Registration runs without the gate. A null reply throws before the gate is retaken, and
        // nothing local has been saved yet, so no session is left behind.
        var registration = await _relay.RegisterDeviceAsync(activation.LicenseKey, householdId, deviceId, ct)
            ?? throw new InvalidOperationException("The relay did not return a device registration.");
        await _mutationGate.WaitAsync(ct);
        try
        {
            // Second gate phase: activation, journal and relay origin are validated again because
            // another caller may have reset, revoked or switched household during the relay await.
            RecheckActivation(activation);
            EnsureNoPendingRevocationCommit(activation);
            var relayOrigin = RequireRelayOrigin(activation, allowFirstPairingEstablishment: true);
            // The registration must echo exactly the household and device id that were sent; a
            // mismatch throws before any key material is derived or saved.
            if (!string.Equals(registration.HouseholdId, householdId, StringComparison.Ordinal) ||
                !string.Equals(registration.DeviceId, deviceId, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("The relay returned a device registration for a different pairing target.");
            }
            // The desktop offer, current vault key and both signing public keys are gathered under
            // one gate hold so the saved session and QR payload describe one consistent snapshot.
            var offer = _pairing.CreateDesktopOffer();
            var vaultKey = _vaultKeys.GetOrCreateCurrent(householdId);
            var headPublic = _keys.GetOrCreate(householdId, MobileSyncKeyRole.FreshnessHeadSigning).PublicKeyUncompressed;
            var wrapPublic = _keys.GetOrCreate(householdId, MobileSyncKeyRole.DeviceWrapSigning).PublicKeyUncompressed;
            // The QR payload carries the relay-issued device token, both signing public keys and
            // the vault key id and epoch; the session stores the same values so later steps can
            // detect that any of them changed.
            var qrPayload = offer.ToQrPayload(pairingId, householdId, deviceId, registration.DeviceToken,
                headPublic, wrapPublic, vaultKey.VaultKeyId, vaultKey.RotationEpoch, relayOrigin).ToCanonicalJson();
            var session = new MobilePairingSession(pairingId, householdId, deviceId, deviceName,
                registration.DeviceToken, relayOrigin, DateTimeOffset.UtcNow, offer, headPublic,
                wrapPublic, vaultKey, qrPayload, _qrCodes.CreateSvgDataUri(qrPayload));
            // Saving is the final step; an exception anywhere above leaves the relay registration
            // without a local session.
            _sessions.Save(session);
            return MobilePairingSessionStore.ToView(session);
        }
        finally
        {
            _mutationGate.Release();
        }
    }

    /// <summary>
    /// Polls the relay for the phone's reveal. A new reveal is answered with the desktop opening,
    /// and the context revalidated after every relay await performs the trust derivation and
    /// atomically commits the ceremony.
    /// </summary>
    public async Task<MobilePairingSessionView?> PollPairingRevealAsync(
        string pairingId,
        CancellationToken ct = default)
    {
        EnsureEnabled();
        ArgumentException.ThrowIfNullOrWhiteSpace(pairingId);
        // Cached read without the gate, used only to recognise the Consuming stage.
        var cached = _sessions.Get(pairingId);
        if (cached?.Stage == MobilePairingStage.Consuming)
        {
            // Captured without the gate because this branch never takes it.
            var activation = RequireActivationSnapshot(mutationGateAlreadyHeld: false);
            EnsureSessionAuthority(cached, activation);
            EnsureSessionRelayOrigin(cached, activation);
            // The relay consumed its single reveal view in an earlier host. Do not call it again or
            // let a local-secret conflict overwrite this owned desktop-only terminal state.
            var key = MobilePairingSessionStore.ToView(cached);
            // Authority is checked again after the view is built, so a view is not returned for a
            // household that changed meanwhile.
            RecheckActivation(activation);
            return key;
        }

        await _mutationGate.WaitAsync(ct);
        MobileSyncActivationSnapshot relayActivation;
        MobilePairingSession? relaySession;
        try
        {
            // First gate phase: capture the snapshot and the exact session instance the relay
            // answer is later compared against.
            relayActivation = RequireActivationSnapshot();
            relaySession = RequireSession(pairingId, relayActivation);
            EnsureSessionRelayOrigin(relaySession, relayActivation);
        }
        finally
        {
            _mutationGate.Release();
        }
        // The relay fetch runs outside the gate; a null reply means the phone has not revealed
        // yet.
        var reveal = await _relay.GetPairingRevealAsync(relayActivation.LicenseKey, relaySession.HouseholdId, relaySession.PairingId, ct);
        // After the relay await, classify under the same process-global mutation gate that rotation,
        // revocation, and reset hold. Nothing here is converted into `Revealed` until it is accepted.
        await _mutationGate.WaitAsync(ct);
        MobilePairingPhoneReveal phoneReveal;
        try
        {
            RecheckActivation(relayActivation);
            var postRelay = RequireSession(pairingId, relayActivation);
            EnsureSessionRelayOrigin(postRelay, relayActivation);
            // Reference identity, not field equality: any store write that replaced the session
            // object while the relay answered counts as a change and aborts this poll.
            if (!ReferenceEquals(postRelay, relaySession)) throw new InvalidOperationException("That pairing ceremony changed while the relay was responding.");
            // No reveal yet: the unchanged view is returned so the caller can poll again.
            if (reveal == null) return MobilePairingSessionStore.ToView(relaySession);
            // A reveal naming another pairing or device does not belong here: the session is
            // removed, its token revoked best-effort while the gate is held, and the caller gets a
            // CryptographicException.
            if (!string.Equals(reveal.PairingId, relaySession.PairingId, StringComparison.Ordinal) ||
                !string.Equals(reveal.DeviceId, relaySession.DeviceId, StringComparison.Ordinal))
            {
                var burned = _sessions.Remove(relaySession.PairingId);
                if (burned is not null) await RevokeBurnedPairingLockedAsync(burned, relayActivation, ct);
                throw new CryptographicException("The phone reveal did not match this pairing ceremony.");
            }
            phoneReveal = new MobilePairingPhoneReveal(reveal.PhonePublicKey, reveal.PhoneNonce);
            // The stage is checked only after the identity check, so a finished or cancelled
            // ceremony still burns on a foreign reveal but otherwise just reports that it is no
            // longer active.
            if (relaySession.Stage is MobilePairingStage.Paired or MobilePairingStage.Cancelled)
            {
                throw new InvalidOperationException("That pairing ceremony is no longer active. Start again to link this phone.");
            }
            // Relies on the enum order: a stage at or past Revealed, other than the two excluded
            // above, already stores a reveal, so a duplicate poll returns the same view while a
            // different reveal burns the ceremony rather than changing the SAS.
            if (relaySession.Stage >= MobilePairingStage.Revealed)
            {
                if (!PhoneRevealEquals(relaySession.PhoneReveal, phoneReveal))
                {
                    var burned = _sessions.Remove(relaySession.PairingId);
                    if (burned is not null) await RevokeBurnedPairingLockedAsync(burned, relayActivation, ct);
                    throw new CryptographicException(
                        "The relay returned a different phone reveal for an already-revealed pairing ceremony.");
                }
                return MobilePairingSessionStore.ToView(relaySession);
            }
        }
        finally
        {
            _mutationGate.Release();
        }

        // The opening is built from the offer's public key and nonce and posted without the gate;
        // nothing is stored for it here.
        var opening = MobilePairingService.BuildDesktopOpening(relaySession.Offer.DesktopPublicKey, relaySession.Offer.DesktopNonce);
        await _relay.PutPairingOpeningAsync(relayActivation.LicenseKey, relaySession.HouseholdId, relaySession.PairingId, opening, ct);
        await _mutationGate.WaitAsync(ct);
        try
        {
            // Third gate phase: after the opening is posted, authority, origin and instance
            // identity are checked again before any trust is derived.
            RecheckActivation(relayActivation);
            var postOpening = RequireSession(pairingId, relayActivation);
            EnsureSessionRelayOrigin(postOpening, relayActivation);
            if (!ReferenceEquals(postOpening, relaySession))
                throw new InvalidOperationException("That pairing ceremony changed while the opening was posting.");
            // Derivation binds the reveal to every value locked at StartPairingAsync: both signing
            // keys, household, device, token, relay URL, pairing id and the vault key id and
            // epoch.
            var result = _pairing.CompleteDesktopPairing(
                relaySession.Offer,
                phoneReveal,
                relaySession.HeadSigningPublicKey,
                relaySession.WrapSigningPublicKey,
                relaySession.HouseholdId,
                relaySession.DeviceId,
                relaySession.DeviceToken,
                relaySession.RelayBaseUrl,
                relaySession.PairingId,
                relaySession.LockedVaultKey.VaultKeyId,
                relaySession.LockedVaultKey.RotationEpoch);
            // The store decides in one step: Missing means the session disappeared, Mismatch means
            // a different reveal was committed first; any other status falls through to return the
            // revealed view.
            var commit = _sessions.CommitPhoneReveal(relaySession, phoneReveal, result);
            if (commit == MobilePairingRevealCommitStatus.Missing)
                throw new InvalidOperationException(
                    "That pairing ceremony is no longer active. Start again to link this phone.");
            if (commit == MobilePairingRevealCommitStatus.Mismatch)
            {
                var burned = _sessions.Remove(relaySession.PairingId);
                if (burned is not null) await RevokeBurnedPairingLockedAsync(burned, relayActivation, ct);
                throw new CryptographicException(
                    "The relay returned a different phone reveal for an already-revealed pairing ceremony.");
            }
            return MobilePairingSessionStore.ToView(relaySession);
        }
        finally
        {
            _mutationGate.Release();
        }
    }

    /// <summary>
    /// Exact six-digit comparison only, and deliberately not a persistence key. A matching confirm
    /// first records the device locally as pending, then uploads a verified device wrap and
    /// activates the relay record; only then is the local registration marked active. A relay or
    /// crash between those durable edges leaves the device locally pending and cryptographically revocable.
    /// </summary>
    public async Task<MobileSasConfirmationResult> ConfirmSasAsync(
        string pairingId,
        string? sasTypedFromPhone,
        CancellationToken ct = default)
    {
        EnsureEnabled();
        ArgumentException.ThrowIfNullOrWhiteSpace(pairingId);
        // The claim is taken before the gate and marks this pairing as under confirmation, which
        // makes BurnPairingAsync refuse; the catch below decides whether it is released or kept.
        var session = _sessions.ClaimSasConfirmation(pairingId);
        var deviceGateHeld = false;
        // Becomes true once the pending registry row is written; from then on a failure keeps the
        // claim so the enrolled device stays reachable through retry or revocation.
        var pendingActivationDurable = false;
        try
        {
            await _mutationGate.WaitAsync(ct);
            deviceGateHeld = true;
            var expectedActivation = RequireActivationSnapshot();
            EnsureSessionAuthority(session, expectedActivation);
            EnsureSessionRelayOrigin(session, expectedActivation);
            // Typed digits are compared with the derived SAS in fixed time after separators are
            // stripped; they are never used to look anything up.
            if (!FixedTimeSasEquals(sasTypedFromPhone, session.PairingResult.SasDecimal))
            {
                // The exact claimed instance is the only object which may be burned. A concurrent
                // BurnPairing may already have removed it and started its own revocation. A second
                // caller must never perform a second destructive attempt against the client's path ID.
                var burned = _sessions.BurnClaimedSasConfirmation(session)
                    ?? throw new InvalidOperationException(
                        "That pairing ceremony is no longer owned by this SAS confirmation.");
                await RevokeBurnedPairingLockedAsync(burned, expectedActivation, ct);
                // A mismatch returns a result instead of throwing; the flags report not linked and
                // ceremony stopped.
                return new MobileSasConfirmationResult(false, true, "The numbers did not match. That pairing was stopped; start again to link this phone.");
            }
            // Checked only after the SAS comparison, so a wrong code still burns the ceremony even
            // while a revocation is journaled.
            EnsureNoPendingRevocationCommit(expectedActivation);
            var headPublic = _keys.GetOrCreate(expectedActivation.HouseholdId, MobileSyncKeyRole.FreshnessHeadSigning).PublicKeyUncompressed;
            var wrapPublic = _keys.GetOrCreate(expectedActivation.HouseholdId, MobileSyncKeyRole.DeviceWrapSigning).PublicKeyUncompressed;
            // If either current signing key differs from the one captured in the session and sent
            // in the QR payload, confirmation stops before any device is recorded.
            if (!CryptographicOperations.FixedTimeEquals(headPublic, session.HeadSigningPublicKey) ||
                !CryptographicOperations.FixedTimeEquals(wrapPublic, session.WrapSigningPublicKey))
                throw new InvalidOperationException("The mobile trust keys changed during pairing. Stop this ceremony and start again.");
            var vaultKey = _vaultKeys.GetOrCreateCurrent(expectedActivation.HouseholdId);
            // The vault key is compared by epoch, id and key bytes with the key locked at
            // StartPairingAsync; a rotation in between stops the confirmation.
            if (!SameVaultKey(vaultKey, session.LockedVaultKey))
                throw new InvalidOperationException("The desktop vault key changed during pairing. Stop this pairing and create a new code.");
            var context = new MobileDeviceWrapContext(session.HouseholdId, session.DeviceId, vaultKey.VaultKeyId, vaultKey.RotationEpoch);
            // The wrap is built once and stored in the pending row, so a retried activation
            // uploads this identical wrap instead of creating a new one.
            var wrap = ToRelayWrap(_deviceWraps.WrapVaultKey(session.PairingResult.DeviceWrapKey, context, vaultKey.VaultKey), session.DeviceToken);
            // The row starts with RelayActivationPending true, no revocation receipt and the
            // prepared wrap attached; the device wrap key is stored Base64-encoded.
            var registryRecord = new MobilePairedDeviceRecord(session.HouseholdId, session.DeviceId, session.DeviceName, session.DeviceToken, Convert.ToBase64String(session.PairingResult.DeviceWrapKey), DateTimeOffset.UtcNow, null, session.RelayBaseUrl, vaultKey.VaultKeyId, vaultKey.RotationEpoch, false,
                RelayActivationPending: true, RelayRevocationReceipt: null, RelayActivationWrap: wrap);
            // A relay timeout after its server commit leaves this row as the exact enrolled
            // instance. Retry activation must retain that row, and later revocation can mark it even
            // without a local activation wrap or prewritten revocation receipt.
            _registry.Upsert(registryRecord);
            pendingActivationDurable = true;
            // Uploads the wrap, activates at the relay and then clears the pending flag, in that
            // order.
            await CompletePendingDeviceActivationAsync(registryRecord, vaultKey, expectedActivation, ct);
            // The session is completed only after activation succeeded; on failure the claim stays
            // and the pending row is finished by RetryDeviceActivationAsync or removed by
            // revocation.
            _sessions.CompleteSasConfirmation(session);
            return new MobileSasConfirmationResult(true, false, "Phone linked.");
        }
        catch
        {
            // After the durable pending-registration edge the claim is kept so the pending device
            // stays recoverable. A genuinely pre-registration failure remains retryable.
            if (!pendingActivationDurable) _sessions.ReleaseSasConfirmation(session);
            throw;
        }
        finally
        {
            // The flag prevents releasing a gate that WaitAsync never acquired, for example when
            // cancellation fires while waiting.
            if (deviceGateHeld) _mutationGate.Release();
        }
    }
    /// <summary>
    /// Finishes a device left pending after ConfirmSasAsync failed past its durable edge, holding
    /// the gate for the whole call including relay awaits.
    /// </summary>
    public async Task<MobileDeviceActivationResult> RetryDeviceActivationAsync(
        string deviceId,
        CancellationToken ct = default)
    {
        EnsureEnabled();
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceId);
        await _mutationGate.WaitAsync(ct);
        try
        {
            var activation = RequireActivationSnapshot();
            EnsureNoPendingRevocationCommit(activation);
            // Lookup is by exact ordinal device id within the current household only.
            var pending = _registry.ForHousehold(activation.HouseholdId)
                .FirstOrDefault(device => string.Equals(device.DeviceId, deviceId, StringComparison.Ordinal));
            if (pending is null) throw new InvalidOperationException("That phone is not in the local mobile-device list.");
            if (pending.IsRevoked) throw new InvalidOperationException("That phone is revoked and cannot be activated.");
            if (!pending.RelayActivationPending) throw new InvalidOperationException("That phone is already activated.");
            EnsureDeviceRelayOrigin(pending, activation);
            var vaultKey = _vaultKeys.GetOrCreateCurrent(activation.HouseholdId);
            // The pending wrap was sealed for one vault key epoch. Example: a row at epoch 3 while
            // the current key is at epoch 4 throws here and must be revoked instead.
            if (!string.Equals(vaultKey.VaultKeyId, pending.VaultKeyId, StringComparison.Ordinal) ||
                vaultKey.RotationEpoch != pending.RotationEpoch)
            {
                throw new InvalidOperationException(
                    "The pending pairing belongs to an older vault-key epoch. Revoke it and create a new pairing code.");
            }
            await CompletePendingDeviceActivationAsync(pending, vaultKey, activation, ct);
            // Leftover ceremony state for this device is removed once activation is done, since
            // ConfirmSasAsync kept its claim after the durable edge.
            _sessions.RemoveForDevice(pending.HouseholdId, pending.DeviceId);
            return new MobileDeviceActivationResult(
                pending.DeviceId,
                Activated: true,
                "Phone activation completed.");
        }
        finally
        {
            _mutationGate.Release();
        }
    }

    /// <summary>
    /// The caller must hold the mutation gate: RecheckActivation captures as gate-held, and the
    /// gate stays held across both relay awaits so no rotation can interleave.
    /// </summary>
    private async Task CompletePendingDeviceActivationAsync(
        MobilePairedDeviceRecord pending,
        MobileVaultKeyRecord vaultKey,
        MobileSyncActivationSnapshot activation,
        CancellationToken ct)
    {
        EnsureDeviceAuthority(pending, activation);
        EnsureDeviceRelayOrigin(pending, activation);
        var wrap = pending.RelayActivationWrap;
        // A pending row with no stored wrap gets one built for the given vault key and persisted
        // before upload, so later retries upload that same wrap.
        if (wrap is null)
        {
            var context = new MobileDeviceWrapContext(pending.HouseholdId, pending.DeviceId, vaultKey.VaultKeyId, vaultKey.RotationEpoch);
            wrap = ToRelayWrap(_deviceWraps.WrapVaultKey(pending.DeviceWrapKey, context, vaultKey.VaultKey), pending.DeviceToken);
            pending = pending with
            {
                RelayActivationWrap = wrap,
            };
            _registry.Upsert(pending);
        }
        // Upload comes before activation so the relay holds the device's wrap before it accepts
        // the device as active.
        await _relay.UploadDeviceWrapAsync(activation.LicenseKey, pending.HouseholdId, pending.DeviceId, wrap, ct);
        RecheckActivation(activation);
        // Activation sends the SHA-256 hash of the device token, not the token itself.
        await _relay.ActivateDeviceAsync(
            activation.LicenseKey,
            pending.HouseholdId,
            pending.DeviceId,
            HashDeviceToken(pending.DeviceToken),
            ct);
        // Authority is checked after each relay call; a mismatch throws and leaves the row pending
        // for a later retry or revocation.
        RecheckActivation(activation);
        // The wrap is cleared together with the pending flag, so only pending rows carry
        // activation material.
        _registry.Upsert(pending with
        {
            RelayActivationPending = false,
            RelayActivationWrap = null,
        });
        // Marks the household as needing a snapshot push against this vault key before the phone
        // is relied upon.
        _snapshotStatuses.RequirePush(
            pending.HouseholdId,
            vaultKey,
            "Phone activation changed mobile authority. Push snapshot before relying on the phone.");
    }

    public async Task BurnPairingAsync(string pairingId, CancellationToken ct = default)
    {
        EnsureEnabled();
        ArgumentException.ThrowIfNullOrWhiteSpace(pairingId);
        // Checked before taking the gate so a ceremony is not burned underneath a SAS confirmation
        // that owns the claim.
        if (_sessions.IsSasConfirmationInProgress(pairingId))
        {
            throw new InvalidOperationException(
                "SAS confirmation is already in progress. Wait for it to finish before stopping this pairing.");
        }
        await _mutationGate.WaitAsync(ct);
        try
        {
            var activation = RequireActivationSnapshot();
            var session = RequireSession(pairingId, activation);
            EnsureSessionRelayOrigin(session, activation);
            // Remove returns the removed instance, or null when another caller removed it first;
            // that caller then owns the revocation and this one returns quietly.
            var outcome = _sessions.Remove(session.PairingId);
            if (outcome is null) return;
            await RevokeBurnedPairingLockedAsync(outcome, activation, ct);
        }
        finally
        {
            _mutationGate.Release();
        }
    }

    /// <summary>
    /// The caller holds the gate and has already removed the session from the store; this only
    /// informs the relay. Every exception, including authority and origin mismatches and
    /// cancellation, is swallowed, so the caller's own result or exception stands.
    /// </summary>
    private async Task RevokeBurnedPairingLockedAsync(
        MobilePairingSession session,
        MobileSyncActivationSnapshot activation,
        CancellationToken ct)
    {
        // Best effort burns the token at the relay, and cryptographically signs the exact extracted
        // token instance so one that did enroll cannot be resurrected later.
        try
        {
            EnsureSessionAuthority(session, activation);
            EnsureSessionRelayOrigin(session, activation);
            // The receipt binds household, device, token hash and the vault key id and epoch the
            // session had locked, timestamped to whole seconds.
            var receipt = CreateRevocationReceipt(
                session.HouseholdId,
                session.DeviceId,
                session.DeviceToken,
                session.LockedVaultKey.VaultKeyId,
                session.LockedVaultKey.RotationEpoch,
                CanonicalUtcNow());
            await _relay.RevokeDeviceAsync(activation.LicenseKey, ToRelayRevocation(receipt), ct);
            RecheckActivation(activation);
        }
        catch
        {
            // The local committed state is terminal; the caller already gets its definitive answer.
        }
    }

    /// <summary>
    /// Takes this activation context's mutation gate. It coordinates all callers on that context
    /// but does not lock another desktop linked to the same household.
    /// Each companion carries its vault-key generation. Revocation rewraps the remaining companions
    /// and rotates the vault key after the journaled commit and the relay wrap uploads succeed.
    /// If the relay denial does not succeed, the device remains revoked and fail-closed locally
    /// and a later revocation call retries the denial.
    /// The body does not re-check `IsCancellationRequested` after each await: once relay work has
    /// crossed a possible commit, abandoning the continuation would strand durable state.
    /// </summary>
    public async Task<MobileDeviceRevocationResult> RevokeDeviceAsync(
        string deviceId,
        CancellationToken ct = default)
    {
        EnsureEnabled();
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceId);
        await _mutationGate.WaitAsync(ct);
        try
        {
            var activation = RequireActivationSnapshot();
            // The origin is required with the first-pairing allowance off, and a rejection by the
            // origin store stops the revocation before the journal is read.
            RequireRelayOrigin(activation);
            // Journal recovery and a fresh revocation both run inside this single gate hold, relay
            // awaits included.
            return await RevokeDeviceLockedAsync(deviceId, activation, ct);
        }
        finally
        {
            _mutationGate.Release();
        }
    }

    private async Task<MobileDeviceRevocationResult> RevokeDeviceLockedAsync(
        string deviceId,
        MobileSyncActivationSnapshot activation,
        CancellationToken ct)
    {
        // An unfinished journal for the household is completed first, whichever device it
        // targeted, so a second rotation is not prepared while one is in flight.
        var pendingCommit = _revocationCommits.Load(activation.HouseholdId);
        if (pendingCommit is not null)
        {
            var blockingResult = await CompletePendingRevocationCommitAsync(pendingCommit, activation, ct);
            // When the journal already targeted this device, its result is the answer and no
            // second revocation is prepared.
            if (string.Equals(pendingCommit.DeviceId, deviceId, StringComparison.Ordinal))
                return blockingResult;
        }

        var allDevices = _registry.ForHousehold(activation.HouseholdId).ToList();
        var device = allDevices.FirstOrDefault(d => string.Equals(d.DeviceId, deviceId, StringComparison.Ordinal))
            ?? throw new InvalidOperationException("That phone is not in the local mobile-device list.");
        // A fresh revocation is refused while another phone is still pending activation; the
        // target itself may be pending, since its row is switched off pending below.
        if (!device.IsRevoked &&
            allDevices.Any(existing => existing.RelayActivationPending && !SameDevice(existing, device)))
        {
            throw new InvalidOperationException(
                "Finish or revoke the pending phone activation before rotating the household vault key.");
        }
        if (device.IsRevoked)
        {
            // A relay timeout may have crossed the server's commit before this process could persist
            // the local rotation. Retry only the exact receipt that was returned on that attempt;
            // instance-bound signatures cannot resurrect a different or recreated token.
            if (!device.RelayDenyPending)
                throw new InvalidOperationException("That phone is already marked revoked.");
            // The stored receipt is reused when present; otherwise one is signed again from the
            // stored revocation time and persisted before the relay call, so later retries use
            // this exact receipt.
            var retryRevocation = device.RelayRevocationReceipt
                ?? CreateRelayRevocation(
                    device.HouseholdId,
                    device.DeviceId,
                    device.DeviceToken,
                    device.VaultKeyId,
                    device.RotationEpoch,
                    device.RevokedAtUtc.Value);
            if (device.RelayRevocationReceipt is null)
            {
                _registry.ReplaceForHousehold(activation.HouseholdId,
                    allDevices.Select(existing => SameDevice(existing, device)
                        ? existing with { RelayRevocationReceipt = retryRevocation }
                        : existing));
            }
            // Only the relay denial is retried on this path; no rotation, wraps or journal are
            // involved.
            var retryDenied = await TryRevokeAtRelayAsync(retryRevocation, activation, ct);
            if (retryDenied)
            {
                // On success the deny-pending flag and receipt are cleared; on failure the row
                // stays revoked with its receipt kept for the next call.
                _registry.ReplaceForHousehold(activation.HouseholdId,
                    allDevices.Select(existing => SameDevice(existing, device)
                        ? existing with { RelayDenyPending = false, RelayRevocationReceipt = null }
                        : existing));
            }
            // Reports the device's existing epoch, zero wraps and RelayDenyRetryOnly true so the
            // caller can tell this was a denial retry.
            return new MobileDeviceRevocationResult(device.DeviceId, retryDenied, device.RotationEpoch, 0, true);
        }

        // One timestamp serves the receipt and the tombstone, so a receipt signed again later from
        // RevokedAtUtc carries the same time.
        var revokedAtUtc = CanonicalUtcNow();
        // The signed receipt is created before any relay call so it can be journaled and retried
        // exactly if the relay response is lost.
        var relayRevocation = CreateRelayRevocation(
            device.HouseholdId,
            device.DeviceId,
            device.DeviceToken,
            device.VaultKeyId,
            device.RotationEpoch,
            revokedAtUtc);
        // PrepareRotation yields previous and current keys without committing; the household key
        // changes only in ApplyReadyRevocationCommit.
        var rotation = _vaultKeys.PrepareRotation(activation.HouseholdId);
        // Example: with phones A, B and an already revoked C, revoking A yields one wrap, for B,
        // and only B's row moves to the new key id and epoch.
        var remainingTargets = allDevices
            .Where(d => string.Equals(d.HouseholdId, device.HouseholdId, StringComparison.Ordinal)
                && !d.IsRevoked
                && !SameDevice(d, device))
            .ToList();
        // Keyed by device id with ordinal comparison, matching the device-id checks elsewhere in
        // this class.
        var updates = new Dictionary<string, MobilePairedDeviceRecord>(StringComparer.Ordinal);
        var wraps = new List<MobileRelayDeviceWrapRecord>();
        foreach (var remaining in remainingTargets)
        {
            var context = new MobileDeviceWrapContext(remaining.HouseholdId, remaining.DeviceId, rotation.Current.VaultKeyId, rotation.Current.RotationEpoch);
            var wrap = _deviceWraps.WrapVaultKey(remaining.DeviceWrapKey, context, rotation.Current.VaultKey);
            wraps.Add(ToRelayWrap(wrap, remaining.DeviceToken));
            updates[remaining.DeviceId] = remaining with { VaultKeyId = rotation.Current.VaultKeyId, RotationEpoch = rotation.Current.RotationEpoch };
        }
        // The full replacement list is built in memory: the target becomes a deny-pending
        // tombstone holding its receipt, wrap recipients move to the new epoch, and every other
        // row is kept unchanged.
        var devices = allDevices.Select(existing =>
        {
            if (SameDevice(existing, device))
            {
                return existing with
                {
                    RevokedAtUtc = revokedAtUtc,
                    RelayDenyPending = true,
                    RelayActivationPending = false,
                    RelayRevocationReceipt = relayRevocation,
                    RelayActivationWrap = null,
                };
            }
            return string.Equals(existing.HouseholdId, device.HouseholdId, StringComparison.Ordinal) &&
                updates.TryGetValue(existing.DeviceId, out var updated) ? updated : existing;
        }).ToList();
        // The origin is stored in the journal so a resumed commit can refuse to run against a
        // different relay.
        var relayOrigin = RequireRelayOrigin(activation);
        // The journal starts Prepared, holding the rotation, receipt, wraps and final registry
        // list, with nothing yet applied locally.
        var commit = new MobileRevocationCommitRecord(
            device.HouseholdId,
            device.DeviceId,
            relayOrigin,
            rotation,
            relayRevocation,
            wraps,
            devices,
            MobileRevocationCommitPhase.Prepared);
        // The signed receipt and predecessor proof become crash-durable before the network relies
        // on finding either key, while ordinary trust files keep their one-file old/new boundary.
        _revocationCommits.Save(commit);
        return await CompletePendingRevocationCommitAsync(commit, activation, ct);
    }

    /// <summary>
    /// Drives a journal from Prepared to ReadyToCommit and applies it, for fresh and resumed
    /// revocations alike, so each step reads its progress from the journal rather than from memory.
    /// </summary>
    private async Task<MobileDeviceRevocationResult> CompletePendingRevocationCommitAsync(
        MobileRevocationCommitRecord commit,
        MobileSyncActivationSnapshot activation,
        CancellationToken ct)
    {
        // Household, predecessor key and relay origin must match the live snapshot before any
        // relay call is made.
        EnsureCommitAuthority(commit, activation);
        EnsureCommitRelayOrigin(commit, activation);
        if (commit.Phase == MobileRevocationCommitPhase.Prepared)
        {
            // While the relay denial is still pending, try it; a failure leaves the local tombstone
            // fail-closed, and success is journaled before the wraps are uploaded.
            var preparedTarget = FindJournalTarget(commit);
            // A resumed journal whose denial already succeeded skips the denial and goes straight
            // to the wrap uploads.
            if (preparedTarget.RelayDenyPending)
            {
                var relayDenied = await TryRevokeAtRelayAsync(commit.Revocation, activation, ct);
                if (relayDenied)
                {
                    commit = commit with
                    {
                        Devices = commit.Devices.Select(existing => SameDevice(existing, preparedTarget)
                            ? existing with { RelayDenyPending = false, RelayRevocationReceipt = null }
                            : existing).ToList(),
                    };
                    _revocationCommits.Save(commit);
                }
            }
            // Each remaining phone's wrap is uploaded with an authority check after each; a throw
            // leaves the journal Prepared, and the next revocation call restarts the loop from the
            // first wrap.
            foreach (var wrap in commit.Wraps)
            {
                await _relay.UploadDeviceWrapAsync(activation.LicenseKey, commit.HouseholdId, wrap.DeviceId, wrap, ct);
                RecheckActivation(activation);
            }
            commit = commit with { Phase = MobileRevocationCommitPhase.ReadyToCommit };
            // The old root may survive a crash and keep this mobile state locked and fail-closed.
            // It is never saved as ReadyToCommit before all unrevoked targets hold the new wrap.
            _revocationCommits.Save(commit);
        }
        // Fresh and resumed commits both end here, where the rotation and registry become local
        // state.
        ApplyReadyRevocationCommit(commit, activation);
        var target = FindJournalTarget(commit);
        // RelayDenyConfirmed comes from the journaled target row, so a failed denial is reported
        // false while the rotation still goes through.
        return new MobileDeviceRevocationResult(
            commit.DeviceId,
            RelayDenyConfirmed: !target.RelayDenyPending,
            commit.Rotation.Current.RotationEpoch,
            commit.Wraps.Count,
            RelayDenyRetryOnly: false);
    }

    /// <summary>
    /// Returns whether the relay accepted the denial. Any failure without caller cancellation
    /// becomes false after an authority check, leaving the receipt for a later retry; with
    /// cancellation requested the exception propagates.
    /// </summary>
    private async Task<bool> TryRevokeAtRelayAsync(
        MobileRelayDeviceRevocationRecord revocation,
        MobileSyncActivationSnapshot activation,
        CancellationToken ct)
    {
        RequireRelayOrigin(activation);
        try
        {
            if (!string.Equals(revocation.HouseholdId, activation.HouseholdId, StringComparison.Ordinal))
                throw new InvalidOperationException("A relay revocation cannot cross household authority.");
            await _relay.RevokeDeviceAsync(activation.LicenseKey, revocation, ct);
            RecheckActivation(activation);
            return true;
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            RecheckActivation(activation);
            // Outage retains the pending receipt, so the device stays locally denied until this retries.
            return false;
        }
    }

    /// <summary>
    /// Called from the constructor with the gate held; it makes no relay calls.
    /// </summary>
    private void RecoverReadyRevocationCommit(MobileSyncActivationSnapshot activation)
    {
        var commit = _revocationCommits.Load(activation.HouseholdId);
        if (commit?.Phase == MobileRevocationCommitPhase.ReadyToCommit)
            ApplyReadyRevocationCommit(commit, activation);
    }

    /// <summary>
    /// Any journal, Prepared or ReadyToCommit, blocks the caller; this check does not try to finish
    /// it.
    /// </summary>
    private void EnsureNoPendingRevocationCommit(MobileSyncActivationSnapshot activation)
    {
        if (_revocationCommits.Load(activation.HouseholdId) is not null)
        {
            throw new InvalidOperationException(
                "Finish the pending phone revocation before activating another phone.");
        }
    }

    /// <summary>
    /// Applies an already fanned-out journal locally. The journal is cleared last, so a crash part
    /// way leaves it in place and the constructor or the next revocation applies it again.
    /// </summary>
    private void ApplyReadyRevocationCommit(
        MobileRevocationCommitRecord commit,
        MobileSyncActivationSnapshot activation)
    {
        EnsureCommitAuthority(commit, activation);
        EnsureCommitRelayOrigin(commit, activation);
        if (commit.Phase != MobileRevocationCommitPhase.ReadyToCommit)
        {
            throw new InvalidOperationException("A prepared revocation cannot commit before relay fanout completes.");
        }
        var currentVaultKey = _vaultKeys.GetOrCreateCurrent(commit.HouseholdId);
        // Accepting either the previous or the current key lets a replay succeed after a crash
        // between CommitRotation and Clear; any other key means the household moved on, and the
        // journal is refused.
        if (!SameVaultKey(currentVaultKey, commit.Rotation.Previous) &&
            !SameVaultKey(currentVaultKey, commit.Rotation.Current))
        {
            throw new InvalidOperationException(
                "The mobile vault key no longer matches the pending revocation commit.");
        }
        _vaultKeys.CommitRotation(commit.HouseholdId, commit.Rotation);
        _registry.ReplaceForHousehold(commit.HouseholdId, commit.Devices);
        _snapshotStatuses.RequirePush(
            commit.HouseholdId,
            commit.Rotation.Current,
            "The mobile vault key rotated. Push snapshot before relying on any remaining phone.");
        // Ceremony state for the revoked device is dropped so it cannot be resumed.
        _sessions.RemoveForDevice(commit.HouseholdId, commit.DeviceId);
        _revocationCommits.Clear(commit.HouseholdId);
    }

    /// <summary>
    /// The target must appear in the journal's own registry list; its absence is reported as
    /// InvalidDataException.
    /// </summary>
    private static MobilePairedDeviceRecord FindJournalTarget(MobileRevocationCommitRecord commit)
        => commit.Devices.FirstOrDefault(device =>
               string.Equals(device.HouseholdId, commit.HouseholdId, StringComparison.Ordinal) &&
               string.Equals(device.DeviceId, commit.DeviceId, StringComparison.Ordinal))
            ?? throw new InvalidDataException("Pending mobile revocation target is missing from the journaled registry.");

    /// <summary>
    /// Signs and converts in one step; the relay record copies every signed field plus the signing
    /// public key and signature.
    /// </summary>
    private MobileRelayDeviceRevocationRecord CreateRelayRevocation(
        string householdId,
        string deviceId,
        string deviceToken,
        string vaultKeyId,
        long rotationEpoch,
        DateTimeOffset revokedAtUtc)
        => ToRelayRevocation(CreateRevocationReceipt(
            householdId,
            deviceId,
            deviceToken,
            vaultKeyId,
            rotationEpoch,
            revokedAtUtc));

    /// <summary>
    /// The signed content holds the SHA-256 hash of the token, so the receipt carries only that
    /// hash.
    /// </summary>
    private MobileDeviceRevocationReceipt CreateRevocationReceipt(
        string householdId,
        string deviceId,
        string deviceToken,
        string vaultKeyId,
        long rotationEpoch,
        DateTimeOffset revokedAtUtc)
        => _revocationSigner.Sign(new MobileDeviceRevocationContent(
            householdId,
            deviceId,
            HashDeviceToken(deviceToken),
            vaultKeyId,
            rotationEpoch,
            revokedAtUtc));

    private static MobileRelayDeviceRevocationRecord ToRelayRevocation(MobileDeviceRevocationReceipt receipt)
        => new(
            receipt.Content.HouseholdId,
            receipt.Content.DeviceId,
            receipt.Content.DeviceTokenHash,
            receipt.Content.VaultKeyId,
            receipt.Content.RotationEpoch,
            receipt.Content.RevokedAtUtc,
            receipt.SigningPublicKey,
            receipt.Signature);

    /// <summary>
    /// Drops sub-second precision. Example: 12:00:05.730 UTC becomes 12:00:05 UTC with offset zero,
    /// so a value stored and later signed again gives the same timestamp.
    /// </summary>
    private static DateTimeOffset CanonicalUtcNow()
    {
        return DateTimeOffset.FromUnixTimeSeconds(DateTimeOffset.UtcNow.ToUnixTimeSeconds());
    }

    /// <summary>
    /// Lower-case hex SHA-256 of the UTF-8 token, 64 characters; activation, wraps and revocation
    /// receipts all use this same form.
    /// </summary>
    private static string HashDeviceToken(string deviceToken)
        => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(deviceToken)));

    /// <summary>
    /// Devices are matched by household and device id together; name and token play no part.
    /// </summary>
    private static bool SameDevice(MobilePairedDeviceRecord left, MobilePairedDeviceRecord right)
        => string.Equals(left.HouseholdId, right.HouseholdId, StringComparison.Ordinal) &&
           string.Equals(left.DeviceId, right.DeviceId, StringComparison.Ordinal);

    /// <summary>
    /// Epoch, id and key bytes must all match; the key bytes are compared in fixed time.
    /// </summary>
    private static bool SameVaultKey(MobileVaultKeyRecord left, MobileVaultKeyRecord right)
        => left.RotationEpoch == right.RotationEpoch &&
           string.Equals(left.VaultKeyId, right.VaultKeyId, StringComparison.Ordinal) &&
           CryptographicOperations.FixedTimeEquals(left.VaultKey, right.VaultKey);

    /// <summary>
    /// Exports a recovery secret with a passphrase-protected wrap of the current vault key, under
    /// the gate and refused while a revocation journal exists.
    /// </summary>
    public MobileRecoveryKitExport CreateRecoveryKit(string passphrase)
    {
        EnsureEnabled();
        // An empty passphrase is rejected; a whitespace-only one passes, since only null and empty
        // are tested.
        if (string.IsNullOrEmpty(passphrase)) throw new InvalidOperationException("Choose a passphrase before creating a Recovery Kit.");
        _mutationGate.Wait();
        try
        {
            var activation = RequireActivationSnapshot();
            EnsureNoPendingRevocationCommit(activation);
            var householdId = activation.HouseholdId;
            // A fresh 32-byte secret per export, placed in the kit Base64-encoded beside the wrap,
            // so each kit is independent of earlier ones.
            byte[] recoverySecret = _random.GetBytes(32);
            var vaultKey = _vaultKeys.GetOrCreateCurrent(householdId);
            var context = new MobileRecoveryWrapContext(householdId, vaultKey.VaultKeyId, vaultKey.RotationEpoch);
            // The wrap is bound to household, vault key id and epoch; its salt, Argon2 parameters,
            // nonce and ciphertext-with-tag are all exported.
            var wrapped = _recoveryKits.WrapVaultKey(recoverySecret, passphrase, context, vaultKey.VaultKey);
            // Checked before returning so a kit is not produced for a household that changed
            // during the wrap.
            RecheckActivation(activation);
            return new MobileRecoveryKitExport(
                1,
                3,
                householdId,
                MobileCanonicalFields.IsoUtc(DateTimeOffset.UtcNow),
                Convert.ToBase64String(recoverySecret),
                new MobileRecoveryWrapExport(
                    wrapped.Context.VaultKeyId,
                    wrapped.Context.RotationEpoch,
                    Convert.ToBase64String(wrapped.Salt),
                    wrapped.Argon2.MemoryKiB,
                    wrapped.Argon2.Iterations,
                    wrapped.Argon2.Parallelism,
                    Convert.ToBase64String(wrapped.Nonce),
                    Convert.ToBase64String(wrapped.CiphertextTag)));
        }
        finally
        {
            _mutationGate.Release();
        }
    }

    /// <summary>
    /// Snapshots the same authority context used to derive a mobile secret. A later activation flip
    /// must not make an already-built result look distinguishable as belonging to another tenant.
    /// Callers pass whether `_mutationGate` is already held.
    /// </summary>
    private MobileSyncActivationSnapshot RequireActivationSnapshot(bool mutationGateAlreadyHeld = true)
    {
        // An empty license key is rejected first, then an empty household id; both use whitespace
        // checks.
        var activation = _activation.CaptureMobileSyncActivation(mutationGateAlreadyHeld);
        if (string.IsNullOrWhiteSpace(activation.LicenseKey)) throw new InvalidOperationException("Activate BrimeMex before using mobile sync.");
        if (string.IsNullOrWhiteSpace(activation.HouseholdId)) throw new InvalidOperationException("Mobile sync needs a refreshed activation record with household_id before it can register a phone.");
        return activation;
    }

    private void RecheckActivation(MobileSyncActivationSnapshot expected)
    {
        // Captures as gate-held and compares only authority through SameAuthority; a difference
        // throws, aborting whatever the caller would have written next.
        var current = _activation.CaptureMobileSyncActivation(mutationGateAlreadyHeld: true);
        if (!expected.SameAuthority(current))
            throw new InvalidOperationException("Activation changed while mobile sync was working. No later mobile-sync state was committed; retry for the current household.");
    }

    private static void EnsureSessionAuthority(MobilePairingSession session, MobileSyncActivationSnapshot activation)
    {
        // Exact ordinal household comparison; sessions from another household are refused rather
        // than adopted.
        if (!string.Equals(session.HouseholdId, activation.HouseholdId, StringComparison.Ordinal))
            throw new InvalidOperationException("That pairing ceremony belongs to another household. Switch back to that household or start a new pairing.");
    }

    private static void EnsureDeviceAuthority(MobilePairedDeviceRecord device, MobileSyncActivationSnapshot activation)
    {
        if (!string.Equals(device.HouseholdId, activation.HouseholdId, StringComparison.Ordinal))
            throw new InvalidOperationException("That phone belongs to another household.");
    }

    private static void EnsureCommitAuthority(
        MobileRevocationCommitRecord commit,
        MobileSyncActivationSnapshot activation)
    {
        // Besides the household, the receipt must name the same vault key id and epoch as the
        // rotation's previous key; a journal where they disagree is refused as malformed data.
        if (!string.Equals(commit.HouseholdId, activation.HouseholdId, StringComparison.Ordinal))
            throw new InvalidOperationException("That pending mobile revocation belongs to another household.");
        if (!string.Equals(commit.Rotation.Previous.VaultKeyId, commit.Revocation.VaultKeyId, StringComparison.Ordinal) ||
            commit.Rotation.Previous.RotationEpoch != commit.Revocation.RotationEpoch)
        {
            throw new InvalidDataException("The pending mobile revocation no longer matches its pre-rotation trust root.");
        }
    }

    private string RequireRelayOrigin(
        MobileSyncActivationSnapshot activation,
        bool allowFirstPairingEstablishment = false)
    {
        // The origin store receives the household id, the configured relay URL and the household's
        // current registry rows; its canonical origin string is what sessions, devices and
        // journals are compared with.
        return _relayOrigins.RequireExact(
            activation.HouseholdId,
            _gate.RelayBaseUrl,
            _registry.ForHousehold(activation.HouseholdId),
            allowFirstPairingEstablishment);
    }

    private void EnsureSessionRelayOrigin(MobilePairingSession session, MobileSyncActivationSnapshot activation)
    {
        // Household first, then the session's stored relay URL is canonicalized and compared
        // ordinally with the current required origin.
        EnsureSessionAuthority(session, activation);
        var current = RequireRelayOrigin(activation);
        if (!string.Equals(
            MobilePairingService.CanonicalizeRelayOrigin(session.RelayBaseUrl),
            current,
            StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "That pairing ceremony belongs to another relay origin. Start a new pairing only after an explicit relay migration.");
        }
    }

    private void EnsureDeviceRelayOrigin(MobilePairedDeviceRecord device, MobileSyncActivationSnapshot activation)
    {
        // Same two checks as for sessions, applied to a registry row's stored relay URL.
        EnsureDeviceAuthority(device, activation);
        var current = RequireRelayOrigin(activation);
        if (!string.Equals(
            MobilePairingService.CanonicalizeRelayOrigin(device.RelayBaseUrl),
            current,
            StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "That phone belongs to another relay origin. Mobile sync was blocked.");
        }
    }

    private void EnsureCommitRelayOrigin(
        MobileRevocationCommitRecord commit,
        MobileSyncActivationSnapshot activation)
    {
        // A journal stores the canonical string RequireRelayOrigin returned, so it is compared
        // directly; a mismatch throws InvalidDataException before anything is retried or
        // committed.
        var current = RequireRelayOrigin(activation);
        if (!string.Equals(commit.RelayOrigin, current, StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "The pending revocation belongs to another relay origin. It was not retried or committed.");
        }
    }

    /// <summary>
    /// Returns the current pairing session only if it belongs to the current activation context.
    /// </summary>
    private MobilePairingSession RequireSession(string pairingId, MobileSyncActivationSnapshot activation)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pairingId);
        // Only existence and household are checked here; callers add the relay-origin check
        // themselves.
        var session = _sessions.Get(pairingId);
        if (session is null)
            throw new InvalidOperationException("That pairing ceremony is no longer active. Start again to link this phone.");
        EnsureSessionAuthority(session, activation);
        return session;
    }

    private void EnsureEnabled()
    {
        if (!_gate.Enabled) throw new InvalidOperationException("Mobile sync is not enabled.");
    }

    /// <summary>
    /// Compare SAS exactly after removing UI separators. Never compare, index, or otherwise turn the
    /// typed digits into a persisted identifier; wrong values must remain an ordinary unmatched or
    /// malformed confirmation with no routing side effect.
    /// </summary>
    private static bool FixedTimeSasEquals(string? typed, string expected)
    {
        // Normalize the input to a fixed six-character buffer; every malformed or short value
        // simply fails the exact check.
        typed = new string((typed ?? "").Where(char.IsDigit).ToArray());
        // Examples: "123-456" becomes "123456" and is valid; "1234" is padded with NULs to six
        // characters and fails; "1234567" keeps its first six characters but stays invalid because
        // its length was 7.
        var valid = typed.Length == 6;
        var normalized = valid ? typed : typed.PadRight(6, '\0')[..6];
        var actual = Encoding.ASCII.GetBytes(normalized);
        var wanted = Encoding.ASCII.GetBytes(expected);
        // The non-short-circuit & still runs the fixed-time comparison when the length is wrong;
        // FixedTimeEquals also returns false on any byte-length difference from the expected
        // value.
        return valid & CryptographicOperations.FixedTimeEquals(actual, wanted);
    }

    /// <summary>
    /// Duplicate polling may accept the same relay reveal, while a different or foreign reveal
    /// burns rather than changing SAS.
    /// </summary>
    private static bool PhoneRevealEquals(
        MobilePairingPhoneReveal? existing,
        MobilePairingPhoneReveal incoming)
        => existing is not null &&
           existing.PhonePublicKey.SequenceEqual(incoming.PhonePublicKey) &&
           existing.PhoneNonce.SequenceEqual(incoming.PhoneNonce);

    /// <summary>
    /// Relay wraps carry the token hash rather than the token, alongside the wrap's context, nonce,
    /// wrapped key, signing public key and signature.
    /// </summary>
    private static MobileRelayDeviceWrapRecord ToRelayWrap(MobileDeviceVaultWrap wrap, string deviceToken)
        => new(
            wrap.Context.DeviceId,
            HashDeviceToken(deviceToken),
            wrap.Context.VaultKeyId,
            wrap.Context.RotationEpoch,
            wrap.Nonce,
            wrap.WrappedVaultKey,
            wrap.SigningPublicKey,
            wrap.Signature);
}
