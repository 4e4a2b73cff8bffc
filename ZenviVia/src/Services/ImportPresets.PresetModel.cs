using System;
using System.Collections.Generic;
using System.Linq;

namespace ZenviVia.Services;

/// <summary>
/// A saved column-mapping for one institution's CSV export: which real header fills each standard slot.
/// <para>
/// Mapping is keyed by real header (not by standard name) to avoid collisions: the same header can
/// legitimately feed two standard slots, e.g. "Status" feeds "description" <i>and</i> "status".
/// </para>
/// <para>
/// <see cref="TryNormalizeAmount"/> reads the export's own inflow/outflow direction label and
/// normalizes the signed amount accordingly, so one source export can carry both directions.
/// </para>
/// </summary>
public class ImportPreset
{
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string[] RequiredHeaders { get; set; } = [];
    /// <summary>
    /// The key is the uploaded header and the value the standard slot, so one header can feed
    /// several slots without key collisions.
    /// </summary>
    public Dictionary<string, string> MappingByHeader { get; set; } = new();
    public string DateFormat { get; set; } = "auto";
    public string TargetType { get; set; } = "transactions";
    public string MoneyNormalizationContractVersion { get; set; } = "legacy-mapping-v1";
    public string[]? UrlPatterns { get; set; }
    /// <summary>
    /// Optional header whose row value is an explicit inflow/outflow indicator. When present and
    /// recognized, the signed amount is normalized to that direction; blank/unknown values make
    /// <see cref="TryNormalizeAmount"/> fail. Presets that leave this blank keep the mapped amount as is.
    /// </summary>
    public string AmountDirectionHeader { get; set; } = "";
    public string[] OutflowDirectionValues { get; set; } = [];
    public string[] InflowDirectionValues { get; set; } = [];
    public ImportRowFilter[] RowFilters { get; set; } = [];
    /// <summary>
    /// The export's own "where does this move money to / from" column; an empty header means the
    /// export names none.
    /// </summary>
    public string TransferCounterpartHeader { get; set; } = "";
    /// <summary>
    /// The export's own transfer-marker column and the values that name a transfer
    /// (see <see cref="IsExplicitTransfer"/>).
    /// </summary>
    public string TransferTypeHeader { get; set; } = "";
    public string[] TransferTypeValues { get; set; } = [];

    /// <summary>
    /// True when this source's loaded own-account rows are the source's account activity.
    /// </summary>
    public bool RowsAreAccountActivity { get; set; }

    public bool AmountSignUnconfirmed { get; set; }

    public bool TryNormalizeAmount(string[] uploadedHeaders, string[] row, decimal mappedAmount, out decimal normalizedAmount)
    {
        normalizedAmount = mappedAmount;
        // A blank header means the preset has no direction column, and the mapped amount is kept
        // as given.
        if (AmountDirectionHeader.Length == 0)
            return true;

        // Only an exact header match (ignoring case) is found here, with no trimming, unlike the
        // transfer and filter lookups. A missing column or a short row fails the row rather than
        // keeping the mapped sign.
        int idx = Array.FindIndex(uploadedHeaders, h => string.Equals(h, AmountDirectionHeader, StringComparison.OrdinalIgnoreCase));
        if (idx < 0 || idx >= row.Length)
            return false;

        // A null cell trims to empty, so a blank direction matches only when an empty string is
        // listed, and otherwise fails the row.
        string direction = row[idx]?.Trim() ?? "";
        // Outflow is checked before inflow, so a value listed in both lists reads as outflow.
        // Math.Abs makes the result independent of the file's own sign: 12.50 or -12.50 under an
        // outflow label both become -12.50.
        if (OutflowDirectionValues.Contains(direction, StringComparer.OrdinalIgnoreCase))
        {
            normalizedAmount = -Math.Abs(mappedAmount);
            return true;
        }

        if (InflowDirectionValues.Contains(direction, StringComparer.OrdinalIgnoreCase))
        {
            normalizedAmount = Math.Abs(mappedAmount);
            return true;
        }

        // An unrecognized label is a failure, not a pass-through, so the caller learns the row's
        // direction is unknown.
        return false;
    }

    /// <summary>
    /// True when the source's OWN marker column marks the row as a transfer. Case-insensitive;
    /// a missing column or a row too short for it never counts as a transfer.
    /// </summary>
    public bool IsExplicitTransfer(string[] uploadedHeaders, IReadOnlyList<string> row)
    {
        if (TransferTypeHeader.Length == 0)
            return false;
        int idx = Array.FindIndex(uploadedHeaders, h => string.Equals(h?.Trim(), TransferTypeHeader, StringComparison.OrdinalIgnoreCase));
        // A missing column or a short row gives an empty marker. Whether it counts as a transfer
        // then depends only on whether TransferTypeValues lists an empty string.
        string marker = idx >= 0 && idx < row.Count ? (row[idx]?.Trim() ?? "") : "";
        return TransferTypeValues.Contains(marker, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True when every keep-only row filter keeps this row.
    /// </summary>
    public bool IsOwnAccountRow(string[] uploadedHeaders, IReadOnlyList<string> row)
    {
        // Filters that are not keep-only are skipped here, so a row matching an exclude filter can
        // still count as an own-account row.
        foreach (var filter in RowFilters.Where(f => f.KeepOnlyListed))
        {
            int idx = Array.FindIndex(uploadedHeaders, h => string.Equals(h?.Trim(), filter.Header, StringComparison.OrdinalIgnoreCase));
            // An absent column is compared as an empty value. A keep-only filter therefore rejects
            // every row unless it lists an empty string.
            string value = idx < 0 || idx >= row.Count ? "" : (row[idx]?.Trim() ?? "");
            if (!filter.Values.Contains(value, StringComparer.OrdinalIgnoreCase))
                return false;
        }

        return true;
    }

    /// <summary>
    /// The label for the row filter that is excluding this row, or null when the row is kept.
    /// Falls back to the filter's value label, then the row's value, then "blank".
    /// </summary>
    public string? LeftOutLabel(string[] uploadedHeaders, IReadOnlyList<string> row)
    {
        // Filters are checked in array order, and the first one that leaves the row out supplies
        // the label, so the order of RowFilters decides which reason is reported.
        foreach (var filter in RowFilters)
        {
            int idx = Array.FindIndex(uploadedHeaders, h => string.Equals(h?.Trim(), filter.Header, StringComparison.OrdinalIgnoreCase));
            string value = idx < 0 || idx >= row.Count ? "" : (row[idx]?.Trim() ?? "");
            bool matches = filter.Values.Contains(value, StringComparer.OrdinalIgnoreCase);
            // A keep-only filter leaves out non-matching rows, and any other filter leaves out
            // matching rows.
            bool leftOut = filter.KeepOnlyListed ? !matches : matches;
            if (leftOut)
                return filter.Label ?? (filter.ValueLabels.TryGetValue(value, out var label) ? label : null) ?? (value is { Length: > 0 } ? value : "blank");
        }

        return null;
    }

    /// <summary>
    /// English list of what a left-out rowset file left out, ordered biggest group first:
    /// <c>Certificate of Deposit, 15 rows; Transfer out to bank not to E*TRADE, 7 rows</c>.
    /// At most five groups are named; the rest are summed into one "more types" entry.
    /// </summary>
    public static string DescribeLeftOutRows(IReadOnlyDictionary<string, int> leftOut)
    {
        // Ties in count are broken by name, ignoring case, so the summary text is stable across
        // runs.
        var groups = leftOut.OrderByDescending(kv => kv.Value)
            .ThenBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
            .ToList();
        var head = groups.Take(5).Select(kv => $"{kv.Key}, {RowCount(kv.Value)}").ToList();
        // With seven groups, five are named and the last entry reads "2 more types" plus the
        // summed rows of those two.
        if (groups.Count > 5)
        {
            int rest = groups.Count - 5;
            head.Add($"{rest:N0} more type{(rest == 1 ? "" : "s")}, {RowCount(groups.Skip(5).Sum(kv => kv.Value))}");
        }
        return string.Join("; ", head);
    }

    /// <summary>
    /// N0 adds group separators for the current culture, and only exactly 1 stays singular, so 0
    /// reads "0 rows".
    /// </summary>
    internal static string RowCount(int n) => $"{n:N0} row{(n == 1 ? "" : "s")}";
}

public sealed class ImportRowFilter
{
    public string Header { get; init; } = "";
    public string[] Values { get; init; } = [];
    public bool KeepOnlyListed { get; init; }
    public string? Label { get; init; }
    public IReadOnlyDictionary<string, string> ValueLabels { get; init; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// One committed balance snapshot plus the ledger facts required to roll it back safely.
/// <see cref="OperationId"/> comes from the committed import receipt; <see cref="DestinationKey"/>
/// is the receipt's stable destination for that observation. <see cref="Fields"/> holds the
/// values mutated by this same operation (including amount and date).
/// </summary>
public sealed class ImportReviewCommittedBalance
{
    public int AccountId { get; set; }
    public int BalanceId { get; set; }
    public string OperationId { get; set; } = "";
    public string DestinationKey { get; set; } = "";
    public List<ImportReviewMutationField> Fields { get; set; } = [];
    /// <summary>
    /// Per-observation write count the receipt recorded for this cell.
    /// </summary>
    public int ActualWriteCount { get; set; }
}

/// <summary>
/// One committed account-row mutation plus the ledger facts required to roll it back safely.
/// </summary>
public sealed class ImportReviewCommittedAccount
{
    public int AccountId { get; set; }
    public string OperationId { get; set; } = "";
    public string DestinationKey { get; set; } = "";
    public List<ImportReviewMutationField> Fields { get; set; } = [];
    /// <summary>Receipt-recorded writes for this account row.</summary>
    public int ActualWriteCount { get; set; }
}

/// <summary>
/// Dry-run result of rolling back one committed import receipt.
/// </summary>
/// <param name="RemovableTransactionCount">This receipt's removable transactions.</param>
/// <param name="RemovableBalanceCount">This receipt's removable balances.</param>
/// <param name="RemovableBindingCount">This receipt's removable account-binding updates.</param>
/// <param name="RemovableAccountCount">This receipt's removable account-row mutations.</param>
/// <param name="UnreversibleRecords">Records the rollback cannot reverse.</param>
/// <param name="CanFullUndo">
/// True when the whole receipt can be undone; otherwise <paramref name="FullUndoRefusal"/> carries the reason.
/// </param>
public sealed record ImportReviewRollbackPreview(
    string PackageId,
    string ReceiptHash,
    string PlanHash,
    bool CanFullUndo,
    string FullUndoRefusal,
    int RemovableTransactionCount,
    int RemovableBalanceCount,
    int RemovableBindingCount,
    int RemovableAccountCount,
    IReadOnlyList<ImportReviewRollbackRecord> UnreversibleRecords);
