using ZenviVia.Services;

namespace ZenviVia.Pages;

/// <summary>A loan account + its saved balance + computed amortization projection.</summary>
public class LoanDisplay
{
    public Account Account { get; set; } = new();
    public Loan Meta { get; set; } = new();
    public decimal CurrentBalance { get; set; }      // what's still owed
    public DateTime BalanceAsOf { get; set; }
    public bool HasSavedBalance { get; set; }        // false = nothing entered yet
    public decimal MonthlyPayment { get; set; }      // P&I
    public List<AmortizationRow> Amortization { get; set; } = new();
    public decimal PrincipalPaidToDate { get; set; } // OriginalPrincipal − CurrentBalance
    public decimal PercentPaidDown { get; set; }     // 0..1 of the original principal
    /// <summary>For a balloon loan, the big final payment due at maturity (the
    /// payment of the last balloon row in the schedule). Zero for a normal
    /// fully-amortizing loan; null when no projection could be made.</summary>
    public decimal? BalloonAmount { get; set; }
    public string? ProjectionUnavailableReason { get; set; }
    public ProvenanceInfo? Provenance { get; set; }
    /// <summary>Whole months until MaturityDate (floored at 0), or null if no maturity date is saved.</summary>
    public int? MonthsToMaturity { get; set; }
}

public class LoansModel : Microsoft.AspNetCore.Mvc.RazorPages.PageModel
{
    private readonly DataService _data;
    public DataService Data => _data;
    public List<LoanDisplay> Loans { get; private set; } = new();

    /// <summary>Reference date for the payoff projection (injectable).</summary>
    public DateTime Today { get; init; } = DateTime.Today;

    public LoansModel(DataService data) => _data = data;

    /// <summary>
    /// Sums every listed loan, including those without a saved balance, which contribute zero.
    /// </summary>
    public decimal TotalOutstanding => Loans.Sum(l => l.CurrentBalance);

    /// <summary>Open loans: have a saved balance, not zero. Payment obligations
    /// are driven by this same set, so a paid-off loan contributes neither a
    /// balance nor a payment.</summary>
    private IEnumerable<LoanDisplay> OpenLoans => Loans.Where(l => l.HasSavedBalance && l.CurrentBalance > 0);

    /// <summary>Sum of the P&amp;I plus escrow monthly payment over open loans.</summary>
    public decimal TotalMonthlyService => OpenLoans.Sum(l => l.MonthlyPayment + (l.Meta.EscrowMonthly ?? 0m));

    /// <summary>Soonest maturity date across open loans, if any have one saved.</summary>
    public DateTime? NextMaturity => OpenLoans
        .Where(l => l.Meta.MaturityDate is not null)
        .OrderBy(l => l.Meta.MaturityDate)
        .FirstOrDefault()?.Meta.MaturityDate;

    /// <summary>
    /// Counts calendar-month boundaries, not elapsed days: from Jan 31 to Feb 1 is 1 month. Dates
    /// already past are floored to 0.
    /// </summary>
    public int? MonthsToNextMaturity => NextMaturity is { } d
        ? Math.Max(0, (d.Year - DateTime.Today.Year) * 12 + (d.Month - DateTime.Today.Month))
        : null;

    /// <summary>Whether the card's Total outstanding is real saved data or the demo household.</summary>
    public ProvenanceInfo TotalOutstandingProvenance { get; private set; } = null!;

    public void OnGet()
    {
        var vis = _data.CurrentVisibleAccountIds();   // null = whole household (owner)
        var loanAccounts = _data.LoadAccounts()
            .Where(a => a.AccountType.Equals("Loan", StringComparison.OrdinalIgnoreCase)
                        && !a.Closed
                        && (vis is null || vis.Contains(a.AccountId)))
            .ToList();

        var allBalances = _data.LoadAccountBalances();
        var latestByAccount = allBalances.GroupBy(b => b.AccountId)
            .ToDictionary(g => g.Key, g => DataService.OrderAccountBalancesLatestFirst(g).First());
        var loanMeta = _data.LoadLoans().ToDictionary(l => l.AccountId);
        var openSavedBalances = new List<AccountBalance>();

        foreach (var acct in loanAccounts)
        {
            // A loan account with no saved loan record is skipped entirely and never appears on
            // the page.
            if (!loanMeta.TryGetValue(acct.AccountId, out var loan)) continue;

            latestByAccount.TryGetValue(acct.AccountId, out var bal);
            if (bal is not null) openSavedBalances.Add(bal);
            // A loan with no saved balance counts as owing zero, so it drops out of OpenLoans and
            // adds nothing to totals or payments.
            var currentBalance = bal is null ? 0m : DataService.LoanBalanceOwed(bal.Balance);
            // Without a saved balance the projection starts from today, so the schedule is never
            // anchored to a missing date.
            var balanceAsOf = bal?.AsOfDate ?? DateTime.Today;

            // The projection gets the injectable Today, while the maturity countdowns and the
            // provenance date below use the system clock.
            var projection = _data.ProjectLoanPayoff(loan, currentBalance, balanceAsOf, Today);
            var projectionUnavailableReason = projection.UnavailableReason;
            var schedule = projection.Schedule;
            // The first real schedule row wins; the projection's own first date is used only when
            // the schedule is empty.
            var firstPaymentDate = schedule.FirstOrDefault()?.Date ?? projection.FirstPaymentDate;

            Loans.Add(new LoanDisplay
            {
                Account = acct,
                Meta = loan,
                CurrentBalance = currentBalance,
                BalanceAsOf = balanceAsOf,
                HasSavedBalance = bal is not null,
                MonthlyPayment = loan.MonthlyPayment,
                Amortization = schedule,
                PrincipalPaidToDate = bal is not null && loan.OriginalPrincipal > 0 ? loan.OriginalPrincipal - currentBalance : 0m,
                PercentPaidDown = bal is not null && loan.OriginalPrincipal > 0 ? (loan.OriginalPrincipal - currentBalance) / loan.OriginalPrincipal : 0m,
                // A balloon row in the schedule means the loan matures with a
                // big balance still owed (e.g. an ARM due in 5 years).
                BalloonAmount = projectionUnavailableReason is not null
                    ? null
                    : schedule.LastOrDefault(r => r.IsBalloon)?.Payment ?? 0m,
                ProjectionUnavailableReason = projectionUnavailableReason,
                MonthsToMaturity = loan.MaturityDate is { } md
                    ? Math.Max(0, (md.Year - DateTime.Today.Year) * 12 + (md.Month - DateTime.Today.Month))
                    : null,
                Provenance = ProvenanceBadge.ForDerived(
                    bal is not null
                        ? $"From the latest saved balance for {acct.AccountName}, recorded {balanceAsOf:MMM d, yyyy}. " +
                          (projectionUnavailableReason is null
                              ? $"The schedule below is projected forward from that balance using the loan's APR, payment, and any saved maturity date. The first projected payment is {firstPaymentDate:MMM d, yyyy}; a missing or older next-payment date falls back to the balance date."
                              : $"No payoff schedule or balloon estimate is shown. {projectionUnavailableReason}")
                        : $"No balance recorded yet for {acct.AccountName} — add one to drive the payoff schedule.",
                    bal?.AsOfDate,
                    DateTime.Today,
                    _data.IsDemoData(),
                    assumptions: ["Projection only — it does not include extra principal, rate changes, or escrow."])
            });
        }

        // Earliest maturity first (gets attention); loans with no maturity date sink to the bottom,
        // larger balances break ties.
        Loans = Loans.OrderBy(l => l.MonthsToMaturity ?? int.MaxValue)
                     .ThenByDescending(l => l.CurrentBalance)
                     .ToList();
        // Built from the saved balances of every listed loan and the count of all listed loans,
        // not only open ones.
        TotalOutstandingProvenance = ProvenanceBadge.ForLoanBalances(openSavedBalances, Loans.Count, DateTime.Today, _data.IsDemoData());
    }
}
