using System.Globalization;

namespace ZenviVia.Services;

/// <summary>
/// The provenance records the ledger pages (loans, holdings, equity, balance transfers and
/// the equity tax estimate) show next to their totals.
/// </summary>
public static partial class ProvenanceBadge
{
    /// <summary>A saved reading older than this many days is shown as stale.</summary>
    private const int StaleAfterDays = 45;

    private static bool IsOlderThanStaleWindow(DateTime? asOf, DateTime today) =>
        asOf is { } a && (today.Date - a.Date).TotalDays > StaleAfterDays;

    /// <summary>
    /// Provenance for a value derived from other records, with the assumptions it ran under.
    /// </summary>
    public static ProvenanceInfo ForDerived(string detail, DateTime? asOf, DateTime today, bool isDemoData,
        IReadOnlyList<string> assumptions) =>
        ForDerived(detail, asOf, today, isDemoData) with { Assumptions = assumptions };

    /// <summary>Provenance for the equity-compensation totals: recorded grants valued at the latest prices.</summary>
    public static ProvenanceInfo ForEquityComp(EquitySummary summary, DateTime today, bool isDemo)
    {
        var missing = summary.SymbolsMissingPrices;
        var detail = $"From {summary.Grants.Count} recorded grant{(summary.Grants.Count == 1 ? "" : "s")}, their vest schedules and sales, valued at the latest saved price per symbol.";
        return new ProvenanceInfo
        {
            Kind = ProvenanceKind.Derived,
            Detail = detail,
            AsOf = summary.AsOf == default ? null : summary.AsOf.Date > today.Date ? today.Date : summary.AsOf,
            IsDemo = isDemo,
            IsStale = missing.Count > 0,
            StaleHint = missing.Count > 0 ? "No saved price yet for " + string.Join(", ", missing) + "." : null,
            Rows = summary.Grants.Select(g => new ProvenanceRow { Label = g.Grant.Ticker, Amount = g.TotalValue }).ToList()
        };
    }

    /// <summary>Provenance for the total outstanding across loans, from each loan's latest saved balance.</summary>
    public static ProvenanceInfo ForLoanBalances(IReadOnlyList<AccountBalance> savedBalances, int loanCount,
        DateTime today, bool isDemo)
    {
        DateTime? oldest = savedBalances.Count == 0 ? null : savedBalances.Min(b => b.AsOfDate);
        bool stale = IsOlderThanStaleWindow(oldest, today);
        return new ProvenanceInfo
        {
            Kind = ProvenanceKind.Derived,
            Detail = $"Sum of the latest saved balance for {savedBalances.Count} of {loanCount} loan{(loanCount == 1 ? "" : "s")}.",
            AsOf = oldest,
            IsDemo = isDemo,
            IsStale = stale,
            StaleHint = stale ? $"The oldest balance used is from {oldest:MMM d, yyyy}." : null,
            Rows = savedBalances.Select(b => new ProvenanceRow
            {
                Label = b.Notes.Length > 0 ? b.Notes : "Account " + b.AccountId.ToString(CultureInfo.InvariantCulture),
                Amount = b.LoanOutstanding ?? b.Balance,
                AsOf = b.AsOfDate
            }).ToList()
        };
    }
}
