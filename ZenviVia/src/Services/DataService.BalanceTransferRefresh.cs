using System.Globalization;

namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>
    /// Updates the balances of the transfers landing on one card from that card's balance, under
    /// the data write lock: the card's balance (never below zero) is shared across its active
    /// ledger transfers by <see cref="ShareCardBalance"/>, weighted by each transfer's amount, and
    /// written to their CurrentBalance. Paid-off transfers and other cards' transfers stay as they
    /// are; a blank last-4 changes nothing.
    /// </summary>
    public void RefreshBalanceTransferBalancesForCard(string cardLast4, decimal cardBalance, string fileName = "balance-transfers.csv", string? cardName = null)
    {
        var last4 = Account.DigitsOnly(cardLast4);
        if (string.IsNullOrEmpty(last4)) return;
        WithDataWriteLock(() =>
        {
            var targets = LoadBalanceTransfers(fileName, wholeHousehold: true)
                .Where(b => b.BTId > 0 && Account.DigitsOnly(b.ToCardLast4) == last4
                    && (string.IsNullOrWhiteSpace(cardName) || string.IsNullOrWhiteSpace(b.ToCardName)
                        || string.Equals(b.ToCardName.Trim(), cardName.Trim(), StringComparison.OrdinalIgnoreCase))
                    && !b.Status.Equals("paid-off", StringComparison.OrdinalIgnoreCase))
                .OrderBy(b => b.BTId)
                .ToList();
            if (targets.Count == 0) return;
            var shares = ShareCardBalance(Math.Max(0m, cardBalance), targets.Select(b => (b.Amount, b.Fee)).ToList());
            for (int i = 0; i < targets.Count; i++)
            {
                var id = targets[i].BTId.ToString(CultureInfo.InvariantCulture);
                var balance = Math.Max(0m, shares[i]).ToString("0.00", CultureInfo.InvariantCulture);
                UpdateCsvRows(fileName, row => row.GetValueOrDefault("BTId", "") == id, row => row["CurrentBalance"] = balance);
            }
        });
    }
}
