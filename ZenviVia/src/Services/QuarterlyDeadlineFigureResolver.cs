/*
 * Picks the figure shown for one quarterly estimated-tax deadline. Resolve first builds a gross
 * figure from the safe-harbor result, and falls back to the flat set-aside cushion when the inputs
 * or a harbor are absent. Then, only when a harbor exists and estimates are required, it reduces
 * that figure by the payments recorded against the deadline's installment. Every figure carries a
 * basis sentence that explains where the amount came from, and a flag saying whether it is
 * penalty-safe.
 */
using ZenviVia.FinanceCore;

namespace ZenviVia.Services;

public static class QuarterlyDeadlineFigureResolver
{
    static QuarterlyDeadlineFigure ApplyInstallment(QuarterlyDeadlineFigure gross,
        EstimatedTaxInstallmentRow? installment)
    {
        // With no installment row, or a gross figure that requires no payment, the gross figure
        // comes back unchanged.
        if (installment is null || !gross.PaymentRequired) return gross;
        // A remaining balance of zero or less clears the amount, marks the figure
        // CoveredByPayments and appends an explanation to the basis.
        if (installment.RemainingDollars <= 0)
            return gross with
            {
                Amount = null,
                Basis = gross.Basis +
                    $"; the payments you've recorded already cover the {installment.Label} installment",
                CoveredByPayments = true,
            };
        // When nothing has been recorded yet, only the amount is replaced, so the basis gains no
        // "less $0 already recorded" clause.
        if (installment.CoveredDollars <= 0) return gross with { Amount = installment.RemainingDollars };
        // The figure above is what the safe harbor owes this installment; the
        // deadline needs what is STILL DUE, or one payment shows up twice.
        return gross with
        {
            Amount = installment.RemainingDollars,
            Basis = gross.Basis + ", less the " + Money0(installment.CoveredDollars)
                + " already recorded against it",
        };
    }

    /// <summary>
    /// Formats whole dollars with invariant grouping; for example, 2500m becomes "$2,500".
    /// </summary>
    static string Money0(decimal v) => "$" + v.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Passing null to ApplyInstallment leaves the gross figure as it is, so cushion and
    /// no-estimate figures are never reduced by recorded payments.
    /// </summary>
    public static QuarterlyDeadlineFigure Resolve(
        bool hasSafeHarborInputs,
        EstimatedTaxSafeHarborResult harbor,
        decimal flatCushionQuarterly,
        decimal taxRatePct,
        EstimatedTaxInstallmentRow? deadlineInstallment = null)
        => ApplyInstallment(ResolveGross(hasSafeHarborInputs, harbor, flatCushionQuarterly, taxRatePct),
            hasSafeHarborInputs && harbor.HasSafeHarbor && harbor.EstimatesRequired
                ? deadlineInstallment
                : null);

    /// <summary>
    /// A deadline of the <i>displayed</i> year cannot honor a prior-year safe harbor:
    /// that figure rests on prior-year facts, and presenting it as this year's
    /// obligation would be an under-estimate. So such a deadline gets the
    /// no-basis state instead.
    /// </summary>
    public static QuarterlyDeadlineFigure NotComputedForTaxYear(int deadlineTaxYear, bool isLastInstallment)
        => new(
            Amount: null,
            Basis: $"this deadline is {(isLastInstallment ? "the last" : "an")} installment of tax year "
                   + $"{deadlineTaxYear}, and no {deadlineTaxYear} safe-harbor figures are saved to compute it from",
            IsPenaltySafe: false,
            Label: "Estimated payment",
            false,
            true);

    /// <summary>
    /// The order of the checks matters: missing inputs are checked first, then a missing harbor,
    /// then the not-required case, and only then the two harbor paths.
    /// </summary>
    static QuarterlyDeadlineFigure ResolveGross(
        bool hasSafeHarborInputs,
        EstimatedTaxSafeHarborResult harbor,
        decimal flatCushionQuarterly,
        decimal taxRatePct)
    {
        // Without saved inputs, the harbor result is never consulted.
        if (!hasSafeHarborInputs)
            return PaceFallback(flatCushionQuarterly,
                $"your {taxRatePct:0.##}% set-aside cushion — enter last year's tax to get the penalty-safe figure");

        if (!harbor.HasSafeHarbor)
            return PaceFallback(flatCushionQuarterly,
                $"your {taxRatePct:0.##}% set-aside cushion — no filed prior-year return or current-year "
                + "estimate is on file yet to compute a penalty-safe figure from");

        if (!harbor.EstimatesRequired)
        {
            // The prior-year $0 case is tested before de minimis, so when both hold, the
            // §6654(e)(2) wording is the one shown.
            string basis = harbor.PriorYearZeroNoPenalty
                ? "last year's tax was $0, so no estimate is required this year (§6654(e)(2)) — which assumes "
                + "last year covered a full 12 months and you were a U.S. citizen or resident throughout it"
                : harbor.DeMinimisNoPenalty
                    // A forecast, not a prior-year fact: the figure rests on the
                    // current-year estimate, so the text says it can change.
                    ? "your projected balance due is under $1,000, so no estimate is required (§6654(e)(1)) — this "
                      + "rests on your own current-year estimate, so earning more than you expect can change it"
                    : "your expected withholding already covers the safe harbor";
            // Amount is null here, yet the figure is still flagged penalty-safe.
            return new QuarterlyDeadlineFigure(null, basis, IsPenaltySafe: true, Label: "No estimated payment due");
        }

        // Last year's figure is the default; the current-year figure applies
        // only when it is the lower of the two ceilings.
        if (harbor.BindingPath == EstimatedTaxBindingPath.CurrentYear)
        {
            // This figure is not penalty-safe because it follows the user's own projection.
            return new QuarterlyDeadlineFigure(
                harbor.PerInstallmentAmount,
                $"90% of the total tax your own current-year estimate projects, less expected withholding, " +
                "divided by four — that came in below last year's ceiling, so the lower figure applies. Because " +
                "it follows your estimate, earning more than you expect can under-cover; last year's figure is " +
                "the one that stays penalty-safe whatever you earn",
                IsPenaltySafe: false,
                Label: "Estimated payment");
        }

        // The AGI caveat is appended only when the 110% rate was assumed because AGI is blank.
        string ageBasis = harbor.HighIncomeAssumedFromMissingAgi
            ? " — the 110% assumes last year's AGI was over $150,000, since it is blank; enter it in the tax jar "
              + "and it drops to 100% if it was $150,000 or less"
            : "";
        // The multiplier is shown with no decimals; for example, 110 produces "110% of last year's
        // tax…".
        return new QuarterlyDeadlineFigure(
            harbor.PerInstallmentAmount,
            $"{harbor.SafeHarborMultiplierPct:0}% of last year's tax less expected withholding, " +
            $"divided by four{ageBasis}",
            IsPenaltySafe: true,
            Label: "Penalty-safe payment");
    }

    /// <summary>
    /// Cushion-based figures are never penalty-safe and are labelled as a budget.
    /// </summary>
    static QuarterlyDeadlineFigure PaceFallback(decimal flatCushionQuarterly, string basis)
        => new(flatCushionQuarterly, basis, IsPenaltySafe: false, Label: "Quarterly budget");
}
