/*
 * Reads text-layer PDFs with PdfPig and turns them into statement data. ReadWords opens the bytes
 * once per call and yields each page's word boxes; every entry point starts from it and passes its
 * status, message and exception through. GroupLines rebuilds text lines from those boxes, which
 * regex scans search for balance-transfer language, card hints and printed totals.
 * ExtractTransactions suggests column roles and a date order for a table that PdfTableExtractor
 * recovered, then reads the rows under a PdfMoneyExtractionPlan through ReadRows. A read stops at
 * the page or time limit with a status rather than an exception, and a thrown exception becomes
 * ReadError.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using UglyToad.PdfPig;

namespace ZenviVia.Services;

/// <summary>
/// FindBtSnippets chooses TransferFee when the keyword contains "fee", PromotionalRate when it
/// contains "apr" or "rate", and otherwise GeneralLanguage, which becomes ActivityTotal if a money
/// figure follows on the keyword's line.
/// </summary>
public enum BtSnippetCategory
{
    GeneralLanguage,
    PromotionalRate,
    TransferFee,
    ActivityTotal,
}

public enum BtContentCheckStatus
{
    /// <summary>
    /// CheckBtContent returns this for any failed read, including a page limit or timeout, so it
    /// never stands for "no balance-transfer language".
    /// </summary>
    NotChecked,
    Found,
    NotFound,
}

/// <summary>
/// One recovered column of the generic reader: its position, the header the statement printed,
/// the role the reader suggests and the first non-empty cell as a sample.
/// </summary>
public sealed record PdfGenericColumnMetadata(int Index, string Header, string SuggestedRole, string Sample);

/// <summary>
/// Value is always usable (empty when the read did not finish). A resource limit is not an error:
/// the caller tells the person to enter the details by hand.
/// </summary>
public sealed record PdfReadResult<T>(PdfReadStatus Status, T Value, string? UserMessage = null, Exception? Exception = null)
{
    public bool IsSuccess => Status == PdfReadStatus.Success;
    /// <summary>
    /// ReadError is not counted here, so a damaged or password-protected file is a real failure and
    /// not a resource limit.
    /// </summary>
    public bool IsResourceLimited => Status is PdfReadStatus.PageLimitExceeded or PdfReadStatus.TimedOut;
}

/// <summary>
/// Reads text-layer statement PDFs in process with PdfPig: the text, its lines, the word
/// geometry for <see cref="PdfTableExtractor"/>, balance-transfer language and the transaction
/// rows under an explicit <see cref="PdfMoneyExtractionPlan"/>. Scanned PDFs have no words here;
/// they go through the renderer worker and OCR instead.
/// </summary>
public sealed class PdfStatementReader
{
    /// <summary>
    /// The page count is checked before any page is read.
    /// </summary>
    internal const int MaxPages = 100;
    /// <summary>
    /// Elapsed time is checked only between pages, so one slow page can run past this budget before
    /// the read stops.
    /// </summary>
    internal static readonly TimeSpan ReadBudget = TimeSpan.FromSeconds(20);
    private const string LimitMessage =
        "This PDF is unusually large or complex, so we did not auto-read it - you can still enter details by hand.";

    /// <summary>
    /// On failure the word list is empty, so Value is an empty string and the caller still gets the
    /// status and message.
    /// </summary>
    public PdfReadResult<string> TryExtractAllText(byte[] pdf)
    {
        var pages = ReadWords(pdf);
        return new PdfReadResult<string>(pages.Status, string.Join("\n", pages.Value.SelectMany(GroupLines)),
            pages.UserMessage, pages.Exception);
    }

    public PdfReadResult<List<string>> TryExtractLines(byte[] pdf)
    {
        var pages = ReadWords(pdf);
        return new PdfReadResult<List<string>>(pages.Status, pages.Value.SelectMany(GroupLines).ToList(),
            pages.UserMessage, pages.Exception);
    }

    /// <summary>
    /// The statement period found in the text completes year-less row dates; the date order
    /// decides how an all-numeric closing date and those row dates are read.
    /// </summary>
    public PdfReadResult<PdfTableResult> TryExtractTable(byte[] pdf, PdfDateOrder dateOrder)
    {
        var pages = ReadWords(pdf);
        if (!pages.IsSuccess)
            return new PdfReadResult<PdfTableResult>(pages.Status, PdfTableResult.NotFound(pages.UserMessage ?? "The PDF could not be read."),
                pages.UserMessage, pages.Exception);
        var text = string.Join("\n", pages.Value.SelectMany(GroupLines));
        // Only the first labelled closing date counts, and it is read under the caller's date
        // order; a year-less closing date gives no period.
        var closing = FindLabelledDate(text, ClosingDateLabel, dateOrder);
        var period = closing is { } c ? new PdfStatementPeriod(c.Month, c.Year) : null;
        // The extractor completes year-less dates month first; a day-first statement keeps them as
        // printed, and they get their year when read under the plan's date order.
        var table = PdfTableExtractor.ExtractDocument(pages.Value, dateOrder == PdfDateOrder.MonthFirst ? period : null);
        // Attached only when a table was found, so ReadRows can give year-less day-first dates
        // their year; a table that was not found keeps its own reason.
        if (dateOrder != PdfDateOrder.MonthFirst && table.Found) table = table with { StatementPeriod = period };
        return new PdfReadResult<PdfTableResult>(PdfReadStatus.Success, table);
    }

    public BtContentCheckStatus CheckBtContent(byte[] pdf)
    {
        // The text is read again from the bytes here, so this costs a full PdfPig read.
        var text = TryExtractAllText(pdf);
        if (!text.IsSuccess) return BtContentCheckStatus.NotChecked;
        return FindBtSnippets(text.Value).Count > 0 ? BtContentCheckStatus.Found : BtContentCheckStatus.NotFound;
    }

    /// <summary>
    /// Each keyword hit gives one snippet of the surrounding text; a hit inside an earlier
    /// snippet's window is not repeated.
    /// </summary>
    public List<BtSnippet> FindBtSnippets(string text)
    {
        var snippets = new List<BtSnippet>();
        if (string.IsNullOrEmpty(text)) return snippets;
        // The end of the last snippet's window; a later hit that starts before it is skipped.
        // Example: a 16-character hit at 100 gives the window 20..236, so a hit at 200 is dropped
        // and a hit at 236 is kept.
        var coveredUntil = -1;
        foreach (Match m in BtKeyword.Matches(text))
        {
            if (m.Index < coveredUntil) continue;
            // Each window runs 80 characters before the match and 120 after its end, clipped to
            // the text.
            var start = Math.Max(0, m.Index - 80);
            var end = Math.Min(text.Length, m.Index + m.Length + 120);
            coveredUntil = end;
            var keyword = m.Value.ToLowerInvariant();
            // The order of checks matters: "balance transfer fee" contains both words and is filed
            // as a fee.
            var category = keyword.Contains("fee") ? BtSnippetCategory.TransferFee
                : keyword.Contains("apr") || keyword.Contains("rate") ? BtSnippetCategory.PromotionalRate
                : BtSnippetCategory.GeneralLanguage;
            // Only the part from the keyword to the end of its own line is tested, so money on a
            // later line within the window does not count.
            if (category == BtSnippetCategory.GeneralLanguage && MoneyInText.IsMatch(text[m.Index..end].Split('\n')[0]))
                category = BtSnippetCategory.ActivityTotal;
            snippets.Add(new BtSnippet
            {
                PositionInDoc = m.Index,
                Text = Regex.Replace(text[start..end], @"\s+", " ").Trim(),
                MatchedKeyword = m.Value,
                Label = category switch
                {
                    BtSnippetCategory.TransferFee => "Transfer fee",
                    BtSnippetCategory.PromotionalRate => "Promotional rate",
                    BtSnippetCategory.ActivityTotal => "Activity total",
                    _ => "Balance transfer language",
                },
                Category = category,
            });
        }
        return snippets;
    }

    /// <summary>Reads the "Balance Transfers" line of the statement's activity summary.</summary>
    public BtActivitySummary ExtractActivitySummary(string text)
    {
        // The pattern is anchored to a whole line, so the line must hold only the label, an
        // optional sign and one amount; the sign is dropped through Math.Abs.
        var m = BtActivityLine.Match(text ?? "");
        return m.Success && TryParseMoney(m.Groups[1].Value, out var amount)
            ? new BtActivitySummary { Found = true, BalanceTransfersAmount = Math.Abs(amount) }
            : new BtActivitySummary();
    }

    public BtExtractionHint ExtractHints(string text, string? bankHostname)
    {
        text ??= "";
        // Each hint field stays at its default when its pattern has no match; each regex uses only
        // its first match.
        var hint = new BtExtractionHint { DetectedBank = BankFromHostname(bankHostname) };
        if (CardLast4.Match(text) is { Success: true } last4) hint.CardLast4 = last4.Groups[1].Value;
        if (CardName.Match(text) is { Success: true } name) hint.CardName = name.Groups[1].Value.Trim();
        // Read month-first whatever the statement's order, and with no period, so a year-less date
        // gives no statement date.
        hint.StatementDate = FindLabelledDate(text, ClosingDateLabel, PdfDateOrder.MonthFirst);
        // The promotion end date needs a year too, since no period is passed.
        if (PromoEnd.Match(text) is { Success: true } promoEnd && TryParseTextDate(promoEnd.Groups[1].Value, PdfDateOrder.MonthFirst, null, out var end))
            hint.PromoEndDate = end;
        if (PromoApr.Match(text) is { Success: true } promoApr) hint.PromoApr = Percent(promoApr.Groups[1].Value);
        if (PostPromoApr.Match(text) is { Success: true } postApr) hint.PostPromoApr = Percent(postApr.Groups[1].Value);
        if (BtFee.Match(text) is { Success: true } fee) hint.BtFeePercent = Percent(fee.Groups[1].Value);
        // Unlike the printed totals, the balance keeps its sign: a minus or surrounding
        // parentheses make it negative.
        if (NewBalance.Match(text) is { Success: true } balance && TryParseMoney(balance.Groups[1].Value, out var due))
            hint.CurrentBalance = due;
        return hint;
    }

    /// <summary>
    /// The generic reader: the recovered table's columns get suggested roles. Without a plan the
    /// rows are a preview under the suggestion and stay non-executable (a money contract must be
    /// chosen); with a plan the rows are read exactly under its contract, date order and mapping.
    /// Printed purchase and payment totals are read from the statement lines for reconciliation.
    /// </summary>
    public StatementTransactionResult ExtractTransactions(string text, string? bankHostname, List<string> lines,
        PdfTableResult? table, PdfMoneyExtractionPlan? plan)
    {
        var result = new StatementTransactionResult { Bank = BankFromHostname(bankHostname) ?? "" };
        // Grouped lines are preferred; raw text split on newlines is used only when no lines are
        // given.
        var source = lines is { Count: > 0 } ? lines : (text ?? "").Split('\n').ToList();
        // Both totals are taken from the first matching line whose amount parses, as absolute
        // values, or null when no line matches.
        result.StatementPurchasesTotal = FindTotal(source, PurchasesTotal);
        result.StatementPaymentsCreditsTotal = FindTotal(source, PaymentsTotal);
        if (table is null || !table.Found)
        {
            // A missing total is null and does not equal zero, so zero activity needs both totals
            // printed as zero.
            result.ZeroActivity = result.StatementPurchasesTotal == 0m && result.StatementPaymentsCreditsTotal == 0m;
            result.Warnings.Add(table?.Reason ?? "No transaction table was recovered from this statement.");
            return result;
        }

        result.UsedGenericReader = true;
        result.Warnings.AddRange(table.Notes);
        var suggested = SuggestRoles(table);
        result.SuggestedGenericMapping = suggested;
        // One entry per recovered column; the sample is the first non-empty trimmed cell down the
        // column, and a column past the header array gets an empty header.
        result.GenericColumns = Enumerable.Range(0, table.ColumnCount)
            .Select(i => new PdfGenericColumnMetadata(i, i < table.Headers.Length ? table.Headers[i] : "", suggested[i],
                table.Rows.Select(r => i < r.Length ? r[i].Trim() : "").FirstOrDefault(c => c.Length > 0) ?? ""))
            .ToList();
        result.GenericColumnSummary = string.Join(" | ", result.GenericColumns.Select(c =>
            (c.Header.Length > 0 ? c.Header : $"Column {c.Index + 1}") + " → " + c.SuggestedRole));
        (result.SuggestedDateOrder, result.SuggestedDateOrderReason) = SuggestDateOrder(table, suggested);

        if (plan is null)
        {
            // With no plan the rows are only a preview, so both flags stay set whether or not any
            // rows are read.
            result.RequiresExplicitMoneyContract = true;
            result.SignConventionUnverified = true;
            // A preview reads split columns when any column was suggested as Outflow, and signed
            // amounts otherwise; the date order falls back to month-first when none could be
            // inferred.
            var contract = suggested.Contains(PdfMoneyExtractionPlan.Outflow) ? PdfMoneyContract.SplitOutflowInflow : PdfMoneyContract.SignedAsPrinted;
            // If the plan refuses the suggested mapping, no rows are read and Supported ends
            // false.
            if (PdfMoneyExtractionPlan.TryCreate(contract, result.SuggestedDateOrder ?? PdfDateOrder.MonthFirst, suggested, out var preview, out _))
                ReadRows(table, preview!, result);
            result.Supported = result.Transactions.Count > 0;
            return result;
        }

        // The mapping works by column position, so a plan built for a different column count
        // cannot be applied; the Applied fields then stay unset.
        if (plan.Mapping.Count != table.ColumnCount)
        {
            result.Warnings.Add("That mapping no longer matches the columns recovered from this statement.");
            return result;
        }
        ReadRows(table, plan, result);
        result.AppliedMoneyContract = plan.Contract;
        result.AppliedDateOrder = plan.DateOrder;
        result.AppliedGenericMapping = plan.Mapping.ToArray();
        result.Supported = result.Transactions.Count > 0;
        return result;
    }

    // ---------------------------------------------------------------- rows

    private static void ReadRows(PdfTableResult table, PdfMoneyExtractionPlan plan, StatementTransactionResult result)
    {
        var map = plan.Mapping;
        var skipped = 0;
        foreach (var row in table.Rows)
        {
            // Joins, in column order, the trimmed non-empty cells whose column has the given role;
            // columns past the mapping or the row are ignored.
            string Cells(string role) => string.Join(" ", Enumerable.Range(0, Math.Min(map.Count, row.Length))
                .Where(i => map[i] == role).Select(i => row[i].Trim()).Where(c => c.Length > 0));
            var description = Cells(PdfMoneyExtractionPlan.Description);
            var dateText = Cells(PdfMoneyExtractionPlan.Date);
            decimal amount;
            string raw;
            bool hasAmount;
            if (plan.Contract == PdfMoneyContract.SplitOutflowInflow)
            {
                var outflow = Cells(PdfMoneyExtractionPlan.Outflow);
                var inflow = Cells(PdfMoneyExtractionPlan.Inflow);
                var hasOut = TryParseMoney(outflow, out var o);
                var hasIn = TryParseMoney(inflow, out var n);
                // A row with money on both sides is ambiguous and is not guessed.
                hasAmount = hasOut ^ hasIn;
                // The printed sign is not trusted under this contract: an outflow is always
                // negative and an inflow always positive.
                amount = hasOut ? -Math.Abs(o) : Math.Abs(n);
                raw = hasOut ? outflow : inflow;
            }
            else
            {
                raw = Cells(PdfMoneyExtractionPlan.Amount);
                hasAmount = TryParseMoney(raw, out amount);
                // Under the reversed contract every parsed amount is negated, so a printed 40.00
                // charge becomes -40.00.
                if (plan.Contract == PdfMoneyContract.ReverseSigned) amount = -amount;
            }
            if (!TryParseTextDate(dateText, plan.DateOrder, table.StatementPeriod, out var date))
            {
                // A dateless, moneyless line under a row is that row's description wrapping on.
                if (!hasAmount && description.Length > 0 && result.Transactions.Count > 0)
                    result.Transactions[^1].Description += " " + description;
                else
                    skipped++;
                continue;
            }
            // A dated row with no usable amount, including a split row with money on both sides,
            // is left out and counted.
            if (!hasAmount)
            {
                skipped++;
                continue;
            }
            result.Transactions.Add(new StatementTransaction { Date = date, Description = description, Amount = amount, RawAmountText = raw });
        }
        // One warning gives the count of left-out rows.
        if (skipped > 0)
            result.Warnings.Add($"{skipped.ToString(CultureInfo.InvariantCulture)} table row(s) had no readable date or amount under this mapping and were left out.");
    }

    private static string[] SuggestRoles(PdfTableResult table)
    {
        var roles = new string[table.ColumnCount];
        for (var i = 0; i < roles.Length; i++)
        {
            // The first matching rule wins, so a "Payment Date" header is a date column, not an
            // inflow.
            var header = (i < table.Headers.Length ? table.Headers[i] : "").ToLowerInvariant();
            roles[i] = header switch
            {
                _ when header.Contains("date") => roles.Contains(PdfMoneyExtractionPlan.Date) ? PdfMoneyExtractionPlan.Ignore : PdfMoneyExtractionPlan.Date,
                _ when header.Contains("balance") => PdfMoneyExtractionPlan.Ignore,
                _ when Regex.IsMatch(header, "debit|withdrawal|charge|purchase") => PdfMoneyExtractionPlan.Outflow,
                _ when Regex.IsMatch(header, "credit|deposit|payment") => PdfMoneyExtractionPlan.Inflow,
                _ when header.Contains("amount") => PdfMoneyExtractionPlan.Amount,
                _ when table.Rows.Count > 0 && table.Rows.Count(r => i < r.Length && PdfTableExtractor.LooksLikeMoney(r[i])) * 2 > table.Rows.Count
                    => roles.Contains(PdfMoneyExtractionPlan.Amount) ? PdfMoneyExtractionPlan.Ignore : PdfMoneyExtractionPlan.Amount,
                _ when table.Rows.Count > 0 && table.Rows.Count(r => i < r.Length && NumericDate.IsMatch(r[i].Trim())) * 2 > table.Rows.Count
                    => roles.Contains(PdfMoneyExtractionPlan.Date) ? PdfMoneyExtractionPlan.Ignore : PdfMoneyExtractionPlan.Date,
                _ => PdfMoneyExtractionPlan.Description,
            };
        }
        return roles;
    }

    private static (PdfDateOrder?, string) SuggestDateOrder(PdfTableResult table, string[] roles)
    {
        // Only the first Date column is examined; with none, the loop stops at once and no order
        // is suggested.
        var column = Array.IndexOf(roles, PdfMoneyExtractionPlan.Date);
        bool monthFirst = false, dayFirst = false;
        // Raw rows are used when the table keeps them, otherwise the rows the extractor returned.
        foreach (var row in table.RawRows ?? table.Rows)
        {
            // A row too short to hold the date column ends the scan, and rows after it are not
            // examined.
            if (column < 0 || column >= row.Length) break;
            var m = NumericDate.Match(row[column].Trim());
            if (!m.Success) continue;
            var first = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            var second = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
            // A first number above 12 can only be a day, so "25/03" is evidence for day-first; a
            // second number above 12 is evidence for month-first.
            dayFirst |= first > 12;
            monthFirst |= second > 12;
        }
        // Dates such as "03/04" fit both orders and prove nothing; no order is suggested unless
        // the evidence points only one way.
        return (monthFirst, dayFirst) switch
        {
            (true, false) => (PdfDateOrder.MonthFirst, "A date's second number is above 12, so dates are month-first."),
            (false, true) => (PdfDateOrder.DayFirst, "A date's first number is above 12, so dates are day-first."),
            (true, true) => (null, "The dates disagree about their order; check the statement and choose one."),
            _ => (null, "Every date fits both orders; choose the one the statement uses."),
        };
    }

    // ---------------------------------------------------------------- PdfPig

    private static PdfReadResult<List<IReadOnlyList<PdfWordBox>>> ReadWords(byte[] pdf)
    {
        var pages = new List<IReadOnlyList<PdfWordBox>>();
        try
        {
            var clock = Stopwatch.StartNew();
            // Any exception from opening or reading, such as a damaged or encrypted file, ends in
            // the catch below.
            using var document = PdfDocument.Open(pdf);
            if (document.NumberOfPages > MaxPages)
                return new(PdfReadStatus.PageLimitExceeded, pages, LimitMessage);
            foreach (var page in document.GetPages())
            {
                // A timeout discards the pages already read and returns an empty list.
                if (clock.Elapsed > ReadBudget)
                    return new(PdfReadStatus.TimedOut, [], LimitMessage);
                // Each word keeps only its text and bounding box edges, which PdfTableExtractor
                // and GroupLines work from.
                pages.Add(page.GetWords()
                    .Select(w => new PdfWordBox(w.Text, w.BoundingBox.Left, w.BoundingBox.Right, w.BoundingBox.Bottom, w.BoundingBox.Top))
                    .ToList());
            }
            return new(PdfReadStatus.Success, pages);
        }
        catch (Exception exception)
        {
            return new(PdfReadStatus.ReadError, [], "This PDF could not be read. It may be damaged or password-protected.", exception);
        }
    }

    /// <summary>Top to bottom, one line per band of half the median word height, words left to right.</summary>
    private static IEnumerable<string> GroupLines(IReadOnlyList<PdfWordBox> words)
    {
        // Tolerance is half the median positive word height, or 4 when no word has a height.
        // Example: heights 10, 10, 12 give a median of 10 and a tolerance of 5.
        var heights = words.Select(w => w.Height).Where(h => h > 0).OrderBy(h => h).ToList();
        var tolerance = (heights.Count > 0 ? heights[heights.Count / 2] : 8) * 0.5;
        var lines = new List<List<PdfWordBox>>();
        // PDF coordinates grow upward, so the highest MidY comes first and the page is read top to
        // bottom.
        foreach (var word in words.Where(w => !string.IsNullOrWhiteSpace(w.Text)).OrderByDescending(w => w.MidY).ThenBy(w => w.Left))
        {
            // A word joins the current line when its middle is within tolerance of the line's
            // average middle, which follows the words already added.
            if (lines.Count > 0 && Math.Abs(lines[^1].Average(w => w.MidY) - word.MidY) <= tolerance)
                lines[^1].Add(word);
            else
                lines.Add([word]);
        }
        // Words are re-sorted left to right inside each line before joining.
        return lines.Select(line => string.Join(" ", line.OrderBy(w => w.Left).Select(w => w.Text)));
    }

    // ---------------------------------------------------------------- values

    private static bool TryParseMoney(string text, out decimal amount)
    {
        amount = 0;
        var t = (text ?? "").Trim();
        // The extractor's money shape check gates parsing; anything it rejects leaves amount at 0
        // and returns false.
        if (!PdfTableExtractor.LooksLikeMoney(t)) return false;
        // A minus anywhere or parentheses round the whole value make it negative. Example:
        // "($1,234.50)" becomes -1234.50.
        var negative = t.Contains('-') || (t.StartsWith('(') && t.EndsWith(')'));
        // Dollar signs, minus signs and commas are removed, so only digits and a decimal point
        // remain for the invariant parse.
        var digits = t.Trim('(', ')', '-', '$').Replace("$", "").Replace("-", "").Replace(",", "");
        if (!decimal.TryParse(digits, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out amount)) return false;
        if (negative) amount = -amount;
        return true;
    }

    private static decimal? Percent(string text)
        => decimal.TryParse(text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var p) ? p : null;

    private static decimal? FindTotal(IEnumerable<string> lines, Regex pattern)
    {
        foreach (var line in lines)
            if (pattern.Match(line) is { Success: true } m && TryParseMoney(m.Groups[1].Value, out var total))
                return Math.Abs(total);
        return null;
    }

    private static DateTime? FindLabelledDate(string text, Regex label, PdfDateOrder order)
    {
        var m = label.Match(text);
        // No period is passed, so a label followed by a year-less date finds nothing.
        return m.Success && TryParseTextDate(m.Groups[1].Value, order, null, out var date) ? date : null;
    }

    /// <summary>
    /// Numeric dates follow the date order; a date without a year takes it from the statement
    /// period (a month after the closing month belongs to the year before). Month-name dates
    /// are read in the invariant culture.
    /// </summary>
    private static bool TryParseTextDate(string text, PdfDateOrder order, PdfStatementPeriod? period, out DateTime date)
    {
        date = default;
        var t = Regex.Replace((text ?? "").Trim(), @"\s+", " ");
        if (t.Length == 0) return false;
        // ISO dates are tried first and are not affected by the date order.
        if (DateTime.TryParseExact(t, "yyyy-M-d", CultureInfo.InvariantCulture, DateTimeStyles.None, out date)) return true;
        var m = NumericDate.Match(t);
        if (m.Success)
        {
            var a = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            var b = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
            // The order decides only which of the first two numbers is the month.
            var (month, day) = order == PdfDateOrder.DayFirst ? (b, a) : (a, b);
            int year;
            if (m.Groups[3].Success)
            {
                year = int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture);
                // A two-digit year goes through the invariant calendar's two-digit-year window.
                if (year < 100) year = CultureInfo.InvariantCulture.Calendar.ToFourDigitYear(year);
            }
            else if (period is not null) year = month > period.Month ? period.Year - 1 : period.Year;
            else return false;
            // Checked before building the date, so "2/30" returns false instead of throwing.
            if (month is < 1 or > 12 || day < 1 || day > DateTime.DaysInMonth(year, month)) return false;
            date = new DateTime(year, month, day);
            return true;
        }
        // Dots are dropped and "Sept" shortened, so "Sept. 5, 2024" matches "MMM d, yyyy".
        var cleaned = t.Replace(".", "").Replace("Sept", "Sep");
        if (DateTime.TryParseExact(cleaned, WordDateFormats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out date))
            return true;
        // Year-less month-name dates are accepted only with a period and get their year by the
        // same rule as numeric ones.
        if (period is not null && DateTime.TryParseExact(cleaned, ["MMM d", "MMMM d", "d MMM"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var noYear))
        {
            var year = noYear.Month > period.Month ? period.Year - 1 : period.Year;
            // A parsed 29 February that falls in a non-leap year is rejected.
            if (noYear.Day > DateTime.DaysInMonth(year, noYear.Month)) return false;
            date = new DateTime(year, noYear.Month, noYear.Day);
            return true;
        }
        return false;
    }

    private static string? BankFromHostname(string? hostname)
    {
        if (string.IsNullOrWhiteSpace(hostname)) return null;
        var labels = hostname.Trim().TrimEnd('.').ToLowerInvariant().Split('.');
        var name = labels.Length >= 2 ? labels[^2] : labels[0];
        return name.Length == 0 ? null : char.ToUpperInvariant(name[0]) + name[1..];
    }

    private static readonly string[] WordDateFormats =
        ["MMM d, yyyy", "MMMM d, yyyy", "MMM d yyyy", "MMMM d yyyy", "d MMM yyyy", "d MMMM yyyy", "d-MMM-yyyy", "d-MMM-yy"];

    /// <summary>
    /// Slash dates, ISO dates and month-name dates with a year; when spliced into a label pattern
    /// it is that pattern's capture group 1.
    /// </summary>
    private const string DatePattern =
        @"(\d{1,2}/\d{1,2}/\d{2,4}|\d{4}-\d{1,2}-\d{1,2}|[A-Z][a-z]{2,8}\.? \d{1,2},? \d{4})";

    /// <summary>
    /// Anchored to the whole value: two numbers separated by "/" or "-", then an optional two- or
    /// four-digit year in group 3.
    /// </summary>
    private static readonly Regex NumericDate =
        new(@"^(\d{1,2})[/\-](\d{1,2})(?:[/\-](\d{4}|\d{2}))?$", RegexOptions.CultureInvariant);
    /// <summary>
    /// For a range such as "Statement Period: 01/05/2024 - 02/04/2024", the lazy run up to the dash
    /// skips the start, so the end date is captured.
    /// </summary>
    private static readonly Regex ClosingDateLabel =
        new(@"(?:statement (?:closing )?date|closing date(?:\s*:?\s*\S+\s*-)?|statement period[^\n]*?-|billing period[^\n]*?-|period ending)\s*:?\s*" + DatePattern,
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex BtKeyword =
        new(@"balance transfers?(?: fee)?|promotional (?:apr|rate)|introductory (?:apr|rate)|intro apr|transfer fee",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Requires exactly two decimals, so "1,234.56" counts and "1234" does not.
    /// </summary>
    private static readonly Regex MoneyInText = new(@"\$?\d[\d,]*\.\d{2}", RegexOptions.CultureInvariant);
    private static readonly Regex BtActivityLine =
        new(@"^[ \t]*balance transfers?[ \t]*[+\-]?[ \t]*(\(?\$?[\d,]+\.\d{2}\)?)[ \t]*$",
            RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.CultureInvariant);
    /// <summary>
    /// Four digits after an "ending in" phrase or after a masked account number.
    /// </summary>
    private static readonly Regex CardLast4 =
        new(@"(?:ending in|account ending|card ending|account number:?\s*[xX\*\-\s]+)\s*(\d{4})\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Case-sensitive and anchored: a whole line that starts with a capital and ends with a card
    /// network name or "Card".
    /// </summary>
    private static readonly Regex CardName =
        new(@"^[ \t]*([A-Z][\w&' ]{1,40}?(?:Visa|Mastercard|MasterCard|American Express|Discover|Card))[ \t]*$",
            RegexOptions.Multiline | RegexOptions.CultureInvariant);
    /// <summary>
    /// The end phrase must come within 80 characters of the promotion word on the same line.
    /// </summary>
    private static readonly Regex PromoEnd =
        new(@"(?:promotional|introductory|intro)[^\n]{0,80}?(?:ends?|expires?|until|through)\s+(?:on\s+)?" + DatePattern,
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex PromoApr =
        new(@"(?:promotional|introductory|intro) (?:apr|rate)(?: of)?\s*:?\s*(\d{1,2}(?:\.\d{1,3})?)\s*%",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// No newline or percent sign may come between the phrase and the rate, so the first percentage
    /// after it is taken.
    /// </summary>
    private static readonly Regex PostPromoApr =
        new(@"(?:after (?:that|the promotional period|the promotion)|thereafter|standard (?:purchase )?apr)[^\n%]{0,80}?(\d{1,2}(?:\.\d{1,3})?)\s*%",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// The fee percentage must come within 60 characters of "transfer fee" on the same line.
    /// </summary>
    private static readonly Regex BtFee =
        new(@"(?:balance )?transfer fee[^\n%]{0,60}?(\d{1,2}(?:\.\d{1,2})?)\s*%",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Not anchored, so the first "new balance" anywhere in the text is used.
    /// </summary>
    private static readonly Regex NewBalance =
        new(@"new balance\s*:?\s*(\(?-?\$?[\d,]+\.\d{2}\)?)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches only a line holding just the label and one amount, which keeps purchase rows that
    /// mention the word from counting.
    /// </summary>
    private static readonly Regex PurchasesTotal =
        new(@"^\s*purchases\s*[+\-]?\s*(\(?-?\$?[\d,]+\.\d{2}\)?)\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex PaymentsTotal =
        new(@"^\s*payments?,? (?:and|&) (?:other )?credits\s*[+\-]?\s*(\(?-?\$?[\d,]+\.\d{2}\)?)\s*$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
}
