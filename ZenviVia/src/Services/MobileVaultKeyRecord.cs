/*
 * Plain records pairing a vault key with its id and rotation epoch.
 */
namespace ZenviVia.Services;

public sealed record MobileVaultKeyRecord(
    string VaultKeyId,
    long RotationEpoch,
    byte[] VaultKey);

public sealed record MobileVaultKeyRotation(
    MobileVaultKeyRecord Previous,
    MobileVaultKeyRecord Current);
