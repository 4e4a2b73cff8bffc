namespace ZenviVia.Services;

/// <summary>
/// A pure, Avalonia-free description of a CSV import file's header row and first
/// data rows as a sequential list of <see cref="ColumnDiagnosis"/> entries — one
/// per column, IN ORDER. The import form turns this into its per-column Mapping
/// <c>ComboBox</c> picks and its verdict panel. Kept Avalonia-free so the
/// verdict/heuristic logic is unit-testable. See wiki <c>F004:7.2</c>: the
/// diagnosis is a SEQUENTIAL column list, not a name-keyed (duplicate-collapsing)
/// dictionary.
/// </summary>
public record CsvDiagnosis(
    ColumnDiagnosis[] Columns,
    string DateFormat,
    string DateFormatNote,
    string TargetType,
    string TargetTypeNote,
    List<string> Notes,
    bool LooksHeaderless,
    string EquityShape)
{
    /// <summary>The per-column mapping, in order — what fills the Mapping ComboBoxes.</summary>
    public string[] Mapping => [.. Columns.Select(c => c.SuggestedField)];

    // ---- Verdict-summary counts (also F004:7.5) -------------------------------

    /// <summary>How many columns the file mapped to a real field (i.e. not "(ignore)").</summary>
    public int MappedCount => Columns.Count(c => !c.IsIgnore);

    /// <summary>How many of those real-field mappings are High-confidence (clear of the underline).</summary>
    public int ConfidentCount => Columns.Count(c => !c.IsIgnore && c.Confidence == DiagnosisConfidence.High);

    /// <summary>How many real-field mappings are NOT High-confidence (i.e. carry the underline / ⚠). 0 = fully confident.</summary>
    public int CheckCount => Columns.Count(c => !c.IsIgnore && c.Confidence != DiagnosisConfidence.High);
}
