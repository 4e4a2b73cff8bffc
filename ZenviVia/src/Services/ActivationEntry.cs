/*
 * Holds one activation record read from snake_case JSON, and turns its Unix-second timestamps and
 * stored OS text into display values.
 */
using System;

namespace ZenviVia.Services;

public class ActivationEntry {
    [System.Text.Json.Serialization.JsonPropertyName("id")]        public string Id                       { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("device_id")] public string DeviceId                 { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("device_name")] public string DeviceName             { get; set; } = "";
    /// <summary>
    /// Unlike the string properties above it, this has no default, so it stays null when the JSON
    /// omits "machine_os".
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("machine_os")]  public string MachineOs              { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("activated_at")] public long   ActivatedAtUnix        { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("last_seen_at")] public long   LastSeenAtUnix         { get; set; }
    /// <summary>
    /// Reads the value as seconds since 1970-01-01 UTC, so 86400 gives 1970-01-02 00:00 UTC. Values
    /// outside DateTimeOffset's range throw ArgumentOutOfRangeException.
    /// </summary>
    public DateTime ActivatedAtUtc => DateTimeOffset.FromUnixTimeSeconds(ActivatedAtUnix).UtcDateTime;
    public DateTime LastSeenAtUtc  => DateTimeOffset.FromUnixTimeSeconds(LastSeenAtUnix).UtcDateTime;
    /// <summary>
    /// Computed each time it is read and passes MachineOs on as it is, even when null.
    /// </summary>
    public string MachineOsDisplay => SystemDisplay.FriendlyStoredOsDescription(MachineOs);
}
