/*
 * Immutable records that group one household's tax-year data, holding a Schedule C identity and
 * organizer, accounts and a meals snapshot, and comparing by value.
 */
namespace ZenviVia.Services;

public sealed record PhoneBusinessAccount(
    int AccountId,
    string DisplayName,
    string AccountType,
    string AccountSubtype,
    bool IsBusiness,
    bool IsLiability);

public sealed record PhoneBusinessMealsSnapshot(
    bool Mapped,
    string GrossAmount,
    string SourceFingerprint,
    string AttestationStatus);

/// <summary>
/// Accounts is an array, so record equality compares its reference, not its elements.
/// </summary>
public sealed record PhoneBusinessPreparation(
    Guid HouseholdId,
    int TaxYear,
    string Revision,
    ZenviVia.Core.ScheduleCIdentity Identity,
    ZenviVia.Core.ScheduleCTaxOrganizer Organizer,
    PhoneBusinessAccount[] Accounts,
    PhoneBusinessMealsSnapshot Meals);
