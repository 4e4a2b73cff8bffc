/*
 * Device wrap record with the same fields as MobileRelayDeviceWrapReadRecord plus a
 * device_token_hash string. It binds a device to a vault key id, rotation epoch, nonce and wrapped
 * key under a signature, and its byte arrays serialize as base64 strings.
 */
using System.Text.Json.Serialization;

namespace ZenviVia.Services;

public sealed record MobileRelayDeviceWrapRecord(
    [property: JsonPropertyName("device_id")] string DeviceId,
    [property: JsonPropertyName("device_token_hash")] string DeviceTokenHash,
    [property: JsonPropertyName("vault_key_id")] string VaultKeyId,
    [property: JsonPropertyName("rotation_epoch")] long RotationEpoch,
    [property: JsonPropertyName("nonce")] byte[] Nonce,
    [property: JsonPropertyName("wrapped_vault_key")] byte[] WrappedVaultKey,
    [property: JsonPropertyName("signing_public_key")] byte[] SigningPublicKey,
    [property: JsonPropertyName("signature")] byte[] Signature
);
