namespace ZenviVia.Services;

/// <summary>
/// What the owner can take out of the business this year: the bridge's figure available to the
/// household, less the operating buffer the owner keeps in the business and the draws already
/// taken (contributions put back count against the draws).
/// </summary>
public sealed class OwnerDrawLedger
{
    public int Year { get; init; }
    public bool HasProfit { get; init; }
    public decimal AvailableToHousehold { get; init; }
    /// <summary>
    /// The saved operating buffer, or null when none is saved (the line is then left off).
    /// </summary>
    public decimal? OperatingBuffer { get; init; }
    public decimal DrawnSoFar { get; init; }
    public decimal ContributedSoFar { get; init; }
    /// <summary>
    /// Never below zero.
    /// </summary>
    public decimal RoomToDraw { get; init; }
}

/// <summary>
/// How the latest finished month's mapped Schedule C net compares with the year's earlier
/// months that had business activity.
/// </summary>
public sealed class OwnerDrawMonthlyRead
{
    /// <summary>
    /// No read: the year has no finished month with a finished, active month before it.
    /// </summary>
    public static OwnerDrawMonthlyRead Omitted { get; } = new();

    public bool HasRead { get; init; }
    public OwnerDrawTempo Tempo { get; init; } = OwnerDrawTempo.Steady;
    public DateTime Month { get; init; }
    public decimal MonthNet { get; init; }
    /// <summary>
    /// The average net of the earlier active months of the year.
    /// </summary>
    public decimal TypicalMonthNet { get; init; }
}

public static class OwnerDrawPresentation
{
    public static OwnerDrawLedger ComposeLedger(BusinessBridge bridge, decimal? operatingBuffer)
    {
        decimal netDrawn = bridge.OwnerDrawsYtd - bridge.OwnerContributionsYtd;
        return new OwnerDrawLedger
        {
            Year = bridge.Year,
            HasProfit = bridge.HasProfit,
            AvailableToHousehold = bridge.AvailableToHousehold,
            OperatingBuffer = operatingBuffer,
            DrawnSoFar = bridge.OwnerDrawsYtd,
            ContributedSoFar = bridge.OwnerContributionsYtd,
            RoomToDraw = Math.Max(0m, bridge.AvailableToHousehold - (operatingBuffer ?? 0m) - netDrawn),
        };
    }

    /// <summary>
    /// Reads the latest finished month of <paramref name="year"/> against the average of the
    /// year's earlier active months. A month with no activity or a net of zero or less is Quiet,
    /// as is a month at half the average or less; a month at twice the average or more is a Spike;
    /// anything between is Steady. Finished months are those before today's month in the current
    /// year and all twelve in a past year.
    /// </summary>
    public static OwnerDrawMonthlyRead ComputeMonthlyRead(decimal[] monthlyMappedNet, bool[] monthHasBusinessActivity,
        int year, DateTime today)
    {
        int finishedMonths = year < today.Year ? 12 : year == today.Year ? today.Month - 1 : 0;
        if (finishedMonths < 2) return OwnerDrawMonthlyRead.Omitted;
        var earlier = Enumerable.Range(0, finishedMonths - 1).Where(m => monthHasBusinessActivity[m]).ToList();
        if (earlier.Count == 0) return OwnerDrawMonthlyRead.Omitted;
        decimal typical = earlier.Average(m => monthlyMappedNet[m]);
        int latest = finishedMonths - 1;
        decimal net = monthlyMappedNet[latest];
        OwnerDrawTempo tempo =
            !monthHasBusinessActivity[latest] || net <= 0m || (typical > 0m && net <= typical / 2m) ? OwnerDrawTempo.Quiet
            : typical > 0m && net >= typical * 2m ? OwnerDrawTempo.Spike
            : OwnerDrawTempo.Steady;
        return new OwnerDrawMonthlyRead
        {
            HasRead = true,
            Tempo = tempo,
            Month = new DateTime(year, latest + 1, 1),
            MonthNet = net,
            TypicalMonthNet = typical,
        };
    }
}
