/*
 * Records when an import ran and how many rows it wrote.
 */
namespace ZenviVia.Core;

public sealed partial class MoneyStateImportEvent
{
    public DateTime ImportedAt { get; init; }
    public int RowsWritten { get; init; }
}
