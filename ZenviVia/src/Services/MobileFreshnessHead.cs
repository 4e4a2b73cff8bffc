/*
 * Defines a freshness head: its signed content and the record pairing that content with a
 * signature and public key. ToSignedFields fixes the field order, leads with a purpose label, and
 * formats the generation with invariant culture and the timestamp through IsoUtc, so the
 * serialized bytes match across machines.
 */
using System.Globalization;

namespace ZenviVia.Services;

public sealed record MobileFreshnessHeadContent(
    string HouseholdId,
    string SnapshotId,
    long Generation,
    string VaultKeyId,
    DateTimeOffset SignedAtUtc)
{
    public IReadOnlyList<MobileCanonicalField> ToSignedFields() =>
    [
        MobileCanonicalField.Utf8("purpose", "brimemex-head-v1"),
        MobileCanonicalField.Utf8("householdId", HouseholdId),
        MobileCanonicalField.Utf8("snapshotId", SnapshotId),
        MobileCanonicalField.Utf8("generation", Generation.ToString(CultureInfo.InvariantCulture)),
        MobileCanonicalField.Utf8("vaultKeyId", VaultKeyId),
        MobileCanonicalField.Utf8("signedAtUtc", MobileCanonicalFields.IsoUtc(SignedAtUtc))
    ];
}

public sealed record MobileFreshnessHead(
    MobileFreshnessHeadContent Content,
    byte[] Signature,
    byte[] SigningPublicKey);
