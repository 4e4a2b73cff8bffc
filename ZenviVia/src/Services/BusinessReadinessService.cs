using ZenviVia.Core;

namespace ZenviVia.Services;

// Facts a page has already computed, handed over to build the business
// readiness list.
public sealed class BusinessReadinessFacts {
    public IReadOnlyList<Invoice> Documents { get; init; } = [];
    public ScheduleCReport ScheduleC { get; init; } = new();
    /// <summary>
    /// DateTime.Today is read in local time each time an instance is created without AsOf.
    /// </summary>
    public DateTime AsOf { get; init; } = DateTime.Today;
    public bool HasAnyActivity { get; init; }
    public int RecurringDueCount { get; init; }
    public IReadOnlyList<BusinessReadinessVendor> Vendors1099 { get; init; } = [];
    public decimal Reportable1099Threshold { get; init; }
    public bool HomeOfficeConfigured { get; init; }
    public int MileageLogCount { get; init; }
    public decimal YtdRevenue { get; init; }
    public bool PaysQuarterlyEstimates { get; init; }
    public bool NextTaxDeadlineIsSoon { get; init; }
    public int DaysUntilNextTaxDeadline { get; init; }
    public string NextTaxDeadlineLabel { get; init; } = "";
    public decimal QuarterlyTaxBudget { get; init; }
    public QuarterlyDeadlineFigure DeadlineFigure { get; init; }
    public decimal YtdTaxEstimate { get; init; }
    public bool SafeHarborDeadlineApplies { get; init; }
}

// One row in the readiness list.
public sealed class BusinessReadinessItem {
    public string Id { get; init; } = "";
    public BusinessReadinessTone Tone { get; init; } = BusinessReadinessTone.Review;
    public string Label { get; init; } = "";
    public string Title { get; init; } = "";
    public string Detail { get; init; } = "";
    public string Href { get; init; } = "";
    public string ActionLabel { get; init; } = "Open";
    public decimal? Amount { get; init; }
    public int Rank { get; init; }
}

public sealed class BusinessReadinessReport {
    public IReadOnlyList<BusinessReadinessItem> Items { get; init; } = [];
    /// <summary>
    /// This is a shared instance with no items, so every count is 0 and TopItem is null.
    /// </summary>
    public static BusinessReadinessReport Empty { get; } = new();

    // The first item that is not Info; null when there is none.
    public BusinessReadinessItem? TopAttentionItem =>
        Items.FirstOrDefault(i => i.Tone != BusinessReadinessTone.Info);

    /// <summary>
    /// When every item is Info, this falls back to the first Info item; it is null only when the
    /// list is empty.
    /// </summary>
    public BusinessReadinessItem? TopItem => TopAttentionItem ?? Items.FirstOrDefault();

    public int Count => Items.Count;

    public int WatchCount => Items.Count(i => i.Tone == BusinessReadinessTone.Watch);

    public int ReviewCount => Items.Count(i => i.Tone == BusinessReadinessTone.Review);

    /// <summary>
    /// Only Watch and Review count as attention, so a list made up only of Info items gives
    /// HasAttention false.
    /// </summary>
    public int AttentionCount => WatchCount + ReviewCount;

    // Info items are not counted as attention.
    public int InfoCount => Items.Count(i => i.Tone == BusinessReadinessTone.Info);

    public bool HasAttention => AttentionCount > 0;
}

// One vendor's YTD paid total and whether it needs a 1099 form.
public sealed class BusinessReadinessVendor {
    public string Vendor { get; init; } = "";
    public decimal YtdPaid { get; init; }
    public bool RequiresForm { get; init; }
}

/// <summary>How much a readiness item asks of the owner: a review to do, something to watch, or information.</summary>
public enum BusinessReadinessTone
{
    Review,
    Watch,
    Info,
}
