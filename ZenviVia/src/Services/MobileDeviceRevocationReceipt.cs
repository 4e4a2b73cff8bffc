/*
 * Describes one device revocation and the receipt that proves it was signed. ToSignedFields turns
 * the content into a fixed, ordered list of named fields, with a constant purpose tag first, the
 * epoch written in invariant culture and the time as ISO UTC, so signer and verifier build the
 * same bytes.
 */
using System.Globalization;

namespace ZenviVia.Services;

public sealed record MobileDeviceRevocationContent(
    string HouseholdId,
    string DeviceId,
    string DeviceTokenHash,
    string VaultKeyId,
    long RotationEpoch,
    DateTimeOffset RevokedAtUtc)
{
    public IReadOnlyList<MobileCanonicalField> ToSignedFields()
        => [
            MobileCanonicalField.Utf8("purpose", "brimemex-device-revocation-v1"),
            MobileCanonicalField.Utf8("householdId", HouseholdId),
            MobileCanonicalField.Utf8("deviceId", DeviceId),
            MobileCanonicalField.Utf8("deviceTokenHash", DeviceTokenHash),
            MobileCanonicalField.Utf8("vaultKeyId", VaultKeyId),
            MobileCanonicalField.Utf8("rotationEpoch", RotationEpoch.ToString(CultureInfo.InvariantCulture)),
            MobileCanonicalField.Utf8("revokedAtUtc", MobileCanonicalFields.IsoUtc(RevokedAtUtc))
        ];
}

/// <summary>
/// Pairs the content with its signature and the public key that made it, so a receipt can be
/// checked on its own.
/// </summary>
public sealed record MobileDeviceRevocationReceipt(
    MobileDeviceRevocationContent Content,
    byte[] Signature,
    byte[] SigningPublicKey);
