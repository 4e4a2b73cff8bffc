/*
 * Defines the JSON shapes for snapshots and head records exchanged with the sync relay. Each wire
 * name is fixed by an attribute, so renaming a C# member leaves the payload unchanged, and byte
 * arrays travel as base64 strings under System.Text.Json defaults.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZenviVia.Services;

public sealed record MobileRelaySnapshotUpload(
    [property: JsonPropertyName("snapshot_id")] string SnapshotId,
    [property: JsonPropertyName("generation")] long Generation,
    [property: JsonPropertyName("blob")] byte[] Blob);

/// <summary>
/// CreatedAtUtc is nullable, so a download that lacks created_at_utc still deserializes.
/// </summary>
public sealed record MobileRelaySnapshotDownload(
    [property: JsonPropertyName("snapshot_id")] string SnapshotId,
    [property: JsonPropertyName("generation")] long Generation,
    [property: JsonPropertyName("blob")] byte[] Blob,
    [property: JsonPropertyName("created_at_utc")] DateTimeOffset? CreatedAtUtc);

/// <summary>
/// SignedAtUtc is written through its own converter rather than the default DateTimeOffset format;
/// changing that attribute changes the serialized timestamp text.
/// </summary>
public sealed record MobileRelayHeadRecord(
    [property: JsonPropertyName("household_id")] string HouseholdId,
    [property: JsonPropertyName("snapshot_id")] string SnapshotId,
    [property: JsonPropertyName("generation")] long Generation,
    [property: JsonPropertyName("vault_key_id")] string VaultKeyId,
    [property: JsonPropertyName("signed_at_utc"), JsonConverter(typeof(MobileCanonicalUtcDateTimeOffsetJsonConverter))] DateTimeOffset SignedAtUtc,
    [property: JsonPropertyName("signing_public_key")] byte[] SigningPublicKey,
    [property: JsonPropertyName("signature")] byte[] Signature);
