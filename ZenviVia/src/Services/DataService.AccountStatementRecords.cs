/*
 * Declares nested record types for the DataService partial class: immutable inputs and rows for
 * account statement matching, an estimated tax deadline state with one derived flag, and a public
 * result for auto-resolve. None of them hold behaviour beyond that flag.
 */
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.ComponentModel.DataAnnotations;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZenviVia.FinanceCore;
using Microsoft.Data.Sqlite;

namespace ZenviVia.Services
{
    public partial class DataService
    {
        private sealed partial record ImportReviewProvenanceEvidence
        {
        }

        private sealed record AccountStatementInputSnapshot(
            Account Account,
            IReadOnlyList<LedgerTransaction> LedgerRows,
            IReadOnlyList<AccountBalance> ClosingBalances,
            IReadOnlyList<AccountSourceTransactionAttention> SourceAttention,
            string ActualStatementHash,
            string OverlapFingerprint,
            string InputHash);

        /// <summary>
        /// Amounts are whole minor units in a long, so matching compares integers rather than
        /// decimals.
        /// </summary>
        private sealed record AccountStatementLedgerMatchRow(int TransactionId, DateTime Date, long AmountMinorUnits, string NormalizedDescription);

        private sealed record AccountStatementOverlapWindow(string PeriodId, DateTime Start, DateTime End, DateTime MemberStart, DateTime MemberEnd);

        private readonly record struct EstimatedTaxDeadlineState(bool Satisfied, bool FromInstallment, decimal RemainingDollars, decimal CoveredDollars, decimal PaidInPeriodDollars)
        {
            /// <summary>
            /// Requires both the installment source and a positive amount, so FromInstallment true
            /// with Covered 0 and Paid 0 yields false.
            /// </summary>
            public bool HasRecordedEvidence => FromInstallment && (CoveredDollars > 0m || PaidInPeriodDollars > 0m);
        }

        public record AutoResolveResult(int StubsResolved, int TransactionsRePointed, List<string> ResolvedNames);

    }
}
