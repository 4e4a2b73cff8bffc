/*
 * One month's balance, interest and payment totals, collected in PayoffResult.Timeline.
 */
namespace ZenviVia.FinanceCore;

public class MonthlySnapshot
{
    public int MonthIndex { get; set; }
    public DateTime Date { get; set; }
    public decimal TotalBalance { get; set; }
    public decimal InterestThisMonth { get; set; }
    public decimal PaidThisMonth { get; set; }
}
