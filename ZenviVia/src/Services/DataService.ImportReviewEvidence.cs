/*
 * Adds private nested types to DataService that carry import-review state: an account reservation,
 * a per-binding plan, ID sets gathered for bindings and ledger rows, a serialized commit receipt
 * with its hash and stored JSON, and a projected ledger with its planned revision token. The types
 * hold data, and the evidence records add small checks and factories for classifying an outcome.
 */
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using ZenviVia.FinanceCore;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace ZenviVia.Services;

/// <summary>
/// Provides database access and data operations for the ZenviVia application.
/// </summary>
public partial class DataService
{
    private readonly partial struct DatedLotRefresh : IEquatable<DatedLotRefresh>
    {
        /// <summary>
        /// Two values are equal when their eqa flags match; no other member is compared.
        /// </summary>
        public bool Equals(DatedLotRefresh other) =>
            EqualityComparer<bool>.Default.Equals(eqa, other.eqa);

        public void Deconstruct(out bool BasisReplaced)
        {
            BasisReplaced = this.BasisReplaced;
        }
    }

    private sealed record ImportAccountReservation(
        string OperationId,
        int AccountId,
        string State);

    private sealed record ImportReviewBindingPlan(
        string BindingId,
        string DestinationKey,
        int AccountId,
        string SourceAccountKey,
        string InstitutionKey,
        AccountSourceBindingRecord? GenericBinding);

    private sealed record ImportReviewBindingEvidence(
        HashSet<string> ExactBindingIds,
        HashSet<string> ExactAccountSourceBindingIds,
        string FailureMessage)
    {
        /// <summary>
        /// True only when both ID sets hold exactly plannedCount entries; as hash sets, a repeated
        /// ID counts once, so plannedCount 3 with sets of sizes 3 and 2 gives false.
        /// </summary>
        public bool AllExact(int plannedCount) =>
            ExactBindingIds.Count == plannedCount &&
            ExactAccountSourceBindingIds.Count == plannedCount;
    }

    private sealed record SerializedImportReviewCommitReceipt(
        ImportReviewCommitReceipt Frozen,
        string ReceiptHash,
        string StoredJson);

    private sealed record ImportReviewLedgerProjection(
        List<LedgerTransaction> Rows,
        string LedgerText,
        string PlannedLedgerRevisionToken);

    private sealed record ImportReviewLedgerEvidence(
        string State,
        IReadOnlyList<int> TransactionIds,
        string FailureMessage)
    {
        /// <summary>
        /// State is "none", "all" or "inconsistent"; only All carries transaction IDs and only
        /// Inconsistent carries a message.
        /// </summary>
        public static ImportReviewLedgerEvidence None() =>
            new("none", Array.Empty<int>(), "");

        public static ImportReviewLedgerEvidence All(IReadOnlyList<int> transactionIds) =>
            new("all", transactionIds, "");

        public static ImportReviewLedgerEvidence Inconsistent(string message) =>
            new("inconsistent", Array.Empty<int>(), message);
    }

}
