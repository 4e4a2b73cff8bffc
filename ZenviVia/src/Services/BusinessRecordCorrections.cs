/*
 * Defines the data shapes for correcting business records: a snapshot of indexed rows keyed by
 * column, a request that edits or deletes one row, a receipt holding before and after values, and
 * an error for correction history that cannot be verified.
 */
namespace ZenviVia.Services;

public sealed record BusinessRecordRow(int Index, Dictionary<string, string> Values);
public sealed record BusinessRecordSnapshot(string Kind, string Revision, string[] Columns, BusinessRecordRow[] Rows);

public sealed class BusinessRecordCorrection
{
    public string RequestId { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Revision { get; set; } = "";
    public int RowIndex { get; set; }
    public bool Delete { get; set; }
    /// <summary>
    /// The ordinal comparer makes column-name lookups case-sensitive.
    /// </summary>
    public Dictionary<string, string> Values { get; set; } = new(StringComparer.Ordinal);
    public string Reason { get; set; } = "";
    /// <summary>
    /// With WhenWritingDefault, System.Text.Json leaves this flag out of the output while it is
    /// false.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public bool ConfirmDisposedDateRemoval { get; set; }

}

public sealed record BusinessCorrectionReceipt(string RequestId, string RequestHash, string Kind, DateTime ChangedAtUtc, bool Deleted, string Reason, Dictionary<string, string> Before, Dictionary<string, string> After);
/// <summary>
/// It has no modifier, so it is internal to the assembly, unlike the public types here.
/// </summary>
sealed record BusinessCorrectionIntent(string Kind, string BeforeHash, string AfterHash, string AfterText, BusinessCorrectionReceipt Receipt);
/// <summary>
/// The caught failure is kept as InnerException.
/// </summary>
public sealed class BusinessCorrectionHistoryUnreadableException : Exception { public BusinessCorrectionHistoryUnreadableException(Exception inner) : base("A business correction history record could not be verified. Nothing was written.", inner) { } }
