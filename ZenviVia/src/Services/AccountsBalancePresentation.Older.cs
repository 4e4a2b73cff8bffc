/*
 * Turns account rows and credit-card tracker rows into a grouped balance overview for display.
 * Build reads each named account row, classifies it by its Type prefix through GroupFor and
 * Definition, then overlays card tracker rows, each replacing at most one matching card-type
 * account row. The rows are then grouped, sorted and given per-group totals. The top-level asset,
 * debt and net-worth figures come from the precomputed summary totals rather than from these rows,
 * and the caller supplies parseMoney to turn balance text into numbers.
 */
using System.Globalization;

namespace ZenviVia.Services;

public sealed class AccountsBalanceOverview
{
    /// <summary>
    /// Shared instance with zero totals and no groups, so HasAccounts is false.
    /// </summary>
    public static readonly AccountsBalanceOverview Empty = new();

    public decimal NetWorth { get; init; }
    public decimal AssetTotal { get; init; }
    public decimal DebtTotal { get; init; }
    public int AccountCount { get; init; }
    /// <summary>
    /// AccountCount counts every named row, including rows with no recorded balance.
    /// </summary>
    public bool HasAccounts => AccountCount > 0;
    public IReadOnlyList<AccountBalanceGroup> Groups { get; init; } = Array.Empty<AccountBalanceGroup>();
}

public sealed class AccountBalanceGroup
{
    public string Key { get; init; } = "";
    public string Title { get; init; } = "";
    public string Detail { get; init; } = "";
    public decimal Total { get; init; }
    public bool IsLiability { get; init; }
    public IReadOnlyList<AccountBalanceRead> Rows { get; init; } = Array.Empty<AccountBalanceRead>();
}

public sealed class AccountBalanceRead
{
    public string GroupKey { get; init; } = "";
    public string Name { get; init; } = "";
    public string Institution { get; init; } = "";
    public string Owner { get; init; } = "";
    public string Last4 { get; init; } = "";
    public decimal Balance { get; init; }
    /// <summary>
    /// Separates blank balance text from a real zero, since Balance is 0 in both cases; IsZero is
    /// true only when text was present and parsed to 0.
    /// </summary>
    public bool HasBalance { get; init; }
    public DateTime? AsOf { get; init; }
    public string SourceLabel { get; init; } = "";
    public bool IsLiability { get; init; }
    public bool CountsInTotals { get; init; }
    public string ManageHref { get; init; } = "/Accounts#account-details";
    public bool IsZero => HasBalance && Balance == 0;
}

internal sealed record AccountBalanceGroupDefinition(string Key, string Title, string Detail, bool IsLiability);

public static class AccountsBalancePresentation
{
    /// <summary>
    /// Sets the display order of groups; Definition only ever yields these seven keys, so every
    /// group has a position here.
    /// </summary>
    private static readonly string[] GroupOrder = ["liquid", "retirement", "property", "cards", "loans", "business", "other"];

    public static AccountsBalanceOverview Build(AccountsSummary accounts, CreditCardSummary cards, Func<string, decimal> parseMoney)
    {
        var reads = new List<AccountBalanceRead>();
        foreach (var account in accounts.Rows)
        {
            var name = account.GetValueOrDefault("Account Name", "").Trim();
            // Rows without a name are skipped entirely and do not count toward AccountCount.
            if (name.Length == 0)
            {
                continue;
            }

            var type = account.GetValueOrDefault("Type", "");
            var group = GroupFor(type);
            var balanceText = account.GetValueOrDefault("Balance", "");
            // Whitespace-only text counts as no balance, so parseMoney is only called on non-blank
            // text.
            var hasBalance = !string.IsNullOrWhiteSpace(balanceText);
            var balance = hasBalance ? parseMoney(balanceText) : 0;
            var last4 = account.GetValueOrDefault("Last 4 / ID", "").Trim();
            reads.Add(new AccountBalanceRead
            {
                GroupKey = group.Key,
                Name = name,
                Institution = account.GetValueOrDefault("Institution", "").Trim(),
                Owner = account.GetValueOrDefault("Owner", "").Trim(),
                Last4 = last4,
                Balance = balance,
                HasBalance = hasBalance,
                AsOf = ParseDate(account.GetValueOrDefault("Statement Date", "")),
                SourceLabel = hasBalance ? BalanceSource(account) : "",
                IsLiability = group.IsLiability,
                CountsInTotals = DataService.CountsTowardNetWorth(type),
                ManageHref = $"/Accounts?edit={Uri.EscapeDataString($"{name}|{last4}")}#account-details",
            });
        }

        foreach (var card in cards.Cards)
        {
            var name = card.GetValueOrDefault("Card Name", "").Trim();
            if (name.Length == 0)
            {
                continue;
            }

            var last4 = card.GetValueOrDefault("Last 4", "").Trim();
            // Matches a row only if it is in the cards group, has the same name ignoring case, and
            // has the same digits in its last 4, so "x1234" matches "1234" and two blank IDs also
            // match. Only the first match is removed.
            var existing = reads.FirstOrDefault(row => row.GroupKey == "cards"
                && string.Equals(row.Name, name, StringComparison.OrdinalIgnoreCase)
                && string.Equals(DigitsOnly(row.Last4), DigitsOnly(last4), StringComparison.Ordinal));
            if (existing is not null)
            {
                reads.Remove(existing);
            }

            var balanceText = card.GetValueOrDefault("Current Balance", "");
            var hasBalance = !string.IsNullOrWhiteSpace(balanceText);
            var owner = card.GetValueOrDefault("Owner", "").Trim();
            reads.Add(new AccountBalanceRead
            {
                GroupKey = "cards",
                Name = name,
                Institution = card.GetValueOrDefault("Issuer", "").Trim(),
                Owner = owner.Length > 0 ? owner : existing?.Owner ?? "",
                Last4 = last4,
                Balance = hasBalance ? parseMoney(balanceText) : 0,
                HasBalance = hasBalance,
                AsOf = ParseDate(card.GetValueOrDefault("Statement Date", "")),
                SourceLabel = hasBalance ? "card tracker" : "",
                IsLiability = true,
                CountsInTotals = true,
                ManageHref = "/Cards",
            });
        }

        var groups = reads
            .GroupBy(row => row.GroupKey, StringComparer.OrdinalIgnoreCase)
            .Select(group =>
            {
                var definition = Definition(group.Key);
                // Rows with a balance come first, then the larger balance, then the name, e.g.
                // 500, then 20, then a row with no balance.
                var rows = group
                    .OrderByDescending(row => row.HasBalance)
                    .ThenByDescending(row => row.Balance)
                    .ThenBy(row => row.Name, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                var reliableRows = rows.Where(row => row.HasBalance && row.CountsInTotals).ToList();
                // Business and other groups total every row that has a balance, whatever
                // CountsInTotals says. Every other group totals only rows that have a balance and
                // also count toward net worth.
                var totalRows = definition.Key is "business" or "other" ? rows : reliableRows;
                return new AccountBalanceGroup
                {
                    Key = definition.Key,
                    Title = definition.Title,
                    Detail = definition.Detail,
                    IsLiability = definition.IsLiability,
                    Rows = rows,
                    Total = totalRows.Where(row => row.HasBalance).Sum(row => row.Balance),
                };
            })
            .OrderBy(group => Array.IndexOf(GroupOrder, group.Key))
            .ToList();

        // Group totals are not used here. For example, liquid 1000 + retirement 5000 + real estate
        // 0 gives assets of 6000; a loan total of 2000 + cards 500 gives debt of 2500, so net
        // worth is 3500.
        var assets = accounts.LiquidTotal + accounts.RetirementTotal + accounts.RealEstateTotal;
        var debt = accounts.LoanTotal + cards.TotalBalance;
        return new AccountsBalanceOverview
        {
            AssetTotal = assets,
            DebtTotal = debt,
            NetWorth = assets - debt,
            AccountCount = reads.Count,
            Groups = groups,
        };
    }

    /// <summary>
    /// Prefixes are checked case-insensitively in this order, so "Liquid - Savings" maps to liquid
    /// and "Business Checking" maps to business. Null, empty or unrecognised types map to other.
    /// </summary>
    private static AccountBalanceGroupDefinition GroupFor(string type)
    {
        var accountType = type ?? "";
        if (accountType.StartsWith("Liquid", StringComparison.OrdinalIgnoreCase))
        {
            return Definition("liquid");
        }
        if (accountType.StartsWith("Retirement", StringComparison.OrdinalIgnoreCase))
        {
            return Definition("retirement");
        }
        if (accountType.StartsWith("Real Estate", StringComparison.OrdinalIgnoreCase))
        {
            return Definition("property");
        }
        if (accountType.StartsWith("Credit Card", StringComparison.OrdinalIgnoreCase))
        {
            return Definition("cards");
        }
        if (accountType.StartsWith("Loan", StringComparison.OrdinalIgnoreCase))
        {
            return Definition("loans");
        }
        if (accountType.StartsWith("Business", StringComparison.OrdinalIgnoreCase))
        {
            return Definition("business");
        }
        return Definition("other");
    }

    /// <summary>
    /// Any key not listed maps to the other definition, and its Key is forced to "other" whatever
    /// was passed in.
    /// </summary>
    private static AccountBalanceGroupDefinition Definition(string key)
        => key switch
        {
            "liquid" => new AccountBalanceGroupDefinition(key, "Cash & liquid", "Checking, savings, and other available balances.", false),
            "retirement" => new AccountBalanceGroupDefinition(key, "Retirement", "401(k), IRA, pension, and other long-term balances.", false),
            "property" => new AccountBalanceGroupDefinition(key, "Property", "Recorded real-estate and property values.", false),
            "cards" => new AccountBalanceGroupDefinition(key, "Credit cards", "Balances from the card tracker; shown as debt.", true),
            "loans" => new AccountBalanceGroupDefinition(key, "Loans & mortgages", "Outstanding principal; shown as debt.", true),
            "business" => new AccountBalanceGroupDefinition(key, "Business", "Business accounts stay outside personal net worth.", false),
            _ => new AccountBalanceGroupDefinition("other", "Other accounts", "Recorded balances that do not fit another group; not counted in the totals above.", false),
        };

    /// <summary>
    /// The holdings flag wins first. A blank entry source means a manual balance. After that the
    /// substring checks run in order, so "CSV carry-forward" reads as "carried forward"; any other
    /// text is returned as it is, trimmed.
    /// </summary>
    private static string BalanceSource(IReadOnlyDictionary<string, string> source)
    {
        if (string.Equals(source.GetValueOrDefault("BalanceSource", ""), "holdings", StringComparison.OrdinalIgnoreCase))
        {
            return "priced holdings";
        }

        var historySource = source.GetValueOrDefault("BalanceEntrySource", "").Trim();
        if (historySource.Length == 0)
        {
            return "manual balance";
        }
        if (historySource.Contains("carry-forward", StringComparison.OrdinalIgnoreCase)) return "carried forward";
        if (historySource.Contains("CSV", StringComparison.OrdinalIgnoreCase)) return "bank CSV";
        if (historySource.Contains("close", StringComparison.OrdinalIgnoreCase)) return "monthly close";
        return historySource;
    }

    /// <summary>
    /// Parses with the invariant culture and drops the time part; empty or unparseable text gives
    /// null.
    /// </summary>
    private static DateTime? ParseDate(string value)
        => DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? date.Date
            : null;

    /// <summary>
    /// Keeps only digit characters, e.g. "xx-1234" becomes "1234", so differently formatted IDs
    /// compare equal.
    /// </summary>
    private static string DigitsOnly(string value)
        => new(value.Where(char.IsDigit).ToArray());
}
