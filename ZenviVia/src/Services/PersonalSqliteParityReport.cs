/*
 * Static factories build parity results with consistent flag combinations. A deferred result is a
 * divergence whose single difference explains an unfinished restore.
 */
using Microsoft.Data.Sqlite;
using ZenviVia.Core;

namespace ZenviVia.Services;

/// <summary>
/// Outcome of comparing <c>personal.sqlite</c> with its other representation:
/// skipped, matched, or diverged with the differences found.
/// </summary>
public sealed record PersonalSqliteParityReport(
    bool Skipped,
    string? Reason,
    bool IsMatch,
    IReadOnlyList<string> Differences,
    IReadOnlyList<PersonalSqliteParityMetric> Metrics)
{
    /// <summary>
    /// A skipped check sets IsMatch to true and leaves both lists empty, so code that tests only
    /// IsMatch sees no divergence.
    /// </summary>
    public static PersonalSqliteParityReport Skip(string reason) =>
        new(true, reason, true, Array.Empty<string>(), Array.Empty<PersonalSqliteParityMetric>());

    public static PersonalSqliteParityReport Match(
        string reason,
        IReadOnlyList<PersonalSqliteParityMetric> metrics) =>
        new(false, reason, true, Array.Empty<string>(), metrics);

    public static PersonalSqliteParityReport Diverged(
        string reason,
        IReadOnlyList<string> differences,
        IReadOnlyList<PersonalSqliteParityMetric> metrics) =>
        new(false, reason, false, differences, metrics);

    public bool DeferredForIncompleteRestore { get; init; }

    /// <summary>
    /// Builds on Diverged, so IsMatch is false and Metrics is empty. The with-expression then sets
    /// the flag, which tells this case apart from a real mismatch.
    /// </summary>
    public static PersonalSqliteParityReport DeferredByIncompleteRestore(string reason) =>
        Diverged(
            reason,
            new[] { "personal.sqlite was not rebuilt: a restore in this data folder did not finish." },
            Array.Empty<PersonalSqliteParityMetric>()) with
        {
            DeferredForIncompleteRestore = true
        };
}
