namespace ZenviVia.Services;

/// <summary>One savings account's recorded-balance pace: the balance change per month between a baseline reading
/// and the newest one. None: no reading inside the window; TooShort: readings in the window, none a month older
/// than the newest.</summary>
public sealed record SavingsBalancePace(decimal MonthlyPace, DateTime? From, DateTime? To, bool HasReadingInWindow = false)
{
    public static SavingsBalancePace None { get; } = new(0m, null, null);
    public static SavingsBalancePace TooShort { get; } = new(0m, null, null, HasReadingInWindow: true);
}

/// <summary>The market value of one account's holdings and how fresh the prices behind it are.</summary>
public class AccountHoldingsSnapshot
{
    public int AccountId { get; set; }
    public decimal MarketValue { get; set; }
    /// <summary>True when every holding on the account has a price.</summary>
    public bool AllPriced { get; set; }
    public int HoldingCount { get; set; }
    public DateTime? MostRecentPriceUpdate { get; set; }
    public DateTime? OldestPriceUpdate { get; set; }
}
