namespace ZenviVia.Services;

/// <summary>Checks on a column mapping that warn without refusing the import.</summary>
public static class ImportMappingChecks
{
    /// <summary>
    /// One warning per field that more than one column is mapped to. Only the first such column is
    /// read for a single-value field; "(ignore)" and Notes (which joins its columns) never warn.
    /// </summary>
    public static IEnumerable<string> DuplicateFieldWarnings(string[] fieldMapping, string[] headers)
    {
        if (fieldMapping is null) yield break;
        var columns = fieldMapping
            .Select((field, index) => (Field: field ?? "", Index: index))
            .Where(c => c.Field.Length > 0 && c.Field is not ("(ignore)" or "Notes"))
            .GroupBy(c => c.Field, StringComparer.Ordinal)
            .Where(g => g.Count() > 1);
        foreach (var group in columns)
        {
            var names = group.Select(c => c.Index < headers.Length && !string.IsNullOrWhiteSpace(headers[c.Index])
                ? "\"" + headers[c.Index].Trim() + "\""
                : "column " + (c.Index + 1)).ToList();
            yield return $"{names.Count} columns are mapped to {group.Key} ({string.Join(", ", names)}); only the first one is read.";
        }
    }
}
