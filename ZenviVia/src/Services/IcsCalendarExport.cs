using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace ZenviVia.Services;

/// <summary>
/// Writes calendar events as one iCalendar (RFC 5545) feed of all-day events. Each event's UID is
/// keyed with the household's stored calendar UID secret, so a re-imported feed updates the same
/// entries instead of duplicating them, and the UID reveals nothing about the event.
/// </summary>
public static class IcsCalendarExport
{
    /// <summary>
    /// The feed for the events whose type is in <paramref name="selectedTypes"/> ("all" selects
    /// every type). Details (the event's detail line) are written only when
    /// <paramref name="includeDetails"/> is set; otherwise only the title goes out.
    /// </summary>
    public static string Build(IEnumerable<CalendarEvent> events, ISet<string> selectedTypes, bool includeDetails, byte[] uidSecret)
    {
        bool all = selectedTypes.Contains("all");
        var lines = new List<string>
        {
            "BEGIN:VCALENDAR",
            "VERSION:2.0",
            "PRODID:-//ZenviVia//Calendar//EN",
            "CALSCALE:GREGORIAN",
            "METHOD:PUBLISH"
        };
        string stamp = DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
        foreach (var e in events.Where(e => all || selectedTypes.Contains(e.Type)).OrderBy(e => e.Date).ThenBy(e => e.Title, StringComparer.Ordinal))
        {
            lines.Add("BEGIN:VEVENT");
            lines.Add("UID:" + UidFor(e, uidSecret));
            lines.Add("DTSTAMP:" + stamp);
            lines.Add("DTSTART;VALUE=DATE:" + e.Date.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
            lines.Add("DTEND;VALUE=DATE:" + e.Date.AddDays(1).ToString("yyyyMMdd", CultureInfo.InvariantCulture));
            lines.Add("SUMMARY:" + Escape(e.Title));
            if (includeDetails && !string.IsNullOrWhiteSpace(e.Detail))
                lines.Add("DESCRIPTION:" + Escape(e.Detail));
            if (!string.IsNullOrWhiteSpace(e.Type))
                lines.Add("CATEGORIES:" + Escape(e.Type));
            lines.Add("TRANSP:TRANSPARENT");
            lines.Add("END:VEVENT");
        }
        lines.Add("END:VCALENDAR");
        var sb = new StringBuilder();
        foreach (var line in lines)
            sb.Append(Fold(line)).Append("\r\n");
        return sb.ToString();
    }

    // The same event (type, source, date, title) always gets the same UID under one secret.
    private static string UidFor(CalendarEvent e, byte[] uidSecret)
    {
        var key = string.Join("\u001f", e.Type, e.SourceKey, e.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), e.Title, e.IsEarlyReminder ? "early" : "");
        var hash = HMACSHA256.HashData(uidSecret, Encoding.UTF8.GetBytes(key));
        return Convert.ToHexString(hash, 0, 16).ToLowerInvariant() + "@zenvivia.local";
    }

    // RFC 5545 §3.3.11: backslash, semicolon and comma are escaped, line breaks become \n.
    private static string Escape(string text) => text
        .Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,")
        .Replace("\r\n", "\\n").Replace("\n", "\\n").Replace("\r", "\\n");

    // RFC 5545 §3.1: content lines longer than 75 octets are folded, each continuation
    // starting with one space; a UTF-8 sequence is never split.
    private static string Fold(string line)
    {
        if (Encoding.UTF8.GetByteCount(line) <= 75) return line;
        var sb = new StringBuilder();
        int octets = 0;
        foreach (var rune in line.EnumerateRunes())
        {
            int size = rune.Utf8SequenceLength;
            if (octets + size > 75)
            {
                sb.Append("\r\n ");
                octets = 1;
            }
            sb.Append(rune.ToString());
            octets += size;
        }
        return sb.ToString();
    }
}
