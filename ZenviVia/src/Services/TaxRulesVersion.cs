namespace ZenviVia.Services;

/// <summary>
/// Which tax year's tables planning uses (tax-rules-year.txt, else the shipped authority data),
/// when they were reviewed, and the review notes.
/// </summary>
public class TaxRulesVersion
{
    public int Year { get; set; }
    public DateTime ReviewedDate { get; set; }
    public string Notes { get; set; } = "";

    /// <summary>Tables two or more years behind the calendar year of <paramref name="asOf"/>.</summary>
    public bool IsStaleAsOf(DateTime asOf) => Year > 0 && asOf.Year - Year >= 2;

    /// <summary>Tables exactly one year behind: still usable as a dated estimate.</summary>
    public bool IsAgingAsOf(DateTime asOf) => Year > 0 && asOf.Year - Year == 1;
}
