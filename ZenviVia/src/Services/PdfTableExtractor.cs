using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace ZenviVia.Services;

/// <summary>
/// Reads the transaction table off a bank statement PDF using where the words sit on the
/// page — no cloud, no trained model.
///
/// Flattening every line of the PDF into tabs assumes each line is exactly one row of the
/// table. It isn't: many statement layouts run the balance in a second column (a
/// right-aligned running balance, a "Withdrawals | Deposits" split), and a row that wraps
/// runs over two lines. So this works on the geometry instead — it groups words into lines,
/// finds the band of lines that form the table, finds the column gutters from the word
/// boxes, and reads each row left to right.
///
/// The column names deliberately aren't guessed: the cells are handed on with whatever
/// header the statement printed, and the mapping of date and amount is decided later.
/// </summary>
public static class PdfTableExtractor
{
    /// <summary>
    /// Date-and-amount lines required before a band is called the transaction table. A
    /// single dated row — a phone number, a price, a statement reference — is not a table.
    /// </summary>
    private const int MinDataRows = 3;

    /// <summary>
    /// The most consecutive non-table lines a band absorbs before the table ends. Real
    /// statements put a blank line or a heading between rows and a row wraps onto a second
    /// line, so a strict adjacency rule would split one statement into several.
    /// </summary>
    private const int MaxInteriorGap = 3;

    /// <summary>
    /// A column boundary is a vertical stripe where at most this share of the table rows
    /// have a word. Running a little above zero stops a single wrapped description from
    /// gluing two columns together.
    /// </summary>
    private const double GutterRowTolerance = 0.15;

    /// <summary>
    /// A statement table has at least two columns, and a layout with more than the maximum
    /// is not trusted as a table.
    /// </summary>
    private const int MinColumns = 2;
    private const int MaxColumns = 10;

    // ---------------------------------------------------------------- single page

    /// <summary>
    /// Finds the transaction table on one page. Entirely deterministic given the same words.
    /// </summary>
    public static PdfTableResult ExtractPage(IReadOnlyList<PdfWordBox> words)
        => ExtractPage(words, inherited: null, out _);

    private static PdfTableResult ExtractPage(IReadOnlyList<PdfWordBox> words,
        List<ColumnSpan>? inherited, out List<ColumnSpan>? established)
    {
        established = null;

        if (words is null || words.Count == 0)
            return PdfTableResult.NotFound(
                "This page has no selectable text.", noTextAtAll: true);

        var rows = GroupIntoRows(words);
        if (rows.Count == 0)
            return PdfTableResult.NotFound(
                "This page has no selectable text.", noTextAtAll: true);

        // A continuation page reads with columns carried over from an earlier page, so one dated
        // row is enough there. A first table page still needs MinDataRows.
        var region = FindTableRegion(rows, inherited is null ? MinDataRows : 1);
        if (region is null)
            return PdfTableResult.NotFound(
                "This page has text but no rows that look like transactions (a date and an amount on the same line).");

        var (first, last) = region.Value;
        var tableRows = rows.GetRange(first, last - first + 1);

        // A continuation page repeats the column headers only rarely and often not at all,
        // so the layout is carried over from the page that had one.
        var dataRows = tableRows.Where(LooksLikeDataRow).ToList();
        var columns = inherited ?? FindColumns(dataRows);

        // A page with enough rows of its own shows its own layout, so a different column count
        // is reported rather than cut to the carried-over columns.
        if (inherited is not null && dataRows.Count >= MinDataRows)
        {
            var own = FindColumns(dataRows);
            if (own.Count >= MinColumns && own.Count <= MaxColumns && own.Count != inherited.Count)
                columns = own;
        }

        if (columns.Count < 2)
            return PdfTableResult.NotFound(
                "The transaction rows on this page don't separate into columns — the text may be positioned as one run per line.");

        if (columns.Count > MaxColumns)
            return PdfTableResult.NotFound(
                $"The column detection found {columns.Count} columns, which is more than a statement table should have — not trusting it.");

        // Columns are passed out only when the page produced a table, so a failed page never sets
        // the document layout.
        established = columns;

        // Build the grid up front: continuation merging and header detection both need
        // the rows already cut to the detected columns.
        var grid = new List<string[]>(tableRows.Count);
        var sourceRows = new List<TextRow>(tableRows.Count);
        foreach (var row in tableRows)
        {
            grid.Add(ToCells(row, columns));
            sourceRows.Add(row);
        }

        MergeContinuationRows(grid, sourceRows, columns);

        var header = FindHeaderRow(rows, first, columns, grid);
        var headerSynthesised = header is null;
        // Synthesised names are one-based: "Column 1", "Column 2" and so on.
        header ??= columns.Select((_, i) => "Column " + (i + 1).ToString(CultureInfo.InvariantCulture)).ToArray();

        var notes = new List<string>();
        if (headerSynthesised)
            notes.Add("This table has no header row we could read, so the columns are named by position. The column names don't matter for the import — the values decide the mapping.");

        return new PdfTableResult(
            Found: true,
            Headers: header,
            Rows: grid,
            ColumnCount: columns.Count,
            Notes: notes, Reason: "", NoTextLayer: false);
    }

    // ---------------------------------------------------------------- whole document

    /// <summary>
    /// Reads the transaction table off EVERY page that has one and joins the rows.
    ///
    /// The first page with a table decides the columns for the document; later pages are
    /// read with that layout. A page whose table has a different column count is a
    /// different layout and is left out, because mixing the two would silently put one
    /// table's values under another's columns.
    /// </summary>
    public static PdfTableResult ExtractDocument(IReadOnlyList<IReadOnlyList<PdfWordBox>> pages,
        PdfStatementPeriod? period = null)
    {
        if (pages is null || pages.Count == 0)
            return PdfTableResult.NotFound("This PDF has no pages.");

        PdfTableResult? first = null;
        var notes = new List<string>();
        var tablePages = 0;
        var skippedOtherLayout = 0;
        var pagesWithAnyText = 0;

        List<ColumnSpan>? columns = null;
        for (var p = 0; p < pages.Count; p++)
        {
            var result = ExtractPage(pages[p], columns, out var established);
            // Any page with word boxes counts as having text here, even if every box is blank.
            if (pages[p] is { Count: > 0 })
                pagesWithAnyText++;
            if (!result.Found)
                continue;

            if (first is null)
            {
                first = result;
                columns = established;
                tablePages = 1;
                continue;
            }

            if (result.ColumnCount != first.ColumnCount)
            {
                skippedOtherLayout++;
                continue;
            }

            // A new list is built so the rows of the earlier result are not modified. The row
            // arrays themselves are shared.
            var joined = new List<string[]>(first.Rows);
            joined.AddRange(result.Rows);

            first = first with { Rows = joined };
            tablePages++;
        }

        if (first is null)
        {
            if (pagesWithAnyText > 0)
                return PdfTableResult.NotFound(
                    "We could read this PDF's text, but found no rows shaped like transactions (a date and an amount on the same line).");

            return PdfTableResult.NotFound(
                "This PDF has no selectable text at all — it's almost certainly a scan or a photo of a statement. Reading it needs character recognition, which BrimeMex doesn't do yet.",
                noTextAtAll: true);
        }

        if (tablePages > 1)
            notes.Add($"The table continues across {tablePages.ToString(CultureInfo.InvariantCulture)} pages — the rows were joined into one import.");

        if (skippedOtherLayout > 0)
            notes.Add($"{skippedOtherLayout.ToString(CultureInfo.InvariantCulture)} other page(s) had table-like rows in a different column layout and were left out. If rows are missing, they're probably there.");

        // QualifyYearLessDates rewrites cells in place, so the cells are copied first. RawRows
        // then keeps the dates exactly as printed, while Rows gets the completed ones.
        var raw = first.Rows.Select(row => (string[])row.Clone()).ToList();

        var qualified = period is null ? 0 : QualifyYearLessDates(first.Rows, period);

        // The note reports the closing month and year that decided the completed years.
        if (period is not null && qualified > 0)
            notes.Add(
                $"This statement prints row dates without a year, so the year came from the statement period " +
                $"({period.Month.ToString("00", CultureInfo.InvariantCulture)}/{period.Year.ToString(CultureInfo.InvariantCulture)}) " +
                $"— {qualified.ToString(CultureInfo.InvariantCulture)} date(s) were completed. Rows dated after the closing month belong to the previous year.");

        notes.AddRange(first.Notes);
        return first with { Notes = notes, RawRows = raw, StatementPeriod = period };
    }

    /// <summary>
    /// Gives every cell whose date has no year one, read off the statement's own period.
    ///
    /// A statement prints dates as "12/26" because the period heading names the year. A
    /// statement period can cross a year end, so a row dated in a month after the closing
    /// month belongs to the year before the closing one.
    ///
    /// A date already carrying a year is never touched, and a value that isn't a real day
    /// of a month is left alone rather than guessed. Returns how many cells were completed.
    /// </summary>
    private static int QualifyYearLessDates(IReadOnlyList<string[]> rows, PdfStatementPeriod period)
    {
        var n = 0;
        foreach (var row in rows)
        {
            for (var c = 0; c < row.Length; c++)
            {
                var m = YearLessDate.Match(row[c].Trim());
                if (!m.Success)
                    continue;

                // The regex allows only one or two digits per group, so these parses cannot fail
                // or overflow.
                var month = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                var day = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
                if (month is < 1 or > 12 || day is < 1 or > 31)
                    continue;

                // A statement closing in January 2025 (Month 1) turns "12/26" into 12/26/2024,
                // because 12 > 1, and turns "01/03" into 01/03/2025.
                var year = month > period.Month ? period.Year - 1 : period.Year;

                // A real calendar date or nothing: a shape match alone is not a date.
                if (day > DateTime.DaysInMonth(year, month))
                    continue;

                // Completed dates are always written month first with a four-digit year in
                // invariant culture, for example "12/26/2024".
                row[c] = FormattableString.Invariant($"{month:00}/{day:00}/{year:0000}");
                n++;
            }
        }
        return n;
    }

    // ---------------------------------------------------------------- lines

    private sealed class TextRow
    {
        /// <summary>Left to right once sealed, so a description can be read as the words were printed.</summary>
        public IReadOnlyList<PdfWordBox> Words => _words;
        private readonly List<PdfWordBox> _words = new();
        /// <summary>
        /// MidY is the mean centre of the words added so far, so the band a line accepts moves a
        /// little as words join it.
        /// </summary>
        public double MidY => _words.Count == 0 ? 0 : _midSum / _words.Count;

        public void Add(PdfWordBox w) { _words.Add(w); _midSum += w.MidY; }
        private double _midSum;
        /// <summary>
        /// Sorting happens once, after grouping. Until Seal runs, Words is in insertion order.
        /// </summary>
        public void Seal() => _words.Sort((a, b) => a.Left.CompareTo(b.Left));
    }

    /// <summary>
    /// Joins words into text lines by comparing the CENTRE of each box, not its top — a
    /// short word beside a taller one would otherwise come apart. The band is half the
    /// median glyph height.
    /// </summary>
    private static List<TextRow> GroupIntoRows(IReadOnlyList<PdfWordBox> words)
    {
        // Blank words are dropped before grouping so they cannot open a line or shift a line's
        // centre.
        var sorted = words.Where(w => !string.IsNullOrWhiteSpace(w.Text)).ToList();
        if (sorted.Count == 0)
            return new List<TextRow>();

        var medianHeight = Median(sorted.Select(w => w.Height).Where(h => h > 0).ToList());
        // With no positive heights, 8 points is used, so the tolerance becomes 4 points.
        if (medianHeight <= 0)
            medianHeight = 8;

        var tolerance = medianHeight * 0.5;

        var rows = new List<TextRow>();
        // PDF coordinates grow upward, so descending MidY reads the page top to bottom, and ThenBy
        // keeps words of one line in reading order. Each word is compared only with the most
        // recently opened line.
        foreach (var w in sorted.OrderByDescending(w => w.MidY).ThenBy(w => w.Left))
        {
            var placed = rows.Count > 0 ? rows[^1] : null;
            if (placed is not null && Math.Abs(placed.MidY - w.MidY) <= tolerance)
            {
                placed.Add(w);
            }
            else
            {
                var row = new TextRow();
                row.Add(w);
                rows.Add(row);
            }
        }

        foreach (var row in rows)
            row.Seal();

        return rows;
    }

    /// <summary>
    /// The band of lines with the most table rows, tolerating up to
    /// <see cref="MaxInteriorGap"/> consecutive lines that aren't table rows in the middle
    /// of it. Returns the indices of the first and last table row in the band.
    ///
    /// <paramref name="minDataRows"/> lets a continuation page count as a table with a
    /// single data row.
    /// </summary>
    private static (int First, int Last)? FindTableRegion(List<TextRow> rows, int minDataRows)
    {
        var isTableRow = rows.Select(LooksLikeDataRow).ToArray();

        int bandFirst = -1, bandLast = -1, bandCount = 0;

        var i = 0;
        while (i < rows.Count)
        {
            if (!isTableRow[i])
            {
                i++;
                continue;
            }

            var first = i;
            var last = i;
            var count = 0;
            var gap = 0;

            var j = i;
            for (; j < rows.Count; j++)
            {
                if (isTableRow[j])
                {
                    last = j;
                    count++;
                    gap = 0;
                }
                else if (++gap > MaxInteriorGap)
                {
                    break;
                }
            }

            // Only a strictly larger count replaces the band, so between equal bands the one
            // nearest the top wins.
            if (count > bandCount)
            {
                bandCount = count;
                bandFirst = first;
                bandLast = last;
            }

            // j stops after the band's trailing gap lines, so the next scan starts past this band
            // and bands never overlap. Math.Max guarantees the loop advances.
            i = Math.Max(j, i + 1);
        }

        // With no table rows at all, bandCount stays 0. That is below any minDataRows of 1 or
        // more, so null is returned.
        return bandCount >= minDataRows ? (bandFirst, bandLast) : null;
    }

    /// <summary>A row is a transaction if it has something date-shaped AND money.</summary>
    private static bool LooksLikeDataRow(TextRow row)
    {
        if (!RowHasDate(row))
            return false;

        foreach (var w in row.Words)
            if (LooksLikeMoney(w.Text))
                return true;

        return false;
    }

    /// <summary>
    /// Money as it is printed on a statement: a number with exactly two decimal digits, so
    /// "10" doesn't qualify but "$200.00", "(80.00)" and "1,000.00-" do.
    /// </summary>
    internal static bool LooksLikeMoney(string text) => Money.IsMatch(text.Trim());

    private static bool RowHasDate(TextRow row)
    {
        var w = row.Words;
        for (var j = 0; j < w.Count; j++)
        {
            var t = w[j].Text.Trim();
            // An amount is never read as a date, even where its characters would fit a date
            // pattern.
            if (LooksLikeMoney(t))
                continue;

            if (NumericDate.IsMatch(t))
                return true;

            // "Jun 03" — the month and its day are two boxes, as printed.
            if (MonthWord.IsMatch(t) && j + 1 < w.Count && DayNumber.IsMatch(w[j + 1].Text.Trim()))
                return true;
        }
        return false;
    }

    // ---------------------------------------------------------------- columns

    private readonly record struct ColumnSpan(double From, double To);

    /// <summary>
    /// Finds the columns by building an occupancy profile across the x axis: for each
    /// half-point stripe, count how many table rows have a word crossing it; the stripes
    /// that are (nearly) empty are the gutters.
    ///
    /// A gutter must be at least three-quarters of the median glyph height wide (and no
    /// less than three points), so the narrow gaps between words of a ragged description
    /// don't open extra columns. A gutter touching the left edge is ignored.
    /// </summary>
    private static List<ColumnSpan> FindColumns(List<TextRow> tableRows)
    {
        // The profile is built at half-point resolution, so a very wide spread of words is
        // refused rather than allocated.
        var allWords = tableRows.SelectMany(r => r.Words).ToList();
        if (allWords.Count == 0)
            return new List<ColumnSpan>();

        var xMin = allWords.Min(w => w.Left);
        var xMax = allWords.Max(w => w.Right);

        if (xMax - xMin <= 0)
            return new List<ColumnSpan>();

        var medianHeight = Median(allWords.Select(w => w.Height).Where(h => h > 0).ToList());
        if (medianHeight <= 0)
            medianHeight = 8;

        const double grid = 0.5;
        var minGutterWidth = Math.Max(3, medianHeight * 0.75);

        // A table spanning 400 points gives 801 stripes. The cap of 20000 stripes refuses any
        // spread wider than about 10000 points.
        var stripes = (int)Math.Ceiling((xMax - xMin) / grid) + 1;
        if (stripes <= 0 || stripes > 20000)
            return new List<ColumnSpan>();

        var crossings = new int[stripes];

        foreach (var row in tableRows)
        {
            // Stripes are marked per row first, so a row with several words over one stripe still
            // adds only 1 to that stripe's count.
            var marked = new bool[stripes];

            foreach (var w in row.Words)
            {
                var from = (int)Math.Floor((w.Left - xMin) / grid);
                var to = (int)Math.Ceiling((w.Right - xMin) / grid);
                from = Math.Max(0, from);
                to = Math.Min(stripes - 1, to);

                for (var s = from; s <= to; s++)
                    marked[s] = true;
            }

            for (var s = 0; s < stripes; s++)
                if (marked[s])
                    crossings[s]++;
        }

        // EMPTY-ish, not empty: a stripe occupied in at most 15% of the table's rows still
        // counts as a gutter, rounded down.
        var tolerance = (int)Math.Floor(GutterRowTolerance * tableRows.Count);

        var runs = new List<(double From, double To)>();
        int runStart = -1;
        for (var s = 0; s < stripes; s++)
        {
            var gutter = crossings[s] <= tolerance;
            switch (gutter)
            {
                case true when runStart < 0:
                    runStart = s;
                    break;
                case false when runStart >= 0:
                    // A gutter run is closed only when occupied stripes follow it. A run still
                    // open at the right edge is never taken, so empty space after the last column
                    // is not a gutter.
                    TakeRun(runs, runStart, s - 1, ref xMin, ref minGutterWidth);
                    runStart = -1;
                    break;
            }
        }

        // Each column spans from the end of one gutter to the start of the next. The gutter space
        // itself belongs to no column.
        var borders = new List<ColumnSpan>();
        var cursor = xMin;
        foreach (var (from, to) in runs)
        {
            borders.Add(new ColumnSpan(cursor, from));
            cursor = to;
        }
        borders.Add(new ColumnSpan(cursor, xMax));

        return borders;
    }

    private static void TakeRun(List<(double From, double To)> runs, int from, int to,
        ref double xMin, ref double minGutterWidth)
    {
        // A run starting at stripe 0 is space before the first word, not a gap between columns.
        if (from == 0)
            return; // nothing lies to the left of the page

        // The 0.5 factor must equal the grid step used in FindColumns, or the gutter positions
        // would drift from the profile.
        var begin = xMin + from * 0.5;
        var end = xMin + to * 0.5;
        // Runs narrower than minGutterWidth are dropped. Their space then falls inside a
        // neighbouring column.
        if (end - begin >= minGutterWidth)
            runs.Add((begin, end));
    }

    /// <summary>
    /// Cuts a row's words at the detected column boundaries and joins each column's words
    /// left to right.
    ///
    /// A word belongs to the column it overlaps MOST, not the column that contains its
    /// left edge: an amount anchored at the right of its column starts well short of the
    /// boundary it visually occupies, and a left-edge rule would file it under the
    /// description.
    /// </summary>
    private static string[] ToCells(TextRow row, List<ColumnSpan> columns)
    {
        var buckets = new List<PdfWordBox>[columns.Count];
        for (var c = 0; c < columns.Count; c++)
            buckets[c] = new List<PdfWordBox>();

        foreach (var word in row.Words)
        {
            var best = -1;
            var bestOverlap = double.NegativeInfinity;

            for (var c = 0; c < columns.Count; c++)
            {
                // Overlap is negative when a word lies outside a column, and its size is the
                // distance. A word sitting wholly in a gutter therefore goes to the nearest
                // column. For a word at 300–340 against columns 200–310 and 320–400, the overlaps
                // are 10 and 20, so it goes to the second column.
                var overlap = Math.Min(word.Right, columns[c].To) - Math.Max(word.Left, columns[c].From);
                if (overlap > bestOverlap)
                {
                    bestOverlap = overlap;
                    best = c;
                }
            }

            // Every column exists by this point, so best is always set and no word is lost.
            if (best >= 0)
                buckets[best].Add(word);
        }

        var cells = new string[columns.Count];
        for (var c = 0; c < columns.Count; c++)
            cells[c] = string.Join(" ", buckets[c].OrderBy(w => w.Left).Select(w => w.Text)).Trim();

        return cells;
    }

    // ---------------------------------------------------------------- continuation rows

    /// <summary>
    /// Folds a line without a date back into the transaction above it: a line with no
    /// amount appends its words to the row above, and a line holding only amounts fills
    /// the row above's blank cells. A line mixing amounts and text is left as it is, and an
    /// empty line is dropped.
    ///
    /// The walk runs bottom-up so a folded row disappears without shifting the index still
    /// to be examined.
    /// </summary>
    private static void MergeContinuationRows(List<string[]> grid, List<TextRow> source, List<ColumnSpan> columns)
    {
        // Row 0 has nothing above it and is never folded. Removing row i leaves indices below i
        // unchanged.
        for (var i = grid.Count - 1; i > 0; i--)
        {
            var cells = grid[i];
            // The date test runs on the original words, so the source rows must be removed in step
            // with the grid.
            if (RowHasDate(source[i]))
                continue;

            var filled = Enumerable.Range(0, cells.Length).Where(c => cells[c].Length > 0).ToList();
            if (filled.Count == 0)
            {
                grid.RemoveAt(i);
                source.RemoveAt(i);
                continue;
            }

            var above = grid[i - 1];

            // Amounts only: they may only fill cells that are still blank in the row above.
            var anyMoney = filled.Any(c => LooksLikeMoney(cells[c]));
            var moneyShape = anyMoney && filled.All(c => LooksLikeMoney(cells[c]));

            if (moneyShape)
            {
                var stolen = false;
                foreach (var c in filled)
                {
                    // Cells that already hold a value are left alone. If every amount meets a
                    // filled cell, the line stays as its own row.
                    if (above[c].Length != 0)
                        continue;

                    above[c] = cells[c];
                    stolen = true;
                }

                if (stolen)
                {
                    grid.RemoveAt(i);
                    source.RemoveAt(i);
                }
                continue;
            }

            // Text mixed with an amount is not a wrapped description.
            if (anyMoney)
                continue;

            foreach (var c in filled)
                above[c] = above[c].Length == 0 ? cells[c] : above[c] + " " + cells[c];

            grid.RemoveAt(i);
            source.RemoveAt(i);
        }
    }

    // ---------------------------------------------------------------- header

    /// <summary>
    /// Walks up to three lines above the first table row looking for one that is not part
    /// of the table and looks like column labels — the statement's own words for its
    /// columns.
    /// </summary>
    private static string[]? FindHeaderRow(List<TextRow> rows, int firstTableRow, List<ColumnSpan> columns, IReadOnlyList<string[]> grid)
    {
        // Candidates are the page's lines, not the table rows, and at most the three lines right
        // above the first table row are tried, the nearest first.
        for (var i = firstTableRow - 1; i >= 0 && i >= firstTableRow - 3; i--)
        {
            var candidate = rows[i];
            // A line holding an amount or a date is treated as data, not labels.
            if (candidate.Words.Any(w => LooksLikeMoney(w.Text)) || RowHasDate(candidate))
                continue;

            var header = ToCells(candidate, columns);
            var populated = header.Count(c => c.Length > 0);

            // A header fills at least two columns, and no single cell of it mentions two
            // field names, which reads as running text rather than a column label.
            if (populated >= 2 && !header.Any(NamesTwoFields))
                return header;
        }

        return null;
    }

    /// <summary>
    /// Whether one cell mentions at least two distinct field words ("date", "amount", …).
    /// </summary>
    private static bool NamesTwoFields(string cell)
    {
        if (cell.Length == 0)
            return false;

        var seen = 0;
        foreach (var word in FieldWords)
        {
            // Matching is a case-insensitive substring test, so "Withdrawals" counts as
            // "withdrawal" and "Updated" counts as "date". Each field word counts once.
            if (!cell.Contains(word, StringComparison.OrdinalIgnoreCase))
                continue;

            if (++seen >= 2)
                return true;
        }
        return false;
    }

    // ---------------------------------------------------------------- patterns & small helpers

    /// <summary>
    /// A month and day with no year, such as "12/26". Anchored, so a date shape inside a
    /// longer value is not matched.
    /// </summary>
    private static readonly Regex YearLessDate =
        new(@"^(\d{1,2})[/\-](\d{1,2})$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// This accepts "12/26", "12/26/24", "12-26-2024", "2024-12-26" and "26-Dec-2024". Each
    /// alternative is anchored, so text around a date makes the word fail.
    /// </summary>
    private static readonly Regex NumericDate =
        new(@"^\d{1,2}[/\-]\d{1,2}(?:[/\-](?:\d{2}|\d{4}))?$|^\d{4}-\d{1,2}-\d{1,2}$|^\d{1,2}-[A-Za-z]{3,9}-(?:\d{2}|\d{4})$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex MonthWord =
        new(@"^(?:Jan|Feb|Mar|Apr|May|Jun|Jul|Aug|Sep|Sept|Oct|Nov|Dec)[a-z]*\.?$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex DayNumber =
        new(@"^\d{1,2},?$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// "$1,000.00-", "(80.00)", "-1200.00" — with or without the currency sign, with or
    /// without comma grouping, and with the minus placed however the bank writes it. The
    /// mandatory two-digit decimal is what keeps a row number or a bare count from counting.
    /// </summary>
    private static readonly Regex Money =
        new(@"^\(?-?\$?-?\d{1,3}(?:,\d{3})*\.\d{2}\)?-?$|^\(?-?\$?-?\d+\.\d{2}\)?-?$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly string[] FieldWords =
    {
        "date", "description", "amount", "balance", "payee", "merchant",
        "credit", "debit", "withdrawal", "deposit", "charge", "reference", "memo"
    };

    private static double Median(List<double> values)
    {
        if (values.Count == 0)
            return 0;

        values.Sort();
        var mid = values.Count / 2;
        // The list is sorted in place. Every caller passes a freshly built list.
        return values.Count % 2 == 1 ? values[mid] : (values[mid - 1] + values[mid]) / 2.0;
    }
}

/// <summary>
/// The statement period printed on the PDF: the month it closes and its year.
/// </summary>
public sealed record PdfStatementPeriod(int Month, int Year);
