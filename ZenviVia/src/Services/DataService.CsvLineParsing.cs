using System.Text;
using Microsoft.Data.Sqlite;

namespace ZenviVia.Services;

/// <summary>CSV parsing helpers used inside DataService.</summary>
public partial class DataService
{
    /// <summary>Cuts the text at the first "in " and then at the first "on ".</summary>
    private static string StripInOnPrefix(string s)
    {
        // Cuts at the first whole word "in ", so "Main St" stays intact; the
        // "on " cut then runs on what is left.
        var inOn = IndexOfWordStart(s, "in ");
        if (inOn >= 0) s = s[..inOn].TrimEnd();
        var onIdx = IndexOfWordStart(s, "on ");
        if (onIdx >= 0) s = s[..onIdx].TrimEnd();
        return s;
    }

    private static int IndexOfWordStart(string s, string word)
    {
        for (var i = s.IndexOf(word, StringComparison.Ordinal); i >= 0; i = s.IndexOf(word, i + 1, StringComparison.Ordinal))
            if (i == 0 || s[i - 1] == ' ') return i;
        return -1;
    }

    private static string[] SplitCsvLine(string line)
    {
        var fields = new List<string>();
        var sb = new StringBuilder();
        bool inQuotes = false;
        // Standard CSV quoting: a doubled quote inside quotes becomes one literal quote, and quote
        // marks are not kept in the field.
        for (int i = 0; i < line.Length; i++)
        {
            var c = line[i];
            if (inQuotes)
            {
                if (c == '"')
                {
                    if (i + 1 < line.Length && line[i + 1] == '"')
                    {
                        sb.Append('"');
                        i++;
                    }
                    else inQuotes = false;
                }
                else sb.Append(c);
            }
            else
            {
                if (c == '"') inQuotes = true;
                else if (c == ',') { fields.Add(sb.ToString()); sb.Clear(); }
                else sb.Append(c);
            }
        }
        // The last field is always added, so an empty line gives one empty field and a trailing
        // comma gives a trailing empty field.
        fields.Add(sb.ToString());
        return fields.ToArray();
    }

    /// <summary>Splits a CSV row, treating a comma as a delimiter only when the next field begins with $ (even when
    /// a memo glued the amount to its comma). Quoted fields still protect internal delimiters.</summary>
    private static string[] SplitImportRow(string line)
    {
        var fields = new List<string>();
        var sb = new StringBuilder();
        bool inQuotes = false;
        for (int i = 0; i < line.Length; i++)
        {
            var c = line[i];
            if (inQuotes)
            {
                // Unlike SplitCsvLine, the quote characters stay in the field text, and a doubled
                // quote is kept as both characters.
                sb.Append(c); // keep quotes as-is; callers normalize later
                if (c == '"' && !(i + 1 < line.Length && line[i + 1] == '"'))
                    inQuotes = false;
                else if (c == '"' && i + 1 < line.Length && line[i + 1] == '"')
                {
                    sb.Append(line[i + 1]);
                    i++;
                }
                continue;
            }
            if (c == '"') { inQuotes = true; sb.Append(c); continue; }
            if (c == ',')
            {
                // Look ahead past spaces for $ — rows with a memo glue "$1,234.56,description" with no space.
                var j = i + 1;
                while (j < line.Length && line[j] == ' ') j++;
                // A comma splits only when the next non-space character is "$"; "Coffee,
                // Shop,$4.50" gives "Coffee, Shop" and "$4.50".
                if (j < line.Length && line[j] == '$')
                {
                    fields.Add(sb.ToString());
                    sb.Clear();
                    continue;
                }
            }
            sb.Append(c);
        }
        fields.Add(sb.ToString());
        return fields.ToArray();
    }

    private static Dictionary<string, string> RowToDictionary(string[] fields, string[] headerCols)
    {
        var r = new Dictionary<string, string>();
        // Stops at the shorter array, so extra fields are dropped and missing fields leave their
        // keys absent; a repeated header keeps the later value.
        for (int i = 0; i < headerCols.Length && i < fields.Length; i++)
            r[headerCols[i].Trim()] = fields[i].Trim();
        return r;
    }

    private static string[] ParseCsvLine(string? line)
    {
        // Null or empty gives an empty array, unlike SplitCsvLine, which returns one empty field.
        if (string.IsNullOrEmpty(line)) return [];
        var sb = new StringBuilder();
        var inQuotes = false;
        var fields = new List<string>();
        for (var i = 0; i < line.Length; i++)
        {
            var c = line[i];
            if (c == '"')
            {
                if (inQuotes && i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i++; }
                else inQuotes = !inQuotes;
            }
            else if (c == ',' && !inQuotes)
            {
                fields.Add(sb.ToString());
                sb.Clear();
            }
            else sb.Append(c);
        }
        fields.Add(sb.ToString());
        return fields.ToArray();
    }

    private static string ReadAllTextCsvSafe(string filePath)
    {
        var text = File.ReadAllText(filePath);
        // Conflict markers are removed before any parsing, so marker lines never become rows.
        return ResolvePsqlGitMarkers(text);
    }

    /// <summary>Collapses merge-conflict blocks to the left side only; no marker text ever enters parsed CSV fields.</summary>
    private static string ResolvePsqlGitMarkers(string content)
    {
        if (string.IsNullOrEmpty(content)) return content;
        // Quick exit when no marker appears, so ordinary files come back unchanged, with no added
        // trailing newline.
        if (content.IndexOf("<<<<<<<", StringComparison.Ordinal) < 0
            && content.IndexOf(">>>>>>>", StringComparison.Ordinal) < 0
            && content.IndexOf("=======", StringComparison.Ordinal) < 0)
            return content;

        var lines = content.Split('\n');
        var sb = new StringBuilder();
        var state = 0; // 0 outside conflict, 1 in left, 2 in right
        foreach (var raw in lines)
        {
            var line = raw.TrimEnd('\r');
            if (line.StartsWith("<<<<<<<", StringComparison.Ordinal)) { state = 1; continue; }
            // "=======" switches sides only inside a conflict; outside one it is kept as an
            // ordinary line.
            if (state == 1 && line.StartsWith("=======", StringComparison.Ordinal)) { state = 2; continue; }
            if (state == 2 && line.StartsWith(">>>>>>>", StringComparison.Ordinal)) { state = 0; continue; }
            // Lines from the right side are dropped until the closing marker.
            if (state == 2) continue;
            sb.Append(raw);
            sb.Append('\n');
        }
        // Output always ends with exactly one newline, whatever the input ended with.
        return sb.ToString().TrimEnd('\n') + "\n";
    }

    private static string? ExtractReceiptSourceName(string content)
    {
        var marker = "x='sm'";
        var idx = content.IndexOf(marker, StringComparison.Ordinal);
        if (idx < 0) return null;
        var start = idx + marker.Length;
        while (start < content.Length && content[start] != '>') start++;
        if (start >= content.Length) return null;
        // Skips the ">" itself; if no ">" exists, null is returned above.
        start++;
        // Extract anchor text up to </a>
        var end = content.IndexOf("</a>", start, StringComparison.Ordinal);
        if (end < 0) return null;
        var name = content[start..end].Trim();
        return string.IsNullOrWhiteSpace(name) ? null : name;
    }

    private static bool? ParseReceiptBoolField(string content, string field)
    {
        var line = ParseReceiptAmountsLine(content);
        if (line == null) return null;
        return ParseReceiptMetaLineBool(line, field);
    }

    /// <summary>A/B/C/D confidence token from the #Amounts row; any other value reads as null.</summary>
    private static string? ParseReceiptConfidence(string content)
    {
        var line = ParseReceiptAmountsLine(content);
        if (line == null) return null;
        // The empty token selects the first "|" segment, the same one ParseReceiptMetaLineBool
        // reads for an empty token.
        var tok = ParseReceiptMetaLineToken(line, "");
        return tok is "A" or "B" or "C" or "D" ? tok : null;
    }

    private static string? ParseReceiptAmountsLine(string content)
    {
        if (content.Length == 0) return null;
        var normalized = content.Replace("\r\n", "\n");
        foreach (var line in normalized.Split('\n'))
        {
            var t = line.Trim();
            // The first "#Amounts=" line wins; later ones are ignored.
            if (t.StartsWith("#Amounts=", StringComparison.Ordinal)) return t["#Amounts=".Length..].TrimEnd();
        }
        return null;
    }

    /// <summary>The trimmed text of one "|" segment of a receipt meta line (the first segment for an empty
    /// token, else the first "tok=" segment); null when it is absent or blank.</summary>
    private static string? ParseReceiptMetaLineToken(string line, string tok)
    {
        var parts = line.Split('|');
        if (tok == "") return parts.Length == 0 || string.IsNullOrWhiteSpace(parts[0]) ? null : parts[0].Trim();
        var prefix = tok + "=";
        var match = parts.FirstOrDefault(p => p.StartsWith(prefix, StringComparison.Ordinal));
        return match == null || string.IsNullOrWhiteSpace(match[prefix.Length..]) ? null : match[prefix.Length..].Trim();
    }

    private static bool? ParseReceiptMetaLineBool(string line, string tok)
    {
        var parts = line.Split('|');
        // With an empty token, the first segment counts as true only for "1" or "true"; "y" is
        // accepted only for named tokens below.
        if (tok == "") { if (parts.Length == 0 || string.IsNullOrWhiteSpace(parts[0])) return null; return parts[0].Trim() == "1" || parts[0].Trim().Equals("true", StringComparison.OrdinalIgnoreCase); }
        var prefix = tok + "=";
        foreach (var p in parts)
        {
            // The prefix match is case-sensitive; only the first matching segment is used.
            if (!p.StartsWith(prefix, StringComparison.Ordinal)) continue;
            var v = p[prefix.Length..].Trim();
            return v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase) || v.Equals("y", StringComparison.OrdinalIgnoreCase);
        }
        return null;
    }
}
