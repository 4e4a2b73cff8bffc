/*
 * Carries a readiness status with its items and derives counts by kind.
 */
using ZenviVia.Services;

namespace ZenviVia.Core;

public sealed class ScheduleCTaxReadinessReport
{
    public ScheduleCTaxReadinessStatus Status { get; init; }

    public IReadOnlyList<ScheduleCTaxReadinessItem> Items { get; init; } =
        Array.Empty<ScheduleCTaxReadinessItem>();

    /// <summary>
    /// Each access rescans Items; nothing is cached.
    /// </summary>
    public int MissingCount => Items.Count(item => item.Kind == ScheduleCTaxReadinessItemKind.Missing);

    public int PreparerReviewCount =>
        Items.Count(item => item.Kind == ScheduleCTaxReadinessItemKind.PreparerReview);

    /// <summary>
    /// Depends only on Status, not on the item counts.
    /// </summary>
    public bool IsReady => Status == ScheduleCTaxReadinessStatus.Ready;
}
