/*
 * Turns stored accounts and subscriptions into a sorted checklist of open accounts and active
 * subscriptions, each with a title, a joined detail line and a page link. The DataService overload
 * loads both lists and passes them to the list-based overload, which filters, maps, merges and
 * sorts them.
 */
namespace ZenviVia.Services;

/// <summary>A local support list for the people a household already trusts.</summary>
public static class VaultContinuationChecklist
{
    public const string IntroCopy = "A starting list, not a decision. BrimeMex shows active subscriptions and open accounts already on file so your trusted person can check them against the household's instructions before canceling or closing anything.";

    public const string EmptyCopy = "No active subscriptions or open accounts are recorded in BrimeMex. Add them in Subscriptions or Accounts and this checklist will fill itself.";

    public static IReadOnlyList<VaultContinuationItem> Build(DataService data) =>
        Build(data.LoadSubscriptions(), data.LoadAccounts());

    public static IReadOnlyList<VaultContinuationItem> Build(
        IEnumerable<Subscription> subscriptions,
        IEnumerable<Account> accounts)
    {
        // Closed accounts and accounts with a blank name are dropped. A non-blank subtype replaces
        // the type, and last-four digits "1234" become "Ending 1234".
        IEnumerable<VaultContinuationItem> accountItems = accounts
            .Where(account => !account.Closed && !string.IsNullOrWhiteSpace(account.AccountName))
            .Select(account => new VaultContinuationItem(
                Kind: "Account",
                Title: account.AccountName.Trim(),
                Detail: Join(
                    string.IsNullOrWhiteSpace(account.AccountSubtype) ? account.AccountType : account.AccountSubtype,
                    account.Institution,
                    account.Owner,
                    string.IsNullOrWhiteSpace(account.Last4) ? "" : "Ending " + account.Last4.Trim()),
                Href: "/Accounts"));

        // Status must equal "Active" ignoring case, so "active" passes but "Paused" does not. A
        // blank merchant also drops the item. Because " billing" is always appended, the detail is
        // never empty.
        IEnumerable<VaultContinuationItem> subscriptionItems = subscriptions
            .Where(subscription =>
                string.Equals(subscription.Status, "Active", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(subscription.Merchant))
            .Select(subscription => new VaultContinuationItem(
                Kind: "Subscription",
                Title: subscription.Merchant.Trim(),
                Detail: Join(
                    subscription.Category,
                    subscription.BillingCycle + " billing"),
                Href: "/Subscriptions"));

        // The ordinal sort on Kind puts every "Account" item before every "Subscription" item, and
        // titles then sort ignoring case within each kind.
        return accountItems.Concat(subscriptionItems)
            .OrderBy(item => item.Kind, StringComparer.Ordinal)
            .ThenBy(item => item.Title, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Blank parts are skipped and the rest are trimmed, so ("Card", null, " Bank ") gives "Card ·
    /// Bank".
    /// </summary>
    private static string Join(params string?[] values) =>
        string.Join(" · ", values
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value!.Trim()));
}

public sealed record VaultContinuationItem(
    string Kind,
    string Title,
    string Detail,
    string Href);
