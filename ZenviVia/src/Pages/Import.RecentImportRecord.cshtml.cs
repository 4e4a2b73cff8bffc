using ZenviVia.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using System.Globalization;
using System.Text.Json;
using ZenviVia;

namespace ZenviVia.Pages;

/// <summary>
/// One labeled coverage figure with its confidence and a link target.
/// </summary>
public sealed record ImportCoverageFact(
    string Label,
    string Value,
    string Confidence,
    string Href);

public sealed record ImportCoverageBucket(
    string Title,
    string AccountLabel,
    int Expected,
    int Fresh,
    string Status,
    string Guidance,
    string Tone);

/// <summary>
/// Coverage for one source: how many accounts are expected, how many are fresh, and which items are
/// still due.
/// </summary>
public sealed record ImportCoverageSource(
    string Title,
    string Detail,
    int Expected,
    int Fresh,
    string Tone,
    string Href,
    IReadOnlyList<string> DueItems)
{
    /// <summary>
    /// This is clamped at zero, so extra fresh sources never show as a negative due count: Expected
    /// 3 and Fresh 5 give 0.
    /// </summary>
    public int Due => Math.Max(0, Expected - Fresh);
}

public class RecentImport
{
    /// <summary>
    /// These values are stored in CommitState and compared ignoring case. Renaming one would leave
    /// existing records in no known state.
    /// </summary>
    public const string PendingState = "pending";
    public const string CommittedState = "committed";
    public const string UndoPendingState = "undo-pending";
    public const string ScopedRollbackPendingState = "scoped-rollback-pending";
    public const string ScopedRolledBackState = "scoped-rolled-back";

    public DateTime ImportedAt { get; set; }
    public string FileName { get; set; } = "";
    public string TargetType { get; set; } = "";
    public string AccountName { get; set; } = "";
    public int RowsWritten { get; set; }
    public int RowsSkipped { get; set; }
    public int RowsUnreadable { get; set; }
    public int AccountsCreated { get; set; }
    public int BalancesWritten { get; set; }
    public string ImportSource { get; set; } = "";
    public string ImportReviewPackageId { get; set; } = "";
    public string ImportReviewPackageHash { get; set; } = "";
    public string ImportReviewReceiptHash { get; set; } = "";
    public string ImportReviewRollbackPlanHash { get; set; } = "";
    /// <summary>
    /// A record whose JSON has no CommitState reads back as committed.
    /// </summary>
    public string CommitState { get; set; } = CommittedState;
    public int ScopedRollbackRemovedTransactions { get; set; }
    public int ScopedRollbackRemovedBalances { get; set; }
    public int ScopedRollbackRemovedAccounts { get; set; }
    public int ScopedRollbackRemovedBindings { get; set; }
    /// <summary>
    /// Result unavailable for a rollback known to have completed — a receipt
    /// written before completion counts existed, or one that could not be read
    /// back afterward. Without this, every completion was indistinguishable
    /// from "this operation removed nothing."
    /// </summary>
    public bool ScopedRollbackResultUnavailable { get; set; }
    /// <summary>
    /// The interrupted removal has to be reviewed against the current rows and
    /// confirmed again before it can continue.
    /// </summary>
    public bool ScopedRollbackNeedsReconfirmation { get; set; }
    public bool ScopedRollbackRestarted { get; set; }
    public bool ImportReviewReceiptRetired { get; set; }
    /// <summary>
    /// Hash of a saved rollback plan that could not be read; kept out of JSON.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string? ScopedRollbackIntentUnreadableHash { get; set; }
    public List<ZenviVia.Services.ImportReviewRollbackRecord> ScopedRollbackUnreversibleRecords { get; set; } = new();
    /// <summary>
    /// Rows this import added that have since been edited or reclassified.
    /// Persisted on the recent-import record itself so the disclosure survives
    /// a restart.
    /// </summary>
    public List<ZenviVia.Services.ImportReviewChangedTransaction> RemovedChangedTransactions { get; set; } = new ();
    /// <summary>
    /// The reversal plan that was confirmed.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public ZenviVia.Services.ImportReviewRollbackPreview? RollbackPreview { get; set; }
    public bool RemovedIncludingChanges { get; set; }
    /// <summary>
    /// Like the other JsonIgnore members, this lives only in memory and is empty after the record
    /// is reloaded.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public ZenviVia.Services.ImportReviewRemoveAllPreview? RemoveAllPreview { get; set; }
    public int PromoteBusinessAccountId { get; set; }
    /// <summary>
    /// True while the import is appended but not yet finalized.
    /// </summary>
    public bool IsPending => string.Equals(CommitState, PendingState, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// An undo was started and has not been finished.
    /// </summary>
    public bool IsUndoPending => string.Equals(CommitState, UndoPendingState, StringComparison.OrdinalIgnoreCase);

    /// <summary>An interrupted scoped rollback; unfinished state is never committed canon.</summary>
    public bool IsScopedRollbackPending => string.Equals(CommitState, ScopedRollbackPendingState, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A scoped rollback has completed. It remains separate from an import undo
    /// so its result is never reported as one.
    /// </summary>
    public bool IsScopedRolledBack => string.Equals(CommitState, ScopedRolledBackState, StringComparison.OrdinalIgnoreCase);

    /// <summary>Everything that must hold still while a move, finalize, or rollback is in flight.</summary>
    public bool IsInFlight => IsPending || IsUndoPending || IsScopedRollbackPending;

    /// <summary>
    /// Both "business" and "mileage" show as Mileage. Other non-blank types are title-cased with
    /// the invariant culture, so "loans" becomes "Loans". Null or blank shows as "Import".
    /// </summary>
    public string TargetLabel => (TargetType ?? "").Trim() switch
    {
        var t when t.Equals("balances", StringComparison.OrdinalIgnoreCase) => "Balances",
        var t when t.Equals("business", StringComparison.OrdinalIgnoreCase) || t.Equals("mileage", StringComparison.OrdinalIgnoreCase) => "Mileage",
        var t when t.Equals("equity", StringComparison.OrdinalIgnoreCase) => "Equity",
        var t when t.Equals("holdings", StringComparison.OrdinalIgnoreCase) => "Holdings",
        var t when t.Equals("account-inventory", StringComparison.OrdinalIgnoreCase) => "Account inventory",
        var t when t.Equals("transactions", StringComparison.OrdinalIgnoreCase) => "Transactions",
        var t => string.IsNullOrWhiteSpace(t) ? "Import" : CultureInfo.InvariantCulture.TextInfo.ToTitleCase(t)
    };

    /// <summary>
    /// Undo is offered only for settled transaction and account-inventory imports
    /// that changed something, have a known source, and, when reviewed, a receipt.
    /// </summary>
    public bool CanUndo =>
        !IsInFlight
        && !IsScopedRolledBack
        && (string.Equals(TargetType, "transactions", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(TargetType, "account-inventory", StringComparison.OrdinalIgnoreCase))
        && (RowsWritten > 0 || AccountsCreated > 0 || BalancesWritten > 0)
        && !string.IsNullOrWhiteSpace(ImportSource)
        && (string.IsNullOrWhiteSpace(ImportReviewPackageId) || !string.IsNullOrWhiteSpace(ImportReviewReceiptHash));

    /// <summary>
    /// Builds the single status line for this import, covering interruption, scoped rollback and
    /// plain import outcomes.
    /// </summary>
    public string ResultLabel
    {
        get
        {
            // The checks run in priority order: an interrupted operation wins over any stored
            // counts, and a finished scoped rollback wins over the original import counts, so
            // moving a branch changes which message a record shows.
            if (IsPending)
                return "Import interrupted — checking the ledger";
            if (IsUndoPending)
                return "Undo interrupted — finishing cleanup";
            if (IsScopedRollbackPending)
                return string.IsNullOrEmpty(ScopedRollbackIntentUnreadableHash)
                    ? RemovedIncludingChanges
                        ? "Removal interrupted — finishing safely"
                        : "Scoped rollback interrupted — finishing safely"
                    : "Removal stopped: BrimeMex can't read its saved plan";

            if (IsScopedRolledBack)
            {
                // The restarted case must come before the plain unavailable case, since both flags
                // can be true together.
                if (ScopedRollbackResultUnavailable && ScopedRollbackRestarted)
                    return "Removal stopped and its plan was set aside · BrimeMex can't tell how many records it removed, so check this account's transactions";
                if (ScopedRollbackResultUnavailable)
                    return "Scoped rollback finished · final counts unavailable from an earlier app version";
                if (RemovedIncludingChanges)
                    return RemoveAllResultLabel();
                var scopedHistoricalParts = new List<string>();
                // Each part appears only when its count is above zero, and the singular is used
                // only at exactly 1. N0 uses the current culture, so 1234 shows as "1,234" under
                // en-US.
                if (ScopedRollbackRemovedTransactions > 0) scopedHistoricalParts.Add($"{ScopedRollbackRemovedTransactions:N0} transaction{(ScopedRollbackRemovedTransactions == 1 ? "" : "s")}");
                if (ScopedRollbackRemovedBalances > 0) scopedHistoricalParts.Add($"{ScopedRollbackRemovedBalances:N0} balance{(ScopedRollbackRemovedBalances == 1 ? "" : "s")}");
                if (ScopedRollbackRemovedAccounts > 0) scopedHistoricalParts.Add($"{ScopedRollbackRemovedAccounts:N0} account{(ScopedRollbackRemovedAccounts == 1 ? "" : "s")}");
                if (ScopedRollbackRemovedBindings > 0) scopedHistoricalParts.Add($"{ScopedRollbackRemovedBindings:N0} source binding{(ScopedRollbackRemovedBindings == 1 ? "" : "s")}");
                // The not-undone count is always shown, so an empty list reads "0 records not
                // undone". With no removals this gives "Scoped rollback · no unchanged records
                // removed · 0 records not undone".
                return $"Scoped rollback · {(scopedHistoricalParts.Count == 0 ? "no unchanged records" : string.Join(", ", scopedHistoricalParts))} removed · {ScopedRollbackUnreversibleRecords.Count:N0} record{(ScopedRollbackUnreversibleRecords.Count == 1 ? "" : "s")} not undone";
            }

            // Reached only when nothing is in flight and no scoped rollback has finished.
            if (ScopedRollbackNeedsReconfirmation && ScopedRollbackRestarted)
                return "Removal restarted. Some of its records may already be gone. Review the current rows and confirm again.";
            if (ScopedRollbackNeedsReconfirmation)
                return "Removal interrupted before any records were removed. Review the current rows and confirm again.";

            var parts = new List<string>();
            if (AccountsCreated > 0) parts.Add($"{AccountsCreated:N0} account{(AccountsCreated == 1 ? "" : "s")} created");
            if (BalancesWritten > 0) parts.Add($"{BalancesWritten:N0} balance{(BalancesWritten == 1 ? "" : "s")} added");
            if (RowsWritten > 0)     parts.Add($"{RowsWritten:N0} added");
            if (RowsSkipped > 0)     parts.Add($"{RowsSkipped:N0} skipped/refreshed");
            if (RowsUnreadable > 0)  parts.Add($"{RowsUnreadable:N0} not read");
            // If every count is zero or less, this shows "No rows changed".
            return parts.Count == 0 ? "No rows changed" : string.Join(" · ", parts);
        }
    }

    /// <summary>
    /// Summarizes a removal that also took out transactions changed since import.
    /// </summary>
    private string RemoveAllResultLabel()
    {
        int cleared = ScopedRollbackRemovedTransactions;
        int changed = RemovedChangedTransactions.Count;
        // Any kept record whose class is exactly "transaction" (case-sensitive) drops the word
        // "all" from the count.
        bool clearedNoTransactions = ScopedRollbackUnreversibleRecords.Any(record => string.Equals(record.EntityClass, "transaction", StringComparison.Ordinal));
        var parts = new List<string>
        {
            $"Removed {(clearedNoTransactions ? "" : "all ")}{cleared:N0} transaction{(cleared == 1 ? "" : "s")}" +
            $", including {changed:N0} changed since import"
        };
        if (ScopedRollbackRemovedBalances > 0)  parts.Add($"{ScopedRollbackRemovedBalances:N0} balance{(ScopedRollbackRemovedBalances == 1 ? "" : "s")} removed");
        if (ScopedRollbackRemovedAccounts > 0)  parts.Add($"{ScopedRollbackRemovedAccounts:N0} account{(ScopedRollbackRemovedAccounts == 1 ? "" : "s")} removed");
        if (ScopedRollbackRemovedBindings > 0)  parts.Add($"{ScopedRollbackRemovedBindings:N0} source binding{(ScopedRollbackRemovedBindings == 1 ? "" : "s")} removed");
        if (ScopedRollbackUnreversibleRecords.Count > 0) parts.Add($"{ScopedRollbackUnreversibleRecords.Count:N0} record{(ScopedRollbackUnreversibleRecords.Count == 1 ? "" : "s")} kept");
        return string.Join(" · ", parts);
    }
}
