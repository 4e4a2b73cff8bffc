namespace ZenviVia.Core;

public class InvoiceClient
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Details { get; set; } = "";
    public string Email { get; set; } = "";
    /// <summary>Operator notes recovered from the record an import came from. Kept
    /// separate from <see cref="Details"/> and stored as data.</summary>
    public string ImportedNotes { get; set; } = "";
    /// <summary>
    /// Both timestamps are meant as UTC, per their names.
    /// </summary>
    public DateTime CreatedAtUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
}
