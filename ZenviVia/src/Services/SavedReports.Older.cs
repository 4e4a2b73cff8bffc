/*
 * Saved reports store a set of Find filters and turn them into a resolved date window, a
 * Transactions link and a readable summary at a given as-of date. Drafts and stored records go
 * through one normalization that trims and truncates text, makes the amount threshold
 * non-negative, maps unknown flow, range and sort values to defaults, drops time from custom dates
 * and coerces timestamps to UTC. SavedReportDateRanges resolves relative ranges on every call, and
 * SavedReportLinks writes only non-default filters into the query string.
 * TransactionRegisterFilter owns the flow and sort vocabularies and applies the same filters to
 * register rows as deferred LINQ. The result and card types carry a save outcome and a rendered
 * report with its href and match count.
 */
using System.Globalization;

namespace ZenviVia.Services;

/// <summary>
/// A named Find view. Persisting filters, not result rows or duplicate
/// transaction truth, keeps a saved report explainable and keeps the register
/// as the single source of financial truth. The relative date range is resolved
/// against the app's as-of date each render, so "last 30 days" never silently
/// becomes a stale fixed ledger date window.
/// </summary>
public sealed class SavedReportDefinition
{
    /// <summary>
    /// NormalizeStored keeps a record only when this parses as a Guid in "N" form (32 hex digits,
    /// no hyphens); Clean caps it at 64 characters.
    /// </summary>
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// Free-text search sent as the Q key; Apply matches it against payee, category and ledger
    /// detail fields.
    /// </summary>
    public string Q { get; set; } = "";
    public string Category { get; set; } = "";
    public string Account { get; set; } = "";

    /// <summary>A non-negative absolute-amount threshold, shown as a positive display value.</summary>
    public decimal? MinAbs { get; set; }

    /// <summary>
    /// Anything other than money-in or money-out is stored as "all" after normalization.
    /// </summary>
    public string Flow { get; set; } = TransactionRegisterFilter.AllFlows;

    /// <summary>
    /// One of the SavedReportDateRanges keys; CustomFrom and CustomUntil are read only when this is
    /// Custom.
    /// </summary>
    public string DateRange { get; set; } = SavedReportDateRanges.CurrentMonth;
    public DateTime? CustomFrom { get; set; }
    public DateTime? CustomUntil { get; set; }

    public string Sort { get; set; } = TransactionRegisterFilter.DefaultSort;
    public bool IncludeExcluded { get; set; }
    /// <summary>
    /// Defaults to true, so a new report hides transfer-like rows unless the submission turns it
    /// off.
    /// </summary>
    public bool ExcludeTransfers { get; set; } = true;
    /// <summary>
    /// A default value becomes the Unix epoch once Normalize runs.
    /// </summary>
    public DateTime CreatedAtUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; }

    /// <summary>
    /// Re-resolved on each call, so the same report gives a different window as asOf moves.
    /// </summary>
    public SavedReportWindow ResolveWindow(DateTime asOf) =>
        SavedReportDateRanges.Resolve(DateRange, asOf, CustomFrom, CustomUntil);

    /// <summary>Builds the exact Transactions href from the resolved window.</summary>
    public string BuildTransactionsHref(DateTime asOf)
    {
        // Resolving once means the Since and Until in the link are exactly the dates the window
        // label describes.
        var window = ResolveWindow(asOf);
        return SavedReportLinks.Transactions(
            Q,
            Category,
            Account,
            MinAbs,
            window.From,
            window.Until,
            Flow,
            Sort,
            IncludeExcluded,
            ExcludeTransfers);
    }

    /// <summary>
    /// The date label always comes first, then only the filters that are set. For example,
    /// CurrentMonth with money-out, category Groceries and transfers excluded gives "This month ·
    /// Money out · Groceries · transfers excluded".
    /// </summary>
    public string Describe(DateTime asOf)
    {
        var parts = new List<string>
        {
            SavedReportDateRanges.Label(DateRange, ResolveWindow(asOf))
        };
        var flow = TransactionRegisterFilter.FlowLabel(Flow);
        // Compared against FlowLabel's fallback text, so renaming that label would make "All
        // money" appear in summaries.
        if (!string.Equals(flow, "All money", StringComparison.Ordinal)) parts.Add(flow);
        if (!string.IsNullOrWhiteSpace(Category)) parts.Add(Category);
        if (!string.IsNullOrWhiteSpace(Account)) parts.Add(Account);
        // C0 formats in the current culture with no decimals, so a threshold of 49.60 shows
        // rounded.
        if (MinAbs.HasValue) parts.Add($"{MinAbs.Value:C0}+ absolute");
        if (!string.IsNullOrWhiteSpace(Q)) parts.Add($"matching “{Q}”");
        if (IncludeExcluded) parts.Add("includes excluded rows");
        if (ExcludeTransfers) parts.Add("transfers excluded");
        return string.Join(" · ", parts);
    }

    /// <summary>Normalizes an incomplete submission; route validation owns user authorization/errors.</summary>
    internal static SavedReportDefinition FromDraft(SavedReportDraft draft)
    {
        // The draft's timestamps are not copied, so Normalize leaves both at the Unix epoch on the
        // returned report.
        var report = new SavedReportDefinition
        {
            Id = Clean(draft.Id, 64),
            Name = Clean(draft.Name, 80),
            Q = Clean(draft.Q, 240),
            Category = Clean(draft.Category, 240),
            Account = Clean(draft.Account, 240),
            MinAbs = draft.MinAbs is null ? null : Math.Abs(draft.MinAbs.Value),
            Flow = TransactionRegisterFilter.NormalizeFlow(draft.Flow),
            DateRange = SavedReportDateRanges.Normalize(draft.DateRange),
            CustomFrom = draft.CustomFrom?.Date,
            CustomUntil = draft.CustomUntil?.Date,
            Sort = TransactionRegisterFilter.NormalizeSort(draft.Sort),
            IncludeExcluded = draft.IncludeExcluded,
            ExcludeTransfers = draft.ExcludeTransfers
        };
        return Normalize(report);
    }

    internal static SavedReportDefinition? NormalizeStored(SavedReportDefinition? report)
    {
        // A null record or a malformed Id drops the entry instead of repairing it.
        if (report is null || !Guid.TryParseExact(report.Id, "N", out _)) return null;
        var normalized = Normalize(report);
        // A name that is blank after trimming also drops the record; Normalize has already changed
        // the passed instance in place.
        return string.IsNullOrWhiteSpace(normalized.Name) ? null : normalized;
    }

    /// <summary>
    /// Mutates and returns the same instance. Every step is idempotent, so running it again on
    /// FromDraft's output changes nothing.
    /// </summary>
    private static SavedReportDefinition Normalize(SavedReportDefinition report)
    {
        report.Id = Clean(report.Id, 64);
        report.Name = Clean(report.Name, 80);
        report.Q = Clean(report.Q, 240);
        report.Category = Clean(report.Category, 240);
        report.Account = Clean(report.Account, 240);
        report.MinAbs = report.MinAbs is null ? null : Math.Abs(report.MinAbs.Value);
        report.Flow = TransactionRegisterFilter.NormalizeFlow(report.Flow);
        report.DateRange = SavedReportDateRanges.Normalize(report.DateRange);
        report.CustomFrom = report.CustomFrom?.Date;
        report.CustomUntil = report.CustomUntil?.Date;
        report.Sort = TransactionRegisterFilter.NormalizeSort(report.Sort);
        report.CreatedAtUtc = NormalizeUtc(report.CreatedAtUtc);
        report.UpdatedAtUtc = NormalizeUtc(report.UpdatedAtUtc);
        return report;
    }

    private static DateTime NormalizeUtc(DateTime value)
    {
        // default(DateTime) is DateTime.MinValue, which is mapped to the epoch instead of being
        // kept.
        if (value == default) return DateTime.UnixEpoch;
        // Unspecified values are relabeled as UTC without shifting the clock; Local values are
        // converted.
        return value.Kind switch
        {
            DateTimeKind.Utc => value,
            DateTimeKind.Unspecified => DateTime.SpecifyKind(value, DateTimeKind.Utc),
            _ => value.ToUniversalTime()
        };
    }

    private static string Clean(string? value, int maxLength)
    {
        var clean = (value ?? "").Trim();
        // Truncation keeps the first maxLength characters after trimming.
        return clean.Length <= maxLength ? clean : clean[..maxLength];
    }
}

/// <summary>
/// The exact resolved date window represented by a saved relative (or custom)
/// range at one app as-of date. Inclusive on both ends, same convention as the
/// Find date range and YNAB-style registers.
/// </summary>
public sealed record SavedReportWindow(DateTime? From, DateTime? Until);

public static class SavedReportDateRanges
{
    /// <summary>
    /// Ordinal and case-sensitive, so IsValid rejects "Custom" while Normalize accepts it after
    /// lowercasing. The constants are compile-time values, so using them above their declarations
    /// is fine.
    /// </summary>
    private static readonly HashSet<string> Valid = new(StringComparer.Ordinal)
    {
        AllTime,
        CurrentMonth,
        PreviousMonth,
        YearToDate,
        Last30Days,
        Custom
    };

    public const string AllTime = "all-time";
    public const string CurrentMonth = "current-month";
    public const string PreviousMonth = "previous-month";
    public const string YearToDate = "year-to-date";
    public const string Last30Days = "last-30-days";
    public const string Custom = "custom";

    public static bool IsValid(string? value) => Valid.Contains(value ?? "");

    public static string Normalize(string? value)
    {
        var normalized = (value ?? "").Trim().ToLowerInvariant();
        // Blank or unknown input falls back to the current month.
        return Valid.Contains(normalized) ? normalized : CurrentMonth;
    }

    /// <summary>
    /// Resolves a relative range against the BrimeMex as-of date: "This month"
    /// is calendar month-to-date UP TO asOf (never a half-built future month),
    /// "Year to date" starts January 1 of asOf's year, and "Last 30 days" rolls
    /// as asOf advances. Custom carries its own fixed dates.
    /// </summary>
    public static SavedReportWindow Resolve(string? value, DateTime asOf, DateTime? customFrom = null, DateTime? customUntil = null)
    {
        // Time of day is dropped; every window is whole days and inclusive on both ends.
        var day = asOf.Date;
        var monthStart = new DateTime(day.Year, day.Month, 1);
        return Normalize(value) switch
        {
            AllTime => new SavedReportWindow(null, null),
            PreviousMonth => new SavedReportWindow(monthStart.AddMonths(-1), monthStart.AddDays(-1)),
            YearToDate => new SavedReportWindow(new DateTime(day.Year, 1, 1), day),
            Last30Days => new SavedReportWindow(day.AddDays(-29), day),
            Custom => new SavedReportWindow(customFrom?.Date, customUntil?.Date),
            _ => new SavedReportWindow(monthStart, day)
        };
    }

    /// <summary>
    /// Relative ranges get fixed labels and ignore the window. Custom windows are formatted with
    /// MMM d, yyyy in the current culture, and the wording depends on which ends are present.
    /// </summary>
    public static string Label(string? value, SavedReportWindow window) => Normalize(value) switch
    {
        AllTime => "All time",
        CurrentMonth => "This month",
        PreviousMonth => "Previous month",
        YearToDate => "Year to date",
        Last30Days => "Last 30 days",
        _ when window.From is not null && window.Until is not null => $"{window.From.Value:MMM d, yyyy}–{window.Until.Value:MMM d, yyyy}",
        _ when window.From is not null => $"Since {window.From.Value:MMM d, yyyy}",
        _ when window.Until is not null => $"Through {window.Until.Value:MMM d, yyyy}",
        _ => "Custom window"
    };
}

/// <summary>
/// Maps the transaction-register filter semantics to and from a Transactions
/// href. This is the same contract the register's own controls submit, kept here
/// as well so a saved report and the live register can never diverge on what a
/// given filter set means.
/// </summary>
public static class SavedReportLinks
{
    /// <summary>
    /// Builds "/Transactions?…#browse". Blank text is omitted, flow and sort appear only when they
    /// differ from their defaults, and booleans appear only when true. Here excludeTransfers
    /// defaults to false, unlike the definition's default.
    /// </summary>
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
        bool excludeTransfers = false)
    {
        var values = new List<KeyValuePair<string, string>>();
        Add("Q", q);
        Add("Category", category);
        Add("Account", account);
        // Invariant culture keeps "." as the decimal separator whatever the UI locale.
        if (minAbs.HasValue) Add("MinAbs", Math.Abs(minAbs.Value).ToString(CultureInfo.InvariantCulture));
        if (since.HasValue) Add("Since", since.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        if (until.HasValue) Add("Until", until.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        var normalizedFlow = TransactionRegisterFilter.NormalizeFlow(flow);
        if (normalizedFlow != TransactionRegisterFilter.AllFlows) Add("Flow", normalizedFlow);
        var normalizedSort = TransactionRegisterFilter.NormalizeSort(sort);
        if (normalizedSort != TransactionRegisterFilter.DefaultSort) Add("Sort", normalizedSort);
        if (includeExcluded) Add("IncludeExcluded", "true");
        if (excludeTransfers) Add("ExcludeTransfers", "true");
        // Keys and values are escaped with Uri.EscapeDataString, so a space becomes %20 and "&"
        // cannot split a pair.
        var query = string.Join("&", values.Select(pair => Uri.EscapeDataString(pair.Key) + "=" + Uri.EscapeDataString(pair.Value)));
        // With no filters the link is just "/Transactions#browse".
        return "/Transactions" + (query.Length == 0 ? "#browse" : "?" + query + "#browse");

        void Add(string key, string? value)
        {
            // Whitespace-only values are skipped, and kept values are trimmed.
            if (string.IsNullOrWhiteSpace(value)) return;
            values.Add(new(key, value.Trim()));
        }
    }
}

/// <summary>
/// Shared transaction filtering semantics for the register and saved-report
/// previews. Keeping this in one place prevents Transactions and Workspace from
/// drifting into slightly different definitions of search, money direction, or
/// exclusions.
/// </summary>
public static class TransactionRegisterFilter
{
    /// <summary>
    /// Any sort key outside this set normalizes to date-desc.
    /// </summary>
    private static readonly HashSet<string> ValidSorts = new(StringComparer.Ordinal)
    {
        DefaultSort,
        "date-asc",
        "amount-asc",
        "amount-desc",
        "abs-desc"
    };

    public const string AllFlows = "all";
    public const string MoneyIn = "money-in";
    public const string MoneyOut = "money-out";
    public const string DefaultSort = "date-desc";

    public static string NormalizeFlow(string? value)
    {
        var flow = (value ?? "").Trim().ToLowerInvariant();
        // Input is trimmed and lowercased first, so " Money-In " becomes money-in.
        return flow is MoneyIn or MoneyOut ? flow : AllFlows;
    }

    public static string FlowLabel(string? value) => NormalizeFlow(value) switch
    {
        MoneyIn => "Money in",
        MoneyOut => "Money out",
        _ => "All money"
    };

    public static string NormalizeSort(string? value)
    {
        var sort = (value ?? "").Trim().ToLowerInvariant();
        return ValidSorts.Contains(sort) ? sort : DefaultSort;
    }

    /// <summary>
    /// Each filter adds a deferred Where, so rows are filtered only when the result is enumerated.
    /// The ledger detail scan for q runs eagerly at call time.
    /// </summary>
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
        bool excludeTransfers)
    {
        var rows = source;
        // An Exclusion of "yes" in any case hides the row unless includeExcluded is set.
        if (!includeExcluded)
            rows = rows.Where(transaction => !string.Equals(transaction.Exclusion, "yes", StringComparison.OrdinalIgnoreCase));
        if (excludeTransfers)
            rows = rows.Where(transaction => !IsTransferLike(transaction));

        if (!string.IsNullOrWhiteSpace(q))
        {
            var query = q.Trim();
            // Searches every ledger row in the dictionary, not only those in source. A register
            // row then matches through its LedgerTransactionId.
            var detailMatches = ledgerRowsById.Values
                .Where(transaction =>
                    transaction.Description.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                    transaction.Subcategory.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                    transaction.Tags.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                    transaction.Notes.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                    transaction.Source.Contains(query, StringComparison.OrdinalIgnoreCase))
                .Select(transaction => transaction.TransactionId)
                .ToHashSet();
            rows = rows.Where(transaction =>
                transaction.Payee.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                transaction.Category.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                detailMatches.Contains(transaction.LedgerTransactionId));
        }

        if (!string.IsNullOrWhiteSpace(account))
            rows = rows.Where(transaction => string.Equals(transaction.Account, account.Trim(), StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(category))
        {
            // Removing the space after a colon makes "Food: Groceries" and "Food:Groceries"
            // compare equal.
            var normalizedCategory = category.Trim().Replace(": ", ":");
            rows = rows.Where(transaction => string.Equals(transaction.Category.Replace(": ", ":"), normalizedCategory, StringComparison.OrdinalIgnoreCase));
        }
        if (minAbs.HasValue)
        {
            var floor = Math.Abs(minAbs.Value);
            // Compares magnitudes, so both a -120 and a +120 row pass a threshold of 100.
            rows = rows.Where(transaction => Math.Abs(transaction.Amount) >= floor);
        }
        if (since.HasValue)
        {
            var from = since.Value.Date;
            // since and until are both inclusive.
            rows = rows.Where(transaction => transaction.Date >= from);
        }
        if (until.HasValue)
        {
            var through = until.Value.Date;
            rows = rows.Where(transaction => transaction.Date <= through);
        }

        // A zero amount passes only when flow is "all", because it is neither money in nor money
        // out.
        rows = NormalizeFlow(flow) switch
        {
            MoneyIn => rows.Where(transaction => transaction.Amount > 0),
            MoneyOut => rows.Where(transaction => transaction.Amount < 0),
            _ => rows
        };
        return rows;
    }

    public static bool IsTransferLike(Transaction transaction) =>
        IsTransferLike(transaction.Category, transaction.TransferGroupId);

    public static bool IsTransferLike(string? category, string? transferGroupId)
    {
        // Transfer-like means a non-blank transfer group, a category starting with "Transfer", or
        // a category containing "Credit Card Payment"; the category checks ignore case.
        return !string.IsNullOrWhiteSpace(transferGroupId) ||
            (category ?? "").StartsWith("Transfer", StringComparison.OrdinalIgnoreCase) ||
            (category ?? "").Contains("Credit Card Payment", StringComparison.OrdinalIgnoreCase);
    }
}

public sealed class SavedReportSaveResult
{
    /// <summary>
    /// Set only through Ok or Fail.
    /// </summary>
    public bool Success { get; private init; }
    public string Message { get; private init; } = "";
    public SavedReportDefinition? Report { get; private init; }

    public static SavedReportSaveResult Ok(SavedReportDefinition report, string message) =>
        new() { Success = true, Report = report, Message = message };

    /// <summary>
    /// Failure leaves Report null and Success false.
    /// </summary>
    public static SavedReportSaveResult Fail(string message) => new() { Message = message };
}

/// <summary>
/// Pairs a report with its resolved link and the number of matching rows.
/// </summary>
public sealed record SavedReportCard(SavedReportDefinition Report, string Href, int MatchCount);
