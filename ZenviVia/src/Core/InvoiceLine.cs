/*
 * A billed line item whose total is quantity times rate, rounded to two decimals with midpoints
 * away from zero (0.025 → 0.03).
 */
namespace ZenviVia.Core;

public class InvoiceLine
{
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public decimal Quantity { get; set; } = 1m;
    public decimal Rate { get; set; }
    public decimal LineTotal => Math.Round(Quantity * Rate, 2, MidpointRounding.AwayFromZero);
}
