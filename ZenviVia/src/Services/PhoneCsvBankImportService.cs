/*
 * Immutable records describe a CSV import: each parsed row with its status, routes from source
 * account names to account ids, a diagnosis with counts and an optional refusal, and a commit
 * result.
 */
using System;

namespace ZenviVia.Services;

public sealed record PhoneCsvImportRow(
    int RowIndex,
    string Date,
    string Payee,
    string Description,
    string Amount,
    string AmountDisplay,
    string SourceCategory,
    string Notes,
    string AccountName,
    int? AccountId,
    PhoneCsvImportRowStatus Status,
    string StatusReason);

public sealed record PhoneCsvImportAccountRoute(string SourceAccountName, int AccountId);

public sealed record PhoneCsvImportDiagnosis(
    Guid HouseholdId,
    string Revision,
    string ReviewDigest,
    string? MatchedPresetName,
    bool ManualMappingUsed,
    string DateFormat,
    bool RequiresAccountRouting,
    string[] MissingAccounts,
    PhoneCsvImportRow[] Rows,
    int ImportableCount,
    int DuplicateCount,
    int UnreadableCount,
    int AccountUnresolvedCount,
    string[] Notes,
    string? RefusalCode,
    string? RefusalMessage)
{
    /// <summary>
    /// Import is allowed only when no refusal code is set and at least one row is importable, so a
    /// refusal blocks import even with importable rows.
    /// </summary>
    public bool CanImport => RefusalCode is null && ImportableCount > 0;
}

public sealed record PhoneCsvImportCommitResult(string Revision, int Added, int SkippedAsDuplicate);
