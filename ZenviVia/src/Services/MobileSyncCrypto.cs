using System.Numerics;
using System.Security.Cryptography;

namespace ZenviVia.Services;

/// <summary>Source of the random bytes mobile sync draws keys, nonces and identifiers from.</summary>
public interface IMobileSyncRandom
{
    byte[] GetBytes(int count);
}

/// <summary>The operating system's cryptographic generator.</summary>
public sealed class CryptographicMobileSyncRandom : IMobileSyncRandom
{
    public byte[] GetBytes(int count) => RandomNumberGenerator.GetBytes(count);
}

/// <summary>The two P-256 signing roles each household holds, one key per role.</summary>
public enum MobileSyncKeyRole
{
    FreshnessHeadSigning,
    DeviceWrapSigning,
}

/// <summary>One role's P-256 key: PKCS#8 private key and the 65-byte uncompressed public point.</summary>
public sealed record MobileP256KeyMaterial(
    MobileSyncKeyRole Role,
    byte[] PrivateKeyPkcs8,
    byte[] PublicKeyUncompressed);

/// <summary>Holds the household signing keys (ProtectedMobileSyncKeyStore).</summary>
public interface IMobileSyncKeyStore
{
    MobileP256KeyMaterial GetOrCreate(string householdId, MobileSyncKeyRole role);
}

/// <summary>The per-household high-water generation of signed freshness heads.</summary>
public interface IMobileHeadGenerationStore
{
    long NextGeneration(string householdId);
    void Observe(string householdId, long generation);
}

/// <summary>
/// A mobile trust file written in an older schema. It is never read or rewritten; the local mobile
/// link has to be reset and every phone paired again.
/// </summary>
public sealed class MobileSyncLegacyTrustStateException(string fileName) : Exception(
    $"The mobile sync file {fileName} was written by an older version and can't be used. " +
    "Reset the local mobile link, then pair each phone again.")
{
    public string FileName { get; } = fileName;
}

public static class MobileCryptoBytes
{
    public static string Hex(byte[] value) => Convert.ToHexStringLower(value);

    public static string Base64Url(byte[] value)
        => Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static byte[] Concat(params byte[][] parts)
    {
        var result = new byte[parts.Sum(part => part.Length)];
        var offset = 0;
        foreach (var part in parts)
        {
            part.CopyTo(result, offset);
            offset += part.Length;
        }
        return result;
    }

    /// <summary>The 65-byte uncompressed point 0x04 || X || Y of a P-256 key.</summary>
    public static byte[] ExportP256PublicKey(ECAlgorithm key)
    {
        ArgumentNullException.ThrowIfNull(key);
        var parameters = key.ExportParameters(includePrivateParameters: false);
        if (parameters.Q.X is not { Length: 32 } x || parameters.Q.Y is not { Length: 32 } y)
            throw new CryptographicException("Mobile sync keys must be P-256.");
        return Concat([MobileSyncParameters.P256UncompressedPublicKeyPrefix], x, y);
    }

    public static ECParameters P256PublicParameters(byte[] publicKey)
    {
        if (publicKey is not { Length: MobileSyncParameters.P256UncompressedPublicKeyBytes } ||
            publicKey[0] != MobileSyncParameters.P256UncompressedPublicKeyPrefix)
            throw new CryptographicException("A P-256 public key must be 65 uncompressed bytes.");
        return new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint { X = publicKey[1..33], Y = publicKey[33..65] },
        };
    }

    /// <summary>Imports an uncompressed P-256 point; an off-curve point throws.</summary>
    public static ECDsa CreateP256Verifier(byte[] publicKey)
    {
        var parameters = P256PublicParameters(publicKey);
        var verifier = ECDsa.Create();
        try
        {
            verifier.ImportParameters(parameters);
            return verifier;
        }
        catch
        {
            verifier.Dispose();
            throw;
        }
    }
}

/// <summary>P-256 ECDSA signatures in the 64-byte r || s form, held to low S.</summary>
public static class MobileEcdsa
{
    private static readonly BigInteger Order = BigInteger.Parse(
        "0FFFFFFFF00000000FFFFFFFFFFFFFFFFBCE6FAADA7179E84F3B9CAC2FC632551",
        System.Globalization.NumberStyles.HexNumber);
    private static readonly BigInteger HalfOrder = Order >> 1;

    public static bool IsLowS(byte[] signature)
    {
        if (signature is not { Length: 64 }) return false;
        var s = new BigInteger(signature.AsSpan(32, 32), isUnsigned: true, isBigEndian: true);
        return !s.IsZero && s <= HalfOrder;
    }

    public static byte[] NormalizeLowS(byte[] signature)
    {
        if (signature is not { Length: 64 })
            throw new CryptographicException("A P-256 signature must be 64 bytes.");
        var s = new BigInteger(signature.AsSpan(32, 32), isUnsigned: true, isBigEndian: true);
        if (s <= HalfOrder) return signature;
        var normalized = (byte[])signature.Clone();
        var low = (Order - s).ToByteArray(isUnsigned: true, isBigEndian: true);
        Array.Clear(normalized, 32, 32);
        low.CopyTo(normalized, 64 - low.Length);
        return normalized;
    }
}

public static class MobileSyncActivationAuthority
{
    /// <summary>Same licence key and household: a mobile result built under one still belongs to the other.</summary>
    public static bool SameAuthority(this MobileSyncActivationSnapshot expected, MobileSyncActivationSnapshot current)
        => string.Equals(expected.LicenseKey, current.LicenseKey, StringComparison.Ordinal) &&
           string.Equals(expected.HouseholdId, current.HouseholdId, StringComparison.Ordinal);
}
