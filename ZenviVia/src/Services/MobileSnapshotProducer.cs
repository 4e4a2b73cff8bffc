/*
 * ProduceAndUploadAsync runs one push while holding the mutation gate. It checks the feature gate,
 * the activation, any pending revocation, whether a usable phone is paired, and the pinned relay
 * origin. It then serializes the desktop's mobile snapshot, seals it with Seal and uploads it.
 * Next it signs a freshness head with SignHead and uploads that. The push is recorded in the
 * status tracker only if the activation is unchanged. The head upload begins only after the
 * snapshot upload call has returned. Any failure other than cancellation becomes a not-pushed
 * outcome, and the gate is released after the try is entered.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;

namespace ZenviVia.Services;

/// <summary>What a push did, in words for the page.</summary>
public sealed record MobileSnapshotPushOutcome(bool Pushed, string Message, MobileSnapshotPushStatus? Status);

/// <summary>
/// Builds the phone's snapshot from the desktop's own reading, seals it under the household's
/// mobile vault key, uploads it to the relay and then signs and uploads the freshness head that
/// names it. The phone trusts a snapshot only through a head signed by the household's key.
/// </summary>
public sealed class MobileSnapshotProducer
{
    /// <summary>
    /// Web defaults write the snapshot's own properties in camelCase, matching the envelope's type
    /// and schemaVersion names.
    /// </summary>
    private static readonly JsonSerializerOptions PayloadJson = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Feature switch and configured relay URL; separate from _mutationGate, which serializes the
    /// push itself.
    /// </summary>
    private readonly MobileSyncFeatureGate _gate;
    private readonly IMobileSyncActivationContext _activation;
    private readonly MobileSyncMutationGate _mutationGate;
    private readonly MobileVaultKeyService _vaultKeys;
    private readonly IMobileSyncKeyStore _keys;
    private readonly IMobileHeadGenerationStore _generations;
    private readonly MobilePairedDeviceRegistry _registry;
    private readonly MobileRelayOriginAuthorityStore _relayOrigins;
    private readonly MobileRevocationCommitJournal _revocationCommits;
    private readonly MobileSnapshotStatusTracker _statuses;
    private readonly RelayClient _relay;
    private readonly DataService _data;
    /// <summary>
    /// Supplies snapshot ids and GCM nonces; defaults to CryptographicMobileSyncRandom.
    /// </summary>
    private readonly IMobileSyncRandom _random;

    public MobileSnapshotProducer(
        MobileSyncFeatureGate gate,
        IMobileSyncActivationContext activation,
        MobileSyncMutationGate mutationGate,
        MobileVaultKeyService vaultKeys,
        IMobileSyncKeyStore keys,
        IMobileHeadGenerationStore generations,
        MobilePairedDeviceRegistry registry,
        MobileRelayOriginAuthorityStore relayOrigins,
        MobileRevocationCommitJournal revocationCommits,
        MobileSnapshotStatusTracker statuses,
        RelayClient relay,
        DataService data,
        IMobileSyncRandom? random = null)
    {
        _gate = gate;
        _activation = activation;
        _mutationGate = mutationGate;
        _vaultKeys = vaultKeys;
        _keys = keys;
        _generations = generations;
        _registry = registry;
        _relayOrigins = relayOrigins;
        _revocationCommits = revocationCommits;
        _statuses = statuses;
        _relay = relay;
        _data = data;
        _random = random ?? new CryptographicMobileSyncRandom();
    }

    /// <summary>The current household's last push, or null before any push or activation.</summary>
    public MobileSnapshotPushStatus? LastStatus
    {
        get
        {
            // The getter does not hold the mutation gate, so it captures with
            // mutationGateAlreadyHeld false; it yields null when no household is activated.
            var householdId = _activation.CaptureMobileSyncActivation(mutationGateAlreadyHeld: false).HouseholdId;
            return string.IsNullOrWhiteSpace(householdId) ? null : _statuses.Status(householdId);
        }
    }

    /// <summary>Never throws for an ordinary refusal or relay failure; the outcome says what happened.</summary>
    public async Task<MobileSnapshotPushOutcome> ProduceAndUploadAsync(CancellationToken ct = default)
    {
        // Checked before waiting on the gate, so a disabled feature answers at once.
        if (!_gate.Enabled) return new(false, "Mobile sync is not enabled.", null);
        // The wait sits outside the try, so a cancellation while waiting never reaches the Release
        // in finally for a gate this call does not hold.
        await _mutationGate.WaitAsync(ct);
        try
        {
            var activation = _activation.CaptureMobileSyncActivation(mutationGateAlreadyHeld: true);
            if (string.IsNullOrWhiteSpace(activation.LicenseKey) || string.IsNullOrWhiteSpace(activation.HouseholdId))
                return new(false, "Activate BrimeMex before pushing a snapshot to your phones.", null);
            var householdId = activation.HouseholdId;
            // A revocation in flight is rotating keys and wraps; pushing under the current vault
            // key meanwhile is refused.
            if (_revocationCommits.Load(householdId) is not null)
                return new(false, "Finish the pending phone revocation before pushing a snapshot.", _statuses.Status(householdId));
            var devices = _registry.ForHousehold(householdId);
            // At least one phone must be neither revoked nor awaiting relay activation. The full
            // list, revoked phones included, still goes to RequireExact, so any phone on another
            // origin blocks the push.
            if (!devices.Any(device => !device.IsRevoked && !device.RelayActivationPending))
                return new(false, "Link a phone before pushing a snapshot.", _statuses.Status(householdId));
            // With establishment disallowed, a household with no pinned origin throws here, and
            // the catch reports it as not pushed.
            _relayOrigins.RequireExact(householdId, _gate.RelayBaseUrl, devices, allowFirstPairingEstablishment: false);

            var vaultKey = _vaultKeys.GetOrCreateCurrent(householdId);
            var payload = JsonSerializer.SerializeToUtf8Bytes(new
            {
                type = MobileSyncParameters.MobileSnapshotPayloadType,
                schemaVersion = MobileSyncParameters.MobileSnapshotPayloadSchemaVersion,
                snapshot = _data.GetMobileSnapshot(),
            }, PayloadJson);
            var generation = _generations.NextGeneration(householdId);
            var snapshotId = "snap_" + MobileCryptoBytes.Base64Url(_random.GetBytes(16));
            var blob = Seal(householdId, snapshotId, generation, vaultKey, payload);
            await _relay.UploadSnapshotAsync(activation.LicenseKey, householdId, new MobileRelaySnapshotUpload(snapshotId, generation, blob), ct);

            // Drops the sub-second part so the time signed, uploaded and recorded is one
            // whole-second value, e.g. 12:00:00.750 becomes 12:00:00.
            var signedAtUtc = DateTimeOffset.FromUnixTimeSeconds(DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            var head = SignHead(new MobileFreshnessHeadContent(householdId, snapshotId, generation, vaultKey.VaultKeyId, signedAtUtc));
            await _relay.UploadHeadAsync(activation.LicenseKey, householdId, new MobileRelayHeadRecord(
                householdId, snapshotId, generation, vaultKey.VaultKeyId, signedAtUtc, head.SigningPublicKey, head.Signature), ct);
            // Both uploads have already happened by this point. If the activation changed during
            // the awaits, only the local status record is skipped.
            if (!activation.SameAuthority(_activation.CaptureMobileSyncActivation(mutationGateAlreadyHeld: true)))
                return new(false, "Activation changed while the snapshot was pushing. Push again for the current household.", null);

            // RecordPushed clears any PushRequired flag that RequirePush set.
            _statuses.RecordPushed(householdId, snapshotId, generation, vaultKey, signedAtUtc);
            return new(true, $"Snapshot pushed (generation {generation.ToString(CultureInfo.InvariantCulture)}).", _statuses.Status(householdId));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new(false, "The snapshot was not pushed: " + ex.Message, null);
        }
        finally
        {
            _mutationGate.Release();
        }
    }

    /// <summary>
    /// Envelope version byte, 12-byte nonce, then AES-256-GCM ciphertext and tag. The household,
    /// snapshot, generation and vault key are authenticated, so a blob can't be replayed as another.
    /// </summary>
    private byte[] Seal(string householdId, string snapshotId, long generation, MobileVaultKeyRecord vaultKey, byte[] payload)
    {
        // The length check guards an injected random source; a short nonce would otherwise reach
        // AES-GCM.
        var nonce = _random.GetBytes(MobileSyncParameters.GcmNonceBytes);
        if (nonce.Length != MobileSyncParameters.GcmNonceBytes)
            throw new CryptographicException("Snapshot nonce RNG returned the wrong length.");
        // The phone must rebuild these exact fields in this order to open the blob. Renaming,
        // reordering or reformatting any of them, such as the generation's invariant digits, makes
        // every sealed snapshot fail authentication.
        var aad = MobileCanonicalFields.Serialize(
        [
            MobileCanonicalField.Utf8("householdId", householdId),
            MobileCanonicalField.Utf8("recordType", MobileSyncParameters.MobileSnapshotPayloadType),
            MobileCanonicalField.Utf8("paramsVersion", MobileSyncParameters.ParamsVersion.ToString(CultureInfo.InvariantCulture)),
            MobileCanonicalField.Utf8("snapshotId", snapshotId),
            MobileCanonicalField.Utf8("generation", generation.ToString(CultureInfo.InvariantCulture)),
            MobileCanonicalField.Utf8("vaultKeyId", vaultKey.VaultKeyId),
            MobileCanonicalField.Utf8("rotationEpoch", vaultKey.RotationEpoch.ToString(CultureInfo.InvariantCulture)),
        ]);
        var sealedPayload = DeviceWrapService.EncryptCtTag(vaultKey.VaultKey, nonce, payload, aad);
        // The version byte goes first so the reader can pick the layout before it splits off the
        // nonce.
        return MobileCryptoBytes.Concat([MobileSyncParameters.MobileSnapshotEnvelopeVersion], nonce, sealedPayload);
    }

    private MobileFreshnessHead SignHead(MobileFreshnessHeadContent content)
    {
        // One freshness-head signing key per household, fetched or created by the key store.
        var material = _keys.GetOrCreate(content.HouseholdId, MobileSyncKeyRole.FreshnessHeadSigning);
        using var signer = ECDsa.Create();
        signer.ImportPkcs8PrivateKey(material.PrivateKeyPkcs8, out _);
        var publicKey = MobileCryptoBytes.ExportP256PublicKey(signer);
        // The public key derived from the stored private key must equal the stored public key.
        // This stops a head being uploaded with a key that does not verify its own signature.
        if (!publicKey.AsSpan().SequenceEqual(material.PublicKeyUncompressed))
            throw new CryptographicException("Freshness head signing key store returned mismatched public key material.");
        // The signature covers the SHA-256 of the canonical field bytes, and SignHash signs that
        // digest as given.
        var digest = SHA256.HashData(MobileCanonicalFields.Serialize(content.ToSignedFields()));
        // IEEE P1363 yields fixed-width r then s, 64 bytes for a P-256 key, before NormalizeLowS
        // is applied.
        var signature = MobileEcdsa.NormalizeLowS(signer.SignHash(digest, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
        return new MobileFreshnessHead(content, signature, publicKey);
    }
}
