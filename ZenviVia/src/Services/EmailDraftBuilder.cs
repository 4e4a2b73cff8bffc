using System.Text;

namespace ZenviVia.Services;

/// <summary>An attachment to carry on an outbound email draft.</summary>
public sealed record EmailDraftAttachment(string FileName, string ContentType, byte[] Content);

/// <summary>Everything needed to build a mail draft.</summary>
public sealed record EmailDraftRequest(
    string To,
    string Subject,
    string Body,
    IReadOnlyList<EmailDraftAttachment> Attachments,
    DateTimeOffset Date);

/// <summary>
/// Builds RFC 5322 messages that can be written as <c>.eml</c> drafts. Bodies and attachments
/// are base64 + UTF-8 encoded (RFC 2045/2047), so nothing the user types can appear in the
/// message as a literal MIME boundary.
/// </summary>
public static class EmailDraftBuilder
{
    /// <summary>
    /// Vendor header (in the de-facto <c>X-Unsent</c> tradition) that marks the message as a
    /// draft that has not been sent.
    /// </summary>
    private const string UnsentHeader = "X-Unsent: 1";

    private const string Crlf = "\r\n";
    private const int Base64LineLength = 76;

    // RFC 2047: an encoded-word must not exceed 75 characters, and Base64(UTF-8 payload) must
    // be a multiple of 4 — 60 is the largest aligned payload that fits after the "=?utf-8?B?"
    // prefix and "?=" suffix.
    private const int EncodedWordPayloadLimit = 60;

    /// <summary>Renders the request as one RFC 5322 message ready to be written as an <c>.eml</c> file.</summary>
    public static byte[] Build(EmailDraftRequest request, string? boundary = null)
    {
        ArgumentNullException.ThrowIfNull(request);
        // A null attachment list is treated as empty, which gives a message with only the text
        // part.
        var attachments = request.Attachments ?? [];
        // A caller-supplied boundary is used verbatim. Only null or blank values get a freshly
        // generated one.
        var mimeBoundary = string.IsNullOrWhiteSpace(boundary) ? NewBoundary() : boundary!;

        var sb = new StringBuilder();
        AppendHeader(sb, "To", EncodeAddressHeaderValue(request.To));
        AppendHeader(sb, "Subject", EncodeHeaderValue(request.Subject));
        AppendHeader(sb, "Date", Rfc5322Date(request.Date));
        sb.Append("MIME-Version: 1.0").Append(Crlf);
        sb.Append(UnsentHeader).Append(Crlf);
        sb.Append("Content-Type: multipart/mixed; boundary=\"").Append(mimeBoundary).Append('"').Append(Crlf);
        sb.Append(Crlf);
        sb.Append("This is a multi-part message in MIME format.").Append(Crlf).Append(Crlf);

        // The entire body goes out base64-encoded UTF-8, so even a message that itself contains
        // MIME armor round-trips through rebuilds without corrupting the structure.
        sb.Append("--").Append(mimeBoundary).Append(Crlf);
        sb.Append("Content-Type: text/plain; charset=utf-8").Append(Crlf);
        sb.Append("Content-Transfer-Encoding: base64").Append(Crlf);
        sb.Append(Crlf);
        sb.Append(WrapBase64(Convert.ToBase64String(Encoding.UTF8.GetBytes(NormalizeNewlines(request.Body)))));
        sb.Append(Crlf);

        foreach (var attachment in attachments)
        {
            var fileName = SanitizeFileName(attachment.FileName);
            var contentType = SanitizeHeaderValue(attachment.ContentType);
            // A missing or blank type falls back to the generic binary type, so the part always
            // has a Content-Type.
            if (string.IsNullOrWhiteSpace(contentType)) contentType = "application/octet-stream";
            sb.Append("--").Append(mimeBoundary).Append(Crlf);
            sb.Append("Content-Type: ").Append(contentType).Append("; name=\"").Append(fileName).Append('"').Append(Crlf);
            sb.Append("Content-Transfer-Encoding: base64").Append(Crlf);
            sb.Append("Content-Disposition: attachment; filename=\"").Append(fileName).Append('"').Append(Crlf);
            sb.Append(Crlf);
            // Null content becomes an empty part body, since WrapBase64 returns "" for empty
            // input.
            sb.Append(WrapBase64(Convert.ToBase64String(attachment.Content ?? [])));
            sb.Append(Crlf);
        }

        // The closing delimiter carries a trailing "--". It is written even when there are no
        // attachments.
        sb.Append("--").Append(mimeBoundary).Append("--").Append(Crlf);
        return Encoding.UTF8.GetBytes(sb.ToString());
    }

    /// <summary>RFC 5322 date format `ddd, dd MMM yyyy HH:mm:ss ±zzzz`.</summary>
    private static string Rfc5322Date(DateTimeOffset value)
    {
        // Invariant culture keeps day and month names in English whatever the machine locale is.
        // The offset is built by hand below because the "zzz" format would emit a colon, e.g.
        // "+05:30" instead of "+0530".
        var datePart = value.ToString("ddd, dd MMM yyyy HH:mm:ss ", System.Globalization.CultureInfo.InvariantCulture);
        var offset = value.Offset;
        // A zero offset is written as "+0000"; Duration() drops the sign so the hours and minutes
        // are always non-negative.
        var sign = offset < TimeSpan.Zero ? '-' : '+';
        var abs = offset.Duration();
        var timePart = $"{abs.Hours:00}{abs.Minutes:00}";
        return datePart + sign + timePart;
    }

    private static void AppendHeader(StringBuilder sb, string name, string value)
    {
        sb.Append(name).Append(": ").Append(value).Append(Crlf);
    }

    /// <summary>Strips CR/LF so a user-supplied value cannot inject extra header lines.</summary>
    private static string SanitizeHeaderValue(string? value)
        => (value ?? "").Replace("\r", " ", StringComparison.Ordinal)
            .Replace("\n", " ", StringComparison.Ordinal).Trim();

    private static string SanitizeFileName(string? value)
    {
        // Quotes are removed because the name is written inside quoted name= and filename=
        // parameters.
        var sanitized = SanitizeHeaderValue(value).Replace("\"", "", StringComparison.Ordinal);
        return string.IsNullOrWhiteSpace(sanitized) ? "attachment" : sanitized;
    }

    /// <summary>
    /// Encodes a header value per RFC 2047: any non-ASCII text becomes base64 UTF-8
    /// encoded-words (folded one per line if it would otherwise exceed the 75-character limit),
    /// so subjects and display names stay safe to transmit.
    /// </summary>
    private static string EncodeHeaderValue(string? value)
    {
        var sanitized = SanitizeHeaderValue(value);
        if (sanitized.Length == 0) return "";
        // Pure ASCII text passes through unencoded, so only non-ASCII values pay the encoded-word
        // cost.
        if (sanitized.All(c => c < 128)) return sanitized;

        var words = new List<string>();
        var currentPiece = new StringBuilder();
        // Walk Unicode scalar values, not chars: splitting a surrogate pair across two
        // encoded-words would corrupt it on decode.
        foreach (var rune in sanitized.EnumerateRunes())
        {
            // A piece is flushed only once it is non-empty, so a single rune always lands in some
            // word even if it alone would pass the limit; the 60-character check runs on the
            // base64 length, not the raw text.
            var candidate = currentPiece.ToString() + rune.ToString();
            if (currentPiece.Length > 0
                && Convert.ToBase64String(Encoding.UTF8.GetBytes(candidate)).Length > EncodedWordPayloadLimit)
            {
                words.Add(EncodeWord(currentPiece.ToString()));
                currentPiece.Clear();
            }
            currentPiece.Append(rune.ToString());
        }
        if (currentPiece.Length > 0) words.Add(EncodeWord(currentPiece.ToString()));

        // Each encoded-word after the first starts a folded continuation line (CRLF plus a space),
        // which RFC 5322 unfolds back into one header value.
        return string.Join("\r\n ", words);
    }

    private static string EncodeWord(string value)
        => "=?utf-8?B?" + Convert.ToBase64String(Encoding.UTF8.GetBytes(value)) + "?=";

    /// <summary>
    /// Encodes a "Name &lt;address&gt;" value so only the display name becomes encoded-words and
    /// the angle-bracketed address stays literal.
    /// </summary>
    private static string EncodeAddressHeaderValue(string? value)
    {
        var sanitized = SanitizeHeaderValue(value);
        if (sanitized.All(c => c < 128)) return sanitized;
        var lt = sanitized.LastIndexOf('<');
        if (lt <= 0 || !sanitized.EndsWith('>')) return EncodeHeaderValue(sanitized);
        // Encoded-words are not decoded inside a quoted string, so the quotes are dropped.
        var name = sanitized[..lt].Trim().Trim('"');
        return EncodeHeaderValue(name) + " " + sanitized[lt..];
    }

    /// <summary>Wraps a base64 block at 76 characters per line, as RFC 2045 expects for transport.</summary>
    private static string WrapBase64(string base64)
    {
        if (base64.Length == 0) return "";
        // The capacity allows about two characters per line break plus slack. For example, 200
        // base64 characters give 3 lines and 2 breaks, so the capacity is 200 + 4 + 2.
        var sb = new StringBuilder(base64.Length + (base64.Length / Base64LineLength * 2) + 2);
        for (var i = 0; i < base64.Length; i += Base64LineLength)
        {
            if (i > 0) sb.Append(Crlf);
            sb.Append(base64, i, Math.Min(Base64LineLength, base64.Length - i));
        }
        return sb.ToString();
    }

    private static string NormalizeNewlines(string? value)
        => (value ?? "").Replace(Crlf, "\n", StringComparison.Ordinal)
            .Replace("\r", "\n", StringComparison.Ordinal).Replace("\n", Crlf, StringComparison.Ordinal);

    private static string NewBoundary() => "--=_BrimeMex_" + Guid.NewGuid().ToString("N");
}
