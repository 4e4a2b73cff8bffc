namespace ZenviVia.Services;

/// <summary>
/// The next 90 days at a glance (GetHouseholdCalendarRadar): event counts, the next dated item,
/// readiness coverage, how fresh imports are, and the priorities and sources behind the read.
/// </summary>
public sealed class HouseholdCalendarRadar
{
    public DateTime AsOf { get; set; }
    public DateTime WindowEnd { get; set; }
    public int Next7Count { get; set; }
    public int Next30Count { get; set; }
    public int Next90Count { get; set; }
    public CalendarEvent? NextEvent { get; set; }
    public int ReadinessCoveragePercent { get; set; }
    public int ReadinessGapCount { get; set; }
    public ReadinessArea? NextReadinessStep { get; set; }
    public HouseholdCalendarImportRhythm ImportRhythm { get; set; } = new();
    public List<HouseholdCalendarPriority> Priorities { get; set; } = new();
    public List<HouseholdCalendarSource> Sources { get; set; } = new();
}

/// <summary>One priority card; Tone is "watch", "info" or "good".</summary>
public sealed class HouseholdCalendarPriority
{
    public string Tone { get; set; } = "info";
    public string Label { get; set; } = "";
    public string Title { get; set; } = "";
    public string Detail { get; set; } = "";
    public string Href { get; set; } = "";
    public string ActionLabel { get; set; } = "";
}

/// <summary>One source line under the radar: what was read and the value it gave.</summary>
public sealed class HouseholdCalendarSource
{
    public string Label { get; set; } = "";
    public string Value { get; set; } = "";
    public string Detail { get; set; } = "";
    public string Href { get; set; } = "";
}

/// <summary>How fresh transaction imports are; Status is "not-started", "stale" or "current".</summary>
public sealed class HouseholdCalendarImportRhythm
{
    public string Status { get; set; } = "";
    public string Label { get; set; } = "";
    public string Detail { get; set; } = "";
    public string Href { get; set; } = "/Import";
    public DateTime? LatestTransactionDate { get; set; }
    public int? AgeDays { get; set; }
    public int MonthlyExpected { get; set; }
    public int QuarterlyExpected { get; set; }

    /// <summary>Missing or stale imports put the rhythm first among the priorities.</summary>
    public bool NeedsAttention => Status is "not-started" or "stale";
}
