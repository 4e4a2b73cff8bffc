/// <summary>
/// One row of a split save request.
/// </summary>
internal record SplitsSaveEntry(
    int CategoryId,
    decimal Amount,
    string? Notes,
    bool? Business = null);

/// <summary>
/// Body shape for the "unsplit it" action.
/// </summary>
internal record SplitsClearRequest(int TransactionId, string? Revision = null);
