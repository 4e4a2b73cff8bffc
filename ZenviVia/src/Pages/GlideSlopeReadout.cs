/*
 * Compares the Monte Carlo median at the retirement point with a reference of today's annual
 * spending times 25. From resolves the retirement point, finds that year's percentile row, and
 * fills the deviation fields from it. When spending is zero or negative, or no row matches, it
 * returns a readout with IsAvailable false and only the point, spending and reference set.
 */
using ZenviVia.FinanceCore;

namespace ZenviVia.Pages;

/// <summary>
/// Where the median projection lands at retirement, measured against a simple runway reference:
/// today's annual spending times <see cref="RunwayMultiple"/>. Within ten percent either side reads
/// as near the reference.
/// </summary>
public sealed class GlideSlopeReadout
{
    private const decimal RunwayMultiple = 25m;

    public bool IsAvailable { get; private init; }
    public decimal AnnualSpendingToday { get; private init; }
    public decimal RunwayReference { get; private init; }
    public decimal MedianAtRetirement { get; private init; }
    public decimal Deviation { get; private init; }
    public decimal DeviationPct { get; private init; }

    /// <summary>The retirement point the readout was taken at.</summary>
    public RetirementPoint At { get; private init; } = new();

    public bool IsBelow => Deviation < 0m;

    /// <summary>
    /// Example: spending 40,000 gives a 1,000,000 reference; a 950,000 median is a deviation of
    /// -50,000, or -0.05, so it reads as warn.
    /// </summary>
    public string ToneClass =>
        DeviationPct >= 0.10m ? "insight-card--good"
        : DeviationPct >= -0.10m ? "insight-card--warn"
        : "insight-card--danger";

    public string StatusLabel =>
        DeviationPct >= 0.10m ? "Above reference"
        : DeviationPct >= -0.10m ? "Near reference"
        : "Below reference";

    /// <summary>
    /// The sign is written separately and the magnitude uses Math.Abs, so -50,000 shows as "-"
    /// followed by 50,000 in whole-unit currency.
    /// </summary>
    public string DeviationLabel => $"{(Deviation >= 0m ? "+" : "-")}{Math.Abs(Deviation):C0}";

    public static GlideSlopeReadout From(RetirementInputs inputs, MonteCarloResult monteCarlo)
    {
        var at = RetirementPoint.From(inputs);
        var spending = inputs.AnnualSpendingToday;
        var reference = spending > 0m ? spending * RunwayMultiple : 0m;

        // With no retirement year there is no lookup, and if several rows match, the first one is
        // used.
        MonteCarloYear? atYear = at.Year is int year
            ? monteCarlo.Percentiles.FirstOrDefault(yr => yr.Year == year)
            : null;

        if (reference <= 0m || atYear is null)
            return new GlideSlopeReadout { At = at, AnnualSpendingToday = spending, RunwayReference = reference };

        var deviation = atYear.P50 - reference;
        return new GlideSlopeReadout
        {
            IsAvailable = true,
            AnnualSpendingToday = spending,
            RunwayReference = reference,
            MedianAtRetirement = atYear.P50,
            Deviation = deviation,
            DeviationPct = deviation / reference,
            At = at,
        };
    }
}
