using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace ZenviVia.Services;

/// <summary>
/// Reads a CSV's header row plus a sample of its cell values and says what each column most plausibly IS,
/// so the client's import wizard can pre-fill its column mapping instead of starting every upload from
/// scratch. Every guess lands in the mapping as a plain, changeable dropdown choice on the next step, and
/// the preview still does the real work — this is a head start, never the last word.
/// </summary>
public static class CsvImportDiagnoser
{
    /// <summary>
    /// Shown when a file is a QuickBooks Online Transaction List that was exported without its Debit and
    /// Credit columns.
    /// </summary>
    public const string QuickBooksOnlineReexportNote =
        "This looks like a QuickBooks Online Transaction List without its Debit and Credit columns, the ones that show which way each row moved money. " +
        "Its Amount column doesn't say that for every row: a card charge reads as a positive number. " +
        "In QuickBooks, choose Customize on the report, add the Debit, Credit and Account type columns, and export it as CSV again. " +
        "BrimeMex reads that version, adds the bank and card transactions, and lists anything it leaves out on the review screen.";

    /// <summary>
    /// The placeholder every unplaced column ends up with. Build also falls back to it for any
    /// column whose field is still null.
    /// </summary>
    private const string Ignore = "(ignore)";
    /// <summary>
    /// Only the first 400 non-blank rows are sampled, so the cost stays flat on large files. Every
    /// sampling loop here uses this same cap.
    /// </summary>
    private const int SampleRowCap = 400;

    // Dates that carry no year at all (e.g. "04/19"). Such a column can't be imported — there's no way to know
    // which year a bare month/day belongs to. A column needs at least this many values before it is refused.
    private const int YearLessMinSample = 4;

    /// <summary>
    /// The exact same instance is later removed by value from the notes list, so this text has to
    /// stay identical wherever it is added.
    /// </summary>
    private const string AllPositiveNote =
        "Every amount in this file is positive. Some card exports show purchases as positive — if the preview's in/out signs look flipped, change the amount column to \"Amount (outflow)\" and preview again.";

    /// <summary>Tokens that show up as a column's ENTIRE content when the amounts come in one signed column.</summary>
    private static readonly string[] DirectionTokens =
    [
        "debit", "credit", "dr", "cr", "d", "c",
        "withdrawal", "deposit", "sale", "payment", "purchase", "refund", "check", "ach", "atm",
        "transfer", "fee", "interest"
    ];

    /// <summary>
    /// A header that contains any of these words describes how someone paid, not which way the
    /// money moved. Such a column is never taken as the direction column by name.
    /// </summary>
    private static readonly string[] PaymentAttributeHeaderWords = ["card", "funding", "tender", "method", "payment", "account"];

    /// <summary>
    /// The French counterparts of the words above. They are matched against the header after its
    /// accents are folded.
    /// </summary>
    private static readonly string[] FrenchPaymentAttributeHeaderWords = ["carte", "financement", "paiement", "reglement", "compte", "moyen"];

    /// <summary>
    /// Card-network words that count only as whole words, or glued to "type". Inside longer words
    /// they would match too broadly.
    /// </summary>
    private static readonly string[] PaymentAttributeWholeWords = ["visa", "interac", "mastercard", "cb"];

    /// <summary>
    /// Each entry is the exact word sequence of a header, after currency words are dropped. "Amt
    /// (USD)" becomes ["amt"] and so matches.
    /// </summary>
    private static readonly string[][] SingleAmountNames =
    [
        ["amount"], ["amt"], ["transaction", "amount"], ["trans", "amount"], ["txn", "amount"]
    ];

    /// <summary>
    /// These words are removed before NamesASingleAmount compares the header, so "Amount USD" still
    /// reads as plain "Amount".
    /// </summary>
    private static readonly string[] CurrencyWords = ["usd", "cad", "eur", "gbp", "aud"];

    /// <summary>
    /// These are compared against the last word of the raw header, ignoring case. See
    /// NameEndsInAnIdentifierWord.
    /// </summary>
    private static readonly string[] IdentifierHeadWords =
        ["code", "codes", "id", "ids", "ref", "refs", "reference", "number", "num", "no", "nbr", "key", "seq", "sequence"];

    /// <summary>
    /// A QuickBooks Online Transaction List: its tell-tale columns are all there, but the Debit/Credit pair is not.
    /// </summary>
    internal static bool IsQuickBooksOnlineListWithoutDebitCredit(string[] headers)
    {
        // A null header counts as an empty name, so a null entry never throws here. Names are
        // matched ignoring case.
        var names = new HashSet<string>(headers.Select(h => h?.Trim() ?? ""), StringComparer.OrdinalIgnoreCase);
        // All four marker columns must be present. The file matches if either Debit or Credit is
        // missing, not only when both are.
        return names.Contains("Transaction type")
            && names.Contains("Posting (Y/N)")
            && names.Contains("Account name")
            && names.Contains("Split")
            && (!names.Contains("Debit") || !names.Contains("Credit"));
    }

    /// <summary>
    /// Entry point. It returns one diagnosis per header, in header order, plus notes. A target hint
    /// overrides the target detection, and signAnswer goes straight to the sign-convention check.
    /// </summary>
    public static CsvDiagnosis Diagnose(
        string[] headers,
        IReadOnlyList<string[]> rows,
        string? targetHint = null,
        bool destinationIsCard = false,
        ImportSignAnswer? signAnswer = null,
        bool headerRowSynthesized = false)
    {
        // Null inputs are treated as empty ones, so every step below can index the arrays without
        // a null check.
        headers ??= [];
        rows ??= [];
        // With no headers there are no columns to describe. The result is an empty diagnosis with
        // defaults: auto date format, "transactions" target, "grants" kind.
        if (headers.Length == 0)
        {
            // The arguments are, in order: columns, date format, date note, target, target note,
            // notes, headerless flag, equity kind.
            return new CsvDiagnosis([], "auto", null, "transactions", null, new List<string>(), false, "grants");
        }

        // The stats are gathered once and shared by every step below. The sample-row count
        // returned alongside them is not used here.
        var (stats, _) = CollectStats(headers.Length, rows);
        // A header row is treated as data either when the caller built placeholder names or when
        // the first line itself reads like values.
        var headerless = headerRowSynthesized || LooksLikeDataRow(headers);
        var notes = new List<string>();
        if (headerRowSynthesized)
        {
            // A synthesized header row means the first line was kept as data. That is why this
            // note differs from the next one, which warns that the first line is lost.
            notes.Add(
                "This file doesn't have a header row — its first line is already a transaction, so it imports with the rest. " +
                "The columns are named Column 1, Column 2 and so on, and we mapped them from their contents.");
        }
        else if (headerless)
        {
            notes.Add(
                "This file doesn't seem to have a header row — the first line looks like data (a date or an amount where a column name should be). " +
                "We mapped the columns from their contents instead. " +
                "Heads up: the first line itself won't import; if that row matters, add a header line in a text editor and re-upload.");
        }

        // This note is added whatever the target turns out to be.
        if (IsQuickBooksOnlineListWithoutDebitCredit(headers))
        {
            notes.Add(QuickBooksOnlineReexportNote);
        }

        // When nobody asked for a target, the headers pick one: a mileage log, an equity-award list,
        // holdings, or balance snapshots; anything else stays transactions.
        string? autoTargetNote = null;
        // DetectTarget always fills autoTargetNote. It is only read when no hint was given,
        // because a hint skips the call.
        var target = targetHint ?? DetectTarget(headers, stats, headerless, out autoTargetNote);
        // A target note is shown only for a target that was picked automatically and is not the
        // default. A caller's hint or plain transactions produce no note.
        var targetNote = targetHint is null && target != "transactions" ? autoTargetNote : null;
        // This runs before any per-target step, so a refused year-less date column stays refused
        // whichever target is chosen.
        var seed = SeedYearLessDateRefusals(headers, stats, headerless, notes);
        // "balances" goes through the transaction path with the balances flag set, because it
        // reuses the same date and number logic.
        var columns = target switch
        {
            "mileage" => DiagnoseMileage(headers, stats, headerless, seed),
            "equity" => DiagnoseEquity(headers, stats, headerless, seed),
            "holdings" => DiagnoseHoldings(headers, stats, headerless, seed),
            _ => DiagnoseTransactions(headers, stats, headerless, target == "balances", notes, seed, rows)
        };
        // The sign-convention check only applies to transaction files, not to mileage, equity,
        // holdings or balance targets.
        if (target == "transactions")
        {
            var sign = ImportSignConvention.Ask(
                headers,
                rows,
                null,
                columns.Select(c => c.SuggestedField).ToArray(),
                destinationIsCard,
                signAnswer);
            // When the sign question is still open for a signed amount, its confidence is capped
            // at Medium and its reason explains the ambiguity.
            if (sign?.CurrentField == "Amount (signed)")
            {
                // sign.AmountColumn is used as an index into columns, which has one entry per
                // header.
                var signed = columns[sign.AmountColumn];
                columns[sign.AmountColumn] = signed with
                {
                    Confidence = signed.Confidence == DiagnosisConfidence.High
                        ? DiagnosisConfidence.Medium
                        : signed.Confidence,
                    Reason = "Reads as a signed amount (positive is money in, negative is money out), but this file doesn’t say which way it writes a purchase. " +
                             "If purchases are positive numbers, map this column to “Amount (outflow)” instead."
                };
                // The reason set above already covers all-positive amounts, so the general
                // all-positive note would only repeat it.
                notes.Remove(AllPositiveNote);
            }
        }

        // The first column mapped to any date field drives the format detection. If there is none,
        // the index is -1 and the result is "auto" with no note.
        var (dateFormat, dateNote) = DetectDateFormat(Array.FindIndex(columns, c => c.SuggestedField is "Date" or "Grant date" or "Vest date"), rows);
        if (dateNote is not null)
        {
            notes.Add(dateNote);
        }

        // The kind is "vests" when any header mentions vesting. Otherwise, including for every
        // non-equity target, it is "grants".
        var equityKind = target == "equity" && headers.Any(h => Norm(h).Contains("vest", StringComparison.Ordinal)) ? "vests" : "grants";

        return new CsvDiagnosis(columns, dateFormat, dateNote, target, targetNote, notes, headerless, equityKind);
    }

    /// <summary>
    /// A date column with no year in it can't be imported — there is no way to know which year a bare
    /// month/day belongs to, so importing it would silently date every row to the year the import runs in.
    /// A column whose header names a date and whose values are mostly month/day with no year is refused
    /// with a note saying how to bring it in properly.
    /// </summary>
    private static ColumnSeed SeedYearLessDateRefusals(string[] headers, ColStats[] stats, bool headerless, List<string> notes)
    {
        // One seed slot per header. A slot left null stays open for the later, target-specific
        // rules.
        var width = headers.Length;
        var seed = new ColumnSeed(width);
        for (var i = 0; i < width; i++)
        {
            var s = stats[i];
            // Fewer than 4 filled values are too few to refuse a column on.
            if (s.NonEmpty < YearLessMinSample)
            {
                continue;
            }

            // At least 80% of the filled values must be month/day with no year. For example, 4 of
            // 5 passes and 3 of 5 does not.
            if (s.SlashNoYearRate < 0.8)
            {
                continue;
            }

            // A headerless file gives an empty name, which HeaderNamesADate rejects. So a
            // headerless file never has a column refused by this rule.
            var header = headerless ? "" : Norm(headers[i]);
            if (!HeaderNamesADate(header))
            {
                continue;
            }

            // Refused at High confidence. Every diagnose step's Refuse either skips seeded slots
            // or is guarded against them, so this placement survives.
            seed.Fields[i] = Ignore;
            seed.Conf[i] = DiagnosisConfidence.High;
            seed.Why[i] = "These look like dates with no year (04/19), and nothing in the file says which year — " +
                          "importing them would silently date every row to this year. Left out. " +
                          "A PDF statement carries its own period, so importing the PDF fills the year in; " +
                          "for a CSV, add the year to this column first.";
            // Besides the per-column reason, one file-level note is added for each refused column.
            notes.Add(
                $"The {Label(headers, i, headerless)} column has month-and-day dates with no year. " +
                "BrimeMex won't guess the year — that's how a December statement quietly becomes a December this-year statement. " +
                "Either add the year in a text editor, or import the bank's PDF statement, which states its own period.");
        }

        return seed;
    }

    /// <summary>Does this header name a date? Used to decide whether a year-less date column was asked for as one.</summary>
    private static bool HeaderNamesADate(string norm) =>
        norm.Length > 0 && (norm.Contains("date", StringComparison.Ordinal) || norm == "posted" || norm == "posting" || norm.Contains("as of", StringComparison.Ordinal));

    /// <summary>
    /// Returns one stats record per header, plus how many rows were actually sampled.
    /// </summary>
    private static (ColStats[] Stats, int SampleRows) CollectStats(int width, IReadOnlyList<string[]> rows)
    {
        // Width follows the headers. Cells beyond it in longer rows are never looked at.
        var stats = new ColStats[width];
        for (var c = 0; c < width; c++)
        {
            stats[c] = new ColStats();
        }

        var sampled = 0;
        foreach (var row in rows)
        {
            // Null rows and all-blank rows are skipped before the cap is checked, so they never
            // use up one of the 400 sampled rows.
            if (row is null || row.All(string.IsNullOrWhiteSpace))
            {
                continue;
            }

            // The cap is checked only once a real row arrives. Exactly 400 non-blank rows are
            // sampled.
            if (sampled >= SampleRowCap)
            {
                break;
            }

            sampled++;
            // A short row just leaves its missing columns uncounted. An out-of-range cell is never
            // read.
            for (var c = 0; c < width && c < row.Length; c++)
            {
                Accumulate(stats[c], row[c]);
            }
        }

        return (stats, sampled);
    }

    /// <summary>
    /// Folds one cell into the column's tallies. A blank or whitespace-only cell counts toward
    /// nothing, not even NonEmpty.
    /// </summary>
    private static void Accumulate(ColStats s, string? raw)
    {
        var v = raw?.Trim() ?? "";
        if (v.Length == 0)
        {
            return;
        }

        s.NonEmpty++;
        s.LenSum += v.Length;
        // Only the first 64 different values are kept (ignoring case), so Distinct.Count never
        // goes above 64.
        if (s.Distinct.Count < 64)
        {
            s.Distinct.Add(v);
        }

        if (v.Any(char.IsLetter))
        {
            s.HasLetter++;
        }

        // Date. ISO first. Then slash-style: check the shape, THEN do any real calendar parsing — a
        // day-name date like "Thu, 1 May 2025" also passes DateTime.TryParse, and letting it in would make
        // the day/month order vote lie.
        if (Regex.IsMatch(v, @"^[0-9]{4}-[0-9]{2}-[0-9]{2}"))
        {
            // The ISO check only tests the start of the value, so "2025-05-01T10:00" also counts.
            // ISO dates stay out of the slash day/month tallies.
            s.IsoDate++;
            s.DateParse++;
        }
        else if (Regex.Match(v, @"^([0-9]{1,2})/([0-9]{1,2})/([0-9]{2}|[0-9]{4})$") is { Success: true } slash
            && int.TryParse(slash.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var first)
            && int.TryParse(slash.Groups[2].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var second))
        {
            s.SlashDate++;
            s.DateParse++;
            // The largest value seen in each slot feeds DetectDateFormat. A first slot above 12
            // can only be a day.
            s.SlashMaxFirst = Math.Max(s.SlashMaxFirst, first);
            s.SlashMaxSecond = Math.Max(s.SlashMaxSecond, second);
            if (slash.Groups[3].Value.Length == 4)
            {
                // A single 4-digit year clears the two-digit-year flag for the whole column. It
                // never turns back on.
                s.SlashTwoDigitYear = false;
            }

            if (slash.Groups[1].Value.Length == 1 || slash.Groups[2].Value.Length == 1)
            {
                // One unpadded part, such as "5/07/2025", clears the zero-padding flag for the
                // whole column.
                s.SlashZeroPadded = false;
            }
        }
        else if (v.Any(char.IsLetter) && DateTime.TryParse(v, CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
        {
            // Text dates count toward "looks like a date" but stay out of the day/month census.
            s.DateParse++;
        }
        else if (Regex.Match(v, @"^([0-9]{1,2})/([0-9]{1,2})$") is { Success: true } shortSlash
            && int.TryParse(shortSlash.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var dayish)
            && int.TryParse(shortSlash.Groups[2].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var monthish)
            && dayish is >= 1 and <= 12
            && monthish is >= 1 and <= 31)
        {
            // Month/day with no year: not a date, only counted as a year-less one. The range check keeps
            // other slash-separated numbers out of the count.
            s.SlashNoYearDate++;
        }

        // Money: a number, with $ / commas and (1,234.56) accounting negatives tolerated.
        if (TryReadMoneyShape(v, out var amount))
        {
            // A cell can count as both a date and money. For example, "2025" has no slash, parses
            // as a number, and counts as money.
            s.Money++;
            if (amount < 0)
            {
                s.Negative++;
            }
            else if (amount > 0)
            {
                s.Positive++;
            }

            // Any dot counts, so "12." and "1.5" both add to MoneyWithDecimals, which
            // FindSingleAmount uses to rank columns.
            if (v.Contains('.'))
            {
                s.MoneyWithDecimals++;
            }
        }

        // Safe to index below: v is non-empty here, so lower[0] exists.
        var lower = v.ToLowerInvariant();

        // Direction words: the strict reading, the English words and the French money-out words are
        // counted separately, and a whole cell that is one of the direction tokens counts as a flag.
        if (ImportAmountSigns.TryReadDirection(v, out _))
        {
            s.StrictDirection++;
        }

        if (ImportAmountSigns.IsEnglishDirectionWord(v))
        {
            s.EnglishDirection++;
        }

        if (ImportAmountSigns.IsFrenchMoneyOutWord(v))
        {
            s.FrenchMoneyOut++;
        }

        // "12mi" and "12 mi" both count. The value has to start with a digit so words ending in
        // "mi" are not counted.
        if (char.IsDigit(lower[0]) && (lower.EndsWith(" mi", StringComparison.Ordinal) || lower.EndsWith("mi", StringComparison.Ordinal)))
        {
            s.MiSuffix++;
        }

        if (char.IsDigit(lower[0]) && (lower.EndsWith(" km", StringComparison.Ordinal) || lower.EndsWith("km", StringComparison.Ordinal)))
        {
            s.KmSuffix++;
        }

        // The match is on the whole lower-cased cell. "Debit card" does not count; "debit" does.
        if (DirectionTokens.Contains(lower))
        {
            s.DirectionToken++;
        }
    }

    /// <summary>
    /// Parses the shapes a money cell takes in these exports: an optional currency sign, thousands
    /// separators, and accounting-style negatives in parentheses. Returns false for anything non-numeric.
    /// </summary>
    internal static bool TryReadMoneyShape(string? raw, out decimal value)
    {
        // value is 0 whenever the method returns false.
        value = 0m;
        // "$(1,234.56)" becomes "-1234.56". Parentheses are rewritten as a leading minus, and $
        // and commas are dropped.
        var v = (raw ?? "").Trim().Replace("$", "", StringComparison.Ordinal).Replace(",", "", StringComparison.Ordinal)
            .Replace("(", "-", StringComparison.Ordinal).Replace(")", "", StringComparison.Ordinal).Trim();
        // Any '/' left in the value rules it out, so a slash date is never counted as money.
        return v.Length > 0
            && !v.Contains('/')
            && decimal.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// True when the header row itself looks like transaction data: at least half of its cells read as
    /// dates or as numbers without letters. Exposed for the endpoint, which has to decide whether a
    /// file's first line is a header row or the first transaction.
    /// </summary>
    internal static bool LooksLikeDataRow(string[] headers)
    {
        // Each non-empty cell is checked in isolation with a fresh stats record, so one cell's
        // verdict does not depend on the others.
        var looksLikeData = 0;
        var nonEmpty = 0;
        foreach (var raw in headers)
        {
            var value = raw?.Trim() ?? "";
            if (value.Length == 0)
            {
                continue;
            }

            nonEmpty++;
            var s = new ColStats();
            Accumulate(s, value);
            // A number only counts when the cell has no letters at all. "Amount 2" is a header;
            // "12.50" is data.
            if (s.DateParse <= 0 && !(s.Money > 0 && !value.Any(char.IsLetter)))
            {
                // Neither a date nor a number without letters.
                continue;
            }

            looksLikeData++;
        }

        // At least half the non-empty cells must look like data. With 3 cells, 2 is enough (4 >=
        // 3). An all-blank line returns false.
        return nonEmpty > 0 && looksLikeData * 2 >= nonEmpty;
    }

    /// <summary>
    /// Does a file's FIRST LINE look like a transaction rather than a header row — a date or an amount under
    /// a column that should read "Date" or "Amount"? Exposed for the upload endpoint, so such a line is
    /// imported as the row it is instead of being swallowed as a header.
    /// </summary>
    public static bool FirstLineIsData(string[]? firstLine) => firstLine is { Length: > 0 } && LooksLikeDataRow(firstLine);

    /// <summary>
    /// The placeholder column names for a header-less file, shared with the endpoint so the field-mapping
    /// step uses the same column names the diagnosis used.
    /// </summary>
    public static string[] SyntheticHeaders(int count) =>
        Enumerable.Range(1, count).Select(i => "Column " + i.ToString(CultureInfo.InvariantCulture)).ToArray();

    // ── Target detection ─────────────────────────────────────────────────────────────────────────

    private static string DetectTarget(string[] headers, ColStats[] stats, bool headerless, out string? note)
    {
        // A headerless file always stays transactions, because every rule below reads header
        // names.
        note = null;
        if (headerless)
        {
            return "transactions";
        }

        var norm = headers.Select(Norm).ToArray();

        // Mileage log: a distance column (by name, or by "mi"/"km" values) plus trip details.
        var mileageNamed = norm.Any(h => h.Contains("mile", StringComparison.Ordinal) || h == "miles" || h.Contains("distance", StringComparison.Ordinal) || h.Contains("odometer", StringComparison.Ordinal))
                           || stats.Any(s => s.NonEmpty > 0 && (s.MiSuffix * 2 >= s.NonEmpty || s.KmSuffix * 2 >= s.NonEmpty));
        // "start", "stop" and "end" are substring matches, so any header containing them counts as
        // trip detail.
        var hasTripMetadata = norm.Any(h => h.Contains("purpose", StringComparison.Ordinal) || h.Contains("trip", StringComparison.Ordinal) || h == "from" || h == "to" || h.Contains("start", StringComparison.Ordinal) || h.Contains("stop", StringComparison.Ordinal) || h.Contains("end", StringComparison.Ordinal));
        // Mileage is checked first. A file that also fits the equity or holdings rules still comes
        // out as mileage.
        if (mileageNamed && hasTripMetadata)
        {
            note = "The columns look like a mileage log (distance plus trip details), so we set the target to Mileage trips. Switch it back to Transactions if that's wrong.";
            return "mileage";
        }

        var hasSymbolCol = norm.Any(h => h is "ticker" or "symbol" or "stock symbol");
        var equityNamed = norm.Any(h => h.Contains("vest", StringComparison.Ordinal) || h.Contains("grant", StringComparison.Ordinal) || h.Contains("strike", StringComparison.Ordinal) || h.Contains("award", StringComparison.Ordinal) || h.Contains("fmv", StringComparison.Ordinal));
        // Both a ticker or symbol column and a grant/vest word are required. Either one alone is
        // not enough.
        if (hasSymbolCol && equityNamed)
        {
            note = "The columns look like equity compensation (ticker plus grant/vest details), so we set the target to Equity grants / vesting.";
            return "equity";
        }

        var holdingsQty = norm.Any(h => h.Contains("quantity", StringComparison.Ordinal) || h == "qty" || h.Contains("shares", StringComparison.Ordinal) || h.Contains("units", StringComparison.Ordinal));
        var holdingsValue = norm.Any(h => h.Contains("market value", StringComparison.Ordinal) || h.Contains("current value", StringComparison.Ordinal) || h.Contains("last price", StringComparison.Ordinal) || h == "price" || h.Contains("cost basis", StringComparison.Ordinal) || h.Contains("asset class", StringComparison.Ordinal));
        // Holdings needs all three: a symbol, a quantity and a value or price column.
        if (hasSymbolCol && holdingsQty && holdingsValue)
        {
            note = "The columns look like brokerage or retirement holdings (symbol, quantity, and value), so we set the target to Holdings / positions.";
            return "holdings";
        }

        var hasBalanceCol = norm.Any(h => h.Contains("balance", StringComparison.Ordinal) || h == "bal" || h.Contains("bal.", StringComparison.Ordinal));
        var hasTxnCol = norm.Any(h => h.Contains("payee", StringComparison.Ordinal) || h.Contains("merchant", StringComparison.Ordinal) || h.Contains("description", StringComparison.Ordinal) || h.Contains("memo", StringComparison.Ordinal) || h == "amount" || h.Contains("amount", StringComparison.Ordinal));
        var hasDateCol = norm.Any(h => h.Contains("date", StringComparison.Ordinal) || h.Contains("as of", StringComparison.Ordinal));
        // A payee, memo, description or amount column rules out balances, because a transaction
        // list often carries a running balance too.
        if (hasBalanceCol && hasDateCol && !hasTxnCol)
        {
            note = "This looks like balance snapshots (dates plus a balance, no payee or amount columns), so we set the target to Account balances.";
            return "balances";
        }

        return "transactions";
    }

    // ── Transaction columns ──────────────────────────────────────────────────────────────────────

    private static ColumnDiagnosis[] DiagnoseTransactions(string[] headers, ColStats[] stats, bool headerless, bool balancesTarget, List<string> notes, ColumnSeed seed, IReadOnlyList<string[]> rows)
    {
        // fields, conf and why are the seed's own arrays, so the year-less date refusals are
        // already in them.
        var width = headers.Length;
        // A column the year-less-date rule refused keeps that placement.
        var fields = seed.Fields;
        var conf = seed.Conf;
        var why = seed.Why;
        // A headerless file maps every column by its values alone, because every name reads as
        // empty.
        var norm = headers.Select(h => headerless ? "" : Norm(h)).ToArray();

        var dateCandidates = new List<int>();
        for (var i = 0; i < width; i++)
        {
            if (fields[i] is not null)
            {
                continue;
            }

            // Only "date", "posted" and "posting" mark a date by name. Other date columns need at
            // least 80% date values.
            var dateLike = norm[i].Contains("date", StringComparison.Ordinal) || norm[i] is "posted" or "posting";
            var mostlyDates = stats[i].NonEmpty > 0 && stats[i].DateRate >= 0.8;
            if (dateLike || mostlyDates)
            {
                dateCandidates.Add(i);
            }
        }

        // A column whose name ends in an identifier word (code, id, number) stays out of the dates when
        // another column holds real dates, even if its values read as dates.
        if (!headerless)
        {
            // A code column is only dropped when its values would actually parse under its own
            // detected format, so a plainly textual ID column is never considered here.
            var codes = dateCandidates.Where(i => NameEndsInAnIdentifierWord(headers[i]) && MainWouldReadAsDates(i, rows)).ToList();
            // The rule only applies when some other candidate really holds dates. Otherwise a
            // code-named column is still the best date available.
            if (codes.Count > 0 && dateCandidates.Any(i => !codes.Contains(i) && stats[i].DateRate >= 0.8))
            {
                foreach (var i in codes)
                {
                    dateCandidates.Remove(i);
                    Refuse(i, Ignore, DiagnosisConfidence.High,
                        "The column name says this is a code or an identifier, not a date — the dates come from another column.");
                }
            }
        }

        var dateIdx = -1;
        if (dateCandidates.Count > 0)
        {
            // A candidate whose name contains "trans" (such as "Transaction Date") is preferred.
            // Failing that, the leftmost candidate wins.
            dateIdx = dateCandidates.FirstOrDefault(i => norm[i].Contains("trans"), dateCandidates[0]);
            foreach (var i in dateCandidates)
            {
                // Other candidates are dropped only if they are mostly dates or named "date". A
                // "posted" column with few real dates stays unclaimed and falls to the later
                // rules.
                if (i != dateIdx && (stats[i].DateRate >= 0.8 || norm[i].Contains("date", StringComparison.Ordinal)))
                {
                    Refuse(i, Ignore, DiagnosisConfidence.High, $"Also a date, but the {Label(headers, dateIdx, headerless)} column is the one that matters — this one is usually the bank's posting/settlement date.");
                }
            }

            var mostlyDates = stats[dateIdx].DateRate >= 0.8;
            // High confidence needs both "date" in the name and at least 80% parseable values.
            // Either one alone gives Medium.
            Refuse(dateIdx, "Date", norm[dateIdx].Contains("date", StringComparison.Ordinal) && mostlyDates ? DiagnosisConfidence.High : DiagnosisConfidence.Medium,
                mostlyDates
                    ? (stats[dateIdx].DateParse == stats[dateIdx].NonEmpty ? "Every value here reads as a date." : $"{stats[dateIdx].DateParse} of {stats[dateIdx].NonEmpty} values read as dates — the stragglers will land in \"couldn't read\" on the preview.")
                    : "The column name says date" + (stats[dateIdx].NonEmpty == 0 ? " (no rows to double-check against)" : ", though some values didn't parse — check the date format below") + ".");

            // A note is added only when at least two candidates ended up decided, counting the
            // chosen one.
            if (dateCandidates.Count(i => fields[i] == Ignore || i == dateIdx) >= 2 && !headerless)
            {
                var refused = dateCandidates.Where(i => i != dateIdx).Select(i => Label(headers, i, headerless));
                notes.Add($"Two date-like columns — we used {Label(headers, dateIdx, headerless)} and set {string.Join(", ", refused)} to (ignore). Banks usually export both the day you spent and the day it posted; the first is the one to keep.");
            }
        }

        // Amount columns.
        var numCands = new List<int>();
        for (var i = 0; i < width; i++)
        {
            // An amount candidate is mostly money (at least 80%) and less than half dates, so a
            // numeric date column is not taken as an amount.
            if (fields[i] is null && stats[i].NonEmpty > 0 && stats[i].MoneyRate >= 0.8 && stats[i].DateRate < 0.5)
            {
                numCands.Add(i);
            }
        }

        var directionNoteFired = false;

        // Balance columns are picked out by name only, never by value.
        var balanceCols = numCands.Where(i => norm[i].Contains("balance", StringComparison.Ordinal) || norm[i] is "bal" || norm[i].Contains("bal.", StringComparison.Ordinal)).ToList();
        var firstBalance = balanceCols.Count > 0 ? balanceCols[0] : -1;

        if (balancesTarget)
        {
            // For balance snapshots, the first balance-named column wins. Otherwise the first
            // number column is used.
            var amtIdx = firstBalance >= 0 ? firstBalance : numCands.Count > 0 ? numCands[0] : -1;
            if (amtIdx >= 0)
            {
                Refuse(amtIdx, "Amount (signed)", DiagnosisConfidence.High, "The balance itself — each row imports as a point-in-time snapshot for the account you pick.");
                foreach (var i in numCands.Where(i => i != amtIdx))
                {
                    Refuse(i, Ignore, DiagnosisConfidence.Low, "Extra number column — balances only need the date and the balance.");
                }
            }
        }
        else
        {
            // Running balance columns are the one number BrimeMex must never import as money.
            foreach (var i in balanceCols)
            {
                Refuse(i, Ignore, DiagnosisConfidence.High, "Looks like a running balance. BrimeMex recomputes balances from the transactions, so importing this would double-count.");
                numCands.Remove(i);
            }

            // Named pairs are trusted at High confidence. A pair found only from row overlap is
            // Medium, and its out/in order is only a guess.
            var (outIdx, inIdx, namedPair) = FindSplitPair(numCands, norm, stats, rows);
            if (outIdx >= 0 && inIdx >= 0)
            {
                Refuse(outIdx, "Amount (outflow)", namedPair ? DiagnosisConfidence.High : DiagnosisConfidence.Medium,
                    namedPair
                        ? "Money out — withdrawals and charges. Each value counts as money out, whether the file writes it positive or negative."
                        : "One of a pair of amount columns that rarely overlap — we guessed this is money OUT; flip the two if the preview signs look wrong.");
                Refuse(inIdx, "Amount (inflow)", namedPair ? DiagnosisConfidence.High : DiagnosisConfidence.Medium,
                    namedPair
                        ? "Money in — deposits and payments. Each value counts as money in, whether the file writes it positive or negative."
                        : "The other half of the pair — money IN.");
                foreach (var (idx, splitPairDir) in new[] { (outIdx, "out"), (inIdx, "in") })
                {
                    var s = stats[idx];
                    // A column with no negative values needs no warning.
                    if (s.Money == 0 || s.Negative == 0)
                    {
                        continue;
                    }

                    // When the file mostly has positive values (fewer than half negative), the
                    // note warns about the few negatives. When most or all are negative, it
                    // explains that the sign is ignored.
                    notes.Add(
                        s.Positive != 0 && s.NegativeRate < 0.5
                            ? $"The {Label(headers, idx, headerless)} column has {s.Negative} negative value{(s.Negative == 1 ? "" : "s")} " +
                              $"among mostly positive ones. BrimeMex reads every value there as money {splitPairDir} whatever its sign, so a " +
                              $"refund or reversal written as a negative number would also import as money {splitPairDir} — check those rows " +
                              "on the preview."
                            : $"The {Label(headers, idx, headerless)} column writes money {splitPairDir} {(s.Positive == 0 ? "" : "mostly ")}as negative " +
                              $"numbers. BrimeMex reads every value in that column as money {splitPairDir} whatever its sign, so those rows " +
                              $"import as money {splitPairDir}.");
                }

                numCands.Remove(outIdx);
                numCands.Remove(inIdx);
            }
            else if (numCands.Count > 0)
            {
                // numCands is non-empty here, so FindSingleAmount always returns one of its
                // indexes, never -1.
                var idx = FindSingleAmount(numCands, norm, stats);
                var s = stats[idx];
                var headerSaysAmount = norm[idx].Contains("amount", StringComparison.Ordinal) || norm[idx] is "amt";
                // A direction column is only looked for when every amount is positive. A signed
                // column already carries its own direction.
                var dirIdx = s.Money > 0 && s.Negative == 0
                    ? FindDirectionColumn(fields, stats, norm, idx)
                    : -1;
                if (dirIdx >= 0)
                {
                    var d = stats[dirIdx];
                    var label = Label(headers, dirIdx, headerless);
                    // High only when every filled value reads as a direction word. Otherwise the
                    // reason gives the count of rows that will fail to read.
                    Refuse(dirIdx, "Direction (debit/credit)", d.StrictDirection == d.NonEmpty ? DiagnosisConfidence.High : DiagnosisConfidence.Medium,
                        d.StrictDirection == d.NonEmpty
                            ? "Says which way each amount went — debits import as money out, credits as money in."
                            : $"{d.StrictDirection} of {d.NonEmpty} values are a direction word (Debit, Credit, DR, CR, Withdrawal or " +
                              "Deposit). A row with any other value is left out and counted as couldn’t read; to bring it in, change that value to Debit or Credit in the file and upload it again.");
                    Refuse(idx, "Amount (signed)", headerSaysAmount ? DiagnosisConfidence.High : DiagnosisConfidence.Medium,
                        $"Every value is positive — the {label} column gives each one its direction.");
                    notes.Add(
                        $"Every amount is positive, and the {label} column says which way each one went, so it is mapped as " +
                        $"“Direction (debit/credit)”: debits import as money out and credits as money in. A row whose {label} value is anything else " +
                        "is left out and counted as couldn’t read; to bring it in, change that " +
                        "value to Debit or Credit in the file and upload it again.");
                }
                else
                {
                    Refuse(idx, "Amount (signed)", headerSaysAmount ? DiagnosisConfidence.High : DiagnosisConfidence.Medium,
                        s.Negative > 0
                            ? "Mixed positive and negative values — reads as a signed amount (in positive, out negative)."
                            : $"Number column{(headerSaysAmount ? " the header calls an amount" : "")} — every value is positive, so check the in/out signs on the preview.");
                }

                // All-positive amounts with direction words in a column whose name doesn't say so: that column
                // is left out, and the note says how to use it if it does give the direction.
                var declined = s.Money > 0 && s.Negative == 0 && dirIdx < 0
                    ? FindDeclinedDirectionColumn(fields, stats, idx)
                    : -1;
                if (declined >= 0)
                {
                    var label = headerless ? $"Column {declined + 1}" : $"The {Label(headers, declined, headerless)} column";
                    var carrier = headerless ? "the file has no header row to say" : "the column name doesn’t say";
                    Refuse(declined, Ignore, DiagnosisConfidence.Medium,
                        $"Holds direction words such as Debit and Credit, but {carrier} they give each amount’s direction — " +
                        "they may describe something else, such as the kind of card a customer paid with. Left out; " +
                        "if this column does say which way each amount went, map it to “Direction (debit/credit)”.");
                    notes.Add(
                        $"Every amount is positive. {label} holds direction words such as Debit and Credit, " +
                        $"but {carrier} they give each amount’s direction — they may describe something else, such as the kind " +
                        "of card a customer paid with — so it is left out and every row counts as money in. If that column does say which way each amount went, map it to “Direction (debit/credit)”.");
                }

                // Every amount positive and nothing to give a direction: say so before the preview does.
                if (dirIdx < 0 && declined < 0 && s.Money >= 10 && s.NegativeRate == 0)
                {
                    // This looks for any column of at least 80% direction tokens, including ones
                    // the name rules rejected. It only changes the wording of the note.
                    var flagIdx = Array.FindIndex(stats, x => x.NonEmpty > 0 && x.DirectionRate >= 0.8);

                    // Recorded so the later reason for that flag column can point back to this
                    // note.
                    directionNoteFired = flagIdx >= 0;
                    notes.Add(flagIdx >= 0
                        ? $"Every amount is positive, and the {Label(headers, flagIdx, headerless)} column seems to say which direction each one went, but not " +
                          "in words BrimeMex reads as a direction (Debit/Credit, DR/CR, Withdrawal/Deposit). Read as written, every row counts as money in. " +
                          "If the file mixes money in and money out, change those values to Debit or Credit in a text editor and map the column to " +
                          "“Direction (debit/credit)”. If every row is a purchase, map the amount to “Amount (outflow)”."
                        : AllPositiveNote);
                }

                // Removed so the name-based pass below can't map a second column as the amount.
                numCands.Remove(idx);
            }
        }

        // The rest: map by name.
        for (var i = 0; i < width; i++)
        {
            if (fields[i] is not null)
            {
                continue;
            }

            var h = norm[i];
            // A column is mapped by name only when it is empty or mostly money. A text column
            // named "credit" is skipped here.
            if (h.Length == 0 || (stats[i].NonEmpty > 0 && stats[i].MoneyRate < 0.5))
            {
                continue;
            }

            if (h is "debit" or "withdrawal" || h.Contains("outflow", StringComparison.Ordinal) || h.Contains("money out", StringComparison.Ordinal))
            {
                Refuse(i, "Amount (outflow)", DiagnosisConfidence.Medium, "The name says money out (too few rows to double-check against).");
            }
            else if (h is "credit" or "deposit" || h.Contains("inflow", StringComparison.Ordinal) || h.Contains("money in", StringComparison.Ordinal))
            {
                Refuse(i, "Amount (inflow)", DiagnosisConfidence.Medium, "The name says money in (too few rows to double-check against).");
            }
            else if (h.Contains("amount", StringComparison.Ordinal) || h is "amt")
            {
                Refuse(i, "Amount (signed)", DiagnosisConfidence.Medium, "The name says amount (too few rows to double-check against).");
            }
        }

        for (var i = 0; i < width; i++)
        {
            if (fields[i] is not null)
            {
                continue;
            }

            var s = stats[i];
            var h = norm[i];
            // A column that is mostly direction tokens is always left out here. Direction is only
            // ever read from a column chosen above.
            if (s.NonEmpty > 0 && s.DirectionRate >= 0.8)
            {
                Refuse(i, Ignore, DiagnosisConfidence.High, DirectionFlagReason(directionNoteFired));
            }
            else if (h.Contains("payee", StringComparison.Ordinal) || h.Contains("merchant", StringComparison.Ordinal) || h.Contains("vendor", StringComparison.Ordinal) || h is "name" or "paid to")
            {
                Refuse(i, "Payee", DiagnosisConfidence.High, "The merchant or person — the header says so.");
            }
            else if (h.Contains("description", StringComparison.Ordinal) || h.Contains("memo", StringComparison.Ordinal) || h.Contains("narrative", StringComparison.Ordinal) || h == "details")
            {
                Refuse(i, "Description", DiagnosisConfidence.High, "Bank-side memo text; used as the payee when no payee column exists.");
            }
            else if (h.Contains("category", StringComparison.Ordinal))
            {
                Refuse(i, "Category", DiagnosisConfidence.High, "Categories from the source — kept where the names match yours.");
            }
            else if (h is "notes" or "note")
            {
                Refuse(i, "Notes", DiagnosisConfidence.High, "Extra text kept alongside each row.");
            }
            else if (h.Length > 0 && (h.Contains("type", StringComparison.Ordinal) || h.Contains("status", StringComparison.Ordinal) || h.Contains("check", StringComparison.Ordinal) || h is "num" || h.Contains("card no", StringComparison.Ordinal) || h.Contains("account", StringComparison.Ordinal) || h.Contains("reference", StringComparison.Ordinal) || h is "ref"))
            {
                Refuse(i, Ignore, DiagnosisConfidence.High, "Bookkeeping detail BrimeMex doesn't need — safe to leave out.");
            }
        }

        // Texty columns: a small repeating set of labels reads as categories; one many-valued
        // column reads as a description; extra many-valued columns guess payee (the user's call).
        var textCats = Enumerable.Range(0, width).Where(i => fields[i] is null && stats[i].NonEmpty > 0 && stats[i].LetterRate >= 0.6 && stats[i].DateRate < 0.5).ToList();
        if (textCats.Count > 0)
        {
            // A column needs at least 10 values and a distinct count of at most max(8, NonEmpty/5)
            // to count as a category. For 100 values that limit is 20. A column whose distinct count
            // reached the cap of 64 is not counted as categories.
            foreach (var i in textCats.Where(i => stats[i].Distinct.Count <= Math.Max(8, stats[i].NonEmpty / 5) && stats[i].Distinct.Count < 64 && stats[i].NonEmpty >= 10).ToList())
            {
                Refuse(i, "Category", DiagnosisConfidence.Medium, $"A small set of repeated labels ({stats[i].Distinct.Count} distinct) — looks like categories.");
                textCats.Remove(i);
            }

            if (textCats.Count > 0)
            {
                // The free-text column with the longest average value becomes the description. Any
                // other one is guessed as payee at Low.
                var descIdx = textCats.OrderByDescending(i => stats[i].AvgLen).First();
                Refuse(descIdx, "Description", DiagnosisConfidence.Medium,
                    headerless ? "Free text with many different values — reads as the transaction description." : "Free text with many different values — we couldn't tell more from the name, so review this one.");
                foreach (var i in textCats.Where(i => i != descIdx))
                {
                    Refuse(i, "Payee", DiagnosisConfidence.Low, "A second text column — guessed Payee; set to (ignore) if it's something else.");
                }
            }
        }

        for (var i = 0; i < width; i++)
        {
            // Every column gets a placement before Build. Empty columns are High-confidence
            // ignores; unclear ones are Low.
            if (fields[i] is null)
            {
                Refuse(i, Ignore, stats[i].NonEmpty == 0 ? DiagnosisConfidence.High : DiagnosisConfidence.Low,
                    stats[i].NonEmpty == 0 ? "Empty column." : "We couldn't tell what this is — left out rather than guessed. Pick a field if you know it.");
            }
        }

        // Build relies on fields, conf and why all having width entries, which the seed
        // guarantees.
        return Build(headers, fields, conf, why);

        // Set a column's placement, but never overwrite a rule that already claimed it — that's how a
        // numeric code column stays "ignore" even when a later rule would have called it an amount.
        void Refuse(int i, string f, DiagnosisConfidence c, string reason)
        { if (fields[i] is not null) { return; } fields[i] = f; conf[i] = c; why[i] = reason; }
    }

    /// <summary>
    /// The column that says which way each amount went — "Debit"/"Credit", "DR"/"CR",
    /// "Withdrawal"/"Deposit" — when there is one. Returns -1 for none. At least 80% of its values must
    /// be direction words and its name must name a direction; English words are tried before French ones.
    /// </summary>
    private static int FindDirectionColumn(string[] fields, ColStats[] stats, string[] norm, int amountIdx)
    {
        // English direction words win outright. French is only tried when no English column
        // qualifies.
        var chosen = BestDirectionColumn(fields, stats, amountIdx, s => s.EnglishDirectionRate, i => NamesADirection(norm[i]));
        if (chosen >= 0)
        {
            return chosen;
        }

        return BestDirectionColumn(fields, stats, amountIdx, FrenchDirectionRate, i => NamesAFrenchDirection(norm[i]));
    }

    /// <summary>
    /// A column that holds direction words like <see cref="FindDirectionColumn"/>'s, whatever its name says.
    /// Asked only when no named direction column was found. Returns -1 for none.
    /// </summary>
    private static int FindDeclinedDirectionColumn(string[] fields, ColStats[] stats, int amountIdx)
    {
        // Same search as FindDirectionColumn, but the name is not checked. Called only after that
        // search found nothing.
        var chosen = BestDirectionColumn(fields, stats, amountIdx, s => s.EnglishDirectionRate, _ => true);
        if (chosen >= 0)
        {
            return chosen;
        }

        return BestDirectionColumn(fields, stats, amountIdx, FrenchDirectionRate, _ => true);
    }

    /// <summary>
    /// The French reading needs at least one French money-out word. Without one, the strict rate is
    /// not trusted as French.
    /// </summary>
    private static double FrenchDirectionRate(ColStats s) => s.FrenchMoneyOut <= 0 ? 0 : s.StrictDirectionRate;

    /// <summary>
    /// Picks the unclaimed column with the highest agreement rate, at or above 80%. On a tie, the
    /// leftmost column is kept. Returns -1 if none qualifies.
    /// </summary>
    private static int BestDirectionColumn(string[] fields, ColStats[] stats, int amountIdx, Func<ColStats, double> rate, Func<int, bool> nameQualifies)
    {
        var chosen = -1;
        var best = 0d;
        for (var i = 0; i < stats.Length; i++)
        {
            // The amount column itself and any column already placed are never candidates.
            if (i == amountIdx || fields[i] is not null)
            {
                continue;
            }

            var s = stats[i];
            var agreement = rate(s);
            if (s.NonEmpty == 0 || agreement < 0.8 || !nameQualifies(i))
            {
                continue;
            }

            if (agreement > best)
            {
                chosen = i;
                best = agreement;
            }
        }

        return chosen;
    }

    /// <summary>
    /// Does the header NAME the direction money went? A header that names a payment attribute (card,
    /// funding, tender, method, payment, account) does not.
    /// </summary>
    private static bool NamesADirection(string normalisedHeader)
    {
        var norm = normalisedHeader;
        // The payment-attribute check runs first, so "Card Type" is rejected even though it
        // contains "type".
        if (norm.Length == 0 || PaymentAttributeHeaderWords.Any(word => norm.Contains(word, StringComparison.Ordinal)))
        {
            return false;
        }

        return norm.Contains("type", StringComparison.Ordinal)
            || norm.Contains("indicator", StringComparison.Ordinal)
            || norm.Contains("direction", StringComparison.Ordinal)
            || norm.Contains("debit", StringComparison.Ordinal)
            || norm.Contains("credit", StringComparison.Ordinal)
            || norm is "dr/cr" or "cr/dr" or "d/c";
    }

    /// <summary>
    /// <see cref="NamesADirection"/> for French headers, after folding accents. Headers naming a payment
    /// attribute or a card network don't count.
    /// </summary>
    private static bool NamesAFrenchDirection(string normalisedHeader)
    {
        var folded = ImportTextParsing.FoldAccents(normalisedHeader);
        // A word starting or ending with "cb" is rejected, which covers glued forms like "typecb"
        // and "cbvisa".
        if (FrenchPaymentAttributeHeaderWords.Any(word => folded.Contains(word, StringComparison.Ordinal))
            || Words(folded).Any(w =>
                PaymentAttributeWholeWords.Contains(w) || PaymentAttributeWholeWords.Any(network => w == network + "type" || w == "type" + network || w == "typede" + network) ||
                w.StartsWith("cb", StringComparison.Ordinal) || w.EndsWith("cb", StringComparison.Ordinal)))
        {
            return false;
        }

        // Headers that pass go through the English name rules on the folded text.
        return NamesADirection(folded);
    }

    /// <summary>A "Débit"/"Crédit" — accent-folded — pair of headers, or the "retrait"/"dépôt" words
    /// as a whole header.</summary>
    private static (int Out, int In) FindFrenchSplitPair(List<int> numCands, string[] norm)
    {
        bool Named(int i, string accentedWord, params string[] onlyWords)
        {
            var folded = ImportTextParsing.FoldAccents(norm[i]);
            // "montant" is dropped, so "Montant débit" reduces to just "debit".
            var words = Words(folded).Where(w => w != "montant").ToList();
            // Requiring folded != norm[i] means the header must have had an accent. A plain
            // "debit" was already handled by the English match.
            return (folded != norm[i] && words is [var w] && (w == accentedWord || w == accentedWord + "s"))
                || IsOnlyWord(folded, onlyWords);
        }

        // The out column is picked first, and the in search skips it, so a single column can't
        // fill both roles.
        var outIdx = numCands.FirstOrDefault(i => Named(i, "debit", "retrait", "retraits"), -1);
        var inIdx = numCands.FirstOrDefault(i => i != outIdx && Named(i, "credit", "depot", "depots"), -1);
        return (outIdx, inIdx);
    }

    /// <summary>The one number column to read as signed, when there's no
    /// direction column to split it by. A column named as an amount wins; otherwise the column with
    /// negative values, then the one with the most decimals.</summary>
    private static int FindSingleAmount(List<int> numCands, string[] norm, ColStats[] stats)
    {
        // The leftmost column named as an amount wins without looking at its values.
        var named = numCands.FirstOrDefault(i => norm[i].Contains("amount", StringComparison.Ordinal) || norm[i] == "amt", -1);
        // A column with any negatives adds 1000, which always beats the decimal count (at most 400
        // sampled). On a tie, OrderByDescending keeps the leftmost.
        return named >= 0 ? named : numCands.OrderByDescending(n => stats[n].MoneyWithDecimals + (stats[n].Negative > 0 ? 1000 : 0)).FirstOrDefault(-1);
    }

    /// <summary>
    /// Two money columns that act as one: the headers name a paid-out and a paid-in column
    /// ("Debit"/"Credit", "Withdrawals"/"Deposits", their French twins), or two unnamed number columns
    /// that almost never share a row. The third value says whether the pair was named.
    /// </summary>
    private static (int Out, int In, bool TrustDirection) FindSplitPair(List<int> numCands, string[] norm, ColStats[] stats, IReadOnlyList<string[]> rows)
    {
        // "charge" counts as money out only on this named-pair path, not in the later name-only
        // mapping.
        var outIdx = numCands.FirstOrDefault(i => norm[i].Contains("debit", StringComparison.Ordinal) || norm[i].Contains("withdrawal", StringComparison.Ordinal) || norm[i].Contains("outflow", StringComparison.Ordinal) || norm[i].Contains("money out", StringComparison.Ordinal) || norm[i].Contains("charge", StringComparison.Ordinal), -1);
        var inIdx = numCands.FirstOrDefault(i => i != outIdx && (norm[i].Contains("credit", StringComparison.Ordinal) || norm[i].Contains("deposit", StringComparison.Ordinal) || norm[i].Contains("inflow", StringComparison.Ordinal) || norm[i].Contains("money in", StringComparison.Ordinal)), -1);
        // Both names must be found. A lone "Debit" column falls through to the single-amount
        // logic.
        if (outIdx >= 0 && inIdx >= 0)
        {
            return (outIdx, inIdx, true);
        }

        // The same paid-out/paid-in pair in French. A bare "Dépôt" column beside another amount column
        // (not a balance) doesn't make a pair.
        var (frenchOut, frenchIn) = FindFrenchSplitPair(numCands, norm);
        if (frenchOut >= 0 && frenchIn >= 0)
        {
            // The single amount is found only to test whether another real amount column sits
            // beside the French pair.
            var single = FindSingleAmount(numCands, norm, stats);
            var otherAmount = single >= 0 && single != frenchOut && single != frenchIn && !Words(norm[single]).Contains("solde", StringComparer.Ordinal);
            // The pair is refused only when the in column is a bare "Dépôt" and another amount
            // (not "solde") exists. In that layout the "Dépôt" column is probably not half of a
            // pair.
            if (!(IsOnlyWord(norm[frenchIn], "depot", "depots")
                  && (otherAmount || numCands.Any(i => i != frenchOut && i != frenchIn && (norm[i].Contains("amount", StringComparison.Ordinal) || norm[i] == "amt" || Words(norm[i]).Contains("montant", StringComparer.Ordinal))))))
            {
                return (frenchOut, frenchIn, true);
            }
        }

        // Two number columns with no words to pair them: a paired debit/credit layout, told apart by
        // whether the two ever share a row.
        if (numCands.Count == 2)
        {
            var (a, b) = (numCands[0], numCands[1]);
            var (sa, sb) = (stats[a], stats[b]);
            var (rows1, overlap) = CountRowsAndOverlap(a, b, rows);
            // Each column must have gaps, with at least 4 sampled rows. Shared rows must be at
            // most max(1, rows/20): for 100 rows, up to 5 may overlap.
            var ledger = rows1 >= 4
                         && sa.NonEmpty > 0 && sb.NonEmpty > 0
                         && sa.NonEmpty < rows1 && sb.NonEmpty < rows1
                         && overlap <= Math.Max(1, rows1 / 20);
            // Mixed signs in one column beside a decimal-free other column kill the pair reading.
            var mixedSigns = sa.MoneyWithDecimals == 0 && SignedInEarnest(sb) || sb.MoneyWithDecimals == 0 && SignedInEarnest(sa);
            // Each column must keep to one sign, as a debit or credit column does.
            var singleSigned = MostlyOneSign(sa) && MostlyOneSign(sb);
            // If either header is named as a single amount, the two columns are not read as a
            // pair.
            var requestedSignedAmount = NamesASingleAmount(norm[a]) || NamesASingleAmount(norm[b]);
            if (ledger && !mixedSigns && singleSigned && !requestedSignedAmount)
            {
                return (a, b, false);
            }
        }

        return (-1, -1, false);
    }

    /// <summary>
    /// Counts rows the same way CollectStats does (blanks skipped, capped at 400), so the result
    /// lines up with the NonEmpty counts.
    /// </summary>
    private static (int Rows, int BothFilled) CountRowsAndOverlap(int a, int b, IReadOnlyList<string[]> rows)
    {
        var sampled = 0;
        var both = 0;
        foreach (var row in rows)
        {
            if (row is null || row.All(string.IsNullOrWhiteSpace))
            {
                continue;
            }

            if (sampled >= SampleRowCap)
            {
                break;
            }

            sampled++;
            if (a < row.Length && b < row.Length && !string.IsNullOrWhiteSpace(row[a]) && !string.IsNullOrWhiteSpace(row[b]))
            {
                both++;
            }
        }

        return (sampled, both);
    }

    private static bool SignedInEarnest(ColStats s) => s.Positive > 0 && s.Negative > 0;
    /// <summary>
    /// The smaller sign count may be at most max(1, 10% of the signed total). For 20 values, up to
    /// 2 of the other sign are allowed.
    /// </summary>
    private static bool MostlyOneSign(ColStats s) => Math.Min(s.Positive, s.Negative) <= Math.Max(1, (s.Positive + s.Negative) / 10);

    /// <summary>A header that singles the column out as THE amount — "Amount", "Transaction Amount",
    /// "Amt (USD)" — once currency words are set aside.</summary>
    private static bool NamesASingleAmount(string normalisedHeader)
    {
        // Currency words are dropped before comparing, so "Amount CAD" and "Amount" match the same
        // entry.
        var words = Words(normalisedHeader).Where(w => !CurrencyWords.Contains(w)).ToArray();
        return SingleAmountNames.Any(name => name.SequenceEqual(words, StringComparer.Ordinal));
    }

    // ── Mileage columns ──────────────────────────────────────────────────────────────────────────

    /// <summary>
    /// Maps a mileage log's columns by name (and by "mi"/"km" values): date, distance, purpose, start,
    /// end, trip type and notes. Dollar columns stay out, since the deduction is recomputed.
    /// </summary>
    private static ColumnDiagnosis[] DiagnoseMileage(string[] headers, ColStats[] stats, bool headerless, ColumnSeed seed)
    {
        var width = headers.Length;
        var fields = seed.Fields;
        var conf = seed.Conf;
        var why = seed.Why;
        var norm = headers.Select(h => headerless ? "" : Norm(h)).ToArray();

        // Rules are tried in order, and the first match wins. Date comes before km, and km before
        // miles, so "Distance (km)" is read as kilometers.
        for (var i = 0; i < width; i++)
        {
            var h = norm[i];
            var s = stats[i];
            if (fields[i] is not null)
            {
                continue;
            }

            // Any header containing "date" is taken as a date, whatever its values.
            if (h.Contains("date", StringComparison.Ordinal) || s.NonEmpty > 0 && s.DateRate >= 0.8)
            {
                Refuse(i, "Date", h.Contains("date", StringComparison.Ordinal) && s.DateRate >= 0.8 ? DiagnosisConfidence.High : DiagnosisConfidence.Medium, "The trip date.");
            }
            else if (h.Contains("km", StringComparison.Ordinal) || s.NonEmpty > 0 && s.KmSuffix * 2 >= s.NonEmpty)
            {
                Refuse(i, "Distance (km)", DiagnosisConfidence.High, "Distance in kilometers — converted to miles on import.");
            }
            else if (h.Contains("mile", StringComparison.Ordinal) || h.Contains("distance", StringComparison.Ordinal) || s.NonEmpty > 0 && s.MiSuffix * 2 >= s.NonEmpty)
            {
                Refuse(i, "Miles", DiagnosisConfidence.High, "The distance for each trip.");
            }
            else if (h.Contains("purpose", StringComparison.Ordinal) || h.Contains("reason", StringComparison.Ordinal))
            {
                Refuse(i, "Purpose", DiagnosisConfidence.High, "Why the trip happened — lands in the mileage log.");
            }
            else if (h is "start" or "from" || h.Contains("start", StringComparison.Ordinal) || h.Contains("origin", StringComparison.Ordinal))
            {
                Refuse(i, "Start", DiagnosisConfidence.High, "Where the trip started.");
            }
            else if (h is "end" or "to" or "stop" || h.Contains("destination", StringComparison.Ordinal))
            {
                Refuse(i, "End", DiagnosisConfidence.High, "Where the trip ended.");
            }
            else if (h.Contains("categor", StringComparison.Ordinal) || h.Contains("trip type", StringComparison.Ordinal) || h.Contains("type", StringComparison.Ordinal))
            {
                // Distinct holds at most 64 values, so the trip-type check only looks at those.
                var tripTypeValues = s.Distinct.Count > 0 && s.Distinct.All(v =>
                    v.Contains("business", StringComparison.OrdinalIgnoreCase)
                    || v.Contains("personal", StringComparison.OrdinalIgnoreCase)
                    || v.Contains("commute", StringComparison.OrdinalIgnoreCase)
                    || v.Contains("medical", StringComparison.OrdinalIgnoreCase)
                    || v.Contains("charity", StringComparison.OrdinalIgnoreCase)
                    || v.Contains("other", StringComparison.OrdinalIgnoreCase)
                    || v.Contains("uncategorized", StringComparison.OrdinalIgnoreCase));
                // Either the values or the name is enough to count as a trip type. A bare "Type"
                // column with other values is left out, so it can't filter trips.
                if (tripTypeValues || h.Contains("trip type", StringComparison.Ordinal) || h.Contains("categor", StringComparison.Ordinal))
                {
                    Refuse(i, "Trip type", tripTypeValues ? DiagnosisConfidence.High : DiagnosisConfidence.Medium, "Business vs personal — only business trips import (they're the deductible ones).");
                }
                else
                {
                    Refuse(i, Ignore, DiagnosisConfidence.Medium, "A type column, but the values don't look like Business/Personal — left out so it doesn't filter your trips.");
                }
            }
            else if (h is "notes" or "note" || h.Contains("memo", StringComparison.Ordinal))
            {
                Refuse(i, "Notes", DiagnosisConfidence.High, "Extra text kept with each trip.");
            }
            else if (h.Contains("value", StringComparison.Ordinal) || h.Contains("deduction", StringComparison.Ordinal) || h.Contains("$", StringComparison.Ordinal) || h.Contains("toll", StringComparison.Ordinal) || h.Contains("parking", StringComparison.Ordinal) || h.Contains("vehicle", StringComparison.Ordinal))
            {
                Refuse(i, Ignore, DiagnosisConfidence.High, "BrimeMex recomputes the deduction at the IRS rate for the trip's year, so dollar columns stay out.");
            }
        }

        for (var i = 0; i < width; i++)
        {
            if (fields[i] is null)
            {
                Refuse(i, Ignore, DiagnosisConfidence.Low, "We couldn't tell what this is — left out rather than guessed.");
            }
        }

        return Build(headers, fields, conf, why);

        void Refuse(int i, string f, DiagnosisConfidence c, string reason)
        { fields[i] = f; conf[i] = c; why[i] = reason; }
    }

    // ── Holdings / equity ────────────────────────────────────────────────────────────────────────

    private static ColumnDiagnosis[] DiagnoseHoldings(string[] headers, ColStats[] stats, bool headerless, ColumnSeed seed)
    {
        var width = headers.Length;
        var fields = seed.Fields;
        var conf = seed.Conf;
        var why = seed.Why;
        var norm = headers.Select(h => headerless ? "" : Norm(h)).ToArray();

        for (var i = 0; i < width; i++)
        {
            var h = norm[i];
            var s = stats[i];
            // Symbol is matched before Name. Seeded columns are protected by the Refuse guard
            // rather than by a skip in this loop.
            if (h is "symbol" or "ticker" or "stock symbol" || h.Contains("symbol/ticker", StringComparison.Ordinal))
            {
                Refuse(i, "Symbol", DiagnosisConfidence.High, "The ticker symbol used to group and price this position.");
            }
            else if (h.Contains("security name", StringComparison.Ordinal) || h is "name" or "description" || h.Contains("security description", StringComparison.Ordinal))
            {
                Refuse(i, "Name", DiagnosisConfidence.High, "The fund or security name shown on the brokerage export.");
            }
            else if (h.Contains("quantity", StringComparison.Ordinal) || h is "qty" || h.Contains("shares", StringComparison.Ordinal) || h.Contains("units", StringComparison.Ordinal))
            {
                Refuse(i, "Quantity", DiagnosisConfidence.High, "How many shares or units the account holds.");
            }
            else if (h.Contains("last price", StringComparison.Ordinal) || h.Contains("current price", StringComparison.Ordinal) || h is "price" || h.Contains("share price", StringComparison.Ordinal))
            {
                Refuse(i, "Price", DiagnosisConfidence.High, "Per-share price; BrimeMex can use it to value every holding with this symbol.");
            }
            else if (h.Contains("market value", StringComparison.Ordinal) || h.Contains("current value", StringComparison.Ordinal) || h is "value")
            {
                Refuse(i, "Market value", DiagnosisConfidence.High, "Total position value; BrimeMex can derive a price from value divided by quantity.");
            }
            else if (h.Contains("cost basis", StringComparison.Ordinal) || h.Contains("total cost", StringComparison.Ordinal) || h.Contains("book cost", StringComparison.Ordinal))
            {
                Refuse(i, "Cost basis", DiagnosisConfidence.High, "Total cost basis for this position.");
            }
            else if (h.Contains("asset class", StringComparison.Ordinal) || h.Contains("security type", StringComparison.Ordinal) || h is "type" || h.Contains("investment type", StringComparison.Ordinal))
            {
                Refuse(i, "Asset class", DiagnosisConfidence.Medium, "Stock, bond, cash, or another allocation label if the export provides one.");
            }
            else if (h.Contains("as of", StringComparison.Ordinal) || h.Contains("asof", StringComparison.Ordinal) || h.Contains("date", StringComparison.Ordinal) || s.NonEmpty > 0 && s.DateRate >= 0.8)
            {
                Refuse(i, "As of date", h.Contains("date", StringComparison.Ordinal) || h.Contains("as of", StringComparison.Ordinal) ? DiagnosisConfidence.High : DiagnosisConfidence.Medium, "The date for this positions snapshot.");
            }
            else if (h is "notes" or "note" || h.Contains("memo", StringComparison.Ordinal))
            {
                Refuse(i, "Notes", DiagnosisConfidence.High, "Extra text kept with the position.");
            }
            else if (h.Contains("cusip", StringComparison.Ordinal) || h.Contains("account", StringComparison.Ordinal) || h.Contains("currency", StringComparison.Ordinal) || h.Contains("day change", StringComparison.Ordinal) || h.Contains("%", StringComparison.Ordinal))
            {
                Refuse(i, Ignore, DiagnosisConfidence.High, "Brokerage detail BrimeMex does not need for a positions snapshot.");
            }
        }

        for (var i = 0; i < width; i++)
        {
            if (fields[i] is null)
            {
                Refuse(i, Ignore, DiagnosisConfidence.Low, "We couldn't tell what this is — left out rather than guessed.");
            }
        }

        return Build(headers, fields, conf, why);

        void Refuse(int i, string f, DiagnosisConfidence c, string reason)
        { if (fields[i] is not null) { return; } fields[i] = f; conf[i] = c; why[i] = reason; }
    }

    private static ColumnDiagnosis[] DiagnoseEquity(string[] headers, ColStats[] stats, bool headerless, ColumnSeed seed)
    {
        var width = headers.Length;
        var fields = seed.Fields;
        var conf = seed.Conf;
        var why = seed.Why;
        var norm = headers.Select(h => headerless ? "" : Norm(h)).ToArray();

        for (var i = 0; i < width; i++)
        {
            var h = norm[i];
            // Grant date is tested before vest date. A header containing both phrases is read as
            // the grant date.
            if (h is "ticker" or "symbol" or "stock symbol")
            {
                Refuse(i, "Ticker", DiagnosisConfidence.High, "The stock symbol.");
            }
            else if (h.Contains("grant date", StringComparison.Ordinal))
            {
                Refuse(i, "Grant date", DiagnosisConfidence.High, "When the award was granted.");
            }
            else if (h.Contains("vest date", StringComparison.Ordinal) || h is "vest" || h.Contains("vesting date", StringComparison.Ordinal))
            {
                Refuse(i, "Vest date", DiagnosisConfidence.High, "When shares vest.");
            }
            else if (h.Contains("grant type", StringComparison.Ordinal) || h.Contains("award type", StringComparison.Ordinal) || h.Contains("plan type", StringComparison.Ordinal))
            {
                Refuse(i, "Grant type", DiagnosisConfidence.High, "RSU / option / ESPP.");
            }
            else if (h.Contains("vested shares", StringComparison.Ordinal) || h.Contains("shares vested", StringComparison.Ordinal) || h.Contains("quantity", StringComparison.Ordinal) && h.Contains("vest", StringComparison.Ordinal))
            {
                Refuse(i, "Vested shares", DiagnosisConfidence.High, "Shares vesting on each date.");
            }
            else if (h.Contains("withheld", StringComparison.Ordinal))
            {
                Refuse(i, "Shares withheld", DiagnosisConfidence.High, "Shares sold/withheld for taxes.");
            }
            else if (h.Contains("total shares", StringComparison.Ordinal) || h is "shares" or "quantity" or "units")
            {
                Refuse(i, "Total shares", DiagnosisConfidence.Medium, "Share count — for a grants file this is the whole award.");
            }
            else if (h.Contains("strike", StringComparison.Ordinal) || h.Contains("exercise price", StringComparison.Ordinal))
            {
                Refuse(i, "Strike price", DiagnosisConfidence.High, "Option strike price.");
            }
            else if (h.Contains("fmv", StringComparison.Ordinal) && h.Contains("vest", StringComparison.Ordinal))
            {
                Refuse(i, "FMV at vest", DiagnosisConfidence.High, "Share value on the vest date.");
            }
            else if (h.Contains("fmv", StringComparison.Ordinal) || h.Contains("fair market", StringComparison.Ordinal))
            {
                Refuse(i, "FMV at grant", DiagnosisConfidence.Medium, "Share value at grant.");
            }
            else if (h.Contains("employer", StringComparison.Ordinal) || h.Contains("company", StringComparison.Ordinal))
            {
                Refuse(i, "Employer", DiagnosisConfidence.High, "Which employer the award came from.");
            }
            else if (h.Contains("award", StringComparison.Ordinal) && (h.Contains("id", StringComparison.Ordinal) || h.Contains("code", StringComparison.Ordinal) || h.Contains("number", StringComparison.Ordinal)))
            {
                Refuse(i, "Award code", DiagnosisConfidence.High, "The broker's award identifier.");
            }
        }

        for (var i = 0; i < width; i++)
        {
            if (fields[i] is null)
            {
                Refuse(i, Ignore, DiagnosisConfidence.Low, "Not one of the grant/vest fields BrimeMex tracks — left out.");
            }
        }

        return Build(headers, fields, conf, why);

        void Refuse(int i, string f, DiagnosisConfidence c, string reason)
        { if (fields[i] is not null) { return; } fields[i] = f; conf[i] = c; why[i] = reason; }
    }

    // ── Date format ──────────────────────────────────────────────────────────────────────────────

    /// <summary>
    /// Slash-date format from the values themselves: a value over 12 in the first slot proves day-first
    /// (DD/MM); over 12 in the second proves US order (MM/DD); and when neither ever happens the order
    /// is genuinely ambiguous — US wins, because a day-first file says so quickly (the first day over
    /// 12), while a US file can run months without one. The note names the assumption when values that
    /// could go either way forced it.
    /// </summary>
    private static (string Format, string? Note) DetectDateFormat(int dateIdx, IReadOnlyList<string[]> rows)
    {
        // -1 means no column was mapped to a date, so no format can be inferred.
        if (dateIdx < 0)
        {
            return ("auto", null);
        }

        var s = new ColStats();
        var sampled = 0;
        foreach (var row in rows)
        {
            // Only filled cells count toward the sample here. Blank date cells neither use up the
            // cap nor add to NonEmpty.
            if (row is null || dateIdx >= row.Length || string.IsNullOrWhiteSpace(row[dateIdx]))
            {
                continue;
            }

            // The count goes up before the test, so the 401st filled cell breaks the loop and
            // exactly 400 are tallied.
            if (++sampled > SampleRowCap)
            {
                break;
            }

            Accumulate(s, row[dateIdx]);
        }

        if (s.NonEmpty == 0)
        {
            return ("auto", null);
        }

        // Integer form of "at least 90%". For example, 9 ISO dates out of 10 gives 90 >= 90.
        if (s.IsoDate * 10 >= s.NonEmpty * 9)
        {
            return ("yyyy-MM-dd", null);
        }

        // Slash dates also need 90%. A column of mostly text dates falls through to "auto".
        if (s.SlashDate * 10 >= s.NonEmpty * 9)
        {
            // Values over 12 in both slots mean no single order fits, so the format is left for
            // the user to pick.
            if (s.SlashMaxFirst > 12 && s.SlashMaxSecond > 12)
            {
                return ("auto", "We couldn't read a consistent day/month order from the date column (values over 12 appear on both sides of the slash) — pick the date format yourself and watch the " +
                                "\"couldn't read\" count on the preview.");
            }

            if (s.SlashMaxFirst > 12)
            {
                var format = s.SlashTwoDigitYear ? "dd/MM/yy"
                           : s.SlashZeroPadded ? "dd/MM/yyyy" : "d/M/yyyy";
                var format2 = s.SlashTwoDigitYear ? "DD/MM/YY"
                            : s.SlashZeroPadded ? "DD/MM/YYYY" : "D/M/YYYY";
                // For example, a largest first part of 25 with 4-digit years and zero padding
                // gives dd/MM/yyyy and the note "Dates like 25/xx …".
                return (format, $"Dates like {s.SlashMaxFirst}/xx told us this file writes the day first ({format2}).");
            }

            if (s.SlashTwoDigitYear)
            {
                // Two-digit years in US order: only zero-padded values settle on MM/dd/yy; anything else
                // keeps the probing parse.
                if (!s.SlashZeroPadded)
                {
                    return ("auto", null);
                }
                return ("MM/dd/yy", null);
            }

            var us = s.SlashZeroPadded ? "MM/dd/yyyy" : "M/d/yyyy";
            // With no day over 12 in either slot, US order is only assumed, so a note is shown.
            if (s.SlashMaxSecond <= 12)
            {
                return (us, "Every date here could be read either US-style (MM/DD) or day-first (DD/MM) — we assumed US. If this export came from a bank that writes the day first, switch the date format to DD/MM/YYYY before previewing.");
            }

            return (us, null);
        }

        // Text dates and anything unmatched keep the probing parse.
        return ("auto", null);
    }

    /// <summary>
    /// Lower-cases with the invariant culture, so header matching doesn't change with the server's
    /// locale.
    /// </summary>
    private static string Norm(string? h) => (h ?? "").Trim().ToLowerInvariant();

    /// <summary>True when at least 80% of the sampled rows parse as dates under the format detected for
    /// the column.</summary>
    private static bool MainWouldReadAsDates(int i, IReadOnlyList<string[]> rows)
    {
        // Each column is parsed under its own detected format, not the main date column's.
        var format = DetectDateFormat(i, rows).Format;
        var sampleRows = 0;
        var parsed = 0;
        foreach (var row in rows)
        {
            if (row is null || row.All(string.IsNullOrWhiteSpace))
            {
                continue;
            }

            if (++sampleRows > SampleRowCap)
            {
                // The extra count is taken back, so the 80% test is against the 400 rows actually
                // read.
                sampleRows--;
                break;
            }

            if (i < row.Length && ImportTextParsing.TryParseImportDate(row[i], format, out _))
            {
                parsed++;
            }
        }

        // Blank cells still count toward the sampled rows, so a mostly empty code column fails the
        // 80% test.
        return sampleRows > 0 && parsed >= 0.8 * sampleRows;
    }

    /// <summary>Splits a header into the words it reads as — runs of letters and digits, which covers both
    /// "Credit Amount" and bank headers like "CR_AMT".</summary>
    private static List<string> Words(string normalisedHeader)
    {
        var norm = normalisedHeader;
        var words = new List<string>();
        var start = 0;
        // The loop runs one past the end so the last word is flushed.
        for (var i = 0; i <= norm.Length; i++)
        {
            if (i < norm.Length && char.IsLetterOrDigit(norm[i]))
            {
                continue;
            }

            if (i > start)
            {
                // For example, "cr_amt" gives ["cr", "amt"], and "card #" gives ["card", "#"].
                words.Add(norm[start..i]);
            }

            // A '#' stays as a word of its own.
            if (i < norm.Length && norm[i] == '#')
            {
                words.Add("#");
            }

            start = i + 1;
        }

        return words;
    }

    private static bool IsOnlyWord(string normalisedHeader, params string[] words)
    {
        var parts = Words(normalisedHeader);
        // True only when the header reads as exactly one word, and that word is in the list.
        return parts is [var only] && words.Contains(only, StringComparer.Ordinal);
    }

    /// <summary>A header whose last word is an identifier — code, id, number, ref and the like — or that
    /// ends in '#'. A lower-to-upper case change also ends a word, so "TransactionId" counts.</summary>
    private static bool NameEndsInAnIdentifierWord(string header)
    {
        // This works on the raw header, not the lower-cased one, so the case change that ends a
        // word can still be seen.
        var trimmed = (header ?? "").Trim();
        if (trimmed.EndsWith('#'))
        {
            return true;
        }

        var end = trimmed.Length;
        // Trailing punctuation such as ")" or ":" is skipped before the last word is looked for.
        while (end > 0 && !char.IsLetterOrDigit(trimmed[end - 1]))
        {
            end--;
        }

        if (end == 0)
        {
            return false;
        }

        var start = end - 1;
        // Stops at a lower-to-upper change. For "TransactionId", the word found is "Id".
        while (start > 0 && char.IsLetterOrDigit(trimmed[start - 1]) && !(char.IsLower(trimmed[start - 1]) && char.IsUpper(trimmed[start])))
        {
            start--;
        }

        return IdentifierHeadWords.Contains(trimmed[start..end], StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Why a leftover debit/credit flag column is left out; points at the note above when one explained it.
    /// </summary>
    private static string DirectionFlagReason(bool directionNoteFired) =>
        directionNoteFired
            ? "A debit/credit flag — BrimeMex reads direction from the amount column instead (see the note above)."
            : "A debit/credit flag — BrimeMex reads direction from the amount column's signs, so check in vs out on the preview.";

    private static string Label(string[] headers, int idx, bool headerless)
    {
        // -1 comes from a missing date index. The text reads naturally inside the notes that use
        // it.
        if (idx < 0)
        {
            return "first date";
        }

        // Falls back to "column N" (counting from 1) for headerless files, blank names and indexes
        // past the end.
        var h = idx < headers.Length ? headers[idx]?.Trim() : null;
        return (!headerless && !string.IsNullOrEmpty(h)) ? $"\"{h}\"" : $"column {idx + 1}";
    }

    private static ColumnDiagnosis[] Build(string[] headers, string?[] fields, DiagnosisConfidence[] conf, string?[] why)
    {
        var result = new ColumnDiagnosis[headers.Length];
        for (var i = 0; i < headers.Length; i++)
        {
            // Null headers become empty names, and null fields become the ignore placeholder, so
            // callers never see null.
            result[i] = new ColumnDiagnosis(headers[i] ?? "", fields[i] ?? Ignore, conf[i], why[i] ?? "");
        }

        return result;
    }

    private sealed class ColumnSeed(int n)
    {
        public string?[] Fields { get; } = new string?[n];
        /// <summary>
        /// The confidence array starts at the enum's default value until a rule sets it.
        /// </summary>
        public DiagnosisConfidence[] Conf { get; } = new DiagnosisConfidence[n];
        public string?[] Why { get; } = new string?[n];
    }

    private sealed class ColStats
    {
        public int NonEmpty;
        public int DateParse;          // counts toward "looks like a date"
        public int IsoDate;
        public int SlashDate;          // a date that carries its own year
        public int SlashMaxFirst;      // decides dd/MM vs MM/dd
        public int SlashMaxSecond;
        public int Money;
        public int MoneyWithDecimals;
        public int Negative;
        public int Positive;
        public int StrictDirection;    // whole cell reads as a direction
        public int EnglishDirection;
        public int FrenchMoneyOut;
        public int HasLetter;
        public int LenSum;
        public int MiSuffix, KmSuffix;
        public int DirectionToken;     // whole cell is one of the direction tokens
        /// <summary>Month/day values with no year.</summary>
        public int SlashNoYearDate;
        /// <summary>
        /// Starts true and only ever turns false. A column with no slash dates keeps both flags
        /// true, which has no effect because the slash branch is only taken when 90% of values are
        /// slash dates.
        /// </summary>
        public bool SlashTwoDigitYear = true;
        public bool SlashZeroPadded = true;
        public readonly HashSet<string> Distinct = new(StringComparer.OrdinalIgnoreCase);

        public double SlashNoYearRate => NonEmpty == 0 ? 0 : (double)SlashNoYearDate / NonEmpty;
        public double DateRate => NonEmpty == 0 ? 0 : (double)DateParse / NonEmpty;
        public double MoneyRate => NonEmpty == 0 ? 0 : (double)Money / NonEmpty;
        /// <summary>
        /// The negative rate is measured over money values only, not over every filled cell.
        /// </summary>
        public double NegativeRate => Money == 0 ? 0 : (double)Negative / Money;
        public double LetterRate => NonEmpty == 0 ? 0 : (double)HasLetter / NonEmpty;
        public double AvgLen => NonEmpty == 0 ? 0 : (double)LenSum / NonEmpty;
        public double DirectionRate => NonEmpty == 0 ? 0 : (double)DirectionToken / NonEmpty;
        public double StrictDirectionRate => NonEmpty == 0 ? 0 : (double)StrictDirection / NonEmpty;
        public double EnglishDirectionRate => NonEmpty == 0 ? 0 : (double)EnglishDirection / NonEmpty;
    }
}
