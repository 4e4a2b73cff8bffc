/*
 * Request body holding a single device_id string under its snake_case JSON name.
 */
using System.Text.Json.Serialization;

namespace ZenviVia.Services;

public sealed record MobileRelayDeviceRegistrationRequest(
    [property: JsonPropertyName("device_id")] string DeviceId
);
