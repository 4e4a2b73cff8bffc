/*
 * Builds the tab strips for four floors of ledger rooms and writes a one-sentence summary, a
 * "read", for each room type. Tabs come from the matching OpeningHouse floor plus the extra tabs
 * listed here. They are filtered through NavScoping, and one is marked current by comparing
 * normalized paths. Each read builder returns LedgerRoomRead.Empty when there is nothing to
 * report. Otherwise it composes a sentence with CountText and the money formatters, then
 * BuildParts splits it so that metric-looking pieces can be shown differently. BuildRecentPath
 * passes the latest non-empty net worth month to OpeningPath.Build.
 */
using System.Text.RegularExpressions;
using ZenviVia.Core;

namespace ZenviVia.Services;

public static class LedgerRoomPresentation
{
    /// <summary>
    /// Matches, in order of preference: signed dollar amounts with an optional K/M/B suffix, signed
    /// percentages, ratios, and integers with thousands groups. Order matters: "82/100" is caught
    /// whole by the ratio branch before the integer branch could take only "82".
    /// </summary>
    private static readonly Regex MetricRegex = new(
        @"(?:[+-]?\$[0-9][0-9,]*(?:\.\d+)?[KMB]?|[+-]?\d+(?:\.\d+)?%|\d+/\d+|\d{1,3}(?:,\d{3})*)",
        RegexOptions.Compiled);

    /// <summary>
    /// Lookup is case-insensitive, like ToHouseGroup. The "captured" key appears on two floors,
    /// which is fine because each call builds only one floor, so keys only need to be unique within
    /// a floor.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, IReadOnlyList<LedgerTabDefinition>> ExtraTabsByFloor =
        new Dictionary<string, IReadOnlyList<LedgerTabDefinition>>(StringComparer.OrdinalIgnoreCase)
        {
            ["money"] =
            [
                new("cash-flow", "Cash Flow", "/CashFlow", ["/CashFlow", "/Cashflow2", "/CashflowGap", "/PersonalRecurring"]),
                new("fire-drills", "Fire Drills", "/FireDrills", ["/FireDrills"]),
                new("subscriptions", "Subscriptions", "/Subscriptions", ["/Subscriptions"]),
                new("budgets", "Budgets", "/Budgets", ["/Budgets"]),
                new("uncategorized", "Uncategorized", "/Uncategorized", ["/Uncategorized"]),
                new("transaction-health", "Transaction health", "/TransactionReview", ["/TransactionReview"]),
                new("captured", "Recently captured", "/Captured", ["/Captured"]),
                new("discretionary", "Discretionary", "/Discretionary", ["/Discretionary"])
            ],
            ["accounts"] =
            [
                new("net-worth", "Net Worth", "/NetWorth", ["/NetWorth"]),
                new("trends", "Trends", "/Trends", ["/Trends"]),
                new("equity", "Equity & RSUs", "/Equity", ["/Equity"]),
                new("cards", "Credit Cards", "/Cards", ["/Cards"]),
                new("credit-health", "Credit Health", "/CreditHealth", ["/CreditHealth"]),
                new("balance-transfers", "Balance Transfers", "/BalanceTransfers", ["/BalanceTransfers"]),
                new("loans", "Loans & Mortgages", "/Loans", ["/Loans"])
            ],
            ["business"] =
            [
                new("reports", "Reports", "/Reports", ["/Reports"]),
                new("monthly-close", "Monthly Close", "/MonthlyClose", ["/MonthlyClose"]),
                new("readiness", "What BrimeMex knows", "/Readiness", ["/Readiness"]),
                new("captured", "Recently captured", "/Captured", ["/Captured"])
            ],
            ["foundation"] =
            [
                new("trust-center", "Trust Center", "/TrustCenter", ["/TrustCenter"]),
                new("data-security", "Data Security", "/DataSecurity", ["/DataSecurity"])
            ]
        };

    /// <summary>
    /// These constants are the switch labels in ToHouseGroup and match the keys of
    /// ExtraTabsByFloor.
    /// </summary>
    public const string MoneyFloor = "money";
    public const string AccountsFloor = "accounts";
    public const string BusinessFloor = "business";
    public const string FoundationFloor = "foundation";

    /// <summary>
    /// An unknown floor key makes BuildFloorDefinition throw, because First finds no matching
    /// floor. A tab hidden by scoping can never be marked current.
    /// </summary>
    public static LedgerTabsModel TabsFor(string floorKey, string currentPath, bool partnerScoped = false)
    {
        var floor = BuildFloorDefinition(floorKey);
        var normalized = NormalizePath(currentPath);

        // Scoping compares paths without query or fragment, so "/Reports#top" is judged as
        // "/Reports".
        var visibleTabs = floor.Tabs
            .Where(tab => NavScoping.ShowNavLink(NormalizePathForScoping(tab.Href), partnerScoped))
            .ToArray();

        // An exact href match wins over an alias match. For example, "/Cashflow2?x=1" normalizes
        // to "/Cashflow2", matches no href, and then matches an alias of cash-flow, so that tab
        // becomes current. If nothing matches, currentKey stays null and no tab is selected.
        var currentKey = visibleTabs.FirstOrDefault(tab =>
                string.Equals(NormalizePath(tab.Href), normalized, StringComparison.OrdinalIgnoreCase))?.Key
            ?? visibleTabs.FirstOrDefault(tab => tab.RouteAliases.Any(alias =>
                string.Equals(NormalizePath(alias), normalized, StringComparison.OrdinalIgnoreCase)))?.Key;

        // Selection compares keys, so if two visible tabs shared a key, both would be marked
        // current.
        var tabs = visibleTabs
            .Select(tab => new LedgerTabModel(tab.Key, tab.Label, tab.Href, string.Equals(tab.Key, currentKey, StringComparison.Ordinal)))
            .ToArray();

        // The aria-style caption is the house label plus " rooms", e.g. "Money rooms".
        return new LedgerTabsModel(floor.Key, floor.Label, floor.Label + " rooms", tabs);
    }

    /// <summary>
    /// The floor's Key keeps the caller's casing, while its Label is the house GroupLabel. House
    /// windows come first and the extras are appended after them.
    /// </summary>
    private static LedgerFloorDefinition BuildFloorDefinition(string floorKey)
    {
        var floor = OpeningHouse.FloorDefinitions.First(f =>
            string.Equals(f.GroupLabel, ToHouseGroup(floorKey), StringComparison.OrdinalIgnoreCase));

        var tabs = floor.Windows
            .Select(window => new LedgerTabDefinition(window.Key, window.Label, window.Href, window.RouteAliases))
            .ToList();

        if (ExtraTabsByFloor.TryGetValue(floorKey, out var extra))
            tabs.AddRange(extra);

        return new LedgerFloorDefinition(floorKey, floor.GroupLabel, tabs);
    }

    /// <summary>
    /// Lowercasing makes "MONEY" map like "money". Unknown keys pass through unchanged, so a key
    /// that already equals a group label still finds its floor.
    /// </summary>
    private static string ToHouseGroup(string floorKey) => floorKey.ToLowerInvariant() switch
    {
        MoneyFloor => "Money",
        AccountsFloor => "Accounts",
        BusinessFloor => "Business",
        FoundationFloor => "Trust & Data",
        _ => floorKey
    };

    /// <summary>
    /// Example: score 82, 1234 rows, 3 needing review and 1 recurring series give "Transaction
    /// health reads 82/100 across 1,234 rows; 3 rows waiting for category review, with 1 recurring
    /// series detected."
    /// </summary>
    public static LedgerRoomRead BuildTransactionsRead(TransactionReviewReport review)
    {
        if (review.TotalTransactions <= 0)
            return LedgerRoomRead.Empty;

        var reviewClause = review.TransactionsNeedingReview == 0
            ? "no rows waiting for category review"
            : $"{CountText(review.TransactionsNeedingReview, "row")} waiting for category review";

        var recurringClause = review.Recurring.TotalCount == 0
            ? "no recurring series detected"
            : $"{CountText(review.Recurring.TotalCount, "recurring series")} detected";

        var sentence =
            $"Transaction health reads {review.QualityScore}/100 across {review.TotalTransactions:N0} rows; {reviewClause}, with {recurringClause}.";

        return new LedgerRoomRead(sentence, BuildParts(sentence));
    }

    /// <summary>
    /// The average uses only months found in wholeMonths, matched by exact DateTime equality.
    /// Example: totals 1000, 2000 and 600, where the 600 month is partial, give "$3,600 across 3
    /// months" and an average of (1000+2000)/2 = $1,500.
    /// </summary>
    public static LedgerRoomRead BuildSpendingRead(
        string scope,
        IReadOnlyList<(DateTime Month, decimal Total)> monthlyTotals,
        IReadOnlyCollection<DateTime> wholeMonths)
    {
        if (monthlyTotals.Count == 0)
            return LedgerRoomRead.Empty;

        var totalSpent = monthlyTotals.Sum(t => t.Total);
        // If the totals sum to zero or less, for example when refunds outweigh spending, there is
        // no read at all.
        if (totalSpent <= 0m)
            return LedgerRoomRead.Empty;

        var wholeMonthTotals = monthlyTotals
            .Where(t => wholeMonths.Contains(t.Month))
            .ToList();

        var first = $"Spending shows {FormatMoney(totalSpent)} across {monthlyTotals.Count:N0} months in the {scope} view";
        string sentence;
        // There are three wordings: no whole month (no average), some whole months (the count of
        // whole months is named), and all months whole (plain average).
        if (wholeMonthTotals.Count == 0)
        {
            sentence = first + "; none is a whole month yet, so there is no monthly average.";
        }
        else if (wholeMonthTotals.Count != monthlyTotals.Count)
        {
            var wholeAverage = wholeMonthTotals.Sum(t => t.Total) / wholeMonthTotals.Count;
            var wholeMonthCount = $"{wholeMonthTotals.Count:N0} whole month{(wholeMonthTotals.Count == 1 ? "" : "s")}";
            sentence = $"{first}; the monthly average over its {wholeMonthCount} is {FormatMoney(wholeAverage)}.";
        }
        else
        {
            var wholeAverage = wholeMonthTotals.Sum(t => t.Total) / wholeMonthTotals.Count;
            sentence = first + "; the monthly average is " + FormatMoney(wholeAverage) + ".";
        }

        return new LedgerRoomRead(sentence, BuildParts(sentence));
    }

    public static LedgerRoomRead BuildAccountsRead(AccountsSummary summary)
    {
        if (summary.Rows.Count == 0)
            return LedgerRoomRead.Empty;

        var liquid = FormatMoney(summary.LiquidTotal);
        var retirement = FormatMoney(summary.RetirementTotal);
        var rows = CountText(summary.Rows.Count, "account row");

        // The loan clause appears only for a positive LoanTotal; zero or negative totals leave it
        // out.
        var sentence = summary.LoanTotal > 0m
            ? $"Accounts show {liquid} liquid and {retirement} retirement across {rows}; loans subtract {FormatMoney(summary.LoanTotal)} from the net worth read."
            : $"Accounts show {liquid} liquid and {retirement} retirement across {rows}.";

        return new LedgerRoomRead(sentence, BuildParts(sentence));
    }

    public static LedgerRoomRead BuildHoldingsRead(HoldingsSummary summary)
    {
        // Positions are counted across all groups, so empty groups do not matter.
        var positions = summary.Groups.Sum(g => g.Holdings.Count);
        if (positions == 0)
            return LedgerRoomRead.Empty;

        // Both the amount and the percent must be present. Example: -1234.4 and -3.24 give
        // "unrealized is -$1,234 (-3.2%)".
        var unrealized = summary.GrandTotalUnrealized is { } pnl && summary.GrandTotalUnrealizedPct is { } pct
            ? $"unrealized is {FormatSignedMoney(pnl)} ({FormatSignedPercent(pct)})"
            : "unrealized gain or loss needs cost-basis confirmation";
        var sentence =
            $"Holdings show {FormatMoney(summary.GrandTotalMarketValue)} market value across {CountText(positions, "position")}; {unrealized}.";

        return new LedgerRoomRead(sentence, BuildParts(sentence));
    }

    public static LedgerRoomRead BuildBusinessRead(BusinessRoomMetrics metrics)
    {
        // The room is empty only when there is no activity and every count checked here is zero or
        // less. The overdue count is not part of this test.
        if (!metrics.HasAnyActivity && metrics.OpenReceivableCount <= 0 && metrics.ReadinessCount <= 0 &&
            metrics.RecurringDraftsDue <= 0 && metrics.PaidInvoicesNeedingDepositMatch <= 0)
        {
            return LedgerRoomRead.Empty;
        }

        var receivables =
            metrics.OpenReceivableCount == 0
                ? "no open receivables"
                : FormatMoney(metrics.OutstandingReceivables) + " outstanding across " +
                  CountText(metrics.OpenReceivableCount, "open invoice");

        var followUps = new List<string>();
        if (metrics.OverdueInvoiceCount > 0)
            followUps.Add(CountText(metrics.OverdueInvoiceCount, "invoice") + " overdue");
        if (metrics.PaidInvoicesNeedingDepositMatch > 0)
            followUps.Add(CountText(metrics.PaidInvoicesNeedingDepositMatch, "paid invoice") + " needing deposit match");
        if (metrics.RecurringDraftsDue > 0)
            followUps.Add(CountText(metrics.RecurringDraftsDue, "recurring draft") + " due");

        var sentence = "Business shows " + receivables;
        // The readiness clause appears only when readiness is known. Priority checks outrank
        // optional notes, and with neither the queue reads as clear.
        if (metrics.ReadinessKnown)
        {
            var readiness = metrics.AttentionCount > 0
                ? "the readiness queue has " + CountText(metrics.AttentionCount, "priority check")
                : metrics.ReadinessCount > 0
                    ? "the readiness queue has " + CountText(metrics.ReadinessCount, "optional note")
                    : "the readiness queue is clear";
            sentence += "; " + readiness;
        }

        // Follow-ups keep a fixed order: overdue, deposit match, drafts. Example: "Business shows
        // $12K outstanding across 3 open invoices; the readiness queue is clear, with 1 invoice
        // overdue, 2 recurring drafts due."
        if (followUps.Count > 0)
            sentence += ", with " + string.Join(", ", followUps);

        sentence += ".";
        return new LedgerRoomRead(sentence, BuildParts(sentence));
    }

    public static LedgerRoomRead BuildFoundationRead(OperationalTrustSnapshot trust)
    {
        if (trust.Cards.Count == 0)
            return LedgerRoomRead.Empty;

        var trustedNow = trust.TrustedNow.Count;
        var needsReview = trust.NeedsReview.Count;
        // Cards can exist with both lists empty; that case also yields no read.
        if (trustedNow == 0 && needsReview == 0)
            return LedgerRoomRead.Empty;

        var sentence = $"Foundation shows {CountText(trustedNow, "check")} trusted now and {CountText(needsReview, "check")} needing review";
        // Cards are found by key, ignoring case. Their Evidence text is appended verbatim, so any
        // figures in it are also tagged as metrics by BuildParts.
        var ledgerCard = trust.Cards.FirstOrDefault(c => string.Equals(c.Key, "ledger", StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(ledgerCard?.Evidence))
            sentence += "; ledger confidence reads " + ledgerCard.Evidence;

        var backupCard = trust.Cards.FirstOrDefault(c => string.Equals(c.Key, "backup", StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(backupCard?.Evidence))
            sentence += "; backup protection reads " + backupCard.Evidence;

        sentence += ".";
        return new LedgerRoomRead(sentence, BuildParts(sentence));
    }

    public static OpeningPathViewModel BuildRecentPath(DataService data, DateTime today)
    {
        // The unfiltered trend goes to OpeningPath.Build. The filtered, sorted list only chooses
        // the current value, which is 0 when no month has data, since LastOrDefault of decimal is
        // 0.
        var trend = data.LoadNetWorthTrend();
        var monthlyTotals = trend.MonthlyTotals
            .Where(HasNetWorthPoint)
            .OrderBy(m => m.Month)
            .ToList();
        var currentNetWorth = monthlyTotals
            .Select(NetWorthValue)
            .LastOrDefault();

        return OpeningPath.Build(trend, null, currentNetWorth, today, OpeningPathWindow.Recent);
    }

    /// <summary>
    /// Walks the matches left to right, emitting plain text and metric pieces alternately. Joining
    /// all the part texts reproduces the sentence exactly. Example: "reads 82/100 across" gives
    /// "reads ", "82/100" (metric), " across".
    /// </summary>
    public static IReadOnlyList<LedgerRoomReadPart> BuildParts(string sentence)
    {
        if (string.IsNullOrWhiteSpace(sentence))
            return [];

        var parts = new List<LedgerRoomReadPart>();
        var cursor = 0;
        foreach (Match match in MetricRegex.Matches(sentence))
        {
            // Adds the plain text between the previous match and this one; adjacent matches
            // produce no empty piece.
            if (match.Index > cursor)
                parts.Add(new LedgerRoomReadPart(sentence[cursor..match.Index], false));

            parts.Add(new LedgerRoomReadPart(match.Value, true));
            cursor = match.Index + match.Length;
        }

        // Adds any trailing text, typically the closing period.
        if (cursor < sentence.Length)
            parts.Add(new LedgerRoomReadPart(sentence[cursor..], false));

        return parts;
    }

    /// <summary>
    /// The listed multiword nouns get explicit plurals. "recurring series" is the same in both
    /// forms, and the fallback simply appends "s". Zero takes the plural, e.g. "0 rows", and counts
    /// use N0 grouping such as "1,500".
    /// </summary>
    private static string CountText(int count, string noun)
    {
        if (string.Equals(noun, "recurring series", StringComparison.OrdinalIgnoreCase))
            return count == 1 ? "1 recurring series" : $"{count:N0} recurring series";
        if (string.Equals(noun, "account row", StringComparison.OrdinalIgnoreCase))
            return count == 1 ? "1 account row" : $"{count:N0} account rows";
        if (string.Equals(noun, "priority check", StringComparison.OrdinalIgnoreCase))
            return count == 1 ? "1 priority check" : $"{count:N0} priority checks";
        if (string.Equals(noun, "optional note", StringComparison.OrdinalIgnoreCase))
            return count == 1 ? "1 optional note" : $"{count:N0} optional notes";
        if (string.Equals(noun, "open invoice", StringComparison.OrdinalIgnoreCase))
            return count == 1 ? "1 open invoice" : $"{count:N0} open invoices";
        if (string.Equals(noun, "paid invoice", StringComparison.OrdinalIgnoreCase))
            return count == 1 ? "1 paid invoice" : $"{count:N0} paid invoices";
        if (string.Equals(noun, "recurring draft", StringComparison.OrdinalIgnoreCase))
            return count == 1 ? "1 recurring draft" : $"{count:N0} recurring drafts";

        return count == 1 ? "1 " + noun : $"{count:N0} {noun}s";
    }

    /// <summary>
    /// Uses three tiers with invariant culture: from one million, one decimal place with M
    /// (2,345,678 gives "$2.3M"); from ten thousand, whole thousands with K (12,400 gives "$12K");
    /// below that, grouped whole dollars. Negatives get a leading "-", e.g. "-$12K".
    /// </summary>
    private static string FormatMoney(decimal value)
    {
        var abs = Math.Abs(value);
        if (abs >= 1_000_000m)
            return (value / 1_000_000m).ToString("$0.#M", System.Globalization.CultureInfo.InvariantCulture);
        if (abs >= 10_000m)
            return (value / 1_000m).ToString("$0K", System.Globalization.CultureInfo.InvariantCulture);
        return value.ToString("$#,##0;-$#,##0", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Zero and positive values get "+", e.g. "+$0". Negative values already carry "-" from
    /// FormatMoney.
    /// </summary>
    private static string FormatSignedMoney(decimal value) =>
        (value >= 0m ? "+" : "") + FormatMoney(value);

    /// <summary>
    /// Shows at most one decimal place: 4.21 gives "+4.2%" and 5 gives "+5%".
    /// </summary>
    private static string FormatSignedPercent(decimal value) =>
        (value >= 0m ? "+" : "") + value.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "%";

    /// <summary>
    /// A month counts as a data point when any of its three fields is non-zero; all-zero months are
    /// skipped.
    /// </summary>
    private static bool HasNetWorthPoint(NetWorthMonth month) =>
        month.Assets != 0m || month.Liabilities != 0m || month.NetWorth != 0m;

    /// <summary>
    /// When NetWorth is zero, falls back to the sum of Assets and Liabilities.
    /// </summary>
    private static decimal NetWorthValue(NetWorthMonth month) =>
        month.NetWorth != 0m ? month.NetWorth : month.Assets + month.Liabilities;

    /// <summary>
    /// Trims whitespace, drops the query string and trailing slashes, and keeps any fragment.
    /// Example: " /CashFlow/?tab=2 " becomes "/CashFlow". Blank or null input becomes "/".
    /// </summary>
    private static string NormalizePath(string? path)
    {
        var value = (path ?? "").Trim();
        var queryIndex = value.IndexOf('?');
        if (queryIndex >= 0)
            value = value[..queryIndex];

        return string.IsNullOrWhiteSpace(value) ? "/" : value.TrimEnd('/');
    }

    /// <summary>
    /// Also cuts the fragment, and a path that was only a fragment becomes "/".
    /// </summary>
    private static string NormalizePathForScoping(string? path)
    {
        var value = NormalizePath(path);
        var fragmentIndex = value.IndexOf('#');
        if (fragmentIndex >= 0)
            value = value[..fragmentIndex];

        return string.IsNullOrWhiteSpace(value) ? "/" : value;
    }
}

/// <summary>
/// Key is the caller's floor key, Label is the house group label, and Tabs are house windows
/// followed by the extras for that key.
/// </summary>
public sealed record LedgerFloorDefinition(
    string Key,
    string Label,
    IReadOnlyList<LedgerTabDefinition> Tabs);
