namespace ZenviVia.Services;

/// <summary>
/// Builds the small provenance badges shown next to values: the canonical badge text for a
/// <see cref="ProvenanceKind"/>, derived-value provenance records, and the tie-out source class
/// of a saved balance entry.
/// </summary>
public static class ProvenanceBadge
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
    /// Provenance for an estimate (a plan or a pace carried forward), as of the oldest input it
    /// stands on, with the caveats it runs under.
    /// </summary>
    public static ProvenanceInfo ForEstimated(string detail, DateTime? asOf, DateTime today, bool isDemo,
        IEnumerable<string>? caveats = null) =>
        ForDerived(detail, asOf, today, isDemo, caveats) with { Kind = ProvenanceKind.Estimated };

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

    /// <summary>
    /// Provenance for a total of saved account balances: one itemized row per account, as of the
    /// oldest statement date among them. <paramref name="reserves"/> marks a bucket of the
    /// accounts (liquid reserves, retirement assets, loans) rather than every account counted.
    /// </summary>
    public static ProvenanceInfo ForAccountRows(IEnumerable<Dictionary<string, string>> rows, DateTime today,
        bool isDemo, string subject, string note, bool reserves = false)
    {
        var list = rows.ToList();
        var dates = list
            .Select(r => DateTime.TryParse(r.GetValueOrDefault("Statement Date"), System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var d) ? d : (DateTime?)null)
            .Where(d => d.HasValue)
            .ToList();
        string scope = reserves ? $"only the accounts in {subject}" : $"every account that counts toward {subject}";
        return ForDerived($"Totals the latest saved balance of {scope} ({list.Count:N0} account(s)). {note}",
            dates.Count > 0 ? dates.Min() : null, today, isDemo) with
        {
            Rows = list.Select(r => new ProvenanceRow
            {
                Label = r.GetValueOrDefault("Account Name") ?? "",
                Amount = decimal.TryParse(r.GetValueOrDefault("Balance"), System.Globalization.NumberStyles.Number,
                    System.Globalization.CultureInfo.InvariantCulture, out var amount) ? amount : 0m
            }).ToList()
        };
    }

    /// <summary>Provenance for credit utilization: card balances over the open credit limits on the card tracker.</summary>
    public static ProvenanceInfo ForCreditUtilization(CreditCardSummary cards, DateTime today, bool isDemo) =>
        ForDerived(cards.UtilizationAvailable
                ? $"Card balances of {cards.TotalBalance:C0} over open credit limits of {cards.TotalCreditLimit:C0}, from the card tracker."
                : cards.UtilizationNote,
            null, today, isDemo);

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
