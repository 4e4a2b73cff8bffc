/*
 * One row of a performance table, from opening to closing balance, keyed by a free-text Period
 * that may be a year or a summary label.
 */
namespace ZenviVia.Services;

using System;

public class MerrillPerformanceRow
{
    public string Period { get; set; } = "";
    public decimal OpeningBalance { get; set; }
    public decimal NetContribWithdraw { get; set; }
    public decimal InterestDividends { get; set; }
    public decimal AppreciationDepreciation { get; set; }
    public decimal ClosingBalance { get; set; }
    public string ReturnLabel { get; set; } = "";

    public bool IsTotal => Period.Equals("Total", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Null whenever Period does not parse as an integer, so the "Total" row gives null here.
    /// </summary>
    public int? Year => int.TryParse(Period, out int y) ? y : null;
}
