namespace ZenviVia.Services;

/// <summary>
/// Whether the household has recorded anything yet: account balances, card balances or
/// transactions. The Overview, Setup and Statement pages ask it the same way.
/// </summary>
public static class HouseholdDataPresence
{
    /// <summary>Accounts whose Balance cell holds a value.</summary>
    public static int RecordedAccountBalances(AccountsSummary accounts) =>
        accounts.Rows.Count(row => !string.IsNullOrWhiteSpace(row.GetValueOrDefault("Balance")));

    /// <summary>Cards whose Current Balance cell holds a value.</summary>
    public static int RecordedCardBalances(CreditCardSummary cards) =>
        cards.Cards.Count(card => !string.IsNullOrWhiteSpace(card.GetValueOrDefault("Current Balance")));

    public static bool HasAnyData(AccountsSummary accounts, CreditCardSummary cards, bool hasTransactions) =>
        hasTransactions || RecordedAccountBalances(accounts) > 0 || RecordedCardBalances(cards) > 0;
}
