using System.Collections.Generic;

namespace ZenviVia.Services;

/// <summary>
/// Usage and limits of the stored import commit receipts.
/// </summary>
public sealed record ImportReviewCommitReceiptStorageStatus(
    int Count, int CountLimit, long ReservedBytes, long ByteLimit,
    int RetireBatchSize, long LargestSingleReservation,
    IReadOnlyList<ImportReviewCommitReceiptSummary> UnownedUnreadable,
    int RetirableCount)
{
    /// <summary>
    /// Room is needed when one more retire batch would exceed the count limit, or when the largest
    /// single reservation would no longer fit. For example, a limit of 100 with a batch of 10 needs
    /// room at a count of 91. A 1000-byte limit with a largest reservation of 200 needs room above
    /// 800 bytes.
    /// </summary>
    public bool NeedsRoom =>
        Count + RetireBatchSize > CountLimit ||
        ReservedBytes > ByteLimit - LargestSingleReservation;
}
