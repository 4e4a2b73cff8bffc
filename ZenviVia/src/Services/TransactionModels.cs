namespace ZenviVia.Services;

/// <summary>One line of transaction-splits.csv: part of a transaction's amount booked to a
/// category. A transaction with splits keeps its categories in these lines.</summary>
public class TransactionSplit
{
    public int SplitId { get; set; }
    public int TransactionId { get; set; }
    public int CategoryId { get; set; }
    public decimal Amount { get; set; }
    public string Notes { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public bool IsBusiness { get; set; }
}

/// <summary>What a transaction edit, delete, add or undo did: the audit mutation id to undo it
/// by, how many rows it touched, the message to show, and a warning when one applies.</summary>
public sealed class TransactionMutationResult
{
    public bool Success { get; private init; }
    public string MutationId { get; private init; } = "";
    public int AffectedCount { get; private init; }
    public string Message { get; private init; } = "";
    public string Warning { get; private init; } = "";

    public static TransactionMutationResult Failed(string message) => new() { Message = message };

    public static TransactionMutationResult Succeeded(string mutationId, int affectedCount, string message, string? warning = null) =>
        new() { Success = true, MutationId = mutationId, AffectedCount = affectedCount, Message = message, Warning = warning ?? "" };
}
