/*
 * Signed revocation record tying a household and device to a token hash, vault key id and rotation
 * epoch, with the signer's public key and signature.
 */
using System.Text.Json.Serialization;

namespace ZenviVia.Services;

/// <summary>
/// Only RevokedAtUtc uses the canonical converter, so it accepts whole-second Z strings alone,
/// while the byte arrays serialize as base64 strings.
/// </summary>
public sealed record MobileRelayDeviceRevocationRecord(
    [property: JsonPropertyName("household_id")] string HouseholdId,
    [property: JsonPropertyName("device_id")] string DeviceId,
    [property: JsonPropertyName("device_token_hash")] string DeviceTokenHash,
    [property: JsonPropertyName("vault_key_id")] string VaultKeyId,
    [property: JsonPropertyName("rotation_epoch")] long RotationEpoch,
    [property: JsonPropertyName("revoked_at_utc")]
    [property: JsonConverter(typeof(MobileCanonicalUtcDateTimeOffsetJsonConverter))] DateTimeOffset RevokedAtUtc,
    [property: JsonPropertyName("signing_public_key")] byte[] SigningPublicKey,
    [property: JsonPropertyName("signature")] byte[] Signature
);
