/*
 * Declares small immutable records used inside DataService to carry import previews, intermediate
 * rows and a cache key, each compared by value as records are.
 */
using System.Data;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Data.Sqlite;
using ZenviVia.Core;

namespace ZenviVia.Services;

public partial class DataService
{
    public sealed partial record LedgerAppendReview(
        int WouldAdd,
        int WouldSkipDuplicate,
        bool[] IsExactDuplicate,
        LedgerTransaction[][] PossibleCrossSourceMatches)
    {
        /// <summary>
        /// Rebuilt on every access, with one flag per entry of PossibleCrossSourceMatches that is
        /// true when that entry has at least one match.
        /// </summary>
        public bool[] IsPossibleCrossSourceOverlap =>
            PossibleCrossSourceMatches.Select(matches => matches.Length > 0).ToArray();
    }

    private sealed record AccountBalanceImportProjection(
        IReadOnlyList<AccountBalance> RowsToAdd,
        int Skipped,
        IReadOnlyList<bool> IsDuplicate);

    private readonly record struct BudgetSpendRow(DateTime Date, string Category, decimal Amount);

    private readonly record struct NextDollarPosition(
        decimal HouseholdIncome,
        bool IncomeBelowProfit,
        decimal Magi,
        decimal MedicareBasis,
        decimal W2OasdiWages,
        bool? IsSstb);

    private sealed record CorrectionCsvRow(
        int Start,
        int End,
        int EndWithNewline,
        Dictionary<string, string> Values);

    private sealed record CorrectionCsv(string[] Columns, List<CorrectionCsvRow> Rows);
    /// <summary>
    /// Record equality compares all three members, so a change in either stamp or in the generation
    /// yields an unequal key.
    /// </summary>
    private sealed record BusinessSqliteReadSnapshotCacheKey(
        string SqliteStamp,
        string FlatStamp,
        long FinancialGeneration);
}
