namespace ZenviVia.Services;

/// <summary>
/// Whether the Monthly Close form, which saves every card and account row together, can carry the
/// recorded identities as they stand, using the same identity rules its save applies. When it
/// cannot, the Accounts page offers no card balance update through it.
/// </summary>
public static class MonthlyCloseCardUpdateCapability
{
    public static bool CanSubmit(IReadOnlyList<Dictionary<string, string>> cards,
        IReadOnlyList<Dictionary<string, string>> balanceTransfers, AccountsSummary summary,
        IReadOnlyList<Account> accounts)
    {
        // A card is identified by the exact (Name, Owner, Last4) triple; two rows with one triple
        // cannot be told apart by the form.
        if (cards.GroupBy(c => (c.GetValueOrDefault("Card Name", ""), c.GetValueOrDefault("Owner", ""),
                c.GetValueOrDefault("Last 4", "").ToUpperInvariant())).Any(g => g.Count() > 1))
            return false;

        // Where several cards share their last four digits, a balance transfer that is not paid off
        // must name exactly one of them, or its refresh could update the wrong card.
        foreach (var shared in cards.GroupBy(c => c.GetValueOrDefault("Last 4", ""), StringComparer.OrdinalIgnoreCase)
                     .Where(g => g.Count() > 1))
        {
            bool ambiguous = balanceTransfers.Any(t =>
                string.Equals(t.GetValueOrDefault("ToCardLast4", ""), shared.Key, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(t.GetValueOrDefault("Status", ""), "paid-off", StringComparison.OrdinalIgnoreCase) &&
                (string.IsNullOrWhiteSpace(t.GetValueOrDefault("ToCardName", "")) ||
                 shared.Count(c => c.GetValueOrDefault("Card Name", "") == t.GetValueOrDefault("ToCardName", "")) != 1));
            if (ambiguous)
                return false;
        }

        // The close form lists open liquid, retirement and business accounts and resolves each
        // by its name and key; two open accounts sharing both cannot be submitted.
        var closeAccounts = accounts.Where(a => !a.Closed && a.AccountType is "Liquid" or "Retirement" or "Business");
        if (closeAccounts.GroupBy(a => (a.AccountName, a.Last4)).Any(g => g.Count() > 1))
            return false;

        // Every account row the summary shows must still be a known account.
        var knownIds = accounts.Select(a => a.AccountId.ToString(System.Globalization.CultureInfo.InvariantCulture)).ToHashSet();
        return summary.Rows.All(r => !r.TryGetValue("AccountId", out var id) || id.Length == 0 || knownIds.Contains(id));
    }
}
