/*
 * Signs and checks device revocation receipts with a P-256 ECDSA key that the key store holds for
 * each household. Sign and Verify both hash the output of BuildSignedBytes with SHA-256, so the
 * two sides agree only while ToSignedFields keeps the same fields and order. Signatures use
 * fixed-width r||s form and must be low-S: Sign normalizes them, and Verify rejects high-S values
 * before it checks anything else. Every public entry point runs Validate first, so malformed
 * content throws instead of being signed or checked.
 */
using System.Security.Cryptography;

namespace ZenviVia.Services;

public sealed class MobileDeviceRevocationSigner(IMobileSyncKeyStore keys)
{
    private readonly IMobileSyncKeyStore _keys = keys ?? throw new ArgumentNullException(nameof(keys));

    public MobileDeviceRevocationReceipt Sign(MobileDeviceRevocationContent content)
    {
        Validate(content);
        // Signs with the household's FreshnessHeadSigning key rather than a key kept only for
        // revocations.
        var material = _keys.GetOrCreate(content.HouseholdId, MobileSyncKeyRole.FreshnessHeadSigning);
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportPkcs8PrivateKey(material.PrivateKeyPkcs8, out _);
        var publicKey = MobileCryptoBytes.ExportP256PublicKey(ecdsa);
        // Refuses to sign when the stored public half differs from the one derived from the
        // private key, so a receipt can't carry a key that fails to verify it.
        if (!publicKey.AsSpan().SequenceEqual(material.PublicKeyUncompressed))
        {
            throw new CryptographicException("Revocation signing key store returned mismatched public key material.");
        }

        // Signs the SHA-256 digest through SignHash, which matches the VerifyHash call in Verify.
        var digest = SHA256.HashData(BuildSignedBytes(content));
        var signature = MobileEcdsa.NormalizeLowS(
            ecdsa.SignHash(digest, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
        return new MobileDeviceRevocationReceipt(content, signature, publicKey);
    }

    public static byte[] BuildSignedBytes(MobileDeviceRevocationContent content)
    {
        Validate(content);
        return MobileCanonicalFields.Serialize(content.ToSignedFields());
    }

    public static bool Verify(MobileDeviceRevocationReceipt receipt)
        => Verify(receipt.Content, receipt.Signature, receipt.SigningPublicKey);

    public static bool Verify(
        MobileDeviceRevocationContent content,
        byte[] signature,
        byte[] signingPublicKey)
    {
        Validate(content);
        ArgumentNullException.ThrowIfNull(signature);
        ArgumentNullException.ThrowIfNull(signingPublicKey);
        // Rejecting high-S up front means a valid signature can't be turned into a second accepted
        // one by negating S.
        if (!MobileEcdsa.IsLowS(signature))
        {
            return false;
        }

        using var ecdsa = MobileCryptoBytes.CreateP256Verifier(signingPublicKey);
        var digest = SHA256.HashData(BuildSignedBytes(content));
        return ecdsa.VerifyHash(
            digest,
            signature,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
    }

    private static void Validate(MobileDeviceRevocationContent content)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentException.ThrowIfNullOrWhiteSpace(content.HouseholdId);
        ArgumentException.ThrowIfNullOrWhiteSpace(content.DeviceId);
        ArgumentException.ThrowIfNullOrWhiteSpace(content.DeviceTokenHash);
        // Requires exactly 64 characters, each 0-9 or a-f; an uppercase 'A' fails because IsUpper
        // is true even though it is a hex digit.
        if (content.DeviceTokenHash.Length != 64
            || content.DeviceTokenHash.Any(
                character => !char.IsAsciiHexDigit(character) || char.IsUpper(character)))
        {
            throw new ArgumentException("Device token hash must be lowercase SHA-256 hex.", nameof(content.DeviceTokenHash));
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(content.VaultKeyId);
        // Epochs start at 1, so zero or a negative value throws.
        if (content.RotationEpoch < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(content.RotationEpoch));
        }
    }
}
