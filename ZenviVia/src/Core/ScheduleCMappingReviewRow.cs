/*
 * Shows a category's stored line and label beside the resolved ones; IsValid is supplied by the
 * creator, not derived here.
 */
namespace ZenviVia.Core;

public sealed record ScheduleCMappingReviewRow(
    int CategoryId,
    string CategoryName,
    string StoredLine,
    string StoredLabel,
    string ResolvedLine,
    string ResolvedLabel,
    bool IsValid);
