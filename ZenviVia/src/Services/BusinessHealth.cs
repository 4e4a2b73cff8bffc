using System.Globalization;

namespace ZenviVia.Services;

/// <summary>
/// The business room's one-line health read: calm, or a heads-up with the reasons behind it.
/// </summary>
public sealed class BusinessHealthGlance
{
    public BusinessHealthTone Tone { get; init; } = BusinessHealthTone.Calm;
    public string Headline { get; init; } = "";
    /// <summary>
    /// The reasons behind the tone, heads-up reasons first.
    /// </summary>
    public IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();
}

public static class BusinessHealth
{
    /// <summary>
    /// Composes the glance from figures the business page has already worked out. An overdue
    /// invoice, an urgent quarterly payment or a cash runway (which exists only while recurring
    /// expenses outrun recurring income) each make the glance a heads-up; otherwise it is calm.
    /// With no business activity at all the glance is calm and says so.
    /// </summary>
    public static BusinessHealthGlance Compose(decimal invoiceOutstanding, int invoiceMaxOverdueDays,
        decimal ytdTaxEstimate, bool paysQuarterlyEstimates, bool taxIsUrgent, decimal? cashRunwayMonths,
        bool hasAnyActivity)
    {
        var culture = CultureInfo.GetCultureInfo("en-US");
        if (!hasAnyActivity)
            return new BusinessHealthGlance { Headline = "No business activity recorded yet." };

        var headsUp = new List<string>();
        var calm = new List<string>();
        if (invoiceMaxOverdueDays > 0)
            headsUp.Add(string.Format(culture, "An invoice is {0} day(s) past due; {1:C0} is outstanding.", invoiceMaxOverdueDays, invoiceOutstanding));
        else if (invoiceOutstanding > 0m)
            calm.Add(string.Format(culture, "{0:C0} invoiced and not yet due.", invoiceOutstanding));
        if (taxIsUrgent)
            headsUp.Add("A quarterly estimated-tax payment is due soon.");
        else if (ytdTaxEstimate > 0m)
            calm.Add(string.Format(culture, paysQuarterlyEstimates
                ? "{0:C0} estimated tax so far this year, paid by quarter."
                : "{0:C0} estimated tax so far this year to set aside.", ytdTaxEstimate));
        if (cashRunwayMonths.HasValue)
            headsUp.Add(string.Format(culture, "Recurring expenses outrun recurring income: about {0:0.#} months of cash at this pace.", cashRunwayMonths.Value));

        return headsUp.Count > 0
            ? new BusinessHealthGlance { Tone = BusinessHealthTone.HeadsUp, Headline = "Heads up: " + headsUp[0], Notes = headsUp.Concat(calm).ToList() }
            : new BusinessHealthGlance { Headline = "The business looks steady.", Notes = calm };
    }
}
