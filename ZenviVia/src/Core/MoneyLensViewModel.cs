/*
 * Inputs for a monthly money plan, and a display model with amounts, labels and proportional
 * segments. Formatting helpers turn decimals into culture-aware currency text or invariant CSS
 * numbers.
 */
using System.Globalization;

namespace ZenviVia.Core;

public sealed record MoneyLensInputs(
    decimal MonthlyIncome,
    decimal MonthlyCommitments,
    decimal ReserveAmount,
    decimal ObligationFloorAmount,
    DateTime? NextIncomeDate,
    bool FloorHorizonIsEstimated,
    decimal DebtMinimumShortfall = 0m);

public sealed class MoneyLensViewModel
{
    /// <summary>
    /// Shared instance holding the defaults: HasPlan is false and Segments is empty, so empty-state
    /// text is shown.
    /// </summary>
    public static readonly MoneyLensViewModel Empty = new();

    public bool HasPlan { get; init; }
    public decimal WholeAmount { get; init; }
    public decimal IncomeAmount { get; init; }
    public decimal RequiredAmount { get; init; }
    public decimal AvailableAmount { get; init; }
    public decimal ShortfallAmount { get; init; }
    public decimal CommitmentCorrectionAmount { get; init; }
    public decimal SettledPercent { get; init; }
    public string WholeLabel { get; init; } = "Monthly plan";
    public string CurrencyFormat { get; init; } = "C0";

    public bool HasShortfall => ShortfallAmount > 0m;
    /// <summary>
    /// Summed again on each read. The setters do not tie it to WholeAmount.
    /// </summary>
    public decimal SegmentTotal => Segments.Sum(segment => segment.Amount);

    /// <summary>
    /// Uses CurrencyFormat and the current UI culture. With the default "C0" in en-US, 1234.4
    /// becomes "$1,234".
    /// </summary>
    public string DisplayCurrency(decimal amount)
        => amount.ToString(CurrencyFormat, CultureInfo.CurrentCulture);

    public string StatusLabel { get; init; } = "";
    public string Summary { get; init; } = "";
    public string HorizonLabel { get; init; } = "";
    public string EmptyTitle { get; init; } = "Build your monthly picture";
    public string EmptyBody { get; init; } = "Add recurring income and commitments to see how the month fits together.";
    public IReadOnlyList<MoneyLensSegment> Segments { get; init; } = Array.Empty<MoneyLensSegment>();
}

public sealed record MoneyLensSegment(
    string Key,
    string Label,
    decimal Amount,
    decimal Percent,
    decimal Offset,
    string Tone,
    string Href,
    string Detail)
{
    /// <summary>
    /// An init-only value set apart from Percent and never derived from it here.
    /// </summary>
    public int DisplayPercent { get; init; }
    public string PercentText => DisplayPercent.ToString(CultureInfo.CurrentCulture) + "%";
    /// <summary>
    /// The invariant culture keeps a dot as the decimal separator in any UI culture. "0.####" keeps
    /// at most four decimals, so 33.33333 becomes "33.3333" and 25 becomes "25".
    /// </summary>
    public string CssPercent => Percent.ToString("0.####", CultureInfo.InvariantCulture);
    public string CssOffset => Offset.ToString("0.####", CultureInfo.InvariantCulture);
}
