/*
 * Builds one balance overview from account rows, card-tracker rows and their reconciliation. Each
 * account row becomes an AccountBalanceRead. The card-group reads and every tracker row go through
 * CardReconciliation.Build, and each card read gets its shared component. Card reads whose
 * component holds a tracker row are dropped, and a read for every tracker row is added in their
 * place. The reads are then grouped in a fixed order and totalled per group, while the headline
 * asset and debt totals come straight from the two summaries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ZenviVia.Services;

/// <summary>
/// Turns the accounts summary, the card summary, and the card reconciliation into one
/// balance overview: grouped rows, asset and debt totals, and net worth.
/// </summary>
public static class AccountsBalancePresentation
{
    /// <summary>Builds the overview from DataService output and its money parser.</summary>
    public static AccountsBalanceOverview Build(
        AccountsSummary accounts,
        CreditCardSummary cards,
        Func<string, decimal> parseMoney)
    {
        var reads = new List<AccountBalanceRead>();
        foreach (var source in accounts.Rows)
        {
            var name = Read(source, "Account Name").Trim();
            // A row with a blank name is skipped, so it appears in no group and is not counted in
            // AccountCount.
            if (name.Length == 0)
            {
                continue;
            }

            var type = Read(source, "Type");
            var definition = GroupFor(type);
            var amount = Read(source, "Balance");
            // A blank balance reads as 0 with HasBalance false, so the row sorts after rows that
            // have balances and is left out of every group total.
            var hasBalance = !String.IsNullOrWhiteSpace(amount);
            var balance = hasBalance ? parseMoney(amount) : 0m;
            var last4 = Read(source, "Last 4 / ID").Trim();
            // A missing or unparsable id leaves accountId at 0, which later keeps CardAddOffered
            // false for the row.
            int.TryParse(Read(source, "AccountId"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var accountId);
            // The edit link escapes "name|last4", so "Joint Checking" with "1234" becomes
            // "/Accounts?edit=Joint%20Checking%7C1234#account-details".
            reads.Add(new AccountBalanceRead
            {
                GroupKey = definition.Key,
                AccountId = accountId,
                Name = name,
                Institution = Read(source, "Institution").Trim(),
                Owner = Read(source, "Owner").Trim(),
                Last4 = last4,
                Balance = balance,
                HasBalance = hasBalance,
                AsOf = ParseDate(Read(source, "Statement Date")),
                SourceLabel = hasBalance ? BalanceSource(source) : "",
                IsLiability = definition.IsLiability,
                IsBusinessDebt = definition.Key == "business" && Account.IsBusinessLiabilitySubtype(BusinessSubtypeOf(type)),
                CountsInTotals = DataService.CountsTowardNetWorth(type),
                // "#account-details" lands on the add/edit form.
                ManageHref = "/Accounts?edit=" + Uri.EscapeDataString(name + "|" + last4) + "#account-details",
            });
        }

        // The order of this list matters: the reconciliation's map SourceIndex values are used
        // below as positions in it, and mapRows is built from it in the same order.
        var mapCardRows = reads.Where(row => row.GroupKey == "cards").ToList();
        var mapRows = mapCardRows
            .Select(row => new CardMapRowInput(row.Name, row.Last4, row.Balance, row.HasBalance, false))
            .ToList();
        // Materialised once so that a tracker row's SourceIndex and cardIndex in the later loop
        // refer to the same card.
        var cardRows = cards.Cards.ToList();
        var reconciliation = CardReconciliation.Build(
            mapRows,
            cardRows.Select(card =>
            {
                var amount = Read(card, "Current Balance");
                var hasBalance = !String.IsNullOrWhiteSpace(amount);
                return new CardTrackerRowInput(
                    Read(card, "Card Name"),
                    Read(card, "Last 4"),
                    hasBalance ? parseMoney(amount) : 0m,
                    hasBalance);
            }).ToList());

        // Attach the shared reconciliation to each card account row.
        foreach (var component in reconciliation.Components)
        {
            // Every card read in a component gets the account ids of all map rows in that
            // component, its own included. Reads with an unparsed id contribute 0.
            var counterpartyIds = component.MapRows.Select(map => mapCardRows[map.Row.SourceIndex].AccountId).ToList();
            foreach (var map in component.MapRows)
            {
                var row = mapCardRows[map.Row.SourceIndex];
                row.CardComponent = component;
                row.CardFact = map;
                row.CardComponentAccountIds = counterpartyIds;
            }
        }

        // Card account rows matched by a card-tracker row give way to the tracker row, which
        // takes the owner of its adjacent account rows when they agree on one.
        var holderOwners = new HashSet<int>();
        var inferredOwners = new Dictionary<int, string>();
        foreach (var component in reconciliation.Components)
        {
            // A component with no tracker row keeps its card account reads in the overview.
            if (component.TrackerRows.Count == 0)
            {
                continue;
            }

            foreach (var map in component.MapRows)
            {
                holderOwners.Add(map.Row.SourceIndex);
            }

            foreach (var tracker in component.TrackerRows)
            {
                var owners = tracker.AdjacentMapSourceIndexes
                    .Select(index => mapCardRows[index].Owner)
                    .Where(owner => !String.IsNullOrEmpty(owner))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                // Blank owners are ignored, and owners that differ only in case count as one. Two
                // distinct owners, or none at all, leave the inferred owner empty.
                inferredOwners[tracker.Row.SourceIndex] = owners.Count == 1 ? owners[0] : "";
            }
        }

        foreach (var index in holderOwners)
        {
            // Removal is by reference, so each read is removed once even if it appears in several
            // components. The removed reads stay in mapCardRows, with their component attached,
            // and are returned as CardMapRows.
            reads.Remove(mapCardRows[index]);
        }

        // Every tracker row is added, matched or not, and its Owner column wins over the inferred
        // owner.
        for (var cardIndex = 0; cardIndex < cardRows.Count; cardIndex++)
        {
            var card = cardRows[cardIndex];
            var last4 = Read(card, "Last 4").Trim();
            var name = CardReconciliation.DisplayNameFor(Read(card, "Card Name"));
            var amount = Read(card, "Current Balance");
            var hasBalance = !String.IsNullOrWhiteSpace(amount);
            var cardOwner = Read(card, "Owner").Trim();
            // A negative tracker balance is clamped to zero, so -25.00 shows as 0. AccountId stays
            // 0 on these reads.
            reads.Add(new AccountBalanceRead
            {
                GroupKey = "cards",
                Name = name,
                Institution = Read(card, "Issuer").Trim(),
                Owner = cardOwner.Length > 0 ? cardOwner : inferredOwners.GetValueOrDefault(cardIndex, ""),
                Last4 = last4,
                Balance = hasBalance ? Math.Max(0m, parseMoney(amount)) : 0m,
                HasBalance = hasBalance,
                AsOf = ParseDate(Read(card, "Statement Date")),
                SourceLabel = hasBalance ? "card tracker" : "",
                IsLiability = true,
                CountsInTotals = true,
                ManageHref = "/Cards",
            });
        }

        // Only group keys that have reads produce a group. Within a group, rows with balances come
        // first, then larger balances, then names in case-insensitive order.
        var groups = reads
            .GroupBy(row => row.GroupKey, StringComparer.OrdinalIgnoreCase)
            .Select(group =>
            {
                var definition = Definition(group.Key);
                var rows = group
                    .OrderByDescending(row => row.HasBalance)
                    .ThenByDescending(row => row.Balance)
                    .ThenBy(row => row.Name, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                // Business and other sum every balanced row whatever CountsInTotals says. Business
                // debt subtracts, so checking of 5,000 and a business debt of 2,000 total 3,000.
                var totalRows = definition.Key == "business" || definition.Key == "other"
                    ? rows.Where(row => row.HasBalance)
                    : rows.Where(row => row.HasBalance && row.CountsInTotals);
                return new AccountBalanceGroup
                {
                    Key = definition.Key,
                    Title = definition.Title,
                    Detail = definition.Detail,
                    IsLiability = definition.IsLiability,
                    Rows = rows,
                    Total = totalRows.Sum(row => row.IsBusinessDebt ? -row.Balance : row.Balance),
                };
            })
            .OrderBy(group => Array.IndexOf(GroupOrder, group.Key))
            .ToList();

        // These totals are taken from the summaries, not from the group totals above, so removing
        // or adding card reads does not change them.
        var assetTotal = accounts.LiquidTotal + accounts.RetirementTotal + accounts.RealEstateTotal;
        var debtTotal = accounts.LoanTotal + cards.TotalBalance;
        return new AccountsBalanceOverview
        {
            AssetTotal = assetTotal,
            DebtTotal = debtTotal,
            NetWorth = assetTotal - debtTotal,
            AccountCount = reads.Count,
            Groups = groups,
            CardReconciliation = reconciliation,
            CardMapRows = mapCardRows,
        };
    }

    /// <summary>
    /// The display order of groups. Every key Definition can return appears here, so IndexOf never
    /// yields -1 for a built group.
    /// </summary>
    private static readonly string[] GroupOrder =
    {
        "liquid",
        "retirement",
        "property",
        "cards",
        "loans",
        "business",
        "other",
    };

    /// <summary>
    /// The first matching prefix wins, ignoring case. For example, "Loan - Auto" maps to loans and
    /// "Business - Credit Card" maps to business. A null or unmatched type falls to other.
    /// </summary>
    private static AccountBalanceGroupDefinition GroupFor(string type)
    {
        var clean = type ?? "";
        if (clean.StartsWith("Liquid", StringComparison.OrdinalIgnoreCase))
        {
            return Definition("liquid");
        }

        if (clean.StartsWith("Retirement", StringComparison.OrdinalIgnoreCase))
        {
            return Definition("retirement");
        }

        if (clean.StartsWith("Real Estate", StringComparison.OrdinalIgnoreCase))
        {
            return Definition("property");
        }

        if (clean.StartsWith("Credit Card", StringComparison.OrdinalIgnoreCase))
        {
            return Definition("cards");
        }

        if (clean.StartsWith("Loan", StringComparison.OrdinalIgnoreCase))
        {
            return Definition("loans");
        }

        // "Business - …" must not swallow liquid or retirement business accounts: those stay
        // in their personal groups and plans while the label carries the business context.
        if (clean.StartsWith("Business", StringComparison.OrdinalIgnoreCase))
        {
            return Definition("business");
        }

        return Definition("other");
    }

    /// <summary>
    /// Returns the text after "Business - ", so "Business - Credit Card" gives "Credit Card". A
    /// bare "Business" gives an empty string.
    /// </summary>
    private static string BusinessSubtypeOf(string type) =>
        type.StartsWith("Business - ", StringComparison.OrdinalIgnoreCase)
            ? type["Business - ".Length..]
            : "";

    /// <summary>
    /// Any unknown key maps to the other group and takes the key "other", so GroupKey values on
    /// groups always come from GroupOrder.
    /// </summary>
    private static AccountBalanceGroupDefinition Definition(string key) => key switch
    {
        "liquid" => new AccountBalanceGroupDefinition(key, "Cash & liquid", "Checking, savings, and other available balances.", false),
        "retirement" => new AccountBalanceGroupDefinition(key, "Retirement", "401(k), IRA, pension, and other long-term balances.", false),
        "property" => new AccountBalanceGroupDefinition(key, "Property", "Recorded real-estate and property values.", false),
        "cards" => new AccountBalanceGroupDefinition(key, "Credit cards", "Balances from the card tracker; shown as debt.", true),
        "loans" => new AccountBalanceGroupDefinition(key, "Loans & mortgages", "Outstanding principal; shown as debt.", true),
        "business" => new AccountBalanceGroupDefinition(key, "Business", "Business accounts stay outside personal net worth. Cards and loans the business owes subtract.", false),
        _ => new AccountBalanceGroupDefinition("other", "Other accounts", "Recorded balances that do not fit another group; not counted in the totals above.", false),
    };

    /// <summary>
    /// The checks run in order, so an entry containing both "CSV" and "carry-forward" reads
    /// "carried forward". An entry matching none of them is shown as written.
    /// </summary>
    private static string BalanceSource(IReadOnlyDictionary<string, string> source)
    {
        if (String.Equals(Read(source, "BalanceSource"), "holdings", StringComparison.OrdinalIgnoreCase))
        {
            return "priced holdings";
        }

        var entry = Read(source, "BalanceEntrySource").Trim();
        if (entry.Length == 0)
        {
            return "manual balance";
        }

        if (entry.Contains("carry-forward", StringComparison.OrdinalIgnoreCase))
        {
            return "carried forward";
        }

        if (entry.Contains("CSV", StringComparison.OrdinalIgnoreCase))
        {
            return "bank CSV";
        }

        if (entry.Contains("close", StringComparison.OrdinalIgnoreCase))
        {
            return "monthly close";
        }

        return entry;
    }

    /// <summary>
    /// A missing column reads as an empty string, so the callers never see null here.
    /// </summary>
    private static string Read(IReadOnlyDictionary<string, string> source, string key) =>
        source.GetValueOrDefault(key, "");

    /// <summary>
    /// The date is parsed with invariant rules and its time of day is dropped. Unparsable or blank
    /// text gives null.
    /// </summary>
    private static DateTime? ParseDate(string value) =>
        DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? date.Date
            : null;
}

/// <summary>
/// The result of Build. Empty is a single shared instance with zero totals and empty lists.
/// </summary>
public sealed class AccountsBalanceOverview
{
    public static readonly AccountsBalanceOverview Empty = new();

    public decimal NetWorth { get; init; }
    public decimal AssetTotal { get; init; }
    public decimal DebtTotal { get; init; }
    public int AccountCount { get; init; }
    /// <summary>
    /// Counts the reads left after card account reads are replaced by tracker reads.
    /// </summary>
    public bool HasAccounts => AccountCount > 0;
    public IReadOnlyList<AccountBalanceGroup> Groups { get; init; } = Array.Empty<AccountBalanceGroup>();
    public CardReconciliationResult CardReconciliation { get; init; } = CardReconciliationResult.Empty;
    public IReadOnlyList<AccountBalanceRead> CardMapRows { get; init; } = Array.Empty<AccountBalanceRead>();
}

/// <summary>
/// One displayed group. Total follows the rules in Build, so it may differ from the sum of all its
/// Rows.
/// </summary>
public sealed class AccountBalanceGroup
{
    public string Key { get; init; } = "";
    public string Title { get; init; } = "";
    public string Detail { get; init; } = "";
    public bool IsLiability { get; init; }
    public decimal Total { get; init; }
    public IReadOnlyList<AccountBalanceRead> Rows { get; init; } = Array.Empty<AccountBalanceRead>();
}

/// <summary>
/// One displayed balance row. The card fields are filled only by Build, for card account reads.
/// </summary>
public sealed class AccountBalanceRead
{
    /// <summary>This row's balance as a business debt reading.</summary>
    public string BusinessDebtReading => BusinessDebtText(Balance);

    /// <summary>
    /// A business debt as a reading: the shown whole-dollar amount, then "owed" for a balance
    /// at or above zero, or "credit balance" for one below zero. The shown amount, never the
    /// exact cents, so the reading agrees with the figures around it.
    /// </summary>
    public static string BusinessDebtText(decimal balance)
    {
        // Rounding happens before the sign test. For example, -0.40 shows as 0 and reads "$0
        // owed", and -1.50 rounds to -2 and reads "$2 credit balance". The text uses the thread's
        // current culture.
        var shown = ShownWholeDollars(balance);
        return shown < 0
            ? (-shown).ToString("C0", CultureInfo.CurrentCulture) + " credit balance"
            : shown.ToString("C0", CultureInfo.CurrentCulture) + " owed";
    }

    /// <summary>True when the shown balance is below zero, a credit; a balance showing $0 is not.</summary>
    public static bool IsBusinessCredit(decimal balance) => ShownWholeDollars(balance) < 0;

    /// <summary>
    /// The balance as the surfaces show it: whole dollars, rounded half away from zero.
    /// </summary>
    public static decimal ShownWholeDollars(decimal balance) =>
        Math.Round(balance, 0, MidpointRounding.AwayFromZero);
    public string Institution { get; init; } = "";
    public string Owner { get; init; } = "";
    public string Last4 { get; init; } = "";
    public decimal Balance { get; init; }
    public bool HasBalance { get; init; }
    public DateTime? AsOf { get; init; }
    public string SourceLabel { get; init; } = "";
    public bool IsLiability { get; init; }
    public bool IsBusinessDebt { get; init; }
    public bool CountsInTotals { get; init; }
    /// <summary>
    /// True only for a recorded balance of exactly zero. A blank balance is not zero.
    /// </summary>
    public bool IsZero => HasBalance && Balance == 0;
    public string GroupKey { get; init; } = "";
    public string Name { get; init; } = "";
    public int AccountId { get; init; }
    public string ManageHref { get; init; } = "/Accounts#account-details";
    /// <summary>
    /// Set only inside this assembly, during Build.
    /// </summary>
    public CardReconciliationComponent? CardComponent { get; internal set; }
    public CardMapFact? CardFact { get; internal set; }
    public IReadOnlyList<int> CardComponentAccountIds { get; internal set; } = Array.Empty<int>();

    /// <summary>
    /// False when the read has no component.
    /// </summary>
    public bool CardNotCounted =>
        CardComponent?.Tokens.Contains(CardAdviceToken.NotCounted) == true;

    /// <summary>
    /// Tracker reads keep AccountId 0, so only account rows with a parsed positive id can offer to
    /// add a card.
    /// </summary>
    public bool CardAddOffered =>
        AccountId > 0 && CardComponent?.Tokens.Contains(CardAdviceToken.AddImperative) == true;
}
