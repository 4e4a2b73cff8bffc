using System;

namespace ZenviVia.FinanceCore;

/// <summary>
/// Quarterly estimated tax under IRC §6654 — a POSTURE (required-payment obligation), not a determination
/// that an underpayment penalty applies. The safe-harbor "not less than" framing; the taxpayer may use the
/// higher path by paying more. The lower of the available paths binds, and expected withholding is
/// subtracted from it to give the required annual payment.
/// </summary>
public readonly record struct EstimatedTaxSafeHarborResult(
    decimal PriorYearSafeHarborTax,            // 100% prior-year path; 0 if not available
    bool PriorYearSafeHarborAvailable,
    decimal SafeHarborMultiplierPct,            // 110 or 100 (percent)
    bool HighIncomePriorYear,                   // AGI > $150k (assumed when prior-year AGI unknown)
    bool HighIncomeAssumedFromMissingAgi,       // true only if prior-year AGI missing → 110%
    decimal? CurrentYearSafeHarborTax,
    EstimatedTaxBindingPath BindingPath,
    decimal RequiredTaxBeforeWithholding,       // the lower binding path (no withholding)
    decimal ExpectedWithholding,
    decimal RequiredAnnualPayment,              // = RequiredTaxBeforeWithholding minus withholding, floored at 0
    decimal PerInstallmentAmount,
    bool DeMinimisNoPenalty,                    // current-year tax minus withholding < $1,000
    bool PriorYearZeroNoPenalty,                // prior-year tax $0 + full-year qualifying return
    bool EstimatesRequired,                     // binding path > 0 && !DeMinimisNoPenalty && !PriorYearZeroNoPenalty
    bool HasSafeHarbor); // false when there is no prior-year path and no current-year projection → PerInstallment 0.

public static class EstimatedTaxMath
{
    /// <summary>
    /// Prior-year safe-harbor minimum: prior-year tax × 110% if prior-year AGI &gt; $150k (§6654(d)(1)(C)(i)),
    /// else × 100%. When <paramref name="priorYearAgiKnown"/> is false the result conservatively assumes
    /// &gt; $150k and flags it.
    /// </summary>
    public static EstimatedTaxSafeHarborResult Compute(
        decimal priorYearTotalTax,
        decimal priorYearAgi,
        FilingStatus filing,
        decimal expectedWithholding,
        decimal? currentYearProjectedTotalTax = null,
        bool priorYearReturnFiledFullYear = true,
        bool citizenOrResidentPriorYearFullYear = true,
        bool priorYearAgiKnown = true)
    {
        // Negative inputs are clamped to zero before any comparison or multiplication.
        decimal priorTax = Math.Max(0m, priorYearTotalTax);
        decimal withheld = Math.Max(0m, expectedWithholding);
        decimal agi = Math.Max(0m, priorYearAgi);

        // An unknown prior-year AGI is treated as above $150k, so the 110% multiplier applies and
        // the flag records the assumption.
        bool agiAssumedHigh = !priorYearAgiKnown;
        bool highIncome = agiAssumedHigh || agi > 150_000m;
        decimal multiplier = highIncome ? 1.10m : 1.00m;

        // Availability depends only on a full-year prior return. The citizen or resident flag
        // affects only the zero-prior-tax posture.
        bool available = priorYearReturnFiledFullYear;
        // E.g. prior tax 20,000 at 110% gives 22,000. When the path is unavailable this is 0, not
        // the raw prior tax.
        decimal safeHarborTax = available ? priorTax * multiplier : 0m;

        // The current-year path is 90% of projected tax, e.g. 20,000 gives 18,000. It stays null
        // when nothing is projected.
        decimal? currentSafeHarbor = currentYearProjectedTotalTax.HasValue == true
            ? Math.Max(0m, currentYearProjectedTotalTax.Value) * 0.90m
            : null;

        decimal required;
        EstimatedTaxBindingPath binding;
        bool hasSafeHarbor = true;
        if (available && currentSafeHarbor.HasValue == true)
        {
            // Strict comparison: on a tie the prior-year path binds.
            if (currentSafeHarbor.Value < safeHarborTax)
            {
                required = currentSafeHarbor.Value;
                binding = EstimatedTaxBindingPath.CurrentYear;
            }
            else
            {
                required = safeHarborTax;
                binding = EstimatedTaxBindingPath.PriorYear;
            }
        }
        else if (available)
        {
            required = safeHarborTax;
            binding = EstimatedTaxBindingPath.PriorYear;
        }
        else if (currentSafeHarbor.HasValue == true)
        {
            // no prior-year return on file — current-year projection alone drives the required payment
            required = currentSafeHarbor.Value;
            binding = EstimatedTaxBindingPath.CurrentYear;
        }
        else
        {
            // With neither path there is nothing to require. hasSafeHarbor false also keeps
            // EstimatesRequired false.
            required = 0m;
            binding = EstimatedTaxBindingPath.None;
            hasSafeHarbor = false;
        }

        // Required annual payment = binding path minus expected withholding, never below zero.
        decimal required_annual = Math.Max(0m, required - withheld);
        // Four equal installments, e.g. 22,000 required less 6,000 withheld is 16,000, so 4,000
        // per quarter.
        decimal per_installment = required_annual / 4m;

        // Uses the full projected tax, not the 90% figure. With no projection this stays false, so
        // the de minimis posture needs a projection. E.g. projected 5,000 less 4,200 withheld
        // leaves 800, under 1,000.
        bool de_minimis = currentYearProjectedTotalTax.HasValue
            && Math.Max(0m, currentYearProjectedTotalTax.Value) - withheld < 1_000m;
        bool prior_year_zero_no_penalty =
            available
            && priorTax == 0m
            && citizenOrResidentPriorYearFullYear;

        // "Estimates required" = there's a nonzero payment AND neither no-penalty posture says otherwise.
        bool estimates_required =
            hasSafeHarbor
            && required_annual > 0m
            && !prior_year_zero_no_penalty
            && !de_minimis;

        return new EstimatedTaxSafeHarborResult(
            PriorYearSafeHarborTax: safeHarborTax,
            PriorYearSafeHarborAvailable: available,
            SafeHarborMultiplierPct: multiplier * 100m,
            HighIncomePriorYear: highIncome,
            HighIncomeAssumedFromMissingAgi: agiAssumedHigh,
            CurrentYearSafeHarborTax: currentSafeHarbor,
            BindingPath: binding,
            RequiredTaxBeforeWithholding: required,
            ExpectedWithholding: withheld,
            RequiredAnnualPayment: required_annual,
            PerInstallmentAmount: per_installment,
            DeMinimisNoPenalty: de_minimis,
            PriorYearZeroNoPenalty: prior_year_zero_no_penalty,
            EstimatesRequired: estimates_required,
            HasSafeHarbor: hasSafeHarbor);
    }
}
