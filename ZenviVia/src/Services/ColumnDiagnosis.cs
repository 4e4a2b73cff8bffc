namespace ZenviVia.Services;

/// <summary>
/// One column of a CSV import file: its header text, the field it is suggested to
/// map to, how confident that suggestion is, and why.
/// </summary>
public record ColumnDiagnosis(
    string Header,
    string SuggestedField,
    DiagnosisConfidence Confidence,
    string Reason)
{
    /// <summary>True when the column is suggested to be skipped rather than mapped to a field.</summary>
    public bool IsIgnore => SuggestedField == "(ignore)";
}
