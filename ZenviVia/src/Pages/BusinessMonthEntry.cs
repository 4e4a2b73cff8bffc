namespace ZenviVia.Pages;

/// <summary>
/// Posted data for a single business cash-flow month save.
/// </summary>
public class BusinessMonthEntry
{
    [System.ComponentModel.DataAnnotations.DisplayFormat(ConvertEmptyStringToNull = false)]
    public string Month { get; set; } = "";
    public decimal Revenue { get; set; }
    public decimal Expenses { get; set; }
    public decimal NetCashMargin { get; set; }
    /// <summary>
    /// A blank Notes field posts as "" instead of null.
    /// </summary>
    [System.ComponentModel.DataAnnotations.DisplayFormat(ConvertEmptyStringToNull = false)]
    public string Notes { get; set; } = "";
}
