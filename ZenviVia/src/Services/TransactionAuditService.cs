/*
 * Declares immutable records that capture a transaction and its splits as flat values, with
 * amounts held as strings, and mark optional members so System.Text.Json output omits them when
 * unset.
 */
using System;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZenviVia.Services;

/// <summary>
/// SourceRowIdentity and ReportExclusionOverride are written only when non-null, and
/// ReportExclusionOverride defaults to null.
/// </summary>
internal sealed record TransactionAuditFingerprint(
    int TransactionId,
    DateTime Date,
    int AccountId,
    string AccountName,
    string Amount,
    string Description,
    string Payee,
    int? CategoryId,
    string Subcategory,
    string Tags,
    string TransferGroupId,
    string Source,
    string Notes,
    bool ExcludedFromBudget,
    string CategorySource,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? SourceRowIdentity,
    TransactionAuditSplitFingerprint[] Splits,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    bool? ReportExclusionOverride = null);

/// <summary>
/// IsBusiness is omitted from JSON when false, its default.
/// </summary>
internal sealed record TransactionAuditSplitFingerprint(
    int CategoryId,
    string Amount,
    string Notes,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    bool IsBusiness = false);
