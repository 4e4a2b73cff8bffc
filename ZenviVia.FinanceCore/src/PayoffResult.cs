/*
 * Gathers the outcome of one payoff strategy run: per-card copies, the debt-free month, totals, an
 * infeasible flag and a month-by-month timeline.
 */
namespace ZenviVia.FinanceCore;

public class PayoffResult
{
    public List<SimCard> Cards { get; set; } = new();
    public PayoffStrategy Strategy { get; set; }
    public int MonthsToDebtFree { get; set; }
    public decimal TotalInterest { get; set; }
    public decimal TotalPaid { get; set; }
    public decimal TotalMins { get; set; }
    public bool Infeasible { get; set; }
    public List<MonthlySnapshot> Timeline { get; set; } = new();

    /// <summary>
    /// Any Strategy value without a fixed label here falls back to the enum member's name.
    /// </summary>
    public string StrategyLabel => Strategy switch
    {
        PayoffStrategy.Avalanche => "Avalanche",
        PayoffStrategy.Snowball => "Snowball",
        PayoffStrategy.PromoAware => "Promo-aware",
        _ => Strategy.ToString()
    };
}
