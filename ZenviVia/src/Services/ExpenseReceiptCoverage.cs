namespace ZenviVia.Services;

/// One business expense and its direct-import receipts, as DataService.LoadDirectReceiptCoverage reads
/// them: how many receipts are attached, how many of those have lost their stored file, and whether a
/// receipt for it is recorded as missing.
public sealed record ExpenseReceiptCoverage(
    ReceiptCheckExpense Expense, int AttachedReceipts, int MissingFiles, bool MarkedMissing);
