namespace ZenviVia.Services;

/// <summary>A transaction row and its splits as they stood before or after one audited change.</summary>
public class TransactionAuditSnapshot
{
    public LedgerTransaction Transaction { get; set; } = new();
    public List<TransactionSplit> Splits { get; set; } = [];
}
