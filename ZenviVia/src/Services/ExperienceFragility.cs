namespace ZenviVia.Services;

/// <summary>
/// Read-only map of moments where a smooth flow can still feel fragile on a
/// real household.
/// </summary>
public class ExperienceFragilityReport
{
    public DateTime AsOf { get; set; }

    /// <summary>Scene-by-scene risk cards; empty when nothing stands out.</summary>
    public List<ExperienceFragilityRisk> Risks { get; set; } = [];

    /// <summary>
    /// These counts are derived from Risks on every read; all three are zero when the list is
    /// empty.
    /// </summary>
    public int HighCount => Risks.Count(r => r.Severity == FragilitySeverity.High);
    public int MediumCount => Risks.Count(r => r.Severity == FragilitySeverity.Medium);
    public int LowCount => Risks.Count(r => r.Severity == FragilitySeverity.Low);
}

public class ExperienceFragilityRisk
{
    /// <summary>Flow or moment (e.g. Income month, Inbox card).</summary>
    public string Flow { get; set; } = "";

    /// <summary>One-line plain-language risk an intermediate household can recognize.</summary>
    public string Risk { get; set; } = "";

    /// <summary>Why it undermines the happy path.</summary>
    public string WhyItMatters { get; set; } = "";

    /// <summary>Concrete dry-run question to answer.</summary>
    public string TestQuestion { get; set; } = "";

    /// <summary>What to change to address it.</summary>
    public string SuggestedFix { get; set; } = "";

    public FragilitySeverity Severity { get; set; }

    /// <summary>In-app route to rehearse or fix (empty when not applicable).</summary>
    public string Href { get; set; } = "";

    public string ActionLabel { get; set; } = "";

    /// <summary>
    /// Lower rank means more urgent, for ascending sorts. Low and any unrecognised severity share
    /// rank 2.
    /// </summary>
    public int SeverityRank => Severity switch
    {
        FragilitySeverity.High => 0,
        FragilitySeverity.Medium => 1,
        _ => 2
    };

    /// <summary>
    /// Low and unrecognised severities both fall through to "Low", matching SeverityRank.
    /// </summary>
    public string SeverityLabel => Severity switch
    {
        FragilitySeverity.High => "Start here",
        FragilitySeverity.Medium => "Worth a look",
        _ => "Low"
    };
}
