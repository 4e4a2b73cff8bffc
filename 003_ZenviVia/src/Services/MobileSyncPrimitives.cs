using System.Numerics;
using System.Security.Cryptography;

namespace ZenviVia.Services;

/// <summary>The randomness mobile sync draws keys, nonces and identifiers from (a seam for tests).</summary>
public interface IMobileSyncRandom
{
    byte[] GetBytes(int count);
}

/// <summary>The operating system's cryptographic random number generator.</summary>
public sealed class CryptographicMobileSyncRandom : IMobileSyncRandom
{
    public byte[] GetBytes(int count) => RandomNumberGenerator.GetBytes(count);
}

/// <summary>What a household's P-256 key signs: device wraps or freshness heads, never both.</summary>
public enum MobileSyncKeyRole
{
    DeviceWrapSigning,
    FreshnessHeadSigning,
}

/// <summary>One P-256 key: its role, its PKCS#8 private key and its uncompressed public point (65 bytes).</summary>
public sealed record MobileP256KeyMaterial(MobileSyncKeyRole Role, byte[] PrivateKeyPkcs8, byte[] PublicKeyUncompressed);

/// <summary>Holds exactly one signing key per role for each household.</summary>
public interface IMobileSyncKeyStore
{
    MobileP256KeyMaterial GetOrCreate(string householdId, MobileSyncKeyRole role);
}

/// <summary>Hands out snapshot generations that only ever increase for a household.</summary>
public interface IMobileHeadGenerationStore
{
    long NextGeneration(string householdId);
    void Observe(string householdId, long generation);
}

/// <summary>A mobile-sync trust file written by an older format: it is not read, and pairing must be reset.</summary>
public sealed class MobileSyncLegacyTrustStateException : CryptographicException
{
    public MobileSyncLegacyTrustStateException(string fileName)
        : base("The mobile sync file " + fileName + " was written by an older version of BrimeMex. Reset mobile sync on this computer and pair your phone again.")
        => FileName = fileName;

    public string FileName { get; }
}

/// <summary>Byte helpers shared by the mobile-sync records.</summary>
public static class MobileCryptoBytes
{
    public static string Hex(byte[] bytes) => Convert.ToHexString(bytes).ToLowerInvariant();

    /// <summary>Base64url without padding.</summary>
    public static string Base64Url(byte[] bytes) => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static byte[] Concat(params byte[][] parts)
    {
        var result = new byte[parts.Sum(p => p.Length)];
        var offset = 0;
        foreach (var part in parts)
        {
            Buffer.BlockCopy(part, 0, result, offset, part.Length);
            offset += part.Length;
        }
        return result;
    }

    /// <summary>The P-256 public point as 0x04 || X || Y (65 bytes).</summary>
    public static byte[] ExportP256PublicKey(ECDsa key)
    {
        var q = key.ExportParameters(false).Q;
        if (q.X is not { Length: 32 } || q.Y is not { Length: 32 })
            throw new CryptographicException("Mobile sync keys must be P-256.");
        return Concat([0x04], q.X, q.Y);
    }

    /// <summary>A verifier over an uncompressed P-256 public point.</summary>
    public static ECDsa CreateP256Verifier(byte[] publicKeyUncompressed)
    {
        if (publicKeyUncompressed is not { Length: 65 } || publicKeyUncompressed[0] != 0x04)
            throw new CryptographicException("A mobile sync public key must be an uncompressed P-256 point.");
        return ECDsa.Create(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint { X = publicKeyUncompressed[1..33], Y = publicKeyUncompressed[33..65] },
        });
    }
}

/// <summary>
/// Low-S ECDSA over P-256: of the two valid S values, only the one at most n/2 is accepted, so each
/// signature has a single encoding (IEEE P1363, r || s, 64 bytes).
/// </summary>
public static class MobileEcdsa
{
    private static readonly BigInteger Order = BigInteger.Parse("0FFFFFFFF00000000FFFFFFFFFFFFFFFFBCE6FAADA7179E84F3B9CAC2FC632551", System.Globalization.NumberStyles.HexNumber);
    private static readonly BigInteger HalfOrder = Order / 2;

    public static bool IsLowS(byte[] signature)
    {
        if (signature is not { Length: 64 }) return false;
        var s = new BigInteger(signature.AsSpan(32, 32), isUnsigned: true, isBigEndian: true);
        return s > 0 && s <= HalfOrder;
    }

    public static byte[] NormalizeLowS(byte[] signature)
    {
        if (signature is not { Length: 64 }) throw new CryptographicException("A P-256 signature is 64 bytes.");
        var s = new BigInteger(signature.AsSpan(32, 32), isUnsigned: true, isBigEndian: true);
        if (s <= HalfOrder) return signature;
        var low = (Order - s).ToByteArray(isUnsigned: true, isBigEndian: true);
        var result = (byte[])signature.Clone();
        Array.Clear(result, 32, 32);
        Buffer.BlockCopy(low, 0, result, 64 - low.Length, low.Length);
        return result;
    }
}
