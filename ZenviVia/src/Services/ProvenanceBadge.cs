namespace ZenviVia.Services;

/// <summary>
/// Builds the small provenance badges shown next to values: the canonical badge text for a
/// <see cref="ProvenanceKind"/>, derived-value provenance records, and the tie-out source class
/// of a saved balance entry.
/// </summary>
public static partial class ProvenanceBadge
{
    /// <summary>The canonical inline badge text for a kind of source.</summary>
    public static string LabelFor(ProvenanceKind kind) => kind switch
    {
        ProvenanceKind.Manual => "Entered",
        ProvenanceKind.Imported => "Imported",
        ProvenanceKind.Derived => "Derived",
        ProvenanceKind.Modeled => "Modeled",
        ProvenanceKind.Estimated => "Estimated",
        ProvenanceKind.Local => "On this computer",
        ProvenanceKind.Computed => "Computed",
        _ => kind.ToString()
    };

    /// <summary>
    /// How fresh a value's source reads as of <paramref name="today"/>: undated without an as-of
    /// date, stale when the source says so or its as-of date is more than 45 days old, else current.
    /// </summary>
    public static ProvenanceFreshness FreshnessFor(ProvenanceInfo info, DateTime today) =>
        info.AsOf is not { } asOf ? ProvenanceFreshness.Undated
        : info.IsStale || (today.Date - asOf.Date).TotalDays > 45 ? ProvenanceFreshness.Stale
        : ProvenanceFreshness.Current;

    /// <summary>The lower-case token a view writes into its data attribute for a freshness.</summary>
    public static string FreshnessToken(ProvenanceFreshness freshness) => freshness switch
    {
        ProvenanceFreshness.Current => "current",
        ProvenanceFreshness.Stale => "stale",
        _ => "undated"
    };

    /// <summary>
    /// Provenance for a value derived from other records, as of <paramref name="asOf"/>.
    /// </summary>
    public static ProvenanceInfo ForDerived(string detail, DateTime? asOf, DateTime today, bool isDemo,
        IEnumerable<string>? caveats = null) => new()
    {
        Kind = ProvenanceKind.Derived,
        Detail = detail,
        // A date after today cannot be a reading's as-of date, so it is clamped to today.
        AsOf = asOf is { } a && a.Date > today.Date ? today.Date : asOf,
        IsDemo = isDemo,
        Assumptions = caveats?.ToList() ?? []
    };

    /// <summary>
    /// Provenance for a planning estimate. It is stale when its oldest primary input is more than
    /// 45 days old; the caveats are the assumptions the estimate runs under.
    /// </summary>
    public static ProvenanceInfo ForEstimated(string detail, DateTime? oldestPrimaryInputAsOf = null,
        DateTime today = default, bool isDemo = false, params string[] caveats)
    {
        var day = today == default ? DateTime.Today : today.Date;
        var asOf = oldestPrimaryInputAsOf is { } a && a.Date > day ? day : oldestPrimaryInputAsOf?.Date;
        return new()
        {
            Kind = ProvenanceKind.Estimated,
            Detail = detail,
            AsOf = asOf,
            IsStale = asOf is { } oldest && (day - oldest).TotalDays > 45,
            IsDemo = isDemo,
            Assumptions = caveats ?? []
        };
    }

    /// <summary>
    /// Provenance for a total summed from account rows (the Accounts tracker) as of
    /// <paramref name="asOf"/>. With <paramref name="reserves"/> each account is itemized with
    /// its balance, so a bucket total can be checked row by row.
    /// </summary>
    public static ProvenanceInfo ForAccountRows(IEnumerable<Dictionary<string, string>> rows, DateTime asOf, bool isDemo,
        string figure, string note, bool reserves = false)
    {
        var list = rows.ToList();
        return new()
        {
            Kind = ProvenanceKind.Derived,
            Detail = $"Sum of {list.Count} account{(list.Count == 1 ? "" : "s")} counted toward {figure}. {note}",
            AsOf = asOf.Date,
            IsDemo = isDemo,
            Rows = reserves
                ? list.Select(r => new ProvenanceRow { Label = r.GetValueOrDefault("Account Name", ""), Amount = MoneyIn(r.GetValueOrDefault("Balance")) }).ToList()
                : []
        };
    }

    /// <summary>Provenance for the card-balance total, one row a card from the card tracker on /Cards.</summary>
    public static ProvenanceInfo ForCardRows(IEnumerable<Dictionary<string, string>> cards, DateTime asOf, bool isDemo)
    {
        var list = cards.ToList();
        return new()
        {
            Kind = ProvenanceKind.Manual,
            Detail = $"Sum of {list.Count} card balance{(list.Count == 1 ? "" : "s")} from the card tracker you keep on /Cards.",
            AsOf = asOf.Date,
            IsDemo = isDemo,
            Rows = list.Select(c => new ProvenanceRow
            {
                Label = $"{c.GetValueOrDefault("Card Name", "")} ··{c.GetValueOrDefault("Last 4", "")}",
                Amount = MoneyIn(c.GetValueOrDefault("Current Balance"))
            }).ToList()
        };
    }

    /// <summary>
    /// Provenance for a modeled figure (a calculator run against a tax year's law table): no
    /// as-of date, the law version it ran under, a depth note pointing at the deeper receipt and
    /// the assumptions of the model.
    /// </summary>
    public static ProvenanceInfo ForModeled(string detail, string? taxYear, string? lawVersion, bool isDemo,
        string? depthNote, params IEnumerable<string> assumptions) => new()
    {
        Kind = ProvenanceKind.Modeled,
        Detail = detail,
        TaxYearLaw = lawVersion ?? taxYear,
        IsDemo = isDemo,
        DepthNote = depthNote,
        Assumptions = assumptions.ToList()
    };

    /// <summary>
    /// Provenance for holdings values: how many holdings are priced and how many are not, as of
    /// the oldest price used.
    /// </summary>
    public static ProvenanceInfo ForHoldings(int pricedHoldings, int unpricedHoldings, DateTime? oldestPrice,
        DateTime today, bool isDemo) =>
        ForDerived(unpricedHoldings > 0
                ? $"Valued from {pricedHoldings:N0} priced holding(s); {unpricedHoldings:N0} holding(s) without a price are left out until a price is added."
                : $"Valued from {pricedHoldings:N0} priced holding(s) at their latest saved price.",
            oldestPrice, today, isDemo);

    /// <summary>Provenance for credit utilization: card balances over the open credit limits on the card tracker.</summary>
    public static ProvenanceInfo ForCreditUtilization(CreditCardSummary cards, DateTime today, bool isDemo) =>
        ForDerived(cards.UtilizationAvailable
                ? $"Card balances of {cards.TotalBalance:C0} over open credit limits of {cards.TotalCreditLimit:C0}, from the card tracker."
                : cards.UtilizationNote,
            null, today, isDemo);

    private static decimal MoneyIn(string? text) =>
        decimal.TryParse((text ?? "").Replace("$", "").Replace(",", "").Trim(), System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture, out var amount) ? amount : 0m;

    /// <summary>
    /// Classifies a saved balance entry's source text for the net-worth tie-out:
    /// "auto" (carried forward), "imported" (a file, extension or connection) or "manual".
    /// </summary>
    public static string ClassifySource(string? entrySource)
    {
        var s = (entrySource ?? "").Trim();
        if (s.Length == 0) return "manual";
        if (s.Contains("carry-forward", StringComparison.OrdinalIgnoreCase)
            || s.Equals("auto", StringComparison.OrdinalIgnoreCase)) return "auto";
        if (s.Equals(AccountSourceKinds.Manual, StringComparison.OrdinalIgnoreCase)) return "manual";
        string[] importedWords = ["csv", "ofx", "qfx", "qif", "import", "statement",
            AccountSourceKinds.File, AccountSourceKinds.Extension, AccountSourceKinds.Connected, AccountSourceKinds.DeviceStore];
        return importedWords.Any(w => s.Contains(w, StringComparison.OrdinalIgnoreCase)) ? "imported" : "manual";
    }
}

/// <summary>How fresh a value's source reads; see <see cref="ProvenanceBadge.FreshnessFor"/>.</summary>
public enum ProvenanceFreshness { Undated, Current, Stale }
