using System.Globalization;

namespace ZenviVia.Services;

public static class SavedMoney
{
    /// Rounds an amount to whole cents, halves away from zero.
    public static decimal ToCents(decimal amount) => Math.Round(amount, 2, MidpointRounding.AwayFromZero);

    /// Formats an amount as currency, showing cents only when there are any.
    public static string Exact(decimal amount)
    {
        // The amount is rounded before the test, so 4.999 prints with no cents and 2.005 prints as
        // 2.01, in the current culture's currency format.
        var cents = ToCents(amount);
        return cents == decimal.Truncate(cents)
            ? cents.ToString("C0", CultureInfo.CurrentCulture)
            : cents.ToString("C2", CultureInfo.CurrentCulture);
    }
}
