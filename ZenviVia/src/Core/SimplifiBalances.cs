namespace ZenviVia.Core;

public class SimplifiBalanceRow
{
    public DateTime Month { get; set; }
    public string AccountType { get; set; } = "";
    public string Account { get; set; } = "";
    public decimal Amount { get; set; }
}

public class NetWorthMonth
{
    public DateTime Month { get; set; }
    public decimal Assets { get; set; }
    public decimal Liabilities { get; set; }
    public decimal NetWorth { get; set; }
    public Dictionary<string, decimal> ByAccountType { get; set; } = new();
}

/// <summary>
/// One account's end-of-month history.
/// </summary>
public class AccountHistory
{
    public string AccountType { get; set; } = "";
    public string LegacyType { get; set; } = "";
    public string Account { get; set; } = "";
    public int AccountId { get; set; }
    public bool Closed { get; set; }
    public decimal Earliest { get; set; }
    public decimal Previous { get; set; }
    public decimal Latest { get; set; }
    public DateTime LatestMonth { get; set; }
    public Dictionary<DateTime, decimal> Balances { get; set; } = new();

    /// <summary>The signed amount this account moved in the most recent
    /// month.</summary>
    public decimal MoMChange => Latest - Previous;
    /// <summary>
    /// Net change across the whole series, first reading to last, as a raw balance difference; owed
    /// accounts need YearNetWorthEffect for the sign that matters to net worth.
    /// </summary>
    public decimal YearChange => Latest - Earliest;

    /// <summary>True for anything owed (credit accounts, debt). A negative
    /// balance also makes an account a liability, see IsLiability.</summary>
    public bool IsOwed { get; set; }
    /// <summary>
    /// A negative balance in either the first or the latest reading flags the account, so an
    /// overdrawn checking account counts as a liability even when IsOwed is false.
    /// </summary>
    public bool IsLiability => IsOwed || Latest < 0 || Earliest < 0;

    /// <summary>For owed accounts the drop in the absolute amount owed counts
    /// as a net worth gain: a $100 payment taking the amount owed from 1000
    /// down to 900 reports +100. Everything else keeps the raw change, so
    /// holdings and ordinary checking behavior are unchanged.</summary>
    public decimal MoMNetWorthEffect => IsOwed ? Math.Abs(Previous) - Math.Abs(Latest) : MoMChange;

    /// <summary>
    /// Same rule as the monthly effect over the whole series: owed 1000 at the start and 600 now
    /// reports +400.
    /// </summary>
    public decimal YearNetWorthEffect => IsOwed ? Math.Abs(Earliest) - Math.Abs(Latest) : YearChange;
}

/// <summary>
/// Net worth over time, with the monthly totals and each account's series.
/// </summary>
public class NetWorthHistory
{
    public List<SimplifiBalanceRow> AllRows { get; set; } = new();
    public List<DateTime> Months { get; set; } = new();
    public List<NetWorthMonth> MonthlyTotals { get; set; } = new();
    public Dictionary<string, AccountHistory> AccountSeries { get; set; } = new();

    /// <summary>
    /// Null when no months are loaded, so callers must check before reading totals.
    /// </summary>
    public NetWorthMonth Latest => MonthlyTotals.LastOrDefault();
    /// <summary>
    /// Null with fewer than two months, since there is nothing to compare against.
    /// </summary>
    public NetWorthMonth Previous => MonthlyTotals.Count > 1 ? MonthlyTotals[^2] : null;

    /// <summary>The first month on record.</summary>
    public NetWorthMonth Earliest => MonthlyTotals.FirstOrDefault();
}
