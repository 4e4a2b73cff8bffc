using System.Globalization;
using System.Text;
using System.Text.Json.Serialization;

namespace ZenviVia.Services;

/// <summary>One named field of a signed or authenticated mobile-sync record.</summary>
public sealed record MobileCanonicalField(string Name, string Kind, string Value)
{
    public static MobileCanonicalField Utf8(string name, string value) => new(name, "utf8", value ?? "");
    public static MobileCanonicalField Hex(string name, byte[] value) => new(name, "hex", Convert.ToHexString(value).ToLowerInvariant());
}

/// <summary>
/// The canonical byte form of a field list, the same on the desktop and the phone: each field as
/// name, kind and value, each part prefixed by its UTF-8 byte length, so no two field lists share bytes.
/// </summary>
public static class MobileCanonicalFields
{
    private const string UtcFormat = "yyyy-MM-dd'T'HH:mm:ss'Z'";

    public static byte[] Serialize(IReadOnlyList<MobileCanonicalField> fields)
    {
        var sb = new StringBuilder();
        sb.Append("brimemex-canonical-v1\n");
        foreach (var field in fields)
        {
            foreach (var part in new[] { field.Name, field.Kind, field.Value })
                sb.Append(Encoding.UTF8.GetByteCount(part).ToString(CultureInfo.InvariantCulture)).Append(':').Append(part).Append('\n');
        }
        return Encoding.UTF8.GetBytes(sb.ToString());
    }

    /// <summary>A UTC instant in whole seconds with a literal Z, the only form signed records carry.</summary>
    public static string IsoUtc(DateTimeOffset value)
        => value.ToUniversalTime().ToString(UtcFormat, CultureInfo.InvariantCulture);
}

/// <summary>The relay's answer to a device registration: the device token the phone will read with.</summary>
public sealed record MobileRelayDeviceRegistration(
    [property: JsonPropertyName("household_id")] string HouseholdId,
    [property: JsonPropertyName("device_id")] string DeviceId,
    [property: JsonPropertyName("device_token")] string DeviceToken);

/// <summary>What the phone put on the relay for a pairing: its public key and nonce.</summary>
public sealed record MobileRelayPairingReveal(
    [property: JsonPropertyName("pairing_id")] string PairingId,
    [property: JsonPropertyName("device_id")] string DeviceId,
    [property: JsonPropertyName("phone_public_key")] byte[] PhonePublicKey,
    [property: JsonPropertyName("phone_nonce")] byte[] PhoneNonce);

/// <summary>The desktop's answer to the phone's reveal.</summary>
public sealed record MobileRelayPairingOpening(
    [property: JsonPropertyName("opening")] byte[] Opening);
