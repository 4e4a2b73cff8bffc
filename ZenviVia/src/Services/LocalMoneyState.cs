/*
 * Carries one slice of a household's monthly transaction CSV, with its offset and an optional next
 * offset.
 */
namespace ZenviVia.Services;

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
