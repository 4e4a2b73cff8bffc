/*
 * Holds what previewing one export produced: either a refusal made by Refused, with Ok false and a
 * reason, or a filled result with the column mapping, mapped rows, counts, date range and totals.
 * Each PreviewRow is one mapped row, and its Direction comes from the sign of its amount.
 */
using System;
using System.Collections.Generic;

namespace ZenviVia.Services;

/// <summary>One mapped money row of a previewed export.</summary>
public sealed record PreviewRow(
    int SourceRow,
    DateTime Date,
    string Payee,
    decimal Amount,
    string SuggestedCategory,
    string SuggestionPattern,
    bool RepeatsEarlierRow)
{
    /// <summary>
    /// Picks the label from the amount's sign: -12.50m gives "Money out", 3m gives "Money in", and
    /// exactly 0m gives "Zero".
    /// </summary>
    public string Direction =>
        Amount > 0m ? "Money in" : Amount < 0m ? "Money out" : "Zero";
}

/// <summary>What reading one downloaded bank/card export found: the columns
/// mapped, rows read, parse errors, rows, first and last dates, in/out
/// totals and repeated rows.</summary>
public sealed class ExploreImportPreviewResult
{
    public bool Ok { get; set; }
    public string Refusal { get; set; }

    public string FileName { get; set; } = "";
    public string FormatLabel { get; set; } = "";
    public string DetectedLayout { get; set; } = "";
    public string PresetDescription { get; set; }
    public string SignRule { get; set; }
    public string LayoutNote { get; set; }
    public string RoutingNote { get; set; }

    /// <summary>Header names that were not recognized.</summary>
    public string[] UnmatchedHeaders { get; set; }
    public List<string[]> UnmatchedSample { get; set; }

    public IReadOnlyList<PreviewColumn> ColumnMapping { get; set; } = Array.Empty<PreviewColumn>();
    public List<string> ParseErrorSample { get; set; } = new();

    /// <summary>The mapped rows of the export.</summary>
    public List<PreviewRow> Rows { get; } = new();

    /// <summary>
    /// False for any refused result, even if a mapping was set, and false when no column was
    /// mapped.
    /// </summary>
    public bool HasMappedRows => Ok && ColumnMapping.Count > 0;
    public int TotalRowsRead { get; set; }
    public int RowsMapped { get; set; }
    public int ParseErrorCount { get; set; }

    public int MoneyInCount { get; set; }
    public decimal MoneyInTotal { get; set; }
    public int MoneyOutCount { get; set; }
    public decimal MoneyOutTotal { get; set; }
    public int ZeroAmountCount { get; set; }
    /// <summary>
    /// Adds the two totals as stored, so 100m in and -40m out give 60m.
    /// </summary>
    public decimal NetTotal => MoneyInTotal + MoneyOutTotal;
    public DateTime? FirstDate { get; set; }
    public DateTime? LastDate { get; set; }

    public int RepeatedRowCount { get; set; }
    public int WouldAddFirstImport { get; set; }
    public int WouldAddSecondImport { get; set; }
    public int ShownRowsCategorized { get; set; }

    /// <summary>
    /// All other members keep their defaults, so ColumnMapping and Rows stay empty.
    /// </summary>
    public static ExploreImportPreviewResult Refused(string fileName, string reason) =>
        new() { Ok = false, FileName = fileName, Refusal = reason };
}
