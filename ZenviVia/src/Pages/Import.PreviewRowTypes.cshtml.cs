/*
 * Declares the data shapes that the import page model works with: a summary of a finished import,
 * readout items, preview view-model classes for per-account review totals, rows that may overlap
 * existing transactions and manual account inventory rows, and records for blocked cleanups and
 * per-account import needs. These types carry values only and have no behavior of their own, so
 * any rule about their contents lies with whatever code fills them.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
namespace ZenviVia.Pages;

[RequestSizeLimit(115_343_360)]
public partial class ImportModel : PageModel
{

    /// <summary>
    /// Every parameter after File has a default, so a summary can be built from its seven leading
    /// values alone; the warning and recurring arrays then stay null rather than empty, and readers
    /// must allow for that.
    /// </summary>
    public record ImportSummary(int Added, int Dup, int Unreadable, string Account, string Source,
                                string Target, string File, int OptionalWarningCount = 0,
                                string[]? OptionalWarnings = null, int Uncategorized = 0,
                                string[]? Recurring = null, int HistorySkipped = 0, string? LayoutOfferId = null);

    public record ImportReadoutItem(string Confidence, string Label, string Detail, string Tone);

    public partial class ImportPreviewVm
    {
        /// <summary>
        /// Nullable EarliestDate and LatestDate let a summary leave its date range unset.
        /// </summary>
        public sealed class AccountReviewSummary
        {
            public string SourceAccountName { get; set; } = "";
            public string DestinationAccountName { get; set; } = "";
            public int ReviewedRowCount { get; set; }
            public int AcceptedRowCount { get; set; }
            public int IgnoredRowCount { get; set; }
            public int UnreadableRowCount { get; set; }
            public int ExactDuplicateCount { get; set; }
            public int PossibleOverlapCount { get; set; }
            public DateTime? EarliestDate { get; set; }
            public DateTime? LatestDate { get; set; }
            public decimal Inflow { get; set; }
            public decimal Outflow { get; set; }
            /// <summary>
            /// SignedNet is set on its own and not computed from Inflow and Outflow, so nothing
            /// here keeps the three values consistent.
            /// </summary>
            public decimal SignedNet { get; set; }
            public int UnresolvedCategoryCount { get; set; }
            public int TransferAttentionCount { get; set; }
            public int PairedTransferCount { get; set; }
        }

        public sealed class PossibleOverlapRow
        {
            public string DecisionKey { get; set; } = "";
            public string Date { get; set; } = "";
            public string Payee { get; set; } = "";
            public decimal Amount { get; set; }
            /// <summary>
            /// Starts as an empty list, so a new row has no matches but is not null unless it is
            /// reassigned.
            /// </summary>
            public List<ExistingOverlapRow> ExistingMatches { get; set; } = [];
        }

        public sealed class ManualAccountInventoryReviewRow
        {
            public string AccountName { get; set; } = "";
            public string Institution { get; set; } = "";
            public string AccountType { get; set; } = "";
            public string AccountSubtype { get; set; } = "";
            public string Owner { get; set; } = "";
            public bool Closed { get; set; }
            public decimal? Balance { get; set; }
            /// <summary>
            /// Balance and BalanceAsOf are nullable independently, so either one can be present
            /// without the other.
            /// </summary>
            public DateTime? BalanceAsOf { get; set; }
        }

        public sealed class ExistingOverlapRow
        {
            public string Date { get; set; } = "";
            public string Payee { get; set; } = "";
            public decimal Amount { get; set; }
            public string Source { get; set; } = "";
        }
    }

    private sealed partial record CoreReviewSource(
        string SourceAccountRef,
        string[] DisplayNames,
        int[] DestinationAccountIds,
        string[] DestinationDisplayNames);

    /// <summary>
    /// UnreadableEntries may be null, while UnreconcilableEntries always holds a count.
    /// </summary>
    public sealed record BlockedCleanup(string StagingId, int? UnreadableEntries, int UnreconcilableEntries);

    /// <summary>
    /// Fresh and FreshFromManualBalance are separate flags, so an account can carry either one or
    /// both.
    /// </summary>
    private sealed record AccountImportNeed(
        string AccountName,
        string SourceLabel,
        string Cadence,
        string DownloadLabel,
        bool Fresh,
        bool FreshFromManualBalance);
}
