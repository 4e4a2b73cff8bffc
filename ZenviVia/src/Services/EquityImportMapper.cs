using ZenviVia.Models;
using System.Globalization;
namespace ZenviVia.Services;
/// <summary>
/// Turns an equity-report export into rows the app can track.
///
/// A grants report, with one row per share lot, becomes the equity grants
/// themselves. A vests export becomes scheduled vests instead: the shares arrive on
/// the vest date.
///
/// Each report format is a set of named columns, and the caller's mapping says
/// which column holds which field. A row is processed only when it has content;
/// a blank tail on either grid reads as nothing.
/// </summary>
public static class EquityImportMapper
{
    /// <summary>
    /// Processes parsed grants rows into grants. A non-blank ticker is required on a
    /// row for it to be processed at all; a missing or unreadable share total drops a
    /// row rather than storing a zero lot.
    /// </summary>
    public static List<EquityGrant> BuildGrants(
        IReadOnlyList<string[]> rows,
        string[] mapping,
        string dateFormat) =>
        BuildGrants(rows, mapping, dateFormat, out _);

    /// <summary>Variant that also surfaces non-fatal per-cell problems, such as a
    /// strike or FMV typed so that it can't be read as a number.</summary>
    public static List<EquityGrant> BuildGrants(
        IReadOnlyList<string[]> rows,
        string[] mapping,
        string dateFormat,
        out List<string> warnings) =>
        BuildGrants(rows, mapping, dateFormat, out warnings, out _);

    /// <summary>
    /// Variant that also counts the rows that were held back. An equity report
    /// routinely ends with a grand-total line or summary rows; without a count
    /// those vanish without a trace, and a reader comparing totals to the report
    /// has no way to tell whether the import is short.
    /// </summary>
    public static List<EquityGrant> BuildGrants(
        IReadOnlyList<string[]> rows,
        string[] mapping,
        string dateFormat,
        out List<string> warnings,
        out int dropped)
    {
        // Both outs are set before any row is read, so a caller always gets an empty list and a
        // zero count even when no row qualifies.
        warnings = new List<string>();
        dropped = 0;
        // FindIdx gives -1 for a field the mapping doesn't name, and Cell then reads "" for it, so
        // an unmapped column behaves exactly like a blank cell on every row.
        var tickerIdx = FindIdx(mapping, "Ticker");
        var grantDateIdx = FindIdx(mapping, "Grant date");
        var typeIdx = FindIdx(mapping, "Grant type");
        var sharesIdx = FindIdx(mapping, "Total shares");
        var strikeIdx = FindIdx(mapping, "Strike price");
        var fmvIdx = FindIdx(mapping, "FMV at grant");
        var employerIdx = FindIdx(mapping, "Employer");
        var codeIdx = FindIdx(mapping, "Award code");
        var list = new List<EquityGrant>();
        // Keyed by warning text and scoped to this one call, so repeats collapse within a single
        // import only and never carry over between files.
        var seenTypes = new Dictionary<string, (int WarningIndex, int Count, string FirstLine)>();
        // rowNum counts every row, including blank and dropped ones, so "Data row N" in a warning
        // is the row's 1-based position in the rows passed in.
        int rowNum = 0;
        foreach (var row in rows)
        {
            rowNum++;
            bool rowHasContent = RowHasContent(row);
            // Tickers are stored upper-cased, so "abc" and "ABC" come out as the same ticker.
            var ticker = Cell(row, tickerIdx).ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(ticker))
            {
                // A fully blank row is skipped without counting, so a ragged empty tail never
                // inflates the dropped total.
                if (rowHasContent) dropped++; // total/summary line has no ticker — not a lot
                continue;
            }
            // ParseMoney reads unreadable text as 0, so a garbled share cell is dropped here
            // together with zero and negative counts; "(10)" parses to -10 and is also dropped.
            decimal shares = ParseMoney(Cell(row, sharesIdx));
            if (shares <= 0m)
            {
                // A grant with no share count is a header banner, a divider, or a
                // total line in the same report — there is nothing to track.
                // Counted so the total stays reconcilable against the source file.
                dropped++;
                continue;
            }
            // Stays default(DateTime) when the column is unmapped or the date won't parse, and no
            // warning is raised for either case.
            DateTime grantDate = default;
            if (grantDateIdx >= 0) TryParseDate(Cell(row, grantDateIdx), dateFormat, out grantDate);
            // Strike is read first because GrantType passes it on to the type classifier.
            var strike = OptionalMoney(row, strikeIdx, "Strike price", rowNum, warnings);
            list.Add(new EquityGrant
            {
                Ticker = ticker,
                GrantType = GrantType(row, typeIdx, strike, rowNum, warnings, seenTypes),
                GrantDate = grantDate,
                TotalShares = shares,
                StrikePrice = strike,
                FmvAtGrant = OptionalMoney(row, fmvIdx, "FMV at grant", rowNum, warnings),
                Employer = Cell(row, employerIdx),
                AwardCode = Cell(row, codeIdx),
            });
        }
        return list;
    }

    /// <summary>
    /// Turns a vests export's rows into scheduled vests. A row with no parseable
    /// vest date is left out — one with no date has nothing to schedule.
    /// </summary>
    public static List<DataService.EquityVestImportRow> BuildVestRows(
        IReadOnlyList<string[]> rows,
        string[] mapping,
        string dateFormat) =>
        BuildVestRows(rows, mapping, dateFormat, out _);

    /// <summary>Variant that also surfaces non-fatal per-cell problems, such as a
    /// withheld-shares or FMV cell that can't be read as a number.</summary>
    public static List<DataService.EquityVestImportRow> BuildVestRows(
        IReadOnlyList<string[]> rows,
        string[] mapping,
        string dateFormat,
        out List<string> warnings) =>
        BuildVestRows(rows, mapping, dateFormat, out warnings, out _);

    /// <summary>See the five-argument grants overload: the same count, so a vest
    /// export's unreadable rows are as visible as its importable ones.</summary>
    public static List<DataService.EquityVestImportRow> BuildVestRows(
        IReadOnlyList<string[]> rows,
        string[] mapping,
        string dateFormat,
        out List<string> warnings,
        out int dropped)
    {
        // Set up front, as in the grants overload, so the outs are valid whatever the rows hold.
        warnings = new List<string>();
        dropped = 0;
        var tickerIdx = FindIdx(mapping, "Ticker");
        var grantDateIdx = FindIdx(mapping, "Grant date");
        var typeIdx = FindIdx(mapping, "Grant type");
        var codeIdx = FindIdx(mapping, "Award code");
        var vestDateIdx = FindIdx(mapping, "Vest date");
        var sharesIdx = FindIdx(mapping, "Vested shares");
        var fmvIdx = FindIdx(mapping, "FMV at vest");
        var withheldIdx = FindIdx(mapping, "Shares withheld");
        var list = new List<DataService.EquityVestImportRow>();
        var seenTypes = new Dictionary<string, (int WarningIndex, int Count, string FirstLine)>();
        int rowNum = 0;
        foreach (var row in rows)
        {
            rowNum++;
            // Checked before the ticker test so that only rows with some text count as dropped.
            bool rowHasContent = RowHasContent(row);
            var ticker = Cell(row, tickerIdx).ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(ticker))
            {
                if (rowHasContent) dropped++;
                continue;
            }
            // Order matters: ticker, then vest date, then shares. A row missing several of these
            // is still counted only once. An unmapped vest-date column reaches the parser as "".
            if (!TryParseDate(Cell(row, vestDateIdx), dateFormat, out var vestDate))
            {
                // A vest without a readable date has no row to store.
                dropped++;
                continue;
            }
            decimal shares = ParseMoney(Cell(row, sharesIdx));
            // Same rule as for grants: unreadable, zero or negative vested shares drop the row.
            if (shares <= 0m) { dropped++; continue; }
            DateTime grantDate = default;
            if (grantDateIdx >= 0) TryParseDate(Cell(row, grantDateIdx), dateFormat, out grantDate);
            list.Add(new DataService.EquityVestImportRow
            {
                Ticker = ticker,
                GrantType = GrantType(row, typeIdx, null, rowNum, warnings, seenTypes),
                GrantDate = grantDate,
                AwardCode = Cell(row, codeIdx),
                VestDate = vestDate,
                Shares = shares,
                FmvAtVest = OptionalMoney(row, fmvIdx, "FMV at vest", rowNum, warnings),
                SharesWithheld = OptionalMoneyOrZero(row, withheldIdx, "Shares withheld", rowNum, warnings),
            });
        }
        return list;
    }

    /// <summary>
    /// Classifies a grant's type, logging each type string that wasn't recognized.
    /// The same unknown string shows up on many rows of a real export (a custom
    /// award-type label, say); repeating the identical warning once per row would
    /// bury every other notice, so repeats are collapsed into one line with a count.
    /// </summary>
    static EquityGrantType GrantType(string[] row, int idx, decimal? strike, int rowNum, List<string> warnings,
        Dictionary<string, (int WarningIndex, int Count, string FirstLine)> seen)
    {
        var read = DataService.ClassifyGrantType(Cell(row, idx), strike);
        var warning = read.Warning;
        if (warning != null)
        {
            // Relies on warnings only ever being appended to, so the stored WarningIndex keeps
            // pointing at this type's line.
            if (seen.TryGetValue(warning, out var entry))
            {
                // Count is the number of rows seen so far. The third row with one label turns
                // Count from 2 to 3 and rewrites the line as "... Same type on 2 more rows."
                seen[warning] = (entry.WarningIndex, entry.Count + 1, entry.FirstLine);
                var s = entry.Count == 1 ? "" : "s"; // entry.Count is the prior total; this row makes another
                // The first line is rewritten in place rather than appended, so each unknown label
                // keeps one line at the position of its first row.
                warnings[entry.WarningIndex] = $"{entry.FirstLine} Same type on {entry.Count} more row{s}.";
            }
            else
            {
                var line = $"Data row {rowNum}: {warning}";
                // warnings.Count is read before Add, so it is the index the new line is about to
                // take.
                seen[warning] = (warnings.Count, 1, line);
                warnings.Add(line);
            }
        }
        return read.Type;
    }

    static int FindIdx(string[] mapping, string target)
    {
        for (int i = 0; i < mapping.Length; i++)
            if (string.Equals(mapping[i], target, StringComparison.OrdinalIgnoreCase)) return i;
        return -1;
    }

    /// <summary>
    /// A negative index, a short row or a null cell all read as "", and every returned cell is
    /// trimmed.
    /// </summary>
    static string Cell(string[] row, int idx) => idx < 0 || idx >= row.Length ? "" : row[idx]?.Trim() ?? "";

    /// <summary>
    /// A row counts as content when any cell carries text. A ragged blank tail on
    /// the sheet arrives as empty strings in every column, so a row with no content
    /// is a totally empty row — never a bad one. That distinction lets the
    /// dropped-rows count describe real content alone.
    /// </summary>
    static bool RowHasContent(string[] row)
    {
        // A null row counts as empty and is skipped without being counted.
        if (row == null) return false;
        foreach (var cell in row)
            if (!string.IsNullOrWhiteSpace(cell)) return true;
        return false;
    }

    /// <summary>
    /// Reads an optional money cell. Blank is fine (no strike/FMV is a normal
    /// absence); text that won't parse is also left null, but flagged through
    /// <paramref name="warnings"/> so a mis-typed value surfaces instead of
    /// silently disappearing.
    /// </summary>
    static decimal? OptionalMoney(string[] row, int idx, string field, int rowNum, List<string> warnings)
    {
        var raw = Cell(row, idx);
        // A blank cell is a normal absence, so it returns null with no warning.
        if (string.IsNullOrWhiteSpace(raw)) return null;
        if (TryParseMoney(raw, out var v)) return v;
        warnings.Add(Warn(field, raw, rowNum, "left blank"));
        return null;
    }

    /// <summary>
    /// Like <see cref="OptionalMoney"/> but a blank reads as 0 — used for withheld
    /// shares, where a vest with no tax withholding is the common case, not an
    /// absence of information.
    /// </summary>
    static decimal OptionalMoneyOrZero(string[] row, int idx, string field, int rowNum, List<string> warnings)
    {
        var raw = Cell(row, idx);
        if (string.IsNullOrWhiteSpace(raw)) return 0m;
        if (TryParseMoney(raw, out var v)) return v;
        warnings.Add(Warn(field, raw, rowNum, "treated as 0"));
        return 0m;
    }

    static string Warn(string field, string raw, int rowNum, string fallback)
    {
        // Long cells are cut to their first 30 characters plus "…", so a 45-character cell shows
        // 30 characters and the line stays readable.
        var shown = raw.Length > 30 ? raw[..30] + "…" : raw;
        return $"Data row {rowNum}: couldn't read {field} \"{shown}\" as a number — {fallback}.";
    }

    /// <summary>
    /// Reads a money cell: a blank fails, a dollar sign is dropped, group
    /// separators are removed, and parentheses mark a negative amount.
    /// Everything else must be a number.
    /// </summary>
    static bool TryParseMoney(string s, out decimal value)
    {
        value = 0m;
        if (string.IsNullOrWhiteSpace(s)) return false;
        // Worked example: "$(1,234.50)" loses "$", then its separators, giving "(1234.50)", then
        // becomes "-1234.50".
        var cleaned = s.Replace("$", "").Trim();
        // If separator removal refuses the text, the whole cell fails rather than being read with
        // the separators left in.
        if (!ImportTextParsing.TryRemoveThousandsSeparators(cleaned, out cleaned)) return false;
        // Every "(" becomes "-" and every ")" is removed, wherever they appear in the text.
        cleaned = cleaned.Replace("(", "-").Replace(")", "").Trim();
        // Culture is fixed as invariant, so the server's locale never changes how a number reads.
        return decimal.TryParse(cleaned, NumberStyles.Any, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Unreadable text returns 0, which the callers treat the same as a zero count.
    /// </summary>
    static decimal ParseMoney(string s) => TryParseMoney(s, out var d) ? d : 0m;

    static bool TryParseDate(string s, string dateFormat, out DateTime date)
        => ImportTextParsing.TryParseImportDate(s, dateFormat, out date);
}
