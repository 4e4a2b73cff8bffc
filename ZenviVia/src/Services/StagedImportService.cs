/*
 * Holds the init-only data shapes for a staged import and for its review. A StagedImportBatch
 * carries source accounts, balances, transactions and unreadable rows. The review side pairs an
 * ImportReviewPreview with the ImportReviewChoices answered against it: both carry PreviewId and
 * PreviewToken. Rows, overlaps and candidate identities all link to a source account by matching
 * SourceAccountRef strings, and to a row by SourceRowKey, not by object references. Every string
 * property starts empty and every list starts empty, so only Binding, NewAccount and the nullable
 * numbers can be null.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZenviVia.Services;

#pragma warning disable CS1591

/// <summary>
/// Nested rows are not stored under their account; each row names its account through
/// SourceAccountRef, so that text has to equal an entry in SourceAccounts to be grouped with it.
/// </summary>
public sealed class StagedImportBatch
{
    public string SourceFingerprint { get; init; } = "";
    public string StagedSourceFingerprint { get; init; } = "";
    public string NormalizationContractVersion { get; init; } = "";
    public string SourceKind { get; init; } = "";
    public string CurrencyCode { get; init; } = "";
    public List<StagedImportSourceAccount> SourceAccounts { get; init; } = [];
    public List<StagedImportBalance> Balances { get; init; } = [];
    public List<StagedImportTransaction> Transactions { get; init; } = [];
    public List<StagedImportUnreadableRow> UnreadableRows { get; init; } = [];
}

public sealed class StagedImportBalance
{
    public string SourceAccountRef { get; init; } = "";
    public string SourceBalanceKey { get; init; } = "";
    public DateTime AsOfDate { get; init; }
    public decimal Balance { get; init; }
    /// <summary>
    /// These two figures are nullable, so a balance can omit them, whereas Balance itself defaults
    /// to zero when not set.
    /// </summary>
    public decimal? VestedBalance { get; init; }
    public decimal? LoanOutstanding { get; init; }
    public string Notes { get; init; } = "";
}

public sealed class StagedImportSourceAccount
{
    public string SourceAccountRef { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public bool IdentityAmbiguous { get; init; }
    public bool UseManualContentIdentity { get; init; }
    /// <summary>
    /// Optional, so an account can be staged with no binding at all.
    /// </summary>
    public StagedImportSourceBinding? Binding { get; init; }
}

public sealed class StagedImportSourceBinding
{
    public string BindingId { get; init; } = "";
    public string SourceAccountKey { get; init; } = "";
    public string InstitutionKey { get; init; } = "";
    public string SourceRowIdentityScheme { get; init; } = "";
}

public sealed class StagedImportTransaction
{
    public string SourceAccountRef { get; init; } = "";
    /// <summary>
    /// Together with SourceAccountRef this forms the row's key, the same pair used by overlap
    /// choices, overlap requirements and candidate identities.
    /// </summary>
    public string SourceRowKey { get; init; } = "";
    public DateTime Date { get; init; }
    public string Description { get; init; } = "";
    public string Payee { get; init; } = "";
    public string SourceCategory { get; init; } = "";
    public string Notes { get; init; } = "";
    public decimal Amount { get; init; }
}

/// <summary>
/// An unreadable row keeps only where it came from and a reason code, with no date or amount.
/// </summary>
public sealed class StagedImportUnreadableRow
{
    public string SourceAccountRef { get; init; } = "";
    public string SourceRowKey { get; init; } = "";
    public string ReasonCode { get; init; } = "";
}

public sealed class ImportReviewChoices
{
    public string PreviewId { get; init; } = "";
    public string PreviewToken { get; init; } = "";
    public List<ImportReviewSourceAccountChoice> SourceAccounts { get; init; } = [];
    public List<ImportReviewOverlapChoice> PossibleOverlaps { get; init; } = [];
}

public sealed class ImportReviewSourceAccountChoice
{
    public string SourceAccountRef { get; init; } = "";
    public string InventoryAction { get; init; } = "";
    /// <summary>
    /// Both targets are optional and independent, so a choice may name an existing account,
    /// describe a new one, both, or neither.
    /// </summary>
    public int? ExistingAccountId { get; init; }
    public ImportReviewNewAccountChoice? NewAccount { get; init; }
}

public sealed class ImportReviewNewAccountChoice
{
    public string AccountName { get; init; } = "";
    public string Institution { get; init; } = "";
    public string AccountType { get; init; } = "";
    public string AccountSubtype { get; init; } = "";
    public string Owner { get; init; } = "";
    public string Notes { get; init; } = "";
}

public sealed class ImportReviewOverlapChoice
{
    public string SourceAccountRef { get; init; } = "";
    public string SourceRowKey { get; init; } = "";
    /// <summary>
    /// Decision is plain text with no fixed set of values in these types.
    /// </summary>
    public string Decision { get; init; } = "";
}

public sealed class ImportReviewPreview
{
    public string PreviewId { get; init; } = "";
    public string PreviewToken { get; init; } = "";
    public List<ImportReviewOverlapRequirement> RequiredOverlaps { get; init; } = [];

    public List<ImportReviewCandidateIdentity> CandidateIdentities { get; init; } = [];
}

public sealed class ImportReviewCandidateIdentity
{
    public string SourceAccountRef { get; init; } = "";
    public string SourceRowKey { get; init; } = "";
    public string SourceRowIdentity { get; init; } = "";
}

#pragma warning restore CS1591
