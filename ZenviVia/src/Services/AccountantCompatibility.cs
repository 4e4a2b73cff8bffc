/*
 * Two immutable records with value equality: a command carrying a household's expected revision, a
 * request id and optional tax inputs, and a view of the resulting context.
 */
namespace ZenviVia.Services;

public sealed record PhoneTaxContextCommand(
    Guid HouseholdId,
    string ExpectedRevision,
    Guid RequestId,
    string? HouseholdType,
    decimal? AnnualHouseholdIncome,
    string? StateCode);

/// <summary>
/// Its three boolean flags line up with the command's three optional inputs.
/// </summary>
public sealed record PhoneTaxContextView(
    Guid HouseholdId,
    string Revision,
    AccountantTaxContext Context,
    bool HouseholdTypeExplicit,
    bool AnnualHouseholdIncomeExplicit,
    bool StateExplicit);
