using System.IO;
using System.Text;

namespace ZenviVia.Services;

/// <summary>A CSV file the app itself wrote: the header row and the data rows after it.</summary>
public sealed class OwnedCsvTable
{
    public OwnedCsvTable(IReadOnlyList<string> headers, IReadOnlyList<OwnedCsvRow> rows)
    {
        Headers = headers;
        Rows = rows;
    }

    public IReadOnlyList<string> Headers { get; }
    public IReadOnlyList<OwnedCsvRow> Rows { get; }
}

/// <summary>One data row, read by header name.</summary>
public sealed class OwnedCsvRow
{
    private readonly IReadOnlyList<string> _headers;
    private readonly IReadOnlyList<string> _fields;

    public OwnedCsvRow(IReadOnlyList<string> headers, IReadOnlyList<string> fields)
    {
        _headers = headers;
        _fields = fields;
    }

    public int FieldCount => _fields.Count;

    /// <summary>The field at the given column; null past the end of the row.</summary>
    public string? GetField(int index) => index >= 0 && index < _fields.Count ? _fields[index] : null;

    /// <summary>The field under the named header (exact spelling first, then ignoring case); null when the
    /// header is absent or the row is shorter than the header.</summary>
    public string? GetField(string name)
    {
        int index = -1;
        for (int i = 0; i < _headers.Count && index < 0; i++)
            if (string.Equals(_headers[i], name, StringComparison.Ordinal)) index = i;
        for (int i = 0; i < _headers.Count && index < 0; i++)
            if (string.Equals(_headers[i], name, StringComparison.OrdinalIgnoreCase)) index = i;
        return index >= 0 && index < _fields.Count ? _fields[index] : null;
    }
}

/// <summary>Reads the CSV the app writes: comma separated, fields quoted when they hold a comma, quote or
/// line break, inner quotes doubled, LF or CRLF line ends, an optional UTF-8 byte order mark.</summary>
public static class OwnedCsvReader
{
    /// <summary>The first record is the header. Blank lines are skipped. With requireRowWidthMatch every
    /// row must carry exactly as many fields as the header, else InvalidDataException.</summary>
    public static OwnedCsvTable Parse(string text, bool requireRowWidthMatch = false)
    {
        var records = ReadRecords(text ?? "");
        if (records.Count == 0)
            return new OwnedCsvTable(Array.Empty<string>(), Array.Empty<OwnedCsvRow>());
        var headers = records[0];
        var rows = new List<OwnedCsvRow>(records.Count - 1);
        for (int r = 1; r < records.Count; r++)
        {
            if (requireRowWidthMatch && records[r].Count != headers.Count)
                throw new InvalidDataException($"CSV row {r} has {records[r].Count} fields; the header has {headers.Count}.");
            rows.Add(new OwnedCsvRow(headers, records[r]));
        }
        return new OwnedCsvTable(headers, rows);
    }

    private static List<List<string>> ReadRecords(string text)
    {
        var records = new List<List<string>>();
        var record = new List<string>();
        var field = new StringBuilder();
        bool quoted = false, fieldStarted = false;
        int i = text.StartsWith('\uFEFF') ? 1 : 0;
        for (; i < text.Length; i++)
        {
            char c = text[i];
            if (quoted)
            {
                if (c == '"')
                {
                    if (i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
                    else quoted = false;
                }
                else field.Append(c);
                continue;
            }
            switch (c)
            {
                case '"':
                    if (field.Length != 0)
                        throw new InvalidDataException("CSV quote inside an unquoted field.");
                    quoted = true; fieldStarted = true;
                    break;
                case ',':
                    record.Add(field.ToString()); field.Clear(); fieldStarted = true;
                    break;
                case '\r':
                case '\n':
                    if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                    EndRecord();
                    break;
                default:
                    field.Append(c); fieldStarted = true;
                    break;
            }
        }
        if (quoted) throw new InvalidDataException("CSV quoted field is not closed.");
        EndRecord();
        return records;

        void EndRecord()
        {
            // A line with nothing on it is a blank line, not a record with one empty field.
            if (fieldStarted || record.Count > 0)
            {
                record.Add(field.ToString());
                records.Add(record);
                record = new List<string>();
            }
            field.Clear();
            fieldStarted = false;
        }
    }
}
