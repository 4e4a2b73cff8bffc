/*
 * Immutable record of one year's business answers: yes/no-style strings, location, 1099 status,
 * received-form totals and meal-deduction figures, with one derived check.
 */
using System.Security.Cryptography;

namespace ZenviVia.Core;

public sealed record ScheduleCTaxOrganizer(
    int Year,
    string EntityTaxTreatment,
    string DistinctBusinessScope,
    string AddressLine1,
    string City,
    string State,
    string PostalCode,
    string EinHandling,
    string MaterialParticipation,
    string Payments1099Required,
    string Payments1099Filed,
    string AllIncomeRecorded,
    string ReceivedFormsReconciled,
    string ProcessorGrossRecorded,
    decimal Forms1099NecAmount,
    decimal Forms1099MiscAmount,
    decimal Forms1099KAmount,
    string HasInventory,
    string HasEmployees,
    string HasMultiStateActivity,
    string AtRiskStatus,
    string MealsDeductionMethod,
    decimal MealsPreparerDeductibleAmount,
    decimal MealsReviewedGrossAmount,
    string MealsReviewedSourceFingerprint)
{
    /// <summary>
    /// True only when some received-form amount is above zero; zero or negative amounts never
    /// count, so NEC 0, MISC −5, K 250 gives true.
    /// </summary>
    public bool HasAnyReceivedFormAmount => Forms1099NecAmount > 0m || Forms1099MiscAmount > 0m || Forms1099KAmount > 0m;
}
