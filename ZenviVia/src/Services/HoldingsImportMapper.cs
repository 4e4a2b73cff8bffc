using System.Globalization;
namespace ZenviVia.Services;
/// <summary>
/// Turns a brokerage holdings snapshot into positions, one per row, by the caller's
/// column mapping (the Import page's holdings field types). A row with content but no
/// symbol or no positive quantity is counted as skipped; a blank row is not counted.
/// </summary>
public static class HoldingsImportMapper
{
    public static List<HoldingImportRow> BuildRows(
        IReadOnlyList<string[]> rows,
        string[] mapping,
        string dateFormat,
        DateTime today,
        out List<string> warnings,
        out int skipped)
    {
        warnings = new List<string>();
        skipped = 0;
        var symbolIdx = FindIdx(mapping, "Symbol");
        var nameIdx = FindIdx(mapping, "Name");
        var quantityIdx = FindIdx(mapping, "Quantity");
        var priceIdx = FindIdx(mapping, "Price");
        var marketValueIdx = FindIdx(mapping, "Market value");
        var basisIdx = FindIdx(mapping, "Cost basis");
        var assetClassIdx = FindIdx(mapping, "Asset class");
        var asOfIdx = FindIdx(mapping, "As of date");
        var notesIdx = FindIdx(mapping, "Notes");
        var list = new List<HoldingImportRow>();
        int rowNum = 0;
        foreach (var row in rows)
        {
            rowNum++;
            if (row == null || row.All(string.IsNullOrWhiteSpace)) continue;
            var symbol = Cell(row, symbolIdx).ToUpperInvariant();
            if (symbol.Length == 0
                || !ImportTextParsing.TryParseImportMoney(Cell(row, quantityIdx), out var quantity) || quantity <= 0m)
            {
                skipped++;
                continue;
            }
            var basisProvided = ImportTextParsing.TryParseImportMoney(Cell(row, basisIdx), out var basis);
            // An as-of date that is missing or unreadable reads as today's snapshot.
            var asOf = asOfIdx >= 0 && ImportTextParsing.TryParseImportDate(Cell(row, asOfIdx), dateFormat, out var parsedDate)
                ? parsedDate : today;
            list.Add(new HoldingImportRow
            {
                Symbol = symbol,
                Name = Cell(row, nameIdx),
                AssetClass = Cell(row, assetClassIdx),
                Quantity = quantity,
                CostBasisTotal = basisProvided ? basis : 0m,
                CostBasisProvided = basisProvided,
                Price = OptionalMoney(row, priceIdx, "Price", symbol, rowNum, warnings),
                MarketValue = OptionalMoney(row, marketValueIdx, "Market value", symbol, rowNum, warnings),
                AsOfDate = asOf,
                Notes = Cell(row, notesIdx),
            });
        }
        return list;
    }

    /// <summary>A blank cell is no value; a cell that can't be read as money is no value and a warning.</summary>
    static decimal? OptionalMoney(string[] row, int idx, string field, string symbol, int rowNum, List<string> warnings)
    {
        var text = Cell(row, idx);
        if (text.Length == 0) return null;
        if (ImportTextParsing.TryParseImportMoney(text, out var value)) return value;
        warnings.Add(string.Format(CultureInfo.InvariantCulture, "Data row {0} ({1}): {2} \"{3}\" is not a number and was left out.", rowNum, symbol, field, text));
        return null;
    }

    static int FindIdx(string[] mapping, string target) =>
        Array.FindIndex(mapping, m => string.Equals(m, target, StringComparison.OrdinalIgnoreCase));

    static string Cell(string[] row, int idx) => idx < 0 || idx >= row.Length ? "" : row[idx]?.Trim() ?? "";
}
