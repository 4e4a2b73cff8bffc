/*
 * Builds the two canonical field lists for one device's wrapped vault key: the associated-data
 * fields for the wrap, and the fields signed over the wrapped key bytes.
 */
using System.Globalization;

namespace ZenviVia.Services;

public sealed record MobileDeviceWrapContext(
    string HouseholdId,
    string DeviceId,
    string VaultKeyId,
    long RotationEpoch)
{
    /// <summary>
    /// Includes the record type and a fixed parameter version of 3, so changing either changes the
    /// field list and any value bound to it.
    /// </summary>
    public IReadOnlyList<MobileCanonicalField> ToAadFields()
        => [
            MobileCanonicalField.Utf8("householdId", HouseholdId),
            MobileCanonicalField.Utf8("recordType", "deviceVaultWrap"),
            MobileCanonicalField.Utf8("paramsVersion", 3.ToString(CultureInfo.InvariantCulture)),
            MobileCanonicalField.Utf8("deviceId", DeviceId),
            MobileCanonicalField.Utf8("vaultKeyId", VaultKeyId),
            MobileCanonicalField.Utf8("rotationEpoch", RotationEpoch.ToString(CultureInfo.InvariantCulture))
        ];

    /// <summary>
    /// Adds a purpose tag and the wrapped key as hex, so the signature covers the wrapped bytes
    /// themselves and not just the context.
    /// </summary>
    public IReadOnlyList<MobileCanonicalField> ToSignedFields(byte[] wrappedVaultKey)
        => [
            MobileCanonicalField.Utf8("purpose", "brimemex-wrap-v1"),
            MobileCanonicalField.Utf8("householdId", HouseholdId),
            MobileCanonicalField.Utf8("deviceId", DeviceId),
            MobileCanonicalField.Utf8("vaultKeyId", VaultKeyId),
            MobileCanonicalField.Utf8("rotationEpoch", RotationEpoch.ToString(CultureInfo.InvariantCulture)),
            MobileCanonicalField.Hex("wrappedVaultKey", wrappedVaultKey)
        ];
}
