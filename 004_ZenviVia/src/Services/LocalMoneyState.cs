namespace ZenviVia.Services;

/// <summary>
/// One page of a month's transactions as CSV; NextOffset is null when no further page follows,
/// otherwise the Offset to request next.
/// </summary>
public sealed record LocalTransactionCsvChunk(
    Guid HouseholdId,
    string Revision,
    string Month,
    string AsOf,
    string FileName,
    string ContentType,
    int TotalTransactionCount,
    int Offset,
    int? NextOffset,
    string Csv);

/// <summary>
/// Summary of a household's local money state at one Revision, with counts and action cards.
/// </summary>
public sealed record LocalMoneyStateView(
    int SchemaVersion,
    Guid HouseholdId,
    string Revision,
    string AsOf,
    string PeriodLabel,
    string StatusLabel,
    string SummaryLine,
    string BoundaryLine,
    int TransactionCount,
    int CategoryReviewCount,
    int TransferReviewCount,
    int StaleBalanceCount,
    LocalOverviewView Overview,
    LocalMoneyStateCard[] Cards);

public sealed record LocalMoneyStateCard(
    string Id,
    string Title,
    string Body,
    string Action);
