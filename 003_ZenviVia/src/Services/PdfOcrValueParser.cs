namespace ZenviVia.Services;

/// <summary>
/// Values is a list because a strict money read may yield several amounts; success is decided by
/// Status alone.
/// </summary>
internal sealed record PdfOcrStrictMoneyResult(
    PdfOcrStrictMoneyStatus Status,
    IReadOnlyList<PdfOcrStrictMoneyValue> Values,
    string? Error)
{
    public bool IsSuccess => Status == PdfOcrStrictMoneyStatus.Success;
}

/// <summary>
/// Value is nullable; IsSuccess checks only Status, not whether Value is set.
/// </summary>
internal sealed record PdfOcrStrictDateResult(
    PdfOcrStrictDateStatus Status,
    DateOnly? Value,
    string? Error)
{
    public bool IsSuccess => Status == PdfOcrStrictDateStatus.Success;
}
