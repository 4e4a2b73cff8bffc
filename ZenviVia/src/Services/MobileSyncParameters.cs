/*
 * Defines compile-time constants for mobile sync: AES-256-GCM key, nonce and tag sizes, pairing
 * and P-256 key sizes, envelope and payload versions, purpose and HKDF label strings, and Argon2
 * settings. Being const, each value is copied into every assembly that reads it when that assembly
 * is built, so a change only reaches code rebuilt against it.
 */
namespace ZenviVia.Services;

public static class MobileSyncParameters
{
    public const int ParamsVersion = 3;
    public const int Aes256KeyBytes = 32;
    public const int GcmNonceBytes = 12;
    public const int GcmTagBytes = 16;
    public const int PairingSecretBytes = 32;
    public const int PairingNonceBytes = 16;
    /// <summary>
    /// 65 bytes is the uncompressed SEC1 encoding of a P-256 point: the 0x04 prefix below, then a
    /// 32-byte X and a 32-byte Y coordinate.
    /// </summary>
    public const int P256UncompressedPublicKeyBytes = 65;
    public const byte P256UncompressedPublicKeyPrefix = 4;
    public const byte MobileSnapshotEnvelopeVersion = 2;
    /// <summary>
    /// Separate constants for the written and the accepted envelope version let the two differ,
    /// though both are 2 here.
    /// </summary>
    public const byte AcceptedMobileSnapshotEnvelopeVersion = 2;
    public const int MobileSnapshotPayloadSchemaVersion = 1;
    public const string MobileSnapshotPayloadType = "mobileSnapshot";
    public const string FreshnessHeadPurpose = "brimemex-head-v1";
    public const string DeviceRevocationPurpose = "brimemex-device-revocation-v1";
    public const string DeviceWrapPurpose = "brimemex-wrap-v1";
    public const string DeviceLinkHkdfSalt = "brimemex-mobile-devicelink-v1";
    public const string DeviceLinkHkdfInfo = "vault-wrap-key";
    public const string PairingSasPurpose = "brimemex-pairing-sas-v2";
    public const string PairingProtocolContext = "{\"suite\":\"p256-ecdh-hkdf-sha256\",\"encoding\":\"length-prefixed-v1\",\"mode\":\"phase4-readonly\",\"transcript\":\"pairing-sas-v2\"}";
    public const string RecoveryWrapRecordType = "recoveryWrap";
    public const string DeviceVaultWrapRecordType = "deviceVaultWrap";
    public const string RecoveryWrapHkdfInfo = "brimemex-recovery-wrap-v1";
    public const int RecoveryWrapSaltBytes = 16;
    /// <summary>
    /// 262144 KiB is 256 MiB of Argon2 memory; the 32-byte derived length equals Aes256KeyBytes.
    /// </summary>
    public const int Argon2MemoryKiB = 262144;
    public const int Argon2Iterations = 3;
    public const int Argon2Parallelism = 2;
    public const int Argon2DerivedKeyBytes = 32;
}
