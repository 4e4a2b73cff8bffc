/*
 * Encrypts a 32-byte vault key under a 32-byte device wrap key with AES-256-GCM, using the
 * serialized wrap context as associated data, then signs the context together with the ciphertext
 * using a per-household P-256 key taken from the key store. WrapVaultKey draws the nonce,
 * encrypts, signs, and returns the wrap record. UnwrapVaultKey and VerifySignature are static and
 * rebuild the same associated data and signed bytes from the context they are given. Decryption or
 * verification therefore succeeds only if that context matches the one used when wrapping, field
 * for field.
 */
using System.Security.Cryptography;
using System.Text;

namespace ZenviVia.Services;

/// <summary>
/// WrappedVaultKey is ciphertext followed by a 16-byte GCM tag, so a 32-byte vault key wraps to 48
/// bytes.
/// </summary>
public sealed record MobileDeviceVaultWrap(
    MobileDeviceWrapContext Context,
    byte[] Nonce,
    byte[] WrappedVaultKey,
    byte[] Signature,
    byte[] SigningPublicKey);

public sealed class DeviceWrapService
{
    private readonly IMobileSyncKeyStore _keys;
    private readonly IMobileSyncRandom _random;

    public DeviceWrapService(IMobileSyncKeyStore keys, IMobileSyncRandom? random = null)
    {
        _keys = keys ?? throw new ArgumentNullException(nameof(keys));
        // An injected source lets callers supply fixed nonces; otherwise a cryptographic generator
        // is used.
        _random = random ?? new CryptographicMobileSyncRandom();
    }

    public MobileDeviceVaultWrap WrapVaultKey(
        byte[] deviceWrapKey,
        MobileDeviceWrapContext context,
        byte[] vaultKey)
    {
        ArgumentNullException.ThrowIfNull(context);
        ValidateAesKey(deviceWrapKey, nameof(deviceWrapKey));
        ValidateAesKey(vaultKey, nameof(vaultKey));

        var nonce = _random.GetBytes(12);
        // The random source is injectable, so its length is checked here to fail with a
        // CryptographicException before anything is encrypted.
        if (nonce.Length != 12)
            throw new CryptographicException("Device wrap nonce RNG returned the wrong length.");
        var aad = BuildAad(context);
        var wrapped = EncryptCtTag(deviceWrapKey, nonce, vaultKey, aad);
        // The signature covers the wrapped bytes rather than the plaintext key, so a holder of the
        // public key can verify the wrap without the wrap key.
        var signature = SignWrappedVaultKey(context, wrapped, out var signingPublicKey);

        return new MobileDeviceVaultWrap(context, nonce, wrapped, signature, signingPublicKey);
    }

    public static byte[] UnwrapVaultKey(
        byte[] deviceWrapKey,
        MobileDeviceWrapContext context,
        byte[] nonce,
        byte[] wrappedVaultKey)
    {
        ValidateAesKey(deviceWrapKey, nameof(deviceWrapKey));
        ArgumentNullException.ThrowIfNull(context);
        // AesGcm.Decrypt throws if the tag does not match, which happens when the key, nonce,
        // ciphertext or any associated-data field differs from wrapping time.
        return DecryptCtTag(deviceWrapKey, nonce, wrappedVaultKey, BuildAad(context));
    }

    public static byte[] BuildAad(MobileDeviceWrapContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        return MobileCanonicalFields.Serialize(context.ToAadFields());
    }

    public static byte[] BuildSignedBytes(MobileDeviceWrapContext context, byte[] wrappedVaultKey)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(wrappedVaultKey);
        return MobileCanonicalFields.Serialize(context.ToSignedFields(wrappedVaultKey));
    }

    public static bool VerifySignature(
        MobileDeviceWrapContext context,
        byte[] wrappedVaultKey,
        byte[] signature,
        byte[] signingPublicKey)
    {
        ArgumentNullException.ThrowIfNull(signature);
        ArgumentNullException.ThrowIfNull(signingPublicKey);
        // High-S signatures are rejected before any curve work, so only the normalized form
        // produced by SignWrappedVaultKey is accepted.
        if (!MobileEcdsa.IsLowS(signature))
            return false;

        using var verifier = MobileCryptoBytes.CreateP256Verifier(signingPublicKey);
        // The digest is computed explicitly and checked with VerifyHash to mirror SignHash on the
        // signing side.
        var hash = SHA256.HashData(BuildSignedBytes(context, wrappedVaultKey));
        return verifier.VerifyHash(hash, signature, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
    }

    private byte[] SignWrappedVaultKey(
        MobileDeviceWrapContext context,
        byte[] wrappedVaultKey,
        out byte[] signingPublicKey)
    {
        // One signing key per household and role, obtained from the store on each call.
        var keyMaterial = _keys.GetOrCreate(context.HouseholdId, MobileSyncKeyRole.DeviceWrapSigning);
        using var signer = ECDsa.Create();
        signer.ImportPkcs8PrivateKey(keyMaterial.PrivateKeyPkcs8, out _);
        signingPublicKey = MobileCryptoBytes.ExportP256PublicKey(signer);
        // The public key derived from the stored private key must equal the stored public key byte
        // for byte; on a mismatch nothing is signed.
        if (!signingPublicKey.AsSpan().SequenceEqual(keyMaterial.PublicKeyUncompressed))
        {
            throw new CryptographicException(
                "Device wrap signing key store returned mismatched public key material.");
        }

        var hash = SHA256.HashData(BuildSignedBytes(context, wrappedVaultKey));
        var raw = signer.SignHash(hash, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        // Normalizing to low-S keeps the signature acceptable to the IsLowS check in
        // VerifySignature.
        return MobileEcdsa.NormalizeLowS(raw);
    }

    internal static byte[] EncryptCtTag(byte[] key, byte[] nonce, byte[] plaintext, byte[] aad)
    {
        ValidateAesKey(key, nameof(key));
        if (nonce is not { Length: 12 })
            throw new ArgumentException("nonce must be 12 bytes.", nameof(nonce));
        ArgumentNullException.ThrowIfNull(plaintext);
        ArgumentNullException.ThrowIfNull(aad);

        var ciphertext = new byte[plaintext.Length];
        var tag = new byte[16];
        using (var aesGcm = new AesGcm(key, tagSizeInBytes: 16))
            aesGcm.Encrypt(nonce, plaintext, ciphertext, tag, aad);
        // Output layout is ciphertext then tag; DecryptCtTag splits at length minus 16.
        return MobileCryptoBytes.Concat(ciphertext, tag);
    }

    internal static byte[] DecryptCtTag(byte[] key, byte[] nonce, byte[] ctTag, byte[] aad)
    {
        ValidateAesKey(key, nameof(key));
        if (nonce is not { Length: 12 })
            throw new ArgumentException("nonce must be 12 bytes.", nameof(nonce));
        ArgumentNullException.ThrowIfNull(ctTag);
        ArgumentNullException.ThrowIfNull(aad);
        if (ctTag.Length < 16)
            throw new CryptographicException("ciphertext+tag is too short.");

        // Mirrors EncryptCtTag's layout; an input of exactly 16 bytes yields an empty plaintext.
        var ciphertextLength = ctTag.Length - 16;
        var ciphertext = ctTag[..ciphertextLength];
        var tag = ctTag[ciphertextLength..];
        var plaintext = new byte[ciphertextLength];
        using var aesGcm = new AesGcm(key, tagSizeInBytes: 16);
        aesGcm.Decrypt(nonce, ciphertext, tag, plaintext, aad);
        return plaintext;
    }

    private static void ValidateAesKey(byte[] key, string name)
    {
        // The pattern also rejects null, so callers get an ArgumentException rather than a
        // NullReferenceException.
        if (key is not { Length: 32 })
            throw new ArgumentException("AES-256 key must be 32 bytes.", name);
    }
}
