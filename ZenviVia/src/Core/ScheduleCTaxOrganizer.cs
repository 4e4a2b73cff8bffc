/*
 * Computes the deductible share of business meals and says whether an owner's review still matches
 * the current figures, and holds the Schedule C organizer answers. Normalize limits the meals
 * method to three codes. Resolve then picks a rate from that method and returns the deductible
 * amount, the effective percentage and a confirmation flag. The flag is true only when the
 * reviewed gross and source fingerprint still match the current ones.
 */
using ZenviVia.FinanceCore;

namespace ZenviVia.Core;

public static class ScheduleCMealsTreatment
{
    public const string Common50 = "common-50";
    public const string DotHours80 = "dot-hours-80";
    public const string PreparerAmount = "preparer-amount";

    /// <summary>
    /// Accepts only the three method codes, ignoring case and surrounding spaces; any other input,
    /// including null, becomes empty.
    /// </summary>
    public static string Normalize(string? value)
    {
        var normalized = TaxOrganizerAnswer.Normalize(value, Common50, DotHours80, PreparerAmount);
        return normalized;
    }

    /// <summary>
    /// The deductible amount supported by the selected method, never more than
    /// the gross amount.
    /// </summary>
    public static ScheduleCMealsTreatmentResult Resolve(
        decimal grossAmount,
        string? method,
        decimal preparerAmount,
        decimal reviewedGrossAmount,
        string? sourceFingerprint,
        string? reviewedSourceFingerprint)
    {
        // A negative gross is treated as zero, so the deductible and rate are never negative.
        var gross = Math.Max(0m, grossAmount);
        var selectedMethod = Normalize(method);
        // A preparer amount is valid only from zero up to the clamped gross; for example, an
        // amount of 150 against a gross of 120 is invalid.
        var hasValidPreparerAmount = preparerAmount >= 0m && preparerAmount <= gross;
        if (selectedMethod == PreparerAmount && !hasValidPreparerAmount)
        {
            // An invalid preparer amount clears the method, so the calculation falls back to the
            // 50 percent default and the result cannot be confirmed.
            selectedMethod = "";
        }
        // The default branch also covers an empty or unknown method. With gross 120 and no valid
        // method, the deductible is 60 and Confirmed is false.
        var deductible = selectedMethod switch
        {
            DotHours80 => gross * 0.8m,
            PreparerAmount => Math.Clamp(preparerAmount, 0m, gross),
            _ => gross * 0.5m
        };
        // Confirmation needs a recognised method and an exact match between the reviewed gross and
        // the clamped gross. It also needs a non-blank source fingerprint equal to the reviewed
        // one, ignoring case. Any change to the gross or the source after review makes it false.
        var confirmed = selectedMethod != "" &&
                        reviewedGrossAmount == gross &&
                        !string.IsNullOrWhiteSpace(sourceFingerprint) &&
                        string.Equals(
                            sourceFingerprint,
                            reviewedSourceFingerprint,
                            StringComparison.OrdinalIgnoreCase) &&
                        (selectedMethod != PreparerAmount || hasValidPreparerAmount);
        // Zero gross gives a rate of 0 rather than dividing by zero; gross 200 under the DOT-hours
        // method gives 160 deductible and a rate of 80.
        var appliedRate = gross == 0m ? 0m : deductible / gross * 100m;
        return new ScheduleCMealsTreatmentResult(
            selectedMethod,
            deductible,
            appliedRate,
            confirmed);
    }
}

public readonly record struct ScheduleCMealsTreatmentResult(
    string Method,
    decimal DeductibleAmount,
    decimal AppliedRatePct,
    bool Confirmed);

public sealed class ScheduleCTaxOrganizer
{
    public int Year { get; set; }
    public string EntityTaxTreatment { get; set; } = "";
    public string DistinctBusinessScope { get; set; } = "";
    public string AddressLine1 { get; set; } = "";
    public string City { get; set; } = "";
    public string State { get; set; } = "";
    public string PostalCode { get; set; } = "";
    public string EinHandling { get; set; } = "";
    public string MaterialParticipation { get; set; } = "";
    public string Payments1099Required { get; set; } = "";
    public string Payments1099Filed { get; set; } = "";
    public decimal Forms1099NecAmount { get; set; }
    public decimal Forms1099MiscAmount { get; set; }
    public decimal Forms1099KAmount { get; set; }
    public string AllIncomeRecorded { get; set; } = "";
    public string ReceivedFormsReconciled { get; set; } = "";
    public string ProcessorGrossRecorded { get; set; } = "";
    public string HasInventory { get; set; } = "";
    public string HasEmployees { get; set; } = "";
    public string HasMultiStateActivity { get; set; } = "";
    public string AtRiskStatus { get; set; } = "";
    public string MealsDeductionMethod { get; set; } = "";
    public decimal MealsPreparerDeductibleAmount { get; set; }
    public decimal MealsReviewedGrossAmount { get; set; }
    public string MealsReviewedSourceFingerprint { get; set; } = "";

    /// <summary>
    /// Only strictly positive amounts count, so zero or negative entries on all three forms give
    /// false.
    /// </summary>
    public bool HasAnyReceivedFormAmount => Forms1099NecAmount > 0m ||
                                            Forms1099MiscAmount > 0m ||
                                            Forms1099KAmount > 0m;
}
