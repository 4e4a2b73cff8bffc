using ZenviVia;
using ZenviVia.Models;

namespace ZenviVia.Services;

/// A potentially receipt-bearing purchase in chosen accounts. A split row may carry more than one
/// implied category; no category means it has none.
public sealed record ReceiptCheckExpense(
    int TransactionId, DateTime Date, string? Payee, decimal Amount,
    int? CategoryId, string? Category, IReadOnlyList<int>? SplitCategoryIds = null)
{
    /// Whether this purchase implies the category — honouring split rows, so a grocery+other split
    /// counts as groceries.
    public bool IsInCategory(int categoryId) =>
        SplitCategoryIds is { Count: > 0 }
            ? SplitCategoryIds.Contains(categoryId)
            : CategoryId == categoryId;

    /// Whether this purchase is exempt from needing a receipt. A split row is exempt only when every
    /// leg is an exempt category.
    public bool IsExempt(IReadOnlySet<int> exemptCategoryIds) =>
        SplitCategoryIds is { Count: > 0 }
            ? SplitCategoryIds.All(exemptCategoryIds.Contains)
            : CategoryId is { } id && exemptCategoryIds.Contains(id);
}

public sealed record ReceiptCheckDocument(string FullPath, string RelativePath, string FileName, string ImmediateParentName);

/// <summary>
/// Pairs an expense with the file matched to it. Note and NoteReadFailed stay settable so the note
/// can be filled in after the match is made.
/// </summary>
public sealed class ReceiptCheckMatch(ReceiptCheckExpense expense, ReceiptCheckDocument document)
{
    public ReceiptCheckExpense Expense { get; } = expense;
    public ReceiptCheckDocument Document { get; } = document;
    /// The declaration note read from the matched file, if any.
    public string? Note { get; set; }
    public bool NoteReadFailed { get; set; }
}

public sealed class ReceiptCheckResult
{
    public ReceiptCheckStatus Status { get; set; }
    public string FolderPath { get; set; } = "";

    public IReadOnlyList<ReceiptCheckMatch> Covered { get; set; } = Array.Empty<ReceiptCheckMatch>();
    public IReadOnlyList<ReceiptCheckMatch> DeclaredMissing { get; set; } = Array.Empty<ReceiptCheckMatch>();
    public IReadOnlyList<ReceiptCheckExpense> Missing { get; set; } = Array.Empty<ReceiptCheckExpense>();
    public IReadOnlyList<ReceiptCheckExpense> Exempt { get; set; } = Array.Empty<ReceiptCheckExpense>();
    public IReadOnlyList<ReceiptCheckDocument> UndatedFiles { get; set; } = Array.Empty<ReceiptCheckDocument>();
    public IReadOnlyList<ReceiptCheckDocument> NeedsCategoryFiles { get; set; } = Array.Empty<ReceiptCheckDocument>();

    public int ExpenseCount { get; set; }
    public int NonExemptExpenseCount { get; set; }
    public int ScannedFileCount { get; set; }
    public bool ScanTruncated { get; set; }

    public bool HasResults => Status == ReceiptCheckStatus.Ready;

    /// <summary>
    /// These totals are summed again on every read, not cached.
    /// </summary>
    public decimal CoveredAmount => Covered.Sum(match => match.Expense.Amount);
    public decimal DeclaredMissingAmount => DeclaredMissing.Sum(match => match.Expense.Amount);
    public decimal MissingAmount => Missing.Sum(expense => expense.Amount);
    public decimal ExemptAmount => Exempt.Sum(expense => expense.Amount);

    /// <summary>
    /// Every non-exempt expense must land in exactly one of Covered, DeclaredMissing or Missing,
    /// and Exempt sits outside that count. A result whose status is not Ready always reconciles.
    /// </summary>
    public bool Reconciles =>
        !HasResults || Covered.Count + DeclaredMissing.Count + Missing.Count == NonExemptExpenseCount;

    /// <summary>
    /// Builds a result holding only a status and a folder. All lists stay empty and all counts stay
    /// zero, so every amount reads as zero.
    /// </summary>
    public static ReceiptCheckResult ForStatus(ReceiptCheckStatus status, string folderPath) =>
        new() { Status = status, FolderPath = folderPath };
}
