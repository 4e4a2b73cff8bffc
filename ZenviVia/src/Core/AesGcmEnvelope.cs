using System.Security.Cryptography;

namespace ZenviVia.Core;

/// <summary>
/// The shared AES-GCM format for sealed data files, wrapped keys and keyring-protected blobs.
/// Layout: one version byte, a random 12-byte nonce, the ciphertext, then the 16-byte tag, so a
/// sealed blob is 29 bytes longer than its plaintext.
/// </summary>
public static class AesGcmEnvelope
{
    public const byte Version = 1;
    private const int NonceSize = 12;
    private const int TagSize = 16;
    /// <summary>Bytes added to the plaintext: version byte, nonce and tag.</summary>
    public const int Overhead = 1 + NonceSize + TagSize;

    public static byte[] Encrypt(byte[] key, byte[] plaintext) =>
        EncryptVersioned(key, Version, plaintext, null, RandomNumberGenerator.GetBytes(NonceSize));

    /// <summary>CryptographicException when the blob is not an envelope, or was sealed under
    /// another key or altered.</summary>
    public static byte[] Decrypt(byte[] key, byte[] envelope) =>
        DecryptVersioned(key, envelope, static v => v == Version, static _ => null);

    /// <summary>Seals under <paramref name="version"/> with the caller's AAD and nonce; the
    /// nonce must never repeat under one key.</summary>
    public static byte[] EncryptVersioned(byte[] key, byte version, byte[] plaintext, byte[]? aad, byte[] nonce)
    {
        if (nonce.Length != NonceSize)
            throw new ArgumentException("The nonce must be 12 bytes.", nameof(nonce));
        var sealed_ = new byte[plaintext.Length + Overhead];
        sealed_[0] = version;
        nonce.CopyTo(sealed_, 1);
        using var gcm = new AesGcm(key, TagSize);
        gcm.Encrypt(nonce, plaintext,
            sealed_.AsSpan(1 + NonceSize, plaintext.Length),
            sealed_.AsSpan(1 + NonceSize + plaintext.Length), aad);
        return sealed_;
    }

    /// <summary>Opens a blob whose version byte <paramref name="acceptVersion"/> accepts, with
    /// the AAD <paramref name="aadFor"/> gives for that version.</summary>
    public static byte[] DecryptVersioned(byte[] key, byte[] envelope, Func<byte, bool> acceptVersion, Func<byte, byte[]?> aadFor)
    {
        if (envelope.Length < Overhead)
            throw new CryptographicException("The data is too short to be an encrypted envelope.");
        var version = envelope[0];
        if (!acceptVersion(version))
            throw new CryptographicException($"Unsupported encrypted envelope version {version}.");
        var plaintext = new byte[envelope.Length - Overhead];
        using var gcm = new AesGcm(key, TagSize);
        gcm.Decrypt(envelope.AsSpan(1, NonceSize),
            envelope.AsSpan(1 + NonceSize, plaintext.Length),
            envelope.AsSpan(envelope.Length - TagSize), plaintext, aadFor(version));
        return plaintext;
    }

    /// <summary>True when the bytes start with the envelope version byte, whatever their length.</summary>
    public static bool BeginsWithVersionByte(ReadOnlySpan<byte> bytes) => bytes.Length > 0 && bytes[0] == Version;

    /// <summary>For a file's leading bytes (possibly only a header): they could begin an envelope.</summary>
    public static bool MayBeEnvelope(ReadOnlySpan<byte> bytes) => BeginsWithVersionByte(bytes);

    /// <summary>A whole blob that has the version byte and room for nonce and tag.</summary>
    public static bool LooksEnveloped(ReadOnlySpan<byte> bytes) => bytes.Length >= Overhead && bytes[0] == Version;
}
