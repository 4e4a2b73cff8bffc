namespace ZenviVia.Services;

/// <summary>One position from a brokerage holdings snapshot. CostBasisProvided says whether the
/// file carried a basis column value, so a zero basis counts only when it was stated; Price is
/// set when the file carried a price, MarketValue when it carried a market value.</summary>
public class HoldingImportRow
{
    public string Symbol { get; set; } = "";
    public string Name { get; set; } = "";
    public string AssetClass { get; set; } = "";
    public decimal Quantity { get; set; }
    public decimal CostBasisTotal { get; set; }
    public bool CostBasisProvided { get; set; }
    public decimal? Price { get; set; }
    public decimal? MarketValue { get; set; }
    public DateTime AsOfDate { get; set; }
    public string Notes { get; set; } = "";
}

/// <summary>What a holdings snapshot import did (or, as a preview, would do): positions added,
/// updated and skipped, prices recorded, and the symbols behind each kind of basis handling.</summary>
public sealed record HoldingsImportResult(int Added, int Updated, int Skipped, int Priced, string[] SkippedSymbols)
{
    public int BasisReplaced { get; init; }
    public string[] BasisReplacedSymbols { get; init; } = [];
    public string[] UndatedSharesAddedSymbols { get; init; } = [];
    public string[] DatedLotsReducedSymbols { get; init; } = [];
    public string[] BasisRetainedOnReductionSymbols { get; init; } = [];
    public string[] StatementBasisNotAppliedSymbols { get; init; } = [];
    public string[] UnconfirmedBasisSymbols { get; init; } = [];
}
