using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZenviVia.Services;

/// <summary>
/// Reads the business flags from backup JSON leniently: JSON true and false are kept, while null and any
/// other token (string, number, object or array) is skipped and read as null rather than blocking restore.
/// </summary>
public sealed class LenientBusinessFlagConverter : JsonConverter<bool?>
{
    /// <summary>
    /// HandleNull lets JSON null reach Read, so a null token is handled by the same path as other
    /// tokens.
    /// </summary>
    public override bool HandleNull => true;

    public override bool? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.True:
                return true;
            case JsonTokenType.False:
                return false;
            default:
                // Skip consumes a whole object or array, leaving the reader on its last token so
                // the surrounding deserialization continues.
                reader.Skip();
                return null;
        }
    }

    public override void Write(Utf8JsonWriter writer, bool? value, JsonSerializerOptions options)
    {
        if (value == null) writer.WriteNullValue();
        else writer.WriteBooleanValue(value.Value);
    }
}
