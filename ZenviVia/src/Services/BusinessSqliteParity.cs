/*
 * Records that describe a parity check for business.sqlite: each store gets a metric with its row
 * count, its amount sum in cents and a DTO hash. The report's factory methods fix the flag
 * combinations: Skip marks a skipped check that still counts as a match, Match and Diverged mark a
 * check that ran, and DeferredByIncompleteRestore builds a diverged report with one fixed
 * difference line and no metrics.
 */
namespace ZenviVia.Services;

public sealed record BusinessSqliteParityReport(
    bool Skipped,
    string Reason,
    bool IsMatch,
    IReadOnlyList<string> Differences,
    IReadOnlyList<BusinessSqliteParityMetric> Metrics)
{
    public static BusinessSqliteParityReport Skip(string reason)
        => new(true, reason, true, Array.Empty<string>(), Array.Empty<BusinessSqliteParityMetric>());

    public static BusinessSqliteParityReport Match(string reason, IReadOnlyList<BusinessSqliteParityMetric> metrics)
        => new(false, reason, true, Array.Empty<string>(), metrics);

    public static BusinessSqliteParityReport Diverged(
        string reason,
        IReadOnlyList<string> differences,
        IReadOnlyList<BusinessSqliteParityMetric> metrics)
        => new(false, reason, false, differences, metrics);

    /// <summary>
    /// Set when a restore in this data folder did not finish, so <c>business.sqlite</c> was not
    /// rebuilt and the divergence is deferred rather than a defect.
    /// </summary>
    public bool DeferredForIncompleteRestore { get; init; }

    /// <summary>
    /// The with expression copies the Diverged result and sets the init-only flag, because the
    /// positional constructor has no parameter for it. IsMatch stays false, so callers must test
    /// the flag to tell a deferral from a real mismatch.
    /// </summary>
    public static BusinessSqliteParityReport DeferredByIncompleteRestore(string reason)
        => Diverged(
               reason,
               new[] { "business.sqlite was not rebuilt: a restore in this data folder did not finish." },
               Array.Empty<BusinessSqliteParityMetric>())
           with
           { DeferredForIncompleteRestore = true };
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
