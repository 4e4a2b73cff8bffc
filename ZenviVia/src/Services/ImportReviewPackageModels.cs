/*
 * Defines the serializable model of an import review package and the sign question and answer
 * records used during column mapping. The package is the root object: fingerprints, revision
 * tokens, source accounts tied to destinations by key, row decisions, transaction and entity
 * mutations, warnings and a receipt plan. Snapshot, summary and envelope types pair a package or
 * its metadata with a hash. ImportSignQuestion offers two ImportSignAnswer values, which format to
 * a "column|reading" string, parse back from it, and are checked against a mapping list.
 */
using ZenviVia.Services;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json.Serialization;

namespace ZenviVia.Services;

public sealed class ImportReviewPackage
{
    /// <summary>
    /// A newly constructed package starts at schema version 2.
    /// </summary>
    public int SchemaVersion { get; set; } = 2;
    public string PackageId { get; set; } = "";
    public string SourceFingerprint { get; set; } = "";
    public string StagedSourceFingerprint { get; set; } = "";
    public string NormalizationContractVersion { get; set; } = "";
    public string SourceKind { get; set; } = "";
    public string CurrencyCode { get; set; } = "";
    public DateTime CreatedAtUtc { get; set; }
    /// <summary>
    /// Nested objects and lists start out empty rather than null, so code building a fresh package
    /// can add to them directly.
    /// </summary>
    public ImportReviewRevisionSnapshot Revisions { get; set; } = new();
    public List<ImportReviewSourceAccount> SourceAccounts { get; set; } = [];
    /// <summary>
    /// Source accounts, entity mutations, warnings and receipt entities refer to these entries
    /// through their Key string.
    /// </summary>
    public List<ImportReviewDestinationRef> Destinations { get; set; } = [];
    public List<ImportReviewRowDecision> RowDecisions { get; set; } = [];
    public List<ImportReviewTransactionMutation> TransactionMutations { get; set; } = [];
    public List<ImportReviewEntityMutation> EntityMutations { get; set; } = [];
    public List<ImportReviewAccountSummary> AccountSummaries { get; set; } = [];
    public List<ImportReviewWarning> Warnings { get; set; } = [];
    public ImportReviewReceiptPlan ReceiptPlan { get; set; } = new();
}

public sealed class ImportReviewDestinationRef
{
    public string Key { get; set; } = "";
    public string Kind { get; set; } = "";
    public int? ExistingAccountId { get; set; }
    public string CreationOperationId { get; set; } = "";
    public string DisplayName { get; set; } = "";

    /// <summary>
    /// The key is "account:" followed by the id, so account 42 gives "account:42".
    /// CreationOperationId stays empty.
    /// </summary>
    public static ImportReviewDestinationRef Existing(int accountId, string displayName) =>
        new()
        {
            Key = $"account:{accountId}",
            Kind = "existing-account",
            ExistingAccountId = accountId,
            DisplayName = displayName,
        };

    /// <summary>
    /// The key is "create:" followed by the operation id, and ExistingAccountId stays null. Because
    /// of the two prefixes, keys from this factory and from Existing cannot be equal.
    /// </summary>
    public static ImportReviewDestinationRef Create(string operationId, string displayName) =>
        new()
        {
            Key = "create:" + operationId,
            Kind = "create-account",
            CreationOperationId = operationId,
            DisplayName = displayName,
        };
}

public sealed class ImportReviewSourceAccount
{
    public string SourceAccountRef { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string InventoryAction { get; set; } = "";
    public string DestinationKey { get; set; } = "";
    /// <summary>
    ///     Optional binding identifier for this source account; left out of the
    ///     serialized package when it is not set.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string? BindingId { get; set; }
    /// <summary>
    ///     True when the identity of this source account is ambiguous.
    /// </summary>
    public bool IdentityAmbiguous { get; set; }
    /// <summary>
    /// Name and value pairs, reusing the same field type as entity mutations.
    /// </summary>
    public List<ImportReviewMutationField> MetadataDecisions { get; set; } = [];
}

public sealed class ImportReviewRowDecision
{
    public string SourceRowIdentity { get; set; } = "";
    public string SourceAccountRef { get; set; } = "";
    public string Decision { get; set; } = "";
    public string TransactionOperationId { get; set; } = "";
}

public sealed class ImportReviewEntityMutation
{
    public string OperationId { get; set; } = "";
    public string EntityClass { get; set; } = "";
    public string Action { get; set; } = "";
    public string EntityKey { get; set; } = "";
    public string DestinationKey { get; set; } = "";
    public List<ImportReviewMutationField> Fields { get; set; } = [];
}

/// <summary>
/// Every value is stored as a string, whatever the type of the field it describes.
/// </summary>
public sealed class ImportReviewMutationField
{
    public string Name { get; set; } = "";
    public string Value { get; set; } = "";
}

public sealed class ImportReviewWarning
{
    public string Code { get; set; } = "";
    public string Severity { get; set; } = "";
    public string SourceAccountRef { get; set; } = "";
    public string DestinationKey { get; set; } = "";
    public string Message { get; set; } = "";
}

public sealed class ImportReviewRevisionSnapshot
{
    public string LedgerRevisionToken { get; set; } = "";
    public string AccountCatalogRevisionToken { get; set; } = "";
    public string ImportDependenciesRevisionToken { get; set; } = "";
    public List<ImportReviewTargetRevision> Targets { get; set; } = [];
}

public sealed class ImportReviewTargetRevision
{
    public string DestinationKey { get; set; } = "";
    public string RevisionToken { get; set; } = "";
}

public sealed class ImportReviewReceiptPlan
{
    public string OperationId { get; set; } = "";
    public List<ImportReviewReceiptEntityPlan> Entities { get; set; } = [];
}

public sealed class ImportReviewReceiptEntityPlan
{
    public string OperationId { get; set; } = "";
    public string EntityClass { get; set; } = "";
    public string EntityKey { get; set; } = "";
    public string DestinationKey { get; set; } = "";
    /// <summary>
    /// A planned count of writes for this entity, kept next to the entity's key and destination.
    /// </summary>
    public int ExpectedWriteCount { get; set; }
}

/// <summary>
/// Pairs a package with its hash string.
/// </summary>
public sealed record ImportReviewPackageSnapshot(ImportReviewPackage Package, string PackageHash);

/// <summary>
/// CreatedAtUtc is nullable here, unlike on the package, and IsReadable is carried next to the two
/// hash strings.
/// </summary>
public sealed record ImportReviewPackageSummary(
    string PackageId,
    string PackageHash,
    string StoredContentHash,
    DateTime? CreatedAtUtc,
    int TransactionCount,
    bool IsReadable);

/// <summary>
/// Holds the hash alongside the package it belongs to.
/// </summary>
internal sealed class ImportReviewPackageEnvelope
{
    public string PackageHash { get; set; } = "";
    public ImportReviewPackage Package { get; set; } = new();
}

/// <summary>
///     A sign answer stored as a mapping value: the structured
///     <c>column|reading</c> string.
/// </summary>
public sealed record ImportSignAnswer(int Column, string Reading)
{
    /// <summary>
    /// The column is formatted with the invariant culture, so the output does not depend on the
    /// current culture. Column 3 with "Amount (signed)" gives "3|Amount (signed)".
    /// </summary>
    public string Format() =>
        string.Create(CultureInfo.InvariantCulture, $"{Column}|{Reading}");

    /// <summary>
    ///     Reads back a structured sign-answer mapping value. Anything other than one
    ///     of the two fixed readings, or a missing or non-numeric column, is not an
    ///     answer and parses as null.
    /// </summary>
    public static ImportSignAnswer? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }
        // IndexOf finds the first pipe, and everything after it becomes the reading. A result of
        // -1 means there is no pipe. A result of 0 means the column part is empty. Both return
        // null.
        var separator = text.IndexOf('|');
        // NumberStyles.None rejects signs, spaces and separators, so "-1|…" and " 3|…" return
        // null. A parsed column is therefore never negative, and an overflowing number also
        // returns null.
        if (separator <= 0
            || !int.TryParse(
                text.AsSpan(0, separator), NumberStyles.None, CultureInfo.InvariantCulture, out var column))
        {
            return null;
        }
        var reading = text[(separator + 1)..];
        // An exact ordinal match, so a different case, extra spaces or a second pipe in the
        // reading all return null. "3|Amount (outflow)" parses to column 3.
        if (reading != "Amount (signed)"
            && reading != "Amount (outflow)")
        {
            return null;
        }
        return new ImportSignAnswer(column, reading);
    }

    /// <summary>
    ///     Whether the mapping holds this answer at its column.
    /// </summary>
    public bool Settles(IReadOnlyList<string> mapping) =>
        Column >= 0
        && Column < mapping.Count
        && string.Equals(mapping[Column], Reading, StringComparison.Ordinal);
}

/// <summary>
///     The sign question for an amount column whose sign is undefined: which column,
///     why, and the two unambiguous answers.
/// </summary>
public sealed record ImportSignQuestion(
    int AmountColumn,
    string ColumnLabel,
    ImportSignQuestionReason Reason,
    int PositiveCount,
    int NegativeCount,
    string CurrentField,
    string Message)
{
    /// <summary>
    /// Each answer targets AmountColumn with one of the two readings Parse accepts, so Format
    /// followed by Parse gives the answer back. This answer pairs purchases being positive with the
    /// outflow reading.
    /// </summary>
    public ImportSignAnswer PurchasesPositive => new(AmountColumn, "Amount (outflow)");

    /// <summary>
    /// This answer pairs purchases being negative with the signed reading.
    /// </summary>
    public ImportSignAnswer PurchasesNegative => new(AmountColumn, "Amount (signed)");
}
