namespace ZenviVia.Services;

/// <summary>One row of a 401(k)-activity transaction report — every
/// 401(k) transaction exactly as filed, not a contributions-only filter;
/// the monthly totals are computed over all of them alongside the
/// per-line detail.</summary>
public class Retirement401kTxn
{
    public DateTime Date { get; set; }
    public string Transaction { get; set; } = "";
    public decimal Amount { get; set; }
}

/// <summary>One calendar-month bucket of 401(k) activity, split by kind of
/// transaction.</summary>
public class Retirement401kMonth
{
    public DateTime Month { get; set; }               // first of the month
    public decimal OwnContribution { get; set; }         // "QS" (and the pre-QS era's own-deposit label)
    public decimal EmployerTrueUp { get; set; }           // "Additional 2022 match from W2" era + later "Merrill Match"/"ML CONTRIB EDG"
    public decimal LoanRepayment { get; set; }
    public decimal Dividend { get; set; }
    public decimal AdditionalCredits { get; set; }        // "401(k) additional credits" — profit-sharing/catch-up style employer credits
    public decimal FundTransfer { get; set; }             // plan-to-brokerage transfers — the outflow that balances the plan's own reported net total
    public decimal Other { get; set; }                    // anything unrecognized, so the table still reconciles
    /// <summary>
    /// Leaves out FundTransfer and Other: transfers are outflows and Other is unclassified, so
    /// neither counts as money coming into the plan.
    /// </summary>
    public decimal TotalInflow => OwnContribution + EmployerTrueUp + LoanRepayment + Dividend + AdditionalCredits;
}

/// <summary>Everything the 401(k) Activity tab renders.
/// <see cref="MedianLoanRepaymentPerPeriod"/> and <see cref="TrueUpThreshold"/>
/// are the two numbers the user (and eventually the scenario's Debt step)
/// actually reason about.</summary>
public class Retirement401kActivity
{
    public List<Retirement401kTxn> Transactions { get; set; } = new();
    public List<Retirement401kMonth> MonthlyTotals { get; set; } = new();

    /// <summary>Median of the non-zero per-period loan repayments on file.
    /// Zero when no repayments have ever been made.</summary>
    public decimal MedianLoanRepaymentPerPeriod { get; set; }

    /// <summary>Derived automatically, not hardcoded: the median of employer
    /// true-ups strictly BEFORE the detected era boundary.</summary>
    public decimal TrueUpThreshold { get; set; }

    // --- trailing 12 months + year-to-date rollups. Trailing 12 = the 12
    //     calendar months ending at the latest month on file; YTD = Jan 1
    //     of the latest month's own year through that same month. ---------
    public decimal Trailing12OwnContribution { get; set; }
    public decimal Trailing12EmployerTrueUp { get; set; }
    public decimal Trailing12LoanRepayment { get; set; }
    public decimal Trailing12Dividend { get; set; }
    public decimal YtdOwnContribution { get; set; }
    public decimal YtdEmployerTrueUp { get; set; }
    public decimal YtdLoanRepayment { get; set; }
    public decimal YtdDividend { get; set; }

    public bool HasData => Transactions.Count > 0;
    /// <summary>
    /// Assumes MonthlyTotals is kept oldest-first; the first and last entries are read as the month
    /// range and both come back null when the list is empty.
    /// </summary>
    public DateTime? EarliestMonth => MonthlyTotals.FirstOrDefault()?.Month;
    public DateTime? LatestMonth => MonthlyTotals.LastOrDefault()?.Month;
}
