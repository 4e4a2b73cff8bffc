using System.Buffers.Binary;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using QRCoder;

namespace ZenviVia.Services;

/// <summary>Where a desktop-opened pairing ceremony stands. The order matters: later stages compare greater.</summary>
public enum MobilePairingStage
{
    AwaitingPhoneReveal,
    Revealed,
    Consuming,
    Completed,
    Paired,
    Cancelled,
    Burned,
}

public enum MobilePairingRevealCommitStatus
{
    Committed,
    AlreadyCommitted,
    Mismatch,
    Missing,
}

/// <summary>The phone's ephemeral P-256 public key and nonce, as it revealed them on the relay.</summary>
public sealed record MobilePairingPhoneReveal(byte[] PhonePublicKey, byte[] PhoneNonce);

/// <summary>The six-digit code both screens show, and the key the vault key is wrapped under for this phone.</summary>
public sealed record MobilePairingResult(string SasDecimal, byte[] DeviceWrapKey);

/// <summary>
/// The desktop side of one ceremony: an ephemeral P-256 key and nonce. Only their commitment goes
/// into the QR code; the opening is posted after the phone has revealed its own values.
/// </summary>
public sealed record MobilePairingDesktopOffer(byte[] DesktopPrivateKeyPkcs8, byte[] DesktopPublicKey, byte[] DesktopNonce)
{
    public byte[] Commitment => SHA256.HashData(MobilePairingService.BuildDesktopOpening(DesktopPublicKey, DesktopNonce));

    public MobilePairingQrPayload ToQrPayload(
        string pairingId,
        string householdId,
        string deviceId,
        string deviceToken,
        byte[] headSigningPublicKey,
        byte[] wrapSigningPublicKey,
        string vaultKeyId,
        long rotationEpoch,
        string relayOrigin)
        => new(
            1,
            MobileSyncParameters.ParamsVersion,
            pairingId,
            householdId,
            deviceId,
            deviceToken,
            MobilePairingService.CanonicalizeRelayOrigin(relayOrigin),
            headSigningPublicKey,
            wrapSigningPublicKey,
            vaultKeyId,
            rotationEpoch,
            Commitment);
}

/// <summary>What the phone scans: everything it needs to reach the relay and to check the desktop's signatures.</summary>
public sealed record MobilePairingQrPayload(
    [property: JsonPropertyName("v")] int V,
    [property: JsonPropertyName("params_version")] int ParamsVersion,
    [property: JsonPropertyName("pairing_id")] string PairingId,
    [property: JsonPropertyName("household_id")] string HouseholdId,
    [property: JsonPropertyName("device_id")] string DeviceId,
    [property: JsonPropertyName("device_token")] string DeviceToken,
    [property: JsonPropertyName("relay_origin")] string RelayOrigin,
    [property: JsonPropertyName("head_signing_public_key")] byte[] HeadSigningPublicKey,
    [property: JsonPropertyName("wrap_signing_public_key")] byte[] WrapSigningPublicKey,
    [property: JsonPropertyName("vault_key_id")] string VaultKeyId,
    [property: JsonPropertyName("rotation_epoch")] long RotationEpoch,
    [property: JsonPropertyName("desktop_commitment")] byte[] DesktopCommitment)
{
    /// <summary>Compact JSON in declaration order, so the same payload always gives the same bytes.</summary>
    public string ToCanonicalJson() => JsonSerializer.Serialize(this);
}

/// <summary>The vault-key wrap inside an exported Recovery Kit file.</summary>
public sealed record MobileRecoveryWrapExport(
    [property: JsonPropertyName("vault_key_id")] string VaultKeyId,
    [property: JsonPropertyName("rotation_epoch")] long RotationEpoch,
    [property: JsonPropertyName("salt")] string Salt,
    [property: JsonPropertyName("argon2_memory_kib")] int Argon2MemoryKiB,
    [property: JsonPropertyName("argon2_iterations")] int Argon2Iterations,
    [property: JsonPropertyName("argon2_parallelism")] int Argon2Parallelism,
    [property: JsonPropertyName("nonce")] string Nonce,
    [property: JsonPropertyName("ciphertext_tag")] string CiphertextTag);

/// <summary>
/// Commit-then-reveal pairing over P-256 ECDH. The QR carries a hash of the desktop's opening; the
/// phone reveals its key and nonce first, then the desktop posts the opening. Both sides derive the
/// same six-digit code and device wrap key from the shared secret and the full transcript.
/// </summary>
public sealed class MobilePairingService
{
    private readonly IMobileSyncRandom _random;

    public MobilePairingService(IMobileSyncRandom? random = null)
    {
        _random = random ?? new CryptographicMobileSyncRandom();
    }

    public MobilePairingDesktopOffer CreateDesktopOffer()
    {
        using var key = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var nonce = _random.GetBytes(MobileSyncParameters.PairingNonceBytes);
        if (nonce.Length != MobileSyncParameters.PairingNonceBytes)
            throw new CryptographicException("Pairing nonce RNG returned the wrong length.");
        return new MobilePairingDesktopOffer(key.ExportPkcs8PrivateKey(), MobileCryptoBytes.ExportP256PublicKey(key), nonce);
    }

    /// <summary>The bytes the QR commitment hashes and the relay carries to the phone after its reveal.</summary>
    public static byte[] BuildDesktopOpening(byte[] desktopPublicKey, byte[] desktopNonce)
    {
        ArgumentNullException.ThrowIfNull(desktopPublicKey);
        ArgumentNullException.ThrowIfNull(desktopNonce);
        return MobileCanonicalFields.Serialize(
        [
            MobileCanonicalField.Utf8("purpose", "brimemex-pairing-opening-v1"),
            MobileCanonicalField.Hex("desktopPublicKey", desktopPublicKey),
            MobileCanonicalField.Hex("desktopNonce", desktopNonce),
        ]);
    }

    public MobilePairingResult CompleteDesktopPairing(
        MobilePairingDesktopOffer offer,
        MobilePairingPhoneReveal phoneReveal,
        byte[] headSigningPublicKey,
        byte[] wrapSigningPublicKey,
        string householdId,
        string deviceId,
        string deviceToken,
        string relayBaseUrl,
        string pairingId,
        string vaultKeyId,
        long rotationEpoch)
    {
        ArgumentNullException.ThrowIfNull(offer);
        ArgumentNullException.ThrowIfNull(phoneReveal);
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceToken);
        if (phoneReveal.PhoneNonce is not { Length: MobileSyncParameters.PairingNonceBytes })
            throw new CryptographicException("The phone's pairing nonce has the wrong length.");
        if (CryptographicOperations.FixedTimeEquals(phoneReveal.PhonePublicKey ?? [], offer.DesktopPublicKey))
            throw new CryptographicException("The phone revealed the desktop's own key.");

        using var desktop = ECDiffieHellman.Create();
        desktop.ImportPkcs8PrivateKey(offer.DesktopPrivateKeyPkcs8, out _);
        using var phone = ECDiffieHellman.Create();
        // Importing the point checks that it lies on P-256.
        phone.ImportParameters(MobileCryptoBytes.P256PublicParameters(phoneReveal.PhonePublicKey!));
        var shared = desktop.DeriveRawSecretAgreement(phone.PublicKey);
        try
        {
            var transcript = MobileCanonicalFields.Serialize(
            [
                MobileCanonicalField.Utf8("purpose", MobileSyncParameters.PairingSasPurpose),
                MobileCanonicalField.Utf8("context", MobileSyncParameters.PairingProtocolContext),
                MobileCanonicalField.Utf8("pairingId", pairingId),
                MobileCanonicalField.Utf8("householdId", householdId),
                MobileCanonicalField.Utf8("deviceId", deviceId),
                MobileCanonicalField.Utf8("relayOrigin", CanonicalizeRelayOrigin(relayBaseUrl)),
                MobileCanonicalField.Utf8("vaultKeyId", vaultKeyId),
                MobileCanonicalField.Utf8("rotationEpoch", rotationEpoch.ToString(CultureInfo.InvariantCulture)),
                MobileCanonicalField.Hex("headSigningPublicKey", headSigningPublicKey),
                MobileCanonicalField.Hex("wrapSigningPublicKey", wrapSigningPublicKey),
                MobileCanonicalField.Hex("desktopPublicKey", offer.DesktopPublicKey),
                MobileCanonicalField.Hex("desktopNonce", offer.DesktopNonce),
                MobileCanonicalField.Hex("phonePublicKey", phoneReveal.PhonePublicKey!),
                MobileCanonicalField.Hex("phoneNonce", phoneReveal.PhoneNonce),
            ]);
            var sasMac = HMACSHA256.HashData(shared, transcript);
            var sas = (BinaryPrimitives.ReadUInt32BigEndian(sasMac) % 1_000_000).ToString("D6", CultureInfo.InvariantCulture);
            var wrapKey = HKDF.DeriveKey(
                HashAlgorithmName.SHA256,
                shared,
                MobileSyncParameters.Aes256KeyBytes,
                Encoding.UTF8.GetBytes(MobileSyncParameters.DeviceLinkHkdfSalt),
                MobileCryptoBytes.Concat(Encoding.UTF8.GetBytes(MobileSyncParameters.DeviceLinkHkdfInfo), SHA256.HashData(transcript)));
            return new MobilePairingResult(sas, wrapKey);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(shared);
        }
    }

    /// <summary>
    /// The one spelling of a relay origin that is pinned and compared: lower-case https scheme and
    /// host, the port only when not 443, no path, query, fragment or credentials.
    /// </summary>
    public static string CanonicalizeRelayOrigin(string relayBaseUrl)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(relayBaseUrl);
        var trimmed = relayBaseUrl.Trim();
        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri) ||
            !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
            string.IsNullOrWhiteSpace(uri.Host) ||
            !string.Equals(uri.AbsolutePath, "/", StringComparison.Ordinal) ||
            !string.IsNullOrEmpty(uri.UserInfo) || trimmed.Contains('?') || trimmed.Contains('#'))
            throw new InvalidOperationException("The mobile sync relay must be a bare HTTPS origin.");
        return uri.GetLeftPart(UriPartial.Authority).ToLowerInvariant();
    }
}

/// <summary>Draws the pairing QR code as an inline SVG the page can show without a file.</summary>
public sealed class MobilePairingQrCodeService
{
    public string CreateSvgDataUri(string payload)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(payload);
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.M);
        var svg = new SvgQRCode(data).GetGraphic(4);
        return "data:image/svg+xml;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(svg));
    }
}
