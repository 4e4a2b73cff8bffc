/*
 * Request body that pairs a device_id string with a device_token_hash string.
 */
using System.Text.Json.Serialization;

namespace ZenviVia.Services;

public sealed record MobileRelayDeviceActivationRequest(
    [property: JsonPropertyName("device_id")] string DeviceId,
    [property: JsonPropertyName("device_token_hash")] string DeviceTokenHash
);
