using System.Globalization;

namespace ZenviVia.Services;

public partial class DataService
{
    // The receipt-count bound a test has lowered (LimitImportReviewCommitReceiptCountForTests);
    // null keeps the default of 1000.
    private int? _importReviewCommitReceiptCountLimitForTests;

    /// <summary>
    /// Upserts one row of a CSV store keyed on its id column: an id of 0 takes the next id past
    /// the highest in the file, an existing id's row is replaced in place, any other id is
    /// appended. Values are written as given (callers escape text), and a missing file starts
    /// with the header.
    /// </summary>
    private int SaveCsvRowById(string fileName, string header, string idColumn, object?[] values)
    {
        var lines = DataFileExists(fileName) ? ReadDataLines(fileName).ToList() : new List<string>();
        int headerIndex = lines.FindIndex(line => !line.StartsWith("#", StringComparison.Ordinal) && !string.IsNullOrWhiteSpace(line));
        if (headerIndex < 0)
        {
            lines.Add(header);
            headerIndex = lines.Count - 1;
        }
        int column = Array.FindIndex(lines[headerIndex].Split(','),
            name => string.Equals(name.Trim().Trim('"'), idColumn, StringComparison.OrdinalIgnoreCase));
        if (column < 0) column = 0;

        int IdOf(string line)
        {
            var cells = line.Split(',');
            return column < cells.Length && int.TryParse(cells[column].Trim().Trim('"'), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out var id) ? id : 0;
        }

        int id = Convert.ToInt32(values[column], CultureInfo.InvariantCulture);
        var rowIndexes = Enumerable.Range(headerIndex + 1, lines.Count - headerIndex - 1)
            .Where(i => !lines[i].StartsWith("#", StringComparison.Ordinal) && !string.IsNullOrWhiteSpace(lines[i]))
            .ToList();
        if (id <= 0)
        {
            id = rowIndexes.Select(i => IdOf(lines[i])).DefaultIfEmpty(0).Max() + 1;
            values[column] = id;
        }
        string row = string.Join(",", values.Select(value => Convert.ToString(value, CultureInfo.InvariantCulture) ?? ""));
        int existing = rowIndexes.FirstOrDefault(i => IdOf(lines[i]) == id, -1);
        if (existing >= 0) lines[existing] = row;
        else lines.Add(row);
        WriteDataLines(fileName, lines);
        return id;
    }

    /// <summary>A household member's role, trimmed and lower-cased ("" when unset).</summary>
    private static string NormalizedRole(Partner partner) =>
        (partner.Role ?? "").Trim().ToLowerInvariant();

    /// <summary>A tax organizer answer as stored: never null, trimmed, and at most maxLength characters.</summary>
    private static string BoundedNonNull(string? value, int maxLength)
    {
        var text = (value ?? "").Trim();
        return text.Length <= maxLength ? text : text[..maxLength];
    }

    /// <summary>
    /// Free text as a business answer stores it: trimmed, control characters (line breaks
    /// included) turned into spaces, and at most maxLength characters.
    /// </summary>
    private static string CleanPlainText(string? value, int maxLength)
    {
        var text = new string((value ?? "").Select(c => char.IsControl(c) ? ' ' : c).ToArray()).Trim();
        return text.Length <= maxLength ? text : text[..maxLength].TrimEnd();
    }

    /// <summary>True when the path itself is a symbolic link or a junction (any reparse point).</summary>
    private static bool IsJunctionOrSymbolicLink(string path)
    {
        var info = new FileInfo(path);
        if (!info.Exists && !Directory.Exists(path)) return false;
        return info.LinkTarget is not null || info.Attributes.HasFlag(FileAttributes.ReparsePoint);
    }

    /// <summary>The identity of an equity sale for duplicate checks: ticker, sale date, shares and price.</summary>
    private static string SaleKey(string ticker, DateTime saleDate, decimal shares, decimal pricePerShare) =>
        string.Join("|",
            (ticker ?? "").Trim().ToUpperInvariant(),
            saleDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            shares.ToString("0.######", CultureInfo.InvariantCulture),
            pricePerShare.ToString("0.####", CultureInfo.InvariantCulture));

    /// <summary>
    /// An APR as the card tracker stores it, "24.99%" (the form its "0.00%" promo rows use);
    /// blank when the entry is not a non-negative number.
    /// </summary>
    private static string NormalizeApr(string? apr)
    {
        var text = (apr ?? "").Trim().TrimEnd('%').Trim();
        return decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var rate) && rate >= 0m
            ? rate.ToString("0.00", CultureInfo.InvariantCulture) + "%"
            : "";
    }

    /// <summary>
    /// The vehicles one kind of Section 179 vehicle deferral applies to, by description, for the
    /// accountant pack's notes (so the passenger-auto and low-business-use items each name only
    /// their own vehicles).
    /// </summary>
    private static string VehicleDeferralLabel(ZenviVia.Core.AssetDepreciationReport dep, ZenviVia.Core.Section179VehicleDeferral kind)
    {
        var names = dep.Lines
            .Where(l => l.VehicleDeferral == kind)
            .Select(l => string.IsNullOrWhiteSpace(l.Asset.Description) ? "an unnamed vehicle" : l.Asset.Description.Trim())
            .ToList();
        return names.Count == 0 ? "no vehicle" : string.Join(", ", names);
    }
}
