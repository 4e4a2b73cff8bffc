/*
 * Result records for a comparison across stores: each metric gives one store's row count, amount
 * sum in cents and a DTO hash, and a report says whether the check was skipped, matched or
 * diverged, listing any differences found.
 */
namespace ZenviVia.Services;

public sealed record BusinessSqliteParityReport(
    bool Skipped,
    string Reason,
    bool IsMatch,
    IReadOnlyList<string> Differences,
    IReadOnlyList<BusinessSqliteParityMetric> Metrics)
{
    /// <summary>
    /// A skipped check still reports IsMatch as true, with no differences or metrics.
    /// </summary>
    public static BusinessSqliteParityReport Skip(string reason)
        => new(true, reason, true, Array.Empty<string>(), Array.Empty<BusinessSqliteParityMetric>());

    public static BusinessSqliteParityReport Match(
        string reason,
        IReadOnlyList<BusinessSqliteParityMetric> metrics)
        => new(false, reason, true, Array.Empty<string>(), metrics);

    public static BusinessSqliteParityReport Diverged(
        string reason,
        IReadOnlyList<string> differences,
        IReadOnlyList<BusinessSqliteParityMetric> metrics)
        => new(false, reason, false, differences, metrics);
}

public sealed record BusinessSqliteParityMetric(
    string Store,
    int RowCount,
    long AmountCentsSum,
    string DtoHash);

public sealed record BusinessSqliteReadSourceStatus(
    bool Enabled,
    bool UsingSqlite,
    string Reason,
    IReadOnlyList<BusinessSqliteParityMetric> Metrics);
