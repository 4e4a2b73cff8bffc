namespace ZenviVia.Services;

/// <summary>Metadata for one imported expense attachment.</summary>
public sealed record ExpenseReceipt(
    string Id,
    int TransactionId,
    string OriginalFileName,
    string ContentType,
    long SizeBytes,
    string Sha256,
    DateTimeOffset CreatedAtUtc,
    string State,
    string? ReplacesId,
    string? TransactionRevision,
    string? Fingerprint);

/// <summary>Expense receipt registry schema.</summary>
public sealed record ExpenseReceiptStore(int SchemaVersion, List<ExpenseReceipt> Receipts);
