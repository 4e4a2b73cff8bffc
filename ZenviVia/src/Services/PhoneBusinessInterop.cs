/*
 * Defines two immutable records for one request: a command keyed by household, tax year, expected
 * revision and request id, which can also carry an organizer record of text answers and decimal
 * amounts.
 */
using System;

namespace ZenviVia.Services;

/// <summary>
/// Identity, Organizer and DesignateAccountId default to null, so a caller may leave out any of
/// them.
/// </summary>
public sealed record PhoneBusinessCommand(
    Guid HouseholdId,
    int TaxYear,
    string ExpectedRevision,
    Guid RequestId,
    global::ZenviVia.Services.PhoneBusinessIdentityInput? Identity = null,
    global::ZenviVia.Services.PhoneBusinessOrganizerInput? Organizer = null,
    int? DesignateAccountId = null);

/// <summary>
/// Every string defaults to empty and every amount to zero, except MealsReviewAction, which
/// defaults to "preserve".
/// </summary>
public sealed record PhoneBusinessOrganizerInput(
    string EntityTaxTreatment = "",
    string DistinctBusinessScope = "",
    string AddressLine1 = "",
    string City = "",
    string State = "",
    string PostalCode = "",
    string EinHandling = "",
    string MaterialParticipation = "",
    string Payments1099Required = "",
    string Payments1099Filed = "",
    string AllIncomeRecorded = "",
    string ReceivedFormsReconciled = "",
    string ProcessorGrossRecorded = "",
    decimal Forms1099NecAmount = 0m,
    decimal Forms1099MiscAmount = 0m,
    decimal Forms1099KAmount = 0m,
    string HasInventory = "",
    string HasEmployees = "",
    string HasMultiStateActivity = "",
    string AtRiskStatus = "",
    string MealsDeductionMethod = "",
    decimal MealsPreparerDeductibleAmount = 0m,
    string MealsReviewAction = "preserve",
    string MealsExpectedGrossAmount = "",
    string MealsExpectedSourceFingerprint = "");
