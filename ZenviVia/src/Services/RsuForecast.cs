/*
 * Upcoming RSU vest events for a forecast, each valued as estimated stock value plus cash
 * dividends, with summary totals and a per-year grouping.
 */
namespace ZenviVia.Services;

using System;
using System.Collections.Generic;
using System.Linq;

public class RsuVestEvent
{
    public DateTime VestDate { get; set; }
    public DateTime AwardDate { get; set; }
    public string AwardCode { get; set; } = "";
    public int Quantity { get; set; }
    public decimal EstimatedValue { get; set; }
    public decimal CashDividends { get; set; }
    public decimal TotalValue => EstimatedValue + CashDividends;
}

public class RsuForecast
{
    public List<RsuVestEvent> Events { get; set; } = [];
    public decimal StockPrice { get; set; }
    public DateTime AsOf { get; set; }
    public decimal TotalRemainingValue { get; set; }
    public decimal UnvestedValue { get; set; }
    public decimal CashDividends { get; set; }
    /// <summary>
    /// Re-groups on every enumeration in ascending vest year, and within each year the events keep
    /// their list order.
    /// </summary>
    public IEnumerable<IGrouping<int, RsuVestEvent>> ByYear =>
        Events.GroupBy(e => e.VestDate.Year).OrderBy(g => g.Key);
}
