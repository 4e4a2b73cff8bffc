/*
 * Holds a household finance check-up: areas with a status, evidence, improvements and a link, plus
 * a yes/partly/not-yet checklist and an optional next step. The report derives per-status counts
 * and a coverage percentage from Areas alone, so Questions and NextStep never affect those
 * numbers. Areas has no setter, so callers fill the existing list rather than replace it. Areas
 * and questions share ReadinessStatus but label it differently.
 */
using ZenviVia.FinanceCore;

namespace ZenviVia.Services;

/// <summary>
/// Household finance "check-up": which fields already power Income, Spending, and Plans —
/// without another wizard.
/// </summary>
public class HouseholdReadinessReport
{
    public DateTime AsOf { get; set; }

    /// <summary>Headline areas of the check-up.</summary>
    public List<ReadinessArea> Areas { get; } = [];

    /// <summary>Yes / partly / not yet checklist of the headline truths.</summary>
    public List<ReadinessQuestion> Questions { get; set; } = [];

    /// <summary>Recommended single next step.</summary>
    public ReadinessArea? NextStep { get; set; }

    public int StrongCount => Areas.Count(a => a.Status == ReadinessStatus.Strong);
    public int PartialCount => Areas.Count(a => a.Status == ReadinessStatus.Partial);
    public int NeedsDataCount => Areas.Count(a => a.Status == ReadinessStatus.NeedsData);
    public int OptionalCount => Areas.Count(a => a.Status == ReadinessStatus.Optional);

    public int CoveragePercent
    {
        get
        {
            // Optional areas are left out of both the sum and the divisor. For example, Strong,
            // Strong, Partial, NeedsData plus one Optional gives 2.5 / 4 * 100 = 62.5.
            var scored = Areas.Where(a => a.Status != ReadinessStatus.Optional).ToList();
            // With no areas, or only optional ones, this returns 0 instead of dividing by zero.
            if (scored.Count == 0) return 0;
            var avg = scored.Sum(a => a.Status switch
            {
                ReadinessStatus.Strong => 1m,
                ReadinessStatus.Partial => 0.5m,
                _ => 0m
            }) / scored.Count * 100m;
            // AwayFromZero turns 62.5 into 63, where default banker's rounding would give 62.
            return (int)Math.Round(avg, MidpointRounding.AwayFromZero);
        }
    }
}

/// <summary>One row on the household readiness index.</summary>
public class ReadinessArea
{
    public string Key { get; set; } = "";
    public string Name { get; set; } = "";
    public string Question { get; set; } = "";
    public ReadinessStatus Status { get; set; }
    public string Answer { get; set; } = "";
    public string Summary { get; set; } = "";
    public List<string> Evidence { get; set; } = [];
    public List<string> Improvements { get; set; } = [];
    public string Href { get; set; } = "";
    public string ActionLabel { get; set; } = "";
    public int Priority { get; set; }

    /// <summary>
    /// Any undefined enum value falls through to "Unknown" rather than throwing.
    /// </summary>
    public string StatusLabel => Status switch
    {
        ReadinessStatus.Strong => "Strong",
        ReadinessStatus.Partial => "Partial",
        ReadinessStatus.NeedsData => "Needs data",
        ReadinessStatus.Optional => "Optional",
        _ => "Unknown"
    };
}

/// <summary>One headline truth summarised as yes / partly / not yet.</summary>
public class ReadinessQuestion
{
    public string Question { get; set; } = "";
    public ReadinessStatus Status { get; set; }
    public string Answer { get; set; } = "";
    public string Href { get; set; } = "";

    /// <summary>
    /// Same statuses as ReadinessArea, but worded as checklist answers: Strong reads "Yes" and
    /// NeedsData reads "Not yet".
    /// </summary>
    public string StatusLabel => Status switch
    {
        ReadinessStatus.Strong => "Yes",
        ReadinessStatus.Partial => "Partly",
        ReadinessStatus.NeedsData => "Not yet",
        ReadinessStatus.Optional => "Optional",
        _ => "Unknown"
    };
}
