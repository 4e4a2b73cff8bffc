/*
 * Describes a recovery wrap: its household and vault-key context, Argon2 cost settings, salt,
 * nonce and ciphertext with tag. The context becomes canonical associated-data fields that tie a
 * wrap to its household, vault key id, rotation epoch and a fixed params version.
 */
using System.Collections.Generic;
using System.Globalization;
using ZenviVia.Core;

namespace ZenviVia.Services;

public sealed record MobileRecoveryWrapContext(
    string HouseholdId,
    string VaultKeyId,
    long RotationEpoch)
{
    /// <summary>
    /// Invariant culture keeps the version and epoch text identical on every locale.
    /// </summary>
    public IReadOnlyList<MobileCanonicalField> ToAadFields() =>
    [
        MobileCanonicalField.Utf8("householdId", HouseholdId),
        MobileCanonicalField.Utf8("recordType", "recoveryWrap"),
        MobileCanonicalField.Utf8("paramsVersion", 3.ToString(CultureInfo.InvariantCulture)),
        MobileCanonicalField.Utf8("vaultKeyId", VaultKeyId),
        MobileCanonicalField.Utf8("rotationEpoch", RotationEpoch.ToString(CultureInfo.InvariantCulture))
    ];
}

public sealed record MobileRecoveryWrap(
    MobileRecoveryWrapContext Context,
    byte[] Salt,
    MobileRecoveryArgon2Parameters Argon2,
    byte[] Nonce,
    byte[] CiphertextTag);

public sealed record MobileRecoveryArgon2Parameters(
    int MemoryKiB,
    int Iterations,
    int Parallelism,
    int DerivedKeyBytes)
{
    /// <summary>
    /// 262,144 KiB of memory, 3 iterations, parallelism 2 and a 32-byte derived key.
    /// </summary>
    public static MobileRecoveryArgon2Parameters Current { get; } =
        new(262_144, 3, 2, 32);
}
