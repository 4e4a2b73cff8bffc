/*
 * Turns named saved-report windows into concrete date bounds and display labels, builds
 * `/Transactions` query links, and filters transaction sequences by the same parameters those
 * links carry. The link builder runs flow, sort and usage through the same normalizers that the
 * filter uses, and leaves out any value that normalizes to its default. `Apply` chains lazy
 * `Where` clauses in a fixed order and returns early with an empty result for unusable
 * category-match input. Transfer, card-payment, exclusion and usage predicates are shared by the
 * filter and by the report money-in and money-out rules. Small result, card and disposition types
 * carry saved-report outcomes.
 */
using ZenviVia.Core;

namespace ZenviVia.Services;

/// <summary>A concrete date window produced by a named saved window.</summary>
public sealed record SavedReportWindow(DateTime? From, DateTime? Until);

/// <summary>Pure date-window resolver.</summary>
public static class SavedReportDateRanges
{
    /// <summary>
    /// Window names are lowercase, so a value only matches after `Normalize` has trimmed and
    /// lowercased it.
    /// </summary>
    public const string AllTime = "all-time";
    public const string CurrentMonth = "current-month";
    public const string PreviousMonth = "previous-month";
    public const string YearToDate = "year-to-date";
    public const string Last30Days = "last-30-days";
    public const string Custom = "custom";

    /// <summary>
    /// Ordinal comparison makes direct lookups case-sensitive.
    /// </summary>
    private static readonly HashSet<string> Valid = new(StringComparer.Ordinal)
    {
        AllTime, CurrentMonth, PreviousMonth, YearToDate, Last30Days, Custom
    };

    /// <summary>
    /// A null value becomes the empty string, which is not in the set, so the result is false.
    /// Nothing is trimmed or lowercased here, so " Custom" fails even though `Normalize` would
    /// accept it.
    /// </summary>
    public static bool IsValid(string? value) => Valid.Contains(value ?? "");

    public static string Normalize(string? value)
    {
        // Any null, blank or unknown name falls back to `CurrentMonth`, so `Resolve` and `Label`
        // never see an unrecognized window.
        var normalized = (value ?? "").Trim().ToLowerInvariant();
        return Valid.Contains(normalized) ? normalized : CurrentMonth;
    }

    public static SavedReportWindow Resolve(string? value, DateTime asOf, DateTime? customFrom = null, DateTime? customUntil = null)
    {
        // The time of day is dropped, so every window is an inclusive, date-only range ending no
        // later than the day of `asOf`.
        var today = asOf.Date;
        // Previous-month bounds come from this date: one month back gives that month's first day,
        // and the day before this date gives its last day. For `asOf` on the 15th of March, that
        // is February 1 through the last day of February, whether it has 28 or 29 days.
        var monthStart = new DateTime(today.Year, today.Month, 1);

        // `Last30Days` subtracts 29 rather than 30 because today is included, so the 15th reaches
        // back to the 16th of the previous 30 days. `Custom` strips the time from each supplied
        // bound and leaves missing bounds null (open-ended). The default arm is `CurrentMonth`,
        // running from the 1st through today.
        return Normalize(value) switch
        {
            AllTime => new SavedReportWindow(null, null),
            PreviousMonth => new SavedReportWindow(monthStart.AddMonths(-1), monthStart.AddDays(-1)),
            YearToDate => new SavedReportWindow(new DateTime(today.Year, 1, 1), today),
            Last30Days => new SavedReportWindow(today.AddDays(-29), today),
            Custom => new SavedReportWindow(customFrom?.Date, customUntil?.Date),
            _ => new SavedReportWindow(monthStart, today)
        };
    }

    /// <summary>
    /// The label for `Custom` depends on the window passed in, not on one recomputed here. If both
    /// bounds are present it shows a range, if one is present it shows "Since"/"Through", and if
    /// neither is present it shows "Custom window". The dates are formatted with the current
    /// culture.
    /// </summary>
    public static string Label(string? value, SavedReportWindow window) => Normalize(value) switch
    {
        AllTime => "All time",
        CurrentMonth => "This month",
        PreviousMonth => "Previous month",
        YearToDate => "Year to date",
        Last30Days => "Last 30 days",
        Custom when window.From is not null && window.Until is not null => $"{window.From.Value:MMM d, yyyy}–{window.Until.Value:MMM d, yyyy}",
        Custom when window.From is not null => $"Since {window.From.Value:MMM d, yyyy}",
        Custom when window.Until is not null => $"Through {window.Until.Value:MMM d, yyyy}",
        _ => "Custom window"
    };
}

/// <summary>Canonical link targets for saved-report evidence.</summary>
public static class SavedReportLinks
{
    /// <summary>Transaction register link, including evidence thresholds and flows.</summary>
    public static string Transactions(
        string? q = null,
        string? category = null,
        string? account = null,
        decimal? minAbs = null,
        DateTime? since = null,
        DateTime? until = null,
        string? flow = null,
        string? sort = null,
        bool includeExcluded = false,
        bool excludeTransfers = false,
        string? usage = null,
        string? categoryMatch = null)
    {
        // The list keeps insertion order, so parameters always appear in the link in the order
        // they are added below.
        var values = new List<KeyValuePair<string, string>>();
        // Null or whitespace values are skipped, and the rest are trimmed before being stored.
        void Add(string key, string? value)
        {
            if (!string.IsNullOrWhiteSpace(value)) values.Add(new(key, value.Trim()));
        }

        Add("Q", q);
        // When a match mode is given, the category is stored verbatim (untrimmed) and
        // `CategoryMatch` is added even if the category is blank. `Apply` compares the category
        // without trimming in these modes, and a blank category there yields no rows.
        if (!string.IsNullOrEmpty(categoryMatch))
        {
            if (!string.IsNullOrWhiteSpace(category)) values.Add(new("Category", category));
            values.Add(new("CategoryMatch", categoryMatch));
        }
        else
        {
            Add("Category", category);
        }
        Add("Account", account);
        // Only the magnitude is written, with invariant culture, so -25.50 becomes "25.50". Either
        // sign filters the same way in `Apply`.
        if (minAbs is not null) Add("MinAbs", Math.Abs(minAbs.Value).ToString(System.Globalization.CultureInfo.InvariantCulture));
        // Dates are written as yyyy-MM-dd with invariant culture, which drops any time component.
        if (since is not null) Add("Since", since.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
        if (until is not null) Add("Until", until.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
        // Flow, sort and usage are emitted only when they differ from their defaults. An
        // unrecognized value normalizes to the default and therefore disappears from the link.
        var normalizedFlow = TransactionRegisterFilter.NormalizeFlow(flow);
        if (normalizedFlow != TransactionRegisterFilter.AllFlows) Add("Flow", normalizedFlow);
        var normalizedSort = TransactionRegisterFilter.NormalizeSort(sort);
        if (normalizedSort != TransactionRegisterFilter.DefaultSort) Add("Sort", normalizedSort);
        if (includeExcluded) Add("IncludeExcluded", "true");
        if (excludeTransfers) Add("ExcludeTransfers", "true");
        var normalizedUsage = TransactionRegisterFilter.NormalizeUsage(usage);
        if (normalizedUsage != TransactionRegisterFilter.AllUsage) Add("Usage", normalizedUsage);

        // Keys and values are percent-escaped. With no parameters at all, the link is just the
        // page anchor, with no '?'.
        var query = string.Join("&", values.Select(pair => Uri.EscapeDataString(pair.Key) + "=" + Uri.EscapeDataString(pair.Value)));
        return query.Length == 0 ? "/Transactions#browse" : "/Transactions?" + query + "#browse";
    }
}

/// <summary>Pure query normalization and filtering shared by saved reports and the Transactions workbench. No database or date-clock access.</summary>
public static class TransactionRegisterFilter
{
    public const string AllFlows = "all";
    public const string MoneyIn = "money-in";
    public const string MoneyOut = "money-out";

    /// <summary>Category match modes: exact is case-sensitive, literal ignores case.</summary>
    public const string ExactCategoryMatch = "exact";
    public const string LiteralCategoryMatch = "literal";

    public const string DefaultSort = "date-desc";
    /// <summary>
    /// Ordinal lookups on the sort names; `NormalizeSort` lowercases the input before checking.
    /// </summary>
    private static readonly HashSet<string> ValidSorts = new(StringComparer.Ordinal)
    {
        "date-desc", "date-asc", "amount-asc", "amount-desc", "abs-desc"
    };

    public const string AllUsage = "all";
    public const string PersonalUsage = "personal";
    public const string BusinessUsage = "business";

    public static string NormalizeFlow(string? value)
    {
        var normalized = (value ?? "").Trim().ToLowerInvariant();
        // Anything other than the two directional values, including null or blank, means all
        // flows.
        return normalized is MoneyIn or MoneyOut ? normalized : AllFlows;
    }

    public static string FlowLabel(string? value) => NormalizeFlow(value) switch
    {
        MoneyIn => "Money in",
        MoneyOut => "Money out",
        _ => "All money"
    };

    /// <summary>The exact account identity set. Null/blank means every account; invalid ids are ignored.</summary>
    public static IReadOnlySet<int>? ParseAccountIds(string? value)
    {
        // Null or blank input returns null, which `Apply` treats as no account filter. Non-blank
        // input with no valid ids returns an empty set, which matches no rows. `NumberStyles.None`
        // rejects signs and separators, and zero is dropped, so "abc,0,3, 3" yields {3}.
        if (string.IsNullOrWhiteSpace(value)) return null;
        var ids = new HashSet<int>();
        foreach (var part in value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (int.TryParse(part, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var id) && id > 0) ids.Add(id);
        }
        return ids;
    }

    /// <summary>Emits exactly the canonical ascending value, or no parameter when every account is selected.</summary>
    public static string AccountIdsQuery(IReadOnlyCollection<int> ids) => ids.Count == 0 ? "" : $"&AccountIds={FormatAccountIds(ids)}";

    /// <summary>Canonical normalized account identities, e.g. <c>1,16</c>; duplicates and invalid values are dropped.</summary>
    public static string FormatAccountIds(IEnumerable<int> ids) => string.Join(",", ids.Where(id => id > 0).Distinct().OrderBy(id => id).Select(id => id.ToString(System.Globalization.CultureInfo.InvariantCulture)));

    public static string NormalizeSort(string? value)
    {
        var normalized = (value ?? "").Trim().ToLowerInvariant();
        return ValidSorts.Contains(normalized) ? normalized : DefaultSort;
    }

    /// <summary>Applies all saved/bookmarkable filters while preserving the source sequence for later sorting.</summary>
    public static IEnumerable<Transaction> Apply(
        IEnumerable<Transaction> source,
        IReadOnlyDictionary<int, LedgerTransaction> ledgerRowsById,
        string? q,
        string? category,
        string? account,
        decimal? minAbs,
        DateTime? since,
        DateTime? until,
        string? flow,
        bool includeExcluded,
        bool excludeTransfers,
        string? usage = null,
        IReadOnlySet<int>? accountIds = null,
        string? categoryMatch = null)
    {
        // The filters are composed lazily and nothing is evaluated until the caller enumerates the
        // result. The exceptions are the text-search set, which is built at call time, and the
        // early empty returns.
        var result = source;

        // Exact account-row identity is the primary account filter. It is applied before every text/category predicate.
        if (accountIds is not null) result = result.Where(transaction => accountIds.Contains(transaction.AccountId));

        // Rows marked excluded are dropped by default; `includeExcluded` keeps them.
        if (!includeExcluded) result = result.Where(transaction => !IsExcluded(transaction));
        if (excludeTransfers) result = result.Where(transaction => !IsTransferLike(transaction));
        // "business" keeps every row that is not marked Personal, including rows with a blank or
        // other usage value.
        var normalizedUsage = NormalizeUsage(usage);
        result = normalizedUsage switch
        {
            PersonalUsage => result.Where(IsPersonal),
            BusinessUsage => result.Where(transaction => !IsPersonal(transaction)),
            _ => result
        };

        if (!string.IsNullOrWhiteSpace(q))
        {
            var query = q.Trim();
            // The detail fields live on ledger rows, so matching ledger ids are collected once
            // into a set. This set is built from every ledger row supplied, not just rows that
            // survived the earlier filters.
            var detailMatches = ledgerRowsById.Values
                .Where(transaction => transaction.Description.Contains(query, StringComparison.OrdinalIgnoreCase)
                    || transaction.Subcategory.Contains(query, StringComparison.OrdinalIgnoreCase)
                    || transaction.Tags.Contains(query, StringComparison.OrdinalIgnoreCase)
                    || transaction.Notes.Contains(query, StringComparison.OrdinalIgnoreCase)
                    || transaction.Source.Contains(query, StringComparison.OrdinalIgnoreCase))
                .Select(transaction => transaction.TransactionId)
                .ToHashSet();
            // A row matches if its payee or category contains the query, or if its ledger id
            // matched a detail field. All comparisons ignore case.
            result = result.Where(transaction => transaction.Payee.Contains(query, StringComparison.OrdinalIgnoreCase)
                || transaction.Category.Contains(query, StringComparison.OrdinalIgnoreCase)
                || detailMatches.Contains(transaction.LedgerTransactionId));
        }
        // The account name must match exactly after trimming, ignoring case. This filter is
        // applied in addition to any id filter.
        if (!string.IsNullOrWhiteSpace(account)) result = result.Where(transaction => string.Equals(transaction.Account, account.Trim(), StringComparison.OrdinalIgnoreCase));

        if (!string.IsNullOrEmpty(categoryMatch))
        {
            // Only the two known modes are accepted. Any other non-empty mode, or a blank
            // category, returns no rows rather than falling back to loose matching.
            if (categoryMatch == ExactCategoryMatch || categoryMatch == LiteralCategoryMatch)
            {
                if (string.IsNullOrWhiteSpace(category)) { return Array.Empty<Transaction>(); }
                // A reserved uncategorized name matches rows that `DataService` classifies as
                // uncategorized, whatever their category text. Any other name never matches those
                // rows, even if their text is equal.
                var reserved = CategoryNameIdentity.IsUncategorized(category);
                var comparison = categoryMatch == ExactCategoryMatch ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
                result = result.Where(transaction => reserved
                    ? DataService.IsUncategorized(transaction)
                    : !DataService.IsUncategorized(transaction) && string.Equals(transaction.Category, category, comparison));
            }
            else { return Array.Empty<Transaction>(); }
        }
        else if (!string.IsNullOrWhiteSpace(category))
        {
            // In loose mode, both sides map uncategorized names to "Uncategorized", drop the space
            // after a colon, and compare ignoring case. So "Food: Groceries" matches
            // "food:groceries".
            var target = (CategoryNameIdentity.IsUncategorized(category) ? "Uncategorized" : category.Trim()).Replace(": ", ":");
            result = result.Where(transaction => string.Equals((DataService.IsUncategorized(transaction) ? "Uncategorized" : transaction.Category).Replace(": ", ":"), target, StringComparison.OrdinalIgnoreCase));
        }
        // Both sides are compared as magnitudes: with a `minAbs` of -50, an amount of -60 passes
        // and 40 does not.
        if (minAbs is not null) result = result.Where(transaction => Math.Abs(transaction.Amount) >= Math.Abs(minAbs.Value));
        // The bounds are inclusive and use only the date part of `since` and `until`.
        if (since is not null) result = result.Where(transaction => transaction.Date >= since.Value.Date);
        if (until is not null) result = result.Where(transaction => transaction.Date <= until.Value.Date);
        // Zero amounts drop out of both "money-in" and "money-out" but are kept for all flows.
        result = NormalizeFlow(flow) switch
        {
            MoneyIn => result.Where(transaction => transaction.Amount > 0m),
            MoneyOut => result.Where(transaction => transaction.Amount < 0m),
            _ => result
        };
        return result;
    }

    public static bool IsTransferLike(Transaction transaction) => IsTransferLike(transaction.Category, transaction.TransferGroupId);

    /// <summary>A grouped transfer, transfer category, card payment, or owner contribution/distribution category.</summary>
    public static bool IsTransferLike(string? category, string? transferGroupId) =>
        !string.IsNullOrWhiteSpace(transferGroupId)
        || (category ?? "").StartsWith("Transfer", StringComparison.OrdinalIgnoreCase)
        || IsCardPayment(category)
        || DataService.ClassifyOwnerEquityCategory(category) != OwnerEquityFlow.None;

    /// <summary>
    /// This is a substring match, so any category containing the phrase counts, in any position and
    /// any case.
    /// </summary>
    public static bool IsCardPayment(string? category) => (category ?? "").Contains("Credit Card Payment", StringComparison.OrdinalIgnoreCase);

    /// <summary>A card payment or grouped transfer between owned accounts. Owner contributions/distributions without a transfer group are excluded.</summary>
    public static bool IsTransferBetweenOwnAccounts(Transaction transaction) => IsTransferBetweenOwnAccounts(transaction.Category, transaction.TransferGroupId);

    /// <summary>
    /// An owner-equity category counts only when it has a transfer group id. A "Transfer…" or
    /// card-payment category counts with or without one.
    /// </summary>
    public static bool IsTransferBetweenOwnAccounts(string? category, string? transferGroupId) =>
        IsTransferLike(category, transferGroupId)
        && (!string.IsNullOrWhiteSpace(transferGroupId) || DataService.ClassifyOwnerEquityCategory(category) == OwnerEquityFlow.None);

    public static string NormalizeUsage(string? value)
    {
        var normalized = (value ?? "").Trim().ToLowerInvariant();
        // Anything other than "personal" or "business" means all usage.
        return normalized is PersonalUsage or BusinessUsage ? normalized : AllUsage;
    }

    /// <summary>
    /// Personal means the usage text is exactly "Personal" ignoring case; excluded means the
    /// exclusion text is exactly "yes" ignoring case.
    /// </summary>
    public static bool IsPersonal(Transaction transaction) => string.Equals(transaction.Usage, "Personal", StringComparison.OrdinalIgnoreCase);
    public static bool IsExcluded(Transaction transaction) => string.Equals(transaction.Exclusion, "yes", StringComparison.OrdinalIgnoreCase);

    /// <summary>Report cash-out totals count only outflows that are neither excluded nor transfers.</summary>
    public static bool CountsAsMoneyOut(Transaction transaction) => transaction.Amount < 0m && !IsExcluded(transaction) && !IsTransferLike(transaction);

    /// <summary>Report cash-in totals use the equivalent money-in rule.</summary>
    public static bool CountsAsMoneyIn(Transaction transaction) => transaction.Amount > 0m && !IsExcluded(transaction) && !IsTransferLike(transaction);
}

/// <summary>
/// The setters are private, so instances come only from `Ok` and `Fail`. `Fail` leaves `Success`
/// false and `Report` null.
/// </summary>
public sealed class SavedReportSaveResult
{
    public bool Success { get; private init; }
    public string Message { get; private init; } = "";
    public SavedReportDefinition? Report { get; private init; }
    public static SavedReportSaveResult Ok(SavedReportDefinition report, string message) => new() { Success = true, Report = report, Message = message };
    public static SavedReportSaveResult Fail(string message) => new() { Message = message };
}

/// <summary>Read model for a saved report card.</summary>
/// <param name="Report">Saved definition.</param>
/// <param name="Href">Precomputed transaction evidence link for the saved query.</param>
/// <param name="MatchCount">Rows in the saved-window result set.</param>
public sealed record SavedReportCard(SavedReportDefinition Report, string Href, int MatchCount);

/// <summary>Immutable per-transaction disposition on one Schedule C line.</summary>
public readonly record struct ScheduleCLineDisposition(ScheduleCLineOutcome Outcome, ScheduleCHeldOutReason? Reason = null)
{
    /// <summary>True when the transaction's amount belongs on the Schedule C line this disposition belongs to.</summary>
    public bool Counts => Outcome == ScheduleCLineOutcome.Counts;
}
