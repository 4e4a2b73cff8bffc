/*
 * Device wrap record holding the vault key id, a 64-bit rotation epoch, a nonce, a wrapped vault
 * key, a signing public key and a signature, but no device_token_hash. Its byte arrays travel as
 * base64 strings in JSON.
 */
using System.Text.Json.Serialization;

namespace ZenviVia.Services;

public sealed record MobileRelayDeviceWrapReadRecord(
    [property: JsonPropertyName("device_id")] string DeviceId,
    [property: JsonPropertyName("vault_key_id")] string VaultKeyId,
    [property: JsonPropertyName("rotation_epoch")] long RotationEpoch,
    [property: JsonPropertyName("nonce")] byte[] Nonce,
    [property: JsonPropertyName("wrapped_vault_key")] byte[] WrappedVaultKey,
    [property: JsonPropertyName("signing_public_key")] byte[] SigningPublicKey,
    [property: JsonPropertyName("signature")] byte[] Signature
);
