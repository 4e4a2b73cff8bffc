/*
 * Models a store of saved transaction-report filters with a schema version. Definitions enter
 * through FromDraft for user input or NormalizeStored for loaded data. Both funnel through
 * Normalize, which trims and caps text, makes MinAbs non-negative, delegates flow, date-range and
 * sort to shared normalizers, drops time from custom dates and forces timestamps to UTC. Once
 * stored, a definition resolves its date window against an as-of date to build a transactions link
 * or a readable summary.
 */
using ZenviVia.FinanceCore;
using System.Text.Json.Serialization;

namespace ZenviVia.Services;

public sealed class SavedReportStore
{
    public int SchemaVersion { get; set; } = 1;

    public List<SavedReportDefinition> Reports { get; set; } = new();
}

public sealed class SavedReportDefinition
{
    public string Id { get; set; } = "";

    public string Name { get; set; } = "";

    public string Q { get; set; } = "";

    public string Category { get; set; } = "";

    /// <summary>
    /// A null CategoryMatch is omitted from JSON. Normalize turns an empty value into null, so an
    /// empty match is never written either.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? CategoryMatch { get; set; }

    public string Account { get; set; } = "";

    public decimal? MinAbs { get; set; }

    public string Flow { get; set; } = "all";

    public string DateRange { get; set; } = "current-month";

    public DateTime? CustomFrom { get; set; }

    public DateTime? CustomUntil { get; set; }

    public string Sort { get; set; } = "date-desc";

    public bool IncludeExcluded { get; set; }

    public bool ExcludeTransfers { get; set; } = true;

    public DateTime CreatedAtUtc { get; set; }

    public DateTime UpdatedAtUtc { get; set; }

    public SavedReportWindow ResolveWindow(DateTime asOf)
        => SavedReportDateRanges.Resolve(DateRange, asOf, CustomFrom, CustomUntil);

    public string BuildTransactionsHref(DateTime asOf)
    {
        var window = ResolveWindow(asOf);
        return SavedReportLinks.Transactions(
            Q, Category, Account, MinAbs, window.From, window.Until, Flow, Sort,
            IncludeExcluded, ExcludeTransfers, categoryMatch: CategoryMatch);
    }

    public string Describe(DateTime asOf)
    {
        var parts = new List<string>
        {
            SavedReportDateRanges.Label(DateRange, ResolveWindow(asOf))
        };
        var flow = TransactionRegisterFilter.FlowLabel(Flow);
        // The flow label is skipped only when it is exactly "All money", so that setting adds
        // nothing to the summary.
        if (!string.Equals(flow, "All money", StringComparison.Ordinal))
            parts.Add(flow);
        if (!string.IsNullOrWhiteSpace(Category))
            parts.Add(Category);
        if (!string.IsNullOrWhiteSpace(Account))
            parts.Add(Account);
        // Formatted as currency with no decimals in the current culture, so 50 shows as "$50+
        // absolute" under en-US.
        if (MinAbs.HasValue)
            parts.Add($"{MinAbs.Value:C0}+ absolute");
        if (!string.IsNullOrWhiteSpace(Q))
            parts.Add($"matching “{Q}”");
        if (IncludeExcluded)
            parts.Add("includes excluded rows");
        // ExcludeTransfers defaults to true, so this phrase appears unless it was turned off.
        if (ExcludeTransfers)
            parts.Add("transfers excluded");
        // For example, a window label, Category "Groceries" and excluded transfers join as
        // "<label> · Groceries · transfers excluded".
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// When the draft has a non-empty CategoryMatch, Category is kept untrimmed and uncapped. A
    /// blank Category clears CategoryMatch. Timestamps are not set here, so Normalize turns their
    /// default into UnixEpoch.
    /// </summary>
    internal static SavedReportDefinition FromDraft(SavedReportDraft draft)
    {
        var report = new SavedReportDefinition
        {
            Id = Clean(draft.Id, 64),
            Name = Clean(draft.Name, 80),
            Q = Clean(draft.Q, 240),
            Category = draft.CategoryMatch?.Length > 0 ? (draft.Category ?? "") : Clean(draft.Category, 240),
            CategoryMatch = string.IsNullOrWhiteSpace(draft.Category) ? null : draft.CategoryMatch,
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

    /// <summary>
    /// Returns null, rather than throwing, for an entry whose Id is not a 32-hex-digit "N" Guid,
    /// whose Category is too long, or whose cleaned Name is blank.
    /// </summary>
    internal static SavedReportDefinition? NormalizeStored(SavedReportDefinition? report)
    {
        if (report is null || !Guid.TryParseExact(report.Id, "N", out _))
            return null;
        // Normalize does not cut Category when CategoryMatch is set, so the 240-character limit is
        // enforced here by rejecting the entry.
        if (report.CategoryMatch?.Length > 0 && (report.Category?.Length ?? 0) > 240)
            return null;
        var normalized = Normalize(report);
        return string.IsNullOrWhiteSpace(normalized.Name) ? null : normalized;
    }

    /// <summary>
    /// Mutates and returns the same instance.
    /// </summary>
    private static SavedReportDefinition Normalize(SavedReportDefinition report)
    {
        report.Id = Clean(report.Id, 64);
        report.Name = Clean(report.Name, 80);
        report.Q = Clean(report.Q, 240);
        // This must run before the next line, so that an empty CategoryMatch counts as absent and
        // Category then gets cleaned.
        report.CategoryMatch = string.IsNullOrEmpty(report.CategoryMatch) ? null : report.CategoryMatch;
        report.Category = report.CategoryMatch is not null ? (report.Category ?? "") : Clean(report.Category, 240);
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

    /// <summary>
    /// A default value becomes UnixEpoch. An Unspecified kind is relabelled as UTC without shifting
    /// the clock, while Local is converted.
    /// </summary>
    private static DateTime NormalizeUtc(DateTime value)
    {
        if (value == default)
            return DateTime.UnixEpoch;
        if (value.Kind == DateTimeKind.Utc)
            return value;
        if (value.Kind == DateTimeKind.Unspecified)
            return DateTime.SpecifyKind(value, DateTimeKind.Utc);
        return value.ToUniversalTime();
    }

    /// <summary>
    /// Null becomes "". The text is trimmed, then cut to maxLength characters: "  Rent  " gives
    /// "Rent", and a 100-character name keeps its first 80.
    /// </summary>
    private static string Clean(string? value, int maxLength)
    {
        var trimmed = (value ?? "").Trim();
        return trimmed.Length <= maxLength ? trimmed : trimmed[..maxLength];
    }
}

/// <summary>
/// Raw input for FromDraft. Nullable strings are allowed here, and the defaults match those of
/// SavedReportDefinition.
/// </summary>
public sealed class SavedReportDraft
{
    public string? Id { get; set; }

    public string? Name { get; set; }

    public string? Q { get; set; }

    public string? Category { get; set; }

    public string? CategoryMatch { get; set; }

    public string? Account { get; set; }

    public decimal? MinAbs { get; set; }

    public string Flow { get; set; } = "all";

    public string DateRange { get; set; } = "current-month";

    public DateTime? CustomFrom { get; set; }

    public DateTime? CustomUntil { get; set; }

    public string Sort { get; set; } = "date-desc";

    public bool IncludeExcluded { get; set; }

    public bool ExcludeTransfers { get; set; } = true;
}
