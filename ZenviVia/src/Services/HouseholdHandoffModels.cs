namespace ZenviVia.Services;

/// <summary>One line of the handoff summary: a fact about the household's setup, where to fix it, and a tone.</summary>
public class HouseholdHandoffFact
{
    public string Label { get; set; } = "";
    public string Value { get; set; } = "";
    public string Detail { get; set; } = "";
    public string Href { get; set; } = "";
    /// <summary>"good" or "watch".</summary>
    public string Tone { get; set; } = "";
    public ProvenanceInfo? Provenance { get; set; }
}

public class HouseholdHandoffReport
{
    public DateTime AsOf { get; set; }
    public List<HouseholdHandoffItem> Items { get; set; } = new();
    public List<HouseholdHandoffFact> Facts { get; set; } = new();
}
