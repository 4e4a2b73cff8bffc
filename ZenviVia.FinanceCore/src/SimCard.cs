/*
 * One card in a payoff simulation: fixed terms, a running Balance, and per-card result fields.
 */
namespace ZenviVia.FinanceCore;

public class SimCard
{
    public string Name { get; set; } = "";
    public string Owner { get; set; } = "";
    public string Last4 { get; set; } = "";
    public decimal StartBalance { get; set; }
    public decimal Balance { get; set; }
    public decimal CurrentApr { get; set; }
    public decimal PostPromoApr { get; set; }
    /// <summary>
    /// Null means PostPromoApr never applies; otherwise AprAt switches to it on this date itself.
    /// </summary>
    public DateTime? PromoEnd { get; set; }
    public decimal MinPayment { get; set; }

    public int? PayoffMonth { get; set; }
    public decimal TotalInterest { get; set; }
    public decimal? PromoEndBalance { get; set; }

    /// <summary>Effective APR in effect on a given date.</summary>
    public decimal AprAt(DateTime date) =>
        PromoEnd.HasValue && date >= PromoEnd.Value ? PostPromoApr : CurrentApr;

    /// <summary>
    /// Copies terms and balances only; PayoffMonth, TotalInterest and PromoEndBalance are left null
    /// or zero on the copy.
    /// </summary>
    public SimCard Clone() => new()
    {
        Name = Name, Owner = Owner, Last4 = Last4,
        StartBalance = StartBalance, Balance = Balance,
        CurrentApr = CurrentApr, PostPromoApr = PostPromoApr,
        PromoEnd = PromoEnd, MinPayment = MinPayment
    };
}
