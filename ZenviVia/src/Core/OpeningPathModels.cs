/*
 * Records that carry the data for an opening path chart. The view model bundles a past line of
 * chart points, a projection of three point lists plus median values, the current net worth, and
 * display and accessibility text. Flags tell the view which shapes exist.
 */
namespace ZenviVia.Core;

public sealed record OpeningPathViewModel(
    bool HasPastLine,
    bool HasPlanFan,
    OpeningPathChartPoint Today,
    IReadOnlyList<OpeningPathChartPoint> PastLine,
    OpeningPathProjection Projection,
    decimal CurrentNetWorth,
    DateTime AsOf,
    DateTime? LatestHistoryMonth,
    decimal? SuccessProbability,
    decimal? EndpointMedian,
    int? PlanningAge,
    string ProvenanceText,
    string AriaLabel,
    string EmptyStateText)
{
    /// <summary>
    /// Projection is null here with HasPlanFan false, so read Projection only when HasPlanFan is
    /// true. AsOf is fixed at the date the static instance is first created.
    /// </summary>
    public static OpeningPathViewModel Empty { get; } = new(
        HasPastLine: false,
        HasPlanFan: false,
        Today: new OpeningPathChartPoint(0d, 0d, 0m),
        PastLine: Array.Empty<OpeningPathChartPoint>(),
        Projection: null!,
        CurrentNetWorth: 0m,
        AsOf: DateTime.Today,
        LatestHistoryMonth: null,
        SuccessProbability: null,
        EndpointMedian: null,
        PlanningAge: null,
        ProvenanceText: "Waiting on account history and retirement inputs.",
        AriaLabel: "Your brimemex takes shape here as you add accounts and a retirement plan.",
        EmptyStateText: "Your brimemex takes shape here as you add accounts and a retirement plan.");

    /// <summary>
    /// False for Empty; true once either a past line or a plan fan exists.
    /// </summary>
    public bool HasAnyShape => HasPastLine || HasPlanFan;

    /// <summary>
    /// Not a constructor parameter, so it stays false unless set with an initializer or a with
    /// expression.
    /// </summary>
    public bool PlanEndsWhenBothReach { get; init; }

    /// <summary>
    /// Empty string when there is no probability, so the view can bind it without a null check.
    /// </summary>
    public string SuccessProbabilityLabel =>
        SuccessProbability is null
            ? ""
            : OpeningPath.FormatProbability(SuccessProbability.Value);
}

public sealed record OpeningPathHistoryPoint(DateTime Month, decimal NetWorth);

/// <summary>
/// X and Y are plot coordinates in double, while Value keeps the exact decimal amount.
/// </summary>
public sealed record OpeningPathChartPoint(double X, double Y, decimal Value);

public sealed record OpeningPathProjection(
    IReadOnlyList<OpeningPathChartPoint> P10,
    IReadOnlyList<OpeningPathChartPoint> P50,
    IReadOnlyList<OpeningPathChartPoint> P90,
    IReadOnlyList<decimal> MedianValues);
