using ZenviVia.FinanceCore;
using ZenviVia.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Logging;

namespace ZenviVia.Pages;

/// <summary>
/// The payoff simulator — avalanche, snowball and promo-aware strategies
/// run over the same cards and the same monthly budget.
/// </summary>
public class SimulatorModel : PageModel
{
    private readonly DataService _data;

    public SimulatorModel(DataService data) => _data = data;

    public List<SimCard> Cards { get; private set; } = new();

    /// <summary>The entered monthly budget; default = total balance over 18 months rounded up to $50, but never below total minimums.</summary>
    [BindProperty(SupportsGet = true)]
    public decimal? Budget { get; set; }

    public decimal TotalBalance { get; private set; }
    public decimal TotalMins { get; private set; }
    public decimal DefaultBudget { get; private set; }
    public DateTime StartDate { get; private set; }

    public PayoffResult? Avalanche { get; private set; }
    public PayoffResult? Snowball { get; private set; }
    public PayoffResult? PromoAware { get; private set; }

    /// <summary>
    /// Leaves out a strategy whose simulation returned null, so the page lists only the results it
    /// has.
    /// </summary>
    public IEnumerable<PayoffResult> AllResults =>
        new[] { Avalanche, Snowball, PromoAware }.Where(r => r != null)!;

    /// <summary>The strategy with the lowest total interest among those that reach debt-free.</summary>
    public PayoffResult? BestByInterest =>
        AllResults.Where(r => r.MonthsToDebtFree > 0).OrderBy(r => r.TotalInterest).FirstOrDefault();

    public void OnGet()
    {
        Cards = _data.GetSimCards();
        TotalBalance = Cards.Sum(c => c.StartBalance);
        TotalMins = Cards.Sum(c => c.MinPayment);
        // For example, a $10,000 total gives 10000 / 18 = 555.56, rounded up to 600 in $50 steps.
        decimal round50 = Math.Ceiling(TotalBalance / 18m / 50m) * 50m;
        // The budget never drops below the sum of minimum payments, so the default always covers
        // every card's minimum.
        DefaultBudget = Math.Max(round50, TotalMins);
        // A budget the user entered is used as given, even one below the total of minimums.
        decimal budget = Budget ?? DefaultBudget;
        // One start date is shared by all three runs so their dates line up.
        StartDate = DateTime.Today;

        Avalanche = _data.Simulate(Cards, budget, PayoffStrategy.Avalanche, StartDate);
        Snowball = _data.Simulate(Cards, budget, PayoffStrategy.Snowball, StartDate);
        PromoAware = _data.Simulate(Cards, budget, PayoffStrategy.PromoAware, StartDate);
    }
}
