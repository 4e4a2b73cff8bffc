namespace ZenviVia.Services;


/// <summary>
/// Derived transaction/receipt revisions and request for one Generation-verified operation.
/// </summary>
public sealed record ExpenseReceiptIntent(
    DataFolderGeneration Generation,
    int TransactionId,
    string TransactionRevision,
    string ReceiptRevision,
    Guid RequestId,
    DateTimeOffset ExpiresAtUtc);
