using ZenviVia.FinanceCore;

namespace ZenviVia.Services;

/// <summary>Full uncolored bridge panel data shown above the business bookkeeping blocks.
/// Built from the business's year-to-date P&amp;L, the saved tax reserve rate, and the
/// business's currently scheduled retirement contribution.</summary>
/// <param name="Year">Tax year the bridge is for.</param>
/// <param name="NetProfit">Year-to-date net profit (or loss) for the year.</param>
/// <param name="MappingMissing">True when finance categories have not been mapped -- the
/// panel renders an honest unmapped state instead of a number.</param>
/// <param name="TaxRatePct">Saved marginal reserve rate, echoed for the row label.</param>
/// <param name="SetAside">NetProfit x TaxRatePct, clamped at zero -- yours to keep until tax time.</param>
/// <param name="AvailableToHousehold">NetProfit - SetAside, clamped at zero.</param>
/// <param name="PaysQuarterly">True when a federal estimated-payment schedule is detected.</param>
/// <param name="NextDeadline">Next federal estimated-tax payment date.</param>
/// <param name="NextDeadlineLabel">Label for display (e.g. "2026-01-15 Q4 prior year").</param>
/// <param name="CurrentRetirementContribution">Per-period retirement contribution amount the
/// business is currently scheduling for this year. Zero when no active schedule.</param>
/// <param name="OwnerDrawsYtd">Owner draws debited to this business's equity account in this
/// year, before any reversals. Zero when no activity.</param>
/// <param name="OwnerContributionsYtd">Owner contributions credited to this business's equity
/// account in this year, before any reversals. Zero when no activity.</param>
public record BusinessBridge
{
    /// <summary>
    /// Year is a plain value here; nothing in this record checks it against NextDeadline or
    /// NextDeadlineLabel.
    /// </summary>
    public int Year { get; init; }
    /// <summary>
    /// When true, HasProfit is false whatever NetProfit holds, so the unmapped state wins over any
    /// profit figure.
    /// </summary>
    public bool MappingMissing { get; init; }
    /// <summary>
    /// A zero or negative profit leaves HasProfit false, because the bridge numbers need strictly
    /// positive profit.
    /// </summary>
    public decimal NetProfit { get; init; }
    public decimal TaxRatePct { get; init; }
    /// <summary>
    /// Stored as given: nothing in this record derives it from NetProfit and TaxRatePct, so callers
    /// must set the three consistently.
    /// </summary>
    public decimal SetAside { get; init; }
    public decimal AvailableToHousehold { get; init; }
    public bool PaysQuarterly { get; init; }
    public DateTime NextDeadline { get; init; }
    /// <summary>
    /// Defaults to empty rather than null, so display code can print it without a null check.
    /// </summary>
    public string NextDeadlineLabel { get; init; } = "";
    public decimal CurrentRetirementContribution { get; init; }
    /// <summary>
    /// HasOwnerActivity needs at least one of these two strictly above zero; zero or negative
    /// values in both keep the row hidden.
    /// </summary>
    public decimal OwnerDrawsYtd { get; init; }
    public decimal OwnerContributionsYtd { get; init; }

    /// <summary>True when any owner draw or contribution has been debited to this business's
    /// equity account this calendar year. Gates the "so far this year" row so it
    /// simply does not appear until something has happened.</summary>
    public bool HasOwnerActivity => OwnerDrawsYtd > 0 || OwnerContributionsYtd > 0;

    /// <summary>True when there is unmapped-free, positive profit to show bridge numbers for.</summary>
    public bool HasProfit => NetProfit > 0 && !MappingMissing;
}
