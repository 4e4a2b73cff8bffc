/*
 * Round-trips bytes through AesGcmEnvelope under a random 32-byte key. A sealed buffer is
 * recognised as an envelope, and a plain CSV body is not taken for one. Decrypting under any other
 * random key throws a CryptographicException rather than returning data.
 */
using System.Security.Cryptography;
using ZenviVia.Core;

namespace ZenviVia.Tests.Core;

public class AesGcmEnvelopeTests
{
    [Fact]
    public void SealedBytesOpenUnderTheirKey()
    {
        var key = RandomNumberGenerator.GetBytes(32);
        var plain = "Date,Amount\n2026-01-02,12.50\n"u8.ToArray();
        var sealed_ = AesGcmEnvelope.Encrypt(key, plain);
        Assert.True(AesGcmEnvelope.LooksEnveloped(sealed_));
        Assert.False(AesGcmEnvelope.BeginsWithVersionByte(plain));
        Assert.Equal(plain, AesGcmEnvelope.Decrypt(key, sealed_));
    }

    [Fact]
    public void AnotherKeyCannotOpenTheEnvelope()
    {
        var sealed_ = AesGcmEnvelope.Encrypt(RandomNumberGenerator.GetBytes(32), [1, 2, 3]);
        Assert.ThrowsAny<CryptographicException>(() => AesGcmEnvelope.Decrypt(RandomNumberGenerator.GetBytes(32), sealed_));
    }
}
