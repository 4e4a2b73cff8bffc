using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ZenviVia.Services;

/// <summary>
/// Per source account counts and money totals of a reviewed package, repeated in its commit
/// receipt.
/// </summary>
public sealed class ImportReviewAccountSummary
{
    public string SourceAccountRef { get; set; } = "";
    public string DestinationKey { get; set; } = "";
    public int ReviewedRowCount { get; set; }
    public int AcceptedRowCount { get; set; }
    public int IgnoredRowCount { get; set; }
    public int UnreadableRowCount { get; set; }
    public int ExactDuplicateCount { get; set; }
    public int PossibleOverlapCount { get; set; }
    /// <summary>Null when the account has no accepted row.</summary>
    public DateTime? EarliestDate { get; set; }
    public DateTime? LatestDate { get; set; }
    public decimal Inflow { get; set; }
    public decimal Outflow { get; set; }
    public decimal SignedNet { get; set; }
    /// <summary>The three attention counts are left out of the JSON while zero.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int UnresolvedCategoryCount { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int TransferAttentionCount { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int PairedTransferCount { get; set; }
}

/// <summary>
/// One ledger row a reviewed package will write, with the category and transfer evidence it was
/// reviewed with.
/// </summary>
public sealed class ImportReviewTransactionMutation
{
    public string OperationId { get; set; } = "";
    public string SourceAccountRef { get; set; } = "";
    public string DestinationKey { get; set; } = "";
    public DateTime Date { get; set; }
    public decimal Amount { get; set; }
    public string Description { get; set; } = "";
    public string Payee { get; set; } = "";
    public int? CategoryId { get; set; }
    public string Subcategory { get; set; } = "";
    public string Tags { get; set; } = "";
    public string TransferGroupId { get; set; } = "";
    public string Source { get; set; } = "";
    public string Notes { get; set; } = "";
    public bool ExcludedFromBudget { get; set; }
    public string CategorySource { get; set; } = "";
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SourceCategory { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SourceCategoryResolution { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ResolvedCategoryName { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? TransferAttentionCode { get; set; }
    public string? SourceRowIdentity { get; set; }
}

/// <summary>
/// One ledger transaction written by a committed import, with the fields the rollback compares.
/// TransactionId and ActualWriteCount are 0 while the receipt is pending.
/// </summary>
public sealed class ImportReviewCommittedTransaction
{
    public string OperationId { get; set; } = "";
    public string? SourceRowIdentity { get; set; }
    public string DestinationKey { get; set; } = "";
    public int AccountId { get; set; }
    public int TransactionId { get; set; }
    public int ActualWriteCount { get; set; }
    public List<ImportReviewMutationField> Fields { get; set; } = [];
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? TransferAttentionCode { get; set; }
    /// <summary>Set only together with TransferAttentionCode.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? TransferEvidence { get; set; }
}

/// <summary>
/// One account-source binding written by a committed import. CreatedByReceipt tells whether
/// undoing the receipt may remove the binding; the source-neutral fields come with version 4.
/// </summary>
public sealed class ImportReviewCommittedBinding
{
    public string OperationId { get; set; } = "";
    public string DestinationKey { get; set; } = "";
    public int AccountId { get; set; }
    public int ActualWriteCount { get; set; }
    public bool CreatedByReceipt { get; set; }
    public string? SourceKind { get; set; }
    public string? SourceIdentityVersion { get; set; }
    public string? NormalizationVersion { get; set; }
    public string? OfficialName { get; set; }
    public DateTime? FirstSeenUtc { get; set; }
    public List<ImportReviewMutationField> Fields { get; set; } = [];
}

/// <summary>
/// Stored form of a receipt: the hash is kept beside it so what is read back can be checked.
/// </summary>
internal sealed class ImportReviewCommitReceiptEnvelope
{
    public string ReceiptHash { get; set; } = "";
    public ImportReviewCommitReceipt Receipt { get; set; } = new();
}

/// <summary>Why an amount column's sign has to be asked.</summary>
public enum ImportSignQuestionReason
{
    UnconfirmedPreset,
    SharedLayout,
    FlippedUnverified,
    CardDestination
}

/// <summary>
/// A staged row that matches ledger rows closely enough that the reviewer must keep or skip it.
/// Matches are listed by date, then transaction id.
/// </summary>
public sealed class ImportReviewOverlapRequirement
{
    public string SourceAccountRef { get; init; } = "";
    public string SourceRowKey { get; init; } = "";
    public int DestinationAccountId { get; init; }
    public DateTime Date { get; init; }
    public decimal Amount { get; init; }
    public string Description { get; init; } = "";
    public List<ImportReviewOverlapMatch> Matches { get; init; } = [];
}

/// <summary>One ledger row an overlap requirement matches; MatchKey hashes its identifying fields.</summary>
public sealed class ImportReviewOverlapMatch
{
    public string MatchKey { get; init; } = "";
    public DateTime Date { get; init; }
    public decimal Amount { get; init; }
    public string Description { get; init; } = "";
    public string Payee { get; init; } = "";
}
