namespace ZenviVia.FinanceCore;

/// <summary>
/// Schedule SE-style self-employment tax. Caller is responsible for only applying this to net profit from your own
/// business or a farm (not to rental real estate or other non-SE income shown on a return).
/// </summary>
/// <param name="NetEarningsFromSe">Schedule SE line 4 amount (net profit × 0.9235).</param>
/// <param name="SocialSecurityPortion">OASDI portion (12.4% up to the wage cap, shared with W-2 wages when supplied).</param>
/// <param name="MedicarePortion">2.9% Medicare on net SE earnings.</param>
/// <param name="AdditionalMedicare">0.9% additional Medicare when combined W-2 + SE wages exceed threshold.</param>
/// <param name="TotalSeTax">Social Security + Medicare portions plus additional Medicare.</param>
/// <param name="OneHalfDeduction">Half of SE tax (excluding additional Medicare) — deductible above-the-line for AGI.</param>
public readonly record struct SeTaxResult(
    decimal NetEarningsFromSe,
    decimal SocialSecurityPortion,
    decimal MedicarePortion,
    decimal AdditionalMedicare,
    decimal TotalSeTax,
    decimal OneHalfDeduction);

public static class SelfEmploymentTaxMath
{
    /// <summary>
    /// Computes SE tax on net Schedule C (or equivalent Schedule F) earnings.
    /// </summary>
    public static SeTaxResult Compute(
        decimal netScheduleCProfit,
        FilingStatus filing,
        int taxYear,
        decimal w2OasdiWagesYtd = 0m,
        decimal w2MedicareWagesYtd = 0m)
    {
        // Losses count as zero profit, so the tax is never negative.
        var netProfit = Math.Max(0m, netScheduleCProfit);
        var netSe = Round(netProfit * 0.9235m);

        // The 400 floor is tested after rounding, so a profit of 433.12 gives 399.99 and all
        // zeros, while 433.13 rounds up to 400.00 and is taxed.
        if (netSe < 400m)
        {
            return new SeTaxResult(netSe, 0m, 0m, 0m, 0m, 0m);
        }

        var row = TaxYearTables.For(taxYear);
        var ssWageCap = row.SsTaxableMax;
        var w2Oasdi = Math.Max(0m, w2OasdiWagesYtd);
        // W-2 wages at or above the cap leave zero room, so only Medicare applies.
        var remainingSsRoom = Math.Max(0m, ssWageCap - w2Oasdi);
        var taxableForOasdi = Math.Min(netSe, remainingSsRoom);

        var ssPortion = Round(taxableForOasdi * 0.124m);
        var medPortion = Round(netSe * 0.029m);

        // Halved before the additional Medicare is worked out, so that surcharge never enters the
        // deduction. It uses the already rounded portions: 1240.00 + 290.00 = 1530.00 gives
        // 765.00.
        var halfDeduction = Round((ssPortion + medPortion) / 2m);

        var medicareThreshold = filing == FilingStatus.Mfj
            ? 250000m
            : 200000m;

        var w2Med = Math.Max(0m, w2MedicareWagesYtd);
        var medicareRoom = Math.Max(0m, medicareThreshold - w2Med);
        // The filing-status threshold is reduced by W-2 Medicare wages before the excess is
        // measured.
        var excessForAdditionalMedicare = Math.Max(0m, netSe - medicareRoom);
        var additional = Round(excessForAdditionalMedicare * 0.009m);

        // The total is the sum of separately rounded parts.
        var total = ssPortion + medPortion + additional;

        return new SeTaxResult(
            NetEarningsFromSe: netSe,
            SocialSecurityPortion: ssPortion,
            MedicarePortion: medPortion,
            AdditionalMedicare: additional,
            TotalSeTax: total,
            OneHalfDeduction: halfDeduction);
    }

    /// <summary>Schedule SE line 4 style net earnings (0.9235 × net profit), informational.</summary>
    public static decimal NetEarningsFromSe(decimal netScheduleCProfit) =>
        Round(Math.Max(0m, netScheduleCProfit) * 0.9235m);

    /// <summary>Half of SE tax (excluding additional Medicare), for above-the-line AGI.</summary>
    public static decimal HalfSeDeduction(SeTaxResult result) => result.OneHalfDeduction;

    private static decimal Round(decimal value) =>
        Math.Round(value, 2, MidpointRounding.AwayFromZero);
}
