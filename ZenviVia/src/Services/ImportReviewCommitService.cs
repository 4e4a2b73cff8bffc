using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;

namespace ZenviVia.Services;

public sealed class ImportReviewCommitResult
{
    /// <summary>
    /// default! only silences the null warning. The properties stay null unless an initializer sets
    /// them.
    /// </summary>
    public ImportReviewPreview Summary { get; init; } = default!;
    public string ReceiptHash { get; init; } = default!;
    public int TransactionsInserted { get; init; }
    public int TransactionsUpdated { get; init; }
    public int BalanceSnapshotsInserted { get; init; }
    public int BalanceSnapshotsUpdated { get; init; }
}

/// <summary>Durable receipt returned to callers of commit-exact.</summary>
public sealed class ImportReviewCommitReceipt
{
    /// <summary>
    /// The init default applies only when the JSON lacks the field, so a stored receipt keeps
    /// whatever version it was written with. Because the JSON context disallows unmapped members, a
    /// receipt carrying fields this class lacks fails to parse rather than being silently trimmed.
    /// </summary>
    public string ReceiptVersion { get; init; } = "import-review-commit-receipt/v1";
    public string PackageId { get; init; } = default!;
    public string PackageHash { get; init; } = default!;
    /// <summary>Null while the receipt is pending; set when it is committed.</summary>
    public DateTime? CommittedAtUtc { get; init; }
    public int TransactionsInserted { get; init; }
    public int TransactionsUpdated { get; init; }
    public int BalanceSnapshotsInserted { get; init; }
    public int BalanceSnapshotsUpdated { get; init; }
    public int RowsMarkedSuperseded { get; init; }

    /// <summary>
    /// Versions 1 to 4 are read. Source-binding evidence needs version 3, and the source-neutral
    /// binding fields version 4, so a receipt written now carries 4.
    /// </summary>
    public int SchemaVersion { get; init; } = 4;
    public string StagedSourceFingerprint { get; init; } = default!;
    public string ReceiptOperationId { get; init; } = default!;
    public string TransactionPlanHash { get; init; } = default!;
    public string LedgerSource { get; init; } = default!;
    /// <summary>"pending" or "committed".</summary>
    public string CommitState { get; init; } = default!;
    public DateTime PreparedAtUtc { get; init; }
    public string ReviewedLedgerRevisionToken { get; init; } = default!;
    public string PlannedLedgerRevisionToken { get; init; } = default!;
    /// <summary>Empty while pending.</summary>
    public string CommittedLedgerRevisionToken { get; init; } = "";
    /// <summary>The four balance tokens stay null when the receipt holds no balances.</summary>
    public string? ReviewedBalanceRevisionToken { get; init; }
    public string? PlannedBalanceRevisionToken { get; init; }
    public string? CommittedBalanceRevisionToken { get; init; }
    public string? ReviewedNonBalanceDependenciesRevisionToken { get; init; }
    /// <summary>
    /// Bytes reserved for the stored receipt; settable because the pending and committed forms
    /// are given the same reservation after both are serialized.
    /// </summary>
    public long ReservedStoredBytes { get; set; }
    public int ReviewedRowCount { get; init; }
    public int PlannedTransactionCount { get; init; }
    public int CommittedTransactionCount { get; init; }
    public int ExactDuplicateCount { get; init; }
    public int PossibleOverlapKeptCount { get; init; }
    public int PossibleOverlapSkippedCount { get; init; }
    public int IgnoredRowCount { get; init; }
    public int UnreadableRowCount { get; init; }
    public List<ImportReviewDestinationRef> Destinations { get; init; } = [];
    public List<ImportReviewAccountSummary> AccountSummaries { get; init; } = [];
    public List<ImportReviewCommittedAccount> Accounts { get; init; } = [];
    /// <summary>
    /// Bindings and OfxBindingRegistryExistedAtPreparation are both null or both set; a legacy
    /// receipt below version 3 carries neither.
    /// </summary>
    public List<ImportReviewCommittedBinding>? Bindings { get; init; }
    public bool? OfxBindingRegistryExistedAtPreparation { get; init; }
    public List<ImportReviewCommittedBalance>? Balances { get; init; }
    public List<ImportReviewCommittedTransaction> Transactions { get; init; } = [];
}

/// <summary>Durable receipt record for scoped rollback preparation or completion.</summary>
internal sealed class ImportReviewScopedRollbackIntent
{
    /// <summary>
    /// Setters, not init, so the intent can be filled in step by step after construction.
    /// </summary>
    public string PackageId { get; set; } = default!;
    public string ReceiptHash { get; set; } = default!;
    public string PlanHash { get; set; } = default!;
    public DateTime PreparedAtUtc { get; set; }
    public List<int> TransactionIds { get; set; } = [];
    public List<ImportReviewRollbackTransactionIdentity> TransactionIdentities { get; set; } = [];
    public List<int> BalanceIds { get; set; } = [];
    public List<ImportReviewRollbackBalanceIdentity> BalanceIdentities { get; set; } = [];
    public List<ImportReviewRollbackBinding> BindingRemovals { get; set; } = [];
    public List<int> AccountIds { get; set; } = [];
    public List<ImportReviewRollbackAccountIdentity> AccountIdentities { get; set; } = [];
    public List<ImportReviewRollbackAccountReservation> AccountReservations { get; set; } = [];
    public List<ImportReviewRollbackRecord> UnreversibleRecords { get; set; } = [];
    /// <summary>
    /// A null list is omitted on write rather than written as null, so intents that never set it
    /// serialize without the property.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<ImportReviewChangedTransaction>? ChangedTransactions { get; set; }
    /// <summary>
    /// Also omitted while null. The same intent record serves both the preparation and the
    /// completion stages of a rollback.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ImportReviewScopedRollbackResult? CompletedResult { get; set; }
}

