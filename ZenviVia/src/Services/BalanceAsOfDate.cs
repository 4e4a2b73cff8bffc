namespace ZenviVia.Services;

/// <summary>
/// The check every path that writes a balance runs on its as-of date: a future date would
/// outrank every real balance after it, since an account's latest balance is picked by date.
/// </summary>
public static class BalanceAsOfDate
{
    /// <summary>
    /// The sentence refusing a balance dated after today, or null when the date is today, earlier,
    /// or not given.
    /// </summary>
    public static string? FutureDateProblem(string accountName, DateTime? asOf, DateTime today)
    {
        if (asOf is not { } date || date.Date <= today.Date)
            return null;
        var name = string.IsNullOrWhiteSpace(accountName) ? "this account" : accountName.Trim();
        return $"The balance date {date:MMM d, yyyy} for {name} is in the future. Use today's date or the statement date. Nothing was saved.";
    }
}
