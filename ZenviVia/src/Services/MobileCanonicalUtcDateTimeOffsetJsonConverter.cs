/*
 * Converts DateTimeOffset values to and from JSON strings of exactly the form
 * yyyy-MM-ddTHH:mm:ssZ. Reading rejects any other token or layout, while writing uses
 * MobileCanonicalFields.IsoUtc rather than Format.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZenviVia.Services;

/// <summary>
/// Keeps signed UTC timestamps in canonical second precision with a literal Z suffix.
/// </summary>
public sealed class MobileCanonicalUtcDateTimeOffsetJsonConverter : JsonConverter<DateTimeOffset>
{
    /// <summary>
    /// The quoted 'T' and 'Z' are literals, so text with fractional seconds or an offset such as
    /// +02:00 fails to parse.
    /// </summary>
    private const string Format = "yyyy-MM-dd'T'HH:mm:ss'Z'";

    public override DateTimeOffset Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        // Null and numeric tokens also throw. AssumeUniversal reads the offsetless text as UTC,
        // and AdjustToUniversal keeps Offset at zero.
        if (reader.TokenType != JsonTokenType.String ||
            !DateTimeOffset.TryParseExact(
                reader.GetString(),
                Format,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out var value))
        {
            throw new JsonException("Signed UTC timestamps must use canonical seconds with a literal Z.");
        }

        return value;
    }

    public override void Write(
        Utf8JsonWriter writer,
        DateTimeOffset value,
        JsonSerializerOptions options) =>
        writer.WriteStringValue(MobileCanonicalFields.IsoUtc(value));
}
