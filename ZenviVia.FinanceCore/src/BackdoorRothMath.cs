using System;
using System.Linq;

namespace ZenviVia.FinanceCore;

public readonly record struct BackdoorRothResult(
    decimal Contribution,
    decimal PriorBasis,
    decimal TotalBasis,
    decimal PreTaxBalance,
    decimal ConversionAmount,
    /// <summary>Form line 6 net value at year end, before the nontaxable
    /// and taxable split lines are filled in.</summary>
    decimal Line6YearEndValue,
    /// <summary>Form line 9 total year-end value.</summary>
    decimal Line9TotalValue,
    decimal NontaxableFraction,
    decimal NontaxableConversion,
    decimal TaxableConversion,
    decimal BasisCarryforward,
    decimal TaxablePercent,
    decimal EstimatedTaxCost,
    bool IsCleanBackdoor)
{
    // Optional reporting fields set alongside the positional shape.
    public decimal ContributionAfterYearEnd { get; init; }

    /// <summary>Basis available to this year's distributions: total basis
    /// less the part of this year's contribution made after year end.</summary>
    public decimal AvailableBasis => TotalBasis - ContributionAfterYearEnd;

    public decimal OtherDistributions { get; init; }

    public decimal NontaxableOtherDistributions { get; init; }

    /// <summary>
    /// Rounded pro-rata share minus the amount actually allowed; nonzero only when the basis or
    /// distribution cap cut the share.
    /// </summary>
    public decimal BasisRoundingAdjustment =>
        Math.Round(OtherDistributions * NontaxableFraction, 0,
            MidpointRounding.AwayFromZero) - NontaxableOtherDistributions;

    public decimal NontaxableDistributions => NontaxableConversion + NontaxableOtherDistributions;
}

/// <summary>Form 8606 Roth conversion basis math (pro-rata rule).
/// The nontaxable fraction of a conversion is
/// (basis + this-year contribution) ÷ (year-end value + distributions
/// during the year + conversion). Whole dollars throughout.</summary>
public static class BackdoorRothMath
{
    public static BackdoorRothResult Compute(
        decimal contribution,
        decimal preTaxBalance,
        decimal priorBasis,
        decimal conversionAmount,
        decimal marginalOrdinaryRatePct = 0m)
    {
        // Negative inputs become zero and cents round to whole dollars before any sum.
        contribution = NonnegativeWholeDollar(contribution);
        preTaxBalance = NonnegativeWholeDollar(preTaxBalance);
        priorBasis = NonnegativeWholeDollar(priorBasis);

        // Simplified clean-backdoor arithmetic: the assumed year-end value
        // is the basis-plus-contribution pool together with the IRA's
        // pre-tax balance. A conversion cannot exceed that assumed pool.
        var totalBasis = contribution + priorBasis;
        var assumedYearEndValue = totalBasis + preTaxBalance;
        // A conversion larger than the assumed pool is cut down to the pool.
        conversionAmount = Math.Clamp(NonnegativeWholeDollar(conversionAmount), 0m,
            assumedYearEndValue);

        // Passing the pool minus the conversion as year-end value makes year-end plus conversion
        // equal the pool, so the conversion is not counted twice. Example: 7,000 contribution, no
        // prior basis, 93,000 pre-tax, 7,000 converted gives a fraction of 0.07, 490 nontaxable
        // and 6,510 taxable.
        var base0 = ComputeFromYearEnd(contribution, assumedYearEndValue - conversionAmount,
            priorBasis, conversionAmount, 0m, 0m, marginalOrdinaryRatePct);
        // Report the caller-supplied pre-tax balance and treat the
        // conversion as clean only when there is no pre-tax balance.
        return base0 with
        {
            PreTaxBalance = preTaxBalance,
            IsCleanBackdoor = preTaxBalance <= 0m
        };
    }

    /// <summary>Actual year-end/distribution arithmetic separating this
    /// year's contribution placed in the IRA after year end
    /// (<paramref name="contributionAfterYearEnd"/>) from total available
    /// basis: year-end value plus same-year distributions includes that
    /// deposit, but its contribution does NOT fund nontaxable distributions.</summary>
    public static BackdoorRothResult ComputeFromYearEnd(
        decimal contribution,
        decimal yearEndValue,
        decimal priorBasis,
        decimal conversionAmount,
        decimal otherDistributions = 0m,
        decimal contributionAfterYearEnd = 0m,
        decimal marginalOrdinaryRatePct = 0m)
    {
        // Checked on raw inputs before rounding, so a negative or oversized value throws instead
        // of being silently clamped.
        if (contributionAfterYearEnd < 0m
            || contributionAfterYearEnd > Math.Max(0m, contribution))
        {
            throw new ArgumentOutOfRangeException(nameof(contributionAfterYearEnd),
                "Contributions after year-end must be part of the year's nondeductible contribution.");
        }

        contribution = NonnegativeWholeDollar(contribution);
        priorBasis = NonnegativeWholeDollar(priorBasis);
        yearEndValue = NonnegativeWholeDollar(yearEndValue);
        conversionAmount = NonnegativeWholeDollar(conversionAmount);
        otherDistributions = NonnegativeWholeDollar(otherDistributions);
        contributionAfterYearEnd = NonnegativeWholeDollar(contributionAfterYearEnd);

        var totalBasis = contribution + priorBasis;
        var availableBasis = totalBasis - contributionAfterYearEnd;
        var totalDistribution = yearEndValue + otherDistributions + conversionAmount;
        // An empty denominator gives a zero fraction; the cap at 1 stops basis above total value
        // from making more than the whole amount nontaxable.
        var nontaxableFraction = totalDistribution > 0m
            ? Math.Min(1m, availableBasis / totalDistribution)
            : 0m;
        // Rounded to whole dollars first, then capped by both the conversion and the available
        // basis.
        var nontaxableConversion = Math.Min(conversionAmount,
            Math.Min(availableBasis,
                WholeDollar(conversionAmount * nontaxableFraction)));
        // Other distributions get only the basis the conversion left, so the two nontaxable
        // amounts together never exceed available basis.
        var nontaxableOtherDistributions = Math.Min(otherDistributions,
            Math.Min(availableBasis - nontaxableConversion,
                WholeDollar(otherDistributions * nontaxableFraction)));
        var taxableConversion = conversionAmount - nontaxableConversion;
        // Carryforward starts from total basis, so a contribution made after year end carries
        // forward in full.
        var carryforward = totalBasis - nontaxableConversion -
                           nontaxableOtherDistributions;
        var taxablePercent = conversionAmount > 0m
            ? taxableConversion / conversionAmount * 100m
            : 0m;

        // This slot holds value not covered by available basis; Compute overwrites it with the
        // caller's pre-tax balance.
        return new BackdoorRothResult(
            contribution,
            priorBasis,
            totalBasis,
            Math.Max(0m, totalDistribution - availableBasis),
            conversionAmount,
            yearEndValue,
            totalDistribution,
            nontaxableFraction,
            nontaxableConversion,
            taxableConversion,
            carryforward,
            taxablePercent,
            WholeDollar(taxableConversion * Math.Max(0m, marginalOrdinaryRatePct) / 100m),
            conversionAmount > 0m && taxableConversion == 0m)
        {
            // Set after construction because these are init properties, not positional members.
            ContributionAfterYearEnd = contributionAfterYearEnd,
            OtherDistributions = otherDistributions,
            NontaxableOtherDistributions = nontaxableOtherDistributions
        };
    }

    private static decimal NonnegativeWholeDollar(decimal value)
        => WholeDollar(Math.Max(0m, value));

    /// <summary>
    /// Midpoints round away from zero, so 0.5 becomes 1 rather than the even 0.
    /// </summary>
    private static decimal WholeDollar(decimal value)
        => Math.Round(value, 0, MidpointRounding.AwayFromZero);
}
