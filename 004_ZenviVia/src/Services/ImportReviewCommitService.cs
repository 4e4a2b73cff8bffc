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
    public ImportReviewPreviewSummary Summary { get; init; } = default!;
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
    public DateTime CommittedAtUtc { get; init; }
    public int TransactionsInserted { get; init; }
    public int TransactionsUpdated { get; init; }
    public int BalanceSnapshotsInserted { get; init; }
    public int BalanceSnapshotsUpdated { get; init; }
    public int RowsMarkedSuperseded { get; init; }
}

/// <summary>Durable receipt record for scoped rollback preparation or completion.</summary>
public sealed class ImportReviewScopedRollbackIntent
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

[JsonSerializable(typeof(ImportReviewPackage))]
[JsonSerializable(typeof(ImportReviewPackageEnvelope))]
[JsonSerializable(typeof(ImportReviewCommitReceipt))]
[JsonSerializable(typeof(ImportReviewCommitReceiptEnvelope))]
[JsonSerializable(typeof(ImportReviewScopedRollbackIntent))]
[JsonSerializable(typeof(ImportReviewScopedRollbackIntentEnvelope))]
[JsonSerializable(typeof(AccountSourceMutationIntent))]
[JsonSerializable(typeof(AccountSourceMutationIntentEnvelope))]
[JsonSerializable(typeof(AccountStatementRegistry))]
[JsonSerializable(typeof(AccountSourceTransactionStateRegistry))]
[JsonSourceGenerationOptions(UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow)]
internal sealed partial class ImportReviewPackageJsonContext : JsonSerializerContext;
